/*
 * Client-side state and glue for the territory-claims mod. Both sides register the claim block
 * behaviors and two world-map layers. The server only registers the network message types, while
 * the client also installs handlers that fill this class's shared state (territory catalog, sparse
 * map cells, the player's location packet, map labels and window data). A 100 ms tick watches the
 * open world map, asks the server for the chunk cells in view and drives the painter. Block access
 * checks and two Harmony patches read the location packet's 3x3 chunk bitmasks to block building
 * or use, slow block breaking and add the place name to the coordinates HUD. Window requests and
 * actions carry increasing ids, so late or superseded replies are dropped.
 */
namespace AegisClaims;

using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Reflection.Emit;
using System.Runtime.CompilerServices;
using Cairo;
using HarmonyLib;
using Newtonsoft.Json.Linq;
using Vintagestory.API.Client;
using Vintagestory.API.Common;
using Vintagestory.API.Common.Entities;
using Vintagestory.API.Config;
using Vintagestory.API.Datastructures;
using Vintagestory.API.MathTools;
using Vintagestory.API.Server;
using Vintagestory.API.Util;
using Vintagestory.Client.NoObf;
using Vintagestory.GameContent;

/// <summary>
/// One instance runs on each side; the client instance holds all view state, and the static owner
/// fields below let the Harmony patch methods reach it.
/// </summary>
public class ClaimsSystem : ModSystem
{
    public const string ChannelName = "aegisclaims";
    public const string HotkeyCode = "aegisclaims";
    public ClaimsRules Rules { get; private set; } = new();
    /// <summary>
    /// Keyed by kind and id and rebuilt in full from every catalog packet; the label getters index
    /// into it directly, so a missing key throws there.
    /// </summary>
    public Dictionary<(ClaimKind Kind, string Id), TerritoryInfo> Territories { get; } = [];
    /// <summary>
    /// Upper bound, in 32-block chunks per axis, of a view request. The range counts from the
    /// top-left corner, so bounds spanning chunks 0..312 are cut to 0..255.
    /// </summary>
    public const int MaxViewSize = 256;
    public const int MaxPaintStrokeLength = 32;
    /// <summary>
    /// Sparse: only chunks with a nation or town are stored, keyed by chunk coordinates (block
    /// coordinate divided by 32).
    /// </summary>
    public Dictionary<(int X, int Z), ClaimCell> Cells { get; } = [];
    public List<ClaimLabelInfo> MapLabels { get; private set; } = [];
    /// <summary>
    /// Bumped whenever catalog, cell or dimension data changes and on clear, so anything holding an
    /// older value can tell it must rebuild.
    /// </summary>
    public int Revision { get; private set; }
    public int Dimension { get; private set; }
    public bool CanPaint { get; private set; }
    public int MaxBrushRadius { get; private set; }
    public bool UseNations { get; private set; }
    public bool AllowGroups { get; private set; }
    public ClaimPainter? Painter { get; private set; }
    /// <summary>
    /// These texture ids are 0 until createTextures has run and again after clear disposes the
    /// textures.
    /// </summary>
    public int WhiteTextureId => whiteTexture?.TextureId ?? 0;
    public int CapitalTextureId => capitalTexture?.TextureId ?? 0;
    public MeshRef? QuadModel { get; private set; }
    public Func<BlockPos, IPlayer, int, bool>? DamageHealth;
    public Action<BlockPos>? RemoveHealth;
    private ICoreClientAPI capi = null!;
    private WorldMapManager maps = null!;
    private IClientNetworkChannel? channel;
    private LoadedTexture? whiteTexture;
    private LoadedTexture? capitalTexture;
    private long tickListener;
    /// <summary>
    /// Last chunk range sent to the server; null while the map is closed, so the next open always
    /// sends a fresh request.
    /// </summary>
    private (int Dimension, int X1, int Z1, int X2, int Z2)? lastView;
    /// <summary>
    /// Incremented for each view request; onView ignores packets answering an older one.
    /// </summary>
    private int requestId;
    private ClaimsTutorial? tutorial;
    private ClaimsHealthPacket? selectedHealth;
    /// <summary>
    /// Per block id cache of IsInteractable, since that check uses reflection; ApplyHealthBlocks
    /// clears it because it changes behavior lists.
    /// </summary>
    private readonly Dictionary<int, bool> interactables = [];
    /// <summary>
    /// Behavior arrays each block had before ApplyHealthBlocks replaced them, kept so the next call
    /// or clear can put them back.
    /// </summary>
    private readonly Dictionary<Block, (BlockBehavior[] Block, CollectibleBehavior[] Collectible)> healthBehaviors = [];
    private readonly Dictionary<(ClaimKind Kind, string Id), LoadedTexture> mapLabelTextures = [];
    /// <summary>
    /// Per nation, one texture per upper-cased character of its name, with a null texture and a
    /// fixed width for whitespace.
    /// </summary>
    private readonly Dictionary<string, List<(LoadedTexture? Texture, double Width)>> nationGlyphs = [];
    private List<AssetLocation> placeableBlocks = [];
    /// <summary>
    /// Parameter lists used to find OnBlockInteractStart by reflection; the behavior overload has
    /// an extra ref EnumHandling.
    /// </summary>
    private static readonly Type[] blockInteractArgs = [typeof(IWorldAccessor), typeof(IPlayer), typeof(BlockSelection)];
    private static readonly Type[] behaviorInteractArgs = [.. blockInteractArgs, typeof(EnumHandling).MakeByRefType()];
    /// <summary>
    /// Static because Harmony patch methods are static; the instance that applied the patch stores
    /// itself here.
    /// </summary>
    private static ClaimsSystem? breakingOwner;
    private Harmony? breakingPatch;

    /// <summary>
    /// Lower values start earlier; Start below needs WorldMapManager to be loaded so it can
    /// register layers on it.
    /// </summary>
    public override double ExecuteOrder() => 0.2;

