/*
 * Exercises CharacterState progression: save text, class switching, XP routing into class levels
 * and mastery, talent choices, the Mage ultimate, mastery purchase and reset, promotion, death
 * penalties and rested XP. Bag serves as the inventory for promotions and resets. At builds a
 * character at any level by promoting through each rank, and CoreKitTests and CoreTextTests reuse
 * it together with the shared Cfg. Most tests change one state step by step, so each assertion
 * depends on the calls before it.
 */
using Retheme.Core;
using Xunit;

namespace Retheme.Tests;

/// <summary>An in-memory inventory: counts by name, removes all or nothing.</summary>
internal sealed class Bag : IInventory
{
    public readonly Dictionary<string, int> Items = new();
    public Bag(params (string, int)[] items) { foreach (var (n, c) in items) Items[n] = c; }
    /// <summary>
    /// An item that was never added counts as 0.
    /// </summary>
    public int Count(string itemName) => Items.GetValueOrDefault(itemName);
    public bool Remove(string itemName, int amount)
    {
        // A non-positive amount or too small a stock returns false before anything changes, so a
        // failed removal takes nothing.
        if (amount <= 0 || Count(itemName) < amount) return false;
        Items[itemName] -= amount;
        return true;
    }
}

public class CoreProgressionTests
{
    /// <summary>
    /// One default MageConfig, shared by this class and the other test classes.
    /// </summary>
    internal static readonly MageConfig Cfg = new();

    /// <summary>A character of the class at the level, promoted through every rank it needs.</summary>
    internal static CharacterState At(string cls, int level)
    {
        var s = new CharacterState(Cfg);
        // A new state starts as mage, so only other classes need a switch, made while resting.
        if (cls != "mage") s.SwitchClass(cls, true);
        // One of every promotion trophy, so whichever trophy a rank asks for is in the bag.
        var trophies = new Bag(Cfg.PromotionTrophies.Select(t => (t, 1)).ToArray());
        // Each pass sets progress to the current ceiling, which promotion requires, and promotes
        // once, until the ceiling reaches the wanted level.
        while (s.Ceiling < level) { s.SetProgressForTesting(s.Ceiling, 0); Assert.True(s.Promote(trophies).Ok); }
        // Progress is set last, at the wanted level with zero mastery XP.
        s.SetProgressForTesting(level, 0);
        return s;
    }

    [Fact]
    public void EncodeDecodeRoundTripsAndNewSaveHasNoClass()
    {
        var s = new CharacterState(Cfg);
        s.GrantCombatXp(700);
        Assert.True(s.SelectTalent(1, "caster", true).Ok);
        s.SwitchClass("ranger", true);
        // Decoding and re-encoding must reproduce the same text, and the active class, the mage
        // level and the tier 1 choice all survive.
        var back = CharacterState.Decode(s.Encode(), Cfg);
        Assert.Equal(s.Encode(), back.Encode());
        Assert.Equal("ranger", back.ActiveClassId);
        Assert.Equal(s.LevelOf("mage"), back.LevelOf("mage"));
        Assert.Equal("caster", back.ActiveChoiceOf("mage", 1));

        // CreateNew starts with no class, unlike the constructor's mage start, and while there is
        // no class all awarded XP is discarded.
        var fresh = CharacterState.CreateNew(Cfg);
        Assert.False(fresh.HasClass);
        Assert.Equal(50, fresh.GrantCombatXp(50).Discarded);
    }

    [Theory]
    [InlineData("garbage")]
    [InlineData("rt2|-1|0|0|0|||0|0")]
    [InlineData("rt2|0|999999|0|0|||0|0")]
    [InlineData("rt3|0|0|0|mage|nosuchclass:0:0:0::")]
    public void MalformedSaveThrowsFormatException(string text)
        => Assert.Throws<FormatException>(() => CharacterState.Decode(text, Cfg));

