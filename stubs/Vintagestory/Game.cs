// A stand-in for the game Vintage Story itself: a one-player world with a server side and a client
// side, each loading the ModSystems of the assemblies it is given. It plays the player's input
// (hotkeys, chat, the mouse on the map, using and breaking blocks, clicking and typing in dialogs)
// and prints what the open dialogs show.
using System.Reflection;
using System.Text;
using Vintagestory.API.Client;
using Vintagestory.API.Common;
using Vintagestory.API.Common.Entities;
using Vintagestory.API.Config;
using Vintagestory.API.Datastructures;
using Vintagestory.API.MathTools;
using Vintagestory.API.Server;
using Vintagestory.Client.NoObf;
using Vintagestory.GameContent;

namespace Vintagestory
{
    public class Player(string uid, string name) : IClientPlayer, IServerPlayer
    {
        public string PlayerUID => uid;
        public string PlayerName => name;
        public EntityPlayer Entity { get; } = new();
        public IPlayerInventoryManager InventoryManager { get; } = new Inventory();

        private class Inventory : IPlayerInventoryManager
        {
            public ItemSlot ActiveHotbarSlot { get; } = new();
        }
    }

    public class ModLoader : IModLoader
    {
        public List<ModSystem> Loaded = [];
        public T GetModSystem<T>(bool withInheritance = true) where T : ModSystem =>
            Loaded.OfType<T>().FirstOrDefault(system => withInheritance || system.GetType() == typeof(T));
    }

    /// One side's world. Both sides read the same block map, each through its own block instances;
    /// only the server's changes reach the map.
    public class World(StandInGame game, EnumAppSide side, ICoreAPI api) : IClientWorldAccessor, IBlockAccessor
    {
        public List<Block> Blocks = [];
        public EnumAppSide Side => side;
        public ICoreAPI Api => api;
        public IBlockAccessor BlockAccessor => this;
        public long ElapsedMilliseconds => game.Now;
        public ITreeAttribute Config => game.Config;
        public EntityPos DefaultSpawnPosition { get; } = new();
        public IClientPlayer Player => side == EnumAppSide.Client ? game.ClientPlayer : null;
        public Block GetBlock(int blockId) => Blocks[blockId];
        public Block GetBlock(BlockPos pos) => Blocks[game.BlockMap.GetValueOrDefault(pos)];

        public void SetBlock(int blockId, BlockPos pos)
        {
            if (side == EnumAppSide.Client) return;
            var old = GetBlock(pos);
            if (blockId == 0) game.BlockMap.Remove(pos); else game.BlockMap[pos] = blockId;
            if (old.Id != 0) old.OnBlockRemoved(this, pos);
        }
    }

    public abstract class CoreApi : ICoreAPI
    {
        public readonly ModLoader Loader = new();
        public readonly Dictionary<string, Type> BlockBehaviorClasses = [];
        public World GameWorld;
        public abstract EnumAppSide Side { get; }
        public IModLoader ModLoader => Loader;
        public IWorldAccessor World => GameWorld;
        public void RegisterBlockBehaviorClass(string className, Type behaviorType) => BlockBehaviorClasses[className] = behaviorType;
    }

    public class ServerEventAPI : IServerEventAPI
    {
        public event PlayerDelegate PlayerJoin;
        public void TriggerPlayerJoin(IServerPlayer player) => PlayerJoin?.Invoke(player);
    }

    public class NetworkAPI(StandInGame game, EnumAppSide side) : IClientNetworkAPI, IServerNetworkAPI
    {
        public readonly Dictionary<string, NetworkChannel> Channels = [];
        private NetworkChannel register(string name) => Channels[name] = new NetworkChannel(game, side, name);
        IClientNetworkChannel IClientNetworkAPI.RegisterChannel(string channelName) => register(channelName);
        IServerNetworkChannel IServerNetworkAPI.RegisterChannel(string channelName) => register(channelName);
        public IServerNetworkChannel GetChannel(string channelName) => Channels.GetValueOrDefault(channelName);
    }

    public class ServerApi : CoreApi, ICoreServerAPI
    {
        public ServerApi(StandInGame game)
        {
            GameWorld = new World(game, EnumAppSide.Server, this);
            Network = new NetworkAPI(game, EnumAppSide.Server);
        }

        public override EnumAppSide Side => EnumAppSide.Server;
        public NetworkAPI Network { get; }
        IServerNetworkAPI ICoreServerAPI.Network => Network;
        public ServerEventAPI Event { get; } = new();
        IServerEventAPI ICoreServerAPI.Event => Event;
    }

    public class ClientApi : CoreApi, ICoreClientAPI
    {
        public readonly List<string> Errors = [];
        public readonly Dictionary<string, Action<LinkTextComponent>> LinkProtocols = [];

