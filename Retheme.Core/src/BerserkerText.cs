/*
 * Turns a BerserkerConfig into player-facing text. Describe maps an option id to a sentence,
 * formatting config values with Pc for fractions shown as percentages and N for plain numbers.
 * MasteryEffect scales per-rank values by MasteryRamp.Units. MasteryTooltip combines MasteryName,
 * the current and next effect, and a lock reason, using ProgressionConfig.RanksPerUpgrade and
 * ClassDefinition.RequiredClassRank. AllOptions walks BerserkerCatalog.Tiers. An unknown option or
 * mastery id yields an empty description and an underscore-stripped name.
 */
using System.Collections.Generic;
using System.Globalization;
using System.Text;

// Player-facing descriptions of the Berserker options: the talent-tier names and every choice offered
// there, and the mastery upgrades. They are generated from the live BerserkerConfig, so the numbers on
// screen are always the numbers the class actually uses.
namespace Retheme.Core
{
    public static class BerserkerText
    {
        /// <summary>
        /// Multiplies by 100 and keeps at most two decimals, dropping trailing zeros, so 0.035
        /// gives "3.5" and 0.1 gives "10". The invariant culture keeps a dot as the decimal
        /// separator whatever the player's locale.
        /// </summary>
        private static string Pc(double v) => (v * 100.0).ToString("0.##", CultureInfo.InvariantCulture);
        /// <summary>
        /// Uses the same format as Pc but does not scale, so 1.5 gives "1.5", 2.0 gives "2" and
        /// 2.346 gives "2.35".
        /// </summary>
        private static string N(double v) => v.ToString("0.##", CultureInfo.InvariantCulture);

        /// <summary>
        /// Only the eight listed levels have names. Any other level falls back to a generic label,
        /// so 60 gives "Level 60 choice".
        /// </summary>
        public static string TierName(int level) => level switch
        {
            1 => "Rage", 5 => "Weapon Focus", 10 => "Fighting Style", 15 => "War Temper",
            20 => "Warcry", 30 => "Battle Rites", 40 => "Fury", 50 => "Ultimate", _ => $"Level {level} choice",
        };

