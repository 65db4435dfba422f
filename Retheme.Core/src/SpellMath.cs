using System;

namespace Retheme.Core;

/// <summary>
/// Pure per-cast math for the Mage/Warlock spell package. No game types or
/// randoms here, so every outcome is testable. Defaults live in MageConfig
/// and are tuning values, not validated balance claims.
/// </summary>
public static class SpellMath
{
    /// <summary>Damage of a channel spell: base, directional bonus and passive
    /// bonus summed additively (one multiplier, not stacked multiplications).</summary>
    public static float Damage(MageConfig cfg, float baseDamage,
        bool caster, bool potency)
        => baseDamage * (1f + (caster ? cfg.CasterDamageBonus : 0f)
                            + (potency ? cfg.PotencyDamageBonus : 0f));

    /// <summary>Bolt level scaling factor (1.0 at the configured full-damage
    /// level, a small start damage at low skill). Applied before the channel
    /// bonus sum so Bolt still gets one multiplier.</summary>
    public static float BoltLevelFactor(MageConfig cfg, int level)
    {
        float start = Math.Min(1f, Math.Max(0f, cfg.BoltStartFactor));
        int full = Math.Max(1, cfg.BoltFullDamageLevel);
        // The full == 1 check keeps levels below 1 from dividing by zero. For level 1 and up,
        // level >= full already covers it.
        if (level >= full || full == 1) return 1f;
        // The factor runs linearly from the start factor at level 1 to 1 at full. For example,
        // start 0.4, full 11 and level 6 give 0.7. Levels below 1 count as 1.
        float f = (Math.Max(1, level) - 1) / (float)(full - 1);
        return start + (1f - start) * f;
    }

    /// <summary>Effective Eitr cost after Eitr Flow (never below zero).</summary>
    public static float Cost(MageConfig cfg, float baseCost, bool flow)
        => Math.Max(0f, baseCost * (1f - (flow ? cfg.FlowCostReduction : 0f)));

    /// <summary>Beam damage factor for the Nth target struck (0-based): full
    /// through LanceFullTargets, then a compounding falloff floored at
    /// LanceFloor so piercing stays strong at high quality without being
    /// infinite.</summary>
    public static float LanceFactor(MageConfig cfg, int index)
    {
        if (index < cfg.LanceFullTargets) return 1f;
        // The first reduced target uses exponent 1. For example, 2 full targets and falloff 0.2
        // give 0.8 at index 2 and 0.64 at index 3, before the floor applies.
        float f = (float)Math.Pow(1f - cfg.LanceFalloff,
            index - cfg.LanceFullTargets + 1);
        return Math.Max(cfg.LanceFloor, f);
    }

    /// <summary>Absorb pool a quality-N Elemental Ward carries.</summary>
    public static float WardPool(MageConfig cfg, int level)
        => cfg.WardBase + cfg.WardPerLevel * level;

    /// <summary>Drains <paramref name="pool"/> against an incoming hit and
    /// returns the damage that gets through. A non-positive incoming hit
    /// passes through untouched (floored at zero) and an empty pool absorbs
    /// nothing.</summary>
    public static float Absorb(ref float pool, float incoming)
    {
        if (incoming <= 0f || pool <= 0f) return Math.Max(0f, incoming);
        // For example, a pool of 30 against a hit of 50 ends at 0 and lets 20 through.
        float absorbed = Math.Min(pool, incoming);
        pool -= absorbed;
        return incoming - absorbed;
    }
}
