namespace Retheme.Core;

/// <summary>
/// The Mage's Bulwark shield: a fraction of the companion's own maximum health that blends from
/// a floor to a ceiling on a skill factor, the factor clamped to 0..1.
/// </summary>
public static class BulwarkMath
{
    /// <summary>The shield fraction for a caster of that skill factor.</summary>
    public static float Fraction(MageConfig cfg, float skillFactor)
    {
        // Clamped so a factor past either end never goes beyond the floor or ceiling; with floor
        // 0.2, ceiling 0.5 and factor 0.5 the fraction is 0.35.
        float f = System.Math.Max(0f, System.Math.Min(1f, skillFactor));
        return cfg.BulwarkFractionAtSkill0
            + (cfg.BulwarkFractionAtSkill100 - cfg.BulwarkFractionAtSkill0) * f;
    }

    /// <summary>
    /// The amount to set the companion's shield value to: its maximum health times the
    /// shield fraction.
    /// </summary>
    public static float Shield(MageConfig cfg, float petMaxHealth, float skillFactor)
        => petMaxHealth * Fraction(cfg, skillFactor);

    /// <summary>
    /// The moment a depleted shield may be raised again, counted from <c>depletedAt</c>.
    /// </summary>
    public static double NextRefreshAt(MageConfig cfg, double depletedAt)
        => depletedAt + cfg.BulwarkRefreshSeconds;
}
