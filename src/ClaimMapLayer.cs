/*
 * Draws land claims of one kind, nation or town, on the world map as colored rectangles in block
 * coordinates, and shows hover text for the claim under the mouse. Geometry is built again only
 * when the claims system's revision changes: claimed cells are merged into horizontal fill strips,
 * and thin strokes are added on edges that face another owner. The town layer also draws capital
 * chunks, labels and the painter preview, even while it is hidden itself. Label drawing shares one
 * per-frame list of screen rectangles, so a label that overlaps an earlier one is skipped; capital
 * names are placed before nation and town names.
 */
using System.Text;
using Vintagestory.API.Client;
using Vintagestory.API.Common;
using Vintagestory.API.Config;
using Vintagestory.API.MathTools;
using Vintagestory.GameContent;
using ColorUtil = Vintagestory.API.MathTools.ColorUtil;

namespace AegisClaims;

/// <summary>
/// The kind passed in by a subclass decides which id of a cell groups cells, the fill alpha, the
/// render depth and which extra overlays get drawn.
/// </summary>
public abstract class ClaimMapLayer : MapLayer
{
    /// <summary>
    /// Depths stack bottom to top: nation fill 51 and its stroke 52, town fill 53 and its stroke
    /// 54, capital chunk fill 54.5 and outline 54.75, then icons and labels at 59.
    /// </summary>
    private const float nationRenderZ = 51;
    private const float townRenderZ = 53;
    private const float capitalRenderZ = 59;
    private const float capitalIconSize = 18;
    public const float PainterRenderZ = 55;
    private const float capitalChunkRenderZ = 54.5f;
    /// <summary>
    /// Zoom thresholds are compared with screen pixels per block: town labels need at least 0.875,
    /// curved nation labels need less than 0.625, and capital names need at least 0.625.
    /// </summary>
    private const double townLabelZoom = 0.875;
    private const double nationLabelZoom = 0.625;
    private const double minNationLabelHeight = 8;
    /// <summary>
    /// Nation text may fill 90% of the curve length and of the label's height band; the gap between
    /// letters is 35% of the tallest glyph.
    /// </summary>
    private const double nationLabelFill = 0.9;
    private const double nationLabelLetterGap = 0.35;
    private const int nationCurveSamples = 32;
    private readonly ClaimKind kind;
    private readonly float renderZ;
    /// <summary>
    /// Rectangles are in world block coordinates with their own depth and color, so Render only has
    /// to cull and project them.
    /// </summary>
    private readonly List<(double X, double Z, double Width, double Height, float Z2, Vec4f Color)> rectangles = new();
    private readonly Dictionary<string, Vec4f> colors = new();
    private readonly Vec4f capitalChunkColor = new(1, 0.8f, 0.25f, 0.18f);
    private readonly List<ClaimCell> capitalCells = new();
    /// <summary>
    /// Screen rectangles of labels already drawn this frame; renderLabels clears it before any
    /// label is placed.
    /// </summary>
    private readonly List<(double X, double Z, double Width, double Height)> labelBounds = new();
    private ClaimsSystem? claims;
    private ICoreClientAPI? capi;
    /// <summary>
    /// Reused for every capital, so projecting capitals creates no new vectors per frame.
    /// </summary>
    private Vec2f capitalPoint = new();
    private Matrixf? glyphMatrix;
    private readonly Vec4f nationLabelColor = new(1, 1, 1, 0.85f);
    private readonly Vec3d capitalWorld = new();
    /// <summary>
    /// Starts at -1 so the first Render rebuilds, unless the system's revision is also -1.
    /// </summary>
    private int revision = -1;
    protected ClaimMapLayer(ICoreAPI api, IWorldMapManager maps, ClaimKind kind) : base(api, maps)
    {
        this.kind = kind;
        renderZ = kind == ClaimKind.Nation ? nationRenderZ : townRenderZ;
    }

    public override string Title => Lang.Get("maplayer-" + LayerGroupCode);
    public override EnumMapAppSide DataSide => EnumMapAppSide.Client;
    public override bool RequireChunkLoaded => false;

    public override void OnLoaded()
    {
        // The fields are set only on a client; elsewhere claims stays null and Render returns at
        // its first check.
        if (api is not ICoreClientAPI clientApi) return;
        capi = clientApi;
        claims = api.ModLoader.GetModSystem<ClaimsSystem>(true) ?? throw new InvalidOperationException("Claims map data is unavailable.");
    }

