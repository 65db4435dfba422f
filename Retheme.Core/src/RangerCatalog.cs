using System.Collections.Generic;

namespace Retheme.Core;

/// <summary>
/// The Ranger: long-range and bow emphasis with an optional wolf. Two courses at level 1: the
/// Marksman and the Packmate; the level-30 options depend on the level-20 pick.
/// </summary>
public static class RangerCatalog
{
    public const string Id = "ranger";
    public const string HuntsEndId = "hunts_end";
    public const string PackAttackId = "pack_attack";
    public const string LoneKillId = "lone_kill";

    public const int MasteryRanksPerUpgrade = 8;
    public const int LevelsPerMasteryRank = 10;

    /// <summary>
    /// The one dependent menu rule: the level-30 options filter on the level-20 pick. Every other
    /// tier is always available.
    /// </summary>
    public static bool OptionAvailable(IReadOnlyDictionary<int, string> choices, int tierLevel, string option)
    {
        // Only tier 30 is filtered; every option of every other tier passes.
        if (tierLevel != 30) return true;
        choices.TryGetValue(20, out var a20);
        // With no level-20 pick, a20 is null and no level-30 option is available.
        if (a20 == "killshot") return option == "reapers_mark" || option == "skewer";
        return a20 == "pack_hunt" && (option == "second_fang" || option == "rout");
    }

    /// <summary>
    /// The level-30 options pair off two per level-20 pick, as OptionAvailable sorts them.
    /// </summary>
    public static readonly IReadOnlyList<TalentTier> Tiers = new[]
    {
        new TalentTier(1, 0, new[] { "marksman", "packmate" }),
        new TalentTier(5, 0, new[] { "deadeye", "skirmisher", "packhunter" }),
        new TalentTier(10, 0, new[] { "rain_of_arrows", "pinning_shot" }),
        new TalentTier(15, 0, new[] { "keen_eye", "light_draw", "alphas_bond" }),
        new TalentTier(20, 0, new[] { "killshot", "pack_hunt" }),
        new TalentTier(30, 0, new[] { "reapers_mark", "skewer", "second_fang", "rout" }),
        new TalentTier(40, 0, new[] { "greater_dire_wolf", "bloodbond" }),
        new TalentTier(50, 0, new[] { "pack_attack", "lone_kill" }),
    };

    public static readonly IReadOnlyList<string> Upgrades = new[]
    {
        "eitr_flow", "steady_draw", "pack_stride", "wolfcraft",
    };

    public static readonly ClassDefinition Definition = new ClassDefinition(
        Id, "Ranger", Tiers, Upgrades,
        new[] { "Scout", "Tracker", "Huntmaster", "Pathfinder", "Wildwarden", "Greywarden" },
        OptionAvailable,
        null,
        new MasteryShape(MasteryRanksPerUpgrade, ProgressionConfig.FourthUpgradeClassRank, LevelsPerMasteryRank, new[] { 1f }, false));
}
