/*
 * Checks the text and HUD helpers against numbers from the shared default MageConfig: class,
 * talent and mastery wording, level and promotion feedback, passive ladders, HUD slot, minion,
 * chip and XP-bar states, and the pet save codec. Most expected strings quote live config values,
 * so changing a default changes these expectations.
 */
using Retheme.Core;
using Xunit;

namespace Retheme.Tests;

public class CoreTextTests
{
    private static readonly MageConfig Cfg = CoreProgressionTests.Cfg;

    [Fact]
    public void ClassAndTalentTextPhraseLiveNumbers()
    {
        // An unknown class gets an empty blurb.
        Assert.Equal("", ClassText.Blurb("bard"));
        Assert.Equal(2, ClassText.Ultimates("necromancer").Count);
        Assert.Equal("Promotion: you rise to the rank of Adept and may gain levels 11-20.",
            ClassText.PromotionText("Adept", Cfg.RankCeilings, 0));
        Assert.Contains("further experience earns mastery points", ClassText.PromotionText("Archmage", Cfg.RankCeilings, 4));
        Assert.StartsWith("Your spells hit 20% harder", TalentText.Describe("caster", Cfg));
        // Seven attunement units give 14%, 2% each.
        Assert.Equal("+14% to your element's effect: burn damage, Chill build-up or Shock stagger",
            MasteryText.Effect("attunement", 7, Cfg, false));
        Assert.Equal("Grave Art", NecromancerText.TierName(10));
        // Ranger has no tier at level 11, so the name is null.
        Assert.Null(RangerText.TierName(11));
    }

    [Fact]
    public void FeedbackLinesReportLevelsPromotionsAndUnpickedTiers()
    {
        Assert.Equal("Level 10: +2 Eitr (class total 58), new talent choice (level 10)",
            FeedbackModel.LevelUp(Cfg, 9, 10, null, false, false, true, [10]));
        // Passing a companion kind adds a companion part to the line.
        Assert.Contains("companion +", FeedbackModel.LevelUp(Cfg, 4, 6, PetKind.Frost, true, false, false, []));
        Assert.Equal("Promoted to Adept. Level cap is now 20.", FeedbackModel.Promotion("Adept", 20, []));
        var s = new CharacterState(Cfg);
        s.SetProgressForTesting(5, 0);
        // At level 5 with nothing picked, tiers 1 and 5 are open.
        Assert.Equal(new[] { 1, 5 }, FeedbackModel.UnpickedTiers(s));
        Assert.Equal("Talents available, open the spellbook (K) while resting.", FeedbackModel.Reminder(s, "K"));
        s.SelectTalent(1, "caster", true);
        // Once tier 1 is picked, the reminder names level 5, and with no key argument it names no
        // key.
        Assert.Equal("Level 5 talent unlocked, use the spellbook while resting.", FeedbackModel.Reminder(s));
    }

    [Fact]
    public void PassivesClimbTheirLadderUpToTheCap()
    {
        Assert.Equal(new[] { PassiveStat.EitrRegen, PassiveStat.StaminaRegen, PassiveStat.RunCost }, Passives.StatsFor("mage"));
        Assert.Equal(75, Passives.Total("mage", PassiveStat.StaminaRegen, 16));
        Assert.Equal(150, Passives.Total("mage", PassiveStat.StaminaRegen, 80, 40));
        // 80 on the RunCost ladder gives a 15% cut, a multiplier of 0.85.
        Assert.Equal(0.85f, Passives.Multiplier("mage", PassiveStat.RunCost, 80), 4);
        // Values are tenths of a percent, and RunCost shows as a reduction: 30 becomes -3%, while
        // ThrallVigor 25 becomes +2.5%.
        Assert.Equal("-3%", Passives.Signed(PassiveStat.RunCost, 30));
        Assert.Equal("+2.5%", Passives.Signed(PassiveStat.ThrallVigor, 25));
        Assert.Equal(0.5f, Passives.EarnedFlatDamage("necromancer", PassiveStat.RoutedDamage, 29), 4);
        Assert.Equal("No gain yet", NecromancerText.PassiveTotalText(PassiveStat.GraveFlow, 21));
    }

    [Fact]
    public void HudModelPicksSlotStateAndMinionBands()
    {
        Assert.Equal(SlotState.Locked, HudModel.Slot(false, 5, 0, 10));
        // A cooldown above zero shows Cooling even when the resource is short.
        Assert.Equal(SlotState.Cooling, HudModel.Slot(true, 5, 0, 10));
        Assert.Equal(SlotState.NoResource, HudModel.Slot(true, 0, 9, 10));
        // 9.99995 against a cost of 10 counts as ready.
        Assert.Equal(SlotState.Ready, HudModel.Slot(true, 0, 9.99995f, 10));
        Assert.Equal(MinionHpBand.Healthy, HudModel.MinionBand(51, 100));
        // Above half is Healthy, from 25% up to half is Hurt, and below 25% is Critical; a zero
        // maximum reads as Critical.
        Assert.Equal(MinionHpBand.Hurt, HudModel.MinionBand(50, 100));
        Assert.Equal(MinionHpBand.Hurt, HudModel.MinionBand(25, 100));
        Assert.Equal(MinionHpBand.Critical, HudModel.MinionBand(24, 100));
        Assert.Equal(MinionHpBand.Critical, HudModel.MinionBand(10, 0));
        Assert.Equal(ChipState.Active, HudModel.Chip(true, true));
        // The 2.1 seconds left are rounded up to 3.
        Assert.Equal("Respawning in: 3s", CompanionChipText.Status(ChipState.Fallen, 1f, 2.1, "G", 20));
        var fill = new float[20]; var rested = new float[20];
        HudModel.XpSegments(0.525f, 0.6f, fill, rested);
        // Across twenty segments, a fill of 0.525 is 10.5 segments, so segment 9 is full and
        // segment 10 half; rested reaches 0.6, or 12 segments, covering the rest of segment 10 and
        // all of segment 11.
        Assert.Equal((1f, 0.5f, 0.5f, 1f, 0f), (fill[9], fill[10], rested[10], rested[11], rested[12]));
    }

    [Fact]
    public void PetSaveRoundTripsAndUnreadableTextDecodesFresh()
    {
        Assert.Equal((true, 0.5f, 12.25), PetSaveCodec.Decode(PetSaveCodec.Encode(true, 0.5f, 12.25)));
        // Text the codec cannot read, and null, both decode to the fresh values false, 1 and 0.
        Assert.Equal((false, 1f, 0.0), PetSaveCodec.Decode("pet2|1|0.5|3"));
        Assert.Equal((false, 1f, 0.0), PetSaveCodec.Decode(null));
    }
}
