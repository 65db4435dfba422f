using System;
using System.Collections.Generic;
using System.Linq;

namespace Retheme.Core
{
    /// <summary>Per-character class progression: class levels, rank promotion, talent choices,
    /// mastery upgrades, rested experience and ultimate cooldowns, with a versioned save format.</summary>
    public sealed class CharacterState
    {
        private readonly ProgressionConfig _cfg;
        private readonly ClassRegistry _registry;
        private readonly Dictionary<string, ClassState> _classes = new Dictionary<string, ClassState>();
        internal const int MaxCapDropLevels = 5;

        public string? ActiveClassId { get; private set; }
        public int ResetCount { get; private set; }
        public long UltimateCooldownEndUnix { get; private set; }

        /// <summary>A new world starts on Mage, preserving the settled single-archetype start.</summary>
        public CharacterState(ProgressionConfig cfg, ClassRegistry? registry = null)
            : this(cfg, registry, "mage") { }

        private CharacterState(ProgressionConfig cfg, ClassRegistry? registry, string? activeId)
        {
            _cfg = cfg ?? throw new ArgumentNullException(nameof(cfg));
            _registry = registry ?? ClassRegistry.Default;
            // Mage starts are given a class state straight away so Active resolves.
            if (activeId is not null) { EnsureClass(activeId); ActiveClassId = activeId; }
        }

        /// <summary>New save with no starter class; the player picks one from the catalogue.</summary>
        public static CharacterState CreateNew(ProgressionConfig cfg, ClassRegistry? registry = null)
            => new CharacterState(cfg, registry, null); // no class yet

        private ClassState EnsureClass(string id)
        {
            if (!_registry.TryGet(id, out var def))
                throw new ArgumentException($"Unknown class '{id}'.", nameof(id));
            if (!_classes.TryGetValue(id, out var cs))
            {
                // A class state is keyed by the definition's upgrades; the spent entries are read
                // by upgrade id.
                cs = new ClassState(def.Upgrades);
                _classes[id] = cs;
            }
            return cs;
        }

        /// <summary>The mage class state, created on first access.</summary>
        public ClassState Mage => EnsureClass("mage");

        /// <summary>Class state for a started class, null otherwise.</summary>
        public ClassState? GetClass(string id)
        {
            if (!_classes.TryGetValue(id, out var cs)) return null;
            return cs;
        }

        /// <summary>Class ids this character has started, in ordinal order.</summary>
        public IEnumerable<string> StartedClasses =>
            _classes.Keys.OrderBy(static k => k, StringComparer.Ordinal);
        public bool HasClass => ActiveClassId is not null;
        /// <summary>
        /// With no class, reads go to one shared empty state so Level, Ceiling and similar stay
        /// callable.
        /// </summary>
        private ClassState Active => ActiveClassId is { } id ? _classes[id] : NoClassState;
        private ClassDefinition ActiveDef
        {
            get
            {
                // Callers must check HasClass first; the fallback only keeps this function non-null.
                _registry.TryGet(ActiveClassId ?? "mage", out var d); return d!;
            }
        }
        private IReadOnlyList<string> RankNamesOf(ClassDefinition d) => d.RankNames ?? _cfg.RankNames;

        /// <summary>Active class state, null when no class has been picked.</summary>
        public ClassState? ActiveState => ActiveClassId is { } id ? _classes[id] : null;

        /// <summary>Active class definition, null when no class has been picked.</summary>
        public ClassDefinition? ActiveDefinition =>
            ActiveClassId is { } id && _registry.TryGet(id, out var d) ? d : null;

        /// <summary>Catalogue entries in declaration order, for class-picker interfaces.</summary>
        public IEnumerable<ClassDefinition> AvailableClasses => _registry.All;
        public string ActiveRankName => ActiveClassId is not null ? RankNamesOf(ActiveDef)[Active.Rank] : "";

        /// <summary>Level of a specific class by id, 1 for classes not yet started.</summary>
        public int LevelOf(string classId) =>
            _classes.TryGetValue(classId, out var cs) ? LevelFor(cs.ClassXp) : 1;

        public int Level => LevelFor(Active.ClassXp);
        /// <summary>
        /// Ceiling is a level, indexed by the active rank.
        /// </summary>
        public int Ceiling => _cfg.RankCeilings[Active.Rank];
        /// <summary>Exactly at the active rank ceiling — the class's total experience has reached
        /// its ceiling. Never true with no class picked.</summary>
        public bool AtCeiling => HasClass && Active.ClassXp >= Threshold(Ceiling);

        /// <summary>Live choice of a class at a tier: empty when unset, when the tier is unknown,
        /// or when the class has not reached the tier's level and rank.</summary>
        public string ActiveChoiceOf(string classId, int tierLevel)
        {
            if (!_classes.TryGetValue(classId, out var cs) || !cs.Choices.TryGetValue(tierLevel, out var stored))
                return "";
            // A class missing from the registry returns its stored value unchecked.
            if (!_registry.TryGet(classId, out var def)) return stored;
            var tier = def.TierAt(tierLevel);
            if (tier is null) return "";
            // A choice belongs to a rank and level the character has reached; a stray saved value
            // cannot switch on early.
            if (LevelFor(cs.ClassXp) < tier.Level || cs.Rank < tier.RequiredRank) return "";
            // While the capstone is lost, the level-20 choice stays stored but reads as empty.
            if (cs.CapstoneLost && tier.Level == ClassDefinition.CapstoneLevel) return "";
            return stored;
        }

        /// <summary>The active class's level-50 pick; empty with no class or while the pick is not live.</summary>
        public string UltimatePick => ActiveClassId is not null ? ActiveChoiceOf(ActiveClassId, ClassDefinition.UltimateLevel) : "";
        /// <summary>True once the active class has reached level 50. Does not imply HasUltimatePick.</summary>
        public bool IsUltimateAvailable => HasClass && Level >= ClassDefinition.UltimateLevel;
        /// <summary>True when the active class is Ranger and the ultimate is available.</summary>
        public bool IsHuntsEndAvailable => ActiveClassId == "ranger" && IsUltimateAvailable;
        /// <summary>True when a live ultimate pick is recorded for the active class.</summary>
        public bool HasUltimatePick => UltimatePick.Length != 0;

