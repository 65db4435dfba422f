/*
 * Models a warrior's build and the live combat rules that read it. WarriorBuild snapshots a
 * character's talent picks and upgrade ranks, gated by level and rank, and WarriorCatalog lists
 * the ids those picks may hold. WarriorMath turns a build and WarriorConfig into pure multipliers
 * and durations. WarriorKit holds the mutable timers: parries and guarded blocks open an opening
 * through OpeningTracker, melee hits read that opening for damage, refunds and cooldown cuts, and
 * the tier-10 maneuver can be undone once. Stamina must be reported through NoteStaminaSpent
 * before any refund can return it, because refunds are drawn from that unrefunded pool.
 */
using System;
using System.Collections.Generic;

namespace Retheme.Core
{
    /// <summary>One adventurer's Warrior commitments.</summary>
    public sealed class WarriorBuild
    {
        public int Level { get; }
        public int Rank { get; }
        public string Emphasis { get; }
        public string Specialization { get; }
        public string Active10 { get; }
        public string Refinement { get; }
        public string Capstone { get; }
        public string Ultimate { get; }
        public int EnduranceRanks { get; }
        public int SteadyHandsRanks { get; }
        public int ExactingEyeRanks { get; }

        public WarriorBuild(int level, int rank,
                            IReadOnlyDictionary<int, string> choices,
                            IReadOnlyDictionary<string, int> spent)
        {
            // Level is clamped to at least 1 and Rank to at least 0, so negative or zero input
            // still gives a usable build.
            Level = Math.Max(1, level);
            Rank = Math.Max(0, rank);
            // A tier's pick counts only when both the rank and the level reach it; otherwise it
            // reads as "". For example, at level 25 with rank 1 a stored tier-20 choice still
            // leaves Capstone empty, because it needs rank 2. The Ultimate at tier 50 needs level
            // 50 and no rank.
            string Choice(int tier, int needRank)
                => Rank >= needRank && Level >= tier && choices.TryGetValue(tier, out var c) ? c : "";
            Emphasis = Choice(1, 0);
            Specialization = Choice(5, 0);
            Active10 = Choice(10, 1);
            Refinement = Choice(15, 1);
            Capstone = Choice(20, 2);
            Ultimate = Choice(50, 0);
            // A missing upgrade id gives 0. Stored values are clamped to the range 0 to
            // ProgressionConfig.RanksPerUpgrade.
            int Ranks(string id) => spent.TryGetValue(id, out int v) ? Math.Max(0, Math.Min(ProgressionConfig.RanksPerUpgrade, v)) : 0;
            EnduranceRanks = Ranks("endurance");
            SteadyHandsRanks = Ranks("steady_hands");
            ExactingEyeRanks = Ranks("exacting_eye");
        }

        /// <summary>
        /// Returns null whenever the active class is not the warrior, so callers must check for
        /// null before they use the build.
        /// </summary>
        public static WarriorBuild From(CharacterState s) =>
            s.ActiveClassId != WarriorCatalog.Id
                ? null
                : new WarriorBuild(s.Level, s.ActiveState.Rank,
                                   s.ActiveState.Choices, s.ActiveState.Spent);
    }

    /// <summary>Warrior's first rebuilt catalog.</summary>
    public static class WarriorCatalog
    {
        public const string Id = "warrior";
        public const string ShieldWallId = "shield_wall";
        public const string WarlordId = "warlord";

        /// <summary>
        /// Each tier's level matches a tier key read by WarriorBuild's Choice calls (1, 5, 10, 15,
        /// 20, 50). The id strings here are the exact values that WarriorKit and WarriorMath
        /// compare against.
        /// </summary>
        public static readonly IReadOnlyList<TalentTier> Tiers = new[]
        {
            new TalentTier(1, 0, new[] { "duelist", "sentinel" }),
            new TalentTier(5, 0, new[] { "bastion", "heavy_arms" }),
            new TalentTier(10, 0, new[] { "challenging_shout", "counterstance" }),
            new TalentTier(15, 0, new[] { "exacting", "unyielding", "opportunist" }),
            new TalentTier(20, 0, new[] { "perfect_riposte", "immovable" }),
            new TalentTier(50, 0, new[] { ShieldWallId, WarlordId })
        };

        /// <summary>
        /// These ids are the keys that WarriorBuild's Ranks reads from the spent map.
        /// </summary>
        public static readonly IReadOnlyList<string> Upgrades = new[]
        {
            "endurance", "steady_hands", "exacting_eye"
        };

