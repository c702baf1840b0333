using Newtonsoft.Json.Linq;
using Vintagestory;
using Vintagestory.API.Client;
using Vintagestory.API.Common;
using Vintagestory.API.Datastructures;
using Vintagestory.API.MathTools;
using Vintagestory.GameContent;
using Xunit;

namespace AegisClaims.Tests;

/// The rules that claimed land rests on.
public class ClaimedLandRuleTests
{
    /// <summary>
    /// A block that answers interaction; in the test it may be broken in a chunk marked breakable,
    /// where the torch beside it may not, and it may not be placed where the torch may.
    /// </summary>
    private class Door : Block
    {
        public override bool OnBlockInteractStart(IWorldAccessor world, IPlayer byPlayer, BlockSelection blockSel) => true;
    }

    /// A lever that breaks the block two chunks west of it.
    private class Lever : Block, IClaimBreakInteraction
    {
        /// <summary>
        /// From the lever at chunk (3, 1) this points 64 blocks back into chunk (1, 1), Dawnhold's
        /// centre chunk, so using the lever is judged there.
        /// </summary>
        public BlockPos GetBreakInteractionPosition(IWorldAccessor world, BlockPos pos) => pos.AddCopy(new(-64, 0, 0));
    }

    /// <summary>
    /// Block id by code path in the client world, shared with ClaimedLandTests.
    /// </summary>
    private static int block(StandInGame game, string path) => ClaimedLandTests.Block(game, path);

    /// <summary>
    /// A position five blocks into chunk (x, z) at height 100; inChunk(2, 1) is (69, 100, 37),
    /// which is index 5 of the nine chunks around centre (1, 1).
    /// </summary>
    private static BlockPos inChunk(int x, int z) => new(x * 32 + 5, 100, z * 32 + 5);

    [Fact]
    public void AccessFollowsTheChunkBitsTheOutsiderAndPlaceableRulesAndTheEdgeOfTheNineChunks()
    {
        using var game = TestWorld.Start(server =>
        {
            // Index 3 is use-only with no claimant, 4 belongs to Dawnhold, and 5 and 7 to
            // Riverford; 5 is also breakable, 7 placeable, and the torch in chunk 7 is listed as
            // placed.
            server.Location = new()
            {
                ChunkX = 1, ChunkZ = 1, BuildChunks = 1 << 4 | 1 << 5 | 1 << 7, UseChunks = 1 << 3 | 1 << 4,
                BreakableChunks = 1 << 5, PlaceableChunks = 1 << 7, FullRules = [0, 0, 0, 0, 0, 0, 0, 0, 0],
                Claimants = ["", "", "", "", "Dawnhold", "Riverford", "", "Riverford", ""], PlacedBlocks = [inChunk(1, 2)],
            };
        });
        var door = game.RegisterBlock("game:door", () => new Door());
        var lever = game.RegisterBlock("game:lever", () => new Lever());
        var torch = block(game, "torch-up");
        game.BlockMap[inChunk(2, 1)] = door;
        game.BlockMap[inChunk(2, 1).AddCopy(new(1, 0, 0))] = torch;
        game.BlockMap[inChunk(1, 2)] = torch;
        game.BlockMap[inChunk(3, 1)] = lever;
        game.BlockMap[inChunk(1, 2).AddCopy(new(1, 0, 0))] = block(game, "grass");

        EnumWorldAccessResponse test(BlockPos pos, EnumBlockAccessFlags flags, string expected)
        {
            var response = game.TestAccess(pos, flags, out var claimant);
            Assert.Equal(expected, claimant);
            return response;
        }
        // Use in the centre chunk is refused with Dawnhold; in chunk 3 the use bit alone refuses
        // it and the empty claimant is reported as Wilderness, while building there is granted
        // because bit 3 is not in BuildChunks.
        Assert.Equal(EnumWorldAccessResponse.LandClaimed, test(inChunk(1, 1), EnumBlockAccessFlags.Use, "Dawnhold"));
        Assert.Equal(EnumWorldAccessResponse.LandClaimed, test(inChunk(0, 1), EnumBlockAccessFlags.Use, "Wilderness"));
        Assert.Equal(EnumWorldAccessResponse.Granted, test(inChunk(0, 1), EnumBlockAccessFlags.BuildOrBreak, null));
        // In breakable chunk 5 the door may be broken, but the torch next to it is still refused
        // with Riverford.
        Assert.Equal(EnumWorldAccessResponse.Granted, test(inChunk(2, 1), EnumBlockAccessFlags.BuildOrBreak, null));
        Assert.Equal(EnumWorldAccessResponse.LandClaimed, test(inChunk(2, 1).AddCopy(new(1, 0, 0)), EnumBlockAccessFlags.BuildOrBreak, "Riverford"));
        // The torch listed in PlacedBlocks may be broken, and in placeable chunk 7 a torch may be
        // put where the grass is, but a door may not.
        Assert.Equal(EnumWorldAccessResponse.Granted, test(inChunk(1, 2), EnumBlockAccessFlags.BuildOrBreak, null));
        Assert.Equal(EnumWorldAccessResponse.Granted, game.PlaceBlock(inChunk(1, 2).AddCopy(new(1, 0, 0)), torch, out _));
        Assert.Equal(EnumWorldAccessResponse.LandClaimed, game.PlaceBlock(inChunk(1, 2).AddCopy(new(2, 0, 0)), door, out _));
        // Using the lever is refused with Dawnhold, the claimant of the chunk its break position
        // falls in, not of chunk (3, 1) itself.
        Assert.Equal(EnumWorldAccessResponse.LandClaimed, game.UseBlock(inChunk(3, 1), out var claimant));
        Assert.Equal("Dawnhold", claimant);
        // Chunk (3, 1) lies two chunks east of the centre, outside the nine, and building there
        // gets DeniedByMod rather than a claimant.
        Assert.Equal(EnumWorldAccessResponse.DeniedByMod, test(inChunk(3, 1), EnumBlockAccessFlags.BuildOrBreak, null));
        // Block (37, 37) is in chunk (1, 1) too, but in dimension 1, where use is granted with no
        // claimant.
        Assert.Equal(EnumWorldAccessResponse.Granted, test(new BlockPos(37, 100, 37, 1), EnumBlockAccessFlags.Use, null));

        // A new location that keeps chunk 7 claimed and placeable but gives it a non-zero
        // FullRules entry; after it, placing a torch there is refused.
        game.Channel(EnumAppSide.Server, ClaimsSystem.ChannelName).SendPacket(new ClaimsLocationPacket
        {
            ChunkX = 1, ChunkZ = 1, BuildChunks = 1 << 7, PlaceableChunks = 1 << 7, FullRules = [0, 0, 0, 0, 0, 0, 0, 1, 0],
            Claimants = ["", "", "", "", "", "", "", "Riverford", ""],
        });
        game.Deliver();
        Assert.Equal(EnumWorldAccessResponse.LandClaimed, game.PlaceBlock(inChunk(1, 2).AddCopy(new(3, 0, 0)), torch, out _));
    }