        /// <summary>True when the character is at/above level 50, the active class has a tier-50
        /// choice, and no ultimate pick is live yet.</summary>
        public bool UltimatePickPending => IsUltimateAvailable && ActiveDefinition?.TierAt(ClassDefinition.UltimateLevel) is not null && !HasUltimatePick;

        /// <summary>Mastery points the active class can earn at its current rank; 0 with no class.</summary>
        public int MasteryPointLimit
        {
            get
            {
                if (!HasClass) return 0;
                var def = ActiveDef;
                var shape = def.MasteryShape;
                // The fourth upgrade counts only once the class rank reaches the shape's
                // fourth-upgrade rank.
                bool fourthOpen = def.HasFourthUpgrade && Active.Rank >= shape.FourthUpgradeClassRank;
                if (shape.LevelsPerRank is int perRank)
                    return Math.Min(shape.RanksPerUpgrade, Ceiling / perRank) * (fourthOpen ? def.Upgrades.Count : ClassDefinition.UpgradeCount);
                // Rank-based shapes: six points per class rank up to three full upgrades. Example:
                // 5 ranks per upgrade at rank 0 gives 6; at rank 2, 15, plus 5 more with the
                // fourth upgrade open.
                return Math.Min(ClassDefinition.UpgradeCount * shape.RanksPerUpgrade, ProgressionConfig.MasteryPointsPerRank * (Active.Rank + 1))
                    + (fourthOpen ? shape.RanksPerUpgrade : 0);
            }
        }

        /// <summary>Total mastery XP the active class needs to earn every point (sum of the current prices up to MasteryPointLimit).</summary>
        public long MasteryAllowance => Enumerable.Range(0, MasteryPointLimit).Sum(n => (long)PointCost(n));

        /// <summary>True once the active class's mastery XP covers the full allowance.</summary>
        public bool MasteryComplete => Active.MasteryXp >= MasteryAllowance;

        /// <summary>Mastery needed to earn every point of the given class at any rank; used by save
        /// validation. Classes that accept legacy prices also allow the legacy allowance.</summary>
        private long MasteryAllowanceAnyRank(ClassDefinition def)
        {
            long anyRank = Enumerable.Range(0, def.MasteryPointCap).Sum(n => (long)_cfg.MasteryPointCost(def, n));
            return def.MasteryShape.AcceptsLegacyPrices
                ? Math.Max(anyRank, ProgressionConfig.LegacyMasteryAllowance) : anyRank;
        }

        /// <summary>Points the active class has earned, capped at MasteryPointLimit.</summary>
        public int PointsEarned => HasClass ? Math.Min(PointsFor(ActiveDef, Active.MasteryXp), MasteryPointLimit) : 0;
        /// <summary>
        /// Never negative; spending can outlast earnings when the limit drops.
        /// </summary>
        public int PointsAvailable => Math.Max(0, PointsEarned - Active.SpentTotal);
        /// <summary>True when the capstone drop rule (at the cap with its talent unset) has claimed it. False with no class.</summary>
        public bool CapstoneLost => HasClass && Active.CapstoneLost;

        /// <summary>Live talent choice for the active class and the requested tier.</summary>
        public string ActiveChoice(int tierLevel) => ActiveClassId is not null ? ActiveChoiceOf(ActiveClassId, tierLevel) : "";

        /// <summary>Rested experience currently banked (0..cap).</summary>
        public int RestedPool { get; private set; }
        /// <summary>Unix seconds of the last logout, 0 while online.</summary>
        public long LogoutUnix { get; private set; }
        /// <summary>Maximum banked rested experience: RestedCapLevels times the current level's cost.</summary>
        public int RestedCap => (int)Math.Min(int.MaxValue, Math.Round(_cfg.RestedCapLevels * (double)_cfg.CostForLevel(Level)));
        /// <summary>Current mastery reset price, in coins.</summary>
        public int NextResetPrice => _cfg.ResetPrices[Math.Min(ResetCount, _cfg.ResetPrices.Length - 1)];

        /// <summary>Price for the 0-based mastery point ordinal — the active class definition's own price when a class is picked, the mage definition's otherwise.</summary>
        public int PointCost(int n) => _cfg.MasteryPointCost(ActiveDefinition ?? MageCatalog.Definition, n);

        /// <summary>Progress bar toward the next point: experience banked past the
        /// earned points, and the next point's price — (0,0) when at the allowance cap.</summary>
        public (long cost, long price) MasteryPointProgress
        {
            get
            {
                long banked = 0;
                int n = 0, limit = MasteryPointLimit;
                var xp = Active.MasteryXp;
                // Example: prices 100 then 200, mastery XP 250 gives one point earned and progress
                // (150, 200).
                while (n < limit && banked + PointCost(n) <= xp) { banked += PointCost(n); n++; }
                return n >= limit ? (0, 0) : (xp - banked, PointCost(n));
            }
        }

        private int PointsFor(ClassDefinition def, long masteryXp)
        {
            long banked = 0;
            int n = 0;
            // Points are bought strictly in order; a point counts only when its whole price is
            // covered.
            while (n < def.MasteryPointCap && banked + _cfg.MasteryPointCost(def, n) <= masteryXp) { banked += _cfg.MasteryPointCost(def, n); n++; }
            return n;
        }

        /// <summary>Earned points at base prices, without the ramp. Used only by save validation
        /// for classes that accept legacy prices.</summary>
        internal int PointsForUnramped(long masteryXp)
        {
            long banked = 0;
            int n = 0;
            // A fixed count, independent of any class's MasteryPointCap.
            const int unclampedCap = ProgressionConfig.MasteryPointCap;
            while (n < unclampedCap && banked + _cfg.MasteryPointBaseCost(n) <= masteryXp) { banked += _cfg.MasteryPointBaseCost(n); n++; }
            return n;
        }

        public int LevelFor(int xp)
        {
            int lvl = 1, rem = xp;
            // Level stops at 80 whatever XP remains.
            while (lvl < 80 && rem >= _cfg.CostForLevel(lvl)) { rem -= _cfg.CostForLevel(lvl); lvl++; }
            return lvl;
        }

        public int Threshold(int level)
        {
            int sum = 0;
            // XP needed to reach the start of a level; Threshold(1) is 0. Example: costs 100 and
            // 150 give Threshold(3) = 250.
            for (int l = 1; l < level; l++) sum += _cfg.CostForLevel(l);
            return sum;
        }

