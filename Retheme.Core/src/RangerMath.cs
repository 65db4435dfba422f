using System;
using System.Collections.Generic;
using System.Linq;

namespace Retheme.Core
{
    /// <summary>
    /// Pure functions for the Ranger class. No Valheim references.
    ///
    /// Every number that depends on the build choice is read from the build that is
    /// passed in, so a test can pin one variant without another test overriding it.
    /// </summary>
    public sealed class RangerMath
    {
        public const string SteadyBreath = "steady_breath";
        public const string DireWolfFang = "dire_wolf_fang";
        public const string SteadyHand = "steady_hand";
        public const string DireWolfHide = "dire_wolf_hide";

        /// <summary>
        /// The four passive lines, in board order. The level grant schedule is built
        /// by walking this list.
        /// </summary>
        public static readonly IReadOnlyList<string> PassiveLines = new[]
        {
            SteadyBreath, SteadyHand, DireWolfFang, DireWolfHide
        };

        private readonly RangerConfig _c;

        public RangerMath(RangerConfig cfg)
        {
            // A null config fails here, at construction, rather than on the first calculation that
            // reads it.
            _c = cfg ?? throw new ArgumentNullException(nameof(cfg));
        }

        /// <summary>
        /// The levels at which a passive line grants its steps, in order.
        /// </summary>
        public static IReadOnlyList<int> PassiveLevels(string line)
        {
            // An unknown line id gets an empty schedule, so StepsAt returns 0 for it and it adds
            // nothing to any total.
            switch (line)
            {
                // No level repeats across these four lists, so one level grants at most one
                // passive step.
                case SteadyBreath: return new[] { 2, 8, 16, 23, 32, 42 };
                case DireWolfFang: return new[] { 3, 11, 19, 27, 34, 44 };
                case SteadyHand: return new[] { 4, 12, 18, 25, 36, 46 };
                case DireWolfHide: return new[] { 7, 14, 21, 29, 38, 48 };
                default: return Array.Empty<int>();
            }
        }

        /// <summary>
        /// Whether a passive line applies to the Dire Wolf rather than the player.
        /// </summary>
        public static bool IsCompanionLine(string line)
        {
            return line == DireWolfFang || line == DireWolfHide;
        }

        /// <summary>Every level that grants something, and what it grants.</summary>
        private static Dictionary<int, LevelGrant> BuildGrants()
        {
            // Tier entries go in first and passive entries second, so a passive level equal to a
            // tier level would replace the tier grant.
            Dictionary<int, LevelGrant> grants = new Dictionary<int, LevelGrant>();
            foreach (int level in ClassDefinition.TierLevels)
                grants[level] = new LevelGrant(LevelGrantKind.Tier, "tier" + level);
            foreach (string line in PassiveLines)
                foreach (int level in PassiveLevels(line))
                    grants[level] = new LevelGrant(LevelGrantKind.Passive, line);
            return grants;
        }

        /// <summary>
        /// Built once when the type initializes. Every caller then reads the same schedule,
        /// including the level-up text.
        /// </summary>
        private static readonly IReadOnlyDictionary<int, LevelGrant> Grants = BuildGrants();

        /// <summary>What, if anything, this level grants.</summary>
        public static LevelGrant? GrantAt(int level)
        {
            // Returns null for a level with no entry, not a default grant.
            return Grants.TryGetValue(level, out LevelGrant grant) ? grant : null;
        }

        /// <summary>How many of a line's picks a character of this level has taken.</summary>
        public static int StepsAt(string line, int level)
        {
            // Counts the schedule levels at or below this one. For example, Steady Breath at level
            // 16 gives 3 (2, 8 and 16). Level 0 or below gives 0.
            return PassiveLevels(line).Count(l => l <= level);
        }

