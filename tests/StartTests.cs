/*
 * Builds a whole game from the mod's assembly and checks that ClaimsSystem loads on server and
 * client, registers its block behaviours, map layers, network channel, hotkey, tutorial and chat
 * command, and that disposing the game takes back the client-side texture, patches and command.
 * Tests run one at a time, so no other test's game can leave a Harmony patch in place while this
 * one checks that the patches are gone.
 */
using AegisClaims;
using Vintagestory;
using Vintagestory.API.Client;
using Vintagestory.API.Common;
using Vintagestory.GameContent;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace AegisClaims.Tests;

public class StartTests
{
    [Fact]
    public void TheGameLoadsClaimsSystemOnBothSidesAndLeavingUndoesTheClientSide()
    {
        var game = new StandInGame(typeof(ClaimsSystem).Assembly);
        // Each check runs once per side, so a behaviour registered on only one side fails here.
        foreach (var api in new CoreApi[] { game.Server, game.Client })
        {
            Assert.NotNull(api.Loader.GetModSystem<ClaimsSystem>());
            Assert.Equal(typeof(BlockBehaviorClaimHealth), api.BlockBehaviorClasses["AegisClaimHealth"]);
            Assert.Equal(typeof(BlockBehaviorHealthExplosion), api.BlockBehaviorClasses["AegisHealthExplosion"]);
        }
        var layers = game.Maps.MapLayers;
        Assert.Equal("aegisnations", Assert.Single(layers.OfType<NationClaimLayer>()).LayerGroupCode);
        Assert.Equal("aegistowns", Assert.Single(layers.OfType<TownClaimLayer>()).LayerGroupCode);
        Assert.Equal(12, game.Channel(Vintagestory.API.Common.EnumAppSide.Server, ClaimsSystem.ChannelName).Types.Count);
        // The two type lists are compared element by element, so both sides must register the same
        // types in the same order.
        Assert.Equal(game.Channel(Vintagestory.API.Common.EnumAppSide.Server, ClaimsSystem.ChannelName).Types,
            game.Channel(Vintagestory.API.Common.EnumAppSide.Client, ClaimsSystem.ChannelName).Types);
        var claims = game.Client.Loader.GetModSystem<ClaimsSystem>();
        Assert.NotNull(claims.Painter);
        Assert.Equal(GlKeys.L, game.Client.Input.HotKeys[ClaimsSystem.HotkeyCode].Key);
        Assert.IsType<ClaimsTutorial>(game.Client.Loader.GetModSystem<ModSystemTutorial>().Tutorials[ClaimsTutorial.Code]);
        Assert.True(game.Client.LinkProtocols.ContainsKey(ClaimsTutorial.LinkProtocol));
        // Mixed case and surrounding spaces must still reach the command, which is expected to
        // give false while the mod is loaded.
        Assert.False(game.Chat(" /ClaimsUI "));
        // The character tab, the white texture and the patches are only checked after joining.
        game.Join();
        Assert.Contains(game.CharacterDialog.Tabs, tab => tab.Name == "Claims");
        Assert.NotEqual(0, claims.WhiteTextureId);
        Assert.NotEmpty(HarmonyLib.Harmony.GetPatchInfo(typeof(Block).GetMethod("OnGettingBroken")).Postfixes);
        Assert.NotEmpty(HarmonyLib.Harmony.GetPatchInfo(typeof(Vintagestory.Client.NoObf.HudElementCoordinates).GetMethod("Every250ms")).Transpilers);

        // After disposal the texture id is back to 0, the postfix is gone and the same command now
        // gives true.
        game.Dispose();
        Assert.Equal(0, claims.WhiteTextureId);
        Assert.Empty(HarmonyLib.Harmony.GetPatchInfo(typeof(Block).GetMethod("OnGettingBroken")).Postfixes);
        Assert.True(game.Chat("/claimsui"));
    }
}
