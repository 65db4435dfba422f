namespace Retheme.Core;

/// <summary>The Attunement mastery: how much it strengthens the element's effect.</summary>
public static class AttunementMath
{
    /// <summary>1 plus AttunementPerRank times the mastery units of the ranks invested: rank 0 gives 1.</summary>
    public static float Factor(MageConfig cfg, int ranks) => 1f + cfg.AttunementPerRank * MasteryRamp.Units(ranks);
}