    public override void Start(ICoreAPI api)
    {
        api.RegisterBlockBehaviorClass("AegisClaimHealth", typeof(BlockBehaviorClaimHealth));
        api.RegisterBlockBehaviorClass("AegisHealthExplosion", typeof(BlockBehaviorHealthExplosion));
        // Throws instead of continuing, because the map layers and the view tick cannot work
        // without the map system.
        maps = api.ModLoader.GetModSystem<WorldMapManager>()
            ?? throw new InvalidOperationException("Aegis Claims requires the world map system.");
        maps.RegisterMapLayer<NationClaimLayer>("aegisnations", .2);
        maps.RegisterMapLayer<TownClaimLayer>("aegistowns", .3);
    }

    /// <summary>
    /// Vintage Story numbers message types by registration order, so this list must keep the same
    /// types in the same order as the client channel.
    /// </summary>
    public override void StartServerSide(ICoreServerAPI api) => api.Network
        .RegisterChannel(ChannelName)
        .RegisterMessageType<ClaimsCatalog>()
        .RegisterMessageType<ClaimsViewRequest>()
        .RegisterMessageType<ClaimsViewPacket>()
        .RegisterMessageType<ClaimPaintRequest>()
        .RegisterMessageType<ClaimsNotice>()
        .RegisterMessageType<ClaimsLocationPacket>()
        .RegisterMessageType<ClaimsLabelsPacket>()
        .RegisterMessageType<ClaimsUiRequest>()
        .RegisterMessageType<ClaimsUiPacket>()
        .RegisterMessageType<ClaimsUiAction>()
        .RegisterMessageType<ClaimsUiResult>()
        .RegisterMessageType<ClaimsHealthPacket>();

    /// <summary>
    /// Client setup. The handlers only store packets or route them to methods below. A ClaimsNotice
    /// turns its Error code into a localization key and shows it as an in-game error.
    /// </summary>
    public override void StartClientSide(ICoreClientAPI api)
    {
        capi = api;
        channel = api.Network
            .RegisterChannel(ChannelName)
            .RegisterMessageType<ClaimsCatalog>()
            .RegisterMessageType<ClaimsViewRequest>()
            .RegisterMessageType<ClaimsViewPacket>()
            .RegisterMessageType<ClaimPaintRequest>()
            .RegisterMessageType<ClaimsNotice>()
            .RegisterMessageType<ClaimsLocationPacket>()
            .RegisterMessageType<ClaimsLabelsPacket>()
            .RegisterMessageType<ClaimsUiRequest>()
            .RegisterMessageType<ClaimsUiPacket>()
            .RegisterMessageType<ClaimsUiAction>()
            .RegisterMessageType<ClaimsUiResult>()
            .RegisterMessageType<ClaimsHealthPacket>()
            .SetMessageHandler<ClaimsCatalog>(onCatalog)
            .SetMessageHandler<ClaimsViewPacket>(onView)
            .SetMessageHandler<ClaimsLocationPacket>(packet => location = packet)
            .SetMessageHandler<ClaimsLabelsPacket>(packet => MapLabels = packet.Labels)
            .SetMessageHandler<ClaimsUiPacket>(onUiPacket)
            .SetMessageHandler<ClaimsUiResult>(onUiResult)
            .SetMessageHandler<ClaimsHealthPacket>(packet => selectedHealth = packet)
            .SetMessageHandler<ClaimsNotice>(notice => capi.TriggerIngameError(this, "claimpaint",
                Lang.Get($"aegisclaims:error-{notice.Error}")));

        // The painter is created after the channel, because it sends its own requests through it.
        Painter = new(api, this, maps, channel);
        patchCoordinates();
        patchBreaking();
        startWindow(api);
        tutorial = new(api, this);
        api.ModLoader.GetModSystem<ModSystemTutorial>().Tutorials[ClaimsTutorial.Code] = tutorial;
        // The tutorial link protocol only skips the current tutorial step.
        api.RegisterLinkProtocol(ClaimsTutorial.LinkProtocol, _ => tutorial.SkipCurrent());

        // Textures are built at LevelFinalize and disposed on LeaveWorld through clear; the tick
        // runs every 100 ms.
        api.Event.LevelFinalize += createTextures;
        api.Event.LeaveWorld += clear;
        api.Event.OnTestBlockAccess += onBlockAccess;
        tickListener = api.Event.RegisterGameTickListener(onTick, 100);
    }

    /// <summary>
    /// Can only tighten a Granted answer, and only for the local player while a location packet
    /// with claimant names is held. Other responses, other players and other dimensions pass
    /// through unchanged.
    /// </summary>
    private EnumWorldAccessResponse onBlockAccess(
        IPlayer player,
        BlockSelection selection,
        EnumBlockAccessFlags flags,
        ref string claimant,
        EnumWorldAccessResponse response)
    {
        if (response != EnumWorldAccessResponse.Granted
            || location == null
            || location.Claimants.Count == 0
            || player != capi.World.Player) return response;

        // Using a block that implements IClaimBreakInteraction counts as building or breaking at
        // the position it reports, so such interactions follow the stricter build rules.
        if (flags == EnumBlockAccessFlags.Use
            && capi.World.BlockAccessor.GetBlock(selection.Position)
                .GetInterface<IClaimBreakInteraction>(capi.World, selection.Position) is { } breakInteraction)
        {
            // Cloned so that changing Position does not alter the caller's selection.
            selection = selection.Clone();
            selection.Position = breakInteraction.GetBreakInteractionPosition(capi.World, selection.Position);
            flags = EnumBlockAccessFlags.BuildOrBreak;
        }

        var pos = selection.Position;
        if (pos.dimension != location.Dimension) return response;
        var chunk = getNearbyChunk(pos);
        // Positions outside the 3x3 chunk area have no claim data on the client, so they are
        // denied rather than allowed.
        if (chunk < 0) return EnumWorldAccessResponse.DeniedByMod;
        var bit = 1 << chunk;
        // && binds tighter than ||: denied if building in a build-protected chunk that
        // canOutsiderBuild does not excuse, or if using in a use-protected chunk.
        if ((flags & EnumBlockAccessFlags.BuildOrBreak) != 0 && (location.BuildChunks & bit) != 0
            && !canOutsiderBuild(pos, chunk) || (flags & EnumBlockAccessFlags.Use) != 0
            && (location.UseChunks & bit) != 0)
        {
            var name = location.Claimants[chunk];
            // An empty claimant name is shown as the localized wilderness text.
            claimant = name.Length > 0 ? name : Lang.Get("aegisclaims:wilderness");
            return EnumWorldAccessResponse.LandClaimed;
        }

        return response;
    }

