/*
 * Declares the shared claim enums: claim kinds, outsider building levels, settlement roles and
 * flag-based permission sets. It also declares an interface that maps a broken block's position to
 * another position.
 */
using Vintagestory.API.Common;
using Vintagestory.API.MathTools;

namespace AegisClaims;

public enum ClaimKind { Nation, Town, Capital }

public enum OutsiderBuilding { None, Interactables, All, Breaking }

public enum SettlementRole { None, Member, Officer, Leader }

/// <summary>
/// Each value is a distinct power of two, so permissions combine with bitwise OR, and None (zero)
/// means no permission.
/// </summary>
[Flags]
public enum NationPermissions
{
    None = 0,
    Found = 1,
    Manage = 2,
    Disband = 4,
    Describe = 8,
}

[Flags]
public enum SettlementPermissions
{
    None = 0,
    Manage = 1,
    Lead = 2,
    Prepare = 4,
    Found = 8,
    Leave = 16,
    Chat = 32,
    Cancel = 64,
}

public interface IClaimBreakInteraction
{
    BlockPos GetBreakInteractionPosition(IWorldAccessor world, BlockPos pos);
}
