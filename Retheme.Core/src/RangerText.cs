/*
 * Builds every string the Ranger board shows from RangerConfig values and from RangerMath, so the
 * text reads the same config fields the math uses. Percent is the shared formatter for fractions.
 * Describe maps a node id to its ability text. The mastery helpers feed MasteryEffect into
 * MasteryTooltip, and the passive helpers give either one step's gain or a running total from
 * PassiveTotals. LevelUp walks RangerMath.GrantAt over a level range. The class keeps no state;
 * unknown ids give an empty string, except TierName, which gives null.
 */
using System;
using System.Collections.Generic;

namespace Retheme.Core
{
    /// <summary>
    /// Every string the Ranger board shows, in one place.
    ///
    /// Numbers are read live from config, so the text can never show one number
    /// while the roll uses another.
    /// </summary>
    public static class RangerText
    {
        /// <summary>Renders a 0-1 fraction as a percentage.</summary>
        private static string Percent(float value)
        {
            // Scales the fraction by 100 and keeps at most two decimals, dropping trailing zeros:
            // 0.125 becomes "12.5%" and 0.1 becomes "10%". The format follows the current culture,
            // so the decimal separator may be a comma.
            return (value * 100f).ToString("0.##") + "%";
        }

        /// <summary>
        /// Display names for the tier levels.
        /// </summary>
        public static string TierName(int level)
        {
            // Levels missing from this list return null, not the empty string the other lookups
            // here return, so callers must handle null.
            switch (level)
            {
                case 1: return "Creed";
                case 5: return "Hunting Style";
                case 10: return "Technique";
                case 15: return "Fieldcraft";
                case 20: return "Quarry";
                case 30: return "Hunter's Edge";
                case 40: return "Kinship";
                case 50: return "Ultimate";
                default: return null;
            }
        }

        /// <summary>
        /// The Greater Dire Wolf chance for one level: the live chance, followed by
        /// the configured range, colored when a number color is given.
        ///
        /// Exists so every place that shows the chance reads the same number the
        /// bite roll tests.
        /// </summary>
        public static string TripleChanceLine(RangerConfig c, int level, string numberColor = null)
        {
            // Wraps a number in a color tag only when a color was given; with no color the text
            // stays plain.
            string N(string s) { return numberColor != null ? "<color=" + numberColor + ">" + s + "</color>" : s; }
            // Calls the same TripleChance that TripleHit compares its roll against, then rounds to
            // a whole percent. With a chance of 0.1, a max of 0.3 and a ramp from 40 to 50, level
            // 45 gives a span of 10 and t = 0.5, so 0.1 + 0.2 × 0.5 = 0.2, shown as "20%". A null
            // config throws in the RangerMath constructor.
            int live = (int)Math.Round(new RangerMath(c).TripleChance(level) * 100f);
            int min = (int)Math.Round(c.GreaterWolfTripleChance * 100f);
            int max = (int)Math.Round(c.GreaterWolfTripleChanceMax * 100f);
            // The range is always yellow whenever any color is given, whatever numberColor is.
            string range = numberColor != null
                ? "<color=yellow>(" + min + "-" + max + ")</color>"
                : "(" + min + "-" + max + ")";
            return "Triple Hit Chance: " + N(live + "%") + " " + range;
        }

