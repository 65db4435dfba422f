using System;

namespace Retheme.Core;

/// <summary>
/// The tunable curve and presentation data the pure calculator needs. Defaults are the current
/// values; the step ceilings, names and prices are held here so callers can replace them.
/// </summary>
public class ProgressionConfig
{
    /// <summary>Mastery points per class rank.</summary>
    public const int MasteryPointsPerRank = 6;

    /// <summary>Base mastery points.</summary>
    public const int BaseMasteryPoints = 21;

    /// <summary>Hard global cap on mastery points.</summary>
    public const int MasteryPointCap = 28;

    /// <summary>Fourth upgrade unlocks at this class rank.</summary>
    public const int FourthUpgradeClassRank = 4;

    /// <summary>Mastery ranks per upgrade.</summary>
    public const int RanksPerUpgrade = 7;

    /// <summary>
    /// Number of legacy mastery points counted into the legacy allowance.
    /// </summary>
    public const int LegacyPointCap = 18;

    /// <summary>When set, mastery points are priced geometrically from this base.</summary>
    public int? PinnedMasteryBase { get; set; }

    /// <summary>The pinned base, or the cost of level 9 when none is pinned.</summary>
    public int MasteryBase => PinnedMasteryBase ?? CostForLevel(9);

    /// <summary>
    /// This prices against the mage definition whatever class is playing.
    /// </summary>
    public int MasteryPointCost(int n)
    {
        return MasteryPointCost(MageCatalog.Definition, n);
    }

    /// <summary>Price of mastery point n for a class, from its mastery shape and the level curve.</summary>
    public int MasteryPointCost(ClassDefinition def, int n)
    {
        // A pinned base overrides the class's mastery shape entirely.
        if (PinnedMasteryBase.HasValue)
            return PinnedPointCost(n);

        var shape = def.MasteryShape;
        var point = Math.Max(0, n);
        // There are three mastery points to a rank.
        var rank = point / 3;
        var multiplier = 1f;
        int level;
        if (shape.LevelsPerRank.HasValue)
        {
            var levelsPerRank = shape.LevelsPerRank.Value;
            if (def.HasFourthUpgrade)
            {
                var fourthRank = shape.FourthUpgradeClassRank;
                // Example, with rank 4 and 4 upgrades: fourthStart is 9 and fourthEnd is 16.
                // Points 9 to 15 price at rank 3, point 16 at rank 4, and point 20 at rank 5,
                // before the clamp below.
                var fourthStart = (fourthRank - 1) * 3;
                var fourthEnd = fourthRank * def.Upgrades.Count;
                if (point >= fourthStart)
                    rank = point < fourthEnd ? fourthRank - 1 : fourthRank + (point - fourthEnd) / def.Upgrades.Count;
            }

            // The clamp makes the top rank's price hold for every point past it. With 10 levels
            // per rank, rank 2 prices at level 30.
            rank = Math.Min(rank, shape.RanksPerUpgrade - 1);
            level = (rank + 1) * levelsPerRank;
            multiplier = PriceMultiplier(shape, rank);
        }
        else
        {
            level = ClassRankPriceLevel(point, shape.RanksPerUpgrade);
            // A negative n, or a rank past the upgrade ranks, keeps the multiplier at 1.
            if (n >= 0 && rank < shape.RanksPerUpgrade)
                multiplier = PriceMultiplier(shape, rank);
        }

        // Math.Round defaults to rounding half to even, so a cost landing on .5 goes to the even
        // integer.
        return (int)Math.Round(CostForLevel(level) * multiplier);
    }

    private static float PriceMultiplier(MasteryShape shape, int upgradeRankIndex)
    {
        // The index is clamped to the last entry, so a one-entry list prices every rank alike.
        return shape.PriceMultipliers[Math.Min(upgradeRankIndex, shape.PriceMultipliers.Count - 1)];
    }

    public int MasteryPointBaseCost(int n)
    {
        if (PinnedMasteryBase.HasValue)
            return PinnedPointCost(n);
        // This always assumes 7 ranks per upgrade, whatever the class.
        return CostForLevel(ClassRankPriceLevel(Math.Max(0, n), RanksPerUpgrade));
    }

