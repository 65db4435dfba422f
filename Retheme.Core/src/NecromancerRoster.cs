using System;
using System.Collections.Generic;
using System.Linq;

namespace Retheme.Core
{
    /// <summary>One live thrall.</summary>
    public sealed class Thrall
    {
        public int Id { get; internal set; }

        /// <summary>Bone, Rot or Wraith — set by the build at raise time. Never
        /// changes; the scaling reads the live roster each tick, so a thrall's
        /// type staying fixed while the build changes is safe.</summary>
        public ThrallType Type { get; internal set; }

        /// <summary>The thrall's combat personality. <see cref="ThrallRole.Balanced"/>
        /// for a Rot or Wraith thrall.</summary>
        public ThrallRole Role { get; internal set; }

        /// <summary>Game-time second it dissolves.</summary>
        public double ExpiresAt { get; internal set; }

        /// <summary>Bonded Host's exact additive lifetime share, retained so
        /// the bonus is granted to a thrall only once.</summary>
        public double BondedLifetimeBonusSeconds { get; internal set; }

        /// <summary>Grave Surge conscripts. They sit outside the permanent cap.</summary>
        public bool Surge { get; internal set; }
    }

    /// <summary>The result of trying to animate a thrall.</summary>
    public sealed class RaiseResult
    {
        public bool Ok { get; }
        public NecromancerFailure Reason { get; }
        public Thrall Thrall { get; }

        /// <summary>Max-health points the raise costs.</summary>
        public float LifeCost { get; }

        public MinionStats Stats { get; }

        /// <summary>The thrall that cap order dissolved to make room, or null.</summary>
        public Thrall Replaced { get; internal set; }

        internal RaiseResult(NecromancerFailure why)
        {
            Reason = why;
        }

        internal RaiseResult(Thrall t, float cost, MinionStats stats)
        {
            Ok = true;
            Thrall = t;
            LifeCost = cost;
            Stats = stats;
        }
    }

    /// <summary>
    /// The vault's thralls, oldest first. The build decides what ANIMATES — a
    /// Bone, Rot or Wraith thrall, with which role — and that is decided at raise
    /// time: the thrall keeps its type and role until it expires.
    /// <para>Everything here is pure; the game wires positions, model swaps,
    /// rally targets and dissolve animations onto the returned thralls.</para>
    /// </summary>
    public sealed class ThrallRoster
    {
        private readonly List<Thrall> _live = new List<Thrall>();
        private int _nextId = 1;
        private double _nextRaise = double.NegativeInfinity;
        private readonly NecromancerConfig _c;
        private readonly NecromancerMath _m;

        /// <summary>Most live skeletons of one role a raise will still pick.</summary>
        public const int MaxPerRole = 3;

        /// <summary>Test-only deterministic draw, [0,1).</summary>
        internal Func<double> Roll { get; set; }

        private readonly Random _rng = new Random();

        /// <summary>Weighted draw (2:1:1) among the roles not yet at their cap.</summary>
        internal ThrallRole PickRole()
        {
            // Only Bone thralls count toward a role's cap; Rot and Wraith never do. A role with
            // MaxPerRole live skeletons drops out of the draw.
            var weights = new[] { (ThrallRole.SwordShield, 2), (ThrallRole.Archer, 1), (ThrallRole.Poison, 1) }
                .Where(w => _live.Count(x => x.Type == ThrallType.Bone && x.Role == w.Item1) < MaxPerRole)
                .ToList();
            // With every role full, a raise still returns SwordShield, so the per-role cap limits
            // the draw but never blocks a raise.
            if (weights.Count == 0) return ThrallRole.SwordShield;

            // The roll is scaled to the sum of the weights still in play. With all three open the
            // sum is 4, so a draw of 0.6 gives 2.4, which passes SwordShield (2) and leaves 0.4,
            // which lands on Archer.
            double roll = (Roll != null ? Roll() : _rng.NextDouble()) * weights.Sum(w => w.Item2);
            foreach (var w in weights)
            {
                if (roll < w.Item2) return w.Item1;
                roll -= w.Item2;
            }
            // This is reached only when the roll is not below the last remaining weight, for
            // example when Roll returns 1 or more.
            return weights[weights.Count - 1].Item1;
        }