        /// <summary>
        /// The mechanical description of a node, read live from config.
        ///
        /// Unknown options come back empty so an unwired node renders nothing rather
        /// than a stale guess.
        /// </summary>
        public static string Describe(string option, RangerConfig c, int level = 0, string numberColor = null)
        {
            // Only greater_dire_wolf uses level and numberColor; the other cases read only config.
            switch (option)
            {
                case "marksman":
                    // Shows the same FullDrawThreshold that HunterBonusSum and FullyDrawn compare
                    // the draw fraction against.
                    return "Arrows drawn to " + Percent(c.FullDrawThreshold) + " or more gain " + Percent(c.MarksmanBonus) + " damage.";
                case "packmate":
                    return "Your Dire Wolf gains " + Percent(c.PackmateHealth) + " health and " + Percent(c.PackmateBite) + " bite damage.";
                case "deadeye":
                    // Damage and range are flat amounts, so they use plain number formats instead
                    // of Percent.
                    return "Quick Shot deals " + c.DeadeyeQuickShotDamage.ToString("0.##") + " more pierce damage. " +
                           "Your Dire Wolf pounces beyond " + c.StalkerPounceRange.ToString("0.#") + " m.";
                case "skirmisher":
                    return "Dodging refunds " + Percent(c.SkirmisherRollRefund) + " of its stamina and boosts your next landed arrow by "
                        + Percent(c.SkirmisherBonus) + " for " + c.SkirmisherWindow.ToString("0.#") + "s. "
                        + "Your Dire Wolf runs " + Percent(c.RunnerSpeed) + " faster and can Rescue every "
                        + c.RunnerRescueCooldown.ToString("0.#") + "s.";
                case "packhunter":
                    return "Crossfire adds " + Percent(c.PackhunterCrossfireBonus) + " arrow damage. " +
                           "Your Dire Wolf gains " + Percent(c.AlphaHealth) + " health, physical resistance and an extra Pounce charge.";

                case "rain_of_arrows":
                    // The duration and the interval are fixed values rather than config values.
                    return "With a bow equipped, rain arrows onto a " + c.RainRadius.ToString("0.#") + " m area up to "
                        + c.RainRange.ToString("0.#") + " m away for " + (6d).ToString("0.#") + "s. "
                        + "Every " + RangerConfig.RainTickSeconds.ToString("0.#") + "s, up to " + c.RainMaxTargets + " enemies inside take "
                        + Percent(c.RainDamageFraction / RangerConfig.RainTicks) + " of shot damage as pierce. Costs "
                        + c.RainEitr.ToString("0.#") + " Eitr and " + c.RainArrows + " arrows. Cooldown "
                        + c.RainCooldown.ToString("0.#") + "s.";

                case "pinning_shot":
                    // Shows the slow as a range because PinSlow scales the configured slow by 0.5
                    // + 0.5 × draw fraction, from half at no draw to full at a full draw.
                    return "Your next bow or Quick Shot hit within " + c.PinWindow.ToString("0.#") + "s slows by "
                        + SlowRange(c.PinSlow) + " for " + c.PinSeconds.ToString("0.#") + "s. "
                        + "Bosses slow by " + SlowRange(c.PinBossSlow) + " for " + c.PinBossSeconds.ToString("0.#") + "s, at most once per "
                        + c.PinBossInterval.ToString("0.#") + "s. "
                        + "Deals " + c.PinBleedPerSecond.ToString("0.##") + " bleed damage per second while slowed. Costs "
                        + c.PinEitr.ToString("0.#") + " Eitr. Cooldown " + c.PinCooldown.ToString("0.#") + "s.";

                case "killshot":
                    // Shows the base multipliers only. The tier-30 bonus that
                    // KillshotMultiplier(RangerBuild, bool) applies is described under
                    // reapers_mark and skewer.
                    return "Your next fully drawn bow arrow within " + c.KillshotWindow.ToString("0.#") + "s deals "
                        + c.KillshotMultiplier.ToString("0.#") + "x damage, "
                        + c.KillshotMarkedMultiplier.ToString("0.#") + "x on a Marked target, and passes "
                        + Percent(c.KillshotPierceFraction) + " of it to one enemy behind. Killing with it restores "
                        + c.KillshotKillEitr.ToString("0.#") + " Eitr. Costs " + c.KillshotEitr.ToString("0.#")
                        + " Eitr. Cooldown " + c.KillshotCooldown.ToString("0.#") + "s.";
                case "pack_hunt":
                    return "Enrages your Dire Wolf for " + c.PackHuntSeconds.ToString("0.#") + "s: it heals, grows "
                        + "larger and hits much harder. Costs " + c.PackHuntEitr.ToString("0.#") + " Eitr. Cooldown "
                        + c.PackHuntCooldown.ToString("0.#") + "s.";

                case "reapers_mark":
                    // Reaper's Mark and Skewer show the same BowUpgradeKillshotDamage because
                    // KillshotMultiplier applies it for either pick.
                    return "A Killshot that kills a Marked target resets its own cooldown (at most once every "
                         + c.ReapersMarkLockoutSeconds.ToString("0.#") + "s). Killshot deals "
                         + Percent(c.BowUpgradeKillshotDamage) + " more damage.";
                case "skewer":
                    return "Killshot passes through every enemy in its line at full damage, and each enemy it hits is "
                         + "Marked for " + c.SkewerMarkSeconds.ToString("0.#") + "s. Killshot deals "
                         + Percent(c.BowUpgradeKillshotDamage) + " more damage.";

                case "second_fang":
                    return "While Pack Hunt lasts, a second, smaller Dire Wolf fights beside the first and vanishes when "
                         + "it ends. It bites for " + Percent(c.SecondFangBite) + " of the Dire Wolf's bite and can fall.";
                case "rout":
                    return "While Pack Hunt lasts, each Dire Wolf bite staggers a non-boss target, at most once every "
                         + c.RoutStaggerIntervalSeconds.ToString("0.#") + "s per target.";

                case "greater_dire_wolf":
                    // Two lines: the description and the shared chance line, so the text
                    // states the same chance the bite roll tests.
                    return "Your Dire Wolf grows larger, gaining health and a flat damage bonus, with a chance to score a triple hit.\n"
                         + TripleChanceLine(c, level, numberColor);
                case "bloodbond":
                    // Uses the same two fractions that BloodbondHeal and BloodbondKillshotHeal
                    // multiply by.
                    return "Each Dire Wolf bite heals you for " + Percent(c.BloodbondHeal)
                         + " of the damage it deals, and your Killshot heals your Dire Wolf for "
                         + Percent(c.BloodbondKillshotHeal) + " of its damage.";

                case "keen_eye":
                    // HunterBucketCap is the cap HunterMultiplier puts on the summed hunter
                    // bonuses, so this total covers Keen Eye together with the other hunter
                    // sources.
                    return "Your arrow hits deal " + Percent(c.KeenEyeBonus) + " more damage. Stacks with Mark, Crossfire "
                         + "and Marksman, up to " + Percent(c.HunterBucketCap) + " more in total.";
                case "light_draw":
                    return "Class abilities cost " + Percent(c.LightDrawEitrReduction) + " less Eitr, and drawing a bow "
                         + "costs " + Percent(c.LightDrawStaminaReduction) + " less stamina.";
                case "alphas_bond":
                    // The Rescue reduction is in seconds. RescueCooldown subtracts it and then
                    // floors the result at zero.
                    return "Your Dire Wolf bites for " + Percent(c.AlphasBondBite) + " more, can Rescue "
                         + c.AlphasBondRescueReduction.ToString("0.#") + "s sooner, and heals " + Percent(c.AlphasBondKillHeal)
                         + " of its health on each kill.";

                default:
                    return "";
            }
        }

