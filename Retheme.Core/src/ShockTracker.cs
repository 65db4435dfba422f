using System;
using System.Collections.Generic;

namespace Retheme.Core;

/// <summary>
/// Shock timing on hit, keyed by the engine's stable actor id. A spell hit
/// marks the target Shocked for a short window; a companion's hit can then
/// stagger any marked target. The tracker owns only the timing and the
/// stagger factor; applying the stagger to an actor is the owner's.
/// </summary>
public sealed class ShockTracker
{
    private readonly MageConfig _cfg;
    private readonly Dictionary<long, double> _until = new();

    public ShockTracker(MageConfig cfg) => _cfg = cfg;

    public bool IsShocked(long id, double now)
        => _until.TryGetValue(id, out double until) && now < until;

    /// <summary>Seconds left of a target's Shock window (0 = not shocked).
    /// Read-only UI/overlay readout: does not affect timing.</summary>
    public double Remaining(long id, double now)
        => _until.TryGetValue(id, out double until) ? Math.Max(0, until - now) : 0;

    /// <summary>Mark (or refresh) a target's Shock window. Returns whether
    /// the mark was granted (config gate plus caller eligibility).
    /// </summary>
    public bool Apply(long id, double now, bool eligible = true)
    {
        // A zero or negative ShockSeconds turns marking off entirely.
        if (!eligible || _cfg.ShockSeconds <= 0f) return false;
        // This overwrites rather than extends, so a refresh restarts the full window from now.
        _until[id] = now + _cfg.ShockSeconds;
        return true;
    }

    /// <summary>Drop one actor's mark (actor death/removal: pure cleanup so
    /// the table never grows with killed enemies).</summary>
    public void Forget(long id) => _until.Remove(id);

    /// <summary>Drop expired marks once the table holds 64 or more. Cheap;
    /// callers may run it at area/death cleanup points.</summary>
    public void Prune(double now)
    {
        // Below 64 entries nothing is removed. Expired entries still read as not shocked through
        // IsShocked and Remaining.
        if (_until.Count < 64) return;
        var expired = new List<long>();
        foreach (KeyValuePair<long, double> kv in _until)
            if (now >= kv.Value) expired.Add(kv.Key);
        foreach (long id in expired) _until.Remove(id);
    }

    /// <summary>Stagger-pressure multiplier a companion's hit uses against a
    /// Shocked target, scaled by attunement ranks.</summary>
    public static float StaggerFactor(MageConfig cfg, int attunementRanks = 0)
        => 1f + Math.Max(0f, cfg.ShockStaggerBonus) * AttunementMath.Factor(cfg, attunementRanks);
}
