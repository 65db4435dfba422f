using System;
using System.Collections.Generic;

namespace Retheme.Core;

// Necromancer lifesteal over the damage dealt, gated on a cursed target (or Lich form).
// Per-hit cap and a rolling cap across a trailing window; never above missing HP.
// Pure; the owner resolves the source from the attack.
public sealed class Siphon
{
    private readonly NecromancerConfig _c;
    private readonly NecromancerMath _m;
    public bool Lich { get; set; }
    public float LastCapped { get; private set; }
    private readonly Queue<(double t, float h)> _window = new();

    public Siphon(NecromancerConfig cfg, NecromancerMath math)
    {
        _c = cfg ?? throw new ArgumentNullException(nameof(cfg));
        _m = math ?? throw new ArgumentNullException(nameof(math));
    }

    public float Heal(NecromancerBuild b, SiphonSource src, float damage,
        bool targetCursed, bool branded, float health, float maxHealth, double now)
    {
        // && binds before ||. The hit is refused when the target is neither cursed nor Lich is on,
        // or when there is no damage.
        if (!targetCursed && !Lich || damage <= 0f) { LastCapped = 0f; return 0f; }
        float want = damage * _m.SiphonRate(b, src, branded)
            * (Lich ? _m.LichDrainMultiplier(b) : 1f);
        return HealAmount(b, want, health, maxHealth, now);
    }

    // Rolling cap: at most maxHealth * window cap healed in the trailing window
    // (expired entries pruned), and never above missing HP. Testable in isolation.
    internal float HealAmount(NecromancerBuild b, float want,
        float health, float maxHealth, double now)
    {
        LastCapped = 0f;
        if (want <= 0f || maxHealth <= 0f) return 0f;
        // An entry exactly one window old is already dropped.
        while (_window.Count > 0 && _window.Peek().t <= now - _c.SiphonWindowSeconds)
            _window.Dequeue();
        float used = 0f;
        foreach (var e in _window) used += e.h;
        want = Math.Min(want, maxHealth * _c.SiphonHitCapPct);
        float windowCap = Lich ? _c.LichWindowCapPct : _m.SiphonWindowCapPct(b);
        // The per-hit cap applies first, then the window budget. For example, max 200, hit cap
        // 0.1, window cap 0.25 and 40 used give min(want, 20), then min(that, 10).
        want = Math.Min(want, Math.Max(0f, maxHealth * windowCap - used));
        if (want <= 0f) return 0f;
        // The window and LastCapped record the amount before the missing-health clamp, so healing
        // at full health still spends budget.
        _window.Enqueue((now, want));
        LastCapped = want;
        return Math.Max(0f, Math.Min(want, maxHealth - health));
    }

    public void Reset() { _window.Clear(); LastCapped = 0f; Lich = false; }
}
