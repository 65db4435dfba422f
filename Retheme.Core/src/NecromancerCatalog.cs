/*
 * Holds the Necromancer's ladder data and the rule that gates its late tiers. The tier list offers
 * all four options at levels 30 and 40. The availability predicate handed to the class definition
 * opens only the pair that belongs to the level-20 choice, so each capstone leads down its own two
 * branches.
 */
namespace Retheme.Core;

/// <summary>
/// The Necromancer's talent ladder: eight tiers from level 1 to level 50; which tier-30 and
/// tier-40 options are open depends on the level-20 choice.
/// </summary>
public static class NecromancerCatalog
{
    public const string Id = "necromancer";
    public const string LichFormId = "lich_form";
    public const string FinalOathId = "final_oath";
    public const string DeathsMightId = "deaths_might";

    /// <summary>
    /// Reads the level-20 entry itself. When none is chosen, capstone stays null and every tier-30
    /// and tier-40 option is closed, while other tiers stay open.
    /// </summary>
    private static bool OptionAvailable(System.Collections.Generic.IReadOnlyDictionary<int, string> choices,
        int tier, string option)
    {
        // Only the level-20 choice decides which tier-30 and tier-40 options are open.
        choices.TryGetValue(20, out string? capstone);
        return UpgradeAvailable(capstone, tier, option);
    }

    /// <summary>
    /// NecromancerBuild also calls this with its rank-checked capstone. Example: capstone
    /// "revenant", tier 40, option "bonded_host" gives true; the same option under "pestilence"
    /// gives false; tier 5 gives true for any option.
    /// </summary>
    internal static bool UpgradeAvailable(string? capstone, int tier, string option)
        => tier switch
        {
            30 => capstone switch
            {
                "pestilence" => option is "deep_curse" or "spreading_wither",
                "revenant" => option is "revenant_berserker" or "revenant_warrior",
                _ => false,
            },
            40 => capstone switch
            {
                "pestilence" => option is "death_cloud" or "reaping_chain",
                "revenant" => option is "greater_revenant" or "bonded_host",
                _ => false,
            },
            _ => true,
        };

    public static readonly System.Collections.Generic.IReadOnlyList<TalentTier> Tiers = new[]
    {
        new TalentTier(1, 0, new[] { "hexer", "summoner" }),
        new TalentTier(5, 0, new[] { "bonecaller", "plagueweaver", "soulreaper" }),
        new TalentTier(10, 0, new[] { "harvest", "grave_surge", "bind_spectre" }),
        new TalentTier(15, 0, new[] { "virulence", "endless_host", "hunger" }),
        new TalentTier(20, 0, new[] { "revenant", "pestilence" }),
        new TalentTier(30, 0, new[] { "deep_curse", "spreading_wither", "revenant_berserker", "revenant_warrior" }),
        new TalentTier(40, 0, new[] { "death_cloud", "reaping_chain", "greater_revenant", "bonded_host" }),
        new TalentTier(50, 0, new[] { "lich_form", "final_oath" }),
    };

    /// <summary>
    /// Index 3, deaths_might, is the fourth upgrade, which NecromancerBuild counts only from the
    /// fourth-upgrade class rank.
    /// </summary>
    public static readonly System.Collections.Generic.IReadOnlyList<string> Upgrades =
        new[] { "eitr_flow", "grave_vigor", "hungering_siphon", "deaths_might" };

    public static readonly ClassDefinition Definition = new ClassDefinition(
        Id, "Necromancer", Tiers, Upgrades,
        new[] { "Acolyte", "Gravecaller", "Deathbinder", "Soulreaver", "Helwarden", "Hel's Chosen" },
        OptionAvailable);
}