    public override void Render(GuiElementMap map, float dt)
    {
        // Nothing is drawn until the white texture exists, or while the player is in another
        // dimension than the claim data; capi is set together with claims in OnLoaded.
        if (claims == null || claims.WhiteTextureId == 0 || claims.Dimension != capi!.World.Player.Entity.Pos.Dimension) return;
        capi.Render.GlToggleBlend(true);
        if (revision != claims.Revision) rebuild();
        // A hidden nation layer draws nothing, but a hidden town layer still draws the overlays
        // that depend on the nation layer being shown.
        if (!Active)
        {
            if (kind == ClaimKind.Town)
            {
                renderCapitalChunks(map);
                renderLabels(map);
                claims.Painter.RenderPreview(map);
            }
            return;
        }
        var bounds = map.CurrentBlockViewBounds;
        // Scale is screen pixels per block; e.g. a 400 px wide map showing 800 blocks gives 0.5.
        var scaleX = map.Bounds.InnerWidth / bounds.Width;
        var scaleZ = map.Bounds.InnerHeight / bounds.Length;
        foreach (var rectangle in rectangles)
        {
            // Rectangles wholly outside the visible block range are skipped.
            if (rectangle.X > bounds.X2 || rectangle.Z > bounds.Z2 || rectangle.X + rectangle.Width < bounds.X1 || rectangle.Z + rectangle.Height < bounds.Z1) continue;
            // Each edge is rounded on its own and the size is taken from the rounded edges, so
            // neighboring strips meet without seams; the minimum of 1 keeps half-block strokes
            // visible when zoomed out.
            var x = Math.Round(map.Bounds.absX + (rectangle.X - bounds.X1) * scaleX);
            var y = Math.Round(map.Bounds.absY + (rectangle.Z - bounds.Z1) * scaleZ);
            var right = Math.Round(map.Bounds.absX + (rectangle.X + rectangle.Width - bounds.X1) * scaleX);
            var bottom = Math.Round(map.Bounds.absY + (rectangle.Z + rectangle.Height - bounds.Z1) * scaleZ);
            capi.Render.RenderTexture(claims.WhiteTextureId, x, y, Math.Max(1, right - x), Math.Max(1, bottom - y), rectangle.Z2, rectangle.Color);
        }
        if (kind == ClaimKind.Town)
        {
            renderCapitalChunks(map);
            renderLabels(map);
            claims.Painter.RenderPreview(map);
        }
    }

    private void rebuild()
    {
        rectangles.Clear();
        capitalCells.Clear();
        // Only the town layer draws capital chunks, so only it collects them.
        if (kind == ClaimKind.Town) capitalCells.AddRange(claims!.Cells.Values.Where(cell => cell.IsCapital));
        colors.Clear();
        var strokes = new Dictionary<string, Vec4f>();
        foreach (var territory in claims!.Territories.Values.Where(territory => territory.Kind == kind))
        {
            var color = territory.Color;
            // The color is unpacked as 0xRRGGBB, e.g. 0x3366CC gives (0.2, 0.4, 0.8); nation fills
            // get alpha 0.22 and town fills 0.38, while strokes reuse the same RGB at 0.9.
            colors[territory.Id] = new Vec4f((color >> 16 & 255) / 255f, (color >> 8 & 255) / 255f, (color & 255) / 255f, kind == ClaimKind.Nation ? 0.22f : 0.38f);
            var fill = colors[territory.Id];
            strokes[territory.Id] = new Vec4f(fill.R, fill.G, fill.B, 0.9f);
        }
        ClaimCell? first = null, last = null;
        // Row-major order (Z, then X) lets same-owner cells that touch on one row merge into one
        // strip; e.g. cells X 5..7 at Z 2 give one rectangle at x 160, z 64 and 96 blocks wide.
        foreach (var cell in claims.Cells.Values.OrderBy(cell => cell.Z).ThenBy(cell => cell.X))
        {
            var id = getId(cell);
            // Cells without a territory of this kind are skipped; the next kept cell then fails
            // the X+1 test and closes the open strip.
            if (!colors.ContainsKey(id)) continue;
            // A new row, a gap in X or a change of owner closes the strip, and the current cell
            // starts a new one.
            if (last != null && (cell.Z != last.Z || cell.X != last.X + 1 || getId(last) != id))
            {
                addStrip(first!, last);
                first = null;
            }
            first ??= cell;
            last = cell;
        }
        // The last open strip is closed after the loop.
        if (first != null && last != null) addStrip(first, last);
        var strokeZ = renderZ + 1;
        // Each cell is 32 blocks; a 0.5-block stroke goes along the inside of every edge whose
        // neighbor is unclaimed or has another owner, one depth step above the fill.
        foreach (var cell in claims.Cells.Values)
        {
            var id = getId(cell);
            if (!strokes.TryGetValue(id, out var stroke)) continue;
            var x = cell.X * 32d;
            var z = cell.Z * 32d;
            if (!hasOwner(cell.X - 1, cell.Z, id)) rectangles.Add((x, z, 0.5, 32, strokeZ, stroke));
            if (!hasOwner(cell.X + 1, cell.Z, id)) rectangles.Add((x + 31.5, z, 0.5, 32, strokeZ, stroke));
            if (!hasOwner(cell.X, cell.Z - 1, id)) rectangles.Add((x, z, 32, 0.5, strokeZ, stroke));
            if (!hasOwner(cell.X, cell.Z + 1, id)) rectangles.Add((x, z + 31.5, 32, 0.5, strokeZ, stroke));
        }
        revision = claims.Revision;
    }

