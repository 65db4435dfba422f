/*
 * Drives the Berserker kit through its Fury economy: spending on Frenzy and abilities, refunds,
 * armed follow-ups, Rend stacks, the trinket proc and timers reshaped by later picks. Each test
 * builds a BerserkerBuild with B and gets a kit from Kit, which shares the test's config and Fury
 * meter, so assertions on _meter show exactly what the kit spent or granted. Times are plain
 * seconds passed into every call. xUnit creates a new class instance for each test, so no meter or
 * config state carries over between tests.
 */
using Retheme.Core;
using Xunit;

namespace Retheme.Tests;

public class BerserkerKitTests
{
    private readonly BerserkerConfig _cfg = new();
    private readonly FuryMeter _meter = new();

    /// <summary>
    /// Picks are keyed by tier, so listing one tier twice makes ToDictionary throw; the last
    /// argument is always an empty map.
    /// </summary>
    private static BerserkerBuild B(int level, int rank, params (int Tier, string Option)[] picks)
        => new(level, rank, picks.ToDictionary(p => p.Tier, p => p.Option), new Dictionary<string, int>());

    // A kit synced to the build, with the meter filled to the given Fury.
    private BerserkerKit Kit(BerserkerBuild b, int fury, TrinketCharge? trinket = null)
    {
        var kit = new BerserkerKit(_cfg, _meter, trinket);
        // Sync runs before any Fury is added, so the starting Fury fills a meter whose cap the
        // synced build has already set; at level 20 rank 2 that cap is 50.
        kit.Sync(b, 0);
        _meter.Add(fury);
        return kit;
    }

    [Fact]
    public void FrenzySpendsAllFuryFreezesTheMeterAndPricesAttacksByPointsSpent()
    {
        var b = B(20, 2);
        var kit = Kit(b, 30);
        Assert.Equal(50, _meter.Cap);
        var r = kit.TryFrenzy(b, 0);
        Assert.True(r.Ok);
        Assert.Equal((30, 0), (r.FurySpent, _meter.Value));
        var (dmg, save) = kit.AttackModifiers(b, 1);
        // Frenzy spent 30 points, and the damage factor is 0.02 per point spent: 30 x 0.02 = 0.6.
        Assert.Equal(0.6f, dmg, 3);
        Assert.Equal(0.5f, save, 3);
        // A melee hit during Frenzy adds no Fury; the meter stays at 0.
        kit.OnMeleeHit(b, WeaponClass.OneHanded, 2, 1);
        Assert.Equal(0, _meter.Value);
        // Frenzy runs 10 seconds from the cast at 0, and its end is exclusive: at 9.9 it is active
        // and the drain is paused, at 10 it is over.
        Assert.True(kit.DrainSuspended(9.9));
        Assert.Equal(10, kit.FrenzyRemaining(0));
        Assert.False(kit.FrenzyActive(10));
    }

    [Fact]
    public void RefusalsSpendNothing()
    {
        var b = B(20, 2, (10, "whirlwind"));
        var kit = Kit(b, 10);
        // 10 Fury is too little for Frenzy and for Whirlwind, which costs 15, and neither refusal
        // takes any Fury.
        Assert.Equal(Failure.NotEnoughFury, kit.TryFrenzy(b, 0).Reason);
        Assert.Equal(Failure.NotEnoughFury, kit.TryActive10(b, 0, 100f, 3, 1f).Reason);
        Assert.Equal(10, _meter.Value);
        // With zero targets the answer is NoTarget even though Fury is also short, so the target
        // check comes before the cost check.
        Assert.Equal(Failure.NoTarget, kit.TryActive10(b, 0, 100f, 0, 1f).Reason);
        // The build has no tier 20 pick, so the capstone stays locked.
        Assert.Equal(Failure.AbilityLocked, kit.TryCapstone(b, 0, 100f, 1, 1f).Reason);
        _meter.Add(40);
        Assert.True(kit.TryFrenzy(b, 0).Ok);
        // The Frenzy at 0 spends all 50 held, and at 5 it is still running, so a second cast
        // answers AlreadyActive.
        Assert.Equal(Failure.AlreadyActive, kit.TryFrenzy(b, 5).Reason);
        _meter.Add(30);
        // At 15 the 10-second Frenzy has ended but its cooldown has not.
        Assert.Equal(Failure.OnCooldown, kit.TryFrenzy(b, 15).Reason);
        Assert.True(kit.TryActive10(b, 15, 100f, 1, 1f).Ok);
        Assert.Equal(Failure.OnCooldown, kit.TryActive10(b, 20, 100f, 1, 1f).Reason);
        // The 30 added minus Whirlwind's 15, with no refund for a single target; the refusal at 20
        // took nothing.
        Assert.Equal(15, _meter.Value);
    }