        public SwitchResult SwitchClass(string classId, bool resting)
        {
            var prev = ActiveClassId;
            // A null id is looked up as empty and reports UnknownClass.
            if (!_registry.TryGet(classId ?? "", out var def))
                return new SwitchResult(false, Failure.UnknownClass, prev, classId);
            if (!resting) return new SwitchResult(false, Failure.NotResting, prev, classId);
            if (classId == prev) return new SwitchResult(false, Failure.AlreadyActive, prev, classId);

            EnsureClass(classId);          // existing class state, or a fresh 1/0/none
            ActiveClassId = classId;       // pointer change only
            // RestedCap follows the active class's level, so a switch to a lower-level class can
            // shrink the pool.
            RestedPool = Math.Min(RestedPool, RestedCap);
            // Switching only moves the pointer; every class keeps its own XP, rank, choices and
            // spending.
            return new SwitchResult(true, Failure.None, prev, classId);
        }

        public long UltimateCooldownSecondsRemaining(DateTimeOffset now)
            => Math.Max(0L, UltimateCooldownEndUnix - Math.Max(0L, now.ToUnixTimeSeconds()));

        /// <summary>Test/admin helper: clear the wall-clock gate.</summary>
        public void ResetUltimateCooldown() { UltimateCooldownEndUnix = 0L; }

        /// <summary>Core unit seam: permit the action only when no cooldown is live; then start one.</summary>
        public bool TryStartUltimateCooldown(int seconds, DateTimeOffset now)
        {
            if (UltimateCooldownSecondsRemaining(now) > 0L) return false;
            // A zero or negative duration records no cooldown at all. Times before 1970 count as
            // 0.
            UltimateCooldownEndUnix = seconds > 0 ? Math.Max(0L, now.ToUnixTimeSeconds()) + seconds : 0L;
            return true;
        }

        /// <summary>Back-compat spelling for the picked level-50 Ranger ultimate.</summary>
        public RangerResult TryHuntsEnd(RangerConfig config, bool validTarget, float eitr, float maxEitr, int arrows, DateTimeOffset now)
            => TryUltimate(config, validTarget, eitr, maxEitr, arrows, now);

        public RangerResult TryUltimate(RangerConfig config, bool validTarget, float eitr, float maxEitr, int arrows, DateTimeOffset now)
        {
            if (!HasClass) return RangerResult.Fail(Failure.NoClass, "hunts_end");
            if (ActiveClassId != "ranger") return RangerResult.Fail(Failure.WrongClass, "hunts_end");
            if (!IsUltimateAvailable || ActiveDefinition?.TierAt(ClassDefinition.UltimateLevel) is null)
                return RangerResult.Fail(Failure.AbilityLocked, "hunts_end");
            var pick = UltimatePick;          // empty while the pick is not live
            if (pick.Length == 0) return RangerResult.Fail(Failure.NoUltimatePick, pick);
            if (!validTarget) return RangerResult.Fail(Failure.NoTarget, pick);
            if (UltimateCooldownSecondsRemaining(now) > 0) return RangerResult.Fail(Failure.UltimateOnCooldown, pick);

            int cost; float eitrCost; int cooldownSeconds;
            var math = new RangerMath(config); // keep all numbers running through RangerMath
            switch (pick)
            {
                case "pack_attack":
                    cost = config.HuntsEndArrowCost; eitrCost = math.HuntsEndEitrCost(maxEitr); cooldownSeconds = config.PackAttackCooldownSeconds; break;
                case "lone_kill":
                    cost = config.LoneKillArrowCost; eitrCost = math.LoneKillEitrCost(maxEitr); cooldownSeconds = config.LoneKillCooldownSeconds; break;
                default: return RangerResult.Fail(Failure.AbilityLocked, pick);
            }
            // A negative arrow cost counts as free.
            cost = Math.Max(0, cost);
            // Written as a negated comparison so a NaN eitr value also fails.
            if (!(eitr >= eitrCost)) return RangerResult.Fail(Failure.NotEnoughEitr, pick);
            if (arrows < cost) return RangerResult.Fail(Failure.NotEnoughArrows, pick);
            // Cooldown was already checked above; it is started only after every resource check
            // passes, so a failed attempt leaves no cooldown running.
            if (!TryStartUltimateCooldown(cooldownSeconds, now)) return RangerResult.Fail(Failure.UltimateOnCooldown, pick);
            // Costs are reported for the caller to apply; nothing is deducted from eitr or arrows
            // here.
            return new RangerResult(true, Failure.None, pick, eitrCost, cost, 0f, 0f, 0f, 0);
        }

        public UltimateResult TryBerserkerUltimate(BerserkerConfig config, DateTimeOffset now)
        {
            if (!HasClass) return UltimateResult.Fail(Failure.NoClass, "");
            if (ActiveClassId != "berserker") return UltimateResult.Fail(Failure.WrongClass, "");
            if (!IsUltimateAvailable || ActiveDefinition?.TierAt(ClassDefinition.UltimateLevel) is null) return UltimateResult.Fail(Failure.AbilityLocked, "");
            var pick = UltimatePick;
            if (pick.Length == 0) return UltimateResult.Fail(Failure.NoUltimatePick, "");
            if (UltimateCooldownSecondsRemaining(now) > 0) return UltimateResult.Fail(Failure.UltimateOnCooldown, pick);
            // -1 marks a pick this class does not recognise; a negative configured cooldown is
            // also read as locked.
            int cooldown = pick == "bloodbath" ? config.BloodbathCooldownSeconds : pick == "last_stand" ? config.LastStandCooldownSeconds : -1;
            if (cooldown < 0) return UltimateResult.Fail(Failure.AbilityLocked, pick);
            if (!TryStartUltimateCooldown(cooldown, now)) return UltimateResult.Fail(Failure.UltimateOnCooldown, pick);
            return new UltimateResult(true, Failure.None, pick, cooldown, 0f);
        }

