// A stand-in for the game Vintage Story: the game's own systems that the mod asks for (the world
// map with its layers, the tutorials, vanilla reinforcement).
using System.Text;
using Newtonsoft.Json.Linq;
using Vintagestory.API.Client;
using Vintagestory.API.Common;
using Vintagestory.API.Config;
using Vintagestory.API.Datastructures;
using Vintagestory.API.MathTools;
using Vintagestory.API.Server;

namespace Vintagestory.GameContent
{
    public enum EnumMapAppSide { Server, Client }

    public interface IWorldMapManager
    {
        bool IsOpened { get; }
    }

    public abstract class MapLayer(ICoreAPI api, IWorldMapManager mapSink)
    {
        protected ICoreAPI api = api;
        protected IWorldMapManager mapSink = mapSink;
        public bool Active = true;
        public abstract string Title { get; }
        public abstract string LayerGroupCode { get; }
        public abstract EnumMapAppSide DataSide { get; }
        public virtual bool RequireChunkLoaded => true;
        public virtual void OnLoaded() { }
        public virtual void Render(GuiElementMap mapElem, float dt) { }
        public virtual void OnMouseMoveClient(MouseEvent args, GuiElementMap mapElem, StringBuilder hoverText) { }
        public virtual void OnMouseUpClient(MouseEvent args, GuiElementMap mapElem) { }
    }

    public class WaypointMapLayer(ICoreAPI api, IWorldMapManager mapSink) : MapLayer(api, mapSink)
    {
        public List<int> WaypointColors = [0xff0000, 0xff8800, 0xffee00, 0x33cc33, 0x0099ff, 0x3344cc, 0x9933cc, 0xffffff];
        public override string Title => "Waypoints";
        public override string LayerGroupCode => "waypoints";
        public override EnumMapAppSide DataSide => EnumMapAppSide.Server;
    }

    /// The map element: a view of ZoomLevel pixels per block, centred on a world position.
    public class GuiElementMap(List<MapLayer> mapLayers, ICoreClientAPI capi, ElementBounds bounds) : GuiElement(capi, bounds)
    {
        public List<MapLayer> mapLayers = mapLayers;
        public double ZoomLevel = 1;
        public double CenterX, CenterZ;
        public string HoverText = "";

        public Cuboidd CurrentBlockViewBounds => new()
        {
            X1 = CenterX - Bounds.InnerWidth / 2 / ZoomLevel, X2 = CenterX + Bounds.InnerWidth / 2 / ZoomLevel,
            Z1 = CenterZ - Bounds.InnerHeight / 2 / ZoomLevel, Z2 = CenterZ + Bounds.InnerHeight / 2 / ZoomLevel,
        };

        public void CenterMapTo(BlockPos pos) { CenterX = pos.X; CenterZ = pos.Z; }

        public void TranslateWorldPosToViewPos(Vec3d worldPos, ref Vec2f viewPos)
        {
            var view = CurrentBlockViewBounds;
            viewPos.X = (float)((worldPos.X - view.X1) * ZoomLevel);
            viewPos.Y = (float)((worldPos.Z - view.Z1) * ZoomLevel);
        }

        public override string Describe() => HoverText.Length > 0 ? HoverText.TrimEnd() : null;
    }

    public class GuiDialogWorldMap(ICoreClientAPI capi, WorldMapManager maps) : GuiDialog(capi)
    {
        private EnumDialogType type;
        public override EnumDialogType DialogType => type;
        public override string ToggleKeyCombinationCode => "worldmapdialog";

