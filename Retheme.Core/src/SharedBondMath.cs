using System;

namespace Retheme.Core;

/// <summary>
/// Shared Bond (Mage): pure damage math behind the owner's redirect. The
/// owner transfers the returned share to the companion and scales the
/// player's own damage intake by the player factor. Pure: no game or Unity
/// types.
/// </summary>
public static class SharedBondMath
{
    /// <summary>Portion of <paramref name="damage"/> redirected to a living
    /// companion; 0 when the bond is off, the companion is absent/fallen, or
    /// there is nothing to take.</summary>
    public static float Redirected(MageConfig cfg, float damage,
        bool active, bool companionAlive)
    {
        if (!active || !companionAlive || damage <= 0f) return 0f;
        // The fraction is clamped to 0..1. For example, 0.3 of a 100 hit redirects 30, and
        // PlayerFactor(100, 30) is then 0.7.
        return damage * Math.Min(1f, Math.Max(0f, cfg.SharedBondFraction));
    }

    /// <summary>Factor the player's own damage intake is scaled by: the
    /// player keeps exactly 1 - fraction of the hit.</summary>
    public static float PlayerFactor(float damage, float redirected)
        => damage <= 0f ? 1f : Math.Max(0f, (damage - redirected) / damage);
}