    /// <summary>
    /// Decides whether an outsider may still build at pos in a protected chunk. It returns true
    /// when the chunk allows breaking and the block is breakable under the outsider rule. In a
    /// placeable chunk it also returns true when the position holds a block recorded as placed that
    /// matches a placeable rule, or when the held block can replace the target and its rule bit is
    /// not marked full for that chunk.
    /// </summary>
    private bool canOutsiderBuild(BlockPos pos, int chunk)
    {
        var bit = 1 << chunk;
        var block = capi.World.BlockAccessor.GetBlock(pos);
        if ((location!.BreakableChunks & bit) != 0 && IsOutsiderBreakable(block, Rules.OutsiderBuilding))
            return true;
        if ((location.PlaceableChunks & bit) == 0) return false;
        if (location.PlacedBlocks.Contains(pos) && GetPlaceableRule(placeableBlocks, block) >= 0)
            return true;
        var held = capi.World.Player.InventoryManager.ActiveHotbarSlot?.Itemstack?.Block;
        if (held == null || !block.IsReplacableBy(held)) return false;
        var heldRule = GetPlaceableRule(placeableBlocks, held);
        // The rule index is used as a bit position. For example, a held block matching rule 2 is
        // refused when FullRules[chunk] has bit 4 set.
        return heldRule >= 0 && (location.FullRules[chunk] & (1 << heldRule)) == 0;
    }

    /// Matches the nine nearby 32x32 chunk indexes; -1 means outside the streamed 3x3 area.
    private int getNearbyChunk(BlockPos pos)
    {
        // Example: with ChunkX = ChunkZ = 10, a block at X 350, Z 300 gives relativeX = 10 - 10 +
        // 1 = 1 and relativeZ = 9 - 10 + 1 = 0, so the index is 1 + 0 * 3 = 1.
        var relativeX = pos.X / 32 - location!.ChunkX + 1;
        var relativeZ = pos.Z / 32 - location.ChunkZ + 1;
        return relativeX is < 0 or > 2 || relativeZ is < 0 or > 2 ? -1 : relativeX + relativeZ * 3;
    }

    /// <summary>
    /// Result cached per block id. It is true for any block with claim health. Other blocks qualify
    /// unless their entity class is Chisel or MicroBlock, and only when the block class or one of
    /// its behaviors overrides OnBlockInteractStart.
    /// </summary>
    public bool IsInteractable(Block block)
    {
        if (interactables.TryGetValue(block.Id, out var interactable)) return interactable;
        interactable = block.GetBehavior<BlockBehaviorClaimHealth>() != null
            || block.EntityClass is not ("Chisel" or "MicroBlock")
            && (overrides(block.GetType(), typeof(Block), blockInteractArgs)
                || block.BlockBehaviors.Any(behavior =>
                    overrides(behavior.GetType(), typeof(BlockBehavior), behaviorInteractArgs)));
        interactables[block.Id] = interactable;
        return interactable;
    }

    public static bool IsPlacementTarget(Block block) => block.Replaceable >= 6000;

    /// <summary>
    /// In Breaking mode, every block that is not a placement target counts as breakable; in any
    /// other mode, only interactable blocks do.
    /// </summary>
    public bool IsOutsiderBreakable(Block block, OutsiderBuilding building) =>
        building == OutsiderBuilding.Breaking ? !IsPlacementTarget(block) : IsInteractable(block);

    /// <summary>
    /// GetMethod with exact argument types returns the most derived public declaration; if that is
    /// still on the base type, the method was not overridden.
    /// </summary>
    private static bool overrides(Type type, Type owner, Type[] args) =>
        type.GetMethod("OnBlockInteractStart", args)!.DeclaringType != owner;

    /// <summary>
    /// Returns the index of the first wildcard pattern matching the block code, so the order of
    /// codes decides which rule applies; -1 for no match or a block without a code.
    /// </summary>
    public static int GetPlaceableRule(IReadOnlyList<AssetLocation> codes, Block block)
    {
        if (block.Code == null) return -1;
        for (var i = 0; i < codes.Count; i++)
            if (WildcardUtil.Match(codes[i], block.Code)) return i;
        return -1;
    }

    /// <summary>
    /// Adds a postfix to Block.OnGettingBroken for every block type; slowBreaking then filters on
    /// the local player and claim data.
    /// </summary>
    private void patchBreaking()
    {
        breakingOwner = this;
        breakingPatch = new("aegisclaims.breaking");
        breakingPatch.Patch(AccessTools.Method(typeof(Block), "OnGettingBroken"), postfix: new(typeof(ClaimsSystem), nameof(slowBreaking)));
    }

    private void unpatchBreaking()
    {
        // Unpatching by this Harmony id removes only the patches this instance added.
        breakingPatch?.UnpatchAll(breakingPatch.Id);
        breakingPatch = null;
        if (breakingOwner == this) breakingOwner = null;
    }

    /// <summary>
    /// Postfix: __result is the resistance left after this tick. Progress is scaled by BreakSpeed
    /// in slow chunks. With 10 left before, 8 after and BreakSpeed 0.5, the result becomes 10 - 2 *
    /// 0.5 = 9. It does nothing when no progress was made, for other players and for blocks with
    /// claim health, which are checked at their multiblock anchor.
    /// </summary>
    private static void slowBreaking(IPlayer player, BlockSelection blockSel, float remainingResistance, ref float __result)
    {
        if (breakingOwner?.location is not { SlowChunks: not 0 } location || __result >= remainingResistance
            || player != breakingOwner!.capi.World.Player) return;
        var healthPos = GetHealthPosition(breakingOwner.capi.World, blockSel.Position);
        if (breakingOwner.capi.World.BlockAccessor.GetBlock(healthPos)
            .GetBehavior<BlockBehaviorClaimHealth>() != null) return;
        var chunk = breakingOwner.getNearbyChunk(blockSel.Position);
        if (chunk < 0 || (location.SlowChunks & (1 << chunk)) == 0) return;
        __result = remainingResistance - (remainingResistance - __result) * location.BreakSpeed;
    }