        /// <summary>Total bonus from every passive taken at this level.</summary>
        public PassiveTotals Passives(int level)
        {
            // Each total is steps times the per-step value. For example, level 12 has two Steady
            // Hand steps, so draw stamina is 2 times HandDrawStaminaPerStep.
            int breath = StepsAt(SteadyBreath, level);
            int fang = StepsAt(DireWolfFang, level);
            int hand = StepsAt(SteadyHand, level);
            int hide = StepsAt(DireWolfHide, level);
            return new PassiveTotals(
                staminaRegen: breath * _c.BreathStaminaRegenPerStep,
                eitrRegen: breath * _c.BreathEitrRegenPerStep,
                draw: hand * _c.HandDrawStaminaPerStep,
                flat: hand * _c.HandFlatDamagePerStep,
                health: hide * _c.HideHealthPerStep,
                damageTaken: hide * _c.HideDamageTakenPerStep,
                bite: fang * _c.FangBitePerStep);
        }

        /// <summary>How long a Mark lasts, including the two per-level additions.</summary>
        public double MarkSeconds(RangerBuild b)
        {
            // Levels 8 and 18 are fixed here, not read from PassiveLevels, so changing a schedule
            // does not move them. Level 10 gives one step and level 18 gives two.
            int steps = (b.Level >= 8 ? 1 : 0) + (b.Level >= 18 ? 1 : 0);
            return _c.MarkSeconds + _c.MarkSecondsPerPassive * steps;
        }

        /// <summary>Eitr pool size at this level.</summary>
        public float MaxEitr(int level)
        {
            // Level 1 gets EitrBase exactly, and level 0 or below is clamped to it. Level 5 gives
            // EitrBase + 4 × EitrPerLevel.
            return _c.EitrBase + _c.EitrPerLevel * Math.Max(0, level - 1);
        }

        /// <summary>Flat Quick Shot damage added at levels 8, 14 and 18.</summary>
        public float QuickShotPassive(int level)
        {
            float value = 0f;
            if (level >= 8) value += _c.QuickShotPassiveDamage;
            // The band step is added once at 14 and again at 18. Level 18 gives
            // QuickShotPassiveDamage + 2 × QuickShotBandStepDamage.
            if (level >= 14) value += _c.QuickShotBandStepDamage;
            if (level >= 18) value += _c.QuickShotBandStepDamage;
            return value;
        }

        /// <summary>
        /// Quick Shot damage with every flat addition included.
        ///
        /// <paramref name="roll"/> is one uniform roll in [0,1]. It spreads the damage by
        /// the configured variance around the base value; 0.5 gives the base value exactly.
        /// </summary>
        public float QuickShotDamage(RangerBuild b, float roll = 0.5f)
        {
            float raw = _c.QuickShotDamage + QuickShotPassive(b.Level)
                      + Passives(b.Level).FlatArrowDamage
                      + (b.Specialization == "deadeye" ? _c.DeadeyeQuickShotDamage : 0f);

            // The roll is clamped to [0,1] first. With variance 0.1, roll 0 gives raw × 0.9 and
            // roll 1 gives raw × 1.1.
            float r = Math.Max(0f, Math.Min(1f, roll));
            return raw * (1f + (2f * r - 1f) * _c.QuickShotVariance);
        }

        /// <summary>Slow applied by a pinned arrow, scaled by how far the bow was drawn.</summary>
        public float PinSlow(bool boss, float drawFraction)
        {
            // Draw is clamped to [0,1]. An undrawn bow gets half the configured slow and a full
            // draw gets all of it, the same range SlowRange prints.
            float f = 0.5f + 0.5f * Math.Max(0f, Math.Min(1f, drawFraction));
            return (boss ? _c.PinBossSlow : _c.PinSlow) * f;
        }

        /// <summary>
        /// Bonus for a mastery line at this rank. Only the three lines that produce a
        /// percentage are read here; any other id contributes nothing.
        /// </summary>
        public float MasteryBonus(string id, int ranks)
        {
            float per;
            switch (id)
            {
                case "eitr_flow": per = _c.EitrFlowRegenPerRank; break;
                case "steady_draw": per = _c.SteadyDrawPerRank; break;
                case "pack_stride": per = _c.PackStrideSpeedPerRank; break;
                // Unknown ids return before the ramp, so Wolfcraft, which uses its own methods,
                // reads 0 here.
                default: return 0f;
            }

            return MasteryRamp.RangerUnits(ranks) * per;
        }

