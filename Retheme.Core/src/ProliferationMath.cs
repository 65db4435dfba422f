using System;
using System.Collections.Generic;
using System.Linq;

namespace Retheme.Core;

/// <summary>
/// The proliferation rules in one place: how much damage a copy carries, whether it spreads
/// further, and which targets it picks.
/// </summary>
public static class ProliferationMath
{
    /// <summary>
    /// Bolt damage times the damage factor, times the falloff once per generation past the first.
    /// </summary>
    public static float Damage(MageConfig cfg, float boltDamage, int generation = 1)
    {
        // Negative damage and a negative falloff both count as 0. Generation 1 or below applies no
        // falloff. Example: 100 × 0.5 × 0.6² = 18 at generation 3.
        return Math.Max(0f, boltDamage)
               * cfg.ProliferationDamageFactor
               * (float)Math.Pow(Math.Max(0f, cfg.ProliferationFalloff), Math.Max(0, generation - 1));
    }

    /// <summary>A copy proliferates only while picking is active, the target was affected, and
    /// its generation is below the maximum.</summary>
    public static bool ShouldSpread(MageConfig cfg, bool pickActive, bool affected, int hitGeneration)
    {
        // A hit at exactly the maximum generation does not spread. A maximum of 1 stops every
        // first-generation copy.
        return pickActive && affected && hitGeneration < cfg.ProliferationMaxGenerations;
    }

    /// <summary>
    /// The copy's picks, nearest first: within the radius of its current position, up to the
    /// target limit. Indices into the candidate list — the caller holds the positions.
    /// </summary>
    public static IReadOnlyList<int> Pick(MageConfig cfg, float originX, float originZ,
        IReadOnlyList<(float X, float Z)> candidates)
    {
        // The distance is taken in the X/Z plane only, so height is ignored, and the radius is
        // inclusive. Equal distances keep candidate order. A negative target limit picks none.
        return candidates
            .Select((p, i) => (Index: i,
                Dist: (float)Math.Sqrt((p.X - originX) * (p.X - originX)
                                       + (p.Z - originZ) * (p.Z - originZ))))
            .Where(t => t.Dist <= cfg.ProliferationRadius)
            .OrderBy(t => t.Dist)
            .Take(Math.Max(0, cfg.ProliferationMaxTargets))
            .Select(t => t.Index)
            .ToList();
    }
}