    /// <summary>
    /// Text for the coordinates HUD. It is null with no location packet or an unknown nation; with
    /// no nation it shows the town name or wilderness. In the capital it uses the capital name,
    /// falling back to the nation name; otherwise it shows nation and town, or just the nation.
    /// </summary>
    public string? LocationText
    {
        get
        {
            if (location == null) return null;
            if (location.NationId.Length == 0)
                return Territories.TryGetValue((ClaimKind.Town, location.TownId), out var town)
                    ? town.Name
                    : Lang.Get("aegisclaims:wilderness");
            if (!Territories.TryGetValue((ClaimKind.Nation, location.NationId), out var nation)) return null;
            if (location.IsCapital && nation.Capital is { } capital)
                return Lang.Get("aegisclaims:location-capital", nation.Name,
                    capital.Name.Length > 0 ? capital.Name : nation.Name);
            return Territories.TryGetValue((ClaimKind.Town, location.TownId), out var settlement)
                ? Lang.Get("aegisclaims:location-town", nation.Name, settlement.Name)
                : nation.Name;
        }
    }

    /// <summary>
    /// Minimum height, in unscaled GUI units, of the coordinates text element.
    /// </summary>
    private const double coordinateTextHeight = 48;
    private static ClaimsSystem? coordinatesOwner;
    private Harmony? coordinatesPatch;
    private ClaimsLocationPacket? location;
    private float coordinateScale;

    /// <summary>
    /// Rewrites HudElementCoordinates.Every250ms so that its text update goes through
    /// setCoordinateText.
    /// </summary>
    private void patchCoordinates()
    {
        coordinatesOwner = this;
        coordinatesPatch = new("aegisclaims.coordinates");
        coordinatesPatch.Patch(
            AccessTools.Method(typeof(HudElementCoordinates), "Every250ms"),
            transpiler: new(typeof(ClaimsSystem), nameof(coordinateTextTranspiler)));
    }

    private void unpatchCoordinates()
    {
        coordinatesPatch?.UnpatchAll(coordinatesPatch.Id);
        coordinatesPatch = null;
        if (coordinatesOwner == this) coordinatesOwner = null;
    }

    /// <summary>
    /// Each call to SetNewText is replaced. The original arguments stay on the stack, Ldarg_0
    /// pushes the HUD instance as one extra argument, and a static call with the same parameters
    /// plus the HUD takes its place.
    /// </summary>
    private static IEnumerable<CodeInstruction> coordinateTextTranspiler(IEnumerable<CodeInstruction> instructions)
    {
        var setText = AccessTools.Method(typeof(GuiElementDynamicText), nameof(GuiElementDynamicText.SetNewText));
        foreach (var instruction in instructions)
        {
            if (!instruction.Calls(setText))
            {
                yield return instruction;
                continue;
            }

            // Preserve labels separately so branch targets stay on the replacement call.
            yield return new CodeInstruction(OpCodes.Ldarg_0).MoveLabelsFrom(instruction).MoveBlocksFrom(instruction);
            yield return new(OpCodes.Call, AccessTools.Method(typeof(ClaimsSystem),
                nameof(setCoordinateText)));
        }
    }

    /// <summary>
    /// Falls back to the normal update when no location text exists. Otherwise it appends the
    /// location and, when the wrapped text needs a different height or the GUI scale changed,
    /// resizes element and parent and recomposes the HUD.
    /// </summary>
    private static void setCoordinateText(GuiElementDynamicText element, string text,
        bool autoHeight, bool forceRedraw, bool async, HudElementCoordinates hud)
    {
        var location = coordinatesOwner?.LocationText;
        if (coordinatesOwner == null || location == null)
        {
            element.SetNewText(text, autoHeight, forceRedraw, async);
            return;
        }

        var scaleChanged = coordinatesOwner.coordinateScale != RuntimeEnv.GUIScale;
        coordinatesOwner.coordinateScale = RuntimeEnv.GUIScale;
        text = Lang.Get("aegisclaims:coordinates-location", text, location);
        // Redraw every 250 ms only changes when coordinates or scale change.
        if (element.Text == text && !forceRedraw && !scaleChanged) return;
        element.Bounds.CalcWorldBounds();

        // The measured height is in scaled pixels, so it is divided by GUIScale. For example, 108
        // pixels at scale 1.5 gives 72, above the minimum of 48.
        var height = Math.Max(coordinateTextHeight, element.textUtil.GetMultilineTextHeight(
            element.Font, text, element.Bounds.InnerWidth) / RuntimeEnv.GUIScale);
        if (height != element.Bounds.fixedHeight || scaleChanged)
        {
            // The parent grows or shrinks by the same amount; going from 48 to 72 adds 24 to its
            // fixed height.
            element.Bounds.ParentBounds.fixedHeight += height - element.Bounds.fixedHeight;
            element.Bounds.fixedHeight = height;
            element.Text = text;
            hud.SingleComposer.Bounds.MarkDirtyRecursive();
            hud.SingleComposer.ReCompose();
        }
        else element.SetNewText(text, autoHeight, forceRedraw, async);
    }

