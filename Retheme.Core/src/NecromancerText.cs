/*
 * Builds the Necromancer's player-facing tooltip and card strings from NecromancerConfig values
 * and a build's state, keeping no state of its own. Percentages go through P and plain numbers
 * through N, both in invariant culture, so the decimal separator is a dot in every locale. The
 * Death's Might and mastery tooltips compute the current and next-rank totals with the same
 * formulas NecromancerMath uses, then append at most one lock or point notice. Describe and
 * TierName map ids and levels to fixed text, and the passive helpers read the shared Passives
 * tables under the "necromancer" key.
 */
using System;
using System.Globalization;

namespace Retheme.Core
{
    /// <summary>Pure tooltip and card text for the Necromancer, phrased from the config's current values.</summary>
    public static class NecromancerText
    {
        public const string DeathsMightName = "Death's Might";

        /// <summary>
        /// Scales a fraction to percent and keeps up to two decimals, dropping trailing zeros:
        /// 0.125 gives "12.5%", 0.1 gives "10%".
        /// </summary>
        private static string P(double v) => (v * 100.0).ToString("0.##", CultureInfo.InvariantCulture) + "%";

        /// <summary>
        /// Same formatting without scaling: 2.5 gives "2.5" and 3.0 gives "3".
        /// </summary>
        private static string N(double v) => v.ToString("0.##", CultureInfo.InvariantCulture);

        /// <summary>
        /// Describes every Death's Might effect, then the current rank and bonus, and below the
        /// maximum rank also the next rank's bonus and at most one reason it cannot be bought yet.
        /// </summary>
        public static string DeathsMightTooltip(int ranks, int classRank,
            int pointsAvailable, NecromancerConfig c)
        {
            int max = ProgressionConfig.RanksPerUpgrade;
            string text = "Each rank adds " + P(c.DeathsMightStep)
                + " to the listed effects for your selected capstone and ultimate.\n"
                + "Revenant: health, damage and shorter mini cooldowns.\n"
                + "Pestilence: damage and shorter cooldown.\n"
                + "Lich Form: duration, drain and Bone Shield fill speed.\n"
                + "Final Oath: ghost damage and count, rounded down.\n"
                + string.Format(
                    "Current rank {0}/{1}: {2}.", ranks, max,
                    P(NecromancerMath.DeathsMightBonus(c, ranks)));
            // At or above the maximum the tooltip ends here, so a maxed rank shows no next-rank
            // price or lock notice.
            if (ranks >= max) return text;
            // The next-rank figure is the whole bonus at ranks + 1, not the increment, because
            // DeathsMightBonus returns a total for a rank count.
            text += "\nNext rank: " + P(NecromancerMath.DeathsMightBonus(c, ranks + 1))
                + " for 1 mastery point.";
            // The class-rank lock is checked before the point count, so a locked player sees only
            // the lock line; only exactly zero points produces the point notice.
            if (classRank < ProgressionConfig.FourthUpgradeClassRank) text += "\nUnlocks at class rank 4.";
            else if (pointsAvailable == 0) text += "\nNo mastery point available.";
            return text;
        }