        public static readonly ClassDefinition Definition = new ClassDefinition(
            Id, "Warrior", Tiers, Upgrades,
            new[] { "Recruit", "Veteran", "Champion", "Hirdman", "Huskarl", "Jarl" }, null, null, null);
    }

    /// <summary>Constants limited to mechanics that already exist.</summary>
    public sealed class WarriorConfig
    {
        public int StaminaPerLevel { get; set; } = 1;
        public int EnduranceStaminaPerRank { get; set; } = 2;
        /// <summary>
        /// Passed to OpeningTracker.Apply as each opening's refund budget, so all refunds taken
        /// during one opening share this amount.
        /// </summary>
        public float RefundBudgetPerOpening { get; set; } = 30f;
        public double ParryOpeningSeconds { get; set; } = 4.0;
        public double GuardedOpeningSeconds { get; set; } = 1.5;
        /// <summary>
        /// For a sentinel this replaces GuardedOpeningSeconds rather than adding to it.
        /// </summary>
        public double SentinelGuardedOpeningSeconds { get; set; } = 2.5;
        public double ExactingOpeningSeconds { get; set; } = 1.0;
        /// <summary>
        /// Multiplied by MasteryRamp's units for the Exacting Eye ranks and added on top of every
        /// opening's duration.
        /// </summary>
        public double ExactingEyeSecondsPerRank { get; set; } = 0.15;
        public float OpeningBase { get; set; } = 0.10f;
        public float OpeningPerLevel { get; set; } = 0.01f;
        public float ExactingBonus { get; set; } = 0.08f;
        public float PerfectRiposteBonus { get; set; } = 0.60f;
        public float BastionDamage { get; set; } = 0.10f;
        public float HeavyArmsDamage { get; set; } = 0.15f;
        public float HeavyArmsAttackStaminaSaving { get; set; } = 0.10f;
        public float DuelistWindow { get; set; } = 0.25f;
        public float SteadyHandsPerRank { get; set; } = 0.05f;
        /// <summary>
        /// Caps the summed duelist and Steady Hands window bonus, so a parry window grows by at
        /// most 60%.
        /// </summary>
        public float WindowCap { get; set; } = 0.60f;
        public float DuelistParryRefund { get; set; } = 0.50f;
        public float SentinelParryRefund { get; set; } = 0.25f;
        /// <summary>
        /// Added to the emphasis refund fraction. ParryRefundFraction then clamps the total to 1.
        /// </summary>
        public float UnyieldingRefundBonus { get; set; } = 0.50f;
        public float SentinelBlockSaving { get; set; } = 0.20f;
        public float BastionShieldBlockSaving { get; set; } = 0.20f;
        public float HeavyArmsBlockSaving { get; set; } = 0.25f;
        public float UnyieldingBlockSaving { get; set; } = 0.20f;
        public float BracedBlockSaving { get; set; } = 0.30f;
        /// <summary>
        /// Immovable grants this share of the braced saving when no shout brace is active: 0.30 ×
        /// 0.50 = 0.15.
        /// </summary>
        public float ImmovableBracedFraction { get; set; } = 0.50f;
        public float ShoutRadius { get; set; } = 10f;
        public int ShoutMaxTargets { get; set; } = 6;
        public double ShoutSeconds { get; set; } = 5;
        public double BracedSeconds { get; set; } = 5;
        public float ShoutStamina { get; set; } = 30f;
        public double ShoutCooldown { get; set; } = 25;
        public double CounterstanceSeconds { get; set; } = 2;
        public float CounterstanceStamina { get; set; } = 25f;
        public double CounterstanceCooldown { get; set; } = 20;
        public float OpportunistHitRefund { get; set; } = 3f;
        public double OpportunistCooldownReduction { get; set; } = 1;
        public double RiposteWindowSeconds { get; set; } = 3;
        public float RiposteRefund { get; set; } = 10f;
        public double ImmovableCooldown { get; set; } = 15;
        public int ShieldWallCooldownSeconds { get; set; } = 150;
        public double ShieldWallSeconds { get; set; } = 8;
        public float ShieldWallRadius { get; set; } = 15f;
        public int ShieldWallMaxTargets { get; set; } = 12;
        public int WarlordCooldownSeconds { get; set; } = 120;
        public double WarlordSeconds { get; set; } = 20;
        public float WarlordRadius { get; set; } = 20f;
        public float WarlordDamage { get; set; } = 0.25f;
        public float WarlordAllyHealFraction { get; set; } = 0.10f;
    }

