/*
 * Runs the Warrior, Necromancer and Ranger kits, plus the shared spell, shock, chill and companion
 * helpers, through their accept and refuse paths. Characters come from CoreProgressionTests.At,
 * Picked adds talent choices, and each kit's build is read from that state through From. Each test
 * creates its own kit, so no cooldown carries over, and times are passed in as seconds.
 */
using Retheme.Core;
using Xunit;

namespace Retheme.Tests;

public class CoreKitTests
{
    private static readonly MageConfig Mage = CoreProgressionTests.Cfg;

    private static CharacterState Picked(string cls, int level, params (int Tier, string Option)[] picks)
    {
        var s = CoreProgressionTests.At(cls, level);
        // Each pick must succeed while resting, and the option name is the assert message, so a
        // failed pick names itself.
        foreach (var (tier, option) in picks) Assert.True(s.SelectTalent(tier, option, true).Ok, option);
        return s;
    }

    [Fact]
    public void WarriorShoutBracesForcesCappedTargetsAndGoesOnCooldown()
    {
        var b = WarriorBuild.From(Picked("warrior", 11, (10, "challenging_shout")))!;
        var kit = new WarriorKit(new WarriorConfig());
        // The shout needs 30 stamina: 29 is refused, and 30 is charged in full.
        Assert.Equal(Failure.NotEnoughStamina, kit.TryActive10(b, 0, 29f, 3).Reason);
        var r = kit.TryActive10(b, 0, 30f, 9);
        Assert.True(r.Ok);
        // Nine targets are offered, but only 6 are forced.
        Assert.Equal((6, 30f), (r.ForcedTargets, r.StaminaCost));
        Assert.True(kit.Braced(4.9));
        Assert.Equal(Failure.OnCooldown, kit.TryActive10(b, 24, 100f, 1).Reason);
        // Cancelling returns 30, the stamina the shout cost, and clears the cooldown, so a cast at
        // 1 succeeds although one at 24 was still cooling.
        Assert.Equal(30f, kit.CancelActive10());
        Assert.True(kit.TryActive10(b, 1, 30f, 1).Ok);
        Assert.Equal(Failure.AbilityLocked, kit.TryActive10(WarriorBuild.From(Picked("warrior", 11))!, 0, 99f, 1).Reason);
        // A state still on its starting mage class yields no Warrior build.
        Assert.Null(WarriorBuild.From(new CharacterState(Mage)));
    }

    [Fact]
    public void NecromancerRaisesBoneThrallsWithARoleAndGuardsItsLife()
    {
        var b = NecromancerBuild.From(Picked("necromancer", 5, (5, "bonecaller")))!;
        var kit = new NecromancerKit(new NecromancerConfig());
        Assert.Equal(TapKAction.Raise, kit.TapK(b));
        var raised = kit.TryRaise(b, 0, 100f, 100f);
        Assert.True(raised.Ok);
        Assert.Equal(NecromancerFailure.None, raised.Reason);
        Assert.Equal(ThrallType.Bone, raised.Thrall.Type);
        Assert.NotEqual(ThrallRole.Balanced, raised.Thrall.Role);
        // The raise costs 26 life, leaving 74 of 100.
        Assert.Equal(26f, raised.LifeCost, 3);
        Assert.Equal(NecromancerFailure.RaiseTooSoon, kit.TryRaise(b, 0.5, 74f, 100f).Reason);
        // At 0.5 the raise delay answers before the life floor; by 2 the delay has passed, and 74
        // of 100 life is refused by the floor.
        Assert.Equal(NecromancerFailure.LifeFloor, kit.TryRaise(b, 2, 74f, 100f).Reason);
    }