        public UltimateResult TryWarriorUltimate(WarriorConfig config, DateTimeOffset now)
        {
            if (!HasClass) return UltimateResult.Fail(Failure.NoClass, "");
            if (ActiveClassId != "warrior") return UltimateResult.Fail(Failure.WrongClass, "");
            if (!IsUltimateAvailable || ActiveDefinition?.TierAt(ClassDefinition.UltimateLevel) is null) return UltimateResult.Fail(Failure.AbilityLocked, "");
            var pick = UltimatePick;
            if (pick.Length == 0) return UltimateResult.Fail(Failure.NoUltimatePick, "");
            if (UltimateCooldownSecondsRemaining(now) > 0) return UltimateResult.Fail(Failure.UltimateOnCooldown, pick);
            int cooldown = pick == "shield_wall" ? config.ShieldWallCooldownSeconds : pick == "warlord" ? config.WarlordCooldownSeconds : -1;
            if (cooldown < 0) return UltimateResult.Fail(Failure.AbilityLocked, pick);
            if (!TryStartUltimateCooldown(cooldown, now)) return UltimateResult.Fail(Failure.UltimateOnCooldown, pick);
            return new UltimateResult(true, Failure.None, pick, cooldown, 0f);
        }

        /// <summary>Necromancer ultimate cooldown seam (Lich Form / Final Oath).</summary>
        public UltimateResult TryNecromancerUltimate(NecromancerConfig config, DateTimeOffset now)
        {
            if (!HasClass) return UltimateResult.Fail(Failure.NoClass, "");
            if (ActiveClassId != "necromancer") return UltimateResult.Fail(Failure.WrongClass, "");
            if (!IsUltimateAvailable || ActiveDefinition?.TierAt(ClassDefinition.UltimateLevel) is null)
                return UltimateResult.Fail(Failure.AbilityLocked, "");
            var pick = UltimatePick;
            if (pick.Length == 0) return UltimateResult.Fail(Failure.NoUltimatePick, "");
            if (UltimateCooldownSecondsRemaining(now) > 0) return UltimateResult.Fail(Failure.UltimateOnCooldown, pick);
            int cooldown = pick == "lich_form" ? config.LichCooldownSeconds :
                pick == "final_oath" ? config.FinalOathCooldownSeconds : -1;
            if (cooldown < 0) return UltimateResult.Fail(Failure.AbilityLocked, pick);
            if (!TryStartUltimateCooldown(cooldown, now)) return UltimateResult.Fail(Failure.UltimateOnCooldown, pick);
            return new UltimateResult(true, Failure.None, pick, cooldown, 0f);
        }

        /// <summary>Mage ultimate cooldown seam.</summary>
        public UltimateResult TryMageUltimate(MageConfig config, float eitr, float maxEitr, DateTimeOffset now)
        {
            if (!HasClass) return UltimateResult.Fail(Failure.NoClass, "");
            if (ActiveClassId != "mage") return UltimateResult.Fail(Failure.WrongClass, "");
            if (!IsUltimateAvailable || ActiveDefinition?.TierAt(ClassDefinition.UltimateLevel) is null)
                return UltimateResult.Fail(Failure.AbilityLocked, "");
            var pick = UltimatePick;
            if (pick.Length == 0) return UltimateResult.Fail(Failure.NoUltimatePick, "");
            if (UltimateCooldownSecondsRemaining(now) > 0) return UltimateResult.Fail(Failure.UltimateOnCooldown, pick);
            int cooldown = pick == "cataclysm" ? config.CataclysmCooldownSeconds :
                pick == "avatar" ? config.AvatarCooldownSeconds : -1;
            if (cooldown < 0) return UltimateResult.Fail(Failure.AbilityLocked, pick);
            // Only Cataclysm costs eitr, as a fraction of max eitr with both floored at 0.
            // Example: fraction 0.4, max 200 gives 80.
            float eitrCost = pick == "cataclysm" ? Math.Max(0f, config.CataclysmEitrFraction) * Math.Max(0f, maxEitr) : 0f;
            if (eitr < eitrCost) return UltimateResult.Fail(Failure.NotEnoughEitr, pick);
            if (!TryStartUltimateCooldown(cooldown, now)) return UltimateResult.Fail(Failure.UltimateOnCooldown, pick);
            return new UltimateResult(true, Failure.None, pick, cooldown, eitrCost);
        }

        /// <summary>Routes combat experience: class XP up to the rank ceiling first, then mastery
        /// debt repayment, then mastery XP up to the allowance; the rest is reported as overflow.</summary>
        public XpRouting GrantCombatXp(int amount)
        {
            // Negative grants are rejected; zero passes through and routes nothing.
            if (amount < 0) throw new ArgumentOutOfRangeException(nameof(amount));
            // With no class picked, the whole amount is reported as overflow and nothing is
            // stored.
            if (!HasClass) return new XpRouting(0, 0, amount, 0, false);
            var cs = Active;
            int oldLevel = Level, oldPoints = PointsEarned;
            // Class XP may only fill up to the start of the rank-ceiling level. Example: ceiling
            // threshold 1000, class XP 900, amount 300, debt 50, allowance room 100 gives class
            // 100, repaid 50, mastery 100, overflow 50.
            int roomClass = Math.Max(0, Threshold(Ceiling) - cs.ClassXp);
            int classShare = Math.Min(amount, roomClass);
            int left = amount - classShare;

            // Repaying mastery debt is deliberately not bounded by the remaining allowance room.
            int repaid = (int)Math.Min(left, cs.MasteryDebt);
            cs.MasteryDebt -= repaid;
            // The death counter that grows each debt is cleared only when the debt reaches zero,
            // matching the rule Decode enforces that debt and deaths are zero together.
            if (cs.MasteryDebt == 0) cs.MasteryDebtDeaths = 0;
            left -= repaid;

            long roomMastery = Math.Max(0L, MasteryAllowance - cs.MasteryXp);
            int masteryShare = (int)Math.Min(left, roomMastery);
            cs.ClassXp += classShare;
            cs.MasteryXp += masteryShare;
            // Climbing back to level 20 restores a capstone lost to the drop rule.
            if (cs.CapstoneLost && LevelFor(cs.ClassXp) >= ClassDefinition.CapstoneLevel) cs.CapstoneLost = false;
            // Points and level are read after the XP is stored, so both deltas reflect this grant.
            return new XpRouting(classShare, masteryShare, left - masteryShare, PointsEarned - oldPoints, Level > oldLevel, repaid);
        }

        /// <summary>Replaces progress for deterministic tests, bypassing ordinary gain rules.</summary>
        public void SetProgressForTesting(int level, long masteryXp)
        {
            if (!HasClass) return;
            Active.ClassXp = Threshold(Math.Max(1, Math.Min(level, Ceiling)));
            Active.MasteryXp = Math.Max(0L, Math.Min(masteryXp, MasteryAllowance));
        }