    /// <summary>
    /// Refund is the stamina actually returned, after the unrefunded pool and the opening's budget
    /// have limited it.
    /// </summary>
    public sealed class BlockOutcome
    {
        public bool Parry { get; }
        public bool OpeningApplied { get; }
        public double OpeningUntil { get; }
        public float Refund { get; }
        public bool RiposteArmed { get; }
        internal BlockOutcome(bool parry, bool applied, double until,
                              float refund, bool riposte)
        { Parry = parry; OpeningApplied = applied; OpeningUntil = until;
            Refund = refund; RiposteArmed = riposte; }
    }

    public sealed class HitOutcome
    {
        public bool OpeningActive { get; }
        public bool Riposte { get; }
        public float DamageMultiplier { get; }
        public bool Stagger { get; }
        public float Refund { get; }
        public double CooldownReduced { get; }
        internal HitOutcome(bool open, bool riposte, float mult,
                            bool stagger, float refund, double cd)
        { OpeningActive = open; Riposte = riposte; DamageMultiplier = mult;
            Stagger = stagger; Refund = refund; CooldownReduced = cd; }
    }

    /// <summary>
    /// Carries what the host must apply for a maneuver: ForcedTargets, Radius and ForcedSeconds are
    /// set only for a successful shout.
    /// </summary>
    public sealed class ManeuverResult
    {
        public bool Ok { get; }
        public Failure Reason { get; }
        public string Ability { get; }
        public float StaminaCost { get; }
        public int ForcedTargets { get; }
        public float Radius { get; }
        public double ForcedSeconds { get; }
        internal ManeuverResult(bool ok, Failure why, string ability,
                                float cost = 0, int forced = 0,
                                float radius = 0, double seconds = 0)
        { Ok = ok; Reason = why; Ability = ability; StaminaCost = cost;
            ForcedTargets = forced; Radius = radius; ForcedSeconds = seconds; }

        internal static ManeuverResult Fail(Failure why, string ability)
            => new ManeuverResult(false, why, ability);
    }

    /// <summary>
    /// Warrior rules. Host holds live openings, Braced/Counterstance timers,
    /// shared cooldowns, and refunds; CharacterState owns rank/spend.
    /// </summary>
    public sealed class WarriorKit
    {
        private readonly WarriorConfig _c;
        private readonly WarriorMath _m;
        /// <summary>
        /// The stamina pool that refunds may draw from. This keeps refunds from returning more
        /// stamina than was spent.
        /// </summary>
        private double _bracedUntil;
        private double _counterUntil;
        private double _maneuverReady;
        private double _immovableReady;
        /// <summary>
        /// _prevReady, _lastCost and _cancellable hold just enough of the last tier-10 maneuver for
        /// CancelActive10 to undo it once.
        /// </summary>
        private double _prevReady;
        private float _lastCost;
        private bool _cancellable;
        private float _unrefunded;

        public OpeningTracker Openings { get; }
        public WarriorMath Maths => _m;

        public WarriorKit(WarriorConfig cfg, OpeningTracker openings = null)
        {
            _c = cfg ?? throw new ArgumentNullException(nameof(cfg));
            _m = new WarriorMath(_c);
            Openings = openings ?? new OpeningTracker();
        }

        public bool Braced(double now) => now < _bracedUntil;
        public bool CounterstanceArmed(double now) => now < _counterUntil;
        public double ManeuverCooldownRemaining(double now) => Math.Max(0, _maneuverReady - now);
        public double ImmovableCooldownRemaining(double now) => Math.Max(0, _immovableReady - now);
        public float UnrefundedStamina => _unrefunded;

        public void NoteStaminaSpent(float amount)
        {
            // Zero and negative amounts are ignored, so the pool only grows here.
            if (amount > 0f) _unrefunded += amount;
        }

        public float BlockCostMultiplier(WarriorBuild b, WeaponClass w,
                                         bool hasShield, double now)
            => _m.BlockCostMultiplier(b, w, hasShield, Braced(now));

        private float Refund(long owner, long target, float requested, double now)
        {
            // The requested refund is first capped by the unrefunded pool, and the tracker may
            // grant less again. Only the amount granted is taken from the pool. For example, with
            // 10 requested and 6 unrefunded, 6 is asked for.
            float refund = Openings.TakeRefund(owner, target, Math.Min(requested, _unrefunded), now);
            _unrefunded -= refund;
            return refund;
        }