        /// <summary>Slow range from half the maximum at the lowest draw up to the maximum.</summary>
        private static string SlowRange(float max)
        {
            // The lower bound has no percent sign and an en dash joins the two values. A max of
            // 0.4 gives "20–40%".
            return (max * 0.5f * 100f).ToString("0.##") + "–" + Percent(max);
        }

        /// <summary>
        /// What a mastery line does at this rank, read live from config.
        /// </summary>
        public static string MasteryEffect(string id, int ranks, RangerMath math)
        {
            // Computed before the switch. For wolfcraft, MasteryBonus returns 0, so that case
            // ignores this value and reads its own Wolfcraft helpers.
            string per = Percent(math.MasteryBonus(id, ranks));
            switch (id)
            {
                case "eitr_flow":
                    return "+" + per + " Eitr regeneration";
                case "steady_draw":
                    return per + " less bow draw stamina";
                case "pack_stride":
                    return "+" + per + " Dire Wolf speed";
                case "wolfcraft":
                    // Both Wolfcraft numbers come from the same rank-scaled helpers that
                    // WolfBaseBite and the cooldown methods use.
                    return "+" + math.WolfcraftFlatBite(ranks).ToString("0.##")
                        + " flat Dire Wolf bite damage, and "
                        + Percent(math.WolfcraftCooldownCut(ranks))
                        + " shorter Pounce and Pack Hunt cooldowns";
                default:
                    return "";
            }
        }

        /// <summary>
        /// Tooltip for a mastery line: the current effect, and the next rank with its
        /// requirements.
        /// </summary>
        public static string MasteryTooltip(string id, int classRank, int ranks, int points, RangerMath math)
        {
            // A tooltip always describes the current rank and the one after it.
            int next = ranks + 1;
            string now = "Now: " + MasteryEffect(id, ranks, math);
            // Past RangerCatalog.MasteryRanksPerUpgrade there is no next rank to show.
            if (next > RangerCatalog.MasteryRanksPerUpgrade)
                return now + "\nMaxed.";
            // The class-rank gate applies only to wolfcraft and is checked before the level and
            // point text, so a gated line shows no cost.
            if (id == "wolfcraft" && classRank < ProgressionConfig.FourthUpgradeClassRank)
                return now + "\nNext rank requires the Moder promotion.";

            string nextEffect = MasteryEffect(id, next, math);
            // The required level is the next rank times LevelsPerMasteryRank; if that were 5, rank
            // 3 would need level 15. With no points the full next-rank text is still built, and
            // only a Locked note is appended.
            return now + "\nNext: " + nextEffect + "\nRequires level " + (next * RangerCatalog.LevelsPerMasteryRank) + "\nCost: 1 mastery point" +
                (points < 1 ? "\nLocked: no mastery point available" : "");
        }

        /// <summary>Board display name for a passive line.</summary>
        public static string PassiveName(string id)
        {
            switch (id)
            {
                case RangerMath.SteadyBreath: return "Steady Breath";
                case RangerMath.SteadyHand: return "Steady Hand";
                case RangerMath.DireWolfFang: return "Dire Wolf Fang";
                case RangerMath.DireWolfHide: return "Dire Wolf Hide";
                default: return "";
            }
        }