    /// <summary>
    /// First restores every block changed by an earlier call, then rebuilds the behaviors for each
    /// block id in blocks with the given maximum health. An empty dictionary only restores. The
    /// block and collectible lists both get the same new health and explosion instances.
    /// </summary>
    public void ApplyHealthBlocks(IWorldAccessor world, IReadOnlyDictionary<int, int> blocks)
    {
        interactables.Clear();
        foreach (var (block, (behaviors, collectibles)) in healthBehaviors)
        {
            block.BlockBehaviors = behaviors;
            block.CollectibleBehaviors = collectibles;
        }
        healthBehaviors.Clear();

        foreach (var (id, maximum) in blocks)
        {
            var block = world.GetBlock(id);
            healthBehaviors[block] = (block.BlockBehaviors, block.CollectibleBehaviors);
            var health = block.GetBehavior<BlockBehaviorClaimHealth>();
            // Health and explosion behaviors already on the block are removed. If its health
            // behavior asks for reinforcement, a reinforcable behavior is added so the check below
            // sees it.
            if (health != null)
            {
                block.BlockBehaviors = block.BlockBehaviors.Where(behavior =>
                    behavior is not BlockBehaviorClaimHealth and not BlockBehaviorHealthExplosion).ToArray();
                block.CollectibleBehaviors = block.CollectibleBehaviors.Where(behavior =>
                    behavior is not BlockBehaviorClaimHealth and not BlockBehaviorHealthExplosion).ToArray();
                if (health.Reinforcable)
                {
                    var reinforcable = new BlockBehaviorReinforcable(block);
                    // Initialized with empty properties, since this behavior does not come from
                    // block JSON.
                    reinforcable.Initialize(new(new JObject()));
                    block.BlockBehaviors = [.. block.BlockBehaviors, reinforcable];
                    block.CollectibleBehaviors = [.. block.CollectibleBehaviors, reinforcable];
                }
            }

            // Captured before the reinforcable behavior is stripped; the new health behavior takes
            // the flag instead.
            var reinforced = block.GetBehavior<BlockBehaviorReinforcable>() != null;
            block.BlockBehaviors = block.BlockBehaviors
                .Where(behavior => behavior is not BlockBehaviorReinforcable
                    and not BlockBehaviorClaimHealth).ToArray();
            // Health goes first and explosion last, so BlockBehaviors[0] and [^1] below refer to
            // exactly these two instances.
            block.BlockBehaviors = [
                new BlockBehaviorClaimHealth(block, this, maximum, reinforced),
                .. block.BlockBehaviors,
                new BlockBehaviorHealthExplosion(block)
            ];
            block.CollectibleBehaviors = [
                .. block.CollectibleBehaviors.Where(behavior =>
                    behavior is not BlockBehaviorReinforcable and not BlockBehaviorClaimHealth),
                block.BlockBehaviors[0],
                block.BlockBehaviors[^1]
            ];
        }
    }

    /// <summary>
    /// For a multiblock part, returns the position of its block entity, or the controller position
    /// found through OffsetInv; any other block keeps its own position.
    /// </summary>
    public static BlockPos GetHealthPosition(IWorldAccessor world, BlockPos pos) =>
        world.BlockAccessor.GetBlock(pos) is BlockMultiblock multiblock
            ? multiblock.GetBlockEntity<BlockEntity>(pos)?.Pos ?? pos.AddCopy(multiblock.OffsetInv)
            : pos;

    /// <summary>
    /// The server's health packet is used only when it is for this exact position and dimension;
    /// otherwise full health is shown.
    /// </summary>
    public string GetHealthInfo(BlockPos pos, int maximum)
    {
        var health = selectedHealth;
        var remaining = health != null && health.Dimension == pos.dimension && health.X == pos.X
            && health.Y == pos.Y && health.Z == pos.Z ? health.Remaining : maximum;
        return Lang.Get("aegisclaims:block-health", remaining, maximum);
    }

    /// <summary>
    /// rulesChanged is computed before the fields are overwritten. Labels are dropped because
    /// territory names may have changed, and the tutorial is refreshed only when rules or modes
    /// changed.
    /// </summary>
    private void onCatalog(ClaimsCatalog catalog)
    {
        var rulesChanged = UseNations != catalog.UseNations || AllowGroups != catalog.AllowGroups || Rules != catalog.Rules;
        CanPaint = catalog.CanPaint;
        MaxBrushRadius = catalog.MaxBrushRadius;
        UseNations = catalog.UseNations;
        AllowGroups = catalog.AllowGroups;
        Rules = catalog.Rules;
        placeableBlocks = [.. catalog.PlaceableBlocks.Select(code => new AssetLocation(code))];
        ApplyHealthBlocks(capi.World, catalog.BlockHealth);
        clearMapLabels();
        Territories.Clear();
        foreach (var territory in catalog.Territories) Territories[(territory.Kind, territory.Id)] = territory;
        ++Revision;
        Painter!.Invalidate();
        if (rulesChanged) tutorial!.Refresh();
    }

    /// <summary>
    /// Packets for an older request or another dimension are dropped; Reset clears all cells before
    /// applying the rest.
    /// </summary>
    private void onView(ClaimsViewPacket packet)
    {
        if (packet.RequestId != requestId
            || packet.Dimension != capi.World.Player.Entity.Pos.Dimension) return;
        if (packet.Reset) Cells.Clear();
        Dimension = packet.Dimension;
        foreach (var cell in packet.Cells)
        {
            // Empty cells are removed so the map stays sparse.
            if (cell.NationId.Length == 0 && cell.TownId.Length == 0) Cells.Remove((cell.X, cell.Z));
            else Cells[(cell.X, cell.Z)] = cell;
        }
        ++Revision;
    }