        public ThrallRoster(NecromancerConfig cfg, NecromancerMath math)
        {
            _c = cfg ?? throw new ArgumentNullException(nameof(cfg));
            _m = math ?? throw new ArgumentNullException(nameof(math));
        }

        public IReadOnlyList<Thrall> Live => _live;

        /// <summary>Thralls occupying the permanent cap — Grave Surge's outside it.</summary>
        public int CappedCount => _live.Count(t => !t.Surge);
        public int Count => _live.Count;

        /// <summary>
        /// Null on an empty roster, so callers don't need to treat an empty list specially.
        /// </summary>
        public double? SoonestExpiry =>
            _live.Count == 0 ? null : _live.Min(t => t.ExpiresAt);

        /// <summary>Below cap a tap raises a thrall; at cap it recalls.</summary>
        public TapKAction Tap(NecromancerBuild b)
        {
            // Surge thralls are left out of the count, so a Grave Surge never turns a tap into a
            // recall.
            return CappedCount < _m.ThrallCap(b) ? TapKAction.Raise : TapKAction.Recall;
        }

        /// <summary>Animates a thrall of this build's kind — <see cref="ThrallType.Bone"/>,
        /// <see cref="ThrallType.Rot"/> or <see cref="ThrallType.Wraith"/> — with the role the roster picked.</summary>
        public RaiseResult TryRaise(NecromancerBuild b, double now, float health, float maxHealth)
        {
            return TryRaise(b, now, health, maxHealth, false, 0f, false, false);
        }

        /// <summary>
        /// <see cref="TryRaise(NecromancerBuild, double, float, float)"/> with the
        /// revenant's state supplied. <paramref name="free"/> raises cost no
        /// life; <paramref name="replaceOldest"/> dissolves the oldest permanent
        /// thrall to make room when the cap is full.
        /// </summary>
        internal RaiseResult TryRaise(NecromancerBuild b, double now, float health, float maxHealth,
                                      bool revenantAlive, float revenantFuryDamageBonus,
                                      bool free = false, bool replaceOldest = false)
        {
            // The cooldown is checked first, so a raise that is too soon reports RaiseTooSoon even
            // when the cap or the life floor would also refuse it.
            if (now < _nextRaise) return new RaiseResult(NecromancerFailure.RaiseTooSoon);

            Thrall replaced = null;
            if (CappedCount >= _m.ThrallCap(b))
            {
                if (!replaceOldest) return new RaiseResult(NecromancerFailure.ThrallCap);
                // Ids only increase, so the lowest id is the oldest permanent thrall. Surge
                // thralls are never chosen, and null is possible only when the cap is full with no
                // permanent thrall in it.
                replaced = _live.Where(x => !x.Surge).OrderBy(x => x.Id).FirstOrDefault();
                if (replaced == null) return new RaiseResult(NecromancerFailure.ThrallCap);
            }

            float cost = free ? 0f : _m.LifeCost(b, maxHealth);
            // A free raise still needs current health at or above the floor, because cost 0 only
            // removes the subtraction.
            if (health - cost < _m.LifeFloor(maxHealth))
                return new RaiseResult(NecromancerFailure.LifeFloor);

            // Nothing changes until every check has passed. A refused raise starts no cooldown and
            // leaves the thrall it would have replaced alive.
            _nextRaise = now + _c.ThrallRaiseInterval;
            // The replaced thrall is removed before Add, so its role slot is already free when
            // PickRole counts skeletons.
            if (replaced != null) _live.Remove(replaced);
            var type = _m.ThrallFor(b);
            var thrall = Add(type, now + _m.ThrallLifetime(b), false, LifetimeBonus(b, revenantAlive));
            var stats = _m.Thrall(b, type, revenantAlive, revenantFuryDamageBonus);
            return new RaiseResult(thrall, cost, stats) { Replaced = replaced };
        }

