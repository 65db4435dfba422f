using System.Text.RegularExpressions;

namespace Retheme.Core;

// A trainable class: talent tiers at the shared levels 1/5/10/15/20/30/40/50 (the first
// five required, later ones optional and in order), each holding mutually exclusive
// options; 3 or 4 upgrade tracks; the ultimate at level 50. Identifier-only and
// registry-driven. Option availability is injected as a predicate over a snapshot of
// the holder's current choices, keyed by tier level.
/// <summary>
/// Immutable class metadata. HasFourthUpgrade is computed from Upgrades.Count,
/// MasteryRanksPerUpgrade from the mastery shape, and MasteryPointCap from both,
/// rather than stored.
/// </summary>
public sealed class ClassDefinition
{
    // Shared gate constants.
    public const int UltimateLevel = 50, RequiredTierCount = 5, CapstoneLevel = 20, UpgradeCount = 3, MaxUpgradeCount = 4, RankNameCount = 6;

    /// <summary>The class rank a pick requires: the first three upgrades need one rank per
    /// two upgrade ranks; the fourth upgrade needs rank 4.</summary>
    public static int RequiredClassRank(int upgradeIndex, int upgradeRank)
        => upgradeIndex < UpgradeCount ? (upgradeRank - 1)/2 : MaxUpgradeCount;

    /// <summary>
    /// The constructor allows only 3 or 4 upgrades, so more than 3 means exactly 4.
    /// </summary>
    public bool HasFourthUpgrade => Upgrades.Count > UpgradeCount;
    public MasteryShape MasteryShape { get; }
    public int MasteryRanksPerUpgrade => MasteryShape.RanksPerUpgrade;
    /// <summary>
    /// With LevelsPerRank set, the cap scales with this class's upgrade count. Otherwise it always
    /// assumes 4 upgrades. Example with 5 ranks per upgrade: 3 upgrades give 15 with LevelsPerRank,
    /// or 20 without.
    /// </summary>
    public int MasteryPointCap => (MasteryShape.LevelsPerRank.HasValue ? Upgrades.Count : MaxUpgradeCount) * MasteryRanksPerUpgrade;
    /// <summary>The upgrade's index in choice-array order, or -1 when the id is unknown.</summary>
    public int UpgradeIndex(string id)
    {
        // Matching is exact and case-sensitive. The index lines up with Upgrades and the Spent
        // order.
        for (var i = 0; i < Upgrades.Count; i++) if (Upgrades[i] == id) return i;
        return -1;
    }

    private static readonly Regex IdPattern = new("^[a-z][a-z0-9_]*$", RegexOptions.Compiled);

    public static readonly int[] TierLevels = [1, 5, 10, 15, 20, 30, 40, 50];
    /// <summary>
    /// Allocated zeroed, with one entry per shared tier level. The constructor requires each tier's
    /// RequiredRank to equal the entry for its level.
    /// </summary>
    public static readonly int[] TierRanks = new int[TierLevels.Length];

