/*
 * Tracks the ranger's abilities over time: each call passes the current time, and the kit compares
 * it against stored ready-at instants and window end instants, then returns a result record
 * describing costs, failures and effects. RangerMath, built from the same config, supplies every
 * derived number (costs, durations, multipliers, charge counts), while PetLifecycle answers
 * whether the wolf is out, can be summoned or has fallen. Marks live in one list that is pruned
 * lazily before reads, so expired marks vanish only when a method looks at them. Several abilities
 * interact through shared state: Killshot arms an arrow that ResolveArrow consumes, marks waive
 * Pounce cooldowns and feed OnKill rewards, and Pack Hunt's window boosts bites, Pounce cooldown
 * and Rout. WolfModes maps the wolf's behaviour mode to string ids and decides whether the wolf
 * follows the ranger's target.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Retheme.Core
{
    /// <summary>
    /// The ranger's ability layer: marks, Pounce, the dodge ambush, Crossfire,
    /// Rescue, Pinning Shot, Rain of Arrows, Killshot and Pack Hunt. A class
    /// because cooldown instants and tracked targets change over time.
    /// </summary>
    public sealed class RangerKit
    {
        /// <summary>
        /// Read-only tuning values; _m is built from this same instance so kit and math never
        /// disagree.
        /// </summary>
        private readonly RangerConfig _c;
        private readonly RangerMath _m;

        /// <summary>
        /// Ready-at instants: an ability is usable once now reaches the value, and all start at
        /// zero.
        /// </summary>
        private double _markReady, _quickShotReady, _tier10Ready, _killshotReady;
        private double _packHuntReady, _rescueReady;
        /// <summary>
        /// Window end instants: each window is open while now is below the value, and setting one
        /// to zero closes it at once.
        /// </summary>
        private double _dodgeUntil, _pinUntil, _killshotUntil, _packHuntUntil;
        /// <summary>
        /// _reaperReady is the lockout end for Reaper's Mark resets, separate from Killshot's own
        /// cooldown.
        /// </summary>
        private double _whistleUntil, _whistleReady, _reaperReady;

        /// <summary>
        /// At most one entry per target id; Skewer entries sit outside the mark cap.
        /// </summary>
        private readonly List<MarkEntry> _marks = new List<MarkEntry>();
        /// <summary>
        /// Last wolf bite instant per target, read by CrossfireActive.
        /// </summary>
        private readonly Dictionary<string, double> _bites = new Dictionary<string, double>();
        /// <summary>
        /// The set answers "already opened on?" quickly, while the queue remembers insertion order
        /// so the oldest target can be forgotten.
        /// </summary>
        private readonly HashSet<string> _openerSeen = new HashSet<string>();
        private readonly Queue<string> _openerOrder = new Queue<string>();
        /// <summary>
        /// One ready-at instant per Pounce charge; EnsureCharges resizes it to the build's charge
        /// count.
        /// </summary>
        private double[] _pounceReady = new double[1];
        /// <summary>
        /// Negative infinity lets the first opener and the first boss pin pass their interval
        /// checks.
        /// </summary>
        private double _lastOpener = double.NegativeInfinity;
        private double _lastBossPin = double.NegativeInfinity;
        /// <summary>
        /// Next instant each target may be staggered by Rout.
        /// </summary>
        private readonly Dictionary<string, double> _routNext = new Dictionary<string, double>();
        /// <summary>
        /// _skewerVolley is set when a Skewer Killshot arrow resolves; _skewerHrPaid makes that
        /// volley pay Hunt's Reward only once.
        /// </summary>
        private bool _skewerVolley, _skewerHrPaid;
        private float _bloodbondWindowHealed;
        /// <summary>
        /// Negative infinity makes the first heal open a fresh window.
        /// </summary>
        private double _bloodbondWindowStart = double.NegativeInfinity;

        public WolfMode Mode { get; set; }
        public PetLifecycle Wolf { get; }

        public RangerKit(RangerConfig cfg, PetLifecycle wolf = null)
        {
            // A null config throws here, so later members can use _c without checks.
            _c = cfg ?? throw new ArgumentNullException(nameof(cfg));
            _m = new RangerMath(_c);
            // The default lifecycle reads the death cooldown from the config each time the lambda
            // runs.
            Wolf = wolf ?? new PetLifecycle(() => _c.WolfDeathCooldownSeconds);
        }

        /// <summary>
        /// Pack Hunt is time-boxed; true while its window is open.
        /// </summary>
        public bool PackHuntActive(double now) => now < _packHuntUntil;
        /// <summary>
        /// The wolf is immune to stagger while Pack Hunt runs.
        /// </summary>
        public bool WolfStaggerImmune(double now) => PackHuntActive(now);
        /// <summary>
        /// Player move-speed bonus while Pack Hunt runs.
        /// </summary>
        public float PlayerMoveBonus(double now) => PackHuntActive(now) ? _c.PackHuntMoveSpeed : 0f;

        /// <summary>
        /// Armed by a successful Killshot cast and disarmed by the first fully drawn arrow in
        /// ResolveArrow.
        /// </summary>
        public bool KillshotArmed(double now) => now < _killshotUntil;

        /// <summary>
        /// Rout: while Pack Hunt runs, at most one stagger per non-boss target
        /// per interval. Returns true when a stagger is due.
        /// </summary>
        public bool TryRout(RangerBuild b, string targetId, bool boss, double now)
        {
            // Gates in order: the build must have taken Rout, the target must be a non-boss with
            // an id, and Pack Hunt must be running.
            if (b.Tier30 != "rout" || boss || string.IsNullOrEmpty(targetId) || !PackHuntActive(now)) return false;
            // Inside the interval no stagger is due; with interval 2 and a stagger at 10, a call
            // at 11 fails and one at 12 succeeds.
            if (_routNext.TryGetValue(targetId, out var at) && now < at) return false;
            // Scheduling happens only when a stagger is granted, so refused calls never push the
            // next instant back.
            _routNext[targetId] = now + _c.RoutStaggerIntervalSeconds;
            // Cleanup runs only past 64 entries and drops targets whose interval has passed; the
            // keys are copied to a list first because the dictionary cannot change while it is
            // enumerated.
            if (_routNext.Count > 64)
                foreach (var k in _routNext.Where(kv => now >= kv.Value).Select(kv => kv.Key).ToList())
                    _routNext.Remove(k);
            return true;
        }
        /// <summary>
        /// Bloodbond heal, capped at <see cref="RangerConfig.BloodbondMaxPerSecond"/>
        /// per one-second window. Returns the heal actually granted.
        /// </summary>
        public float BloodbondHeal(RangerBuild b, float biteDamage, double now)
        {
            // Non-positive heals return zero without opening or touching the window.
            float raw = _m.BloodbondHeal(b, biteDamage);
            if (raw <= 0f) return 0f;
            // The window is fixed, not sliding: it starts at the first heal after the previous
            // window is a second or more old.
            if (now - _bloodbondWindowStart >= 1.0) { _bloodbondWindowStart = now; _bloodbondWindowHealed = 0f; }
            // With a cap of 10, 7 already healed and a raw heal of 5, the grant is min(5, 3) = 3;
            // the Max keeps the remainder at zero once the cap is reached.
            float granted = Math.Min(raw, Math.Max(0f, _c.BloodbondMaxPerSecond - _bloodbondWindowHealed));
            _bloodbondWindowHealed += granted;
            return granted;
        }

        public bool PinningArmed(double now) => now < _pinUntil;
        public void ClearPinning() => _pinUntil = 0;

        public bool WolfIgnoringTargets(double now) => now < _whistleUntil;

        /// <summary>
        /// Marks an unmarked target on a ranged hit. Returns false when the id
        /// is empty or the target is already marked.
        /// </summary>
        /// <param name="replacedId">
        /// The displaced mark's id when the cap pushed one out. Null when there
        /// was room or nothing was added.
        /// </param>
        public bool MarkOnHit(RangerBuild b, string targetId, bool boss, double now, out string replacedId)
        {
            // An out parameter must be set on every path, so it is cleared before any early
            // return.
            replacedId = null;
            if (string.IsNullOrEmpty(targetId)) return false;
            // Pruning first lets a target whose mark just expired be marked again.
            Prune(now);
            if (_marks.Any(m => m.Id == targetId)) return false;
            // AddMark may evict the oldest regular mark to make room.
            replacedId = AddMark(b, targetId, boss, now);
            return true;
        }

        /// <summary>
        /// The wolf follows a Quick Shot target when it is out, not already
        /// targeting, and its mode follows the ranger's target.
        /// </summary>
        public bool ShouldFollowQuickShot(bool alreadyTargeting, double now)
            => Wolf.Active && !alreadyTargeting && WolfModes.FollowsRangerTarget(Mode);

        /// <summary>
        /// Unlisted ability names read as ready at zero, and Max clamps past cooldowns to zero
        /// remaining.
        /// </summary>
        public double CooldownRemaining(string ability, double now) =>
            Math.Max(0, ReadyAt(ability) - now);

        private double ReadyAt(string ability)
        {
            switch (ability)
            {
                case "mark": return _markReady;
                case "quick_shot": return _quickShotReady;
                // Rain of Arrows and Pinning Shot share one cooldown slot, so casting either
                // delays both.
                case "rain_of_arrows":
                case "pinning_shot": return _tier10Ready;
                case "killshot": return _killshotReady;
                case "pack_hunt": return _packHuntReady;
                case "rescue": return _rescueReady;
                default: return 0;
            }
        }

        /// <summary>
        /// Pack Hunt's state is looked up here so callers only pass the time.
        /// </summary>
        public float BiteDamage(RangerBuild b, bool pounce, bool flank, double now)
            => _m.WolfBite(b, pounce, flank, PackHuntActive(now));

        // ---- Summoning ----

        /// <summary>
        /// Summons the wolf when it is not out, off cooldown and affordable.
        /// </summary>
        public RangerResult TrySummon(RangerBuild b, float eitr, double now)
        {
            // Checks run in order: already out, then the wolf's own summon cooldown, then the eitr
            // cost.
            if (Wolf.Active) return RangerResult.Fail(Failure.AlreadyActive, "wolf");
            if (!Wolf.CanSummon(now)) return RangerResult.Fail(Failure.OnCooldown, "wolf");
            var cost = _m.EitrCost(b, _c.SummonEitrCost);
            if (eitr < cost) return RangerResult.Fail(Failure.NotEnoughEitr, "wolf");
            // The wolf is marked summoned only after every check passes, so a failure leaves its
            // state alone.
            Wolf.Summoned();
            return new RangerResult(true, Failure.None, "wolf", cost, 0, 0, 0, 0, 0)
            {
                WolfHealthFraction = Wolf.HealthFraction,
            };
        }

        /// <summary>
        /// The player dismissed the wolf.
        /// </summary>
        public void DismissWolf(float healthFraction) => Wolf.Dismissed(healthFraction);
        /// <summary>
        /// The wolf died; its death cooldown starts.
        /// </summary>
        public void OnWolfDied(double now) => Wolf.Died(now);

        public RangerResult TryQuickShot(RangerBuild b, float eitr, double now)
        {
            // Quick Shot is rejected on cooldown before cost is checked.
            if (now < _quickShotReady) return RangerResult.Fail(Failure.OnCooldown, "quick_shot");
            var cost = _m.EitrCost(b, _c.QuickShotEitr);
            if (eitr < cost) return RangerResult.Fail(Failure.NotEnoughEitr, "quick_shot");
            // The cooldown starts only on success.
            _quickShotReady = now + _c.QuickShotCooldown;
            return new RangerResult(true, Failure.None, "quick_shot", cost, 0, 0, 0, 0, 0);
        }

        // ---- Marking: one mark per target ----

        private void Prune(double now) => _marks.RemoveAll(m => now >= m.Expires);

        /// <summary>
        /// Pruning first means an expired mark reports false.
        /// </summary>
        public bool IsMarked(string targetId, double now)
        {
            Prune(now);
            return _marks.Any(m => m.Id == targetId);
        }

        public IReadOnlyList<string> ActiveMarks(double now)
        {
            // Returns a new list, so callers' copies don't change when marks later expire.
            Prune(now);
            return _marks.Select(m => m.Id).ToList();
        }

        public double MarkRemaining(string targetId, double now)
        {
            Prune(now);
            var m = _marks.FirstOrDefault(x => x.Id == targetId);
            // An unmarked or expired target reports zero seconds left.
            return m == null ? 0 : m.Expires - now;
        }

        /// <summary>
        /// Adds within the cap, evicting the oldest non-Skewer mark. Returns the
        /// evicted id, or null.
        /// </summary>
        private string AddMark(RangerBuild b, string id, bool boss, double now)
        {
            string replaced = null;
            // Only regular marks count toward the cap, so Skewer marks neither fill slots nor get
            // evicted; with 3 slots and regular marks A, B, C plus Skewer S, adding D evicts
            // whichever of A, B, C was applied first.
            if (_marks.Count(x => !x.Skewer) >= _m.MarkSlots(b))
            {
                // OrderBy is stable, so among marks applied at the same instant the one earlier in
                // the list goes.
                var oldest = _marks.Where(x => !x.Skewer).OrderBy(x => x.Applied).First();
                replaced = oldest.Id;
                _marks.Remove(oldest);
            }
            // The new entry always goes at the end of the list, which ApplyHuntsEndMark depends
            // on.
            _marks.Add(new MarkEntry
            {
                Id = id, Boss = boss, Applied = now, Expires = now + _m.MarkSeconds(b),
            });
            return replaced;
        }

        /// <summary>
        /// Hunt's end: applies a long mark to the target, or extends an existing
        /// mark and makes it a regular one.
        /// </summary>
        public void ApplyHuntsEndMark(RangerBuild b, string targetId, bool boss, double now, double seconds)
        {
            if (string.IsNullOrEmpty(targetId)) return;
            Prune(now);
            var existing = _marks.FirstOrDefault(m => m.Id == targetId);
            if (existing != null)
            {
                // An existing mark is only lengthened, never shortened.
                existing.Expires = Math.Max(existing.Expires, now + seconds);
                // A Skewer mark turned regular now counts toward the cap, though nothing is
                // evicted here to make room.
                existing.Skewer = false;
                return;
            }
            AddMark(b, targetId, boss, now);
            // Overrides the build's normal mark length with the given seconds, found as the last
            // entry because AddMark appends.
            _marks[_marks.Count - 1].Expires = now + seconds;
        }
        /// <summary>
        /// Skewer: a short mark outside the mark cap. Returns false on an empty
        /// id or an already-marked target.
        /// </summary>
        public bool AddSkewerMark(string targetId, bool boss, double now)
        {
            if (string.IsNullOrEmpty(targetId)) return false;
            Prune(now);
            if (_marks.Any(m => m.Id == targetId)) return false;
            // Skewer marks skip AddMark, so the cap and its eviction never apply to them.
            _marks.Add(new MarkEntry
            {
                Id = targetId, Boss = boss, Applied = now,
                Expires = now + _c.SkewerMarkSeconds, Skewer = true,
            });
            return true;
        }

        public RangerResult TryMark(RangerBuild b, string targetId, bool boss, float eitr, double now)
        {
            // Check order: target id, already marked, cooldown, eitr; an already-marked target
            // reports AlreadyActive even when on cooldown.
            if (string.IsNullOrEmpty(targetId)) return RangerResult.Fail(Failure.NoTarget, "mark");
            Prune(now);
            if (_marks.Any(m => m.Id == targetId))
                return RangerResult.Fail(Failure.AlreadyActive, "mark");
            if (now < _markReady) return RangerResult.Fail(Failure.OnCooldown, "mark");
            var cost = _m.EitrCost(b, _c.MarkEitrCost);
            if (eitr < cost) return RangerResult.Fail(Failure.NotEnoughEitr, "mark");
            var replaced = AddMark(b, targetId, boss, now);
            // The cooldown starts only once the mark is placed.
            _markReady = now + _c.MarkCooldown;
            var r = new RangerResult(true, Failure.None, "mark", cost, 0, 0, 0, 0, 0)
            {
                ReplacedTargetId = replaced,
            };
            // In Assist and Opener modes the result also tells the caller to send the wolf at the
            // new mark.
            if (WolfModes.FollowsRangerTarget(Mode))
                r.SicTargetId = targetId;
            return r;
        }

        // ---- Kills ----

        public KillRewards OnKill(RangerBuild b, string targetId, bool killshotArrow, double now)
        {
            // IsMarked prunes first, so a mark that expired before the kill pays no marked-kill
            // rewards.
            bool wasMarked = IsMarked(targetId, now);
            // Killshot's kill eitr is paid whether or not the target was marked.
            float eitr = killshotArrow && b.Capstone == "killshot" ? _c.KillshotKillEitr : 0f;
            float stamina = 0, heal = 0; bool reaper = false;
            if (wasMarked)
            {
                // The entry is found because IsMarked just confirmed it; it is kept to check its
                // Skewer flag after removal.
                var closed = _marks.First(m => m.Id == targetId);
                _marks.RemoveAll(m => m.Id == targetId);
                float hrEach = _c.HuntsRewardEitr;
                // Within one Skewer volley only the first marked kill by a Skewer mark or the
                // Killshot arrow pays Hunt's Reward; if a volley kills two skewered targets, the
                // first pays HuntsRewardEitr and the second pays nothing.
                if (_skewerVolley && (closed.Skewer || killshotArrow))
                {
                    if (_skewerHrPaid) hrEach = 0f; else _skewerHrPaid = true;
                }
                eitr += hrEach;
                stamina = _m.StaminaOnMarkedKill(b);
                // The wolf heal is a fraction, clamped to at most 1.
                heal = Math.Min(1f, _m.WolfHealOnMarkedKill(b));
                // Reaper's Mark: a Killshot kill of a marked target resets
                // Killshot's cooldown, then locks the reset out for a while.
                if (killshotArrow && b.Tier30 == "reapers_mark" && now >= _reaperReady)
                {
                    // Zero makes Killshot ready at once.
                    _killshotReady = 0;
                    _reaperReady = now + _c.ReapersMarkLockoutSeconds;
                    reaper = true;
                }
            }
            return new KillRewards(wasMarked, eitr, stamina, heal, reaper);
        }

        // ---- Crossfire ----

        public void OnWolfBite(string targetId, double now)
        {
            // Records or refreshes the bite instant for the target.
            if (string.IsNullOrEmpty(targetId)) return;
            _bites[targetId] = now;
            // Cleanup runs only once the map is larger than the OpenerMemory setting, and drops
            // bites older than the Crossfire window.
            if (_bites.Count > _c.OpenerMemory)
                foreach (var k in _bites.Where(kv => now - kv.Value > _c.CrossfireWindow).Select(kv => kv.Key).ToList())
                    _bites.Remove(k);
        }

        /// <summary>
        /// The window is inclusive: with a bite at 5 and a window of 3, Crossfire holds at 8 but
        /// not after.
        /// </summary>
        public bool CrossfireActive(string targetId, double now) =>
            _bites.TryGetValue(targetId, out var at) && now - at <= _c.CrossfireWindow;

        // ---- Skirmisher's dodge ambush ----

        /// <summary>
        /// Skirmisher: opens the after-roll ambush window and returns the stamina
        /// to refund. Zero for other specs.
        /// </summary>
        /// <param name="rollStaminaCost">The roll's actual cost (net of skill reduction).</param>
        public float OnDodgeRoll(RangerBuild b, float rollStaminaCost, double now)
        {
            // Other specializations get no refund and no window.
            if (b.Specialization != "skirmisher") return 0f;
            // A later roll replaces the window rather than stacking.
            _dodgeUntil = now + _c.SkirmisherWindow;
            return _m.RollRefund(b, rollStaminaCost);
        }

        public ArrowResult ResolveArrow(RangerBuild b, string targetId, bool boss, float drawFraction, double now)
        {
            // Mark, Crossfire and ambush state are read before anything is consumed, so the
            // multiplier sees the state the arrow was loosed into.
            var r = new ArrowResult
            {
                Marked = IsMarked(targetId, now),
                Crossfire = CrossfireActive(targetId, now),
                DodgeArmed = now < _dodgeUntil,
            };
            // Cleared whether or not the window was open.
            _dodgeUntil = 0;    // the ambush is spent by the next arrow
            r.HunterMultiplier = _m.HunterMultiplier(b, new ArrowContext(
                r.Marked, boss, drawFraction, r.Crossfire, r.DodgeArmed, PackHuntActive(now)));

            // Only a fully drawn arrow spends an armed Killshot; partial draws leave it armed for
            // a later arrow.
            if (KillshotArmed(now) && _m.FullyDrawn(drawFraction))
            {
                _killshotUntil = 0;
                r.Killshot = true;
                r.KillshotMultiplier = _m.KillshotMultiplier(b, r.Marked);
                r.PierceFraction = _c.KillshotPierceFraction;
                // Skewer makes the Killshot pierce fully and opens a new volley whose first
                // qualifying marked kill will pay Hunt's Reward.
                if (b.Tier30 == "skewer")
                {
                    r.Skewer = true;
                    r.PierceFraction = 1f;
                    _skewerVolley = true;
                    _skewerHrPaid = false;
                }
            }
            // Every arrow tries to resolve a pin, and ResolvePin consumes an armed pin even when
            // it returns null.
            if (ResolvePin(b, boss, drawFraction, now) is var pin && pin.HasValue)
            {
                r.Pin = true; r.PinSlow = pin.Value.slow; r.PinSeconds = pin.Value.seconds;
            }
            return r;
        }

        /// <summary>
        /// Consumes an armed Pinning Shot and returns its slow and duration, or
        /// null. Bosses are pinned at most once per interval.
        /// </summary>
        public (float slow, double seconds)? ResolvePin(RangerBuild b, bool boss, float drawFraction, double now)
        {
            // A build without Pinning Shot drops any armed pin.
            if (b.Active10 != "pinning_shot") { ClearPinning(); return null; }
            if (!PinningArmed(now)) return null;
            // The pin is spent before the boss check, so a boss inside the interval uses up the
            // shot with no effect; with interval 10 and a boss pinned at 100, a boss arrow at 105
            // gets null.
            ClearPinning();
            if (boss && now - _lastBossPin < _c.PinBossInterval) return null;
            if (boss) _lastBossPin = now;
            // Bosses get their own duration; the slow also depends on draw.
            return (_m.PinSlow(boss, drawFraction), boss ? _c.PinBossSeconds : _c.PinSeconds);
        }

        // ---- Pounce ----

        private void EnsureCharges(RangerBuild b)
        {
            int n = _m.PounceCharges(b);
            // Resizing keeps existing charge instants up to the new count; added charges start at
            // zero and are ready at once, and extra old ones are dropped.
            if (_pounceReady.Length != n)
            {
                var next = new double[n];
                Array.Copy(_pounceReady, next, Math.Min(n, _pounceReady.Length));
                _pounceReady = next;
            }
        }

        public PounceResult TryPounce(RangerBuild b, string targetId, bool boss,
            float distance, bool targetAttacksPlayer, double now)
        {
            if (!Wolf.Active) return new PounceResult(false, Failure.NoWolf);
            // The target must be farther than the Pounce range; at or inside it the call fails
            // with NoTarget.
            if (distance <= _m.PounceRange(b)) return new PounceResult(false, Failure.NoTarget);
            EnsureCharges(b);
            // Uses the first charge whose ready instant has passed; -1 means every charge is
            // cooling down.
            int i = Array.FindIndex(_pounceReady, t => now >= t);
            if (i < 0) return new PounceResult(false, Failure.OnCooldown);

            Prune(now);
            var existing = _marks.FirstOrDefault(m => m.Id == targetId);
            // The first Pounce on each marked target keeps its charge ready; the waiver is stored
            // on the mark, so a fresh mark on the same target grants a new one.
            bool waived = existing != null && !existing.WaiverUsed;    // once per mark
            if (waived) existing.WaiverUsed = true;
            else _pounceReady[i] = now + _m.PounceCooldown(b, PackHuntActive(now));

            // Deadeye: a Pounce with no marks out marks the target.
            bool markApplied = false;
            // _marks.Count includes Skewer marks, so any live mark blocks the Deadeye mark.
            if (b.Rank > 0 && b.Specialization == "deadeye" && _marks.Count == 0
                && !string.IsNullOrEmpty(targetId))
            {
                AddMark(b, targetId, boss, now); markApplied = true;
            }

            return new PounceResult(true, Failure.None)
            {
                BurstSeconds = _c.PounceBurstSeconds,
                BurstSpeed = _c.PounceBurstSpeed,
                CooldownWaived = waived,
                MarkApplied = markApplied,
                FirstBiteDamage = BiteDamage(b, true, targetAttacksPlayer, now),
                Stagger = boss ? 1f : _c.PounceStagger,
            };
        }

        // ---- Rescue ----

        public RescueResult TryRescue(RangerBuild b, float playerHealthFraction,
            float enemyDistance, bool enemyTargetsPlayer, bool enemyIsBoss,
            float wolfDistance, double now)
        {
            // Checks in order: wolf out, Rescue cooldown, then the eligibility rules in
            // RangerMath.
            if (!Wolf.Active) return new RescueResult(false, Failure.NoWolf);
            if (now < _rescueReady) return new RescueResult(false, Failure.OnCooldown);
            if (!_m.RescueEligible(playerHealthFraction, enemyDistance, enemyTargetsPlayer,
                                   wolfDistance, enemyIsBoss))
                return new RescueResult(false, Failure.NoTarget);

            // The cooldown starts only on success and uses the build's reduced value.
            _rescueReady = now + _m.RescueCooldown(b);
            return new RescueResult(true, Failure.None)
            {
                Stagger = _c.RescueStagger,
                TauntSeconds = _c.RescueTauntSeconds,
                WolfDamageReduction = _c.RescueWolfDamageReduction,
                WolfReductionSeconds = _c.RescueReductionSeconds,
            };
        }

        // ---- Whistle ----

        /// <summary>
        /// Calls the wolf back; it ignores targets for a while. Null when no wolf
        /// is out.
        /// </summary>
        public WhistleResult Whistle(float wolfDistance, bool wolfInSight, double now)
        {
            // Null means no wolf; a false result with CooldownRemaining means the whistle is still
            // cooling down.
            if (!Wolf.Active) return null;
            if (now < _whistleReady)
                return new WhistleResult(false) { CooldownRemaining = _whistleReady - now };
            // Cooldown and ignore window both start now.
            _whistleReady = now + _c.WhistleCooldownSeconds;
            _whistleUntil = now + _c.WhistleIgnoreSeconds;
            return new WhistleResult(true)
            {
                IgnoreTargetsSeconds = _c.WhistleIgnoreSeconds,
                Speed = _c.WhistleSpeed,
                Teleport = true,
            };
        }
        /// <summary>
        /// Ends the whistle's ignore window. False when no wolf is out.
        /// </summary>
        public bool Send(double now)
        {
            if (!Wolf.Active) return false;
            // Send ends the ignore window but leaves the whistle cooldown running.
            _whistleUntil = 0;
            return true;
        }

        // ---- Behaviours ----

        public bool WolfMayEngage(WolfEngage e, double now)
        {
            if (!Wolf.Active) return false;
            if (e.Ordered) return true;                 // player orders come first
            // A whistle blocks every unordered engagement, in every mode.
            if (WolfIgnoringTargets(now)) return false;
            switch (Mode)
            {
                // Heel never engages on its own; Guard engages on threats to the player or
                // anything within guard range; Opener adds its trigger to Assist's rules.
                case WolfMode.Heel:    return false;
                case WolfMode.Guard:   return e.TargetsPlayer || e.DistanceToPlayer <= _c.GuardEngageRange;
                case WolfMode.Opener:  return e.OpenerTriggered || e.Marked || e.TargetsPlayer || e.WithinStockAggro;
                default:               return e.Marked || e.TargetsPlayer || e.WithinStockAggro;
            }
        }

        /// <summary>
        /// Opener: the wolf opens once on each new hostile, living, untamed
        /// target, no more often than the minimum interval.
        /// </summary>
        public bool TryOpener(string targetId, bool hostile, bool tamed, bool living,
            bool alreadyEngagedByWolf, double now)
        {
            // Only an active wolf in Opener mode, outside a whistle, can open.
            if (Mode != WolfMode.Opener || !Wolf.Active || WolfIgnoringTargets(now)) return false;
            if (string.IsNullOrEmpty(targetId) || !hostile || tamed || !living || alreadyEngagedByWolf) return false;
            // The interval counts from the last successful opener on any target, not per target.
            if (_openerSeen.Contains(targetId) || now - _lastOpener < _c.OpenerMinInterval) return false;
            // State changes only after all gates pass.
            _lastOpener = now;
            _openerSeen.Add(targetId);
            _openerOrder.Enqueue(targetId);
            // Memory holds at least one target; with memory 2 and openers on A, B, C, A is
            // forgotten and can be opened on again.
            while (_openerOrder.Count > Math.Max(1, _c.OpenerMemory))
                _openerSeen.Remove(_openerOrder.Dequeue());
            return true;
        }

        // ---- Tier-10 active: Pinning Shot / Rain of Arrows ----

        /// <summary>
        /// Pinning Shot arms the next full draw; Rain of Arrows fires a volley
        /// over the ground target.
        /// </summary>
        /// <param name="bowEquipped">Rain of Arrows needs a bow.</param>
        /// <param name="groundTarget">The player aimed at ground.</param>
        public RangerResult TryActive10(RangerBuild b, float eitr, int arrows, double now,
            bool bowEquipped = true, bool groundTarget = true)
        {
            var ab = b.Active10;
            // An empty id means no tier-10 ability is unlocked; any other id not Rain of Arrows
            // takes the Pinning Shot path.
            if (ab == "") return RangerResult.Fail(Failure.AbilityLocked, "");
            if (now < _tier10Ready)
                return RangerResult.Fail(Failure.OnCooldown, ab);
            if (ab == "rain_of_arrows")
            {
                // Rain checks run bow, ground target, arrow count, then eitr; the cost is computed
                // early but compared last.
                if (!bowEquipped) return RangerResult.Fail(Failure.NoBow, ab);
                var cost = _m.EitrCost(b, _c.RainEitr);
                if (!groundTarget) return RangerResult.Fail(Failure.NoTarget, ab);
                if (arrows < _c.RainArrows) return RangerResult.Fail(Failure.NotEnoughArrows, ab);
                if (eitr < cost) return RangerResult.Fail(Failure.NotEnoughEitr, ab);
                _tier10Ready = now + _c.RainCooldown;
                // The result carries the arrows to spend and the volley's damage fraction, radius,
                // range and target cap.
                return new RangerResult(true, Failure.None, ab, cost, _c.RainArrows,
                    _c.RainDamageFraction, _c.RainRadius, _c.RainRange, _c.RainMaxTargets);
            }
            var pinCost = _m.EitrCost(b, _c.PinEitr);
            if (eitr < pinCost) return RangerResult.Fail(Failure.NotEnoughEitr, ab);
            // Pinning Shot arms the pin window and starts the shared tier-10 cooldown together.
            _pinUntil = now + _c.PinWindow;
            _tier10Ready = now + _c.PinCooldown;
            return new RangerResult(true, Failure.None, ab, pinCost, 0, 0, 0, 0, 0);
        }

        // ---- Capstone: Killshot / Pack Hunt ----

        public RangerResult TryCapstone(RangerBuild b, float eitr, double now)
        {
            var ab = b.Capstone;
            if (ab == "") return RangerResult.Fail(Failure.AbilityLocked, "");

            // Killshot checks cooldown before eitr.
            if (ab == "killshot")
            {
                var cost = _m.EitrCost(b, _c.KillshotEitr);
                if (now < _killshotReady) return RangerResult.Fail(Failure.OnCooldown, ab);
                if (eitr < cost) return RangerResult.Fail(Failure.NotEnoughEitr, ab);
                // Arms the next fully drawn arrow and starts the cooldown at cast, not at use.
                _killshotUntil = now + _c.KillshotWindow;
                _killshotReady = now + _c.KillshotCooldown;
                // A new Killshot ends the last volley; ResolveArrow opens a fresh one only if the
                // arrow skewers.
                _skewerVolley = false;
                return new RangerResult(true, Failure.None, ab, cost, 0, 0, 0, 0, 0);
            }

            // Pack Hunt: revives a fallen wolf, else heals the living one.
            var pcost = _m.EitrCost(b, _c.PackHuntEitr);
            // A running Pack Hunt reports AlreadyActive before cooldown is checked.
            if (PackHuntActive(now)) return RangerResult.Fail(Failure.AlreadyActive, ab);
            if (now < _packHuntReady) return RangerResult.Fail(Failure.OnCooldown, ab);
            // Whether the wolf has fallen is read before the eitr check, so the revive path is
            // decided on the cast's time.
            bool fallen = Wolf.Fallen(now);
            if (eitr < pcost) return RangerResult.Fail(Failure.NotEnoughEitr, ab);

            var r = new RangerResult(true, Failure.None, ab, pcost, 0, 0, 0, 0, 0);
            if (fallen)
            {
                // The revive passes 0 as the last Restore argument.
                Wolf.Restore(true, _c.PackHuntReviveHealth, 0);
                r.WolfRevived = true; r.WolfHealthFraction = _c.PackHuntReviveHealth;
            }
            else
            {
                // The heal path passes the wolf's current ReadyAt through unchanged.
                Wolf.Restore(true, _c.PackHuntHealFraction, Wolf.ReadyAt);
                r.WolfRevived = false; r.WolfHealthFraction = _c.PackHuntHealFraction;
            }
            // The window and the cooldown both start at cast time.
            _packHuntUntil = now + _c.PackHuntSeconds;
            _packHuntReady = now + _m.PackHuntCooldown(b);
            return r;
        }

        /// <summary>
        /// Clears marks, bites, opener memory, windows, the whistle cooldown, the Reaper lockout,
        /// volley flags and Rout timers; the other ability cooldowns, Pounce charges, the boss pin
        /// instant, the Bloodbond window, Mode and the wolf are left as they are.
        /// </summary>
        public void Reset()
        {
            _marks.Clear(); _bites.Clear();
            _openerSeen.Clear(); _openerOrder.Clear();
            _lastOpener = double.NegativeInfinity;
            _dodgeUntil = _pinUntil = _killshotUntil = _packHuntUntil = _whistleUntil = _whistleReady = 0;
            _reaperReady = 0;
            _skewerVolley = _skewerHrPaid = false;
            _routNext.Clear();
        }

        private sealed class MarkEntry
        {
            public string Id = "";
            public bool Boss;
            public double Applied;
            public double Expires;
            /// <summary>
            /// Set once a Pounce waives its cooldown on this mark.
            /// </summary>
            public bool WaiverUsed;
            public bool Skewer;     // Skewer mark, outside the mark cap
        }
    }

    /// <summary>
    /// Immutable bundle of pack count, lifetime, scale and bite damage; its constructor is
    /// internal, so only this assembly creates it.
    /// </summary>
    public readonly struct HuntsEndPackSpec
    {
        public int Count { get; }
        public double LifetimeSeconds { get; }
        public float ScaleFactor { get; }
        public float BiteDamage { get; }

        internal HuntsEndPackSpec(int count, double lifetimeSeconds, float scaleFactor, float biteDamage)
        {
            Count = count;
            LifetimeSeconds = lifetimeSeconds;
            ScaleFactor = scaleFactor;
            BiteDamage = biteDamage;
        }
    }

    /// <summary>
    /// String ids and cycling for WolfMode; Parse and ToId round-trip the four named modes.
    /// </summary>
    public static class WolfModes
    {
        public static string ToId(WolfMode m)
        {
            switch (m)
            {
                case WolfMode.Opener: return "opener";
                case WolfMode.Guard: return "guard";
                case WolfMode.Heel: return "heel";
                // Modes without their own case map to "assist".
                default: return "assist";
            }
        }
        public static WolfMode Parse(string id)
        {
            switch (id)
            {
                case "opener": return WolfMode.Opener;
                case "guard": return WolfMode.Guard;
                case "heel": return WolfMode.Heel;
                // Unknown or null ids parse as Assist, so a bad saved value falls back to Assist.
                default: return WolfMode.Assist;
            }
        }
        /// <summary>
        /// Steps the mode's numeric value modulo 4, cycling through the values numbered 0 to 3.
        /// </summary>
        public static WolfMode Next(WolfMode m) => (WolfMode)(((int)m + 1) % 4);
        /// <summary>
        /// Only Assist and Opener send the wolf after the ranger's chosen target.
        /// </summary>
        public static bool FollowsRangerTarget(WolfMode m) => m == WolfMode.Assist || m == WolfMode.Opener;
    }
}