        /// <summary>
        /// Covers the three ramped masteries, showing the current total, the next rank's total and
        /// any lock or missing point.
        /// </summary>
        public static string MasteryTooltip(string id, int ranks, int classRank,
            int pointsAvailable, NecromancerConfig c)
        {
            const int max = ProgressionConfig.RanksPerUpgrade;
            double perRank;
            string title;
            string effect;
            // Each case picks the title, the effect phrase and the per-rank value that
            // NecromancerMath multiplies by MasteryRamp.Units for the same mastery.
            switch (id)
            {
                case "eitr_flow":
                    title = "Eitr Flow";
                    effect = "Eitr regeneration";
                    perRank = c.EitrFlowRegenPerRank;
                    break;
                case "grave_vigor":
                    title = "Grave Vigor";
                    effect = "health for your thralls";
                    perRank = c.GraveVigorHealthPerRank;
                    break;
                case "hungering_siphon":
                    title = "Hungering Siphon";
                    effect = "Siphon rate";
                    perRank = c.HungeringSiphonPerRank;
                    break;
                // An unknown id yields an empty string rather than null, unlike Describe and
                // TierName.
                default:
                    return "";
            }
            // Mirrors EitrRegenBonus, the Grave Vigor term of the minion health bucket and the
            // Hungering Siphon term of SiphonRate, so the tooltip shows the same totals those
            // formulas apply.
            Func<int, double> total = r =>
                perRank * MasteryRamp.Units(r);
            var text = string.Format(
                "{0}: +{1} {2} now ({3}/{4}).",
                title, P(total(ranks)), effect, ranks, max);
            if (ranks >= max) return text + "\nMaxed.";
            text += "\nNext rank: +" + P(total(ranks + 1)) + " for 1 mastery point.";
            // The required class rank is looked up for the rank being bought (ranks + 1) at this
            // mastery's upgrade index in the catalog definition.
            var requiredClass = ClassDefinition.RequiredClassRank(
                NecromancerCatalog.Definition.UpgradeIndex(id), ranks + 1);
            // A class-rank lock hides the point notice; with the lock met, any count below one
            // shows it.
            if (requiredClass > classRank) text += string.Format("\nLocked: needs class rank {0}.", requiredClass);
            else if (pointsAvailable < 1) text += "\nNo mastery point available.";
            return text;
        }

        /// <summary>Active Death's Might descriptions for the built capstone and the built ultimate.</summary>
        public static string DeathsMightActive(NecromancerBuild build, NecromancerConfig c)
        {
            // With no ranks there is nothing active, and the caller gets an empty string.
            if (build.DeathsMightRanks == 0) return "";
            string value = P(NecromancerMath.DeathsMightBonus(c, build.DeathsMightRanks));
            // Only the capstones "revenant" and "pestilence" produce text; any other capstone
            // leaves this part empty.
            string capstone =
                build.Capstone == "revenant"
                    ? "Revenant +" + value + " health and damage, -" + value + " mini cooldowns"
                : build.Capstone == "pestilence"
                    ? "Pestilence +" + value + " damage, -" + value + " cooldown"
                : "";
            // The Final Oath line prints the floored ghost count from NecromancerMath. For
            // example, a base count of 4 with a 0.3 bonus gives 4 × 1.3 = 5.2, shown as 5 ghosts.
            string ultimate =
                build.Ultimate == "lich_form"
                    ? "Lich Form +" + value +
                        " duration, drain and shield fill speed"
                : build.Ultimate == "final_oath"
                    ? string.Format(
                        "Final Oath +{0} ghost damage, {1} ghosts", value,
                        new NecromancerMath(c).FinalOathGhostCount(build))
                    : "";
            // Joins the two parts with a newline only when both are present; when both are empty
            // the result is an empty string.
            return capstone.Length == 0 ? ultimate
                : ultimate.Length == 0 ? capstone : capstone + "\n" + ultimate;
        }