        public ClientApi(StandInGame game)
        {
            GameWorld = new World(game, EnumAppSide.Client, this);
            Network = new NetworkAPI(game, EnumAppSide.Client);
            Gui = new GuiAPI(this);
        }

        public override EnumAppSide Side => EnumAppSide.Client;
        IClientWorldAccessor ICoreClientAPI.World => GameWorld;
        public NetworkAPI Network { get; }
        IClientNetworkAPI ICoreClientAPI.Network => Network;
        public ClientEventAPI Event { get; } = new();
        public InputAPI Input { get; } = new();
        public GuiAPI Gui { get; }
        public RenderAPI Render { get; } = new();
        /// <summary>
        /// Only the text is kept here, added to Errors for Screen to print; the sender and error
        /// code are ignored, whereas the game shows the error to the player on screen.
        /// </summary>
        public void TriggerIngameError(object sender, string errorCode, string text) => Errors.Add(text);
        public void RegisterLinkProtocol(string protocolname, Action<LinkTextComponent> onLinkClicked) => LinkProtocols[protocolname] = onLinkClicked;
    }

    /// The game's character dialog, with a tab of its own before the ones mods add.
    public class GuiDialogCharacter : GuiDialogCharacterBase
    {
        private const int gameTabs = 1;
        public int CurrentTab;
        public override string ToggleKeyCombinationCode => "characterdialog";

        public GuiDialogCharacter(ICoreClientAPI capi) : base(capi) => Tabs.Add(new() { Name = "Character", DataInt = 0 });

        public override void OnGuiOpened() => compose();

        public void ClickTab(int tab)
        {
            CurrentTab = tab;
            compose();
            OnTabClicked(tab);
        }

        private void compose()
        {
            var content = ElementBounds.Fixed(0, 30, 400, 200);
            var composer = capi.Gui.CreateCompo("playercharacter", ElementStdBounds.AutosizedMainDialog)
                .AddDialogTitleBar("Character", () => TryClose())
                .AddHorizontalTabs([.. Tabs], ElementBounds.Fixed(0, 0, 400, 25), ClickTab, CairoFont.WhiteSmallText(), CairoFont.WhiteSmallText(), "tabs")
                .BeginChildElements(content);
            composer.GetHorizontalTabs("tabs").activeElement = Tabs.FindIndex(tab => tab.DataInt == CurrentTab);
            if (CurrentTab >= gameTabs) RenderTabHandlers[CurrentTab - gameTabs](composer);
            else composer.AddStaticText(capi.World.Player.PlayerName, CairoFont.WhiteSmallText(), ElementBounds.Fixed(0, 0, 400, 25));
            Composers["playercharacter"] = composer.EndChildElements().Compose();
        }
    }

    public class StandInGame : IDisposable
    {
        public long Now;
        public readonly TreeAttribute Config = [];
        public readonly Dictionary<BlockPos, int> BlockMap = [];
        public readonly Player ClientPlayer = new("player-uid", "Player");
        public readonly Player ServerPlayer = new("player-uid", "Player");
        public readonly ServerApi Server;
        public readonly ClientApi Client;
        public readonly HudElementCoordinates Coordinates;
        public readonly GuiDialogCharacter CharacterDialog;
        /// How many ticks the last BreakBlock took.
        public int BreakTicks;
        /// Every packet sent, by either side, in order.
        public readonly List<object> Sent = [];
        /// While set, packets wait in the queue, as over a slow network.
        public bool Paused;
        private readonly Queue<(EnumAppSide To, string Channel, int Index, byte[] Data)> packets = new();
        private bool left;

        public StandInGame(params Assembly[] mods)
        {
            Server = new ServerApi(this);
            Client = new ClientApi(this);
            RegisterBlock("air", () => new Block(), 9999);
            foreach (var mod in mods) Lang.Load(Path.GetDirectoryName(mod.Location));
            var types = mods.Prepend(typeof(StandInGame).Assembly).Distinct()
                .SelectMany(assembly => assembly.GetTypes())
                .Where(type => type.IsSubclassOf(typeof(ModSystem)) && !type.IsAbstract).ToList();
            foreach (var api in new CoreApi[] { Server, Client })
                api.Loader.Loaded = [.. types.Select(type => (ModSystem)Activator.CreateInstance(type))
                    .Where(system => system.ShouldLoad(api.Side)).OrderBy(system => system.ExecuteOrder())];
            foreach (var system in Server.Loader.Loaded) system.Start(Server);
            foreach (var system in Server.Loader.Loaded) system.StartServerSide(Server);
            foreach (var system in Client.Loader.Loaded) system.Start(Client);
            CharacterDialog = new GuiDialogCharacter(Client);
            Client.Gui.LoadedGuis.Add(CharacterDialog);
            Coordinates = new HudElementCoordinates(Client);
            Client.Gui.LoadedGuis.Add(Coordinates);
            foreach (var system in Client.Loader.Loaded) system.StartClientSide(Client);
            Coordinates.TryOpen();
            Client.Event.RegisterGameTickListener(Coordinates.Every250ms, 250);
        }

