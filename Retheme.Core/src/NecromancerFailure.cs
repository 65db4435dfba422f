namespace Retheme.Core;

/// <summary>Why a Necromancer ability or raise was refused. None (0) is success.</summary>
public enum NecromancerFailure
{
    None = 0,
    OnCooldown, NotEnoughEitr, AbilityLocked, NoTarget, NoFallenEnemy,
    RevenantFallen, RaiseTooSoon, ThrallCap, LifeFloor,
}