        /// <summary>Conscripts a Grave Surge's thralls outside the permanent cap,
        /// each living for the surge's lifetime. No life is charged.</summary>
        public List<RaiseResult> AddSurge(NecromancerBuild b, double now)
        {
            return AddSurge(b, now, false, 0f);
        }

        internal List<RaiseResult> AddSurge(NecromancerBuild b, double now,
                                            bool revenantAlive, float revenantFuryDamageBonus)
        {
            var res = new List<RaiseResult>();
            var type = _m.ThrallFor(b);
            double lifetimeBonus = LifetimeBonus(b, revenantAlive);
            // Surge conscripts skip the raise cooldown, the cap and the life check, and they leave
            // _nextRaise as it was.
            for (int i = 0; i < _c.GraveSurgeThralls; i++)
            {
                var thrall = Add(type, now + _c.GraveSurgeLifetime, true, lifetimeBonus);
                res.Add(new RaiseResult(thrall, 0f, _m.Thrall(b, type, revenantAlive, revenantFuryDamageBonus)));
            }
            return res;
        }

        /// <summary>
        /// Grants Bonded Host's lifetime bonus to thralls already raised when Bonded
        /// Host becomes active. The bonus is exactly-once per thrall: the raise helper grants
        /// it for future raises, and this helper skips any thrall that already
        /// carries the host bonus.
        /// </summary>
        public void GrantBondedHost(NecromancerBuild b, bool revenantAlive, double now)
        {
            double bonus = LifetimeBonus(b, revenantAlive);
            if (bonus <= 0d) return;
            foreach (var t in _live)
            {
                // Thralls already past expiry but not yet swept get no bonus. Because the bonus is
                // always positive here, a nonzero stored share means the bonus was already
                // granted.
                if (t.ExpiresAt <= now || t.BondedLifetimeBonusSeconds != 0d) continue;
                t.ExpiresAt += bonus;
                t.BondedLifetimeBonusSeconds = bonus;
            }
        }

        private double LifetimeBonus(NecromancerBuild b, bool revenantAlive)
        {
            return _m.BondedHostActive(b, revenantAlive) ? _c.BondedHostLifetimeBonusSeconds : 0d;
        }

        private Thrall Add(ThrallType type, double expires, bool surge, double bondedLifetimeBonus)
        {
            // The bond share is folded into ExpiresAt at creation. For example, raised at 100 with
            // a 60 s lifetime and a 15 s bonus, the thrall expires at 175.
            var t = new Thrall
            {
                Id = _nextId++,
                Type = type,
                Role = type == ThrallType.Bone ? PickRole() : ThrallRole.Balanced,
                ExpiresAt = expires + bondedLifetimeBonus,
                Surge = surge,
                BondedLifetimeBonusSeconds = bondedLifetimeBonus,
            };
            _live.Add(t);
            return t;
        }

        /// <summary>Dissolves thralls whose time is up and returns them in
        /// (expiry, id) order, so the host can fire every dissolve animation in
        /// one stable pass.</summary>
        public List<Thrall> Expire(double now)
        {
            // A thrall whose expiry equals now is dissolved. The list is materialised before
            // removal so _live is not changed while it is being enumerated.
            List<Thrall> gone = _live.Where(t => t.ExpiresAt <= now)
                .OrderBy(t => t.ExpiresAt).ThenBy(t => t.Id).ToList();
            foreach (var t in gone) _live.Remove(t);
            return gone;
        }

        /// <summary>A thrall died in the field. An unknown id is a no-op and
        /// returns null.</summary>
        public Thrall Died(int id)
        {
            Thrall t = _live.FirstOrDefault(x => x.Id == id);
            if (t != null) _live.Remove(t);
            return t;
        }

        /// <summary>Everything goes down together. Returns the cohort in id
        /// order and clears the raise cooldown.</summary>
        public List<Thrall> DissolveAll()
        {
            // The copy keeps insertion order, which is id order. Resetting _nextRaise lets the
            // next raise happen at once.
            var gone = _live.ToList();
            _live.Clear();
            _nextRaise = double.NegativeInfinity;
            return gone;
        }
    }
}