        /// <summary>Option descriptions phrased from the current values.</summary>
        public static string Describe(string option, NecromancerConfig c)
        {
            // Each case phrases one option from live config values, so tuning the config changes
            // the text with no edits here; an unknown option returns null.
            switch (option)
            {
                case "deep_curse":
                    return "After " + N(c.DeepCurseRampSeconds) + " s on a target, your curse deals "
                        + P(c.DeepCurseDamageBonus) + " more damage per tick. "
                        + "Refreshing the curse keeps the bonus.";
                case "spreading_wither":
                    return string.Format(
                        "Wither curses up to {0} other enemies within {1} m of its target for {2} curse damage.",
                        c.SpreadingWitherMaxTargets,
                        N(c.SpreadingWitherRadius),
                        P(c.SpreadingWitherDotFactor));
                case "death_cloud":
                    return "Pestilence leaves a " + N(c.DeathCloudRadius) + " m cloud for "
                        + N(c.DeathCloudSeconds) + " s that curses enemies inside. With Spreading Wither, "
                        + "those curse ticks also spread.";
                case "reaping_chain":
                    return "Each cursed enemy killed by Pestilence refunds " + P(c.ReapingChainRefundFraction)
                        + " of its Eitr cost, restores " + P(c.ReapingChainHealFraction)
                        + " of your max health within Siphon limits, and reduces its cooldown by "
                        + N(c.ReapingChainCooldownPerKill) + " s, up to "
                        + N(c.ReapingChainMaxCooldownTrim) + " s per cast.";
                case "lich_form":
                    return string.Format(
                        "For {0}s you become a lich: Siphon drains any enemy, cursed or not, at {1}x rates, "
                        + "and your healing cap rises to {2} per 5 s. Every point you heal is also given to "
                        + "your minions within {3} m. You run {4} faster and your spells cost no life. "
                        + "Healing past full health builds a Bone Shield (up to {5} of "
                        + "max health) that lasts {6}s after the form ends. {7}s cooldown.",
                        N(c.LichSeconds), N(c.LichDrainMultiplier),
                        P(c.LichWindowCapPct), N(c.LichMinionShareRadius),
                        P(c.LichRunSpeedBonus), P(c.LichShieldMaxPct),
                        N(c.LichShieldLingerSeconds), c.LichCooldownSeconds);

                // Emphasis
                case "hexer":
                    return "Your curse-casting is stronger: +" + P(c.HexerDamageBonus)
                        + " Wither, Harvest and Pestilence damage (direct hit and curse) and +"
                        + P(c.HexerSiphonBonus) + " Siphon rate.";
                case "summoner":
                    return "Your thralls are tougher: +" + P(c.SummonerMinionBonus)
                        + " thrall health and damage, and they last " + N(c.SummonerLifetimeBonus) + " s longer.";

                case "bonecaller":
                    // Shows the health factor minus one as the extra share, so a factor of 1.25
                    // reads "+25% health".
                    return "Raise Bone thralls: +" + P(c.BoneHealthFactor - 1f) + " health and "
                        + P(c.BonePhysicalReduction)
                        + " less physical damage taken. Wither becomes Hex of Frailty: a lighter curse that "
                        + "makes the target take " + P(c.FrailtyAmplification)
                        + " more damage from your thralls and Wither's direct hit (half as much on bosses).";
                case "plagueweaver":
                    // Speed is shown as one minus the Rot factor, so 0.75 reads "25% slower",
                    // matching the multiplier Thrall applies to Rot thralls.
                    return string.Format(
                        "Raise Rot thralls (poison skeletons): {0} slower, and they burst when they expire "
                        + "or die, poisoning up to {1} enemies within {2} m. Wither becomes Blight: when the "
                        + "target dies, its remaining curse passes once to a hostile within {3} m.",
                        P(1f - c.RotSpeedFactor), c.RotBurstMaxTargets,
                        N(c.RotBurstRadius), N(c.BlightHopRange));
                case "soulreaper":
                    // Wraith health and speed are shown as differences from one, in line with the
                    // factors Thrall multiplies into a Wraith's health and speed.
                    return "Raise Wraith thralls (ghosts): " + P(1f - c.WraithHealthFactor)
                        + " less health, " + P(c.WraithSpeedFactor - 1f) + " faster, spirit damage, and their "
                        + "hits Siphon at the full spell rate. Wither becomes Soul Brand: Siphon from the "
                        + "branded target is x" + N(c.SoulBrandSiphonMultiplier)
                        + ", and killing it refunds " + N(c.SoulBrandKillEitr) + " Eitr.";

                case "harvest":
                    return string.Format(
                        "Point-blank burst, {0} m, no aiming: hits up to {1} enemies you have cursed for "
                        + "{2} spirit damage each and shortens each curse by {3} s. {4} Eitr, {5} s "
                        + "cooldown. Siphon applies.",
                        N(c.HarvestRadius), c.HarvestMaxTargets, N(c.HarvestDamage),
                        N(c.HarvestCurseCutSeconds), N(c.HarvestEitr), N(c.HarvestCooldown));
                case "grave_surge":
                    return string.Format(
                        "Raise {0} extra Bone thralls at once, beyond your cap, for {1} s with no life cost. "
                        + "{2} Eitr, {3} s cooldown.",
                        c.GraveSurgeThralls, N(c.GraveSurgeLifetime), N(c.GraveSurgeEitr), N(c.GraveSurgeCooldown));
                case "bind_spectre":
                    return "Bind a ghostly copy of the freshest fallen enemy within " + N(c.BindSpectreRange)
                        + " m. It keeps " + P(c.SpectreHealthPct) + " of that enemy's health (up to "
                        + N(c.SpectreHealthCap) + ") and attacks at " + P(c.SpectreDamageScale)
                        + " of its damage. It lasts until it dies or you replace it, stands outside your thrall "
                        + "cap and costs no life. Bosses cannot be bound. " + N(c.BindSpectreEitr)
                        + " Eitr, " + N(c.BindSpectreCooldown) + " s cooldown.";

                case "virulence":
                    return "Curses deal " + P(c.VirulenceDotBonus) + " more damage and last "
                        + N(c.VirulenceExtraSeconds) + " s longer.";
                case "endless_host":
                    return string.Format("+{0} thrall cap and thralls last {1} s longer.",
                        c.EndlessHostCapBonus, N(c.EndlessHostLifetimeBonus));
                case "hunger":
                    return "+" + P(c.HungerSiphonBonus) + " Siphon rate, and the 5 s Siphon healing cap rises to "
                        + P(c.HungerWindowCapPct) + " of your maximum health.";

                case "pestilence":
                    return string.Format(
                        "Every enemy you have cursed within {0} m (up to {1}) takes its whole curse at once, "
                        + "x{2}, plus {3} spirit damage, and the curses end. {4} Eitr, {5} s "
                        + "cooldown. Siphon applies.",
                        N(c.PestilenceRange), c.PestilenceMaxTargets, N(c.PestilenceDotMultiplier),
                        N(c.PestilenceFlatDamage), N(c.PestilenceEitr), N(c.PestilenceCooldown));
                case "revenant":
                    return "Summon or recall one persistent undead champion that stands outside your thrall cap. "
                        + N(c.RevenantEitr) + " Eitr to summon, recall is free.";
                default:
                    return null;
            }
        }