    public ClassDefinition(string id, string displayName, IReadOnlyList<TalentTier> tiers,
                           IReadOnlyList<string> upgrades, IReadOnlyList<string>? rankNames = null,
                           Func<IReadOnlyDictionary<int, string>, int, string, bool>? optionAvailable = null,
                           Func<IReadOnlyDictionary<int, string>, int, string, bool>? optionRetained = null,
                           MasteryShape? masteryShape = null)
    {
        OptionAvailable = optionAvailable;
        OptionRetained = optionRetained;
        MasteryShape = masteryShape ?? MasteryShape.Standard;
        if (id == null || !IdPattern.IsMatch(id)) throw new ArgumentException("Class id must match [a-z][a-z0-9_]*.", nameof(id));
        if (string.IsNullOrWhiteSpace(displayName)) throw new ArgumentException("Display name required.", nameof(displayName));
        // Between 5 and 8 tiers are allowed, one per shared level at most.
        if (tiers == null || tiers.Count < RequiredTierCount || tiers.Count > TierLevels.Length)
            throw new ArgumentException("A class needs the first five shared tiers and may define later tiers in order.", nameof(tiers));
        for (var i = 0; i < tiers.Count; i++)
        {
            var tier = tiers[i];
            var levelIndex = Array.IndexOf(TierLevels, tier.Level);
            // The first five tiers must sit exactly on levels 1, 5, 10, 15 and 20. Each later tier
            // must use a shared level strictly after the previous tier's. Gaps such as 20 then 40
            // pass, but repeats and reordering throw.
            if (levelIndex < 0
                || (i < RequiredTierCount
                    ? levelIndex != i
                    : levelIndex <= Array.IndexOf(TierLevels, tiers[i - 1].Level))
                || tier.RequiredRank != TierRanks[levelIndex])
                throw new ArgumentException($"Tier {i} must be level {TierLevels[Math.Min(i, TierLevels.Length - 1)]} or a later shared tier, in order, rank {TierRanks[Math.Max(levelIndex, 0)]}.", nameof(tiers));
            // Every tier needs at least one option, and its options must be valid, distinct ids.
            if (tier.Options.Count < 1 || tier.Options.Any(o => o == null || !IdPattern.IsMatch(o) ) || tier.Options.Distinct().Count() != tier.Options.Count)
                throw new ArgumentException($"Tier {tier.Level} options must be unique ids.", nameof(tiers));
        }
        // Exactly 3 or 4 upgrade ids, all valid and distinct.
        if (upgrades == null || upgrades.Count < UpgradeCount || upgrades.Count > MaxUpgradeCount || upgrades.Any(u => u == null || !IdPattern.IsMatch(u)) || upgrades.Distinct().Count() != upgrades.Count)
            throw new ArgumentException($"A class needs {UpgradeCount} unique upgrade ids, plus a fourth optionally.", nameof(upgrades));
        // Null keeps the default ladder; otherwise exactly six names are required.
        if (rankNames != null && rankNames.Count != RankNameCount) throw new ArgumentException($"{RankNameCount} rank names required.", nameof(rankNames));

        Id = id; DisplayName = displayName; Tiers = tiers; Upgrades = upgrades; RankNames = rankNames;
    }

    public string Id { get; }
    public string DisplayName { get; }
    public IReadOnlyList<TalentTier> Tiers { get; }
    public IReadOnlyList<string> Upgrades { get; }   // length UpgradeCount or MaxUpgradeCount, track order
    public IReadOnlyList<string>? RankNames { get; } // null -> use the core default ladder
    public Func<IReadOnlyDictionary<int, string>, int, string, bool>? OptionAvailable { get; }
    public Func<IReadOnlyDictionary<int, string>, int, string, bool>? OptionRetained { get; }

    /// <summary>
    /// Returns null when the class omits that optional tier, or the level is not a tier level.
    /// </summary>
    public TalentTier? TierAt(int level) => Tiers.FirstOrDefault(t => t.Level == level);
    /// <summary>
    /// The level-20 tier is one of the five required tiers, so this is never null for a constructed
    /// definition.
    /// </summary>
    public TalentTier? Capstone => TierAt(CapstoneLevel);

    public bool IsOptionAvailable(IReadOnlyDictionary<int, string> choices, int tierLevel, string option)
        => OptionAvailable == null || OptionAvailable(choices, tierLevel, option);

    /// <summary>Whether an already selected option remains valid in choices. Without an
    /// OptionRetained predicate this falls back to IsOptionAvailable.</summary>
    public bool IsOptionRetained(IReadOnlyDictionary<int, string> choices, int tierLevel, string option)
        => OptionRetained == null ? IsOptionAvailable(choices, tierLevel, option) : OptionRetained(choices, tierLevel, option);

    /// <summary>
    /// An undefined tier level yields an empty sequence rather than throwing.
    /// </summary>
    public IEnumerable<string> OfferedOptions(IReadOnlyDictionary<int, string> choices, int tierLevel)
        => (TierAt(tierLevel)?.Options ?? []).Where(o => IsOptionAvailable(choices, tierLevel, o));
}