    /// <summary>
    /// The strip covers first to last inclusive, e.g. X 5..7 gives (7 - 5 + 1) * 32 = 96 blocks.
    /// </summary>
    private void addStrip(ClaimCell first, ClaimCell last) => rectangles.Add((first.X * 32d, first.Z * 32d, (last.X - first.X + 1d) * 32, 32, renderZ, colors[getId(first)]));

    private bool hasOwner(int x, int z, string id) => claims!.Cells.TryGetValue((x, z), out var cell) && getId(cell) == id;
    private string getId(ClaimCell cell) => kind == ClaimKind.Nation ? cell.NationId : cell.TownId;

    private void renderCapitalChunks(GuiElementMap map)
    {
        // Capital chunks show only while some nation layer on this map is active.
        if (!map.mapLayers.Any(layer => layer is NationClaimLayer && layer.Active)) return;
        var bounds = map.CurrentBlockViewBounds;
        var scaleX = map.Bounds.InnerWidth / bounds.Width;
        var scaleZ = map.Bounds.InnerHeight / bounds.Length;
        foreach (var cell in capitalCells)
        {
            var worldX = cell.X * 32d;
            var worldZ = cell.Z * 32d;
            if (worldX > bounds.X2 || worldZ > bounds.Z2 || worldX + 32 < bounds.X1 || worldZ + 32 < bounds.Z1) continue;
            var x = (float)(map.Bounds.absX + (worldX - bounds.X1) * scaleX);
            var z = (float)(map.Bounds.absY + (worldZ - bounds.Z1) * scaleZ);
            var width = (float)(32 * scaleX);
            var height = (float)(32 * scaleZ);
            capi!.Render.RenderTexture(claims!.WhiteTextureId, x, z, width, height, capitalChunkRenderZ, capitalChunkColor);
            capi.Render.RenderRectangle(x, z, 54.75f, width, height, ColorUtil.ToRgba(230, 255, 204, 64));
        }
    }