    /// <summary>
    /// With the map closed, a Closed request is sent once and the painter is told. With it open,
    /// the chunk range in view is computed and requested again only when range or dimension change;
    /// a dimension change also clears cells and stops any paint stroke.
    /// </summary>
    private void onTick(float dt)
    {
        if (!channel!.Connected) return;
        var dialog = maps.worldMapDlg;
        if (!maps.IsOpened || dialog?.SingleComposer.GetElement("mapElem") is not GuiElementMap map)
        {
            if (lastView != null) channel!.SendPacket(new ClaimsViewRequest { Closed = true });
            lastView = null;
            Painter!.OnMapClosed();
            return;
        }

        var dimension = capi.World.Player.Entity.Pos.Dimension;
        var bounds = map.CurrentBlockViewBounds;
        // Math.Floor keeps negative coordinates on the correct chunk: block X -1 gives chunk -1,
        // not 0.
        var x1 = (int)Math.Floor(bounds.X1 / 32);
        var z1 = (int)Math.Floor(bounds.Z1 / 32);
        var x2 = Math.Min(x1 + MaxViewSize - 1, (int)Math.Floor(bounds.X2 / 32));
        var z2 = Math.Min(z1 + MaxViewSize - 1, (int)Math.Floor(bounds.Z2 / 32));
        var view = (dimension, x1, z1, x2, z2);
        if (lastView != view)
        {
            if (lastView?.Dimension != dimension)
            {
                Cells.Clear();
                Dimension = dimension;
                ++Revision;
                Painter!.StopStroke();
            }
            lastView = view;
            channel!.SendPacket(new ClaimsViewRequest
            {
                RequestId = ++requestId, X1 = x1, Z1 = z1, X2 = x2, Z2 = z2
            });
        }
        Painter!.Tick(dialog, map);
    }

    /// <summary>
    /// Builds the shared quad mesh, a 1x1 white texture and a 32x32 star texture for capitals.
    /// </summary>
    private void createTextures()
    {
        QuadModel = capi.Render.UploadMesh(QuadMeshUtil.GetQuad());
        using (var pixel = new ImageSurface(Format.Argb32, 1, 1))
        using (var ctx = new Context(pixel))
        {
            ctx.SetSourceRGBA(1, 1, 1, 1);
            ctx.Paint();
            whiteTexture = new(capi, capi.Gui.LoadCairoTexture(pixel, false), 1, 1);
        }

        using var star = new ImageSurface(Format.Argb32, 32, 32);
        using var starCtx = new Context(star);
        // Ten points at 36 degree steps, starting straight up at -90 degrees, alternating between
        // radius 14 and 6 around the center (16, 16), form a five-pointed star.
        for (var i = 0; i < 10; ++i)
        {
            var angle = i * Math.PI / 5 - Math.PI / 2;
            var radius = i % 2 == 0 ? 14.0 : 6;
            var x = 16 + Math.Cos(angle) * radius;
            var y = 16 + Math.Sin(angle) * radius;
            if (i == 0) starCtx.MoveTo(x, y); else starCtx.LineTo(x, y);
        }
        starCtx.ClosePath();
        starCtx.SetSourceRGBA(1, 1, 1, 1);
        // FillPreserve keeps the path, so the same outline can be stroked in black after the white
        // fill.
        starCtx.FillPreserve();
        starCtx.SetSourceRGBA(0, 0, 0, 1);
        starCtx.LineWidth = 2;
        starCtx.Stroke();
        capitalTexture = new(capi, capi.Gui.LoadCairoTexture(star, false), 32, 32);
    }

    public LoadedTexture? GetCapitalLabel(string nationId) => GetMapLabel(ClaimKind.Capital, nationId);

    private const float nationFontSize = 64, capitalFontSize = 20, townFontSize = 17;
    private float mapLabelScale;

    /// <summary>
    /// Cached per kind and id, and the cache is flushed when the GUI scale changes. A capital label
    /// reads its nation's entry and uses the capital name, or the nation name if that is empty.
    /// Throws if the territory is not in the catalog.
    /// </summary>
    public LoadedTexture GetMapLabel(ClaimKind kind, string id)
    {
        if (mapLabelScale != RuntimeEnv.GUIScale)
        {
            clearMapLabels();
            mapLabelScale = RuntimeEnv.GUIScale;
        }
        if (mapLabelTextures.TryGetValue((kind, id), out var texture)) return texture;
        var territory = Territories[(kind == ClaimKind.Capital ? ClaimKind.Nation : kind, id)];
        var text = kind == ClaimKind.Capital ? territory.Capital?.Name : territory.Name;
        if (string.IsNullOrEmpty(text)) text = territory.Name;
        using var font = CairoFont.WhiteSmallText().WithFont(GuiStyle.DecorativeFontName)
            .WithWeight(FontWeight.Bold).WithStroke([0, 0, 0, .9], 3);
        font.UnscaledFontsize = kind == ClaimKind.Capital ? capitalFontSize : townFontSize;
        texture = capi.Gui.TextTexture.GenTextTexture(text, font);
        mapLabelTextures[(kind, id)] = texture;
        return texture;
    }

    /// <summary>
    /// Each character is rendered on its own texture so it can be placed separately. Whitespace
    /// gets no texture and half the scaled font size as width, which is 32 at GUI scale 1. It
    /// shares the scale check and cache flush with GetMapLabel.
    /// </summary>
    public List<(LoadedTexture? Texture, double Width)> GetNationGlyphs(string nationId)
    {
        if (mapLabelScale != RuntimeEnv.GUIScale)
        {
            clearMapLabels();
            mapLabelScale = RuntimeEnv.GUIScale;
        }
        if (nationGlyphs.TryGetValue(nationId, out var glyphs)) return glyphs;
        using var font = CairoFont.WhiteSmallText().WithFont(GuiStyle.DecorativeFontName)
            .WithWeight(FontWeight.Bold).WithStroke([0, 0, 0, .6], 3);
        font.UnscaledFontsize = nationFontSize;
        glyphs = [];
        foreach (var character in Territories[(ClaimKind.Nation, nationId)].Name.ToUpperInvariant())
        {
            if (char.IsWhiteSpace(character))
            {
                glyphs.Add((null, GuiElement.scaled(nationFontSize) / 2));
                continue;
            }
            var texture = capi.Gui.TextTexture.GenTextTexture(character.ToString(), font);
            glyphs.Add((texture, texture.Width));
        }
        nationGlyphs[nationId] = glyphs;
        return glyphs;
    }