    [Fact]
    public void SwitchingClassMovesThePointerAndKeepsEachClassProgress()
    {
        var s = new CharacterState(Cfg);
        s.GrantCombatXp(400);
        var r = s.SwitchClass("warrior", true);
        Assert.True(r.Ok);
        Assert.Equal(("mage", "warrior"), (r.From, r.To));
        // The warrior begins at level 1, while mage keeps the level its 400 XP gave.
        Assert.Equal(1, s.Level);
        Assert.Equal(s.LevelFor(400), s.LevelOf("mage"));
        // Sorted, so the comparison does not depend on the order in which StartedClasses yields
        // classes.
        Assert.Equal(new[] { "mage", "warrior" }, s.StartedClasses.OrderBy(x => x));
        // Switching needs rest, an unknown id is refused, and switching to the active class is
        // AlreadyActive.
        Assert.Equal(Failure.NotResting, s.SwitchClass("mage", false).Reason);
        Assert.Equal(Failure.UnknownClass, s.SwitchClass("bard", true).Reason);
        Assert.Equal(Failure.AlreadyActive, s.SwitchClass("warrior", true).Reason);
    }

    [Fact]
    public void XpFillsToTheRankCeilingThenFlowsIntoMastery()
    {
        var s = new CharacterState(Cfg);
        Assert.Equal(0, s.Threshold(1));
        // Threshold gives the XP at which a level starts, so LevelFor maps it back to that level,
        // and level 1 starts at 0.
        Assert.Equal(3, s.LevelFor(s.Threshold(3)));
        int toCeiling = s.Threshold(s.Ceiling);
        var r = s.GrantCombatXp(toCeiling + 50);
        // From 0 XP, exactly the ceiling's threshold goes to the class and the 50 beyond it goes
        // to mastery.
        Assert.Equal((toCeiling, 50, 0), (r.ToClass, r.ToMastery, r.Discarded));
        Assert.True(r.LevelGained);
        Assert.Equal(10, s.Level);
        Assert.True(s.AtCeiling);
        // A negative award is rejected with an exception.
        Assert.Throws<ArgumentOutOfRangeException>(() => s.GrantCombatXp(-1));
    }

    [Fact]
    public void XpAggregatorFoldsAwardsIntoOneLinePerWindow()
    {
        var agg = new XpAggregator(3.0);
        // The third argument is the time of the award, so both awards fall in the window that
        // opened at 0.
        agg.Add(10, 0, 0);
        agg.Add(5, 2, 1);
        // The 3-second window from the first award at 0 is still open at 2.
        Assert.Null(agg.Flush(2));
        // At 3 both awards come out as one line: 10 + 5 XP and 0 + 2 mastery XP.
        Assert.Equal("+15 XP, +2 mastery XP", agg.Flush(3));
        // With nothing pending, even a forced flush yields null.
        Assert.Null(agg.Flush(10, force: true));
    }

    [Fact]
    public void TalentsNeedTheLevelAndAChangedPathDropsLaterChoices()
    {
        var s = new CharacterState(Cfg);
        // At level 1 a known option above the level is LockedOption, and an unknown id is
        // UnknownOption.
        Assert.Equal(Failure.LockedOption, s.SelectTalent(5, "fire", true).Reason);
        Assert.Equal(Failure.UnknownOption, s.SelectTalent(5, "water", true).Reason);
        s = At("mage", 15);
        Assert.True(s.SelectTalent(1, "caster", true).Ok);
        Assert.True(s.SelectTalent(15, "potency", true).Ok);
        Assert.Equal("potency", s.ActiveChoice(15));
        // Changing the tier 1 path clears the tier 15 choice made under the old path.
        Assert.True(s.SelectTalent(1, "conjurer", true).Ok);
        Assert.Equal("", s.ActiveChoice(15));
    }