        public BlockOutcome OnParry(WarriorBuild b, long owner, long target,
                                    float blockCost, double now)
        {
            // The block's cost is recorded first so that the parry refund below can return part of
            // that same cost.
            NoteStaminaSpent(blockCost);
            var opening = Openings.Apply(owner, target,
                _m.OpeningSeconds(b, OpeningSource.Parry), now, _c.RefundBudgetPerOpening);
            // The riposte is armed only for the perfect_riposte capstone, and it stays live for
            // RiposteWindowSeconds.
            bool riposte = b.Capstone == "perfect_riposte";
            if (riposte)
                Openings.ArmRiposte(owner, target, now + _c.RiposteWindowSeconds, now);
            // A duelist parry with a block cost of 20 requests 0.5 × 20 = 10; negative costs
            // request nothing.
            float refund = Refund(owner, target,
                _m.ParryRefundFraction(b) * Math.Max(0f, blockCost), now);
            return new BlockOutcome(true, true, opening.Until, refund, riposte);
        }

        public BlockOutcome OnGuardedBlock(WarriorBuild b, long owner,
                                           long target, float absorbedDamage,
                                           float blockCost, double now)
        {
            NoteStaminaSpent(blockCost);
            // A block that absorbs nothing still counts its stamina as spent but opens no opening.
            if (absorbedDamage <= 0f)
                return new BlockOutcome(false, false, 0, 0, false);
            var opening = Openings.Apply(owner, target,
                _m.OpeningSeconds(b, OpeningSource.Guarded), now, _c.RefundBudgetPerOpening);
            return new BlockOutcome(false, true, opening.Until, 0, false);
        }

        public bool TryConsumeCounterstance(double now, bool isMelee, bool unblockable)
        {
            // An expired stance is zeroed and returns false. A ranged or unblockable hit leaves an
            // armed stance in place for a later melee hit.
            if (!CounterstanceArmed(now)) { _counterUntil = 0; return false; }
            if (!isMelee || unblockable) return false;
            _counterUntil = 0;
            return true;
        }

        public bool TryImmovable(WarriorBuild b, double now, float staminaBefore,
                                 float blockCost)
        {
            // This fires only for the immovable capstone, off cooldown, and when the block would
            // cost all the remaining stamina or more. The whole remaining stamina is then recorded
            // as spent.
            if (b.Capstone != "immovable" || now < _immovableReady || blockCost < staminaBefore)
                return false;
            _immovableReady = now + _c.ImmovableCooldown;
            NoteStaminaSpent(staminaBefore);
            return true;
        }

        public HitOutcome OnMeleeHit(WarriorBuild b, WeaponClass weapon,
                                     long owner, long target, double now,
                                     bool targetIsBoss, bool targetStaggered = false,
                                     float vanillaStaggerMultiplier = 1f)
        {
            // With no active opening the hit gets only the equipment multiplier: no riposte, no
            // refund and no cooldown cut.
            if (!Openings.IsActive(owner, target, now))
                return new HitOutcome(false, false,
                    _m.HitMultiplier(b, weapon, false, false, targetStaggered,
                        vanillaStaggerMultiplier), false, 0, 0);
            // The && short-circuits, so a riposte is consumed only when the capstone is
            // perfect_riposte.
            bool riposte = b.Capstone == "perfect_riposte" &&
                Openings.TryConsumeRiposte(owner, target, now);
            float refund = 0f;
            double cooldownReduced = 0;
            if (riposte)
                refund += Refund(owner, target, _c.RiposteRefund, now);
            if (b.Refinement == "opportunist")
            {
                refund += Refund(owner, target, _c.OpportunistHitRefund, now);
                // The cooldown cut applies only when MarkFirstHit returns true, and it never pulls
                // readiness below now. For example, ready at now+5 becomes now+4 (reduced 1), and
                // ready at now+0.4 becomes now (reduced 0.4). A cooldown already elapsed reports
                // 0.
                if (Openings.MarkFirstHit(owner, target, now))
                {
                    double old = _maneuverReady;
                    if (old > now)
                        _maneuverReady = Math.Max(now, old - _c.OpportunistCooldownReduction);
                    cooldownReduced = old - _maneuverReady;
                }
            }
            float mult = _m.HitMultiplier(b, weapon, true, riposte,
                targetStaggered, vanillaStaggerMultiplier);
            // A riposte staggers the target unless it is a boss.
            return new HitOutcome(true, riposte, mult, riposte && !targetIsBoss,
                                  refund, cooldownReduced);
        }

