/*
 * Block behaviors that let claims protect blocks. BlockBehaviorClaimHealth reads a maximum and a
 * reinforcable flag from JSON properties, takes the ClaimsSystem when loaded, and on the server
 * passes breaks, removals and placements to that system's delegates. BlockBehaviorHealthExplosion
 * cancels the default explosion handling for its block.
 */
using Vintagestory.API.Common;
using Vintagestory.API.Datastructures;
using Vintagestory.API.MathTools;

namespace AegisClaims;

/// A block whose breaking draws down its claim's shared health.
public class BlockBehaviorClaimHealth : BlockBehavior {
    ClaimsSystem? owner;
    int maximum;

    public bool Reinforcable { get; private set; }

    public BlockBehaviorClaimHealth(Block block) : base(block) { }

    public BlockBehaviorClaimHealth(Block block, ClaimsSystem owner, int maximum)
        : this(block, owner, maximum, false) { }

    public BlockBehaviorClaimHealth(Block block, ClaimsSystem owner, int maximum, bool reinforcable)
        : this(block) {
        this.owner = owner;
        // Builds the same JSON that asset properties would carry and runs it through Initialize,
        // so blocks set up in code and blocks loaded from assets read their settings the same way.
        Initialize(new JsonObject(new Newtonsoft.Json.Linq.JObject {
            ["maximum"] = maximum,
            ["reinforcable"] = reinforcable,
        }));
    }

    public override void Initialize(JsonObject properties) {
        base.Initialize(properties);
        maximum = properties["maximum"].AsInt();
        Reinforcable = properties["reinforcable"].AsBool();
    }

    public override void OnLoaded(ICoreAPI api) {
        // Replaces any owner given to a constructor with the loaded ClaimsSystem; the handlers
        // below dereference owner with !, so they rely on this or a constructor having set it.
        owner = api.ModLoader.GetModSystem<ClaimsSystem>();
        base.OnLoaded(api);
    }

    public override void OnBlockBroken(IWorldAccessor world, BlockPos pos, IPlayer byPlayer, float dropQuantityMultiplier, ref EnumHandling handling) {
        // Clients always cancel the break. On the server the break goes ahead only when
        // DamageHealth exists and returns true; a null delegate or a false result also cancels it
        // and stops the handlers that would follow.
        if (world.Side == EnumAppSide.Client
            || owner!.DamageHealth?.Invoke(pos, byPlayer, 1) != true) {
            handling = EnumHandling.PreventSubsequent;
        }
    }

    public override void OnBlockRemoved(IWorldAccessor world, BlockPos pos, ref EnumHandling handling) {
        // Destroyed by explosions or edits with no player attached.
        if (world.Side == EnumAppSide.Server) owner!.RemoveHealth?.Invoke(pos);
    }

    public override void OnBlockPlaced(IWorldAccessor world, BlockPos pos, ref EnumHandling handling) {
        // A freshly placed block starts whole.
        if (world.Side == EnumAppSide.Server) owner!.RemoveHealth?.Invoke(pos);
    }

    public override string GetPlacedBlockInfo(IWorldAccessor world, BlockPos pos, IPlayer forPlayer)
        => System.Environment.NewLine + owner!.GetHealthInfo(pos, maximum) + System.Environment.NewLine;
}

/// Keeps the block from being destroyed by explosions.
public class BlockBehaviorHealthExplosion : BlockBehavior {
    public BlockBehaviorHealthExplosion(Block block) : base(block) { }

    public override void OnBlockExploded(IWorldAccessor world, BlockPos pos, BlockPos explosionCenter, EnumBlastType blastType, ref EnumHandling handling) {
        handling = EnumHandling.PreventDefault;
    }
}
