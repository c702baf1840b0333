/*
 * Declares the protobuf-net messages exchanged for the claims UI. ClaimsUiRequest asks for a view,
 * and ClaimsUiPacket answers with an overview, town rows, settlement detail or candidates.
 * ClaimsUiAction sends an operation, and ClaimsUiResult reports its error, ids and position. Every
 * message carries a RequestId, the replies repeat View or Op, and the ProtoMember tags must match
 * on both sides.
 */
using System.Collections.Generic;
using ProtoBuf;

namespace AegisClaims;

[ProtoContract]
public class ClaimsUiRequest
{
    [ProtoMember(1)] public int RequestId { get; set; }
    [ProtoMember(2)] public ClaimsUiView View { get; set; }
    [ProtoMember(3)] public int GroupId { get; set; }
    [ProtoMember(4)] public string TownId { get; set; } = "";
    [ProtoMember(5)] public string Search { get; set; } = "";
    [ProtoMember(6)] public bool Closed { get; set; }
    [ProtoMember(7)] public string StaffNationId { get; set; } = "";
}

[ProtoContract]
public class ClaimsUiPacket
{
    [ProtoMember(1)] public int RequestId { get; set; }
    [ProtoMember(2)] public ClaimsUiView View { get; set; }
    [ProtoMember(3)] public ClaimsOverview Overview { get; set; }
    [ProtoMember(4)] public List<SettlementRow> Towns { get; set; } = new();
    [ProtoMember(5)] public SettlementDetail Settlement { get; set; }
    [ProtoMember(6)] public List<SettlementMember> Candidates { get; set; } = new();
    [ProtoMember(7)] public string Error { get; set; } = "";
    /// <summary>
    /// Total is a count separate from Towns, so it is not tied to the number of rows in that list.
    /// </summary>
    [ProtoMember(8)] public int Total { get; set; }
}

[ProtoContract]
public class ClaimsUiAction
{
    [ProtoMember(1)] public int RequestId { get; set; }
    [ProtoMember(2)] public ClaimsUiOp Op { get; set; }
    [ProtoMember(3)] public int GroupId { get; set; }
    [ProtoMember(4)] public string TownId { get; set; } = "";
    [ProtoMember(5)] public string PlayerUid { get; set; } = "";
    [ProtoMember(6)] public string Name { get; set; } = "";
    [ProtoMember(7)] public int Color { get; set; }
    /// <summary>
    /// Here has no initializer here or in ClaimsUiResult, unlike in the overview types, so it may
    /// be null.
    /// </summary>
    [ProtoMember(8)] public ClaimsHere Here { get; set; }
    [ProtoMember(9)] public string StaffNationId { get; set; } = "";
    [ProtoMember(10)] public string NationId { get; set; } = "";
}

[ProtoContract]
public class ClaimsUiResult
{
    [ProtoMember(1)] public int RequestId { get; set; }
    [ProtoMember(2)] public ClaimsUiOp Op { get; set; }
    [ProtoMember(3)] public string Error { get; set; } = "";
    [ProtoMember(4)] public string TownId { get; set; } = "";
    [ProtoMember(5)] public int GroupId { get; set; }
    [ProtoMember(6)] public ClaimsHere Here { get; set; }
}
