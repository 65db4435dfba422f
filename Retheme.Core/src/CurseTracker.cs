/*
 * Keeps at most one curse per target, in a dictionary keyed by target id, and turns each curse
 * into timed damage ticks. Apply creates or refreshes a record; when the table is full it evicts
 * the least recently applied record first. Advance must be called with the current time: it emits
 * every tick that is due, in time order, and drops records with no ticks left. Shorten, Detonate,
 * TargetDied, Remove and Clear end or cut curses early. TargetDied can move a Blight onto a nearby
 * candidate. A shared counter orders applications and breaks ties when evicting.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Retheme.Core
{
    /// <summary>
    /// One damage tick from Advance. CloudHop null means the tick has no cloud link, 0 counts as
    /// FromCloud, and CloudSpreadHops reports null as 0.
    /// </summary>
    public readonly struct CurseTick
    {
        public long TargetId { get; }
        public long OwnerId { get; }
        public CurseKind Kind { get; }
        public float Damage { get; }
        public double Time { get; }
        internal int? CloudHop { get; }
        public bool FromCloud => CloudHop == 0;
        public int CloudSpreadHops => CloudHop ?? 0;

        public CurseTick(long targetId, long ownerId, CurseKind kind, float damage, double time)
            : this(targetId, ownerId, kind, damage, time, null) { }

        internal CurseTick(long targetId, long ownerId, CurseKind kind, float damage, double time, int? cloudSpreadHops)
        {
            TargetId = targetId; OwnerId = ownerId; Kind = kind;
            Damage = damage; Time = time; CloudHop = cloudSpreadHops;
        }
    }

    /// <summary>
    /// What TargetDied reports: the curse owner and kind, any eitr refund, and the id a Blight
    /// hopped to, if any.
    /// </summary>
    public sealed class CurseDeath
    {
        public long OwnerId { get; internal set; }
        public CurseKind Kind { get; internal set; }
        public float EitrRefund { get; internal set; }
        public long? HoppedTo { get; internal set; }
    }

    public readonly struct AreaTarget
    {
        public long Id { get; }
        public bool IsBoss { get; }
        public float MaxHealth { get; }

        public AreaTarget(long id, bool isBoss = false, float maxHealth = 0f)
        {
            Id = id; IsBoss = isBoss; MaxHealth = maxHealth;
        }
    }

    public sealed class CurseTracker
    {
        /// <summary>
        /// Mutable per-target state, changed in place by Apply, Advance, Shorten and TargetDied.
        /// </summary>
        private sealed class Rec
        {
            public long Target; public long Owner; public CurseKind Kind; public float TickDamage;
            public int TicksLeft; public float DotTotal; public double NextTick; public double TickSeconds;
            public double FirstAppliedAt; public double AppliedAt; public long ApplicationOrder;
            public int? CloudSpreadHops; public double CloudUntil = double.NegativeInfinity;
            public bool Hopped; public bool Boss;
            public bool DeepCurse, Ramped;
            /// <summary>
            /// Time of the final remaining tick. For example, NextTick 10, TicksLeft 3 and
            /// TickSeconds 1 give 12.
            /// </summary>
            public double LastTick => NextTick + (TicksLeft - 1) * TickSeconds;
        }
        private readonly NecromancerConfig _c;
        /// <summary>
        /// Rises by one on every Apply and every hop, so records applied at the same time still
        /// have a strict order.
        /// </summary>
        private long _applicationOrder;
        private readonly Dictionary<long, Rec> _recs = new();

        public CurseTracker(NecromancerConfig cfg)
        { _c = cfg ?? throw new ArgumentNullException(nameof(cfg)); }

        public int Count => _recs.Count;
        public bool IsCursed(long targetId) => _recs.ContainsKey(targetId);
        public CurseKind? KindOf(long targetId) => _recs.TryGetValue(targetId, out var r) ? r.Kind : null;
        public long? OwnerOf(long targetId) => _recs.TryGetValue(targetId, out var r) ? r.Owner : null;
        /// <summary>
        /// Uses Damage, so a ramped deep curse reports its boosted remaining total.
        /// </summary>
        public float RemainingDot(long targetId)
            => _recs.TryGetValue(targetId, out var r) ? r.TicksLeft * Damage(r) : 0f;
        public int TicksLeft(long targetId)
            => _recs.TryGetValue(targetId, out var r) ? r.TicksLeft : 0;
        /// <summary>
        /// Rounds to whole ticks, with a minimum of one. For example, 6 seconds at 1.5 seconds per
        /// tick gives 4 ticks, and a zero duration still gives 1.
        /// </summary>
        private int TickCount(double duration) => Math.Max(1, (int)Math.Round(duration / _c.CurseTickSeconds));

        public long? Apply(long targetId, long ownerId, CurseKind kind, float dotTotal, double durationSeconds, double now, bool isBoss)
            => Apply(targetId, ownerId, kind, dotTotal, durationSeconds, now, isBoss, false);

        /// <summary>
        /// Returns the id of a record evicted to make room, or null when nothing was evicted.
        /// </summary>
        internal long? Apply(long targetId, long ownerId, CurseKind kind, float dotTotal, double durationSeconds,
            double now, bool isBoss, bool deepCurse, bool spread = false, int? cloudSpreadHops = null)
        {
            var ticks = TickCount(durationSeconds);
            // Negative totals clamp to 0. For example, 40 over 4 ticks gives 10 per tick.
            var newTick = Math.Max(0f, dotTotal) / ticks;
            long? evicted = null;
            var replace = true;
            // For deep curses, direct cloud hits (hops 0) and spreads, all expired records are
            // purged and the existing tick schedule is kept. Otherwise only a lapsed deep curse on
            // this target is dropped, and the schedule restarts further down.
            var retainExpired = deepCurse || cloudSpreadHops == 0 || spread;
            if (retainExpired) { RemoveExpired(now); }
            else if (_recs.TryGetValue(targetId, out var stale) && stale.DeepCurse && stale.LastTick < now) { _recs.Remove(targetId); }
            if (_recs.TryGetValue(targetId, out var r))
            {
                // A stronger per-tick damage always wins, and an equal one wins unless this is a
                // spread. The owner and boss flag update even when the damage is not replaced.
                replace = newTick > r.TickDamage || (newTick == r.TickDamage && !spread);
                if (replace) { r.Kind = kind; r.TickDamage = newTick; r.DotTotal = newTick * ticks; r.Hopped = false; }
                r.Owner = ownerId; r.Boss = isBoss;
            }
            else
            {
                // Eviction picks the oldest AppliedAt, with ties broken by ApplicationOrder. The
                // new target is always admitted.
                if (_recs.Count >= _c.MaxCursedTargets)
                {
                    var stalest = _recs.Values.OrderBy(x => x.AppliedAt).ThenBy(x => x.ApplicationOrder).First();
                    _recs.Remove(stalest.Target);
                    evicted = stalest.Target;
                }
                r = new Rec { Target = targetId, Owner = ownerId, Kind = kind, TickDamage = newTick,
                              Boss = isBoss, FirstAppliedAt = now, NextTick = now + _c.CurseTickSeconds,
                              DotTotal = newTick * ticks };
                _recs[targetId] = r;
            }
            r.DeepCurse = deepCurse;
            // The ramp bonus survives only while the curse stays deep; a plain application clears
            // it.
            r.Ramped = deepCurse && r.Ramped;
            if (!retainExpired) { r.NextTick = now + _c.CurseTickSeconds; }
            r.TickSeconds = _c.CurseTickSeconds;
            r.TicksLeft = ticks;
            // When a kept schedule is already overdue, ticks are added for the missed slots so
            // Advance still fires them. For example, NextTick 10, tick 1 and now 12.5 add
            // floor(2.5)+1 = 3 ticks.
            if (retainExpired && r.NextTick <= now)
            {
                r.TicksLeft += (int)Math.Floor((now - r.NextTick) / r.TickSeconds) + 1;
            }
            // The hop count is written when the hit comes straight from a cloud or when this
            // application replaced the curse. CloudUntil then covers every tick up to the curse's
            // last one.
            if (cloudSpreadHops == 0 || replace)
            {
                r.CloudSpreadHops = cloudSpreadHops;
                r.CloudUntil = r.CloudSpreadHops.HasValue ? r.LastTick : double.NegativeInfinity;
            }
            r.AppliedAt = now; r.ApplicationOrder = ++_applicationOrder;
            return evicted;
        }
        internal void RemoveExpired(double now)
        {
            // Copies the matches before removing them, so the dictionary is not changed while it
            // is being enumerated.
            foreach (var r in _recs.Values.Where(r => r.LastTick < now).ToList())
            {
                _recs.Remove(r.Target);
            }
        }
        private void Ramp(Rec r, double now)
        {
            // Turns the bonus on once DeepCurseRampSeconds have passed since FirstAppliedAt.
            // Nothing here turns it off again.
            if (r.DeepCurse && now - r.FirstAppliedAt >= _c.DeepCurseRampSeconds) { r.Ramped = true; }
        }
        /// <summary>
        /// For example, a tick of 10 with a bonus of 0.5 deals 15 once ramped.
        /// </summary>
        private float Damage(Rec r) => r.Ramped ? r.TickDamage * (1f + _c.DeepCurseDamageBonus) : r.TickDamage;

        public List<CurseTick> Advance(double now)
        {
            var ticks = new List<CurseTick>();
            // Iterates over a copy because finished records are removed inside the loop.
            foreach (var r in _recs.Values.ToList())
            {
                while (r.TicksLeft > 0 && r.NextTick <= now)
                {
                    // Ramps at each tick's own time, so catch-up ticks switch to the bonus at the
                    // right tick rather than at now.
                    Ramp(r, r.NextTick);
                    ticks.Add(new CurseTick(r.Target, r.Owner, r.Kind, Damage(r), r.NextTick,
                        r.NextTick <= r.CloudUntil ? r.CloudSpreadHops : null));
                    r.TicksLeft--; r.NextTick += r.TickSeconds;
                }
                if (r.TicksLeft <= 0) _recs.Remove(r.Target);
            }
            // Sorting by time and then by target id gives one deterministic order across targets.
            return ticks.OrderBy(t => t.Time).ThenBy(t => t.TargetId).ToList();
        }

        public bool Shorten(long targetId, double seconds)
        {
            if (!_recs.TryGetValue(targetId, out var r)) { return false; }
            // Seconds round to whole ticks; for example, 2.4 seconds at 1 second per tick removes
            // 2. The method returns true even when this ends the curse.
            r.TicksLeft -= (int)Math.Round(seconds / r.TickSeconds);
            if (r.TicksLeft <= 0) _recs.Remove(targetId);
            return true;
        }

        /// <summary>
        /// Remaining ticks times the current per-tick damage, which is ramped only if already
        /// ramped, times the multiplier. An uncursed target yields 0.
        /// </summary>
        public float Detonate(long targetId, float multiplier)
        {
            var d = RemainingDot(targetId);
            _recs.Remove(targetId);
            return d * multiplier;
        }
        /// <summary>
        /// Unlike the public overload, this uses the full DotTotal and checks the ramp at now
        /// first. For example, DotTotal 40, bonus 0.5 and multiplier 2 give 120.
        /// </summary>
        internal float Detonate(long targetId, float multiplier, double now)
        {
            if (!_recs.TryGetValue(targetId, out var r)) { return 0f; }
            Ramp(r, now);
            var d = r.DotTotal * (r.Ramped ? 1f + _c.DeepCurseDamageBonus : 1f);
            _recs.Remove(targetId);
            return d * multiplier;
        }

        public CurseDeath TargetDied(long targetId, IReadOnlyList<AreaTarget> hopCandidates, double now)
        {
            // Returns null when the target carries no curse. Otherwise the record is removed
            // before any hop is considered.
            if (!_recs.TryGetValue(targetId, out var r)) { return null; }
            _recs.Remove(targetId);
            var result = new CurseDeath { OwnerId = r.Owner, Kind = r.Kind };
            if (r.Kind == CurseKind.SoulBrand && !r.Boss) { result.EitrRefund = _c.SoulBrandKillEitr; }
            // A Blight hops only if it has not hopped already, was not on a boss, still has ticks,
            // and candidates were given.
            if (r.Kind == CurseKind.Blight && !r.Hopped && !r.Boss && r.TicksLeft > 0 && hopCandidates != null)
            {
                foreach (var candidate in hopCandidates)
                {
                    if (candidate.Id == targetId) { continue; }
                    // Skips targets that already carry an equal or stronger per-tick curse. A
                    // target not yet cursed is also skipped when the table is full, because hops
                    // never evict.
                    if (_recs.TryGetValue(candidate.Id, out var existing) && existing.TickDamage >= r.TickDamage) { continue; }
                    if (!_recs.ContainsKey(candidate.Id) && _recs.Count >= _c.MaxCursedTargets) { continue; }
                    // Reusing an existing record keeps its Ramped flag, but only while the hop is
                    // deep; its FirstAppliedAt is also kept.
                    var hop = existing ?? new Rec { Target = candidate.Id };
                    hop.Owner = r.Owner; hop.Kind = CurseKind.Blight;
                    hop.TickDamage = r.TickDamage; hop.TicksLeft = r.TicksLeft;
                    hop.DotTotal = hop.TickDamage * hop.TicksLeft;
                    // The hop carries over the remaining ticks and per-tick damage, and its first
                    // tick comes one interval after the death.
                    hop.TickSeconds = r.TickSeconds; hop.NextTick = now + r.TickSeconds;
                    hop.AppliedAt = now; hop.Hopped = true; hop.Boss = candidate.IsBoss;
                    hop.FirstAppliedAt = existing?.FirstAppliedAt ?? now;
                    hop.DeepCurse = r.DeepCurse;
                    hop.Ramped = hop.Ramped && hop.DeepCurse;
                    hop.CloudUntil = double.NegativeInfinity;
                    hop.CloudSpreadHops = null;
                    hop.ApplicationOrder = ++_applicationOrder;
                    _recs[candidate.Id] = hop;
                    result.HoppedTo = candidate.Id;
                    // Only the first acceptable candidate, in list order, receives the hop.
                    break;
                }
            }
            return result;
        }

        public void Remove(long targetId) => _recs.Remove(targetId);
        public void Clear() => _recs.Clear();
    }
}
