/*
 * Checks the map rules: which chunk rectangle the client asks for, how replies are filtered, how
 * cells merge into strips per layer, how painting is throttled and limited, and how a nation's
 * name is laid out. Each test opens the map with MapTests.OpenMap, then changes the zoom, the
 * mouse or the server data, ticks, and reads the sent requests, the claim cells or the render
 * calls.
 */
using Vintagestory.API.Client;
using Vintagestory.API.Common;
using Xunit;

namespace AegisClaims.Tests;

/// The rules the map jobs rest on.
public class MapRuleTests
{
    [Fact]
    public void TheViewIsCountedInFlooredChunksAndCappedAt256ASide()
    {
        using var game = MapTests.OpenMap();
        var view = game.Sent.OfType<ClaimsViewRequest>().Last();
        // At zoom 1 the 1200 by 800 view centred on block 16 spans x -584 to 616 and z -384 to
        // 416; floored to chunks, that is -19 to 19 and -12 to 13.
        Assert.Equal((-19, -12, 19, 13), (view.X1, view.Z1, view.X2, view.Z2));
        game.Tick();
        // A tick with an unchanged view sends no new request.
        Assert.Single(game.Sent.OfType<ClaimsViewRequest>());
        game.Map.ZoomLevel = 0.01;
        game.Tick();
        view = game.Sent.OfType<ClaimsViewRequest>().Last();
        // At zoom 0.01, x starts at 16 - 60000 = -59984, chunk -1874.5, floored to -1875, and z at
        // -39984, chunk -1250; the far edges are cut to 255 chunks past the start, 256 a side.
        Assert.Equal((-1875, -1250, 255, 255), (view.X1, view.Z1, view.X2 - view.X1, view.Z2 - view.Z1));
    }

    [Fact]
    public void StaleRepliesAndOtherDimensionsAreDroppedAndEmptyCellsRemoved()
    {
        using var game = MapTests.OpenMap();
        var channel = game.Channel(EnumAppSide.Server, ClaimsSystem.ChannelName);
        var id = game.Sent.OfType<ClaimsViewRequest>().Last().RequestId;
        // A reply to an older request id and one for dimension 1 are dropped; an ownerless cell at
        // (2, 0) removes that cell from the four the map started with.
        channel.SendPacket(new ClaimsViewPacket { RequestId = id - 1, Cells = [new() { X = 9, Z = 9, NationId = "n1" }] });
        channel.SendPacket(new ClaimsViewPacket { RequestId = id, Dimension = 1, Cells = [new() { X = 9, Z = 9, NationId = "n1" }] });
        channel.SendPacket(new ClaimsViewPacket { RequestId = id, Cells = [new() { X = 2, Z = 0 }] });
        game.Deliver();
        Assert.Equal([(0, 0), (1, 0), (1, 1)], game.Claims().Cells.Keys.Order());
        // Moving into dimension 1 clears the cells and switches the client's dimension.
        game.MoveTo(16, 100, 16, 1);
        game.Tick();
        Assert.Empty(game.Claims().Cells);
        Assert.Equal(1, game.Claims().Dimension);
    }

    [Fact]
    public void CellsMergeIntoStripsAlongARowPerOwnerAndAnInactiveTownLayerKeepsCapitalChunks()
    {
        using var game = MapTests.OpenMap(server =>
        {
            server.Catalog.Territories.Add(new() { Id = "n2", Name = "Borea", Kind = ClaimKind.Nation, Color = 0x993333 });
            // Row z 5 holds n1 at x 0, 1 and 3 and n2 at x 4 and 5.
            foreach (var (x, nation) in new[] { (0, "n1"), (1, "n1"), (3, "n1"), (4, "n2"), (5, "n2") })
                server.Cells[(0, x, 5)] = new() { X = x, Z = 5, NationId = nation };
        });
        var row = MapTests.Fills(game, 51).Where(call => call.Y == MapTests.OriginY + 160).Select(call => (call.X - MapTests.OriginX, call.Width));
        // Strips break at the gap after x 1 and at the owner change after x 3: x 0 to 1 is 64 wide
        // at 0, x 3 is 32 wide at 96, and x 4 to 5 is 64 wide at 128.
        Assert.Equal([(0, 64), (96, 32), (128, 64)], row.Order());
        // With the town layer off nothing is drawn at its depth 53, but two fills at 54.5 remain
        // for the capital chunks.
        game.Maps.MapLayers.OfType<TownClaimLayer>().Single().Active = false;
        game.Tick();
        Assert.Empty(MapTests.Fills(game, 53));
        Assert.Equal(2, MapTests.Fills(game, 54.5f).Count);
    }