    /// <summary>
    /// Disposes every cached label and glyph texture; called on a catalog update, a scale change
    /// and on clear.
    /// </summary>
    private void clearMapLabels()
    {
        foreach (var texture in mapLabelTextures.Values) texture.Dispose();
        mapLabelTextures.Clear();
        foreach (var glyphs in nationGlyphs.Values)
            foreach (var (texture, _) in glyphs) texture?.Dispose();
        nationGlyphs.Clear();
    }

    /// <summary>
    /// Resets all world state when leaving. Passing an empty dictionary to ApplyHealthBlocks
    /// restores the original block behaviors. The textures are disposed here and rebuilt by
    /// createTextures at the next LevelFinalize.
    /// </summary>
    private void clear()
    {
        clearWindow();
        Painter!.StopStroke();
        CanPaint = false;
        lastView = null;
        location = null;
        selectedHealth = null;
        ApplyHealthBlocks(capi.World, new Dictionary<int, int>());
        placeableBlocks = [];
        interactables.Clear();
        Cells.Clear();
        MapLabels.Clear();
        Territories.Clear();
        clearMapLabels();
        whiteTexture?.Dispose(); capitalTexture?.Dispose(); QuadModel?.Dispose();
        QuadModel = null; whiteTexture = null; capitalTexture = null;
        ++Revision;
    }

    /// <summary>
    /// capi is only set on the client, so the server instance returns at once. Patches and events
    /// are removed before clear runs.
    /// </summary>
    public override void Dispose()
    {
        if (capi == null) return;
        unpatchCoordinates();
        unpatchBreaking();
        stopWindow();
        capi.Event.LevelFinalize -= createTextures;
        capi.Event.LeaveWorld -= clear;
        capi.Event.OnTestBlockAccess -= onBlockAccess;
        capi.Event.UnregisterGameTickListener(tickListener);
        clear();
    }

    // MARK: - Claims window

    private const string summaryKey = "aegisclaims-summary";
    /// <summary>
    /// Height of the summary text in the character tab; the button is placed below it.
    /// </summary>
    private const double summaryHeight = 66;
    private GuiDialogClaims? claimsDialog;
    private GuiDialogCharacterBase? characterDialog;
    /// <summary>
    /// -1 until addCharacterTab has added the tab.
    /// </summary>
    private int characterTab = -1;
    private int uiRequestId;
    /// <summary>
    /// Latest request id sent for each view; onUiPacket drops any reply with another id.
    /// </summary>
    private readonly Dictionary<ClaimsUiView, int> uiRequests = [];

    public event Action? UiChanged;
    public ClaimsOverview? Overview { get; private set; }
    public List<SettlementRow> Directory { get; private set; } = [];
    public int DirectoryTotal { get; private set; }
    public SettlementDetail? Settlement { get; private set; }
    public List<SettlementMember> Candidates { get; private set; } = [];
    public int UiTab { get; set; }
    /// <summary>
    /// Nonzero while an action awaits its result; SendAction refuses new actions until then.
    /// </summary>
    public int PendingAction { get; private set; }
    public string StaffNationId { get; set; } = "";
    public string[] UiSelection { get; } = ["", "", "", ""];
    public string UiSearch { get; set; } = "";

    /// <summary>
    /// Opens the window with a hotkey (L by default) or the chat command handled below; the
    /// character tab is added once the level is finalized.
    /// </summary>
    private void startWindow(ICoreClientAPI api)
    {
        api.Input.RegisterHotKey(HotkeyCode, Lang.Get("aegisclaims:hotkey"), GlKeys.L, HotkeyType.CharacterControls);
        api.Input.SetHotKeyHandler(HotkeyCode, _ => { ToggleWindow(); return true; });
        api.Event.OnSendChatMessage += onSendChatMessage;
        api.Event.LevelFinalize += addCharacterTab;
    }

    private void stopWindow()
    {
        capi.Event.OnSendChatMessage -= onSendChatMessage;
        capi.Event.LevelFinalize -= addCharacterTab;
    }

    /// <summary>
    /// Catches the trimmed, case-insensitive /claimsui message and prevents it from being sent as
    /// chat.
    /// </summary>
    private void onSendChatMessage(int groupId, ref string message, ref EnumHandling handled)
    {
        if (!message.Trim().Equals("/claimsui", StringComparison.OrdinalIgnoreCase)) return;
        handled = EnumHandling.PreventDefault;
        OpenWindow();
    }

    public void ToggleWindow()
    {
        if (claimsDialog?.IsOpened() == true) claimsDialog.TryClose();
        else OpenWindow();
    }

    public void OpenWindow()
    {
        // Created on first use and reused afterwards.
        claimsDialog ??= new(capi, this);
        claimsDialog.TryOpen();
    }

    public bool IsShowingTab(int tab) => claimsDialog?.IsOpened() == true && UiTab == tab;

    /// <summary>
    /// The new tab's index is the tab count before adding it. Clicking it requests the overview.
    /// Switching to another tab or closing the character dialog ends the server UI session unless
    /// the claims window is open.
    /// </summary>
    private void addCharacterTab()
    {
        characterDialog = capi.Gui.LoadedGuis.Find(dialog => dialog is GuiDialogCharacterBase)
            as GuiDialogCharacterBase;
        if (characterDialog == null) return;
        characterTab = characterDialog.Tabs.Count;
        characterDialog.Tabs.Add(new() { Name = Lang.Get("aegisclaims:title"), DataInt = characterTab });
        characterDialog.RenderTabHandlers.Add(composeCharacterTab);
        characterDialog.TabClicked += tab =>
        {
            if (tab == characterTab) RequestUi(ClaimsUiView.Overview);
            else if (claimsDialog?.IsOpened() != true) CloseUi();
        };
        characterDialog.OnClosed += () =>
        {
            if (claimsDialog?.IsOpened() != true) CloseUi();
        };
    }