        /// <summary>
        /// Every number is read from the config passed in, so the text follows whatever values the
        /// caller supplies. Callers can test for the empty string returned by the default branch to
        /// detect an option with no description.
        /// </summary>
        public static string Describe(string option, BerserkerConfig c)
        {
            switch (option)
            {
                case "relentless":
                    // Fury lasts longer before it drains.
                    return "Fury lasts " + N(c.RelentlessDrainDelay) + "s longer before it drains, and each Fury point"
                        + " saves " + Pc(c.RelentlessStaminaSavingPerPoint) + "% attack stamina instead of "
                        + Pc(c.StaminaSavingPerPoint) + "%.";
                case "crushing":
                    return "Each Fury point adds " + Pc(c.CrushingDamagePerPoint) + "% damage instead of "
                        + Pc(c.DamagePerPoint) + "%, but Fury starts draining " + N(-c.CrushingDrainDelay) + "s sooner.";
                case "hardened":
                    // The second percentage is the per-point value times FuryCapHigh, the highest
                    // base cap from BaseFuryCap. For example, 0.005 per point at a cap of 100
                    // shows "50%". This figure ignores the Unchained and Overcharge cap bonuses,
                    // and DamageReduction still limits the total to ClassDamageReductionCap.
                    return $"Each Fury point also cuts the physical damage you take by "
                        + $"{Pc(c.HardenedReductionPerPoint)}%, {Pc(c.HardenedReductionPerPoint * c.FuryCapHigh)}% "
                        + $"at {c.FuryCapHigh} Fury. Class damage reduction is capped at "
                        + $"{Pc(c.ClassDamageReductionCap)}%.";
                case "ravager":
                    // The multipliers are interpolated as raw values rather than through N, giving
                    // text like "x3". The one-handed and unarmed case matches the Ravager branch
                    // of GainMultiplier and MinGainInterval.
                    return $"One-handed weapons, knives and bare hands: each melee hit gives"
                        + $" x{c.RavagerGainMultiplier} Fury instead of x{c.MeleeGainMultiplier}, and can gain"
                        + $" every {N(c.RavagerMinGainInterval)}s.";
                case "giantbreaker":
                    return $"Two-handed weapons and dual axes: each melee hit gives x{c.GiantbreakerGainMultiplier} Fury"
                        + $" instead of x{c.MeleeGainMultiplier}, and your stagger is 25% stronger.";
                case "bloodfury":
                    // BloodfuryKillFury is printed as an integer, while the heal goes through Pc
                    // because KillHeal treats it as a fraction of max health.
                    return $"A kill gives {c.BloodfuryKillFury} Fury and heals {Pc(c.BloodfuryKillHeal)}% of your max"
                        + $" health.";
                case "whirlwind":
                    return $"A strike all around you: x{N(c.WhirlwindDamage)} weapon damage within {N(c.WhirlwindRadius)}"
                        + $" m, up to {c.WhirlwindMaxTargets} targets, with extra stagger. Costs {c.WhirlwindFurySpend}"
                        + $" Fury, and hitting several enemies gives some Fury back. {N(c.WhirlwindCooldown)}s cooldown."
                        + " Free during Frenzy.";
                case "crushing_blow":
                    return $"Costs {c.CrushingBlowFurySpend} Fury and arms your next secondary attack until it lands or"
                        + $" you holster your weapon: x{N(c.CrushingBlowDamage)} weapon damage and extra stagger."
                        + $" A landed Crushing Blow primes Titan Slam. {N(c.CrushingBlowCooldown)}s cooldown."
                        + " Free during Frenzy.";
                case "wrath":
                    return $"Your abilities (Whirlwind, Crushing Blow and Titan Slam) do {Pc(c.WrathAbilityDamage)}%"
                        + $" more damage.";
                case "endurance":
                    return $"Abilities cost {Pc(c.EnduranceFuryReduction)}% less Fury, and Frenzy's cooldown is"
                        + $" {N(c.EnduranceFrenzyCooldownReduction)}s shorter.";
                case "bloodied":
                    return $"While you are below {Pc(c.BloodiedHealthThreshold)}% health, abilities do"
                        + $" {Pc(c.BloodiedAbilityDamage)}% more damage and a kill heals {Pc(c.BloodiedKillHeal)}% of your max"
                        + $" health.";
                case "titan_slam":
                    return $"A slam around you: x{N(c.TitanSlamDamage)} weapon damage within {N(c.TitanSlamRadius)} m,"
                        + $" up to {c.TitanSlamMaxTargets} targets, with heavy stagger and knockback. Costs"
                        + $" {c.TitanSlamFurySpend} Fury. Within {N(c.CrushComboSeconds)}s of a landed Crushing Blow it"
                        + $" does {Pc(c.CrushComboDamage)}% more damage. {N(c.TitanSlamCooldown)}s cooldown. Free"
                        + $" during Frenzy.";
                case "unchained":
                    // UnchainedCapBonus is printed as the raw number that FuryCap adds to the base
                    // cap.
                    return $"For {N(c.UnchainedSeconds)}s your Fury cap is {c.UnchainedCapBonus} higher, Fury does not"
                        + $" drain, and each point is worth double. {N(c.UnchainedCooldown)}s cooldown.";
                case "rampage":
                    return $"Each kill during Frenzy adds {N(c.RampageSecondsPerKill)}s to it, up to"
                        + $" {N(c.RampageMaxExtraSeconds)}s extra per Frenzy. Best in a pack.";
                case "unbroken":
                    return $"During Frenzy and Unchained you cannot be staggered and you take"
                        + $" {Pc(c.UnbrokenDamageReduction)}% less physical damage. That counts toward the total damage"
                        + $" reduction cap ({Pc(c.ClassDamageReductionCap)}% max).";
                case "sundering":
                    return $"Hits from Whirlwind, Crushing Blow and Titan Slam mark enemies with Rend, up to"
                        + $" {c.SunderingMaxStacks} stacks. Each stack makes every hit you land on them"
                        + $" {Pc(c.SunderingDamagePerStack)}% stronger, for {N(c.SunderingSeconds)}s after the last"
                        + $" stack. Best against a boss.";
                case "bloodtithe":
                    return $"Fury you spend on abilities heals you for {Pc(c.BloodtitheHealPerPoint)}% of your max"
                        + $" health per point.";
                case "momentum":
                    return $"Every ability you use takes {N(c.MomentumCooldownCut)}s off the cooldowns of your other"
                        + $" abilities.";
                case "overcharge":
                    // As with "crushing", the drain delay is negated for display because
                    // DrainDelayBonus adds OverchargeDrainDelay. OverchargeCapBonus is the amount
                    // FuryCap(BerserkerBuild, bool) adds for this tier 40 choice.
                    return $"Your Fury cap is {c.OverchargeCapBonus} higher, but Fury starts draining"
                        + $" {N(-c.OverchargeDrainDelay)}s sooner.";
                case "bloodbath":
                    return $"A strike around you: x{N(c.BloodbathStrikeDamage)} weapon damage within"
                        + $" {N(c.BloodbathStrikeRadius)} m, up to {c.BloodbathStrikeMaxTargets} targets. It heals you"
                        + $" for {Pc(c.BloodbathHealFraction)}% of your max health and sends you into a rage for"
                        + $" {N(c.BloodbathEnrageSeconds)}s: you grow larger and do {Pc(c.BloodbathEnrageDamage)}% more"
                        + $" damage. {c.BloodbathCooldownSeconds}s cooldown.";
                case "last_stand":
                    // LastStandMaxDamageBonus is the value LastStandDamageBonus reaches at zero
                    // health. At half health the bonus is half of it.
                    return $"The lower your health, the harder you hit: up to {Pc(c.LastStandMaxDamageBonus)}% more"
                        + $" damage as it falls. Activate to take no damage of any kind for"
                        + $" {N(c.LastStandImmunitySeconds)}s. {c.LastStandCooldownSeconds}s cooldown.";
                default:
                    return "";
            }
        }

