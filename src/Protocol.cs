/*
 * Message types passed between server and client, each marked for protobuf-net serialization. The
 * ProtoMember number on each property identifies that field on the wire, not its name or its
 * position in the class, so existing numbers have to stay fixed for both sides to read each
 * other's messages. Several classes declare members out of number order, which has no effect on
 * the encoding. Initializers give new instances empty strings and lists instead of null.
 */
using System.Collections.Generic;
using ProtoBuf;
using Vintagestory.API.MathTools;

namespace AegisClaims;

/// <summary>
/// Kind is an enum, which protobuf-net encodes as its integer value. Capital is nullable; a null
/// member is left out of the encoding, so the receiver also gets null.
/// </summary>
[ProtoContract]
public class TerritoryInfo {
    [ProtoMember(1)] public string Id { get; set; } = "";
    [ProtoMember(2)] public string Name { get; set; } = "";
    [ProtoMember(3)] public ClaimKind Kind { get; set; }
    [ProtoMember(4)] public int Color { get; set; }
    [ProtoMember(5)] public string NationId { get; set; } = "";
    [ProtoMember(6)] public CapitalInfo? Capital { get; set; }
}

/// <summary>
/// Places a capital by dimension plus X and Z only, with no height.
/// </summary>
[ProtoContract]
public class CapitalInfo {
    [ProtoMember(1)] public int Dimension { get; set; }
    [ProtoMember(2)] public int X { get; set; }
    [ProtoMember(3)] public int Z { get; set; }
    [ProtoMember(4)] public string Name { get; set; } = "";
}

/// <summary>
/// Bundles the territory list with settings such as paint permission, brush radius, placeable block
/// names and rules into one message, with Revision as a 64-bit number alongside. BlockHealth is an
/// int-to-int map, which protobuf-net writes as repeated key and value entries.
/// </summary>
[ProtoContract]
public class ClaimsCatalog {
    [ProtoMember(1)] public List<TerritoryInfo> Territories { get; set; } = new();
    [ProtoMember(2)] public bool CanPaint { get; set; }
    [ProtoMember(3)] public int MaxBrushRadius { get; set; }
    [ProtoMember(4)] public long Revision { get; set; }
    [ProtoMember(5)] public List<string> PlaceableBlocks { get; set; } = new();
    [ProtoMember(6)] public bool UseNations { get; set; }
    [ProtoMember(7)] public bool AllowGroups { get; set; }
    [ProtoMember(8)] public ClaimsRules Rules { get; set; } = new();
    [ProtoMember(9)] public Dictionary<int, int> BlockHealth { get; set; } = new();
}

/// <summary>
/// Reports Remaining for one block given by dimension and a full X, Y, Z position, unlike the
/// chunk-level X and Z of the view messages.
/// </summary>
[ProtoContract]
public class ClaimsHealthPacket {
    [ProtoMember(1)] public int Dimension { get; set; }
    [ProtoMember(2)] public int X { get; set; }
    [ProtoMember(3)] public int Y { get; set; }
    [ProtoMember(4)] public int Z { get; set; }
    [ProtoMember(5)] public int Remaining { get; set; }
}

/// <summary>
/// Declared as a record, so Equals and == compare all sixteen properties by value rather than by
/// reference.
/// </summary>
[ProtoContract]
public record ClaimsRules {
    [ProtoMember(1)] public bool CanSettle { get; set; }
    [ProtoMember(2)] public bool WildernessSettlements { get; set; }
    [ProtoMember(3)] public bool WildernessBuilding { get; set; }
    [ProtoMember(4)] public bool HideUndiscovered { get; set; }
    [ProtoMember(5)] public bool Discoveries { get; set; }

    [ProtoMember(6)] public int MaxGroups { get; set; }
    [ProtoMember(7)] public string FirstTier { get; set; } = "";
    [ProtoMember(8)] public int FirstTierMembers { get; set; }
    [ProtoMember(9)] public int FirstTierClaims { get; set; }

    [ProtoMember(10)] public int ClaimsPerMember { get; set; }
    /// <summary>
    /// OutsiderBuilding is an enum type of the same name as the property and travels as its integer
    /// value.
    /// </summary>
    [ProtoMember(11)] public OutsiderBuilding OutsiderBuilding { get; set; }