        public WorldMapManager Maps => Client.Loader.GetModSystem<WorldMapManager>();
        public GuiElementMap Map => Maps.worldMapDlg?.SingleComposer.GetElement("mapElem") as GuiElementMap;
        public NetworkChannel Channel(EnumAppSide side, string name) =>
            (side == EnumAppSide.Server ? Server.Network : Client.Network).Channels.GetValueOrDefault(name);

        public void Post(EnumAppSide to, string channel, int index, byte[] data, object packet)
        {
            Sent.Add(packet);
            packets.Enqueue((to, channel, index, data));
        }

        /// Registers a block on both sides under the same id.
        public int RegisterBlock(string code, Func<Block> create, int replaceable = 0)
        {
            var id = Server.GameWorld.Blocks.Count;
            foreach (var world in new[] { Server.GameWorld, Client.GameWorld })
            {
                var block = create();
                block.Id = id;
                block.Code = new AssetLocation(code);
                block.Replaceable = replaceable;
                world.Blocks.Add(block);
            }
            return id;
        }

        /// The player joins: the server hears of it and the client finishes loading the level.
        public void Join()
        {
            Server.Event.TriggerPlayerJoin(ServerPlayer);
            Client.Event.TriggerLevelFinalize();
            Deliver();
        }

        /// Hands every queued packet to the other side's handler, until none is left.
        public void Deliver()
        {
            while (!Paused && packets.TryDequeue(out var packet))
                Channel(packet.To, packet.Channel)?.Receive(packet.Index, packet.Data, ServerPlayer);
        }

        /// The game advances: tick listeners run, packets arrive, and an open map renders a frame.
        public void Tick(int milliseconds = 100)
        {
            Now += milliseconds;
            Client.Event.Tick(Now);
            Deliver();
            Client.Render.Calls.Clear();
            Maps.Render(milliseconds / 1000f);
        }

        public void MoveTo(double x, double y, double z, int dimension = 0)
        {
            foreach (var player in new[] { ClientPlayer, ServerPlayer })
            {
                player.Entity.Pos.X = x;
                player.Entity.Pos.Y = y;
                player.Entity.Pos.Z = z;
                player.Entity.Pos.Dimension = dimension;
            }
        }

        public void PressKey(GlKeys key)
        {
            foreach (var hotkey in Client.Input.HotKeys.Values.Where(hotkey => hotkey.Key == key).ToList())
            {
                hotkey.Handler?.Invoke(new KeyCombination { KeyCode = key });
                Client.Loader.GetModSystem<ModSystemTutorial>()?.Active?.OnHotkeyPressed(hotkey.Code);
            }
            Deliver();
        }

        /// Returns whether the message went on to the server.
        public bool Chat(string message)
        {
            var sent = Client.Event.SendChatMessage(message);
            Deliver();
            return sent;
        }

        public void ClickLink(string href)
        {
            Client.LinkProtocols[href[..href.IndexOf("://")]](new LinkTextComponent { Href = href });
            Deliver();
        }

        public void MoveMouse(int x, int y)
        {
            Client.Input.MouseX = x;
            Client.Input.MouseY = y;
            if (Map is not { } map || !Maps.IsOpened) return;
            var hover = new StringBuilder();
            foreach (var layer in Maps.MapLayers) layer.OnMouseMoveClient(new MouseEvent(x, y), map, hover);
            map.HoverText = hover.ToString();
        }

        public void MouseDown(EnumMouseButton button) => setButton(button, true);

        public void MouseUp(EnumMouseButton button)
        {
            setButton(button, false);
            if (Map is not { } map || !Maps.IsOpened) return;
            var args = new MouseEvent(Client.Input.MouseX, Client.Input.MouseY, button);
            foreach (var layer in Maps.MapLayers)
                if (!args.Handled) layer.OnMouseUpClient(args, map);
        }

        private void setButton(EnumMouseButton button, bool down)
        {
            if (button == EnumMouseButton.Left) Client.Input.MouseButton.Left = down;
            if (button == EnumMouseButton.Middle) Client.Input.MouseButton.Middle = down;
            if (button == EnumMouseButton.Right) Client.Input.MouseButton.Right = down;
        }

        /// The game's access check near the player.
        public EnumWorldAccessResponse TestAccess(BlockPos pos, EnumBlockAccessFlags flags, out string claimant) =>
            Client.Event.TestBlockAccess(ClientPlayer, new BlockSelection { Position = pos }, flags, out claimant);

