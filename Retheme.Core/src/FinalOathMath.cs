namespace Retheme.Core;

/// <summary>
/// Pure arithmetic for Final Oath, kept free of the game so the damage, boss and aiming rules
/// can be tested on their own.
/// </summary>
public static class FinalOathMath
{
    /// <summary>
    /// The launch heading of one ghost: the ghosts are spread evenly around the full circle,
    /// the first at heading 0 and each next one a further equal step.
    /// </summary>
    public static float LaunchHeading(int index, int count)
    {
        if (count <= 0) throw new System.ArgumentOutOfRangeException(nameof(count));
        if (index < 0 || index >= count) throw new System.ArgumentOutOfRangeException(nameof(index));
        // Spread evenly from 0: four ghosts head 0, 90, 180 and 270, and no index reaches 360.
        return (float)(360.0 * index / count);
    }

    /// <summary>
    /// One ghost's damage: the per-hit amount, never negative, scaled by the boss factor when
    /// the target is a boss.
    /// </summary>
    public static float DamagePerGhost(NecromancerConfig config, float hitDamage, bool isBoss)
        => System.Math.Max(0f, hitDamage) * (isBoss ? config.FinalOathBossFactor : 1f);

    /// <summary>
    /// The whole oath for one cast: <paramref name="hits"/> ghosts each dealing this once.
    /// </summary>
    public static float TotalDamage(NecromancerConfig config, float hitDamage, bool isBoss, int hits)
        => DamagePerGhost(config, hitDamage, isBoss) * System.Math.Max(0, hits);

    /// <summary>
    /// The shortest signed turn from <paramref name="currentHeading"/> toward
    /// <paramref name="desiredHeading"/>, wrapped into (-180, 180], clamped to the turn rate
    /// this frame, returned wrapped back into [0, 360).
    /// </summary>
    public static float SteerHeading(float currentHeading, float desiredHeading,
                                     float maxDegreesPerSecond, float dt)
    {
        // The shortest signed turn: from 350 toward 10 this is +20, not -340.
        double delta = HeadingDelta(currentHeading, desiredHeading);
        // A negative turn rate or frame time counts as zero, so the heading then holds still.
        double velocity = (double)System.Math.Max(0f, maxDegreesPerSecond) * System.Math.Max(0f, dt);
        float next = (float)WrapHeading(currentHeading + System.Math.Clamp(delta, -velocity, velocity));
        // A value just below 360 can round to exactly 360 as a float; it is folded back to 0
        // so the result stays in [0, 360).
        return next == 360f ? 0f : next;
    }

    /// <summary>
    /// Among <paramref name="candidates"/> within <paramref name="seekRadius"/> of
    /// (<paramref name="originX"/>, <paramref name="originZ"/>) that pass
    /// <paramref name="eligible"/>, the closest one; equal distance keeps the lowest index.
    /// With <paramref name="forwardOnly"/>, a candidate at the origin or 90 degrees or more off
    /// <paramref name="heading"/> is skipped. <paramref name="eligible"/> defaults to
    /// "everything".
    /// </summary>
    public static int? PickTarget(float originX, float originZ, float heading, float seekRadius,
        System.Collections.Generic.IReadOnlyList<(float X, float Z)> candidates,
        bool forwardOnly = true, System.Predicate<int>? eligible = null)
    {
        // A negative radius counts as zero; distances are compared squared, so no square root is
        // taken.
        double radiusSq = System.Math.Max(0f, seekRadius);
        radiusSq *= radiusSq;
        int? best = null;
        for (int i = 0; i < candidates.Count; i++)
        {
            double dx = candidates[i].X - originX;
            double dz = candidates[i].Z - originZ;
            double distanceSq = dx * dx + dz * dz;
            if (distanceSq > radiusSq) continue;
            // The predicate is only called for candidates already within range.
            if (eligible != null && !eligible(i)) continue;
            // Once a best exists, radiusSq holds its distance, so only a strictly closer candidate
            // replaces it; a tie keeps the lower index.
            if (best != null && distanceSq >= radiusSq) continue;
            if (forwardOnly)
            {
                // A candidate on the origin has no direction to compare with the heading.
                if (distanceSq == 0) continue;
                // The bearing in degrees: 0 along +X, 90 along +Z.
                double angleTo = System.Math.Atan2(dz, dx) * (180.0 / System.Math.PI);
                if (System.Math.Abs(HeadingDelta(heading, angleTo)) >= 90.0) continue;
            }
            best = i;
            radiusSq = distanceSq;
        }
        return best;
    }

    private static double HeadingDelta(double current, double desired)
        => WrapHeading(WrapHeading(desired) - WrapHeading(current) + 180.0) - 180.0;

    private static double WrapHeading(double heading)
    {
        // In C#, % keeps the dividend's sign, so -30 stays -30 and is lifted to 330.
        double wrapped = heading % 360.0;
        return wrapped < 0.0 ? wrapped + 360.0 : wrapped;
    }
}