    private void renderLabels(GuiElementMap map)
    {
        var bounds = map.CurrentBlockViewBounds;
        var scaleX = map.Bounds.InnerWidth / bounds.Width;
        var scaleZ = map.Bounds.InnerHeight / bounds.Length;
        // Capitals are drawn first, so their name labels claim screen space before nation and town
        // names.
        var hasNationLayer = map.mapLayers.Any(layer => layer is NationClaimLayer && layer.Active);
        labelBounds.Clear();
        if (hasNationLayer) renderCapitals(map);
        foreach (var label in claims!.MapLabels)
        {
            // Nation labels need an active nation layer and a zoom below 0.625; town labels need
            // this layer active and a zoom of at least 0.875; labels of territories no longer
            // present are skipped.
            if (label.Dimension != claims.Dimension ||
                label.Kind == ClaimKind.Nation && (!hasNationLayer || scaleX >= nationLabelZoom) ||
                label.Kind == ClaimKind.Town && (!Active || scaleX < townLabelZoom) ||
                !claims.Territories.ContainsKey((label.Kind, label.Id))) continue;
            if (label.Kind == ClaimKind.Nation)
            {
                renderNationLabel(map, label);
                continue;
            }
            // The anchor is the middle of the label's cell span, e.g. X1 4 and X2 6 give (4 + 6 +
            // 1) / 2 * 32 = 176, the center of blocks 128 to 224.
            var x = ((label.X1 + label.X2 + 1d) / 2d) * 32;
            var z = (label.Z + 0.5d) * 32;
            if (x < bounds.X1 || x > bounds.X2 || z < bounds.Z1 || z > bounds.Z2) continue;
            var texture = claims.GetMapLabel(label.Kind, label.Id);
            var width = texture.Width;
            var height = texture.Height;
            var textX = map.Bounds.absX + (x - bounds.X1) * scaleX;
            var textY = map.Bounds.absY + (z - bounds.Z1) * scaleZ;
            if (label.Kind == ClaimKind.Town)
            {
                // A small square marks the anchor, and the text is moved up so that its bottom
                // edge sits 5 scaled pixels above the anchor.
                var flagSize = (float)GuiElement.scaled(4);
                capi!.Render.RenderTexture(claims.WhiteTextureId, textX - flagSize / 2, textY - flagSize / 2, flagSize, flagSize, capitalRenderZ, null);
                textY -= height / 2 + GuiElement.scaled(5);
            }
            renderLabel(texture, textX - width / 2, textY - height / 2, width, height);
        }
    }

    private void renderNationLabel(GuiElementMap map, ClaimLabelInfo label)
    {
        var glyphs = GetNationLayout(map, label);
        if (glyphs == null || claims!.QuadModel == null) return;
        // The box around the glyph centers is padded by half the largest glyph size; if it
        // overlaps an earlier label, the whole nation name is skipped.
        var pad = glyphs.Max(glyph => Math.Max(glyph.Width, glyph.Height)) / 2;
        var left = glyphs.Min(glyph => glyph.X) - pad;
        var top = glyphs.Min(glyph => glyph.Y) - pad;
        var width = glyphs.Max(glyph => glyph.X) + pad - left;
        var height = glyphs.Max(glyph => glyph.Y) + pad - top;
        if (labelBounds.Any(other => left < other.X + other.Width && left + width > other.X && top < other.Z + other.Height && top + height > other.Z)) return;
        labelBounds.Add((left, top, width, height));
        var engineShader = capi!.Render.GetEngineShader(EnumShaderProgram.Gui);
        // Glyph textures are blended with premultiplied alpha; normal blending is switched back on
        // after the loop.
        capi.Render.GlToggleBlend(true, EnumBlendMode.PremultipliedAlpha);
        engineShader.Uniform("rgbaIn", nationLabelColor);
        engineShader.Uniform("applyColor", 0);
        engineShader.Uniform("extraGlow", 0);
        engineShader.Uniform("noTexture", 0f);
        engineShader.UniformMatrix("projectionMatrix", capi.Render.CurrentProjectionMatrix);
        foreach (var glyph in glyphs)
        {
            engineShader.BindTexture2D("tex2d", glyph.Texture, 0);
            (glyphMatrix ??= new()).Set(capi.Render.CurrentModelviewMatrix).Translate((float)glyph.X, (float)glyph.Y, capitalRenderZ).RotateZ((float)glyph.Rotation).Scale((float)glyph.Width / 2, (float)glyph.Height / 2, 0);
            engineShader.UniformMatrix("modelViewMatrix", glyphMatrix.Values);
            capi.Render.RenderMesh(claims.QuadModel);
        }
        capi.Render.GlToggleBlend(true);
    }

