using System;

namespace Retheme.Core
{
    /// <summary>
    /// A berserker's kill accumulator: each kill banks points, and once the
    /// charge reaches the threshold the trinket fires and locks out for its
    /// duration. The surplus carries across windows (charge 41 vs a 40
    /// threshold banks 1, not 0), capped just below the threshold.
    /// </summary>
    public sealed class TrinketCharge
    {
        private readonly BerserkerConfig _c;
        private double _lockedUntil;

        public TrinketCharge(BerserkerConfig cfg)
        {
            _c = cfg ?? throw new ArgumentNullException(nameof(cfg));
        }

        public int Charge { get; private set; }
        public int TrinketCost { get; set; }
        public double TrinketDuration { get; set; }

        /// <summary>
        /// The threshold rounds up and is at least 1. For example, cost 50 with a factor of 0.8
        /// gives 40. It is 0 with no trinket, which Spend rejects.
        /// </summary>
        public int Threshold =>
            TrinketCost > 0 ? Math.Max(1, (int)Math.Ceiling(TrinketCost * _c.TrinketCostFactor)) : 0;

        /// <summary>True while the trinket's lockout is running.</summary>
        public bool LockedOut(double now) => now < _lockedUntil;

        /// <summary>Banks <paramref name="points"/>; returns whether the trinket
        /// fired. Nothing banks while locked out.</summary>
        public bool Spend(int points, double now)
        {
            // Kills during the lockout are discarded rather than banked for later.
            if (points <= 0 || TrinketCost <= 0 || LockedOut(now)) return false;
            Charge += points;
            if (Charge < Threshold) return false;
            // A single large kill cannot bank a second firing. Threshold 40 with charge 95 keeps
            // min(55, 39) = 39.
            Charge = Math.Min(Charge - Threshold, Threshold - 1);   // surplus banked
            // A zero-duration trinket still locks out for the configured minimum.
            _lockedUntil = now + Math.Max(TrinketDuration, _c.TrinketMinLockoutSeconds);
            return true;
        }

        /// <summary>Re-reads the equipped trinket's parameters and resets any
        /// banked charge when the cost or duration actually changed.</summary>
        public void SetTrinket(int cost, double durationSeconds)
        {
            if (cost == TrinketCost && durationSeconds == TrinketDuration) return;
            TrinketCost = Math.Max(0, cost);
            TrinketDuration = Math.Max(0, durationSeconds);
            Charge = 0;
        }

        public void Reset()
        {
            Charge = 0;
            // Unlike SetTrinket, Reset also ends any running lockout.
            _lockedUntil = 0;
        }
    }
}