        public KillXpResult GrantKillXp(int amount)
        {
            if (amount < 0) throw new ArgumentOutOfRangeException(nameof(amount));
            int bonus = 0;
            if (HasClass && _cfg.RestedEnabled && RestedPool > 0 && amount > 0)
            {
                int roomClass = Math.Max(0, Threshold(Ceiling) - Active.ClassXp);
                // A multiplier below 1 counts as 1, giving no bonus; the bonus is floored to whole
                // XP.
                double eligibleBonus = Math.Floor(amount * (Math.Max(1d, _cfg.RestedMultiplier) - 1d));
                // Rested bonus only fills class room left after the base amount, so it never
                // spills into debt or mastery. Example: amount 100, multiplier 2, pool 60, room
                // 130 gives a bonus of 30.
                bonus = (int)Math.Min(Math.Min(RestedPool, eligibleBonus), Math.Max(0, roomClass - amount));
            }
            int total = amount + bonus;
            var routing = GrantCombatXp(total);
            // The pool is charged only for the bonus actually granted.
            RestedPool -= bonus;
            return new KillXpResult(routing, bonus);
        }

        public void StampLogout(DateTimeOffset now) { LogoutUnix = Math.Max(0L, now.ToUnixTimeSeconds()); }

        /// <summary>Applies elapsed logged-out hours once; resumes from zero at login. Returns gain.</summary>
        public int ApplyOfflineAccrual(DateTimeOffset now)
        {
            if (LogoutUnix <= 0) return 0;
            long elapsed = now.ToUnixTimeSeconds() - LogoutUnix;
            // The stamp is cleared before the other checks, so a logout is applied at most once
            // even when it earns nothing.
            LogoutUnix = 0;
            if (!HasClass || !_cfg.RestedEnabled || elapsed <= 0 || AtCeiling) return 0;
            // Example: 10 hours away, 0.05 accrual per hour, level cost 1000 gives 500.
            double gain = Math.Floor(elapsed / 3600d * _cfg.RestedAccrualPerHour * _cfg.CostForLevel(Level));
            int cap = RestedCap, before = RestedPool;
            // The pool never shrinks here, even if it already sits above the cap; otherwise it
            // rises to at most the cap.
            RestedPool = (int)Math.Max(before, Math.Min(cap, before + Math.Min(gain, cap)));
            return RestedPool - before;
        }

        /// <summary>
        /// Passes the Unix epoch as the time, so any stored ultimate cooldown end above zero counts
        /// as live and blocks a level-50 change.
        /// </summary>
        public CommandResult SelectTalent(int tierLevel, string option, bool resting)
            => SelectTalent(tierLevel, option, resting, DateTimeOffset.UnixEpoch);

        public CommandResult SelectTalent(int tierLevel, string option, bool resting, DateTimeOffset now)
        {
            if (!HasClass) return CommandResult.Fail(Failure.NoClass);
            var tier = ActiveDef.TierAt(tierLevel);
            if (tier is null || !tier.Options.Contains(option)) return CommandResult.Fail(Failure.UnknownOption);
            if (!resting) return CommandResult.Fail(Failure.NotResting);
            if (Active.Rank < tier.RequiredRank || Level < tier.Level) return CommandResult.Fail(Failure.LockedOption);
            if (!ActiveDef.IsOptionAvailable(Active.Choices, tierLevel, option)) return CommandResult.Fail(Failure.LockedOption);
            // The level-50 pick cannot be swapped while its cooldown runs.
            if (tierLevel == ClassDefinition.UltimateLevel && UltimateCooldownSecondsRemaining(now) > 0) return CommandResult.Fail(Failure.UltimateOnCooldown);
            // Stored before the cascade below, because later tiers are checked against the new set
            // of choices.
            Active.Choices[tierLevel] = option;
            // Changing an earlier choice can make later choices unavailable.
            foreach (var later in ActiveDef.Tiers)
                if (later.Level > tierLevel && Active.Choices.TryGetValue(later.Level, out var old)
                    && !ActiveDef.IsOptionAvailable(Active.Choices, later.Level, old)) Active.Choices.Remove(later.Level);
            return CommandResult.Success();
        }

        public CommandResult PurchaseMastery(string upgradeId, bool resting)
        {
            if (!HasClass) return CommandResult.Fail(Failure.NoClass);
            if (!ActiveDef.Upgrades.Contains(upgradeId)) return CommandResult.Fail(Failure.UnknownOption);
            if (!resting) return CommandResult.Fail(Failure.NotResting);
            int currentRank = Active.Spent[upgradeId];
            int nextRank = currentRank + 1;
            if (nextRank > ActiveDef.MasteryRanksPerUpgrade) return CommandResult.Fail(Failure.MaxedUpgrade);
            // Purchases are gated on the live level; save replay uses the rank's ceiling level
            // instead.
            if (!CanBuyMasteryRank(ActiveDef, ActiveDef.UpgradeIndex(upgradeId), nextRank, Active.Rank, Level))
                return CommandResult.Fail(Failure.RankGate);
            // Points are checked last, so gate failures are reported ahead of a point shortage.
            if (PointsAvailable < 1) return CommandResult.Fail(Failure.NoPointAvailable);
            Active.Spent[upgradeId] = nextRank;
            return CommandResult.Success();
        }

        /// <summary>Shared mastery gates for purchase and save replay: the fourth upgrade opens at
        /// its class's fourth-upgrade rank; level-based shapes gate each rank by level, the others
        /// by class rank.</summary>
        private static bool CanBuyMasteryRank(ClassDefinition def, int upgradeIndex, int upgradeRank, int classRank, int level)
        {
            var shape = def.MasteryShape;
            // Upgrade indexes 3 and above are the fourth upgrade, opened by class rank.
            if (upgradeIndex >= ClassDefinition.UpgradeCount && classRank < shape.FourthUpgradeClassRank)
                return false;
            if (shape.LevelsPerRank is int perRank)
                return level >= upgradeRank * perRank;
            // Past its rank gate, the fourth upgrade has no per-rank requirement.
            return upgradeIndex >= ClassDefinition.UpgradeCount || classRank >= ClassDefinition.RequiredClassRank(upgradeIndex, upgradeRank);
        }

