/*
 * Runs a brush for painting territory claims on the world map. It adds a side panel to the map
 * dialog for choosing a target territory, a mode, a brush radius and keep or replace. While the
 * middle button is held, it turns the mouse position into a 32-block chunk and sends a
 * ClaimPaintRequest covering the segment from the last sent chunk to the new one, at most one
 * every 100 ms. Tick must be called every frame: it rebuilds the panel when needed and drives the
 * stroke. OnMouseUp records the release chunk as a pending tail, and Tick retries it until the
 * throttle lets it through. RenderPreview draws the chunk grid and the brush outline.
 */
using System;
using System.Linq;
using System.Collections.Generic;
using Vintagestory.API.Client;
using Vintagestory.API.Common;
using Vintagestory.API.Config;
using Vintagestory.API.MathTools;
using Vintagestory.GameContent;

namespace AegisClaims
{
    public class ClaimPainter
    {
        private ICoreClientAPI api;
        private ClaimsSystem claimsSystem;
        private WorldMapManager mapManager;
        private IClientNetworkChannel network;
        /// <summary>
        /// Key under which the panel is stored in dialog.Composers; getPanelTop skips it so the
        /// panel never positions itself against itself.
        /// </summary>
        private const string panelKey = "worldmap-layer-aegisnations";
        /// <summary>
        /// Brush fill is drawn under the hovered chunk, and both are drawn under the outlines.
        /// </summary>
        private const float brushRenderZ = 56f;
        private const float hoverRenderZ = 57f;
        private const float outlineRenderZ = 58f;
        /// <summary>
        /// Holds the chosen dropdown value in the form "kind:id", or is empty when there is nothing
        /// to paint.
        /// </summary>
        private string selected;
        /// <summary>
        /// Holds 0 for off, 1 for paint and 2 for erase, matching the mode dropdown values.
        /// </summary>
        private int mode;
        /// <summary>
        /// Holds the brush half-width in chunks: 0 paints one chunk, and 2 paints a 5x5 square.
        /// </summary>
        private int radius;
        private bool replace;
        private bool invalidated;
        /// <summary>
        /// Set when the title bar close button is pressed, and cleared only by OnMapClosed, so the
        /// panel stays away until the map is reopened.
        /// </summary>
        private bool hidden;
        private GuiComposer panel;
        private GuiComposer mapComposer;
        private double panelTop;
        /// <summary>
        /// Holds the last chunk sent, which becomes the start of the next segment, so a fast drag
        /// still paints a continuous line.
        /// </summary>
        private (int, int)? previous;
        /// <summary>
        /// Holds the release chunk that is still waiting for the send throttle.
        /// </summary>
        private (int, int)? tail;
        private long lastSend;
        private readonly Vec4f gridColor = new Vec4f(1, 1, 1, 0.3f);
        private readonly Vec4f paintColor = new Vec4f(0.25f, 0.9f, 0.4f, 0.22f);
        private readonly Vec4f eraseColor = new Vec4f(1, 0.2f, 0.2f, 0.25f);
        private readonly Vec4f hoverColor = new Vec4f(1, 0.9f, 0.35f, 0.35f);

        public ClaimPainter(ICoreClientAPI capi, ClaimsSystem claims, WorldMapManager maps, IClientNetworkChannel channel)
        {
            api = capi;
            claimsSystem = claims;
            mapManager = maps;
            network = channel;
            selected = "";
            invalidated = true;
        }

        /// <summary>
        /// Forces a rebuild on the next enabled Tick and switches painting off, so no stroke
        /// continues against a stale territory list.
        /// </summary>
        public void Invalidate()
        {
            invalidated = true;
            mode = 0;
            StopStroke();
        }

        public void OnMapClosed()
        {
            hidden = false;
            StopStroke();
        }

        public void StopStroke()
        {
            previous = null;
            tail = null;
        }

