using System;
using System.Collections.Generic;
using System.Linq;

// Facts every class definition needs: its talent tiers and its mastery upgrades. `RequiredRank` is the
// class rank that unlocks a tier. An `OptionAvailable` rule still applies on top of the tier: a tier can
// be open while some of its options are barred.
namespace Retheme.Core
{
    public sealed class TalentTier
    {
        public int Level { get; }
        public IReadOnlyList<string> Options { get; }
        // Class rank a player needs before this tier can be picked.
        public int RequiredRank { get; }
        public TalentTier(int level, int requiredRank, params string[] options)
        {
            Level = level; RequiredRank = requiredRank; Options = options;
        }
    }

    public static class MageCatalog
    {
        public const string Id = "mage";
        public const string CataclysmId = "cataclysm";
        public const string AvatarId = "avatar";

        // Mage has no upgrade that bars other ranks, so every rank needs only its class rank.
        public static int RequiredClassRank(int upgradeRank) => ClassDefinition.RequiredClassRank(0, upgradeRank);

        /// <summary>
        /// Tiers 1, 5 and 50, and any unlisted level, allow every option. The gated tiers depend on
        /// the tier 1 path. With no tier 1 choice, path is null and every gated option is barred.
        /// </summary>
        public static bool OptionAvailable(IReadOnlyDictionary<int, string> choices, int tierLevel, string option) => tierLevel switch
        {
            10 or 15 or 20 or 30 or 40 => ((Func<bool>)(() =>
            {
                choices.TryGetValue(1, out var path);
                if (tierLevel == 40)
                {
                    // A tier 40 option must also be in BuiltTier40, whichever path is chosen.
                    if (!BuiltTier40.Contains(option)) { return false; }
                    return path == "caster"
                        ? option == "elemental_zones" || option == "proliferation"
                        : path == "conjurer" && (option == "greater_companion" || option == "shared_bond");
                }
                if (tierLevel == 30)
                {
                    return path == "caster" ? option == "swift_bolt" || option == "splash" : path == "conjurer" && (option == "siphon" || option == "rally");
                }
                if (tierLevel == 10)
                {
                    return path == "caster" ? option == "elemental_burst" || option == "elemental_ward" : path == "conjurer" && (option == "entangle" || option == "pack_ward");
                }
                if (tierLevel == 20)
                {
                    // prismatic_lance is open to both paths.
                    return path == "caster" ? option == "prismatic_lance" || option == "prismatic_convergence" : path == "conjurer" && (option == "prismatic_lance" || option == "spirit_volley");
                }
                // Only tier 15 reaches this line.
                return path == "caster" ? option == "potency" || option == "flow" : path == "conjurer" && (option == "pack_echo" || option == "bulwark");
            }))(),
            _ => true,
        };

        public static bool OptionRetained(IReadOnlyDictionary<int, string> choices, int tierLevel, string option)
            => OptionAvailable(choices, tierLevel, option) || tierLevel is 10 or 20;

        /// <summary>
        /// Returns null for a level with no tier.
        /// </summary>
        public static TalentTier TierAt(int level) => Tiers.FirstOrDefault(t => t.Level == level);

        // Mage's talents run only to 50; there is no 60 or 70 tier.
        public static readonly IReadOnlyList<TalentTier> Tiers = new[]
        {
            new TalentTier(1,  0, "caster", "conjurer"),
            new TalentTier(5,  0, "fire", "frost", "lightning"),
            new TalentTier(10, 0, "elemental_burst", "elemental_ward", "entangle", "pack_ward"),
            new TalentTier(15, 0, "potency", "flow", "pack_echo", "bulwark"),
            new TalentTier(20, 0, "prismatic_lance", "prismatic_convergence", "spirit_volley"),
            new TalentTier(30, 0, "swift_bolt", "splash", "siphon", "rally"),
            new TalentTier(40, 0, "elemental_zones", "proliferation", "greater_companion", "shared_bond"),
            new TalentTier(50, 0, "cataclysm", "avatar"),
        };

        public static readonly IReadOnlyList<string> Upgrades = new[] { "eitr_flow", "elemental_stride", "deep_reserve", "attunement" };

        // Tier 40 options that have an effect; OptionAvailable bars any other tier 40 option.
        public static readonly HashSet<string> BuiltTier40 = new() { "greater_companion", "shared_bond", "elemental_zones", "proliferation" };

        public static readonly ClassDefinition Definition = new(Id, "Mage", Tiers, Upgrades, null, OptionAvailable, OptionRetained, null);
    }

    // Derived resources from (level, rank)
    public static class Derived
    {
        /// <summary>
        /// For example, level 10 with Units returning 3 gives 40 + 18 + 6 = 64. Level 0 gives 38.
        /// </summary>
        public static float MaxEitr(int level, int deepReserveRanks = 0) => 40f + 2f * (level - 1) + 2f * MasteryRamp.Units(deepReserveRanks);
        /// <summary>
        /// The result is a fraction, so 2 units give 0.2, which is 20%.
        /// </summary>
        public static float EitrRegenBonus(int eitrFlowRanks) => 0.10f * MasteryRamp.Units(eitrFlowRanks);
        public static float PetSpeedBonus(int strideRanks) => 0.05f * MasteryRamp.Units(strideRanks);
    }
}