        /// <summary>What one taken step of a passive line does, as one line.</summary>
        public static string PassiveGain(string id, RangerConfig c)
        {
            // Shows one step's config values, while PassiveTotal shows the sums that Passives
            // builds by multiplying by the steps taken.
            switch (id)
            {
                case RangerMath.SteadyBreath:
                    return "+" + Percent(c.BreathStaminaRegenPerStep) + " stamina and Eitr regeneration";
                case RangerMath.SteadyHand:
                    return Percent(c.HandDrawStaminaPerStep) + " less draw stamina, +"
                        + c.HandFlatDamagePerStep.ToString("0.##") + " arrow damage";
                case RangerMath.DireWolfFang:
                    return "+" + Percent(c.FangBitePerStep) + " Dire Wolf bite damage";
                case RangerMath.DireWolfHide:
                    return "+" + Percent(c.HideHealthPerStep) + " Dire Wolf health, "
                        + Percent(c.HideDamageTakenPerStep) + " less damage taken";
                default:
                    return "";
            }
        }

        /// <summary>
        /// The Dire Wolf's abilities with their current numbers, as label and body pairs.
        /// </summary>
        public static IReadOnlyList<(string Label, string Body)> WolfAbilities(
            RangerConfig c,
            float biteDamage,
            double pounceCooldown,
            double rescueCooldown)
        {
            // Bite damage and both cooldowns come from the caller already computed for the build,
            // for example through WolfBite, PounceCooldown and RescueCooldown; the other numbers
            // are read from config.
            return new[]
            {
                ("Bite", "Bites for " + biteDamage.ToString("0.#") + " damage, about once every "
                    + c.WolfAttackInterval.ToString("0.#") + "s."),
                ("Pounce", "Charges a target " + c.PounceRange.ToString("0.#")
                    + "m away. The first bite deals " + Percent(c.PounceBiteBonus)
                    + " more damage and Staggers. Free cast on a Marked target, once every "
                    + pounceCooldown.ToString("0.#") + "s."),
                ("Rescue", "Below " + Percent(c.RescueHealthFraction)
                    + " health, with an enemy within " + c.RescueEnemyRange.ToString("0.#")
                    + "m on you, your wolf pounces it, staggers it, draws its attention and takes "
                    + Percent(c.RescueWolfDamageReduction) + " less damage for "
                    + c.RescueReductionSeconds.ToString("0.#") + "s. Every "
                    + rescueCooldown.ToString("0.#") + "s. Does not work against Bosses."),
            };
        }

        /// <summary>
        /// Running total over every taken step of one line.
        /// </summary>
        public static string PassiveTotal(string id, PassiveTotals t)
        {
            switch (id)
            {
                case RangerMath.SteadyBreath:
                    // Compares the formatted strings, so totals that match to two decimals merge
                    // into one phrase. Stamina and Eitr totals of 0.05 each give "+5% stamina and
                    // Eitr regeneration".
                    return Percent(t.StaminaRegen) == Percent(t.EitrRegen)
                        ? "+" + Percent(t.StaminaRegen) + " stamina and Eitr regeneration"
                        : "+" + Percent(t.StaminaRegen) + " stamina regeneration, +" + Percent(t.EitrRegen) + " Eitr regeneration";
                case RangerMath.SteadyHand:
                    return Percent(t.DrawStamina) + " less draw stamina, +"
                        + t.FlatArrowDamage.ToString("0.##") + " arrow damage";
                case RangerMath.DireWolfFang:
                    return "+" + Percent(t.WolfBite) + " bite damage";
                case RangerMath.DireWolfHide:
                    return "+" + Percent(t.WolfHealth) + " health, " + Percent(t.WolfDamageTaken) + " less damage taken";
                default:
                    return "";
            }
        }

        /// <summary>
        /// What a level-up gained, written from the same grant schedule that decides
        /// the level rewards.
        /// </summary>
        public static string LevelUp(int from, int to, RangerConfig c)
        {
            List<string> parts = new List<string>();
            // Starts one above from, so level from itself is not reported; when from is at or
            // above to, the loop never runs.
            for (int l = from + 1; l <= to; l++)
            {
                // BuildGrants writes the passive levels after the tier levels, so a level in both
                // lists reports its passive. Levels 2 and 3 are always passives: going from 1 to 3
                // gives "Level 3 - Steady Breath: ...; Dire Wolf Fang: ...".
                LevelGrant? g = RangerMath.GrantAt(l);
                if (g == null) continue;
                LevelGrant grant = g.Value;

                if (grant.Kind == LevelGrantKind.Tier)
                    parts.Add("new talent choice (level " + l + ")");
                else
                    parts.Add(PassiveName(grant.Id) + ": " + PassiveGain(grant.Id, c));
            }

            // With no grants in the range the result is empty instead of a bare "Level N" heading.
            return parts.Count == 0 ? "" : "Level " + to + " - " + string.Join("; ", parts);
        }
    }
}
