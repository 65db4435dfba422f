namespace Retheme.Core;

/// <summary>
/// Timed ground fields that tick damage: the Mage's Elemental Zones and the Ranger's Rain of Arrows.
/// A field first ticks one interval after it lands and is gone after its last tick.
/// </summary>
public sealed class ZoneTracker
{
    public sealed class Zone
    {
        public float X { get; }
        public float Y { get; }
        public float Z { get; }
        public float DamagePerTick { get; }
        internal double NextTick;
        internal int TicksLeft;

        internal Zone(float x, float y, float z, float damagePerTick, double nextTick, int ticks)
        { X = x; Y = y; Z = z; DamagePerTick = damagePerTick; NextTick = nextTick; TicksLeft = ticks; }
    }

    private readonly List<Zone> _zones = new();

    /// <summary>Live fields, oldest first.</summary>
    public IReadOnlyList<Zone> Zones => _zones;
    public int Count => _zones.Count;
    public void Clear() => _zones.Clear();

    /// <summary>Ticks one Mage field gives: 3 s at 1 s ticks gives 3.</summary>
    public static int TicksPerZone(MageConfig cfg) => (int)Math.Round(cfg.ZoneSeconds / cfg.ZoneTickSeconds);

    /// <summary>A Mage field: each tick deals the bolt's damage × ZoneDamagePerSecond × ZoneTickSeconds.</summary>
    public void Add(MageConfig cfg, float x, float y, float z, float boltDamage, double now)
        => Add(x, y, z, boltDamage * cfg.ZoneDamagePerSecond * cfg.ZoneTickSeconds, now,
               cfg.ZoneSeconds, cfg.ZoneTickSeconds, cfg.ZoneMaxCount);

    /// <summary>Adds a field; at the cap, the oldest fields are dropped to make room.</summary>
    public void Add(float x, float y, float z, float damagePerTick, double now,
                    double lifetimeSeconds, double tickSeconds, int maxZones)
    {
        while (_zones.Count > 0 && _zones.Count >= maxZones) _zones.RemoveAt(0);
        _zones.Add(new Zone(x, y, z, damagePerTick, now + tickSeconds, (int)Math.Round(lifetimeSeconds / tickSeconds)));
    }

    public IEnumerable<Zone> Due(MageConfig cfg, double now) => Due(cfg.ZoneTickSeconds, now);

    /// <summary>The fields whose next tick is due at now; each gives one tick per call.</summary>
    public IEnumerable<Zone> Due(double tickSeconds, double now)
    {
        var due = new List<Zone>();
        foreach (var zone in _zones)
        {
            if (zone.NextTick > now) continue;
            due.Add(zone);
            zone.NextTick += tickSeconds;
            zone.TicksLeft--;
        }
        _zones.RemoveAll(z => z.TicksLeft <= 0);
        return due;
    }
}