        public CommandResult ResetMastery(bool resting, IInventory inventory)
        {
            if (!HasClass) return CommandResult.Fail(Failure.NoClass);
            if (!resting) return CommandResult.Fail(Failure.NotResting);
            if (Active.SpentTotal == 0) return CommandResult.Fail(Failure.NothingToReset);
            int price = NextResetPrice;
            if (price > 0)
            {
                // Counted first so a short purchase fails without touching the inventory; a failed
                // removal is also reported as short.
                if (inventory.Count(_cfg.CoinItem) < price) return CommandResult.Fail(Failure.InsufficientCoins);
                if (!inventory.Remove(_cfg.CoinItem, price)) return CommandResult.Fail(Failure.InsufficientCoins);
            }
            // Keys are copied first because values cannot be written while the dictionary is being
            // enumerated.
            foreach (var key in Active.Spent.Keys.ToList()) Active.Spent[key] = 0;
            // The reset count is shared by every class, so prices climb across all of them.
            // Mastery XP is kept; only spending is cleared.
            ResetCount++;
            return CommandResult.Success();
        }

        public Failure PromotionBlocker(IInventory inventory, bool resting = true)
        {
            if (!HasClass) return Failure.NoClass;
            if (!resting) return Failure.NotResting;
            // Ranks run to the trophy count, so RankCeilings and rank names need one more entry
            // than PromotionTrophies.
            if (Active.Rank >= _cfg.PromotionTrophies.Length) return Failure.AlreadyMaxRank;
            if (!AtCeiling) return Failure.NotAtCeiling;
            // Each rank is left with its own trophy.
            if (inventory.Count(_cfg.PromotionTrophies[Active.Rank]) < 1) return Failure.MissingTrophy;
            return Failure.None;
        }

        /// <summary>What promotion would do right now, nothing consumed. Null when no class is
        /// active or already at the terminal rank. Blocker matches PromotionBlocker exactly.</summary>
        public PromotionPreview? PreviewPromotion(IInventory inventory, bool resting = true)
        {
            if (!HasClass || Active.Rank >= _cfg.PromotionTrophies.Length) return null;
            int from = Active.Rank, to = from + 1;
            var def = ActiveDef;
            var names = RankNamesOf(def);
            // The lowest-level tier that the new rank unlocks, if any.
            var nextTier = def.Tiers.Where(t => t.RequiredRank == to).OrderBy(t => t.Level).FirstOrDefault();
            return new PromotionPreview(
                trophy: _cfg.PromotionTrophies[from],
                held: inventory.Count(_cfg.PromotionTrophies[from]),
                fromRank: from, toRank: to,
                fromName: names[from], toName: names[to],
                requiredLevel: Ceiling, newCeiling: _cfg.RankCeilings[to],
                unlocksTierLevel: nextTier?.Level,
                blocker: PromotionBlocker(inventory, resting));
        }

        public bool AtSliceTerminal => HasClass && Active.Rank >= _cfg.PromotionTrophies.Length && AtCeiling;

        /// <summary>Consumes the current rank's trophy and raises the rank.</summary>
        public CommandResult Promote(IInventory inventory, bool resting = true)
        {
            var blocker = PromotionBlocker(inventory, resting);
            if (blocker != Failure.None) return CommandResult.Fail(blocker);
            // Removal can still fail after the count check; the rank then stays unchanged.
            if (!inventory.Remove(_cfg.PromotionTrophies[Active.Rank], 1)) return CommandResult.Fail(Failure.MissingTrophy);
            Active.Rank++;
            return CommandResult.Success();
        }

        public int ApplyDeathPenalty(float fraction = 0.5f)
        {
            if (fraction < 0f || fraction > 1f) throw new ArgumentOutOfRangeException(nameof(fraction));
            if (!HasClass) return 0;
            int level = Level;
            // At the level of the last rank ceiling, no XP is lost; a mastery debt is added
            // instead.
            if (level == _cfg.RankCeilings[_cfg.RankCeilings.Length - 1]) { AddMasteryDebt(); return 0; }
            // XP never drops below the start of the previous level, so one death costs at most a
            // level's worth. At level 1 the floor is 0.
            // Nor below one level under the rank's required level or under any held choice's tier,
            // so a saved rank and its choices stay loadable; a floor never raises XP.
            int floorLevel = Active.Rank > 0 ? _cfg.RankCeilings[Active.Rank - 1] - 1 : 1;
            foreach (var t in ActiveDef.Tiers)
                if (Active.Choices.ContainsKey(t.Level) && !(Active.CapstoneLost && ReferenceEquals(t, ActiveDef.Capstone)))
                    floorLevel = Math.Max(floorLevel, t.Level - 1);
            int termStart = Math.Min(Active.ClassXp, Threshold(Math.Max(1, Math.Max(level - 1, floorLevel))));
            // The tiny subtraction lets a product within 1e-9 above a whole number round down to
            // it. Example: cost 1000, fraction 0.5 gives 500.
            int penalty = (int)Math.Ceiling(_cfg.CostForLevel(level) * (double)fraction - 0.000000001);
            int before = Active.ClassXp;
            int result = Math.Max(termStart, before - penalty);
            int loss = before - result;
            Active.ClassXp = result;
            return loss;
        }

        /// <summary>The penalty at the top rank ceiling: half the next point's price becomes a mastery
        /// debt. Each earlier death in the run grows it ×1.1, up to ×2; the death counter is saved and
        /// clears only when the debt is cleared.</summary>
        private void AddMasteryDebt()
        {
            var cs = Active;
            // Priced at the next point to be earned, or the last point once all are earned.
            int pointsIndex = Math.Min(PointsEarned, MasteryPointLimit - 1);
            decimal multiplier = 1m;
            // Grows ×1.1 per earlier death up to ×2, reached at the eighth. Example: price 400
            // after two deaths gives ceiling(400 × 0.5 × 1.21) = 242.
            for (int i = 0; i < cs.MasteryDebtDeaths && multiplier < 2m; i++) multiplier = Math.Min(2m, multiplier * 1.1m);
            long due = (long)Math.Ceiling(PointCost(pointsIndex) * 0.5m * multiplier);
            if (due <= 0) return;
            // Saturates at long.MaxValue instead of overflowing.
            cs.MasteryDebt += Math.Min(due, long.MaxValue - cs.MasteryDebt);
            if (cs.MasteryDebtDeaths < int.MaxValue) cs.MasteryDebtDeaths++;
        }