    [Fact]
    public void MageUltimateCostsEitrStartsTheCooldownAndLocksThePick()
    {
        var s = At("mage", 50);
        // A fixed instant keeps the cooldown arithmetic exact.
        var now = DateTimeOffset.FromUnixTimeSeconds(1_000_000);
        Assert.True(s.UltimatePickPending);
        // At level 50 the ultimate needs a tier 50 pick first.
        Assert.Equal(Failure.NoUltimatePick, s.TryMageUltimate(Cfg, 100, 100, now).Reason);
        Assert.True(s.SelectTalent(50, "cataclysm", true, now).Ok);
        Assert.Equal(Failure.NotEnoughEitr, s.TryMageUltimate(Cfg, 50, 100, now).Reason);
        var r = s.TryMageUltimate(Cfg, 100, 100, now);
        Assert.True(r.Ok);
        // 60 Eitr is charged, so 50 on hand was refused and 100 is enough.
        Assert.Equal(60f, r.EitrCost, 3);
        Assert.Equal(150, r.CooldownSeconds);
        // The full 150 seconds remain at the same instant.
        Assert.Equal(150, s.UltimateCooldownSecondsRemaining(now));
        Assert.Equal(Failure.UltimateOnCooldown, s.TryMageUltimate(Cfg, 100, 100, now).Reason);
        // The tier 50 pick cannot change while the ultimate is cooling.
        Assert.Equal(Failure.UltimateOnCooldown, s.SelectTalent(50, "avatar", true, now).Reason);
        Assert.Equal(Failure.WrongClass, s.TryWarriorUltimate(new WarriorConfig(), now).Reason);
    }

    [Fact]
    public void MasteryIsBoughtWithPointsGatedByRankAndResetForCoins()
    {
        var s = new CharacterState(Cfg);
        // An unbounded mastery XP total shows that earned points stop at MasteryPointLimit.
        s.SetProgressForTesting(10, long.MaxValue);
        Assert.Equal(s.MasteryPointLimit, s.PointsEarned);
        Assert.True(s.PurchaseMastery("eitr_flow", true).Ok);
        Assert.True(s.PurchaseMastery("eitr_flow", true).Ok);
        // At rank 0, eitr_flow can be bought at most twice.
        Assert.Equal(Failure.RankGate, s.PurchaseMastery("eitr_flow", true).Reason);
        Assert.Equal(Failure.UnknownOption, s.PurchaseMastery("rage", true).Reason);
        Assert.Equal(s.PointsEarned - 2, s.PointsAvailable);

        var bag = new Bag(("Coins", 150));
        Assert.True(s.ResetMastery(true, bag).Ok);           // the first reset is free
        Assert.Equal((0, 1, 150), (s.Mage.SpentTotal, s.ResetCount, bag.Count("Coins")));
        // With nothing spent, a reset is refused and charges nothing.
        Assert.Equal(Failure.NothingToReset, s.ResetMastery(true, bag).Reason);
        Assert.True(s.PurchaseMastery("deep_reserve", true).Ok);
        Assert.True(s.ResetMastery(true, bag).Ok);
        // The second reset costs 100 coins, taking 150 down to 50.
        Assert.Equal(50, bag.Count("Coins"));
        Assert.True(s.PurchaseMastery("deep_reserve", true).Ok);
        // 50 coins cannot pay for the next reset, and the refusal leaves both the purchase and the
        // coins as they were.
        Assert.Equal(Failure.InsufficientCoins, s.ResetMastery(true, bag).Reason);
        Assert.Equal((1, 50), (s.Mage.SpentTotal, bag.Count("Coins")));
    }

    [Fact]
    public void PromotionConsumesTheTrophyAndRaisesTheCeiling()
    {
        var s = new CharacterState(Cfg);
        var bag = new Bag(("TrophyEikthyr", 2));
        // Below the ceiling, promotion is blocked whatever trophies are held.
        Assert.Equal(Failure.NotAtCeiling, s.PromotionBlocker(bag));
        s.SetProgressForTesting(10, 0);
        var p = s.PreviewPromotion(bag)!;
        // The preview reports the trophy needed, how many are held, the next rank's name and its
        // ceiling of 20.
        Assert.Equal(("TrophyEikthyr", 2, "Adept", 20, Failure.None), (p.Trophy, p.TrophiesHeld, p.ToRankName, p.NewCeiling, p.Blocker));
        Assert.True(s.Promote(bag).Ok);
        // Only one of the two trophies is consumed.
        Assert.Equal((1, 20, 1), (s.Mage.Rank, s.Ceiling, bag.Count("TrophyEikthyr")));
    }

