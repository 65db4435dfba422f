namespace Retheme.Core;

/// <summary>
/// Why a progression command, an ultimate or a kit ability was refused. None (0) is "no failure",
/// so a default result reads as success.
/// </summary>
public enum Failure
{
    None = 0,
    UnknownClass, NoClass, WrongClass, NotResting, AlreadyActive,
    AbilityLocked, NoUltimatePick, UltimateOnCooldown, OnCooldown, NoTarget,
    NotEnoughEitr, NotEnoughArrows, NotEnoughStamina, NotEnoughFury, NoBow, NoWolf,
    UnknownOption, LockedOption, MaxedUpgrade, RankGate, NoPointAvailable, NothingToReset,
    InsufficientCoins, AlreadyMaxRank, NotAtCeiling, MissingTrophy,
}
