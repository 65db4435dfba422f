namespace Retheme.Core;

/// <summary>
/// Arithmetic for the Eitr Flow mastery's Free Cast, kept here so its rule can be tested.
/// </summary>
public static class FreeCastMath
{
    /// <summary>
    /// The probability a given cast rolls a free redo: the base FreeCastChance plus, for a
    /// Flow-Caster, EitrFlowFreeCastChancePerRank times the mastery units of the Eitr Flow ranks
    /// invested. Clamped into [0, 1].
    /// </summary>
    public static double Chance(MageConfig cfg, bool flowCaster, int eitrFlowRanks)
    {
        // Without the Flow-Caster flag only the base chance applies; two Eitr Flow ranks add 0.875
        // units' worth of the per-rank chance.
        double chance = cfg.FreeCastChance
            + (flowCaster
                ? cfg.EitrFlowFreeCastChancePerRank * MasteryRamp.Units(eitrFlowRanks)
                : 0.0);
        return System.Math.Max(0.0, System.Math.Min(1.0, chance));
    }
}