        /// <summary>Multiplier on Eitr regeneration from the passives and Eitr Flow.</summary>
        public float EitrRegenMultiplier(RangerBuild b)
        {
            // The passive and mastery bonuses add together before the 1 is added. They do not
            // multiply each other.
            return 1f + Passives(b.Level).EitrRegen + MasteryBonus("eitr_flow", b.EitrFlowRanks);
        }

        /// <summary>Eitr a class ability actually costs, after the Light Draw refinement.</summary>
        public float EitrCost(RangerBuild b, float baseCost)
        {
            float factor = b.Refinement == "light_draw"
                ? (1f - _c.LightDrawEitrReduction)
                : 1f;
            // The floor at 0 keeps the cost from going negative when the reduction is above 1 or
            // the base cost is negative.
            return Math.Max(0f, baseCost * factor);
        }

        /// <summary>Bow draw stamina reduction, capped so a build cannot reach free.</summary>
        public float DrawStaminaReduction(RangerBuild b)
        {
            float total = Passives(b.Level).DrawStamina
                        + MasteryBonus("steady_draw", b.SteadyDrawRanks)
                        + (b.Refinement == "light_draw" ? _c.LightDrawStaminaReduction : 0f);
            // The sum of all three sources is clamped to [0, DrawStaminaReductionCap], so no
            // combination goes past the cap.
            return Math.Max(0f, Math.Min(_c.DrawStaminaReductionCap, total));
        }

        /// <summary>The Skirmisher refund: a fraction of the dodge stamina.</summary>
        public float RollRefund(RangerBuild b, float rollCost)
        {
            if (b.Specialization != "skirmisher")
                return 0f;

            // A negative dodge cost is treated as 0, so the refund is never negative.
            return Math.Max(0f, rollCost) * _c.SkirmisherRollRefund;
        }

        /// <summary>Mark slots on one target: every Ranger build carries two.</summary>
        public int MarkSlots(RangerBuild b)
        {
            return 2;
        }

        public float MarkBonus(RangerBuild b, bool boss)
        {
            // Deadeye replaces the base Mark bonus; it does not add to it.
            if (b.Specialization == "deadeye")
                return boss ? _c.DeadeyeMarkBonusBoss : _c.DeadeyeMarkBonus;

            return boss ? _c.MarkBonusBoss : _c.MarkBonus;
        }

        public float CrossfireBonus(RangerBuild b, bool packHunt)
        {
            float bonus = b.Specialization == "packhunter"
                ? _c.PackhunterCrossfireBonus
                : _c.CrossfireBonus;
            // The Pack Hunt multiplier scales whichever bonus applies, including the Packhunter
            // value.
            return packHunt ? bonus * _c.PackHuntCrossfireMultiplier : bonus;
        }

        /// <summary>
        /// Raw damage bonus sum from every hunter source that applies to a shot. The
        /// Mark and Crossfire bonuses use their specialization values where one applies.
        /// </summary>
        public float HunterBonusSum(RangerBuild b, ArrowContext a)
        {
            float sum = 0f;

            if (a.Marked) sum += MarkBonus(b, a.Boss);
            if (a.Crossfire) sum += CrossfireBonus(b, a.PackHunt);
            // Uses the same >= threshold comparison as FullyDrawn.
            if (b.MarksmanActive && a.DrawFraction >= _c.FullDrawThreshold) sum += _c.MarksmanBonus;
            if (b.Specialization == "skirmisher" && a.DodgeArmed) sum += _c.SkirmisherBonus;
            if (b.Refinement == "keen_eye") sum += _c.KeenEyeBonus;

            return sum;
        }