        public void Tick(GuiDialogWorldMap dialog, GuiElementMap map)
        {
            bool enabled = !hidden && claimsSystem.CanPaint && dialog.DialogType == EnumDialogType.Dialog
                && mapManager.MapLayers.Any(layer => layer is NationClaimLayer && layer.Active);

            if (enabled)
            {
                // Rebuilds when flagged, when the map dialog has a new composer, or when other
                // layer panels have moved the place where this panel belongs.
                if (invalidated || mapComposer != dialog.SingleComposer || panel != null && getPanelTop(dialog) != panelTop)
                    compose(dialog, getPanelTop(dialog));
            }

            if (panel != null)
                panel.Enabled = enabled;

            if (!enabled || mode == 0 || selected.Length == 0)
            {
                StopStroke();
                return;
            }

            // Once the button is released, a pending tail is retried each tick; paintChunk returns
            // false only while throttled, so the tail survives until it is sent.
            if (!api.Input.MouseButton.Middle)
            {
                if (!tail.HasValue || paintChunk(tail.Value))
                    StopStroke();

                return;
            }

            if (!map.Bounds.PointInside(api.Input.MouseX, api.Input.MouseY))
            {
                StopStroke();
                return;
            }

            // The button is held again, so any old release point is dropped in favour of the live
            // position.
            tail = null;
            paintChunk(getChunk(map, api.Input.MouseX, api.Input.MouseY));
        }

        /// <summary>
        /// Places the panel 10 scaled pixels below the lowest enabled panel from another world map
        /// layer, or at the map dialog's top if there is none.
        /// </summary>
        private double getPanelTop(GuiDialogWorldMap dialog)
        {
            double top = dialog.SingleComposer.Bounds.renderY;
            foreach (var (key, composer) in dialog.Composers)
                if (key != panelKey && key.StartsWith("worldmap-layer-") && composer.Enabled)
                    top = Math.Max(top, composer.Bounds.renderY + composer.Bounds.OuterHeight + GuiElement.scaled(10));
            // Divides by GUIScale because the result feeds WithFixedPosition, which works in
            // unscaled units.
            return top / RuntimeEnv.GUIScale;
        }

        private void compose(GuiDialogWorldMap dialog, double top)
        {
            panelTop = top;
            panel?.Dispose();
            mapComposer = dialog.SingleComposer;
            // Each nation with a capital also gets a synthetic Capital entry with the nation's Id,
            // named after the capital or, if that name is empty, after the nation.
            var capitals = claimsSystem.Territories.Values.Where(entry => entry.Kind == ClaimKind.Nation && entry.Capital != null)
                .Select(entry => new TerritoryInfo { Id = entry.Id, Name = entry.Capital.Name.Length > 0 ? entry.Capital.Name : entry.Name, Kind = ClaimKind.Capital });
            var available = claimsSystem.Territories.Values.Concat(capitals).OrderBy(entry => entry.Kind).ThenBy(entry => entry.Name).ToArray();
            var values = available.Select(entry => $"{(int) entry.Kind}:{entry.Id}").ToArray();
            var names = available.Select(entry => Lang.Get(entry.Kind == ClaimKind.Nation ? "aegisclaims:painter-nation" : entry.Kind == ClaimKind.Capital ? "aegisclaims:painter-capital" : "aegisclaims:painter-town", entry.Name, entry.Id)).ToArray();
            // If the previous selection no longer exists, it falls back to the first entry, or to
            // empty when there are no territories.
            int currentTarget = Array.IndexOf(values, selected);

            if (currentTarget < 0)
            {
                currentTarget = 0;
                selected = values.FirstOrDefault() ?? "";
            }

            // An empty list gets one placeholder entry whose value is empty, so the dropdown can
            // be built while selected stays empty and Tick refuses to paint.
            if (values.Length == 0)
            {
                values = new[] { "" };
                names = new[] { Lang.Get("aegisclaims:painter-empty") };
            }

            // Clamps the radius in case the server's maximum brush radius has shrunk since it was
            // set.
            radius = Math.Min(radius, claimsSystem.MaxBrushRadius);
            // Anchors the panel 10 units to the right of the map dialog's outer edge.
            var dialogBounds = ElementStdBounds.AutosizedMainDialog.WithAlignment(EnumDialogArea.None)
                .WithFixedPosition((mapComposer.Bounds.renderX + mapComposer.Bounds.OuterWidth) / RuntimeEnv.GUIScale + 10, top);

            var insetBounds = ElementBounds.Fill.WithFixedPadding(GuiStyle.ElementToDialogPadding);
            insetBounds.BothSizing = ElementSizing.FitToChildren;
            panel = api.Gui.CreateCompo(panelKey, dialogBounds)
            .AddShadedDialogBG(insetBounds, false)
            .AddDialogTitleBar(Lang.Get("aegisclaims:painter-title"), () => { mode = 0; StopStroke(); panel.Enabled = false; hidden = true; })
            .BeginChildElements(insetBounds)
            .AddDropDown(values, names, currentTarget, (value, _) => { selected = value; StopStroke(); }, ElementBounds.Fixed(0, 30, 220, 30), "target")
            .AddDropDown(new[] { "0", "1", "2" }, new[] { Lang.Get("aegisclaims:painter-off"), Lang.Get("aegisclaims:painter-paint"), Lang.Get("aegisclaims:painter-erase") }, mode, (value, _) => { mode = int.Parse(value); StopStroke(); }, ElementBounds.Fixed(0, 70, 220, 30), "mode")
            .AddStaticText(Lang.Get("aegisclaims:painter-radius", claimsSystem.MaxBrushRadius), CairoFont.WhiteSmallText(), ElementBounds.Fixed(0, 112, 220, 25))
            .AddNumberInput(ElementBounds.Fixed(0, 141, 220, 30), value => { if (int.TryParse(value, out int parsed) && parsed >= 0 && parsed <= claimsSystem.MaxBrushRadius) { radius = parsed; StopStroke(); } }, null, "radius")
            .AddDropDown(new[] { "keep", "replace" }, new[] { Lang.Get("aegisclaims:painter-keep"), Lang.Get("aegisclaims:painter-replace") }, replace ? 1 : 0, (value, _) => { replace = value == "replace"; StopStroke(); }, ElementBounds.Fixed(0, 183, 220, 30))
            .EndChildElements().Compose();
            // The number input starts blank, so the current radius is written in after Compose;
            // text outside 0 to the maximum is ignored by the callback.
            panel.GetNumberInput("radius").SetValue(radius);
            dialog.Composers[panelKey] = panel;
            invalidated = false;
        }

