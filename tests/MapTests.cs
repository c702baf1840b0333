/*
 * Drives the world map from the player's side. OpenMap starts a test world, opens the map with M
 * and ticks once so the view request goes out; Fills picks the texture draws at one depth; and
 * MoveToChunk puts the mouse on a chunk's centre. The tests then read back the claim cells, the
 * draw calls, the hover text and the requests sent.
 */
using Vintagestory;
using Vintagestory.API.Client;
using Vintagestory.API.Common;
using Xunit;

namespace AegisClaims.Tests;

/// The world map: claim layers, labels, hover and the claim painter, from the player's side.
public class MapTests
{
    /// The map is 1200 by 800 pixels at (100, 100), centred on the player at (16, 16): block 0 is
    /// at x 684 and z 0 at y 484 when one pixel is one block.
    internal const int OriginX = 684, OriginY = 484;

    internal static StandInGame OpenMap(Action<Server.ClaimsServer> seed = null)
    {
        var game = TestWorld.Start(seed);
        game.PressKey(GlKeys.M);
        game.Tick();
        return game;
    }

    internal static List<RenderCall> Fills(StandInGame game, float z) =>
        [.. game.Client.Render.Calls.Where(call => call.Method == "Texture" && call.Z == z)];

    internal static void MoveToChunk(StandInGame game, int x, int z)
    {
        var view = game.Map.CurrentBlockViewBounds;
        // The screen position is the map's corner plus the block offset from the view's first
        // block, times the zoom; chunk 1 at zoom 1, with the view starting at -584, lands at 100 +
        // 632 = 732, which is OriginX + 48.
        game.MoveMouse((int)(game.Map.Bounds.absX + (x * 32 + 16 - view.X1) * game.Map.ZoomLevel),
            (int)(game.Map.Bounds.absY + (z * 32 + 16 - view.Z1) * game.Map.ZoomLevel));
    }

    [Fact]
    public void OpeningTheMapDrawsTheServersCellsAsStripsWithBordersAndHoverNamesThem()
    {
        using var game = OpenMap();
        Assert.Equal(4, game.Claims().Cells.Count);
        // Row 0 of the fill at depth 51 is three chunks, 96 wide, and the fill at 53 is two
        // chunks, 64 wide.
        Assert.Contains(Fills(game, 51), call => (call.X, call.Y, call.Width, call.Height) == (OriginX, OriginY, 96, 32));
        Assert.Contains(Fills(game, 53), call => (call.X, call.Y, call.Width) == (OriginX, OriginY, 64));
        Assert.Equal(10, Fills(game, 52).Count);
        Assert.Contains(Fills(game, 59), call => call.TextureId == game.Claims().CapitalTextureId);
        Assert.Contains(game.Client.Render.Calls, call => game.Client.Gui.TextTexture.Texts.GetValueOrDefault(call.TextureId) == "Dawnhold");
        MoveToChunk(game, 1, 0);
        // Chunk 1 lies in both the nation and the Dawnhold town, which is also the capital.
        Assert.Equal("Nation: Aurora\nCapital: Dawnhold\nTown: Dawnhold\nAcreage", game.Map.HoverText.TrimEnd().ReplaceLineEndings("\n"));
        game.PressKey(GlKeys.M);
        game.Tick();
        game.Tick();
        // Closing the map sends exactly one request marked Closed.
        Assert.Single(game.Sent.OfType<ClaimsViewRequest>(), request => request.Closed);
    }

    [Fact]
    public void AMiddleButtonDragPaintsChunksThatComeBackFromTheServer()
    {
        using var game = OpenMap(server => server.Catalog.CanPaint = true);
        game.Pick("0:n1");
        game.Pick("1");
        game.Type("radius", "1");
        // Radius 1 around chunk (5, 5), dragged to (7, 5), covers x 4 to 8 on rows 4 to 6, but not
        // x 9.
        MoveToChunk(game, 5, 5);
        game.MouseDown(EnumMouseButton.Middle);
        game.Tick();
        MoveToChunk(game, 7, 5);
        game.Tick();
        game.MouseUp(EnumMouseButton.Middle);
        game.Tick();
        var cells = game.Claims().Cells;
        Assert.All(Enumerable.Range(4, 5), x => Assert.Equal("n1", cells[(x, 4)].NationId));
        Assert.False(cells.ContainsKey((9, 5)));
        // One request goes out at the press and one for the move; the 96 by 96 fill at depth 56 is
        // a three-chunk square, and the 32 by 32 fill at 57 is one chunk.
        Assert.Equal(2, game.Sent.OfType<ClaimPaintRequest>().Count());
        Assert.NotEmpty(Fills(game, 55));
        Assert.Contains(Fills(game, 56), call => (call.Width, call.Height) == (96, 96));
        Assert.Contains(Fills(game, 57), call => (call.Width, call.Height) == (32, 32));
    }
}
