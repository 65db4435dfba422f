using Retheme.Core;
using Xunit;

namespace Retheme.Tests;

public class CoreZoneAndTextTests
{
    [Fact]
    public void MageZoneTicksItsShareOfTheBoltThenFades()
    {
        var cfg = new MageConfig { ZoneSeconds = 3f, ZoneTickSeconds = 1f, ZoneDamagePerSecond = 0.2f, ZoneMaxCount = 2 };
        var t = new ZoneTracker();
        t.Add(cfg, 1f, 2f, 3f, 50f, 10f);
        Assert.Empty(t.Due(cfg, 10.5f));
        int ticks = 0;
        for (float now = 11f; now <= 15f; now += 1f)
            foreach (var z in t.Due(cfg, now)) { ticks++; Assert.Equal(10f, z.DamagePerTick, 3); }
        Assert.Equal(ZoneTracker.TicksPerZone(cfg), ticks);
        Assert.Equal(0, t.Count);

        for (int i = 0; i < 3; i++) t.Add(cfg, i, 0f, 0f, 50f, 20f);
        Assert.Equal(new[] { 1f, 2f }, t.Zones.Select(z => z.X));
    }

    [Fact]
    public void WarriorTextReadsLiveConfigAndLeavesUnknownsToTheCaller()
    {
        var c = new WarriorConfig { ShoutCooldown = 40 };
        Assert.Contains("Cooldown 40s", WarriorText.Describe("challenging_shout", c));
        Assert.Null(WarriorText.Describe("fireball", c));
        Assert.Equal("Maneuver", WarriorText.TierName(10));
        Assert.Null(WarriorText.TierName(30));
    }
}
