using Vintagestory;
using Vintagestory.API.Client;
using Vintagestory.API.Common;
using Vintagestory.API.MathTools;
using Vintagestory.GameContent;
using Xunit;

namespace AegisClaims.Tests;

/// Claimed land as the player meets it: the HUD line, access, slow breaking, claim health, the tutorial.
public class ClaimedLandTests
{
    /// Chunk (0, 0), the player's own: index 4 of the nine nearby chunks.
    private static readonly BlockPos here = new(20, 100, 20);

    /// The player's own chunk is open to building and slow to break in.
    internal static void SlowHere(Server.ClaimsServer server)
    {
        server.Location.BuildChunks = 0;
        server.Location.SlowChunks = 1 << 4;
        server.Location.BreakSpeed = 0.25f;
    }

    /// <summary>
    /// Single throws unless exactly one block in the client world has that path.
    /// </summary>
    internal static int Block(StandInGame game, string path) => game.Client.GameWorld.Blocks.Single(block => block.Code.Path == path).Id;

    [Fact]
    public void TheHudLineNamesTheTownWhereThePlayerStands()
    {
        // With IsCapital false, the town and nation are joined as "Dawnhold, Aurora" under the
        // player's coordinates.
        using var game = TestWorld.Start(server => server.Location.IsCapital = false);
        game.Tick(250);
        Assert.Equal("16, 100, 16\nDawnhold, Aurora", game.Coordinates.SingleComposer.GetDynamicText("text").Text);
    }

    [Fact]
    public void BuildingInAClaimedChunkIsRefusedWithItsClaimant()
    {
        using var game = TestWorld.Start();
        // Because the placement is refused, no block is left at that spot.
        Assert.Equal(EnumWorldAccessResponse.LandClaimed, game.PlaceBlock(here, Block(game, "torch-up"), out var claimant));
        Assert.Equal("Dawnhold", claimant);
        Assert.False(game.BlockMap.ContainsKey(here));
    }

    [Fact]
    public void BreakingInASlowChunkGoesSlower()
    {
        using var game = TestWorld.Start(SlowHere);
        game.BlockMap[here] = Block(game, "torch-up");
        game.BreakBlock(here, out _);
        // 32 ticks is four times the 8 an unslowed break takes, matching the 0.25 break speed.
        Assert.Equal(32, game.BreakTicks);
        Assert.False(game.BlockMap.ContainsKey(here));
    }

    [Fact]
    public void AHealthBlockBreaksOnTheServerOnlyAtTheLastHitAndTheClientShowsItsHealth()
    {
        using var game = TestWorld.Start(server => server.Location.BuildChunks = 0);
        var wall = Block(game, "stonewall");
        game.BlockMap[here] = wall;
        game.BlockMap[here.AddCopy(new(1, 0, 0))] = wall;
        // The stonewall has 3 claim health: two hits leave 1 and it stays, the untouched neighbour
        // shows 3/3, an explosion does not remove it, and only the third hit breaks it. A wall
        // placed again starts full, so one hit shows 2/3.
        game.BreakBlock(here, out _);
        game.BreakBlock(here, out _);
        Assert.Equal(wall, game.BlockMap[here]);
        Assert.Equal("Claim health: 1/3", game.BlockInfo(here).Trim());
        Assert.Equal("Claim health: 3/3", game.BlockInfo(here.AddCopy(new(1, 0, 0))).Trim());
        game.Explode(here);
        Assert.Equal(wall, game.BlockMap[here]);
        game.BreakBlock(here, out _);
        Assert.False(game.BlockMap.ContainsKey(here));
        game.PlaceBlock(here, wall, out _);
        game.BreakBlock(here, out _);
        Assert.Equal("Claim health: 2/3", game.BlockInfo(here).Trim());
    }

    [Fact]
    public void TheTutorialFinishesAStepFromTheOverviewAndSkipsOneThroughTheLink()
    {
        using var game = TestWorld.Start(server =>
        {
            // Clearing the towns and preparing the first group seed the overview that the steps
            // read.
            server.Overview.Towns.Clear();
            server.Overview.Groups[0].Prepared = true;
        });
        var tutorials = game.Client.Loader.GetModSystem<ModSystemTutorial>();
        tutorials.StartTutorial(ClaimsTutorial.Code);
        var steps = tutorials.Active.Steps;
        Assert.Equal(["open", "settlements", "map", "groups", "start", "recruit", "found", "claim", "finish"], steps.Select(step => step.code));
        // L with the Towns tab finishes open and settlements, and M finishes the map step.
        game.PressKey(GlKeys.L);
        game.ClickTab("Towns");
        game.Tick(200);
        game.PressKey(GlKeys.M);
        var text = string.Concat(steps[3].GetText(CairoFont.WhiteSmallText()).Select(part => part.DisplayText));
        Assert.StartsWith("4. Open the Groups tab: you may be in 2 groups.", text);
        // The skip link passes over the groups step; after the ticks five steps count as complete,
        // but recruit, at index 5, does not.
        game.ClickLink("aegisclaimstutorial://skip");
        game.Tick(200);
        game.Tick(200);
        game.Tick(200);
        Assert.Equal(5, steps.Count(step => step.Complete));
        Assert.False(steps[5].Complete);
    }
}
