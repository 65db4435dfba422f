/*
 * Plays scripted command lines on the host and checks the echoed text for the spellbook's tabs,
 * the HUD, companions' names and the top-left notices. Each test passes a command list to Play,
 * often with As's lines spread in first, and gets back one transcript string. It hands that string
 * to Shows with the expected fragments. Slices taken from the last "> command" echo confine
 * negative checks to the output after that command.
 */
using Xunit;

namespace Retheme.Tests;

/// <summary>The spellbook's screens, the HUD and the notices.</summary>
public sealed class HostScreenTests : HostTest
{
    [Theory]
    [InlineData("spellbook", "spellbook")]
    [InlineData("key P", "key P")]
    [InlineData("key P", "key Escape")]
    public void SpellbookOpensAndCloses(string open, string close)
    {
        // The slice below begins at the last echo of the close command, so for "spellbook",
        // "spellbook" it starts at the second one and checks only what is left after closing.
        var shown = Play(open, "look", close);
        Shows(shown, "[ui] buttons: TALENTS | MASTERY | CLASS | STATS | KEYBINDS | ABOUT | Close", "[ui] SPELLBOOK", "[ui] (Rest to Access)");
        // Closed, only the inventory's own buttons (or none, when Esc closed it too) are left.
        Assert.Matches(@"\[ui\] buttons: (\(none\)|Spellbook)\n", shown[shown.LastIndexOf("> " + close)..]);
    }

    [Fact]
    public void TheFirstClassIsChosenFreelyAndASwitchWaitsForRest()
    {
        // The first class is taken with no rest at all. The first Berserker switch must report
        // NotResting, and only the one after "rest" changes the class.
        Shows(Play("spellbook", "click TALENTS", "look", "click Mage", "click CLASS", "click Berserker", "click Switch to Berserker", "rest", "click Switch to Berserker"),
            "[ui] Your keys", "[class] none -> mage", "Class: Mage.", "[spellbook] Failed: NotResting", "[class] mage -> berserker", "Class: Berserker.");
    }

    [Fact]
    public void ATalentIsPickedWhileRestingAndAnotherPathDropsTheLaterPicks()
    {
        // Conjurer is clicked once before resting and once after. The final look on Lv 15 must
        // then show Bulwark without the earlier Spell Echo pick.
        var shown = Play([.. As("Mage", 20, "1:Caster", "15:Potency"), "spellbook", "click Lv 1", "click Conjurer", "rest", "click Conjurer",
            "click Confirm Conjurer", "click Lv 15", "look"]);
        Shows(shown, "Caster (greyed) | Conjurer (greyed)", "[spellbook] Potency selected.", "[spellbook] Conjurer selected.", "| Pack Echo | Bulwark");
        // Only the output of the last look counts here, since Spell Echo may well appear before
        // the path change.
        Assert.DoesNotContain("[ui] Spell Echo:", shown[shown.LastIndexOf("> look")..]);
    }

    [Fact]
    public void AMasteryRankIsBoughtWithAPointAndTheResetRefundsIt()
    {
        // Buying rank 1 leaves "+5" beside Mastery 6/6, and the reset brings it back to "+6", so
        // the one spent point is refunded.
        Shows(Play([.. As("Mage", 10), "spellbook", "rest", "click MASTERY", "click Eitr Flow", "click Buy rank 1", "look", "click Reset mastery", "click Reset", "look"]),
            "[ui] Eitr Flow  1/7 / Now: +4% Eitr regeneration", "[ui] Mastery 6/6  +5", "[spellbook] Mastery reset.", "[ui] Mastery 6/6  +6", "Reset mastery (100 coins)");
    }

    [Theory]
    [InlineData("Mage", "[ui] +2.5% stamina regen")]
    [InlineData("Necromancer", "[ui] Current thrall cap: 2 / Raise cost: 26 HP")]
    [InlineData("Ranger", "[ui] Dire Wolf abilities")]
    public void StatsTabShowsTheClassesLadder(string cls, string shown) =>
        Shows(Play([.. As(cls), "spellbook", "click STATS", "look"]), "[ui] Current level: 1", shown);