        public ManeuverResult TryActive10(WarriorBuild b, double now,
                                          float stamina,
                                          int hostileNonBossTargets)
        {
            string id = b.Active10;
            // An empty Active10 means no tier-10 pick counts yet. Both maneuvers share the single
            // _maneuverReady cooldown.
            if (id == "") return ManeuverResult.Fail(Failure.AbilityLocked, "");
            if (now < _maneuverReady)
                return ManeuverResult.Fail(Failure.OnCooldown, id);
            bool isShout = id == "challenging_shout";
            float cost = isShout ? _c.ShoutStamina : _c.CounterstanceStamina;
            if (stamina < cost) return ManeuverResult.Fail(Failure.NotEnoughStamina, id);
            // The previous readiness and the cost are saved before anything changes, so that a
            // cancel can restore them.
            _prevReady = _maneuverReady;
            _lastCost = cost;
            _cancellable = true;
            _maneuverReady = now + (isShout ? _c.ShoutCooldown : _c.CounterstanceCooldown);
            NoteStaminaSpent(cost);
            if (isShout)
            {
                _bracedUntil = now + _c.BracedSeconds;
                // Forced targets are clamped to the range 0 to ShoutMaxTargets. A successful shout
                // also braces the warrior.
                return new ManeuverResult(true, Failure.None, id, cost,
                    Math.Max(0, Math.Min(hostileNonBossTargets, _c.ShoutMaxTargets)),
                    _c.ShoutRadius, _c.ShoutSeconds);
            }
            _counterUntil = now + _c.CounterstanceSeconds;
            return new ManeuverResult(true, Failure.None, id, cost);
        }

        /// <summary>Undoes the last tier-10 maneuver: restores its cooldown,
        /// clears its timers and returns its stamina cost.</summary>
        public float CancelActive10()
        {
            // Works once per maneuver. A second call, or a call after Reset, returns 0 and changes
            // nothing.
            if (!_cancellable) return 0f;
            _cancellable = false;
            _maneuverReady = _prevReady;
            // Both timers are zeroed outright, which also drops any Braced time added through
            // GrantBraced.
            _bracedUntil = 0;
            _counterUntil = 0;
            // Removes the refunded cost from the pool, floored at 0, so the stamina is not
            // returned twice.
            _unrefunded = Math.Max(0, _unrefunded - _lastCost);
            return _lastCost;
        }

        public void GrantBraced(double now, double seconds)
        { _bracedUntil = Math.Max(_bracedUntil, now + seconds); }

        public void Reset()
        {
            // Clears openings, timers, the refund pool and cancel state, but leaves the maneuver
            // and Immovable cooldowns running.
            Openings.Clear();
            _bracedUntil = _counterUntil = 0;
            _unrefunded = 0f;
            _cancellable = false;
        }
    }

    public sealed class WarriorMath
    {
        private readonly WarriorConfig _c;
        public WarriorMath(WarriorConfig cfg)
        { _c = cfg ?? throw new ArgumentNullException(nameof(cfg)); }

        /// <summary>
        /// Level 1 adds nothing from level. At level 11 with StaminaPerLevel 1 the level part is
        /// 10, and the Endurance part is rounded to a whole number.
        /// </summary>
        public int MaxStaminaBonus(WarriorBuild b)
            => Math.Max(0, b.Level - 1) * _c.StaminaPerLevel +
               (int)Math.Round(MasteryRamp.Units(b.EnduranceRanks, false) * _c.EnduranceStaminaPerRank);

        public float AttackCostMultiplier(WarriorBuild b, WeaponClass w)
            => b.Specialization == "heavy_arms" && w == WeaponClass.TwoHanded
                ? 1f - _c.HeavyArmsAttackStaminaSaving : 1f;

        public float BracedSaving(WarriorBuild b, bool shoutBraced)
        {
            // A shout brace gives the full saving and does not add Immovable's share on top.
            // Without a shout brace, Immovable alone gives the reduced share.
            if (shoutBraced) return _c.BracedBlockSaving;
            return b.Capstone == "immovable" ? _c.BracedBlockSaving * _c.ImmovableBracedFraction : 0f;
        }