    [Fact]
    public void PaintingSendsAtMostOneSegmentPer100MillisecondsAndAJumpAsAPoint()
    {
        using var game = MapTests.OpenMap(server => server.Catalog.CanPaint = true);
        game.Map.ZoomLevel = 0.25;
        game.Pick("0:n1");
        game.Pick("1");
        MapTests.MoveToChunk(game, 0, 0);
        game.MouseDown(EnumMouseButton.Middle);
        // Starting at -100 lets the first send pass the 100 millisecond check.
        var lastSend = -100L;
        for (var x = 1; x <= 9; x++)
        {
            var sent = game.Sent.OfType<ClaimPaintRequest>().Count();
            // Ticks are 60 ms apart, so a segment can go out at most on every second tick.
            game.Tick(60);
            if (game.Sent.OfType<ClaimPaintRequest>().Count() > sent)
            {
                Assert.True(game.Now - lastSend >= 100);
                lastSend = game.Now;
            }
            if (x <= 6) MapTests.MoveToChunk(game, x, 0);
            if (x == 6) game.MouseUp(EnumMouseButton.Middle);
        }
        var segments = game.Sent.OfType<ClaimPaintRequest>().ToList();
        // Each segment starts where the one before ended, and the last ends at chunk 6, where the
        // button was released, so chunks 0 to 6 are all painted.
        Assert.All(segments.Skip(1).Zip(segments), pair => Assert.Equal(pair.Second.X2, pair.First.X1));
        Assert.Equal(6, segments[^1].X2);
        Assert.All(Enumerable.Range(0, 7), x => Assert.True(game.Claims().Cells.ContainsKey((x, 0))));

        game.MouseDown(EnumMouseButton.Middle);
        game.Tick();
        // The mouse jumps from chunk 6 straight to chunk 40, and that is sent as the point (40,
        // 40), not as a segment from chunk 6.
        MapTests.MoveToChunk(game, 40, 0);
        game.Tick();
        var jump = game.Sent.OfType<ClaimPaintRequest>().Last();
        Assert.Equal((40, 40), (jump.X1, jump.X2));
    }

    [Fact]
    public void ARadiusOutsideTheMaximumIsIgnoredAndANoticeShowsAsAnError()
    {
        using var game = MapTests.OpenMap(server => server.Catalog.CanPaint = true);
        game.Pick("2:n1");
        game.Pick("1");
        // 4 is outside the maximum radius and is ignored, so the request keeps 2.
        game.Type("radius", "2");
        game.Type("radius", "4");
        // Painting is forbidden on the server after the choice, so the server's notice comes back
        // and is shown as an error.
        game.ClaimsServer().Catalog.CanPaint = false;
        MapTests.MoveToChunk(game, 0, 0);
        game.MouseDown(EnumMouseButton.Middle);
        game.Tick();
        var request = game.Sent.OfType<ClaimPaintRequest>().Single();
        Assert.Equal((ClaimKind.Capital, "n1", 2), (request.Kind, request.ClaimId, request.Radius));
        Assert.Equal("You may not do that.", game.Client.Errors[^1]);
    }

    [Fact]
    public void TheNationNameIsLaidAlongItsCurveAndDroppedWhenTooSmall()
    {
        using var game = MapTests.OpenMap();
        var layer = game.Maps.MapLayers.OfType<NationClaimLayer>().Single();
        var label = game.Claims().MapLabels.Single(entry => entry.Kind == ClaimKind.Nation);
        // Each of Aurora's six letters gets a glyph.
        var glyphs = layer.GetNationLayout(game.Map, label);
        Assert.Equal(6, glyphs.Count);
        // Glyphs run left to right, the middle ones sit higher than the ends, and the ends lean
        // opposite ways, so the name arches; its centre falls 40 to 56 pixels right of the origin.
        Assert.All(glyphs.Skip(1).Zip(glyphs), pair => Assert.True(pair.First.X > pair.Second.X));
        Assert.True(glyphs[2].Y < glyphs[0].Y && glyphs[3].Y < glyphs[5].Y);
        Assert.True(glyphs[0].Rotation < 0 && glyphs[5].Rotation > 0);
        Assert.InRange((glyphs[0].X + glyphs[5].X) / 2, MapTests.OriginX + 40, MapTests.OriginX + 56);
        game.Map.ZoomLevel = 0.5;
        game.Tick();
        Assert.Equal(6, game.Client.Render.Calls.Count(call => call.Method == "Mesh"));
        game.Map.ZoomLevel = 0.05;
        // At zoom 0.05 the label is too small, and no layout is made.
        Assert.Null(layer.GetNationLayout(game.Map, label));
    }
}
