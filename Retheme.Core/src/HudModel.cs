namespace Retheme.Core;

public enum SlotState { Locked, Cooling, NoResource, Ready }

public enum ChipState { NotSummoned, Active, Fallen }

/// <summary>
/// The arithmetic behind the Mage HUD, kept free of Unity and rendering so it can be tested.
/// </summary>
public static class HudModel
{
    /// <summary>
    /// The XP bar is drawn as this many equal blocks.
    /// </summary>
    public const int XpSegmentCount = 20;

    /// <summary>Whether a base ability is usable now. Locked precedes Cooling: an ability not
    /// yet earned is shown as locked, not as cooling down.</summary>
    public static SlotState Slot(bool unlocked, double secondsLeft, float resource, float cost)
    {
        if (!unlocked) return SlotState.Locked;
        // Cooling is checked before resource, so a slot that is both cooling and short shows as
        // cooling.
        if (secondsLeft > 0) return SlotState.Cooling;
        // A resource within 0.0001 of the cost counts as enough: 9.99995 against a cost of 10
        // shows Ready.
        if (resource + 1e-4f < cost) return SlotState.NoResource;
        return SlotState.Ready;
    }

    /// <summary>Remaining fraction of a cooldown: 1 when freshly spent, 0 when rested.</summary>
    public static float CooldownFraction(double secondsLeft, double totalSeconds)
        => totalSeconds <= 0 ? 0 : (float)System.Math.Max(0, System.Math.Min(1, secondsLeft / totalSeconds));

    /// <summary>A bar fraction, 0 at the floor and 1 at the cap, clamped both ways.</summary>
    public static float Fraction(double value, double max)
    {
        // NaN is checked first because Math.Min and Math.Max pass NaN through instead of clamping
        // it.
        if (max <= 0 || double.IsNaN(value) || double.IsNaN(max)) return 0;
        return (float)System.Math.Max(0, System.Math.Min(1, value / max));
    }

    /// <summary>
    /// The rested part of the XP bar: the pool as a fraction of the level cost, never past the
    /// bar's unfilled remainder; 0 without a pool or a level cost.
    /// </summary>
    public static float RestedSegment(float filled, int pool, int levelCost)
        => levelCost > 0 && pool > 0
            ? System.Math.Min(1f - filled, pool / (float)levelCost)
            : 0f;

    /// <summary>
    /// A summon indicator's state: active if summoned now, fallen if summoned before and not
    /// now, otherwise not summoned.
    /// </summary>
    public static ChipState Chip(bool active, bool fallen)
    {
        // Active wins over fallen, so a chip summoned again after falling reads as active.
        if (active) return ChipState.Active;
        if (fallen) return ChipState.Fallen;
        return ChipState.NotSummoned;
    }

    /// <summary>
    /// Per-block fill state for the whole XP bar, <see cref="XpSegmentCount"/> entries, 0 = the
    /// leftmost block. <paramref name="filled"/> is the fraction of the bar reached;
    /// <paramref name="restedEnd"/> is the fraction where the rested part ends.
    /// </summary>
    /// <param name="fill">Caller-owned, at least <see cref="XpSegmentCount"/> long: receives each
    /// block's filled coverage, 1 for a block fully below <paramref name="filled"/>, 0 for a
    /// block entirely past it, fractional for the block the boundary falls inside. Reused across
    /// calls so nothing allocates per frame.</param>
    /// <param name="rested">Same length, same convention, for the rested part's coverage beyond
    /// the filled part -- 0 for every block it does not overlap.</param>
    public static void XpSegments(float filled, float restedEnd, float[] fill, float[] rested)
    {
        if (fill == null) throw new System.ArgumentNullException(nameof(fill));
        if (rested == null) throw new System.ArgumentNullException(nameof(rested));
        // Longer arrays are accepted; only the first 20 entries are written.
        if (fill.Length < XpSegmentCount || rested.Length < XpSegmentCount) throw new System.ArgumentException(
            "Arrays must hold " + XpSegmentCount + " segments.");

        double filledBlocks = Seg(filled);
        // The rested end never sits before the filled end, so a rested value below the fill adds
        // nothing.
        double restedBlocks = System.Math.Max(filledBlocks, Seg(restedEnd));
        for (int i = 0; i < XpSegmentCount; i++)
        {
            // With filled at 0.525 the bar holds 10.5 blocks: blocks 0-9 read 1, block 10 reads
            // 0.5, and the rest read 0.
            double f = Clamp01(filledBlocks - i);
            fill[i] = (float)f;
            // Rested coverage leaves out what is already filled, so a block's fill plus rested
            // never exceeds 1.
            rested[i] = (float)System.Math.Max(0, Clamp01(restedBlocks - i) - f);
        }
    }

    // Fractions of the bar are converted to blocks once, and rounded to six decimals, before any
    // per-block work, so float drift never leaves a full block reading just under 1.
    private static double Seg(float fraction)
        => float.IsNaN(fraction) ? 0 : System.Math.Round(Clamp01(fraction) * XpSegmentCount, 6);

    private static double Clamp01(double v) => System.Math.Max(0, System.Math.Min(1, v));

    /// <summary>A minion's health bar fill. Same arithmetic as every other fill bar; named
    /// separately so the HUD reads what each strip is.</summary>
    public static float MinionHpFill(double hp, double maxHp) => Fraction(hp, maxHp);

    /// <summary>Color band for a minion's health strip: above half is healthy, a quarter up to
    /// half is hurt, below a quarter is critical.</summary>
    public static MinionHpBand MinionBand(double hp, double maxHp)
    {
        // A zero, negative or NaN maximum reads as critical.
        double f = maxHp <= 0 || double.IsNaN(hp) || double.IsNaN(maxHp) ? 0 : hp / maxHp;
        // Exactly half is Hurt, and exactly a quarter is still Hurt.
        if (f > 0.50) return MinionHpBand.Healthy;
        return f >= 0.25 ? MinionHpBand.Hurt : MinionHpBand.Critical;
    }
}
