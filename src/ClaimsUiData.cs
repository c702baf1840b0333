/*
 * Defines the protobuf-net messages that carry claims data to the claims UI. ClaimsOverview
 * summarizes the player's nation and settlements. NationRow is a short nation entry.
 * SettlementDetail describes one settlement and holds its SettlementMember list. The tutorial
 * reads ClaimsOverview.Towns and Groups to decide when its guided steps are done, and
 * ClaimsUiPacket wraps these types for transport. The ProtoMember numbers, not the property names,
 * identify each field on the wire, so sender and receiver must agree on them.
 */
using System.Collections.Generic;
using ProtoBuf;

namespace AegisClaims;

/// <summary>
/// Strings and lists start empty and Here starts as a new object, so a freshly built overview has
/// none of those null. Capital, CapitalSpawn, Spawn and NationPermissions have no initializer, so
/// readers must check them for null.
/// </summary>
[ProtoContract]
public class ClaimsOverview
{
    [ProtoMember(1)] public string NationId { get; set; } = "";
    [ProtoMember(2)] public string NationName { get; set; } = "";
    [ProtoMember(3)] public int NationColor { get; set; }
    [ProtoMember(4)] public int NationPopulation { get; set; }
    [ProtoMember(5)] public string CapitalName { get; set; } = "";
    [ProtoMember(6)] public int CapitalPopulation { get; set; }
    [ProtoMember(7)] public int TownCount { get; set; }
    [ProtoMember(8)] public int NationChunks { get; set; }
    [ProtoMember(9)] public ClaimsMapPoint Capital { get; set; }
    [ProtoMember(10)] public int CapitalChunks { get; set; }
    [ProtoMember(11)] public ClaimsSpawnInfo CapitalSpawn { get; set; }
    [ProtoMember(12)] public ClaimsSpawnInfo Spawn { get; set; }
    [ProtoMember(13)] public ClaimsHere Here { get; set; } = new();
    [ProtoMember(14)] public string Access { get; set; } = "";
    [ProtoMember(15)] public string AccessName { get; set; } = "";
    /// <summary>
    /// Groups and Towns are both SettlementRow lists. The tutorial treats a Groups row with
    /// Prepared set as a started group, and a Towns row with Joined set as the player's own
    /// settlement.
    /// </summary>
    [ProtoMember(16)] public List<SettlementRow> Groups { get; set; } = new();
    [ProtoMember(17)] public List<SettlementRow> Towns { get; set; } = new();
    [ProtoMember(18)] public bool Staff { get; set; }
    [ProtoMember(19)] public bool GrownNation { get; set; }
    [ProtoMember(20)] public NationPermissions NationPermissions { get; set; }
    /// <summary>
    /// Invites, Backers and BackingInvites all use the NationRow shape of id, name and color.
    /// </summary>
    [ProtoMember(21)] public List<NationRow> Invites { get; set; } = new();
    [ProtoMember(22)] public string FoundingTier { get; set; } = "";
    [ProtoMember(23)] public string SettlementId { get; set; } = "";
    [ProtoMember(24)] public string SettlementName { get; set; } = "";
    [ProtoMember(25)] public int NationAllowance { get; set; }
    [ProtoMember(26)] public string NationClaimBlocker { get; set; } = "";
    [ProtoMember(27)] public string NationUnclaimBlocker { get; set; } = "";
    [ProtoMember(28)] public List<NationRow> Backers { get; set; } = new();
    [ProtoMember(29)] public List<NationRow> BackingInvites { get; set; } = new();
    [ProtoMember(30)] public int FoundingPopulation { get; set; }
    [ProtoMember(31)] public int FoundingPopulationNeeded { get; set; }
    [ProtoMember(32)] public int FoundingSettlementsNeeded { get; set; }
    [ProtoMember(33)] public string FoundingBlocker { get; set; } = "";
    /// <summary>
    /// Description has the highest tag, 34. A new field should take the next unused number rather
    /// than reuse an old one, because the other side would read a reused tag into the wrong
    /// property.
    /// </summary>
    [ProtoMember(34)] public string Description { get; set; } = "";
}