    private int PinnedPointCost(int n)
    {
        // Subtracting 1e-9 keeps a product sitting a float error above a whole number from
        // rounding up. With base 500, point 1 costs 600.
        return (int)Math.Ceiling(MasteryBase * Math.Pow(MasteryGrowth, n) - 1e-9);
    }

    private int ClassRankPriceLevel(int point, int ranksPerUpgrade)
    {
        if (point >= ClassDefinition.UpgradeCount * ranksPerUpgrade)
            return FourthUpgradePriceLevel;
        // There are six points to a step. Point 13 takes index 2, so level 20. Points from 18 take
        // the last entry, 30. With 7 ranks, points from 21 use FourthUpgradePriceLevel instead.
        return MasteryPriceLevels[Math.Min(point / 6, MasteryPriceLevels.Length - 1)];
    }

    /// <summary>
    /// This is computed once, from the fixed figures 500 and 1.2 rather than this instance's
    /// settings. It is the total price of the first 18 legacy points.
    /// </summary>
    public static readonly long LegacyMasteryAllowance = LegacyAllowance();

    private static long LegacyAllowance()
    {
        long sum = 0;
        for (int k = 0; k < LegacyPointCap; k++)
        {
            sum += (long)Math.Ceiling(500d * Math.Pow(1.2, k) - 1e-9);
        }

        return sum;
    }

    // --- XP curve: marginal cost of the NEXT level at level L (base) ---
    /// <summary>
    /// Marginal XP cost of reaching level L from L-1, in the game's own units. The code default
    /// is 100 + 50(L-1); callers may replace it.
    /// </summary>
    public Func<int, int> CostForLevel { get; set; } = l => 100 + 50 * (l - 1);

    // --- class-rank gates ---
    public int[] RankCeilings { get; } = { 10, 20, 30, 40, 50, 50 };

    // --- mastery cost ---
    /// <summary>With a pinned base, cost of mastery point n+1 is ceil(base * growth^n).</summary>
    public double MasteryGrowth { get; set; } = 1.2;
    /// <summary>
    /// Levels whose cost prices a mastery point, six points to a step; the last entry holds
    /// for every point beyond.
    /// </summary>
    public int[] MasteryPriceLevels { get; } = { 10, 20, 20, 30 };

    // --- reset prices, in Coins ---
    public int[] ResetPrices { get; } = { 0, 100, 250, 500, 1000 };

    // --- presentation ---
    public string[] RankNames { get; } = { "Initiate", "Adept", "Arcanist", "Magister", "Runemaster", "Archmage" };
    public string[] PromotionTrophies { get; } =
        { "TrophyEikthyr", "TrophyTheElder", "TrophyBonemass", "TrophyDragonQueen", "TrophyGoblinKing" };
    public string CoinItem { get; } = "Coins";

    // --- death penalty ---
    /// <summary>Fraction of progress lost on death.</summary>
    public float DeathPenaltyFraction { get; set; } = 0.5f;
    /// <summary>levels below the class's cap that a death can still cost; 0 = at cap stays at cap.</summary>
    public int CapDeathDropLevels { get; set; } = 1;

    // --- rested XP: accrues offline and boosts earnings while it lasts ---
    /// <summary>master switch for rested accrual and its bonus.</summary>
    public bool RestedEnabled { get; set; } = true;
    /// <summary>banked rested, in LEVELS, gained per hour spent offline.</summary>
    public float RestedAccrualPerHour { get; set; } = 0.15f;
    /// <summary>cap on banked rested, in LEVELS. Past this, offline time buys nothing.</summary>
    public float RestedCapLevels { get; set; } = 1.5f;
    /// <summary>the earn multiplier applied while rested bank remains.</summary>
    public float RestedMultiplier { get; set; } = 2f;
    /// <summary>display name of the rested buff.</summary>
    public string RestedBuffName { get; set; } = "Well Rested";

    // --- the fourth upgrade's pace ---
    /// <summary>The level whose cost prices mastery points past the first three upgrades.</summary>
    public int FourthUpgradePriceLevel { get; set; } = 40;
}