        public static string MasteryEffect(string id, int rank, BerserkerConfig c)
        {
            // The ramp units are computed once from the rank and shared by every case except
            // brutality.
            var u = MasteryRamp.Units(rank);
            switch (id)
            {
                case "second_wind":
                    // This mirrors BerserkerMath.StaminaRegenBonus, which multiplies the same ramp
                    // units by SecondWindRegenPerRank.
                    return "+" + Pc(u * c.SecondWindRegenPerRank) + "% stamina regeneration";
                case "bloodlust":
                    // This mirrors the Bloodlust term of DrainDelayBonus and leaves out the
                    // Overcharge and emphasis terms.
                    return "Fury starts draining " + N(u * c.BloodlustDrainDelayPerRank) + "s later";
                case "thick_hide":
                    // This is the same Thick Hide term that DamageReduction adds before applying
                    // ClassDamageReductionCap.
                    return Pc(u * c.ThickHideReductionPerRank) + "% less physical damage taken"
                        + " (counts toward the class cap)";
                case "brutality":
                    // This uses the raw rank instead of the ramp units, matching FlatDamage, which
                    // multiplies BrutalityRanks linearly by BrutalityFlatPerRank.
                    return "+" + N(rank * c.BrutalityFlatPerRank) + " flat damage on every hit, added before the"
                        + " Fury bonus";
                default:
                    return "";
            }
        }

        /// <summary>
        /// Unknown ids are only de-underscored, not capitalised, so "deep_reserve" gives "deep
        /// reserve".
        /// </summary>
        public static string MasteryName(string id) => id switch
        {
            "second_wind" => "Second Wind",
            "bloodlust" => "Bloodlust",
            "thick_hide" => "Thick Hide",
            "brutality" => "Brutality",
            _ => id.Replace('_', ' '),
        };

        // One mastery line, worked out: current rank and effect, the next rank's effect, and why it cannot
        // be bought yet (class rank) or cannot be afforded (no free point).
        public static string MasteryTooltip(string id, int rank, int classRank, int pointsAvailable,
            BerserkerConfig c)
        {
            var sb = new StringBuilder();
            // The header is the name, two spaces, then the rank over
            // ProgressionConfig.RanksPerUpgrade, for example "Thick Hide  2/5" when that constant
            // is 5.
            sb.Append(MasteryName(id)).Append("  ").Append(rank).Append('/').Append(ProgressionConfig.RanksPerUpgrade).Append('\n');
            // Rank 0 prints "none" instead of an effect string computed from zero ranks.
            sb.Append("Now: ").Append(rank == 0 ? "none" : MasteryEffect(id, rank, c)).Append('\n');
            // A maxed mastery stops here, so it gets no Next, Cost or Locked lines.
            if (rank >= ProgressionConfig.RanksPerUpgrade) { sb.Append("Maxed."); return sb.ToString(); }
            var next = rank + 1;
            sb.Append("Next: ").Append(MasteryEffect(id, next, c)).Append('\n');
            sb.Append("Cost: 1 mastery point");
            // The required rank depends on the upgrade's position in the Berserker definition and
            // on the rank about to be bought. An id missing from that list passes whatever
            // UpgradeIndex returns for it.
            var need = ClassDefinition.RequiredClassRank(BerserkerCatalog.Definition.UpgradeIndex(id), next);
            // The class-rank check comes first, so at most one lock reason is shown. Lacking both
            // rank and points reports only the class rank.
            if (need > classRank) { sb.Append("\nLocked: needs class rank ").Append(need); }
            else if (pointsAvailable < 1) { sb.Append("\nLocked: no mastery point available"); }
            return sb.ToString();
        }

        // Every selectable option in the class.
        public static IEnumerable<string> AllOptions()
        {
            // Options are yielded lazily in tier order, then option order. An option listed in two
            // tiers would appear twice.
            foreach (var tier in BerserkerCatalog.Tiers)
            {
                foreach (var o in tier.Options) { yield return o; }
            }
        }
    }
}