        /// <summary>Total hunter multiplier for a shot, capped once by the combined bonus.</summary>
        public float HunterMultiplier(RangerBuild b, ArrowContext a)
        {
            // The cap applies to the combined sum, not to each source. With cap 0.5 and a sum of
            // 0.7, the multiplier is 1.5.
            return 1f + Math.Min(_c.HunterBucketCap, HunterBonusSum(b, a));
        }

        /// <summary>Whether the bow counts as fully drawn.</summary>
        public bool FullyDrawn(float drawFraction)
        {
            return drawFraction >= _c.FullDrawThreshold;
        }

        /// <summary>Damage per target from one Rain of Arrows shot, a fraction of the loaded arrow.</summary>
        public float RainDamagePerTarget(float loadedArrowDamage, float hunterMultiplier)
        {
            // No variance roll here. The arrow damage passed in is scaled only by the rain
            // fraction and the hunter multiplier.
            return loadedArrowDamage * _c.RainDamageFraction * hunterMultiplier;
        }

        public float KillshotMultiplier(bool markedTarget)
        {
            return markedTarget ? _c.KillshotMarkedMultiplier : _c.KillshotMultiplier;
        }

        /// <summary>
        /// Killshot multiplier including the Reaper's Mark and Skewer damage bonus.
        /// </summary>
        public float KillshotMultiplier(RangerBuild b, bool markedTarget)
        {
            // Both tier-30 picks give the same bonus, and it multiplies the base multiplier. A 3x
            // marked shot with a bonus of 0.2 becomes 3.6x.
            float upgrade = b.Tier30 == "reapers_mark" || b.Tier30 == "skewer"
                ? 1f + _c.BowUpgradeKillshotDamage
                : 1f;
            return KillshotMultiplier(markedTarget) * upgrade;
        }

        public float KillshotDamage(float loadedArrowDamage, bool markedTarget, float hunterMultiplier)
        {
            return loadedArrowDamage * KillshotMultiplier(markedTarget) * hunterMultiplier;
        }

        /// <summary>The share of a Killshot that passes to the target behind the first.</summary>
        public float KillshotPierceDamage(float primaryDamage)
        {
            // Scales the damage already dealt to the first target, so every multiplier on that hit
            // carries through.
            return primaryDamage * _c.KillshotPierceFraction;
        }

        /// <summary>Relative emission times for the configured Hunt's End volley.</summary>
        public IReadOnlyList<double> HuntsEndShotTimes()
        {
            return VolleyShotTimes(_c.HuntsEndShotCount);
        }

        /// <summary>Relative emission times for the configured Lone Kill volley.</summary>
        public IReadOnlyList<double> LoneKillShotTimes()
        {
            return VolleyShotTimes(_c.LoneKillShotCount);
        }

        private IReadOnlyList<double> VolleyShotTimes(int shotCount)
        {
            // A negative count gives no shots. Both volleys read HuntsEndVolleySeconds for their
            // length.
            int normalizedCount = Math.Max(0, shotCount);
            double stageSeconds = Math.Max(0d, _c.HuntsEndVolleySeconds);
            double[] times = new double[normalizedCount];

            // The first shot fires at once; the rest spread evenly across the volley.
            for (int i = 1; i < normalizedCount; i++)
                times[i] = stageSeconds * ((double)i / (normalizedCount - 1));

            return times;
        }

        public float HuntsEndShotDamage(RangerBuild b, float fullDrawDamage, ArrowContext shot)
        {
            return fullDrawDamage * _c.HuntsEndShotDamageFraction * HunterMultiplier(b, shot);
        }

        public float HuntsEndEitrCost(float maxEitr)
        {
            return VolleyEitrCost(maxEitr, _c.HuntsEndEitrFraction);
        }

        public float LoneKillEitrCost(float maxEitr)
        {
            return VolleyEitrCost(maxEitr, _c.LoneKillEitrFraction);
        }

        private static float VolleyEitrCost(float maxEitr, float fraction)
        {
            // The fraction is clamped to [0,1] and negative max Eitr counts as 0, so the cost
            // stays between 0 and max Eitr.
            return Math.Max(0f, maxEitr) * Math.Clamp(fraction, 0f, 1f);
        }