    [Fact]
    public void AKeyIsRemappedSavedUsedAndResetToItsDefault()
    {
        // W is refused as a game key and H is accepted. Save Changes comes before Close, so the
        // later "key H" fires the bolt under the new binding.
        Shows(Play([.. As("Mage"), "spellbook", "click KEYBINDS", "click G", "key W", "look", "click G", "key H", "look", "click Save Changes", "click Close",
                FastEitr, "wait 1", "key H", PlainEitr, "spellbook", "click KEYBINDS", "click Reset to defaults", "click Reset"]),
            "| Press key... |", "W is used by the game. Pick another key.",
            "Bolt is now H. Save to keep it.", "[bolt] fire ", "[keys] reset to defaults");
    }

    [Fact]
    public void AboutTabOpensTheBugReportPage()
    {
        Shows(Play("spellbook", "click ABOUT", "click Report a bug or idea on GitHub", "look"),
            "[ui] New Game Deluxe /  / Version 0.4.2 /  / By Example Studio", "OpenURL ", "[ui] Opened in your browser.");
    }

    [Fact]
    public void HudShowsTheLevelTheXpAndTheLockedSlots()
    {
        // The HUD first reads Lv 1 at 0/100, and after "retheme_xp 300" it reads Lv 3.
        Shows(Play([.. As("Mage"), "look", "retheme_xp 300", "look"]), "[ui] Lv 1  Initiate", "[ui] 0/100", "[ui] Lv 10", "[ui] Lv 3  Initiate");
    }

    [Fact]
    public void ATextLineStandsInForTheHudUntilItIsBuilt()
    {
        // The world's first frame has no HUD yet; the line tells of the class and the XP within the level.
        Shows(Play("look"), "[gui] No class chosen: open the spellbook (P) to choose one. Kills grant no XP until you do.");
        // This result is not kept. The next Play call reads the state it leaves, with 350 XP shown
        // as 100 of 200 within level 3.
        Play([.. As("Mage"), "retheme_xp 350"]);
        var shown = Play("look", "look");
        Shows(shown, "[gui] Mage Initiate  Lv 3  [fire]  XP 100/200");
        // The text line shows only on the first look. The second look's output must have no
        // "[gui]" line.
        Assert.DoesNotContain("[gui]", shown[shown.LastIndexOf("> look")..]);
    }

    [Fact]
    public void TheMinimapPinsACompanionWhileItIsOut()
    {
        // The Dire Wolf's pin, gone once the wolf is dismissed.
        var shown = Play([.. As("Ranger"), "look", "key LeftShift+K", "look"]);
        // The pin's label is empty, matching the wolf's lack of a name.
        Shows(shown, "[pin] Icon3 '' at ");
        Assert.DoesNotContain("[pin]", shown[shown.LastIndexOf("> look")..]);
    }

    /// <summary>
    /// A null third value means the case has nothing to rule out.
    /// </summary>
    public static TheoryData<string[], string, string?> Unnamed => new()
    {
        // An enemy's hud shows its name, a thrall's does not; the Dire Wolf has no hover name or text.
        { [.. As("Necromancer"), "key K", "spawn Boar 1", "look"], "[ui] Boar", "[ui] Skeleton" },
        { [.. As("Ranger"), "look Dire"], "[hover] Dire Wolf: name '', text ''", null },
    };

    [Theory, MemberData(nameof(Unnamed))]
    public void CompanionsGoUnnamed(string[] lines, string shown, string? hidden)
    {
        var played = Play(lines);
        Shows(played, shown);
        // Null skips the negative check, and otherwise the whole transcript is searched.
        if (hidden != null) Assert.DoesNotContain(hidden, played);
    }

    /// <summary>
    /// "wait 6" runs after the XP command so that the queued notices are all printed before the
    /// checks.
    /// </summary>
    [Fact]
    public void NoticesTellOfLevelsKillsAndMasteryPoints()
    {
        // The kill's XP and the command's go out in one line, after the level and the mastery points.
        Shows(Play([.. As("Mage"), "spawn Boar 1", "hit", "hit", "retheme_xp 4000", "wait 6"]),
            "[message TopLeft] Level 10 (+9 levels): +18 Eitr (class total 58)", "mastery points earned (", "[message TopLeft] +2700 XP, +1313 mastery XP");
    }
}