        public float BlockCostMultiplier(WarriorBuild b, WeaponClass w,
                                         bool hasShield, bool shoutBraced)
        {
            // Savings add together before they are subtracted from 1. Sentinel, bastion with a
            // shield and unyielding give 0.6 in total, so the multiplier is 0.4; it never drops
            // below 0.
            float saving = BracedSaving(b, shoutBraced);
            if (b.Emphasis == "sentinel") saving += _c.SentinelBlockSaving;
            if (b.Specialization == "bastion" && hasShield) saving += _c.BastionShieldBlockSaving;
            if (b.Specialization == "heavy_arms" && w == WeaponClass.TwoHanded)
                saving += _c.HeavyArmsBlockSaving;
            if (b.Refinement == "unyielding") saving += _c.UnyieldingBlockSaving;
            return Math.Max(0f, 1f - saving);
        }

        public float WindowBonus(WarriorBuild b)
            => Math.Min((b.Emphasis == "duelist" ? _c.DuelistWindow : 0f) +
                MasteryRamp.Units(b.SteadyHandsRanks, false) * _c.SteadyHandsPerRank,
                        _c.WindowCap);

        /// <summary>
        /// A negative base is treated as 0. A 0.5 s window with the 0.25 duelist bonus becomes
        /// 0.625 s.
        /// </summary>
        public double ParryWindow(double baseSeconds, WarriorBuild b)
            => Math.Max(0, baseSeconds) * (1f + WindowBonus(b));

        public float ParryRefundFraction(WarriorBuild b)
        {
            // Duelist 0.5 plus unyielding 0.5 reaches the clamp of 1, which means the whole block
            // cost is requested back.
            float refund = b.Emphasis == "duelist" ? _c.DuelistParryRefund :
                           b.Emphasis == "sentinel" ? _c.SentinelParryRefund : 0f;
            if (b.Refinement == "unyielding") refund += _c.UnyieldingRefundBonus;
            return Math.Min(1f, refund);
        }

        public double OpeningSeconds(WarriorBuild b, OpeningSource source)
        {
            // A sentinel's guarded block with the exacting refinement lasts 2.5 + 1.0 = 3.5 s,
            // before the Exacting Eye term is added.
            double baseSeconds = source == OpeningSource.Parry
                ? _c.ParryOpeningSeconds
                : b.Emphasis == "sentinel" ? _c.SentinelGuardedOpeningSeconds
                : _c.GuardedOpeningSeconds;
            if (b.Refinement == "exacting") baseSeconds += _c.ExactingOpeningSeconds;
            return baseSeconds + MasteryRamp.Units(b.ExactingEyeRanks, false) * _c.ExactingEyeSecondsPerRank;
        }

        public float OpeningBonus(WarriorBuild b)
            => _c.OpeningBase + b.Level * _c.OpeningPerLevel +
               (b.Refinement == "exacting" ? _c.ExactingBonus : 0f);

        public float EquipmentBonus(WarriorBuild b, WeaponClass w)
        {
            // Bastion's damage applies only to one-handed weapons, and Heavy Arms' only to
            // two-handed ones. Any other pairing adds 0.
            if (b.Specialization == "bastion" && w == WeaponClass.OneHanded)
                return _c.BastionDamage;
            if (b.Specialization == "heavy_arms" && w == WeaponClass.TwoHanded)
                return _c.HeavyArmsDamage;
            return 0f;
        }

        public float HitMultiplier(WarriorBuild b, WeaponClass w, bool openingActive,
                                   bool riposte, bool targetStaggered,
                                   float vanillaStaggerMultiplier)
        {
            float baseMult = 1f + EquipmentBonus(b, w);
            // The opening multiplier applies only while an opening is active. It multiplies the
            // equipment multiplier rather than adding to it.
            if (!openingActive) return baseMult;
            float openingMult = 1f + OpeningBonus(b) +
                (riposte ? _c.PerfectRiposteBonus : 0f);
            // Does not stack on top of vanilla's stagger bonus; the larger one wins.
            if (targetStaggered && vanillaStaggerMultiplier > 1f)
                openingMult = Math.Max(openingMult, vanillaStaggerMultiplier) / vanillaStaggerMultiplier;
            // Example: Heavy Arms with a two-handed weapon at level 10 gives a base of 1.15 and an
            // opening of 1.20. Against a staggered target at vanilla 1.5, max(1.2, 1.5) / 1.5 =
            // 1.0, so the result is 1.15 and the opening adds nothing beyond vanilla.
            return baseMult * openingMult;
        }
    }
}