        /// <summary>
        /// Extra damage fraction a Lone Kill grants. At or below the configured health
        /// threshold the full configured bonus applies; above it the bonus falls
        /// linearly to nothing at full health.
        /// </summary>
        public float LoneKillFinisherBonus(float targetHealthFraction)
        {
            // Full health or above gets no bonus. This also keeps the linear branch from running
            // at health 1.
            if (targetHealthFraction >= 1f)
                return 0f;

            float threshold = Math.Clamp(_c.LoneKillFinisherHealthFraction, 0f, 1f);

            // A threshold of 1 never reaches the division, because any health below 1 is at or
            // under it. With threshold 0.3 and health 0.65, the curve is 0.35/0.7 = 0.5.
            float curve = targetHealthFraction <= threshold
                ? 1f
                : (1f - targetHealthFraction) / (1f - threshold);
            return curve * Math.Max(0f, _c.LoneKillFinisherMaxBonus);
        }

        public float LoneKillShotDamage(
            RangerBuild b,
            float fullDrawDamage,
            ArrowContext shot,
            float targetHealthFraction)
        {
            return fullDrawDamage * _c.LoneKillShotDamageFraction * HunterMultiplier(b, shot) *
                   (1f + LoneKillFinisherBonus(targetHealthFraction));
        }

        /// <summary>
        /// Whether the summoned pack stays after its target dies: only for the Pack Attack ultimate.
        /// </summary>
        public static bool PackPersistsAfterTargetDeath(string ultimatePick)
        {
            // Only the exact id "pack_attack" returns true.
            return ultimatePick == "pack_attack";
        }

        public HuntsEndPackSpec HuntsEndPack(RangerBuild b)
        {
            return new HuntsEndPackSpec(
                _c.HuntsEndPackSize,
                _c.HuntsEndPackLifetimeSeconds,
                _c.SecondFangScale,
                TemporaryWolfBite(b, flank: false, packHunt: false));
        }

        /// <summary>Your current Dire Wolf's health, level, passives and specialization.</summary>
        public float WolfHealth(RangerBuild b)
        {
            // These bonuses add into one fraction that multiplies the level-scaled base once.
            float fractionalBonus =
                (b.Packmate ? _c.PackmateHealth : 0f)
              + (b.Specialization == "packhunter" ? _c.AlphaHealth : 0f)
              + Passives(b.Level).WolfHealth
              + (b.Tier40 == "greater_dire_wolf" ? _c.GreaterWolfHealth : 0f);

            // Level is not clamped here, so level 0 falls below WolfBaseHealth. Base 100, 10 per
            // level, level 11 and bonus 0.3 give 200 × 1.3 = 260.
            return (_c.WolfBaseHealth + _c.WolfHealthPerLevel * (b.Level - 1))
                * (1f + fractionalBonus);
        }

        public float WolfDamageTaken(RangerBuild b)
        {
            return Passives(b.Level).WolfDamageTaken;
        }

        /// <summary>Flat arrow damage the passives grant your own bow and Quick Shot.</summary>
        public float SteadyHandFlat(RangerBuild b)
        {
            return Passives(b.Level).FlatArrowDamage;
        }

        /// <summary>
        /// Flat addition to the Dire Wolf's bite, before any multiplier is applied.
        /// </summary>
        public float WolfcraftFlatBite(int ranks)
        {
            return MasteryRamp.RangerUnits(ranks) * _c.WolfcraftBitePerRank;
        }

        /// <summary>How much shorter the Pounce and Pack Hunt cooldowns are, at this rank.</summary>
        public float WolfcraftCooldownCut(int ranks)
        {
            return MasteryRamp.RangerUnits(ranks) * _c.WolfcraftCooldownPerRank;
        }