    [ProtoMember(12)] public bool ProtectTownUse { get; set; }

    /// <summary>
    /// Nation settings use numbers 13 to 15 and UseBastions 16, so a new rule needs a number above
    /// 16 to keep existing encodings readable.
    /// </summary>
    [ProtoMember(13)] public bool GrownNations { get; set; }
    [ProtoMember(14)] public string NationTier { get; set; } = "";
    [ProtoMember(15)] public int NationPopulation { get; set; }

    [ProtoMember(16)] public bool UseBastions { get; set; }
}

/// One claimed chunk for the world map.
[ProtoContract]
public class ClaimCell {
    /// <summary>
    /// Carries no dimension of its own; ClaimsViewPacket, which holds these cells, carries one
    /// Dimension for all of them.
    /// </summary>
    [ProtoMember(1)] public int X { get; set; }
    [ProtoMember(2)] public int Z { get; set; }
    [ProtoMember(3)] public string NationId { get; set; } = "";
    [ProtoMember(4)] public string TownId { get; set; } = "";
    [ProtoMember(5)] public bool IsCapital { get; set; }
    [ProtoMember(6)] public bool IsBastion { get; set; }
}

/// A request for the claims in a chunk range.
[ProtoContract]
public class ClaimsViewRequest {
    /// <summary>
    /// The range is given by two corners, X1/Z1 and X2/Z2. RequestId also appears on
    /// ClaimsViewPacket, the type that returns cells.
    /// </summary>
    [ProtoMember(1)] public int RequestId { get; set; }
    [ProtoMember(2)] public int X1 { get; set; }
    [ProtoMember(3)] public int Z1 { get; set; }
    [ProtoMember(4)] public int X2 { get; set; }
    [ProtoMember(5)] public int Z2 { get; set; }
    [ProtoMember(6)] public bool Closed { get; set; }
}

/// <summary>
/// Numbers run 1, 4, 3, 2 in declaration order; only the numbers shape the encoding, so reordering
/// these properties is harmless but renumbering them is not.
/// </summary>
[ProtoContract]
public class ClaimsViewPacket {
    [ProtoMember(1)] public int RequestId { get; set; }
    [ProtoMember(4)] public List<ClaimCell> Cells { get; set; } = new();
    [ProtoMember(3)] public bool Reset { get; set; }

    [ProtoMember(2)] public int Dimension { get; set; }
}

/// <summary>
/// Numbers 1 to 15 are all in use but declared out of order, with 11 and 12 among the chunk counts
/// and 15 before 14, so the next new member takes 16.
/// </summary>
[ProtoContract]
public class ClaimsLocationPacket {
    [ProtoMember(1)] public string NationId { get; set; } = "";
    [ProtoMember(2)] public string TownId { get; set; } = "";
    [ProtoMember(3)] public bool IsCapital { get; set; }

    [ProtoMember(4)] public int ChunkX { get; set; }
    [ProtoMember(5)] public int ChunkZ { get; set; }
    [ProtoMember(6)] public int SlowChunks { get; set; }
    [ProtoMember(7)] public float BreakSpeed { get; set; }
    [ProtoMember(11)] public int BreakableChunks { get; set; }
    [ProtoMember(12)] public int PlaceableChunks { get; set; }

    [ProtoMember(8)] public int Dimension { get; set; }
    [ProtoMember(9)] public int BuildChunks { get; set; }
    [ProtoMember(10)] public int UseChunks { get; set; }

    [ProtoMember(13)] public List<int> FullRules { get; set; } = new();

    [ProtoMember(15)] public List<string> Claimants { get; set; } = new();

    [ProtoMember(14)] public List<BlockPos> PlacedBlocks { get; set; } = new();
}

