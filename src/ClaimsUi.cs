/*
 * Enumerates UI views, client operations, ground kinds and spawn choices. Dialogs compare a
 * result's Op with their own ClaimsUiOp to decide which server results they handle.
 */
namespace AegisClaims;

public enum ClaimsUiView { Overview, Directory, Settlement, Candidates, SettlementCandidates }

public enum ClaimsUiOp
{
    PrepareGroup, CancelGroup, FoundTown, Rename, Invite, Remove, GrantOfficer, RevokeOfficer, Transfer,
    SetSpawn, ResetSpawn, Claim, Unclaim, Dissolve, Leave, OpenChat, FoundNation, InviteSettlement, AcceptNation,
    ClaimNation, UnclaimNation, RenameNation, DisbandNation, BackNation, SetDescription, SetNationDescription,
    StartSettlement, CreateGroup,
}

public enum ClaimsHereKind { Wilderness, Nation, Capital, Bastion, Acreage, OtherTown, OtherNation, Town }

public enum ClaimsSpawnKind { Native, Capital, Town }