    [Fact]
    public void BreakSpeedScalesOnlyTheLocalPlayersProgressOnBlocksWithoutClaimHealth()
    {
        // SlowHere makes the centre chunk slow, at 0.25 speed, and open to building.
        using var game = TestWorld.Start(ClaimedLandTests.SlowHere);
        var part = game.RegisterBlock("game:wallpart", () => new BlockMultiblock { OffsetInv = new(-1, 0, 0) });
        var wall = new BlockPos(20, 100, 20);
        game.BlockMap[wall] = block(game, "stonewall");
        game.BlockMap[wall.AddCopy(new(1, 0, 0))] = part;
        game.BlockMap[wall.AddCopy(new(2, 0, 0))] = block(game, "torch-up");
        var selection = new BlockSelection { Position = wall.AddCopy(new(2, 0, 0)) };
        var torch = game.Client.GameWorld.GetBlock(selection.Position);
        // With 10 left and a step of 2, the local player loses only 2 * 0.25 = 0.5 and keeps 9.5,
        // while another player loses the full 2 and keeps 8.
        Assert.Equal(9.5f, torch.OnGettingBroken(game.ClientPlayer, selection, 10, 2));
        Assert.Equal(8f, torch.OnGettingBroken(new Player("other", "Other"), selection, 10, 2));
        // The multiblock part points back at the stonewall, a claim-health block, so neither
        // breaking it nor the wall itself is slowed: both take 8 ticks, where a slowed torch takes
        // 32.
        game.BreakBlock(wall.AddCopy(new(1, 0, 0)), out _);
        Assert.Equal(8, game.BreakTicks);
        game.BreakBlock(wall, out _);
        Assert.Equal(8, game.BreakTicks);
    }