        /// <summary>
        /// Unlike the check in Tick, this one requires a non-zero mode and does not look at hidden.
        /// </summary>
        private bool enabled => claimsSystem.CanPaint && mode != 0 && mapManager.worldMapDlg?.DialogType == EnumDialogType.Dialog
            && mapManager.MapLayers.Any(layer => layer is NationClaimLayer && layer.Active);

        private bool canPaint(GuiElementMap map) => selected.Length > 0 && enabled && map.Bounds.PointInside(api.Input.MouseX, api.Input.MouseY);

        /// <summary>
        /// Maps screen pixels to block coordinates through the visible block range, then to chunks.
        /// For example, with view X1 = 0 and a width of 640 blocks over 320 pixels, a mouse 100
        /// pixels in gives block 200 and chunk 6. Floor keeps negative blocks right: block -5 maps
        /// to chunk -1.
        /// </summary>
        private (int, int) getChunk(GuiElementMap map, int mouseX, int mouseY)
        {
            var view = map.CurrentBlockViewBounds;
            double blockX = view.X1 + (mouseX - map.Bounds.absX) / map.Bounds.InnerWidth * view.Width;
            double blockZ = view.Z1 + (mouseY - map.Bounds.absY) / map.Bounds.InnerHeight * view.Length;
            return ((int) Math.Floor(blockX / 32), (int) Math.Floor(blockZ / 32));
        }

