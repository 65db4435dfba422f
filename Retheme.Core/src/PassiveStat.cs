namespace Retheme.Core;

/// <summary>A passive stat on a class's level ladder (see Passives).</summary>
public enum PassiveStat
{
    StaminaRegen, EitrRegen, RunCost, JumpCost, HealthRegen, AbilityRefund,
    ThrallVigor, GraveFlow, BloodThrift, RoutedDamage,
}
