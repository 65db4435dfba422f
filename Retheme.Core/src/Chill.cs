/*
 * ChillTracker keeps one meter, freeze window and immunity window for each long id. Hit creates an
 * entry the first time it sees an id, and Forget removes it. IsFrozen, IsImmune and Meter only
 * read: for an id with no entry they return false, false and 0. Each counted hit calls the random
 * source twice, first for the high/low roll and then for the amount.
 */
namespace Retheme.Core;

public readonly struct ChillResult
{
    public bool Counted { get; }
    public float Added { get; }
    public float Meter { get; }
    public bool Froze { get; }
    public double FreezeSeconds { get; }
    public bool HighRoll { get; }
    public ChillResult(bool counted, float added, float meter, bool froze, double freezeSeconds, bool highRoll)
    { Counted = counted; Added = added; Meter = meter; Froze = froze; FreezeSeconds = freezeSeconds; HighRoll = highRoll; }
}

// Chill meter: each eligible hit adds a random chunk; at the threshold it freezes the
// target for the next duration in the sequence. Once the sequence is used up, the target
// is immune for a while after the freeze ends. Pure, instance-owned state.
public sealed class ChillTracker
{
    private readonly MageConfig _cfg;
    private readonly Func<double> _rng;
    private readonly Dictionary<long, Target> _targets = new();

    public ChillTracker(MageConfig cfg, Func<double> rng) { _cfg = cfg; _rng = rng; }

    private Target Get(long id)
    {
        if (!_targets.TryGetValue(id, out var t)) _targets[id] = t = new Target();
        return t;
    }

    public bool IsFrozen(long id, double now) => _targets.TryGetValue(id, out var t) && now < t.FrozenUntil;
    public bool IsImmune(long id, double now) => _targets.TryGetValue(id, out var t) && now >= t.FrozenUntil && now < t.ImmuneUntil;
    public double Meter(long id, double now) => _targets.TryGetValue(id, out var t) ? Decayed(t, now) : 0;

    // Current meter given lazy decay since the last hit, after the hold delay.
    private double Decayed(Target t, double now)
    {
        var decayStart = t.LastHit + _cfg.ChillHoldSeconds;
        // Example with a hold of 2 s and decay of 10 per second, meter 50, last hit at t=0: at t=1
        // the meter is still 50, at t=5 it is 50-(5-2)*10=20, and it never goes below 0.
        return now <= decayStart ? t.Meter : Math.Max(0, t.Meter - (now - decayStart) * _cfg.ChillDecayPerSecond);
    }

    public void Forget(long id) => _targets.Remove(id);

    /// <summary>Apply a chilling hit. Ineligible/frozen/immune targets are untouched.</summary>
    public ChillResult Hit(long id, double now, bool eligible = true, float gainFactor = 1f)
    {
        var t = Get(id);
        // Get runs before this check, so even a rejected hit creates an entry. The stored meter is
        // not written here; only the decayed value is reported.
        if (!eligible || now < t.FrozenUntil || now < t.ImmuneUntil) return new ChillResult(false, 0, (float)Decayed(t, now), false, 0, false);

        // A hit more than FreezeSequenceResetSeconds after the last freeze began restarts the
        // duration sequence.
        if (t.Step > 0 && now - t.LastFreezeStart > _cfg.FreezeSequenceResetSeconds) t.Step = 0;
        // When every duration has been used and the immunity window has passed, the sequence also
        // restarts; the NegativeInfinity test requires that immunity was actually set.
        if (t.Step > 0 && now >= t.ImmuneUntil && t.ImmuneUntil > double.NegativeInfinity && t.Step >= _cfg.FreezeDurations.Length) t.Step = 0;
        t.Meter = Decayed(t, now);

        var high = _rng() < _cfg.ChillHighChance;
        var lo = high ? _cfg.ChillHighMin : _cfg.ChillLowMin;
        var hi = high ? _cfg.ChillHighMax : _cfg.ChillLowMax;
        // The chunk is uniform between lo and hi, scaled by gainFactor (a negative factor counts
        // as 0) and capped at 100.
        var add = Math.Min(100f, (lo + (float)_rng() * (hi - lo)) * Math.Max(0f, gainFactor));
        t.Meter += add;
        t.LastHit = now;

        if (t.Meter < _cfg.ChillThreshold) return new ChillResult(true, add, (float)t.Meter, false, 0, high);

        t.Meter = 0;
        // Clamping the index makes any step past the end reuse the last duration.
        var idx = Math.Min(t.Step, _cfg.FreezeDurations.Length - 1);
        var dur = _cfg.FreezeDurations[idx];
        t.FrozenUntil = now + dur;
        t.LastFreezeStart = now;
        t.Step++;
        // Immunity is set only on the final step of the sequence, and it starts when that freeze
        // ends.
        if (t.Step >= _cfg.FreezeDurations.Length) t.ImmuneUntil = t.FrozenUntil + _cfg.FreezeImmunitySeconds;
        return new ChillResult(true, add, 0, true, dur, high);
    }

    private sealed class Target
    {
        public double Meter;
        public int Step;
        public double LastHit = double.NegativeInfinity;
        public double FrozenUntil = double.NegativeInfinity;
        public double ImmuneUntil = double.NegativeInfinity;
        public double LastFreezeStart = double.NegativeInfinity;
    }
}