        /// <summary>The Dire Wolf's level-scaled bite with flat additions, before any multiplier.</summary>
        public float WolfBaseBite(RangerBuild b)
        {
            // These flat terms are summed before WolfBite applies any percentage, so every
            // multiplier scales them.
            return _c.WolfBaseBite
                + _c.WolfBitePerLevel * (b.Level - 1)
                + WolfcraftFlatBite(b.WolfcraftRanks)
                + (b.Tier40 == "greater_dire_wolf" ? _c.GreaterWolfFlatBite : 0f);
        }

        /// <summary>Your Dire Wolf's bite with every multiplier applied.</summary>
        public float WolfBite(RangerBuild b, bool pounce, bool flank, bool packHunt)
        {
            // All percentage sources add into one bonus. Packmate 0.2 and Pounce 0.5 on a base
            // bite of 40 give 40 × 1.7 = 68.
            float bonus =
                (b.Packmate ? _c.PackmateBite : 0f)
              + (b.Refinement == "alphas_bond" ? _c.AlphasBondBite : 0f)
              + Passives(b.Level).WolfBite
              + (packHunt ? _c.PackHuntBite : 0f)
              + (pounce ? _c.PounceBiteBonus : 0f)
              + (flank ? _c.FlankBonus : 0f);

            return WolfBaseBite(b) * (1f + bonus);
        }

        public float WolfScale(RangerBuild b, bool packHunt)
        {
            // Rank is clamped into the array bounds. The array needs at least one entry, or index
            // 0 throws.
            return _c.WolfScaleByRank[Math.Max(0, Math.Min(_c.WolfScaleByRank.Length - 1, b.Rank))]
                * (packHunt ? _c.PackHuntScale : 1f)
                * (b.Tier40 == "greater_dire_wolf" ? _c.GreaterWolfScale : 1f);
        }

        public float TemporaryWolfBite(RangerBuild b, bool flank, bool packHunt)
        {
            // Pounce is always off for the temporary wolf; its bite is a SecondFangBite fraction
            // of the main wolf's bite.
            return WolfBite(b, pounce: false, flank, packHunt) * _c.SecondFangBite;
        }

        /// <summary>Whether a bite rolls a triple hit. Only the tier-40 pick can do this.</summary>
        public bool TripleHit(RangerBuild b, double roll)
        {
            // A strict less-than, so a chance of 0 never hits even on a roll of 0.
            return b.Tier40 == "greater_dire_wolf" && roll < TripleChance(b.Level);
        }

        /// <summary>
        /// Triple Hit Chance at this level. Always reads the same numbers
        /// from config, so the wording and the roll cannot drift apart.
        /// </summary>
        public float TripleChance(int level)
        {
            // The span is at least 1 to avoid dividing by zero when both ends are equal or
            // reversed.
            int span = Math.Max(1, _c.GreaterWolfTripleRampTo - _c.GreaterWolfTripleRampFrom);
            // t is clamped to [0,1]. With a ramp from 40 to 50, level 45 gets halfway between the
            // base and max chance, and levels outside the ramp get one end or the other.
            float t = (float)Math.Max(0, Math.Min(span, level - _c.GreaterWolfTripleRampFrom)) / span;
            return _c.GreaterWolfTripleChance
                 + (_c.GreaterWolfTripleChanceMax - _c.GreaterWolfTripleChance) * t;
        }

        /// <summary>The echoed bite on a triple hit, a fraction of the bite that dealt it.</summary>
        public float EchoBiteDamage(float biteDamage)
        {
            // A negative bite gives no echo.
            return Math.Max(0f, biteDamage) * _c.GreaterWolfEchoFactor;
        }

        /// <summary>Healing from a Killshot under Bloodbond.</summary>
        public float BloodbondKillshotHeal(RangerBuild b, float killshotDamage)
        {
            if (b.Tier40 != "bloodbond")
                return 0f;

            return Math.Max(0f, killshotDamage) * _c.BloodbondKillshotHeal;
        }

        public float BloodbondHeal(RangerBuild b, float biteDamage)
        {
            if (b.Tier40 != "bloodbond")
                return 0f;

            return Math.Max(0f, biteDamage) * _c.BloodbondHeal;
        }