        public void Open(EnumDialogType type)
        {
            this.type = type;
            var size = type == EnumDialogType.Dialog ? (1200, 800) : (250, 250);
            var frame = ElementBounds.Fixed(100, 100, size.Item1, size.Item2);
            var map = new GuiElementMap(maps.MapLayers, capi, ElementBounds.Fixed(0, 0, size.Item1, size.Item2).WithParent(frame));
            var pos = capi.World.Player.Entity.Pos;
            map.CenterMapTo(new((int)pos.X, 0, (int)pos.Z));
            SingleComposer = capi.Gui.CreateCompo("worldmap", frame).AddElement(map, "mapElem").Compose();
            Composers["worldmap-layer-waypoints"] = capi.Gui.CreateCompo("worldmap-layer-waypoints", ElementBounds.Fixed(1310, 100, 200, 100))
                .AddDialogTitleBar("Waypoints").Compose();
            Composers["worldmap-layer-waypoints"].Enabled = type == EnumDialogType.Dialog;
            TryOpen();
        }
    }

    public class WorldMapManager : ModSystem, IWorldMapManager
    {
        private readonly List<(Type Type, double Position)> layerTypes = [];
        public List<MapLayer> MapLayers = [];
        public GuiDialogWorldMap worldMapDlg;
        private ICoreClientAPI capi;

        public bool IsOpened => worldMapDlg?.IsOpened() == true;
        public override double ExecuteOrder() => 0;
        /// <summary>
        /// Only the waypoint layer is registered in this stub. The game also registers its own
        /// chunk, player and entity layers, so those never appear in MapLayers here.
        /// </summary>
        public override void Start(ICoreAPI api) => RegisterMapLayer<WaypointMapLayer>("waypoints", 1);

        public void RegisterMapLayer<T>(string code, double position) where T : MapLayer => layerTypes.Add((typeof(T), position));

        private void loadLayers(ICoreAPI api)
        {
            MapLayers = [.. layerTypes.OrderBy(entry => entry.Position).Select(entry => (MapLayer)Activator.CreateInstance(entry.Type, api, this))];
            foreach (var layer in MapLayers) layer.OnLoaded();
        }

        public override void StartServerSide(ICoreServerAPI api) => loadLayers(api);

        public override void StartClientSide(ICoreClientAPI api)
        {
            capi = api;
            loadLayers(api);
            // Only the hotkey that opens the map as a dialog is registered here. The game also
            // registers a second hotkey that toggles the map as a HUD.
            api.Input.RegisterHotKey("worldmapdialog", "World map", GlKeys.M, HotkeyType.GUIOrOtherControls);
            api.Input.SetHotKeyHandler("worldmapdialog", _ => { ToggleMap(EnumDialogType.Dialog); return true; });
        }

        /// Opens the map as a dialog or a HUD, or closes it when it is open as that already.
        public void ToggleMap(EnumDialogType type)
        {
            if (IsOpened && worldMapDlg.DialogType == type) { worldMapDlg.TryClose(); return; }
            worldMapDlg?.TryClose();
            (worldMapDlg ??= new GuiDialogWorldMap(capi, this)).Open(type);
        }

        /// One frame: every layer renders and decides for itself what an inactive layer draws.
        public void Render(float dt)
        {
            if (worldMapDlg?.SingleComposer.GetElement("mapElem") is not GuiElementMap map || !IsOpened) return;
            foreach (var layer in MapLayers) layer.Render(map, dt);
        }
    }

    /// <summary>
    /// This behavior is empty in the stub, so a block that has it breaks like any other. The game's
    /// reinforcement behavior checks a block's reinforcement when it is broken and uses it up.
    /// </summary>
    public class BlockBehaviorReinforcable(Block block) : BlockBehavior(block);

    public interface ITutorial
    {
        void Init();
        void Load();
        bool CheckPlayerInventory();
        bool OnHotkeyPressed(string hotkeyCode);
        IReadOnlyList<TutorialStepBase> Steps { get; }
    }

    /// A tutorial's steps, saved per world by step code.
    public abstract class TutorialBase(ICoreClientAPI capi, string pageCode) : ITutorial
    {
        protected ICoreClientAPI capi = capi;
        protected string pageCode = pageCode;
        protected List<TutorialStepBase> steps = [];
        public IReadOnlyList<TutorialStepBase> Steps => steps;
        private Dictionary<string, JObject> saved => capi.ModLoader.GetModSystem<ModSystemTutorial>().Saved;