    [Fact]
    public void WhirlwindSpendsFifteenAndGivesFiveBackPerTwoTargets()
    {
        var b = B(20, 2, (10, "whirlwind"));
        var kit = Kit(b, 40);
        var r = kit.TryActive10(b, 0, 100f, 3, 1f);
        // 40 held, 15 spent, and 3 targets make one full pair worth 5 back: 40 - 15 + 5 = 30.
        Assert.Equal((15, 5, 30), (r.FurySpent, r.FuryGained, _meter.Value));
        Assert.Equal((1.3f, 0f), (r.WeaponDamage, r.StaminaCost));
        // The bonus follows the Fury held at the cast, at 0.004 per point: 40 x 0.004 = 0.16.
        Assert.Equal(0.16f, r.DamageBonus, 4);
        Assert.Equal((4f, 6), (r.Radius, r.MaxTargets));
        Assert.Equal(8, kit.CooldownRemaining("whirlwind", 0));
        // Free during Frenzy, and Wrath adds its share to the ability.
        var wrath = B(20, 2, (10, "whirlwind"), (15, "wrath"));
        // Whirlwind's 8-second cooldown from 0 has run out by 9, and this Frenzy spends the 30
        // left on the meter.
        Assert.True(kit.TryFrenzy(wrath, 9).Ok);
        Assert.Equal(0, kit.FuryCost(wrath, 15, 9));
        var free = kit.TryActive10(wrath, 9, 100f, 1, 1f);
        Assert.Equal(0, free.FurySpent);
        // During Frenzy the cast costs nothing, and the bonus is Frenzy's 30 points at 0.02 each
        // plus Wrath's 0.15.
        Assert.Equal(30 * 0.02f + 0.15f, free.DamageBonus, 3);
    }

    [Fact]
    public void CrushingBlowArmsUntilALandedHitWhichPrimesTitanSlam()
    {
        var b = B(20, 2, (10, "crushing_blow"), (20, "titan_slam"));
        var kit = Kit(b, 50);
        var r = kit.TryActive10(b, 0, 100f, 1, 1f);
        // Crushing Blow costs 30 of the 50 held, and its 0.2 bonus is 50 x 0.004.
        Assert.Equal((30, 20), (r.FurySpent, _meter.Value));
        Assert.Equal((2.2f, 2f), (r.WeaponDamage, r.Stagger));
        Assert.Equal(0.2f, r.DamageBonus, 3);
        // Peek returns the armed result without clearing it; only Consume clears it, and a second
        // Consume yields null.
        Assert.Same(r, kit.PeekArmedSecondary(1));
        Assert.True(kit.CrushingBlowArmed(1));
        Assert.Same(r, kit.ConsumeArmedSecondary(1));
        Assert.False(kit.CrushingBlowArmed(1));
        Assert.Null(kit.ConsumeArmedSecondary(1));
        Assert.True(kit.CrushComboActive(4.9));
        // The slam spends the 20 left, takes 8 of the 10 targets offered, and its bonus is 20 x
        // 0.004 plus 0.3.
        var slam = kit.TryCapstone(b, 2, 100f, 10, 1f);
        Assert.Equal((20, 0, 2.5f, 5f, 8), (slam.FurySpent, _meter.Value, slam.WeaponDamage, slam.Radius, slam.MaxTargets));
        Assert.Equal(20 * 0.004f + 0.3f, slam.DamageBonus, 3);
        Assert.False(kit.CrushComboActive(5));
    }

    [Fact]
    public void UnchainedIsFreeRaisesTheCapByThirtyAndDoublesPointsForTenSeconds()
    {
        var b = B(20, 2, (20, "unchained"));
        var kit = Kit(b, 40);
        var r = kit.TryCapstone(b, 0, 100f, 1, 1f);
        Assert.Equal((true, 0, 80), (r.Ok, r.FurySpent, _meter.Cap));
        Assert.True(kit.DrainSuspended(9.9));
        _meter.Add(20);
        // 40 plus 20 gives 60 held, above the normal cap, and the per-point factor is doubled: 60
        // x 0.004 x 2 = 0.48.
        Assert.Equal(60 * 0.004f * 2f, kit.AttackModifiers(b, 1).DamageFactor, 4);
        kit.Sync(b, 10);
        // Syncing at 10 ends the window, restores the cap of 50 and cuts the 60 held down to it.
        Assert.Equal((50, 50), (_meter.Cap, _meter.Value));
        Assert.False(kit.DrainSuspended(10));
    }

