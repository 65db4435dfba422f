using System;
using System.Collections.Generic;
using System.Linq;

namespace Retheme.Core;

// ===================================================================
// Sunder marks. Repeated Adds on the same actor id stack a bounded,
// expiring damage vulnerability toward the player. Pure stack math; the
// actor-id keying and when to call Add are owner-side.
// ===================================================================

public sealed class RendTracker
{
    private readonly BerserkerConfig _c;
    private readonly Dictionary<int, (int Stacks, double Expires)> _marks = new();

    public RendTracker(BerserkerConfig cfg)
        => _c = cfg ?? throw new ArgumentNullException(nameof(cfg));

    public int Count => _marks.Count;

    public int Add(int id, double now)
    {
        Prune(now);                          // expired marks do not stack
        // This is floored at 1 so a zero or negative setting still allows a single stack.
        var max = Math.Max(1, _c.SunderingMaxStacks);
        // A known mark gains one stack up to the cap, and every Add refreshes expiry. For example,
        // with cap 3, successive Adds return 1, 2, 3, 3.
        int stacks = _marks.TryGetValue(id, out var cur)
            ? Math.Min(max, cur.Stacks + 1) : 1;
        _marks[id] = (stacks, now + _c.SunderingSeconds);
        // Bounded: evict oldest by expiry.
        while (_marks.Count > Math.Max(1, _c.SunderingMaxTracked))
        {
            // The earliest-expiring mark goes first. Ties break by dictionary enumeration order.
            int oldest = _marks.OrderBy(kv => kv.Value.Expires).First().Key;
            _marks.Remove(oldest);
        }
        return stacks;
    }
    /// <summary>
    /// This does not prune. An expired entry reads as 0 stacks, since expiry is exclusive at now ==
    /// Expires.
    /// </summary>
    public int Stacks(int id, double now)
        => _marks.TryGetValue(id, out var m) && now < m.Expires ? m.Stacks : 0;
    /// <summary>Attacker damage multiplier the mark grants (0 stacks = 1.0).
    /// Pure: caller gates aggro/combat and the owner's damage multipliers.</summary>
    public float Factor(int id, double now)
        => 1f + Stacks(id, now) * Math.Max(0f, _c.SunderingDamagePerStack);
    public void Forget(int id) => _marks.Remove(id);
    public void Clear() => _marks.Clear();

    private void Prune(double now)
    {
        foreach (int id in _marks.Where(kv => now >= kv.Value.Expires)
                                 .Select(kv => kv.Key).ToList())
            _marks.Remove(id);
    }
}