        protected abstract void initTutorialSteps();
        public void Init() => initTutorialSteps();

        protected void addSteps(params TutorialStepBase[] added)
        {
            foreach (var step in added)
            {
                step.index = steps.Count;
                steps.Add(step);
            }
        }

        public void Load()
        {
            var job = new JsonObject(saved.GetValueOrDefault(pageCode) ?? new JObject());
            foreach (var step in steps) step.FromJson(job);
        }

        public void Save()
        {
            var job = new JsonObject(new JObject());
            foreach (var step in steps) step.ToJson(job);
            saved[pageCode] = (JObject)job.Token;
        }

        public bool CheckPlayerInventory()
        {
            var changed = false;
            foreach (var step in steps.ToList()) changed |= step.DoCheckPlayerInventory(capi.World.Player.InventoryManager);
            if (changed) Save();
            return changed;
        }

        /// Only the first unfinished step takes a hotkey.
        public bool OnHotkeyPressed(string hotkeyCode)
        {
            if (steps.FirstOrDefault(step => !step.Complete)?.OnHotkeyPressed(hotkeyCode) != true) return false;
            Save();
            return true;
        }
    }

    public abstract class TutorialStepBase
    {
        public string code, text;
        public int index;
        public abstract bool Complete { get; }
        public abstract RichTextComponentBase[] GetText(CairoFont font);
        public virtual bool DoCheckPlayerInventory(IPlayerInventoryManager inventoryManager) => false;
        public virtual bool OnHotkeyPressed(string hotkeyCode) => false;
        public abstract void Skip();
        public abstract void Restart();
        public abstract void FromJson(JsonObject job);
        public abstract void ToJson(JsonObject job);

        public static TutorialStepBase Press(ICoreClientAPI capi, string code, string text, params string[] hotkeys) =>
            new TutorialStepPressHotkeys(capi, code, text, hotkeys);
    }

    /// Finishes once each of its hotkeys was pressed; the text names their keys.
    public class TutorialStepPressHotkeys : TutorialStepBase
    {
        private readonly ICoreClientAPI capi;
        private readonly string[] hotkeys;
        private readonly HashSet<string> pressed = [];

        public TutorialStepPressHotkeys(ICoreClientAPI capi, string code, string text, string[] hotkeys)
        {
            this.capi = capi;
            this.code = code;
            this.text = text;
            this.hotkeys = hotkeys;
        }

        public override bool Complete => hotkeys.All(pressed.Contains);

        public override RichTextComponentBase[] GetText(CairoFont font) => VtmlUtil.Richtextify(capi,
            Lang.Get("tutorialstep-numbered", index + 1, Lang.Get(text, hotkeys
                .Select(hotkey => capi.Input.HotKeys.TryGetValue(hotkey, out var key) ? key.Key.ToString() : hotkey).ToArray())), font);

        public override bool OnHotkeyPressed(string hotkeyCode) => hotkeys.Contains(hotkeyCode) && pressed.Add(hotkeyCode);
        public override void Skip() => pressed.UnionWith(hotkeys);
        public override void Restart() => pressed.Clear();

        public override void FromJson(JsonObject job)
        {
            if (job[code]["done"].AsBool()) Skip();
        }

        public override void ToJson(JsonObject job)
        {
            if (Complete) ((JObject)job.Token)[code] = new JObject { ["done"] = true };
        }
    }

    public class ModSystemTutorial : ModSystem
    {
        public Dictionary<string, ITutorial> Tutorials = [];
        /// Each tutorial's saved progress, as the world keeps it.
        public Dictionary<string, JObject> Saved = [];
        public ITutorial Active;

        public override bool ShouldLoad(EnumAppSide forSide) => forSide == EnumAppSide.Client;

        public override void StartClientSide(ICoreClientAPI api) =>
            api.Event.RegisterGameTickListener(_ => Active?.CheckPlayerInventory(), 200);

        public void StartTutorial(string code)
        {
            Active = Tutorials[code];
            Active.Init();
            Active.Load();
        }
    }
}