        public EnumWorldAccessResponse UseBlock(BlockPos pos, out string claimant)
        {
            var response = TestAccess(pos, EnumBlockAccessFlags.Use, out claimant);
            if (response == EnumWorldAccessResponse.Granted)
                Client.GameWorld.GetBlock(pos).OnBlockInteractStart(Client.GameWorld, ClientPlayer, new BlockSelection { Position = pos });
            return response;
        }

        /// Breaks the block as the player holds the mouse on it: the client counts the ticks until
        /// its resistance is gone, then the server decides.
        public EnumWorldAccessResponse BreakBlock(BlockPos pos, out string claimant)
        {
            var response = TestAccess(pos, EnumBlockAccessFlags.BuildOrBreak, out claimant);
            if (response != EnumWorldAccessResponse.Granted) return response;
            var block = Client.GameWorld.GetBlock(pos);
            var selection = new BlockSelection { Position = pos };
            var remaining = block.Resistance;
            for (BreakTicks = 0; remaining > 0 && BreakTicks < 10000; BreakTicks++)
                remaining = block.OnGettingBroken(ClientPlayer, selection, remaining, 0.125f);
            block.OnBlockBroken(Client.GameWorld, pos, ClientPlayer);
            Server.GameWorld.GetBlock(pos).OnBlockBroken(Server.GameWorld, pos, ServerPlayer);
            Deliver();
            return response;
        }

        public EnumWorldAccessResponse PlaceBlock(BlockPos pos, int blockId, out string claimant)
        {
            ClientPlayer.InventoryManager.ActiveHotbarSlot.Itemstack = new ItemStack(Client.GameWorld.GetBlock(blockId));
            var response = TestAccess(pos, EnumBlockAccessFlags.BuildOrBreak, out claimant);
            if (response != EnumWorldAccessResponse.Granted) return response;
            Server.GameWorld.SetBlock(blockId, pos);
            Server.GameWorld.GetBlock(pos).OnBlockPlaced(Server.GameWorld, pos);
            Deliver();
            return response;
        }

        public void Explode(BlockPos pos)
        {
            Server.GameWorld.GetBlock(pos).OnBlockExploded(Server.GameWorld, pos, pos, EnumBlastType.RockBlast);
            Deliver();
        }

        /// The block info the client shows for a block.
        public string BlockInfo(BlockPos pos) => Client.GameWorld.GetBlock(pos).GetPlacedBlockInfo(Client.GameWorld, pos, ClientPlayer);

        /// The dialog on top, which takes the player's clicks and typing.
        public GuiDialog Top => Client.Gui.OpenedGuis.LastOrDefault(dialog => dialog.DialogType == EnumDialogType.Dialog);

        private IEnumerable<T> elements<T>(GuiDialog dialog) =>
            (dialog ?? Top).Composers.Where(entry => entry.Value.Enabled).SelectMany(entry => entry.Value.Elements).OfType<T>();

        private void act(Action action)
        {
            action();
            Deliver();
        }

        public void Click(string text, GuiDialog dialog = null) =>
            act(elements<GuiElementTextButton>(dialog).First(button => button.Text == text).Click);

        public void ClickTab(string name, GuiDialog dialog = null)
        {
            var tabs = elements<GuiElementHorizontalTabs>(dialog).First(element => element.Tabs.Any(tab => tab.Name == name));
            act(() => tabs.Click(Array.FindIndex(tabs.Tabs, tab => tab.Name == name)));
        }

        public void Type(string key, string text, GuiDialog dialog = null) =>
            act(() => (dialog ?? Top).Composers.Select(entry => entry.Value.GetElement(key)).OfType<GuiElementEditableTextBase>().First().SetValue(text));

        /// Picks the value in the drop-down that offers it.
        public void Pick(string value, GuiDialog dialog = null) =>
            act(() => elements<GuiElementDropDown>(dialog).First(dropDown => dropDown.Values.Contains(value)).Select(value));

        public void PickColor(int index, GuiDialog dialog = null) => act(() => elements<GuiElementColorListPicker>(dialog).First().Pick(index));

        /// Clicks the list row with that title.
        public void ClickRow(string title, GuiDialog dialog = null)
        {
            var list = elements<GuiElementCellListBase>(dialog).First(element => element.IndexOf(title) >= 0);
            act(() => list.Click(list.IndexOf(title)));
        }

        /// What the screen shows: each open dialog, the HUD and the latest in-game error.
        public string Screen() =>
            string.Join("\n", Client.Gui.OpenedGuis.Select(dialog => dialog.Print()))
            + (Client.Errors.Count > 0 ? $"\n! {Client.Errors[^1]}\n" : "");

        /// The world closes: the client hears of it first.
        public void Leave()
        {
            if (left) return;
            left = true;
            Client.Event.TriggerLeaveWorld();
        }

        public void Dispose()
        {
            Leave();
            foreach (var system in Client.Loader.Loaded.Concat(Server.Loader.Loaded)) system.Dispose();
        }
    }
}