    /// <summary>
    /// Lays a nation name along a quadratic curve across the label's cell span, returning
    /// screen-space glyph centers, angles and sizes, or null when the text has no height or would
    /// be too small.
    /// </summary>
    public List<(int Texture, double X, double Y, double Rotation, double Width, double Height)>? GetNationLayout(GuiElementMap map, ClaimLabelInfo label)
    {
        var bounds = map.CurrentBlockViewBounds;
        var scaleX = map.Bounds.InnerWidth / bounds.Width;
        var scaleZ = map.Bounds.InnerHeight / bounds.Length;
        double toScreenX(double x) => map.Bounds.absX + (x * 32 - bounds.X1) * scaleX;
        double toScreenZ(double z) => map.Bounds.absY + (z * 32 - bounds.Z1) * scaleZ;
        var left = toScreenX(label.X1);
        var right = toScreenX(label.X2 + 1);
        var middle = (left + right) / 2;
        var leftZ = toScreenZ(label.CurveLeft);
        var middleZ = toScreenZ(label.CurveMiddle);
        var rightZ = toScreenZ(label.CurveRight);
        // This control point makes the curve pass through middleZ at t = 0.5; e.g. leftZ 100,
        // middleZ 80, rightZ 100 give control 60 and y(0.5) = 25 + 30 + 25 = 80. For X the control
        // is the midpoint, so x moves evenly from left to right.
        var control = 2 * middleZ - (leftZ + rightZ) / 2;
        var samples = new (double X, double Y, double Length)[nationCurveSamples + 1];
        for (var index = 0; index <= nationCurveSamples; index++)
        {
            var factor = index / (double)nationCurveSamples;
            var x = (1 - factor) * (1 - factor) * left + 2 * (1 - factor) * factor * middle + factor * factor * right;
            var y = (1 - factor) * (1 - factor) * leftZ + 2 * (1 - factor) * factor * control + factor * factor * rightZ;
            // Each sample stores the arc length so far, added up from 32 straight chords.
            samples[index] = (x, y, index == 0 ? 0 : samples[index - 1].Length + Math.Sqrt((x - samples[index - 1].X) * (x - samples[index - 1].X) + (y - samples[index - 1].Y) * (y - samples[index - 1].Y)));
        }
        var total = samples[^1].Length;
        var letters = claims!.GetNationGlyphs(label.Id);
        var height = letters.Max(letter => letter.Texture?.Height ?? 0);
        if (height == 0) return null;
        var gap = height * nationLabelLetterGap;
        var totalWidth = letters.Sum(letter => letter.Width) + gap * (letters.Count - 1);
        // The scale is the smaller of the two fits: 90% of the curve length and 90% of the label's
        // Z band in pixels. E.g. a 400 px curve with 200 px of text gives 1.8; three cells at
        // scaleZ 0.5 give 43.2 px over height 20, which is 2.16; so the scale is 1.8.
        var scale = Math.Min(total * nationLabelFill / totalWidth, (label.Z2 - label.Z + 1) * 32 * scaleZ * nationLabelFill / height);
        // Labels that would be drawn under 8 scaled pixels tall are dropped.
        if (height * scale < GuiElement.scaled(8)) return null;
        var layout = new List<(int, double, double, double, double, double)>();
        // Starting at half the unused length centers the text on the curve.
        var distance = (total - totalWidth * scale) / 2;
        var segment = 1;
        foreach (var letter in letters)
        {
            var texture = letter.Texture;
            var width = letter.Width;
            var glyphCenter = distance + width * scale / 2;
            // Letters without a texture still move the pen on by their width and gap, so they take
            // up space without being drawn.
            distance += (width + gap) * scale;
            if (texture == null) continue;
            while (segment < nationCurveSamples && samples[segment].Length < glyphCenter) segment++;
            var previous = samples[segment - 1];
            var next = samples[segment];
            var factor = next.Length > previous.Length ? (glyphCenter - previous.Length) / (next.Length - previous.Length) : 0;
            layout.Add((texture.TextureId, previous.X + (next.X - previous.X) * factor, previous.Y + (next.Y - previous.Y) * factor, Math.Atan2(next.Y - previous.Y, next.X - previous.X), texture.Width * scale, texture.Height * scale));
        }
        return layout;
    }

    private void renderLabel(LoadedTexture texture, double x, double y, double width, double height)
    {
        // The first label placed wins; a later one that overlaps any placed rectangle is not
        // drawn.
        if (labelBounds.Any(bounds => x < bounds.X + bounds.Width && x + width > bounds.X && y < bounds.Z + bounds.Height && y + height > bounds.Z)) return;
        capi!.Render.Render2DTexturePremultipliedAlpha(texture.TextureId, x, y, width, height, capitalRenderZ);
        labelBounds.Add((x, y, width, height));
    }