    [Fact]
    public void NecromancerWitherChecksCooldownBeforeEitr()
    {
        var b = NecromancerBuild.From(Picked("necromancer", 1))!;
        var kit = new NecromancerKit(new NecromancerConfig());
        Assert.Equal(NecromancerFailure.NotEnoughEitr, kit.TryWither(b, 0, 5f, 0).Reason);
        var r = kit.TryWither(b, 0, 6f, 0);
        Assert.True(r.Ok);
        Assert.Equal((6f, RevenantAction.None), (r.EitrCost, r.Revenant));
        // With 0 Eitr at 0.5 the answer is OnCooldown, so the cooldown is checked before the
        // 6-Eitr cost.
        Assert.Equal(NecromancerFailure.OnCooldown, kit.TryWither(b, 0.5, 0f, 0).Reason);
        Assert.Equal(NecromancerFailure.AbilityLocked, kit.TryHarvest(b, 0, 99f, 0, []).Reason);
    }

    [Fact]
    public void PestilenceDetonatesAHoppedBlightLikeAFreshOne()
    {
        var b = NecromancerBuild.From(Picked("necromancer", 31, (20, "pestilence")))!;
        var kit = new NecromancerKit(new NecromancerConfig());
        kit.Curses.Apply(1, 0, CurseKind.Blight, 60f, 6, 0, false);
        kit.Curses.Apply(3, 0, CurseKind.Blight, 60f, 6, 0, false);
        // Target 1 dies and its blight moves to target 2, the only target offered.
        Assert.Equal(2, kit.OnTargetDied(1, [new AreaTarget(2)], 0).HoppedTo);
        var hits = kit.TryPestilence(b, 0, 999f, 0f, [new AreaTarget(2), new AreaTarget(3)]).Hits;
        // Target 2's hopped blight and target 3's own blight detonate for the same damage.
        Assert.Equal(hits[1].Damage, hits[0].Damage, 3);
    }

    [Fact]
    public void RangerWolfSummonsOnceAndRecoversAfterDying()
    {
        var b = RangerBuild.From(Picked("ranger", 1))!;
        var kit = new RangerKit(new RangerConfig());
        Assert.Equal(Failure.NotEnoughEitr, kit.TrySummon(b, 1f, 0).Reason);
        Assert.True(kit.TrySummon(b, 50f, 0).Ok);
        Assert.Equal(Failure.AlreadyActive, kit.TrySummon(b, 50f, 1).Reason);
        kit.OnWolfDied(10);
        // The wolf died at 10 and stays unavailable for 45 seconds: refused at 54, allowed at 55.
        Assert.Equal(Failure.OnCooldown, kit.TrySummon(b, 50f, 54).Reason);
        Assert.True(kit.TrySummon(b, 50f, 55).Ok);
        // An empty creature name counts as no target.
        Assert.Equal(Failure.NoTarget, kit.TryMark(b, "", false, 50f, 0).Reason);
        Assert.True(kit.TryMark(b, "boar", false, 50f, 0).Ok);
        Assert.Equal(Failure.AlreadyActive, kit.TryMark(b, "boar", false, 50f, 0).Reason);
    }

    [Fact]
    public void RangerWolfModesCycleInOrderAndGuardStaysOffTheRangersTarget()
    {
        var seen = new List<WolfMode>();
        // Starting at Assist, Next is applied until five modes are seen, so the list shows one
        // full cycle back to Assist.
        for (var m = WolfMode.Assist; seen.Count < 5; m = WolfModes.Next(m)) seen.Add(m);
        Assert.Equal(new[] { WolfMode.Assist, WolfMode.Opener, WolfMode.Guard, WolfMode.Heel, WolfMode.Assist }, seen);
        Assert.Equal(WolfMode.Heel, WolfModes.Parse(WolfModes.ToId(WolfMode.Heel)));
        // An id that Parse does not know falls back to Assist.
        Assert.Equal(WolfMode.Assist, WolfModes.Parse("old"));
        Assert.False(WolfModes.FollowsRangerTarget(WolfMode.Guard));
    }