        /// <summary>
        /// Only an exact tier level has a name; any other level, such as 7, returns null.
        /// </summary>
        public static string TierName(int level)
        {
            switch (level)
            {
                case 1: return "Calling";
                case 5: return "Rite";
                case 10: return "Grave Art";
                case 15: return "Dark Gift";
                case 20: return "Pact";
                case 30: return "Dread";
                case 40: return "Doom";
                case 50: return "Ultimate";
                default: return null;
            }
        }

        /// <summary>
        /// Labels one passive gain with its line's name, then describes its tenths and flat damage
        /// through the shared effect text.
        /// </summary>
        public static string PassiveStepText(PassiveGain gain)
        {
            return Passives.Name(gain.Stat) + ": "
                + PassiveEffectText(gain.Stat, gain.Tenths, gain.FlatDamage);
        }

        public static string PassiveTotalText(PassiveStat line, int level)
        {
            // Until the level reaches the line's first gain, a fixed message replaces the effect
            // text.
            if (!Passives.Reached("necromancer",
                line, level)) return "No gain yet";
            return PassiveEffectText(line,
                Passives.Total("necromancer",
                    line, level, 0),
                Passives.EarnedFlatDamage(
                    "necromancer", line, level));
        }

        /// <summary>
        /// Tenths drive every percentage line, while flatDamage is used only by RoutedDamage, so
        /// each line ignores the value it does not need.
        /// </summary>
        private static string PassiveEffectText(PassiveStat line, int tenths,
            float flatDamage)
        {
            switch (line)
            {
                case PassiveStat.ThrallVigor:
                    return "+" + Passives.Percent(tenths)
                        + " thrall health, damage and move speed";
                case PassiveStat.GraveFlow:
                    return "+" + Passives.Percent(tenths)
                        + " health regeneration and curse duration";
                case PassiveStat.BloodThrift:
                    // Blood Thrift shows the same amount twice because NecromancerMath reads this
                    // one line both for the thrall life cost cut and for the Siphon rate bonus.
                    return "-" + Passives.Percent(tenths)
                        + " thrall life cost, +" + Passives.Percent(tenths)
                        + " Siphon rate";
                case PassiveStat.RoutedDamage:
                    // Phrases the flat bonus that RoutedFlatDamage adds to personal hits for
                    // Hexers or to minion hits for Summoners.
                    return "+" + N(flatDamage)
                        + " flat damage per hit or tick with your emphasis";
                default:
                    // A line without text here yields an empty string, which leaves only the name
                    // and colon in PassiveStepText.
                    return "";
            }
        }
    }
}