        // Exact versioned record. rt2 is the single-mage format; rt3 holds class records; rt4 adds
        // one flag per class record; rt5 adds persisted mastery debt fields; rt6 adds the ultimate
        // cooldown end immediately before the class records.
        public string Encode()
        {
            bool anyDebt = _classes.Values.Any(c => c.MasteryDebt > 0);
            bool anyLost = _classes.Values.Any(c => c.CapstoneLost);
            bool hasCd = UltimateCooldownEndUnix != 0L;
            // A cooldown forces the debt fields too, since rt6 records share the rt5 layout of
            // nine fields.
            bool writeDebtFields = anyDebt || hasCd;
            bool legacyActive = ActiveClassId == "mage";
            // The compact rt2 line is only written when Mage is the sole, active class with no
            // flag, debt or cooldown.
            if (legacyActive && _classes.Count == 1 && !anyLost && !writeDebtFields)
            {
                var m = _classes["mage"];
                var spentList = string.Join(",", MageCatalog.Upgrades.Select(u => m.Spent[u]));
                var choicesList = ChoiceList(MageCatalog.Definition, m);
                return $"rt2|{ResetCount}|{m.ClassXp}|{m.Rank}|{m.MasteryXp}|{spentList}|{choicesList}|{RestedPool}|{LogoutUnix}";
            }
            // Ordinal order keeps the output identical for the same state.
            var records = _classes
                .OrderBy(static kv => kv.Key, StringComparer.Ordinal)
                .Select(kv =>
                {
                    _registry.TryGet(kv.Key, out var def);
                    var cs = kv.Value;
                    // Every stored class id passed the registry check in EnsureClass, so the
                    // definition is present.
                    var spentList = string.Join(",", def!.Upgrades.Select(u => cs.Spent[u]));
                    var choicesList = ChoiceList(def, cs);
                    var record = $"{kv.Key}:{cs.ClassXp}:{cs.Rank}:{cs.MasteryXp}:{spentList}:{choicesList}";
                    // The flag field must appear whenever debt fields follow, since Decode reads
                    // field 6 as the flag in rt4 and later.
                    if (anyLost || writeDebtFields) record += cs.CapstoneLost ? ":L" : ":";
                    if (writeDebtFields) record += $":{kv.Value.MasteryDebt}:{kv.Value.MasteryDebtDeaths}";
                    return record;
                });
            // Version and record layout must match: rt5 and rt6 expect nine fields per record, rt4
            // seven, rt3 six.
            string verStr = hasCd ? "rt6" : anyDebt ? "rt5" : anyLost ? "rt4" : "rt3";
            // The active id is written empty when no class is picked; ids and choices must not
            // contain the separators | ; : or ,.
            string head = $"{verStr}|{ResetCount}|{RestedPool}|{LogoutUnix}|{ActiveClassId ?? ""}";
            if (hasCd) head += $"|{UltimateCooldownEndUnix}";
            return head + "|" + string.Join(";", records);
        }

        /// <summary>Choices in tier order; unpicked gaps are empty, and trailing empties past the
        /// fifth entry are dropped.</summary>
        private static string ChoiceList(ClassDefinition def, ClassState c)
        {
            var items = def.Tiers.Select(t => c.Choices.TryGetValue(t.Level, out var v) ? v : "").ToList();
            while (items.Count > ClassDefinition.RequiredTierCount && items[items.Count - 1] == "") items.RemoveAt(items.Count - 1);
            return string.Join(",", items);
        }

        private static readonly ClassState NoClassState = new ClassState();

        public static CharacterState Decode(string text, ProgressionConfig cfg, ClassRegistry? registry = null)
        {
            var p = text.Split('|');
            // && binds tighter than ||, so each version is matched with its own field count.
            if (p.Length == 6 && (p[0] == "rt3" || p[0] == "rt4" || p[0] == "rt5")
                || p.Length == 7 && p[0] == "rt6")
                return DecodeClassRecords(p, cfg, registry);
            bool isLegacyRt2 = p.Length == 9 && p[0] == "rt2";
            // rt1 is the seven-field mage line without rested fields, which stay at zero.
            if (!isLegacyRt2 && (p.Length != 7 || p[0] != "rt1")) throw new FormatException("Unsupported save version.");

            // The public constructor supplies the active mage class these legacy lines describe.
            var s = new CharacterState(cfg, registry); // mage default, comes with a mage class
            if (!int.TryParse(p[1], out int reset) || reset < 0) throw new FormatException("Bad reset count.");
            s.ResetCount = reset;
            s.LoadClassRecord("mage", p[2], p[3], p[4], p[5], p[6]);
            if (isLegacyRt2) s.LoadRested(p[7], p[8]);
            return s;
        }

        /// <summary>Class records (classId : classXp : rank : mastery : spent : choices), any number of classes.</summary>
        private static CharacterState DecodeClassRecords(string[] p, ProgressionConfig cfg, ClassRegistry? registry)
        {
            bool isRt6 = p[0] == "rt6";
            bool isRt5 = p[0] == "rt5" || isRt6;
            bool isRt4 = p[0] == "rt4" || isRt5;
            int recParts = isRt5 ? 9 : isRt4 ? 7 : 6;
            // Starts with no class, so only classes present in the records exist after loading.
            var stored = CreateNew(cfg, registry);
            if (!int.TryParse(p[1], out int reset) || reset < 0) throw new FormatException("Bad reset count.");
            stored.ResetCount = reset;
            if (isRt6)
            {
                if (!long.TryParse(p[5], out long cdEnd) || cdEnd < 0L) throw new FormatException("Bad ultimate cooldown end.");
                stored.UltimateCooldownEndUnix = cdEnd;
            }
            var classPart = p[isRt6 ? 6 : 5];
            HashSet<string> seen = new HashSet<string>();
            // An empty class section is a save with no classes.
            if (classPart.Length > 0)
                foreach (var record in classPart.Split(';'))
                {
                    var f = record.Split(':');
                    if (f.Length != recParts) throw new FormatException("Bad class record.");
                    if (isRt4 && f[6] != "" && f[6] != "L") throw new FormatException("Bad class flag.");
                    if (!seen.Add(f[0])) throw new FormatException("Duplicate class.");
                    if (!stored._registry.TryGet(f[0], out _)) throw new FormatException("Unknown class.");
                    stored.LoadClassRecord(f[0], f[1], f[2], f[3], f[4], f[5], isRt4 && f[6] == "L");
                    if (isRt5)
                    {
                        if (!long.TryParse(f[7], out long debt) || debt < 0) throw new FormatException("Bad mastery debt.");
                        if (!int.TryParse(f[8], out int deaths) || deaths < 0 || (debt == 0) != (deaths == 0))
                            throw new FormatException("Bad mastery debt death count.");
                        var cs = stored._classes[f[0]];
                        cs.MasteryDebt = debt; cs.MasteryDebtDeaths = deaths;
                    }
                }
            if (!string.IsNullOrEmpty(p[4]))
            {
                // Active class must exist in the records (otherwise state is not reconstructible).
                if (!stored._classes.ContainsKey(p[4])) throw new FormatException("Active class has no record.");
                // Set after all records load so the check above can see every class.
                stored.ActiveClassId = p[4];
            }
            // Loaded last, because the pool is clamped to a cap that depends on the active class's
            // level.
            stored.LoadRested(p[2], p[3]);
            return stored;
        }

