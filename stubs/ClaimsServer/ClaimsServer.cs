// A stand-in for the claims server half, which runs inside the game server and is not in this
// repository. It has no rules of its own: it keeps the state its caller gives it and answers each
// message on the mod's channel from that state, doing only what the message plainly asks.
using Vintagestory.API.Common;
using Vintagestory.API.MathTools;
using Vintagestory.API.Server;

namespace AegisClaims.Server;

public class ClaimsServer : ModSystem
{
    public ClaimsCatalog Catalog { get; set; } = new();
    /// Claimed chunks by dimension and chunk position.
    public Dictionary<(int Dimension, int X, int Z), ClaimCell> Cells { get; set; } = [];
    public List<ClaimLabelInfo> Labels { get; set; } = [];
    public ClaimsLocationPacket Location { get; set; } = new();
    public ClaimsOverview Overview { get; set; } = new();
    public List<SettlementRow> Directory { get; set; } = [];
    public List<SettlementDetail> Settlements { get; set; } = [];
    public List<SettlementMember> Candidates { get; set; } = [];
    /// The error code to answer for an op.
    public Dictionary<ClaimsUiOp, string> Errors { get; set; } = [];
    public List<ClaimsUiAction> Actions { get; } = [];
    private ICoreServerAPI api;
    private ClaimsSystem claims;
    private IServerNetworkChannel channel;
    private ClaimsViewRequest view;
    private readonly Dictionary<ClaimsUiView, ClaimsUiRequest> uiViews = [];
    private readonly Dictionary<BlockPos, int> health = [];

    public override bool ShouldLoad(EnumAppSide forSide) => forSide == EnumAppSide.Server;
    public override double ExecuteOrder() => 0.3;

    public override void StartServerSide(ICoreServerAPI api)
    {
        this.api = api;
        claims = api.ModLoader.GetModSystem<ClaimsSystem>();
        claims.DamageHealth = damageHealth;
        claims.RemoveHealth = pos => health.Remove(pos);
        channel = api.Network.GetChannel(ClaimsSystem.ChannelName)
            .SetMessageHandler<ClaimsViewRequest>(onView)
            .SetMessageHandler<ClaimPaintRequest>(onPaint)
            .SetMessageHandler<ClaimsUiRequest>(onUiRequest)
            .SetMessageHandler<ClaimsUiAction>(onAction);
        api.Event.PlayerJoin += player =>
        {
            SendCatalog(player);
            channel.SendPacket(new ClaimsLabelsPacket { Labels = Labels }, player);
            channel.SendPacket(Location, player);
        };
    }

    /// Sends the catalog and gives the server's blocks its claim health.
    public void SendCatalog(IServerPlayer player)
    {
        claims.ApplyHealthBlocks(api.World, Catalog.BlockHealth);
        channel.SendPacket(Catalog, player);
    }

    private void onView(IServerPlayer player, ClaimsViewRequest request)
    {
        var opened = view == null;
        view = request.Closed ? null : request;
        if (view == null) return;
        var dimension = player.Entity.Pos.Dimension;
        channel.SendPacket(new ClaimsViewPacket
        {
            RequestId = request.RequestId, Dimension = dimension, Reset = opened,
            Cells = [.. Cells.Where(entry => entry.Key.Dimension == dimension
                && entry.Key.X >= request.X1 && entry.Key.X <= request.X2
                && entry.Key.Z >= request.Z1 && entry.Key.Z <= request.Z2).Select(entry => entry.Value)],
        }, player);
    }

    private void onPaint(IServerPlayer player, ClaimPaintRequest request)
    {
        var kind = request.Kind == ClaimKind.Capital ? ClaimKind.Nation : request.Kind;
        var territory = Catalog.Territories.FirstOrDefault(entry => entry.Kind == kind && entry.Id == request.ClaimId);
        if (!Catalog.CanPaint || territory == null)
        {
            channel.SendPacket(new ClaimsNotice { Error = Catalog.CanPaint ? "unknown-claim" : "not-allowed" }, player);
            return;
        }
        var changed = new Dictionary<(int, int, int), ClaimCell>();
        var steps = Math.Max(Math.Abs(request.X2 - request.X1), Math.Abs(request.Z2 - request.Z1));
        for (var step = 0; step <= steps; step++)
        {
            var along = steps == 0 ? 0 : step / (double)steps;
            var x = request.X1 + (int)Math.Round((request.X2 - request.X1) * along);
            var z = request.Z1 + (int)Math.Round((request.Z2 - request.Z1) * along);
            for (var dx = -request.Radius; dx <= request.Radius; dx++)
                for (var dz = -request.Radius; dz <= request.Radius; dz++)
                {
                    var key = (request.Dimension, x + dx, z + dz);
                    var cell = Cells.GetValueOrDefault(key) ?? new ClaimCell { X = key.Item2, Z = key.Item3 };
                    if (paint(cell, request, territory)) changed[key] = cell;
                }
        }
        foreach (var (key, cell) in changed)
            if (cell.NationId.Length == 0 && cell.TownId.Length == 0) Cells.Remove(key); else Cells[key] = cell;
        if (view != null && changed.Count > 0 && player.Entity.Pos.Dimension == request.Dimension)
            channel.SendPacket(new ClaimsViewPacket { RequestId = view.RequestId, Dimension = request.Dimension, Cells = [.. changed.Values] }, player);
    }

