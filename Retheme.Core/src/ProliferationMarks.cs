using System;
using System.Collections.Generic;
using System.Linq;

namespace Retheme.Core;

/// <summary>
/// Generation marks on enemies that proliferation has touched, each with its own expiry. A
/// target marked again while its mark still stands keeps the lower generation.
/// </summary>
public sealed class ProliferationMarks
{
    private readonly Dictionary<long, (double Until, int Generation)> _marks =
        new Dictionary<long, (double Until, int Generation)>();

    public void Mark(MageConfig cfg, long id, double now, int generation)
    {
        // A victim already marked keeps the lower generation.
        if (_marks.TryGetValue(id, out var old) && now < old.Until)
            generation = Math.Min(generation, old.Generation);
        _marks[id] = (now + cfg.ProliferationMarkSeconds, generation);
    }

    /// <summary>Current generation, or 0 when unmarked.</summary>
    public int Generation(long id, double now)
    {
        // 0 doubles as unmarked, so a mark stored with generation 0 or below reads as unmarked.
        return _marks.TryGetValue(id, out var m) && now < m.Until ? m.Generation : 0;
    }

    public bool IsMarked(long id, double now) => Generation(id, now) > 0;

    /// <summary>Drop a mark outright.</summary>
    public void Forget(long id) => _marks.Remove(id);

    /// <summary>Timed-out marks are pruned so the dictionary stays bounded.</summary>
    public void Prune(double now)
    {
        // Expired keys are collected into a list first, because removing while enumerating the
        // dictionary throws.
        foreach (var id in _marks.Where(kv => now >= kv.Value.Until).Select(kv => kv.Key).ToList())
            _marks.Remove(id);
    }

    public void Clear() => _marks.Clear();

    public int Count => _marks.Count;
}
