namespace Retheme.Core;

/// <summary>
/// A class's mastery budget shape: how many ranks each upgrade has, which class rank opens
/// the fourth upgrade, and the per-rank price curve.
/// </summary>
public sealed class MasteryShape
{
    /// <summary>How many ranks of each upgrade exist in this class's mastery tree.</summary>
    public int RanksPerUpgrade { get; }

    /// <summary>The class rank that opens the fourth upgrade.</summary>
    public int FourthUpgradeClassRank { get; }

    /// <summary>Levels per mastery rank, or null for a class without a separate
    /// points balance.</summary>
    public int? LevelsPerRank { get; }

    /// <summary>Price multiplier per rank, index 0 = rank 1.</summary>
    public System.Collections.Generic.IReadOnlyList<float> PriceMultipliers { get; }

    /// <summary>Whether saves written with the legacy prices still load.</summary>
    internal bool AcceptsLegacyPrices { get; }

    /// <summary>
    /// Internal, so shapes are only built inside this assembly, as Standard is.
    /// </summary>
    internal MasteryShape(
        int ranksPerUpgrade,
        int fourthUpgradeClassRank,
        int? levelsPerRank,
        System.Collections.Generic.IReadOnlyList<float> priceMultipliers,
        bool acceptsLegacyPrices)
    {
        RanksPerUpgrade = ranksPerUpgrade;
        FourthUpgradeClassRank = fourthUpgradeClassRank;
        // Null marks a class without a separate points balance, which is what Standard uses.
        LevelsPerRank = levelsPerRank;
        // Kept by reference: Standard shares the MasteryRamp.PriceMultipliers array itself, so
        // both read the same price curve.
        PriceMultipliers = priceMultipliers;
        AcceptsLegacyPrices = acceptsLegacyPrices;
    }

    /// <summary>The standard shape: seven ranks per upgrade, the fourth upgrade at class rank
    /// 4, the shared <see cref="MasteryRamp.PriceMultipliers"/>, legacy prices accepted.</summary>
    internal static readonly MasteryShape Standard = new MasteryShape(
        ranksPerUpgrade: ProgressionConfig.RanksPerUpgrade,
        fourthUpgradeClassRank: ProgressionConfig.FourthUpgradeClassRank,
        levelsPerRank: null,
        priceMultipliers: MasteryRamp.PriceMultipliers,
        acceptsLegacyPrices: true);
}