    [Fact]
    public void SunderingStacksRendOnAbilityHitsAndEachStackAddsFourPercent()
    {
        var b = B(30, 3, (30, "sundering"));
        var kit = Kit(b, 0);
        Assert.Equal(1, kit.OnAbilityHit(b, 7, 0));
        Assert.Equal(2, kit.OnAbilityHit(b, 7, 1));
        // Each hit returned the new stack count, and two stacks at 0.04 each give 1 + 2 x 0.04 =
        // 1.08.
        Assert.Equal(1.08f, kit.RendFactor(b, 7, 1), 4);
        Assert.Equal(2, kit.Rend.Stacks(7, 1));
        var plain = B(30, 3);
        // Without the sundering pick, a hit adds no stack and Rend counts for nothing, even on a
        // target that already holds two stacks.
        Assert.Equal((0, 1f), (kit.OnAbilityHit(plain, 7, 1), kit.RendFactor(plain, 7, 1)));
    }

    [Fact]
    public void SpentFuryFiresTheTrinketAtHalfItsCostAndBloodtitheHeals()
    {
        var trinket = new TrinketCharge(_cfg);
        trinket.SetTrinket(100, 5);
        var b = B(40, 4, (40, "bloodtithe"));
        var kit = Kit(b, 50, trinket);
        var r = kit.TryFrenzy(b, 0);
        Assert.Same(trinket, kit.Trinket);
        // Frenzy spends all 50 Fury, half of the 100 passed to SetTrinket, which is enough to fire
        // the trinket.
        Assert.True(r.TrinketProc);
        Assert.Equal(0.075f, r.HealFraction, 4);
        kit.Reset();
        // Reset ends Frenzy and also empties the charge of the trinket the kit was given.
        Assert.Equal((false, 0), (kit.FrenzyActive(1), trinket.Charge));
    }

    [Fact]
    public void FuryComesFromSwingsStructuresDamageAndKills()
    {
        var b = B(20, 2);
        var kit = Kit(b, 0);
        kit.OnMeleeHit(b, WeaponClass.OneHanded, 2, 0);
        kit.OnMeleeHit(b, WeaponClass.OneHanded, 2, 0.2);
        // Two hits 0.2 seconds apart leave 8 Fury in total, and a third at 0.4 brings it to 16.
        Assert.Equal(8, _meter.Value);
        kit.OnMeleeHit(b, WeaponClass.OneHanded, 2, 0.4);
        Assert.Equal(16, _meter.Value);
        var ravager = B(20, 2, (5, "ravager"));
        // Each source returns the Fury it granted: 5 for a structure hit with ravager, 5 for
        // taking 5 of 100 health; a bloodfury kill returns 0.03 and reports 20 through the out
        // parameter.
        Assert.Equal(5, kit.OnStructureHit(ravager, WeaponClass.OneHanded, 1));
        Assert.Equal(5, kit.OnDamageTaken(b, 5f, 100f, 1));
        var bloodfury = B(20, 2, (5, "bloodfury"));
        Assert.Equal(0.03f, kit.OnKill(bloodfury, 1f, 1, out int gained), 4);
        Assert.Equal(20, gained);
    }

    [Fact]
    public void RampageAndMomentumReshapeTheTimers()
    {
        var b = B(40, 4, (10, "whirlwind"), (20, "titan_slam"), (30, "rampage"), (40, "momentum"));
        var kit = Kit(b, 50);
        Assert.True(kit.TryActive10(b, 0, 100f, 1, 1f).Ok);
        Assert.True(kit.TryCapstone(b, 0, 100f, 1, 1f).Ok);
        // With these picks Whirlwind's cooldown reads 6 after the two casts, not the 8 seen
        // without them.
        Assert.Equal(6, kit.CooldownRemaining("whirlwind", 0));
        // The two casts drew the meter down, so Fury is refilled before Frenzy.
        _meter.Add(20);
        kit.TryFrenzy(b, 0);
        // Starting Frenzy takes a further 2 seconds off the Whirlwind cooldown.
        Assert.Equal(4, kit.CooldownRemaining("whirlwind", 0));
        for (int i = 0; i < 7; i++) kit.OnKill(b, 1f, 1, out _);
        // Seven kills during Frenzy leave 14 seconds of it at time 1.
        Assert.Equal(14, kit.FrenzyRemaining(1));
    }
}