        /// <summary>Dire Wolf speed: base, plus Pack Stride mastery, plus the Skirmisher runner.</summary>
        public float WolfSpeed(RangerBuild b)
        {
            // The mastery and runner bonuses add together, then scale the base speed multiplier.
            return _c.WolfSpeedMultiplier * (1f
                + MasteryBonus("pack_stride", b.PackStrideRanks)
                + (b.Specialization == "skirmisher" ? _c.RunnerSpeed : 0f));
        }

        public float WolfPhysicalResistance(RangerBuild b)
        {
            return b.Specialization == "packhunter" ? _c.AlphaPhysicalResistance : 0f;
        }

        public float PounceRange(RangerBuild b)
        {
            return b.Specialization == "deadeye" ? _c.StalkerPounceRange : _c.PounceRange;
        }

        /// <summary>Concurrent Pounce windows: every build carries one, the Packhunter carries more.</summary>
        public int PounceCharges(RangerBuild b)
        {
            // Every build has at least one charge; Packhunter adds the configured extra count.
            return 1 + (b.Specialization == "packhunter" ? _c.AlphaExtraPounceCharges : 0);
        }

        /// <summary>
        /// This overload ignores Wolfcraft; the build overload applies the rank cut.
        /// </summary>
        public double PounceCooldown(bool packHunt)
        {
            return packHunt ? _c.PackHuntPounceCooldown : _c.PounceCooldown;
        }

        public double PounceCooldown(RangerBuild b, bool packHunt)
        {
            // Wolfcraft shortens the normal cooldown, not the Pack Hunt one.
            if (packHunt) return _c.PackHuntPounceCooldown;
            // A cut of 0.2 on a 10s cooldown gives 8s.
            return _c.PounceCooldown * (1.0 - WolfcraftCooldownCut(b.WolfcraftRanks));
        }

        public double PackHuntCooldown(RangerBuild b)
        {
            return _c.PackHuntCooldown * (1.0 - WolfcraftCooldownCut(b.WolfcraftRanks));
        }

        public double RescueCooldown(RangerBuild b)
        {
            // The Alpha's Bond reduction is subtracted after the specialization picks the base,
            // then floored at 0.
            double v = b.Specialization == "skirmisher" ? _c.RunnerRescueCooldown : _c.RescueCooldown;
            if (b.Refinement == "alphas_bond")
                v -= _c.AlphasBondRescueReduction;
            return Math.Max(0.0, v);
        }

        /// <summary>Packmate recalls a wolf left behind: idle long enough and too far away.</summary>
        public bool PackmateShouldRecall(RangerBuild b, double idleSeconds, float wolfDistance)
        {
            // Idle time counts once it reaches the limit (>=), but distance must be strictly past
            // the recall distance (>).
            return b.Packmate && idleSeconds >= _c.PackmateIdleSeconds
                && wolfDistance > _c.PackmateRecallDistance;
        }

        /// <summary>Whether a Rescue will fire at all. Bosses are never rescued from.</summary>
        public bool RescueEligible(float playerHealthFraction, float enemyDistance, bool enemyTargetsPlayer,
                                   float wolfDistance, bool boss)
        {
            // Every condition must hold. Health must be strictly below the fraction; both distance
            // limits are inclusive.
            return !boss
                && enemyTargetsPlayer
                && playerHealthFraction < _c.RescueHealthFraction
                && enemyDistance <= _c.RescueEnemyRange
                && wolfDistance <= _c.RescueWolfRange;
        }

        /// <summary>Health restored to the Dire Wolf on a marked kill.</summary>
        public float WolfHealOnMarkedKill(RangerBuild b)
        {
            // Alpha's Bond adds a flat amount on top of the base heal; it is not a multiplier.
            return _c.HuntsRewardIIWolfHeal
                + (b.Refinement == "alphas_bond" ? _c.AlphasBondKillHeal : 0f);
        }

        public float StaminaOnMarkedKill(RangerBuild b)
        {
            return _c.HuntsRewardIIStamina;
        }
    }
}