/// <summary>
/// Compact nation entry; Color is a plain int, as NationColor and SettlementDetail.Color are.
/// </summary>
[ProtoContract]
public class NationRow
{
    [ProtoMember(1)] public string Id { get; set; } = "";
    [ProtoMember(2)] public string Name { get; set; } = "";
    [ProtoMember(3)] public int Color { get; set; }
}

/// <summary>
/// One member row, used in SettlementDetail.Members and in ClaimsUiPacket.Candidates, keyed by Uid
/// with Name for display.
/// </summary>
[ProtoContract]
public class SettlementMember
{
    [ProtoMember(1)] public string Uid { get; set; } = "";
    [ProtoMember(2)] public string Name { get; set; } = "";
    [ProtoMember(3)] public SettlementRole Role { get; set; }
    [ProtoMember(4)] public bool Online { get; set; }
    [ProtoMember(5)] public bool Eligible { get; set; }
}

/// <summary>
/// Identifies a settlement by both GroupId and TownId. As in ClaimsOverview, Bastion, Spawn,
/// YourSpawn, Permissions and OutsiderBuilding have no initializer here, so the reference-typed
/// ones may be null.
/// </summary>
[ProtoContract]
public class SettlementDetail
{
    [ProtoMember(1)] public int GroupId { get; set; }
    [ProtoMember(2)] public string TownId { get; set; } = "";
    [ProtoMember(3)] public string Name { get; set; } = "";
    [ProtoMember(4)] public string GroupName { get; set; } = "";
    [ProtoMember(5)] public int Color { get; set; }
    [ProtoMember(6)] public string NationName { get; set; } = "";
    [ProtoMember(7)] public string Founder { get; set; } = "";
    [ProtoMember(8)] public string Leader { get; set; } = "";
    [ProtoMember(9)] public int Population { get; set; }
    [ProtoMember(10)] public int MinMembers { get; set; }
    [ProtoMember(11)] public int ClaimsPerMember { get; set; }
    [ProtoMember(12)] public int Allowance { get; set; }
    [ProtoMember(13)] public int Used { get; set; }
    [ProtoMember(14)] public ClaimsMapPoint Bastion { get; set; }
    [ProtoMember(15)] public ClaimsSpawnInfo Spawn { get; set; }
    [ProtoMember(16)] public SettlementRole ViewerRole { get; set; }
    [ProtoMember(17)] public List<SettlementMember> Members { get; set; } = new();
    [ProtoMember(18)] public bool Prepared { get; set; }
    [ProtoMember(19)] public SettlementPermissions Permissions { get; set; }
    [ProtoMember(20)] public ClaimsHere Here { get; set; } = new();
    [ProtoMember(21)] public string FoundBlocker { get; set; } = "";
    [ProtoMember(22)] public string ClaimBlocker { get; set; } = "";
    [ProtoMember(23)] public string UnclaimBlocker { get; set; } = "";
    [ProtoMember(24)] public string SpawnBlocker { get; set; } = "";
    [ProtoMember(25)] public ClaimsSpawnInfo YourSpawn { get; set; }
    [ProtoMember(26)] public bool ProtectTownUse { get; set; }
    [ProtoMember(27)] public string Tier { get; set; } = "";
    /// <summary>
    /// NextTier and NextTierMembers are independent fields, and nothing in this type keeps them
    /// consistent with Tier or Population.
    /// </summary>
    [ProtoMember(28)] public string NextTier { get; set; } = "";
    [ProtoMember(29)] public int NextTierMembers { get; set; }
    [ProtoMember(30)] public OutsiderBuilding OutsiderBuilding { get; set; }
    [ProtoMember(31)] public string Description { get; set; } = "";
}