    /// <summary>
    /// The summary is a dynamic text under summaryKey, so onUiPacket can update it in place when a
    /// new overview arrives.
    /// </summary>
    private void composeCharacterTab(GuiComposer composer) => composer
        .AddDynamicText(getCharacterSummary(), CairoFont.WhiteDetailText().WithLineHeightMultiplier(1.15),
            ElementBounds.Fixed(0, 25, 385, summaryHeight), summaryKey)
        .AddSmallButton(Lang.Get("aegisclaims:open-claims"), () => { OpenWindow(); return true; },
            ElementBounds.Fixed(0, summaryHeight + 35, 160, 25), EnumButtonStyle.Normal);

    /// <summary>
    /// A joined town takes precedence over a prepared group; the spawn line appears only when the
    /// overview has one.
    /// </summary>
    private string getCharacterSummary()
    {
        if (Overview == null) return Lang.Get("aegisclaims:loading");
        if (Overview.NationId.Length == 0) return Lang.Get("aegisclaims:no-nation");
        List<string> lines = [Lang.Get("aegisclaims:summary-nation", Overview.NationName)];
        var town = Overview.Towns.FirstOrDefault(row => row.Joined);
        var group = Overview.Groups.FirstOrDefault(row => row.Prepared);
        if (town != null) lines.Add(Lang.Get("aegisclaims:summary-town", town.Name));
        else if (group != null) lines.Add(Lang.Get("aegisclaims:summary-group", group.Name));
        else lines.Add(Lang.Get("aegisclaims:summary-no-town"));
        if (Overview.Spawn != null) lines.Add(Lang.Get("aegisclaims:next-spawn",
            Overview.Spawn.Kind == ClaimsSpawnKind.Native ? Lang.Get("aegisclaims:spawn-native")
            : Overview.Spawn.Name));
        return string.Join("\n", lines);
    }

    /// <summary>
    /// The id is recorded before sending, so a newer request for the same view makes any reply to
    /// the older one stale.
    /// </summary>
    public void RequestUi(ClaimsUiView view, int groupId = 0, string townId = "", string search = "")
    {
        var request = uiRequests[view] = ++uiRequestId;
        channel!.SendPacket(new ClaimsUiRequest
        {
            RequestId = request, View = view, GroupId = groupId, TownId = townId,
            Search = search, StaffNationId = StaffNationId
        });
    }

    /// <summary>
    /// After the ids are cleared, GetValueOrDefault returns 0, which never matches a request id
    /// because ids start at 1; late replies are therefore ignored.
    /// </summary>
    public void CloseUi()
    {
        if (channel!.Connected) channel.SendPacket(new ClaimsUiRequest { Closed = true });
        uiRequests.Clear();
        Settlement = null;
        Candidates = [];
    }

    /// <summary>
    /// Action ids share the counter with view requests, so a result cannot be mistaken for a view
    /// reply.
    /// </summary>
    public void SendAction(ClaimsUiAction action)
    {
        if (PendingAction != 0) return;
        action.RequestId = PendingAction = ++uiRequestId;
        action.StaffNationId = StaffNationId;
        channel!.SendPacket(action);
        UiChanged?.Invoke();
    }

    /// <summary>
    /// After storing the payload, listeners are notified. An overview update also refreshes the
    /// character tab summary if that composer exists.
    /// </summary>
    private void onUiPacket(ClaimsUiPacket packet)
    {
        if (uiRequests.GetValueOrDefault(packet.View) != packet.RequestId) return;
        switch (packet.View)
        {
            case ClaimsUiView.Overview:
                Overview = packet.Overview;
                characterDialog?.Composers["playercharacter"]?.GetDynamicText(summaryKey)
                    ?.SetNewText(getCharacterSummary());
                break;
            case ClaimsUiView.Directory:
                Directory = packet.Towns;
                DirectoryTotal = packet.Total;
                break;
            case ClaimsUiView.Settlement:
                Settlement = packet.Settlement;
                break;
            case ClaimsUiView.Candidates or ClaimsUiView.SettlementCandidates:
                Candidates = packet.Candidates;
                break;
        }
        UiChanged?.Invoke();
    }

    /// <summary>
    /// Only the result of the pending action is accepted; it clears the lock, shows any error code
    /// as localized text and then raises both events.
    /// </summary>
    private void onUiResult(ClaimsUiResult result)
    {
        if (result.RequestId != PendingAction) return;
        PendingAction = 0;
        if (result.Error.Length > 0)
            capi.TriggerIngameError(this, "aegisclaims", Lang.Get($"aegisclaims:error-{result.Error}"));
        UiResult?.Invoke(result);
        UiChanged?.Invoke();
    }

    public event Action<ClaimsUiResult>? UiResult;

    /// <summary>
    /// Returns false for a point in another dimension. Otherwise it opens the map as a full dialog
    /// if it is closed or shown only as a HUD, then centers it on the point.
    /// </summary>
    public bool ShowOnMap(ClaimsMapPoint point)
    {
        if (point.Dimension != capi.World.Player.Entity.Pos.Dimension) return false;
        if (!maps.IsOpened || maps.worldMapDlg?.DialogType != EnumDialogType.Dialog)
            maps.ToggleMap(EnumDialogType.Dialog);
        if (maps.worldMapDlg?.SingleComposer.GetElement("mapElem") is GuiElementMap map)
            map.CenterMapTo(new(point.X, 0, point.Z));
        return true;
    }

    /// <summary>
    /// Offers the waypoint layer's colors and appends current if it is missing; for example, colors
    /// [A, B] with current C return [A, B, C].
    /// </summary>
    public int[] GetMapColors(int current)
    {
        var layer = maps.MapLayers.OfType<WaypointMapLayer>().FirstOrDefault();
        var colors = layer?.WaypointColors.ToList() ?? [];
        if (!colors.Contains(current)) colors.Add(current);
        return [.. colors];
    }

    /// <summary>
    /// Closes the dialog and forgets all window data and pending ids, so replies arriving after
    /// leaving are ignored.
    /// </summary>
    private void clearWindow()
    {
        claimsDialog?.TryClose();
        Overview = null;
        Directory = [];
        Settlement = null;
        Candidates = [];
        PendingAction = 0;
        StaffNationId = "";
        uiRequests.Clear();
    }
}
