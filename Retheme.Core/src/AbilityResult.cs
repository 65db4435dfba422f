namespace Retheme.Core;

/// <summary>
/// One result shape shared by every Berserker ability. Fields an ability does not set stay at
/// zero or false; a refusal carries only its reason and the ability tried.
/// </summary>
public sealed class AbilityResult
{
    public bool Ok { get; }
    public Failure Reason { get; }
    public string Ability { get; }
    public int FurySpent { get; internal init; }
    public int FuryGained { get; internal init; }
    public float StaminaCost { get; internal init; }
    /// <summary>Multiplier on the weapon's damage, applied before flat damage.</summary>
    public float WeaponDamage { get; internal init; }
    /// <summary>Fraction added on top, so 0.16 is +16%.</summary>
    public float DamageBonus { get; internal init; }
    public float Stagger { get; internal init; }
    public float Radius { get; internal init; }
    public int MaxTargets { get; internal init; }
    /// <summary>Share of max health the caster heals.</summary>
    public float HealFraction { get; internal init; }
    public bool TrinketProc { get; internal init; }

    internal AbilityResult(bool ok, Failure reason, string ability)
    {
        Ok = ok;
        Reason = reason;
        Ability = ability;
    }

    internal static AbilityResult Fail(Failure reason, string ability) => new(false, reason, ability);
}