        /// <summary>One class record. Restores the lifetime state only — rank, XP, mastery, spent
        /// columns, choices — and rejects values the rules could not have produced.</summary>
        private void LoadClassRecord(string id, string xpText, string rankText, string masteryText, string spentText, string choicesText, bool lost = false)
        {
            if (!_registry.TryGet(id, out var def)) throw new FormatException("Unknown class.");
            var cs = EnsureClass(id);
            if (!int.TryParse(xpText, out int xp) || xp < 0) throw new FormatException("Bad class XP.");
            if (!int.TryParse(rankText, out int rank) || rank < 0 || rank >= _cfg.RankCeilings.Length) throw new FormatException("Bad rank.");
            if (!long.TryParse(masteryText, out long mastery) || mastery < 0) throw new FormatException("Bad mastery XP.");
            // Assigned before the checks below; any failure throws out of Decode, so the
            // half-loaded state is never returned.
            cs.ClassXp = xp; cs.Rank = rank; cs.MasteryXp = mastery; cs.CapstoneLost = lost;

            // XP may reach the start of the rank-ceiling level but not pass it.
            if (xp > Threshold(_cfg.RankCeilings[rank])) throw new FormatException("XP above rank ceiling.");
            var capstone = def.Capstone;
            if (lost)
            {
                if (rank < capstone.RequiredRank) throw new FormatException("Capstone marker without the capstone rank.");
                // A lost-capstone marker fits only XP from five levels below the capstone level up
                // to just under it.
                if (xp >= Threshold(capstone.Level)) throw new FormatException("Capstone marker at the cap.");
                if (xp < Threshold(capstone.Level - MaxCapDropLevels)) throw new FormatException("Capstone marker too far below the cap.");
            }
            else if (rank > 0 && xp < Threshold(Math.Max(1, _cfg.RankCeilings[rank - 1] - 1))) throw new FormatException("Rank without the level it requires.");
            if (mastery > MasteryAllowanceAnyRank(def)) throw new FormatException("Mastery above allowance.");
            int level = LevelFor(xp);
            // One entry per upgrade of the class, or the older three-entry format.
            var spentParts = spentText.Split(',');
            // A three-entry list is the older format; any fourth upgrade then stays at 0.
            if (spentParts.Length != def.Upgrades.Count && spentParts.Length != 3) throw new FormatException("Bad spent list.");
            for (int i = 0; i < spentParts.Length; i++)
            {
                if (!int.TryParse(spentParts[i], out int o) || o < 0 || o > def.MasteryRanksPerUpgrade) throw new FormatException("Bad spent value.");
                // Gates are replayed at the rank's ceiling level, the most generous level that
                // rank allows.
                if (o > 0 && !CanBuyMasteryRank(def, i, o, rank, _cfg.RankCeilings[rank])) throw new FormatException("Rank gate violated.");
                cs.Spent[def.Upgrades[i]] = o;
            }
            int maxPoints = PointsFor(def, mastery);
            // Classes that accept legacy prices may have spent points earned under either price
            // scheme.
            if (def.MasteryShape.AcceptsLegacyPrices) maxPoints = Math.Max(maxPoints, PointsForUnramped(mastery));
            if (cs.SpentTotal > maxPoints) throw new FormatException("Spent more points than earned.");

            var cp = choicesText.Split(',');
            // Between five entries and one per tier; entry i belongs to the i-th tier.
            if (cp.Length < ClassDefinition.RequiredTierCount || cp.Length > def.Tiers.Count) throw new FormatException("Bad choices.");
            for (int i = 0; i < cp.Length; i++)
            {
                if (cp[i] == "") continue;
                var tier = def.Tiers[i];
                // Older Necromancer saves stored the level-50 pick at index 5 of a 6-entry list;
                // only real level-50 Necromancer ids are moved to that tier.
                if (def.Id == "necromancer" && i == 5 && cp.Length == 6
                    && cp[i] is "lich_form" or "final_oath")
                    tier = def.TierAt(ClassDefinition.UltimateLevel)!;
                if (!tier.Options.Contains(cp[i]) || rank < tier.RequiredRank) throw new FormatException("Invalid choice.");
                // A choice may sit at most one level above the class level; a lost capstone is exempt.
                if (level < tier.Level - 1 && (!lost || !ReferenceEquals(tier, capstone)))
                    throw new FormatException("Choice above the class level.");
                cs.Choices[tier.Level] = cp[i];
            }
            // Drops choices that the loaded set no longer retains.
            foreach (var later in def.Tiers)
                if (cs.Choices.TryGetValue(later.Level, out var old) && !def.IsOptionRetained(cs.Choices, later.Level, old))
                    cs.Choices.Remove(later.Level);
        }

        /// <summary>Validated rested fields: integer pool clamped to the cap, non-negative logout time.</summary>
        private void LoadRested(string poolText, string stampText)
        {
            if (!int.TryParse(poolText, out int pool) || pool < 0) throw new FormatException("Bad rested pool.");
            if (!long.TryParse(stampText, out long stamp) || stamp < 0) throw new FormatException("Bad logout time.");
            // Clamped to the cap for the active class's current level.
            RestedPool = Math.Min(pool, RestedCap);
            LogoutUnix = stamp;
        }
    }
}