    [Fact]
    public void PromotionWithoutTheTrophyIsRefusedAndTakesNothing()
    {
        var s = new CharacterState(Cfg);
        s.SetProgressForTesting(10, 0);
        var bag = new Bag(("TrophyTheElder", 1));
        // The wrong trophy blocks both the preview and the promotion.
        Assert.Equal(Failure.MissingTrophy, s.PreviewPromotion(bag)!.Blocker);
        Assert.Equal(Failure.MissingTrophy, s.Promote(bag).Reason);
        // Rest is required even with the right trophy.
        Assert.Equal(Failure.NotResting, s.Promote(new Bag(("TrophyEikthyr", 1)), resting: false).Reason);
        // Neither refusal changed the rank or the bag.
        Assert.Equal((0, 1), (s.Mage.Rank, bag.Count("TrophyTheElder")));
    }

    [Fact]
    public void DeathCostsAtMostALevelAndAtTheTopCeilingAddsMasteryDebt()
    {
        var s = new CharacterState(Cfg);
        s.SetProgressForTesting(5, 0);
        Assert.Equal(150, s.ApplyDeathPenalty(0.5f));              // half of level 5's 300 XP
        // The loss comes off the XP at the start of level 5.
        Assert.Equal(s.Threshold(5) - 150, s.Mage.ClassXp);
        s.SetProgressForTesting(5, 0);
        Assert.Equal(250, s.ApplyDeathPenalty(1f));                // floored at the start of level 4
        // A full 300 would fall below the start of level 4, so only 250 is taken, which is the
        // span of level 4.
        Assert.Equal(s.Threshold(4), s.Mage.ClassXp);

        var top = At("mage", 50);
        int xp = top.Mage.ClassXp;
        // At level 50 the default penalty takes no class XP and records mastery debt instead.
        Assert.Equal(0, top.ApplyDeathPenalty());
        Assert.Equal(xp, top.Mage.ClassXp);
        Assert.True(top.Mage.MasteryDebt > 0);
        // Later XP repays the debt first: an award equal to the debt is routed entirely to it.
        Assert.Equal(top.Mage.MasteryDebt, top.GrantCombatXp((int)top.Mage.MasteryDebt).ToMasteryDebt);
    }

    [Fact]
    public void RepeatedDeathsStopAboveTheRankAndHeldChoicesSoTheSaveStillLoads()
    {
        var promoted = At("mage", 11);                            // rank 1 needs level 9
        for (int i = 0; i < 4; i++) promoted.ApplyDeathPenalty(1f);
        // Four full penalties stop at level 9, where rank 1 begins.
        Assert.Equal(9, promoted.Level);
        // The floored state still encodes and decodes to the same text.
        Assert.Equal(promoted.Encode(), CharacterState.Decode(promoted.Encode(), Cfg).Encode());

        var chosen = At("mage", 15);
        Assert.True(chosen.SelectTalent(1, "caster", true).Ok);
        Assert.True(chosen.SelectTalent(15, "potency", true).Ok); // a choice may sit one level above
        for (int i = 0; i < 4; i++) chosen.ApplyDeathPenalty(1f);
        // With a tier 15 choice held, the floor is 14, one level below that choice.
        Assert.Equal(14, chosen.Level);
        Assert.Equal(chosen.Encode(), CharacterState.Decode(chosen.Encode(), Cfg).Encode());
    }

    [Fact]
    public void OfflineTimeBanksRestedXpThatDoublesKillXp()
    {
        var s = new CharacterState(Cfg);
        var t0 = DateTimeOffset.FromUnixTimeSeconds(1_000_000);
        s.StampLogout(t0);
        Assert.Equal(30, s.ApplyOfflineAccrual(t0.AddHours(2)));   // 2 h x 0.15 levels x 100 XP
        Assert.Equal(0, s.ApplyOfflineAccrual(t0.AddHours(4)));    // applied once
        var k = s.GrantKillXp(20);
        // 20 kill XP draws 20 from the pool of 30, which sends 40 to the class and leaves 10.
        Assert.Equal((20, 40, 10), (k.RestedBonus, k.Routing.ToClass, s.RestedPool));
        s.StampLogout(t0);
        s.ApplyOfflineAccrual(t0.AddDays(30));
        // A 30-day absence fills the pool only up to RestedCap.
        Assert.Equal(s.RestedCap, s.RestedPool);
    }
}