    /// Paints or erases one cell; a cell that another territory of that kind holds stays unless Replace.
    private static bool paint(ClaimCell cell, ClaimPaintRequest request, TerritoryInfo territory)
    {
        var held = request.Kind == ClaimKind.Town ? cell.TownId : cell.NationId;
        if (request.Kind == ClaimKind.Capital)
        {
            if (held != territory.Id || cell.IsCapital == !request.Erase) return false;
            cell.IsCapital = !request.Erase;
            return true;
        }
        if (held.Length > 0 && held != territory.Id && !request.Replace) return false;
        var value = request.Erase ? "" : territory.Id;
        if (held == value) return false;
        if (request.Kind == ClaimKind.Nation) cell.NationId = value;
        else
        {
            cell.TownId = value;
            if (!request.Erase) cell.NationId = territory.NationId;
        }
        return true;
    }

    private void onUiRequest(IServerPlayer player, ClaimsUiRequest request)
    {
        if (request.Closed)
        {
            uiViews.Clear();
            return;
        }
        uiViews[request.View] = request;
        answer(player, request);
    }

    private void answer(IServerPlayer player, ClaimsUiRequest request)
    {
        bool matches(string name) => name.Contains(request.Search, StringComparison.OrdinalIgnoreCase);
        var packet = new ClaimsUiPacket { RequestId = request.RequestId, View = request.View };
        switch (request.View)
        {
            case ClaimsUiView.Overview:
                packet.Overview = Overview;
                break;
            case ClaimsUiView.Directory:
                packet.Towns = [.. Directory.Where(row => matches(row.Name))];
                packet.Total = packet.Towns.Count;
                break;
            case ClaimsUiView.Settlement:
                packet.Settlement = request.TownId.Length > 0
                    ? Settlements.FirstOrDefault(detail => detail.TownId == request.TownId)
                    : Settlements.FirstOrDefault(detail => request.GroupId != 0 && detail.GroupId == request.GroupId);
                break;
            default:
                packet.Candidates = [.. Candidates.Where(candidate => matches(candidate.Name))];
                break;
        }
        channel.SendPacket(packet, player);
    }

    private void onAction(IServerPlayer player, ClaimsUiAction action)
    {
        Actions.Add(action);
        var result = new ClaimsUiResult { RequestId = action.RequestId, Op = action.Op };
        if (Errors.TryGetValue(action.Op, out var error))
        {
            result.Error = error;
            if (error == "moved") result.Here = Overview.Here;
        }
        else if (action.Op is ClaimsUiOp.CreateGroup or ClaimsUiOp.StartSettlement)
        {
            var groupId = Settlements.Select(detail => detail.GroupId).DefaultIfEmpty(0).Max() + 1;
            var prepared = action.Op == ClaimsUiOp.StartSettlement;
            Settlements.Add(new SettlementDetail { GroupId = groupId, Name = action.Name, GroupName = action.Name, Prepared = prepared });
            Overview.Groups.Add(new SettlementRow { GroupId = groupId, Name = action.Name, Prepared = prepared, Role = SettlementRole.Leader });
            result.GroupId = groupId;
        }
        else if (action.Op == ClaimsUiOp.FoundTown && Settlements.FirstOrDefault(detail => detail.GroupId == action.GroupId) is { } group)
        {
            group.TownId = "town-" + group.GroupId;
            group.Name = action.Name;
            group.Color = action.Color;
            Overview.Groups.RemoveAll(row => row.GroupId == group.GroupId);
            Overview.Towns.Add(new SettlementRow
            {
                GroupId = group.GroupId, TownId = group.TownId, Name = group.Name, Color = group.Color,
                Joined = true, Role = SettlementRole.Leader,
            });
            Catalog.Territories.Add(new TerritoryInfo
            {
                Id = group.TownId, Name = group.Name, Kind = ClaimKind.Town, Color = group.Color, NationId = Overview.NationId,
            });
            SendCatalog(player);
            result.TownId = group.TownId;
            result.GroupId = group.GroupId;
        }
        channel.SendPacket(result, player);
        foreach (var request in uiViews.Values.ToList()) answer(player, request);
    }

    /// A block's health starts at its catalog maximum; each hit lowers it and tells the player.
    private bool damageHealth(BlockPos pos, IPlayer player, int damage)
    {
        var maximum = Catalog.BlockHealth.GetValueOrDefault(api.World.BlockAccessor.GetBlock(pos).Id);
        var remaining = health[pos] = health.GetValueOrDefault(pos, maximum) - damage;
        channel.SendPacket(new ClaimsHealthPacket { Dimension = pos.dimension, X = pos.X, Y = pos.Y, Z = pos.Z, Remaining = remaining },
            (IServerPlayer)player);
        return remaining <= 0;
    }
}