/// <summary>
/// Covers X1 to X2 and Z to Z2 in one dimension, plus three float curve values for left, middle and
/// right.
/// </summary>
[ProtoContract]
public class ClaimLabelInfo {
    [ProtoMember(1)] public ClaimKind Kind { get; set; }
    [ProtoMember(2)] public string Id { get; set; } = "";
    [ProtoMember(3)] public int Dimension { get; set; }
    [ProtoMember(4)] public int X1 { get; set; }
    [ProtoMember(5)] public int X2 { get; set; }
    [ProtoMember(6)] public int Z { get; set; }
    [ProtoMember(7)] public int Z2 { get; set; }
    [ProtoMember(8)] public float CurveLeft { get; set; }
    [ProtoMember(9)] public float CurveMiddle { get; set; }
    [ProtoMember(10)] public float CurveRight { get; set; }
}

[ProtoContract]
public class ClaimsLabelsPacket {
    [ProtoMember(1)] public List<ClaimLabelInfo> Labels { get; set; } = new();
}

/// <summary>
/// Names a claim by Kind and ClaimId and gives a rectangle from X1/Z1 to X2/Z2 along with a Radius;
/// Erase and Replace are separate flags.
/// </summary>
[ProtoContract]
public class ClaimPaintRequest {
    [ProtoMember(1)] public ClaimKind Kind { get; set; }
    [ProtoMember(2)] public string ClaimId { get; set; } = "";
    [ProtoMember(3)] public int X1 { get; set; }
    [ProtoMember(4)] public int Z1 { get; set; }
    [ProtoMember(5)] public int X2 { get; set; }
    [ProtoMember(6)] public int Z2 { get; set; }
    [ProtoMember(7)] public int Radius { get; set; }
    [ProtoMember(8)] public bool Erase { get; set; }
    [ProtoMember(9)] public bool Replace { get; set; }
    [ProtoMember(10)] public int Dimension { get; set; }
}

/// <summary>
/// Holds only an Error string, which is empty by default.
/// </summary>
[ProtoContract]
public class ClaimsNotice {
    [ProtoMember(1)] public string Error { get; set; } = "";
}

[ProtoContract]
public class ClaimsMapPoint {
    [ProtoMember(1)] public int Dimension { get; set; }
    [ProtoMember(2)] public int X { get; set; }
    [ProtoMember(3)] public int Z { get; set; }
}

/// <summary>
/// Unlike ClaimsMapPoint, gives a full X, Y, Z position, with Custom as a flag beside the enum
/// Kind.
/// </summary>
[ProtoContract]
public class ClaimsSpawnInfo {
    [ProtoMember(1)] public ClaimsSpawnKind Kind { get; set; }
    [ProtoMember(2)] public string Name { get; set; } = "";
    [ProtoMember(3)] public bool Custom { get; set; }
    [ProtoMember(4)] public int Dimension { get; set; }
    [ProtoMember(5)] public int X { get; set; }
    [ProtoMember(6)] public int Y { get; set; }
    [ProtoMember(7)] public int Z { get; set; }
}

/// <summary>
/// Gives a Kind with nation and claim names and an X and Z position in one dimension.
/// </summary>
[ProtoContract]
public class ClaimsHere {
    [ProtoMember(1)] public ClaimsHereKind Kind { get; set; }
    [ProtoMember(2)] public string NationName { get; set; } = "";
    [ProtoMember(3)] public string Name { get; set; } = "";
    [ProtoMember(4)] public int Dimension { get; set; }
    [ProtoMember(5)] public int X { get; set; }
    [ProtoMember(6)] public int Z { get; set; }
}

/// <summary>
/// Leader takes number 8 though it is declared after 10, and Tier takes 11, so 12 is the next free
/// number here.
/// </summary>
[ProtoContract]
public class SettlementRow {
    [ProtoMember(1)] public int GroupId { get; set; }
    [ProtoMember(2)] public string TownId { get; set; } = "";
    [ProtoMember(3)] public string Name { get; set; } = "";
    [ProtoMember(4)] public int Color { get; set; }
    [ProtoMember(5)] public SettlementRole Role { get; set; }
    [ProtoMember(6)] public bool Prepared { get; set; }

    [ProtoMember(7)] public int Population { get; set; }
    [ProtoMember(9)] public int Acreage { get; set; }
    [ProtoMember(10)] public bool Joined { get; set; }

    [ProtoMember(8)] public string Leader { get; set; } = "";
    [ProtoMember(11)] public string Tier { get; set; } = "";
}