    [Fact]
    public void ALaterCatalogOrLeavingTheWorldPutsTheEarlierBehavioursBack()
    {
        var game = ExampleWorld.Start();
        // The gate brings its own claim-health behaviour, maximum 9 and reinforcable, which must
        // come back once the catalog drops it.
        var gate = game.RegisterBlock("game:gate", () =>
        {
            var block = new Block();
            var health = new BlockBehaviorClaimHealth(block);
            health.Initialize(new JsonObject(JObject.Parse("{ maximum: 9, reinforcable: true }")));
            block.BlockBehaviors = [health];
            block.CollectibleBehaviors = [health];
            return block;
        });
        var server = game.ClaimsServer();
        // The catalog gives the gate a health of 4, so joining adds a second behaviour next to its
        // own.
        server.Catalog.BlockHealth[gate] = 4;
        game.Join();
        var blocks = game.Client.GameWorld.Blocks;
        var wall = blocks[block(game, "stonewall")];
        var torch = blocks[block(game, "torch-up")];
        // The reinforcable flag of the gate's own behaviour is kept, and no separate reinforcable
        // behaviour is added.
        Assert.True(blocks[gate].GetBehavior<BlockBehaviorClaimHealth>().Reinforcable);
        Assert.Equal(2, blocks[gate].BlockBehaviors.Length);
        Assert.Null(blocks[gate].GetBehavior<BlockBehaviorReinforcable>());

        // A catalog naming only the torch strips the stonewall bare and leaves the gate with its
        // single original behaviour, shared by both behaviour lists.
        server.Catalog.BlockHealth = new() { [torch.Id] = 2 };
        server.SendCatalog(game.ServerPlayer);
        game.Deliver();
        Assert.Empty(wall.BlockBehaviors);
        Assert.Empty(wall.CollectibleBehaviors);
        Assert.IsType<BlockBehaviorClaimHealth>(Assert.Single(blocks[gate].BlockBehaviors));
        Assert.Same(blocks[gate].BlockBehaviors[0], Assert.Single(blocks[gate].CollectibleBehaviors));
        // The torch now gets claim health first, and its last block behaviour is also its last
        // collectible behaviour.
        Assert.IsType<BlockBehaviorClaimHealth>(torch.BlockBehaviors[0]);
        Assert.Same(torch.BlockBehaviors[^1], torch.CollectibleBehaviors[^1]);

        // Leaving clears the client's torch again, while the server world's torch keeps what the
        // server catalog gave it.
        game.Leave();
        Assert.Empty(torch.BlockBehaviors);
        Assert.NotEmpty(game.Server.GameWorld.Blocks[torch.Id].BlockBehaviors);
        game.Dispose();
    }

    [Fact]
    public void TheLocationLineNamesWildernessATownANationOrTheCapital()
    {
        using var game = TestWorld.Start();
        var channel = game.Channel(EnumAppSide.Server, ClaimsSystem.ChannelName);
        string text(ClaimsLocationPacket location)
        {
            channel.SendPacket(location);
            game.Deliver();
            return game.Claims().LocationText;
        }
        // With no town or nation the line reads Wilderness; a town, a nation or both give "town,
        // nation"; a capital gives its own name and the nation's.
        Assert.Equal("Wilderness", text(new()));
        Assert.Equal("Riverford", text(new() { TownId = "t2" }));
        Assert.Equal("Aurora", text(new() { NationId = "n1" }));
        Assert.Equal("Riverford, Aurora", text(new() { NationId = "n1", TownId = "t2" }));
        Assert.Equal("Dawnhold, capital of Aurora", text(new() { NationId = "n1", IsCapital = true }));
        // An empty capital name falls back to the nation's name.
        game.Claims().Territories[(ClaimKind.Nation, "n1")].Capital.Name = "";
        Assert.Equal("Aurora, capital of Aurora", text(new() { NationId = "n1", IsCapital = true }));
    }

    [Fact]
    public void TheTutorialStepsFollowTheRulesAndTheWorldConfig()
    {
        // With nations, groups and settling turned off and the map disabled in the world config,
        // only three of the nine steps remain, renumbered so finish is step 3.
        using var game = TestWorld.Start(server =>
        {
            server.Catalog.UseNations = false;
            server.Catalog.AllowGroups = false;
            server.Catalog.Rules.CanSettle = false;
        });
        game.Config["allowMap"] = false;
        var tutorials = game.Client.Loader.GetModSystem<ModSystemTutorial>();
        tutorials.StartTutorial(ClaimsTutorial.Code);
        Assert.Equal(["open", "settlements", "finish"], tutorials.Active.Steps.Select(step => step.code));
        var finish = string.Concat(tutorials.Active.Steps[2].GetText(null).Select(part => part.DisplayText));
        Assert.Equal("3. That is all. Building in the wilderness is not allowed. Close the tutorial", finish);
    }

    [Fact]
    public void TutorialProgressIsSavedLoadedAndKeptWhenTheRulesChange()
    {
        // Opening the claims screen with L and clicking the Towns tab finishes open and
        // settlements; starting the tutorial again loads that progress.
        using var game = TestWorld.Start();
        var tutorials = game.Client.Loader.GetModSystem<ModSystemTutorial>();
        tutorials.StartTutorial(ClaimsTutorial.Code);
        game.PressKey(GlKeys.L);
        game.ClickTab("Towns");
        game.Tick(200);
        tutorials.StartTutorial(ClaimsTutorial.Code);
        Assert.Equal(2, tutorials.Active.Steps.Count(step => step.Complete));
        // Turning groups off removes the groups step, but the two finished steps stay finished.
        game.ClaimsServer().Catalog.AllowGroups = false;
        game.ClaimsServer().SendCatalog(game.ServerPlayer);
        game.Deliver();
        Assert.DoesNotContain(tutorials.Active.Steps, step => step.code == "groups");
        Assert.Equal(["open", "settlements"], tutorials.Active.Steps.Where(step => step.Complete).Select(step => step.code));
    }
}
