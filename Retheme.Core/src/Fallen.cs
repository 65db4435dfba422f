using System;
using System.Collections.Generic;

namespace Retheme.Core;

// Necromancer pulls from a bounded list of recent nearby enemy deaths (never hardcoded).
// The record cap and the time window are configuration-driven. The owner supplies the
// death's flags; this pure log decides what is kept and which record is taken.

public sealed class FallenRecord
{
    public string Prefab { get; internal set; } = "";
    public float MaxHealth { get; internal set; }
    public float X { get; internal set; }
    public float Y { get; internal set; }
    public float Z { get; internal set; }
    public double Time { get; internal set; }
}

public sealed class FallenLog
{
    private readonly NecromancerConfig _c;
    private readonly List<FallenRecord> _records = new();

    public FallenLog(NecromancerConfig cfg)
        => _c = cfg ?? throw new ArgumentNullException(nameof(cfg));

    public int Count => _records.Count;

    /// <summary>
    /// Ingest-policy gate: only ordinary enemy deaths record. Boss, player-owned, tamed,
    /// own-minion and expired or relocated deaths are refused; empty prefab, excluded prefab
    /// or non-positive max health is refused. Returns whether the record was accepted.
    /// </summary>
    public bool Record(string prefab, float maxHealth, float x, float y, float z, double now,
        bool boss = false, bool player = false, bool tamed = false, bool ownMinion = false,
        bool expiredOrRelocated = false)
    {
        if (boss || player || tamed || ownMinion || expiredOrRelocated || string.IsNullOrEmpty(prefab) || maxHealth <= 0f) return false;
        if (_c.SpectreExcludedPrefabs.Contains(prefab)) return false;
        // Records are appended in arrival order and the cap drops them from the front, so the
        // oldest insertion goes first.
        _records.Add(new FallenRecord { Prefab = prefab, MaxHealth = maxHealth, X = x, Y = y, Z = z, Time = now });
        while (_records.Count > _c.FallenMaxRecords) _records.RemoveAt(0);
        return true;
    }

    /// <summary>
    /// Only TakeFreshest prunes, so records older than the window still count toward the cap until
    /// then. A record exactly one window old is kept.
    /// </summary>
    private void Prune(double now) => _records.RemoveAll(r => now - r.Time > _c.FallenWindowSeconds);

    public FallenRecord? TakeFreshest(float x, float y, float z, double now, float range)
    {
        Prune(now);
        FallenRecord? best = null;
        foreach (FallenRecord r in _records)
        {
            float dx = r.X - x, dy = r.Y - y, dz = r.Z - z;
            // Squared distances avoid a square root. A record exactly at range still qualifies.
            if (dx * dx + dy * dy + dz * dz > range * range) continue;
            // Only a strictly newer record replaces the current one, so on equal times the earlier
            // record in the list wins.
            if (best == null || r.Time > best.Time) best = r;
        }
        // The taken record is removed, so each death is used once.
        if (best != null) _records.Remove(best);
        return best;
    }

    public void Clear() => _records.Clear();
}