    [Fact]
    public void RangerPassivesAddTheirStepsPerLine()
    {
        var t = new RangerMath(new RangerConfig()).Passives(12);    // 2 Steady Hand, 1 Hide steps
        Assert.Equal(0.05f, t.DrawStamina, 4);
        Assert.Equal(1f, t.FlatArrowDamage, 4);
        Assert.Equal(0.025f, t.WolfHealth, 4);
        // GrantAt returns a nullable grant, hence the null-forgiving access.
        Assert.Equal(LevelGrantKind.Tier, RangerMath.GrantAt(10)!.Value.Kind);
        Assert.Equal(LevelGrantKind.Passive, RangerMath.GrantAt(12)!.Value.Kind);
    }

    [Fact]
    public void SpellMathSumsBonusesOnceAndFlowCutsTheCost()
    {
        var cfg = new MageConfig { PotencyDamageBonus = 0.3f, FlowCostReduction = 0.25f };
        Assert.Equal(15f, SpellMath.Damage(cfg, 10f, true, true), 3);   // 10 x (1 + 0.2 + 0.3)
        // Flow removes 25% of the cost: 8 x 0.75 = 6.
        Assert.Equal(6f, SpellMath.Cost(cfg, 8f, true), 3);
        Assert.Equal(0.7f, SpellMath.BoltLevelFactor(cfg, 1), 3);
        // The bolt factor climbs from 0.7 at level 1 to 1 at level 10.
        Assert.Equal(1f, SpellMath.BoltLevelFactor(cfg, 10), 3);
        float pool = 30f;
        // The pool soaks up to its size and returns the rest: 30 of the 50 is absorbed, 20 passes
        // on, and the pool is left at 0.
        Assert.Equal(20f, SpellMath.Absorb(ref pool, 50f));
        Assert.Equal(0f, pool);
    }

    [Fact]
    public void AttunementScalesShockStaggerByMasteryUnits()
    {
        Assert.Equal(1.57f, ShockTracker.StaggerFactor(Mage, 7), 4);
        var shock = new ShockTracker(Mage);
        // An ineligible hit applies nothing and reports false.
        Assert.False(shock.Apply(1, 0, eligible: false));
        Assert.True(shock.Apply(1, 0));
        // Shock lasts 4 seconds from the hit at 0, with the end exclusive.
        Assert.True(shock.IsShocked(1, 3.9));
        Assert.False(shock.IsShocked(1, 4));
    }

    [Fact]
    public void ChillFreezesAtTheThresholdThenGrantsImmunityAfterTheSequence()
    {
        var chill = new ChillTracker(Mage, () => 0);                    // always the high band: 60
        Assert.False(chill.Hit(1, 0).Froze);
        var froze = chill.Hit(1, 0);
        // The second 60-point hit reaches the freeze threshold and freezes for 2 seconds.
        Assert.Equal((true, 2.0), (froze.Froze, froze.FreezeSeconds));
        Assert.True(chill.IsFrozen(1, 1.9));
        // A hit on a frozen target is not counted.
        Assert.False(chill.Hit(1, 1).Counted);
        // Half gain on a fresh target adds 30 of the 60.
        Assert.Equal(30f, chill.Hit(2, 0, gainFactor: 0.5f).Added);
    }

    [Fact]
    public void CompanionWaitsOutItsDeathCooldownAndKeepsItsHealthWhenStowed()
    {
        var pet = new PetLifecycle(Mage);
        pet.Summoned();
        Assert.False(pet.CanSummon(0));
        pet.Died(10);
        Assert.True(pet.Fallen(54));
        // Death at 10 leaves 1 second to wait at 54 and allows a summon at 55, the same 45 seconds
        // as the wolf.
        Assert.Equal(1.0, pet.SecondsUntilReady(54), 6);
        Assert.True(pet.CanSummon(55));
        pet.Summoned();
        // Dismissing stores the health fraction it is given.
        pet.Dismissed(0.4f);
        Assert.Equal(0.4f, pet.HealthFraction);
        Assert.Equal(PetKind.Earth, CompanionMath.KindFor("lightning"));
        // Any element not otherwise listed falls back to Fire.
        Assert.Equal(PetKind.Fire, CompanionMath.KindFor("anything"));
    }
}