        /// <summary>
        /// Returns true when the chunk was sent or equals the last one sent, and false only when
        /// the 100 ms throttle blocked it.
        /// </summary>
        private bool paintChunk((int, int) next)
        {
            if (previous is (int lastX, int lastZ) && lastX == next.Item1 && lastZ == next.Item2)
                return true;
            long now = api.World.ElapsedMilliseconds;
            if (now - lastSend < 100)
                return false;

            // The first point of a stroke has no previous chunk, so its segment starts and ends on
            // the same chunk.
            var origin = previous.GetValueOrDefault(next);
            // A jump longer than ClaimsSystem.MaxPaintStrokeLength on either axis is sent as a
            // single point instead of a line; the long casts keep the subtraction from
            // overflowing.
            if (Math.Abs((long) next.Item1 - origin.Item1) > ClaimsSystem.MaxPaintStrokeLength
                || Math.Abs((long) next.Item2 - origin.Item2) > ClaimsSystem.MaxPaintStrokeLength)
                origin = next;

            // The kind comes from the first digit of selected, and the id from everything after
            // the "kind:" prefix at index 2.
            network.SendPacket(new ClaimPaintRequest
            {
                Kind = (ClaimKind) (selected[0] - '0'),
                ClaimId = selected.Substring(2),
                X1 = origin.Item1,
                Z1 = origin.Item2,
                X2 = next.Item1,
                Z2 = next.Item2,
                Radius = radius,
                Erase = mode == 2,
                Replace = replace,
                Dimension = api.World.Player.Entity.Pos.Dimension
            });
            previous = next;
            lastSend = now;
            return true;
        }

        /// <summary>
        /// Records the release position because the last throttled Tick may have missed the final
        /// chunk.
        /// </summary>
        public void OnMouseUp(MouseEvent args, GuiElementMap map)
        {
            if (args.Button != EnumMouseButton.Middle || !canPaint(map))
                return;
            tail = getChunk(map, args.X, args.Y);
            args.Handled = true;
        }

        public void RenderPreview(GuiElementMap map)
        {
            if (!enabled)
                return;
            var view = map.CurrentBlockViewBounds;
            double scaleX = map.Bounds.InnerWidth / view.Width;
            double scaleZ = map.Bounds.InnerHeight / view.Length;

            // Ceiling and Floor keep only the chunk boundaries inside the view: for X1 = -40 and
            // X2 = 100, lines are drawn at -32, 0, 32, 64 and 96.
            for (int x = (int) Math.Ceiling(view.X1 / 32); x <= Math.Floor(view.X2 / 32); x++)
            {
                double lineLeft = map.Bounds.absX + (x * 32d - view.X1) * scaleX;
                api.Render.RenderTexture(claimsSystem.WhiteTextureId, lineLeft, map.Bounds.absY, 1, map.Bounds.InnerHeight, ClaimMapLayer.PainterRenderZ, gridColor);
            }

            for (int z = (int) Math.Ceiling(view.Z1 / 32); z <= Math.Floor(view.Z2 / 32); z++)
            {
                double lineTop = map.Bounds.absY + (z * 32d - view.Z1) * scaleZ;
                api.Render.RenderTexture(claimsSystem.WhiteTextureId, map.Bounds.absX, lineTop, map.Bounds.InnerWidth, 1, ClaimMapLayer.PainterRenderZ, gridColor);
            }

            if (!map.Bounds.PointInside(api.Input.MouseX, api.Input.MouseY))
                return;

            var hover = getChunk(map, api.Input.MouseX, api.Input.MouseY);
            // The brush square spans 2 * radius + 1 chunks, centred on the hovered chunk.
            float left = (float) (map.Bounds.absX + ((hover.Item1 - radius) * 32d - view.X1) * scaleX);
            float top = (float) (map.Bounds.absY + ((hover.Item2 - radius) * 32d - view.Z1) * scaleZ);
            float width = (float) ((radius * 2 + 1) * 32 * scaleX);
            float height = (float) ((radius * 2 + 1) * 32 * scaleZ);
            api.Render.RenderTexture(claimsSystem.WhiteTextureId, left, top, width, height, brushRenderZ, mode == 2 ? eraseColor : paintColor);

            double chunkLeft = map.Bounds.absX + (hover.Item1 * 32d - view.X1) * scaleX;
            double chunkTop = map.Bounds.absY + (hover.Item2 * 32d - view.Z1) * scaleZ;
            api.Render.RenderTexture(claimsSystem.WhiteTextureId, chunkLeft, chunkTop, 32 * scaleX, 32 * scaleZ, hoverRenderZ, hoverColor);

            // Outlines both the brush square and the hovered chunk on top of the fills.
            api.Render.RenderRectangle(left, top, outlineRenderZ, width, height, -1);
            api.Render.RenderRectangle((float) chunkLeft, (float) chunkTop, outlineRenderZ, (float) (32 * scaleX), (float) (32 * scaleZ), -1);
        }
    }
}
