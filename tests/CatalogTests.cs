/*
 * Joins the example world and checks that the server's catalog reaches the client intact: nation
 * and town names, a nation's capital, a town's nation, the rules and flags, and the brush radius
 * limit. It also checks that on both worlds the stonewall block gets the claim-health behaviour
 * first and the health-explosion behaviour last, while the torch gets none.
 */
using AegisClaims.Server;
using Vintagestory.API.Common;
using Xunit;

namespace AegisClaims.Tests;

public class CatalogTests
{
    [Fact]
    public void TheExampleWorldsCatalogReachesTheClientAndItsHealthBlocksCarryTheBehaviours()
    {
        using var game = ExampleWorld.Start();
        game.Join();
        var claims = game.Client.Loader.GetModSystem<ClaimsSystem>();
        Assert.Equal("Aurora", claims.Territories[(ClaimKind.Nation, "n1")].Name);
        Assert.Equal("Dawnhold", claims.Territories[(ClaimKind.Nation, "n1")].Capital.Name);
        Assert.Equal("n1", claims.Territories[(ClaimKind.Town, "t2")].NationId);
        Assert.Equal(game.Server.Loader.GetModSystem<ClaimsServer>().Catalog.Rules, claims.Rules);
        Assert.True(claims.UseNations && claims.AllowGroups);
        Assert.Equal(3, claims.MaxBrushRadius);
        foreach (var world in new[] { game.Client.GameWorld, game.Server.GameWorld })
        {
            var wall = world.Blocks.Single(block => block.Code.Path == "stonewall");
            Assert.IsType<BlockBehaviorClaimHealth>(wall.BlockBehaviors[0]);
            Assert.IsType<BlockBehaviorHealthExplosion>(wall.BlockBehaviors[^1]);
            Assert.Empty(world.Blocks.Single(block => block.Code.Path == "torch-up").BlockBehaviors);
        }
    }
}
