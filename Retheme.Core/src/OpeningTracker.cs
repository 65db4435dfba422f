using System;
using System.Collections.Generic;

namespace Retheme.Core;

/// <summary>
/// Short-lived credit on a marked target for opening it. While it stands, the opener's next
/// critical strike and the follower's first hit on the target land for more.
/// </summary>
public sealed class OpeningTracker
{
    // One key per (opener, target), keyed by ids.
    private readonly Dictionary<(long Owner, long Target), Opening> _openings = new Dictionary<(long, long), Opening>();

    private sealed class Opening
    {
        public double Until;
        public float BudgetLeft;
        public bool FirstHitDone;

        // Its own clock, because a riposte's window is short and was never meant to be the length
        // the opening itself was opened for.
        public double RiposteUntil = double.NegativeInfinity;
    }

    /// <summary>
    /// Returns null once now reaches Until. An expired entry stays stored, but it reads as absent
    /// until Forget, Clear or a fresh Apply replaces it.
    /// </summary>
    private Opening Live(long owner, long target, double now)
    {
        return _openings.TryGetValue((owner, target), out var o) && now < o.Until ? o : null;
    }

    public bool IsActive(long owner, long target, double now) => Live(owner, target, now) != null;

    public double Remaining(long owner, long target, double now)
    {
        var o = Live(owner, target, now);
        return o == null ? 0.0 : o.Until - now;
    }

    /// <summary>Damage the opener may still gain back this window.</summary>
    public float RefundBudgetLeft(long owner, long target, double now) =>
        Live(owner, target, now)?.BudgetLeft ?? 0f;

    /// <summary>
    /// Open, or extend, the window. Only the first opening of the window gets a budget; an
    /// extension keeps the one already granted.
    /// </summary>
    public OpeningApplied Apply(long owner, long target, double seconds, double now, float refundBudget)
    {
        // Zero or negative seconds neither opens nor extends. The reported end is the live
        // window's end, or now when nothing is live.
        if (seconds <= 0)
            return new OpeningApplied(false, Live(owner, target, now)?.Until ?? now);

        var existing = Live(owner, target, now);
        if (existing != null)
        {
            // Max keeps a shorter re-apply from cutting a longer window short: Until 12, now 10,
            // seconds 1 leaves 12. The budget and first-hit flag carry over unchanged.
            existing.Until = Math.Max(existing.Until, now + seconds);
            return new OpeningApplied(false, existing.Until);
        }

        var fresh = new Opening { Until = now + seconds, BudgetLeft = Math.Max(0f, refundBudget) };
        _openings[(owner, target)] = fresh;
        return new OpeningApplied(true, fresh.Until);
    }

    /// <summary>Take back what the caller earned against this grant, up to what remains of it.</summary>
    public float TakeRefund(long owner, long target, float requested, double now)
    {
        var o = Live(owner, target, now);
        if (o == null || requested <= 0f) return 0f;
        // The budget only drains. With 30 left, a request of 50 grants 30 and leaves 0, so further
        // refunds this window return 0.
        var granted = Math.Min(requested, o.BudgetLeft);
        o.BudgetLeft -= granted;
        return granted;
    }

    /// <summary>True once per opening — the follower's first blow only ever lands the once.</summary>
    public bool MarkFirstHit(long owner, long target, double now)
    {
        var o = Live(owner, target, now);
        if (o == null || o.FirstHitDone) return false;
        o.FirstHitDone = true;
        return true;
    }

    /// <summary>Arm the riposte window on a live opening, up to the given time.</summary>
    public void ArmRiposte(long owner, long target, double until, double now)
    {
        var o = Live(owner, target, now);
        if (o != null) o.RiposteUntil = until;
    }

    /// <summary>Consume an armed riposte; true when it was still within its window.</summary>
    public bool TryConsumeRiposte(long owner, long target, double now)
    {
        var o = Live(owner, target, now);
        if (o == null || o.RiposteUntil == double.NegativeInfinity) return false;
        // The armed riposte is spent on a late attempt as well, so a miss also disarms it.
        var hit = now <= o.RiposteUntil;
        o.RiposteUntil = double.NegativeInfinity;
        return hit;
    }

    public void Forget(long target)
    {
        // Keys are copied first because removing from the dictionary while enumerating its Keys
        // throws.
        foreach (var key in new List<(long, long)>(_openings.Keys))
            if (key.Item2 == target) _openings.Remove(key);
    }

    public void Clear() => _openings.Clear();
}
