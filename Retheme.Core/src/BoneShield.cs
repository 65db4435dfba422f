using System;

namespace Retheme.Core
{
    public sealed class BoneShield
    {
        private float _pool;
        private float _max;
        // Expiry is lazy: operations first check the clock, so callers need not remember to update.
        private double _deadline = double.PositiveInfinity;

        public float Pool => _pool;
        public float Max => _max;
        public bool Active(double now) { Expire(now); return _pool > 0f; }
        // True while a linger deadline is set and not yet reached.
        public bool Lingering(double now) => now < _deadline && !double.IsPositiveInfinity(_deadline);

        public float Fill(float amount, float max, double now, float multiplier = 1f)
        {
            Expire(now);
            // `!(multiplier > 0f)` also rejects a NaN multiplier. A rejected fill returns 0 and
            // changes nothing beyond expiry.
            if (amount <= 0f || max <= 0f || !(multiplier > 0f)) { return 0f; }
            _max = max;
            // For example, a pool of 80 refilled with max 50 drops to 50 and gains 0.
            _pool = Math.Min(_pool, max); // capacity shrank: clamp what is already there
            var gained = Math.Min(amount * multiplier, max - _pool);
            _pool += gained;
            return gained;
        }

        // The damage left over after the shield takes its share.
        public float Absorb(float damage, double now)
        {
            Expire(now);
            // Zero or negative damage passes through as 0.
            if (damage <= 0f || _pool <= 0f) { return Math.Max(0f, damage); }
            var taken = Math.Min(_pool, damage);
            _pool -= taken;
            return damage - taken;
        }

        public void StartLinger(double now, double linger)
        {
            // A negative linger counts as 0, so the shield clears at the next check made at or
            // after now.
            _deadline = now + Math.Max(0d, linger);
        }

        public void Hold() => _deadline = double.PositiveInfinity;

        public void Clear()
        {
            _pool = 0f;
            _max = 0f;
            _deadline = double.PositiveInfinity;
        }

        private void Expire(double now)
        {
            // Clear also resets the deadline, so after expiry the shield stays held until a new
            // linger is started.
            if (now >= _deadline) { Clear(); }
        }
    }
}