    private void renderCapitals(GuiElementMap map)
    {
        foreach (var territory in claims!.Territories.Values)
        {
            var capital = territory.Capital;
            if (territory.Kind != ClaimKind.Nation || capital == null || capital.Dimension != claims.Dimension) continue;
            capitalWorld.Set(capital.X, 0, capital.Z);
            map.TranslateWorldPosToViewPos(capitalWorld, ref capitalPoint);
            // The projected point is relative to the map's inner area, so capitals outside
            // 0..InnerWidth or 0..InnerHeight are skipped.
            if (capitalPoint.X < 0 || capitalPoint.Y < 0 || capitalPoint.X > map.Bounds.InnerWidth || capitalPoint.Y > map.Bounds.InnerHeight) continue;
            var x = map.Bounds.absX + capitalPoint.X;
            var y = map.Bounds.absY + capitalPoint.Y;
            capi!.Render.RenderTexture(claims.CapitalTextureId, x - capitalIconSize / 2, y - capitalIconSize / 2, capitalIconSize, capitalIconSize, capitalRenderZ, null);
            // Icons always show, but capital names appear only when zoomed in to 0.625 or more,
            // the range where nation names are hidden.
            if (map.Bounds.InnerWidth / map.CurrentBlockViewBounds.Width < nationLabelZoom) continue;
            var texture = claims.GetCapitalLabel(territory.Id);
            var gap = capitalIconSize / 2 + GuiElement.scaled(3);
            var labelX = x + gap;
            // The name moves to the left of the icon when it would run past the map's right edge.
            if (labelX + texture.Width > map.Bounds.absX + map.Bounds.InnerWidth) labelX = x - gap - texture.Width;
            renderLabel(texture, labelX, y - texture.Height / 2, texture.Width, texture.Height);
        }
    }

    public override void OnMouseMoveClient(MouseEvent args, GuiElementMap map, StringBuilder hoverText)
    {
        if (!Active || claims == null || !map.Bounds.PointInside(args.X, args.Y)) return;
        var bounds = map.CurrentBlockViewBounds;
        // The mouse pixel is turned back into world blocks, then floored to a 32-block cell;
        // flooring keeps negative coordinates right, e.g. block -1 is in cell -1.
        var x = bounds.X1 + (args.X - map.Bounds.absX) / map.Bounds.InnerWidth * bounds.Width;
        var z = bounds.Z1 + (args.Y - map.Bounds.absY) / map.Bounds.InnerHeight * bounds.Length;
        var cellX = (int)Math.Floor(x / 32);
        var cellZ = (int)Math.Floor(z / 32);
        if (!claims.Cells.TryGetValue((cellX, cellZ), out var cell) || !claims.Territories.TryGetValue((kind, getId(cell)), out var territory)) return;
        hoverText.AppendLine(Lang.Get(kind == ClaimKind.Nation ? "aegisclaims:hover-nation" : "aegisclaims:hover-town", territory.Name));
        // Bastion or acreage text shows only on the town layer, and only when the rules use
        // bastions.
        if (kind == ClaimKind.Town && claims.Rules.UseBastions) hoverText.AppendLine(Lang.Get(cell.IsBastion ? "aegisclaims:bastion" : "aegisclaims:acreage"));
        // If the capital has an empty name, the territory's name is used instead.
        if (territory.Capital != null && cell.IsCapital) hoverText.AppendLine(Lang.Get("aegisclaims:hover-capital", territory.Capital.Name.Length > 0 ? territory.Capital.Name : territory.Name));
    }

    public override void OnMouseUpClient(MouseEvent args, GuiElementMap map)
    {
        // Painter mouse-up events are passed on only through the active nation layer.
        if (kind == ClaimKind.Nation && Active && claims != null) claims.Painter.OnMouseUp(args, map);
    }
}

/// <summary>
/// The subclasses only fix the kind and the layer group code, which Title also uses for its
/// language key.
/// </summary>
public class NationClaimLayer(ICoreAPI api, IWorldMapManager maps) : ClaimMapLayer(api, maps, ClaimKind.Nation)
{
    public override string LayerGroupCode => "aegisnations";
}

public class TownClaimLayer(ICoreAPI api, IWorldMapManager maps) : ClaimMapLayer(api, maps, ClaimKind.Town)
{
    public override string LayerGroupCode => "aegistowns";
}
