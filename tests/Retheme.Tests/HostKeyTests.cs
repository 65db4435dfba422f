using System.Text.RegularExpressions;
using Xunit;

namespace Retheme.Tests;

/// <summary>
/// The plug-in's hotkeys, pressed in the world (the spellbook's key is with its screens, the Warrior's keys with its
/// own test), and through them the class kits.
/// </summary>
public sealed class HostKeyTests : HostTest
{
    public static TheoryData<string[], string[]> BoltKey => new()
    {
        // The Mage's elemental bolt; with no Eitr it is refused.
        { [.. As("Mage"), "spawn Boar 1", "key G", FastEitr, "wait 1", "key G", PlainEitr], ["Not enough Eitr", "[bolt] fire "] },
        // The Berserker's Frenzy needs 20 Fury, which a kill gives with Bloodfury.
        { [.. As("Berserker", 10, "1:Crushing", "5:Bloodfury"), "key G", "spawn Boar 1", "hit", "hit", "key G"],
          ["frenzy: not enough Fury", "[berserker] kill: +20 Fury", "[berserker] frenzy: spent 20 Fury"] },
        // The Necromancer's Wither tar ball and the Ranger's Quick Shot.
        { [.. As("Necromancer"), "spawn Boar 1", "wait 2.5", "key G"], ["[necromancer] wither: Eitr 6"] },
        { [.. As("Ranger"), "spawn Boar 1", FastEitr, "wait 1", "key G", PlainEitr], ["[ranger] quick shot: Eitr 6"] },
    };

    [Theory, MemberData(nameof(BoltKey))]
    public void BoltKeyCastsTheClassesPrimary(string[] lines, string[] shown) => Shows(Play(lines), shown);

    public static TheoryData<string[], string[]> AbilityKey => new()
    {
        // The level 10 pick; the Mage is first asked to choose one.
        { [.. As("Mage", 10), "key BackQuote", .. Rise(10, 10, "1:Caster", "10:Elemental Burst"), FastEitr, "wait 1", "spawn Greydwarf 1", "key BackQuote", PlainEitr],
          ["Choose a level 10 ability in the spellbook", "[burst]"] },
        { [.. As("Berserker", 20, "1:Crushing", "5:Bloodfury", "10:Whirlwind"), "spawn Boar 1", "hit", "hit", "spawn Boar 2", "key BackQuote"],
          ["[berserker] whirlwind hit 2 target(s)"] },
        { [.. As("Necromancer", 10, "1:Hexer", "10:Grave Surge"), "spawn Boar 1", "wait 4.5", "key BackQuote"], ["[necromancer] grave surge: Eitr 16"] },
        // The Ranger's Rain of Arrows needs a bow in hand and pays arrows from the quiver.
        { [.. As("Ranger", 10, "1:Marksman", "10:Rain of Arrows"), "key BackQuote", "give Bow 1", "give ArrowWood 20", "equip Bow", FastEitr, "wait 1", "spawn Boar 1", "key BackQuote", PlainEitr],
          ["rain of arrows: equip a bow", "[ranger] rain of arrows: Eitr 14, arrows 2"] },
    };

    [Theory, MemberData(nameof(AbilityKey))]
    public void AbilityKeyCastsTheLevel10Pick(string[] lines, string[] shown) => Shows(Play(lines), shown);

    public static TheoryData<string[], string[]> CapstoneKey => new()
    {
        // The level 20 capstone; the Berserker's unlocks only at rank 2, the Necromancer's at rank 3.
        { [.. As("Mage", 20, "1:Caster", "20:Prismatic Lance"), FastEitr, "wait 1", "spawn Greydwarf 1", "key Mouse4", PlainEitr], ["[lance] prismatic "] },
        { [.. As("Berserker", 20, "1:Crushing", "5:Bloodfury", "20:Titan Slam"), "key Mouse4", .. Rise(20, 30), "spawn Boar 1", "hit", "hit", "spawn Boar 1", "key Mouse4"],
          ["capstone: not unlocked", "[berserker] titan slam hit 1 target(s)"] },
        { [.. As("Necromancer", 40, "1:Hexer", "20:Revenant"), "wait 6", "key Mouse4"], ["[necromancer] revenant: Eitr 24"] },
        { [.. As("Ranger", 20, "1:Marksman", "20:Killshot"), FastEitr, "wait 1", "key Mouse4", PlainEitr], ["Killshot ready: loose a fully drawn arrow"] },
    };

    [Theory, MemberData(nameof(CapstoneKey))]
    public void CapstoneKeyCastsTheLevel20Pick(string[] lines, string[] shown) => Shows(Play(lines), shown);

    public static TheoryData<string[], string[]> UltimateKey => new()
    {
        // The level 50 ultimate starts the shared cooldown, which the command clears.
        { [.. As("Mage", 50, "1:Caster", "50:Cataclysm"), FastEitr, "wait 1.5", "spawn Greydwarf 1", "key Y", PlainEitr, "retheme_ult_reset"], ["[cataclysm]", "Ultimate cooldown cleared ("] },
        { [.. As("Berserker", 50, "1:Crushing", "50:Last Stand"), "key Y", "retheme_ult_reset"], ["[last_stand] immune for 10s", "Ultimate cooldown cleared ("] },
        { [.. As("Necromancer", 50, "1:Hexer", "50:Final Oath"), "key Y", "retheme_ult_reset"], ["Ultimate cooldown cleared ("] },
        // The Ranger's Hunt's End marks the creature under the crosshair and sends a pack at it.
        { [.. As("Ranger", 50, "1:Marksman", "50:Pack Attack"), "give Bow 1", "give ArrowWood 20", "equip Bow", FastEitr, "wait 1", "spawn Boar 1", "key Y", PlainEitr, "retheme_ult_reset"],
          ["[hunts_end] cast on Boar: Eitr 19.8, arrows 1, pack 3 for 20s", "Ultimate cooldown cleared ("] },
    };

    [Theory, MemberData(nameof(UltimateKey))]
    public void UltimateKeyCastsTheLevel50PickAndStartsTheSharedCooldown(string[] lines, string[] shown) => Shows(Play(lines), shown);

    public static TheoryData<string[], string[]> CompanionKeys => new()
    {
        // K calls the companion (the Ranger's wolf comes with the class), Shift+K dismisses it.
        { [.. As("Mage"), "key K", FastEitr, "wait 1", "key K", "key LeftShift+K", PlainEitr], ["Not enough Eitr", "[pet] summoned Fire (Surtling)", "[pet] dismissed at 100 %"] },
        { [.. As("Ranger"), "key LeftShift+K", FastEitr, "wait 1", "key K", PlainEitr], ["[wolf] dismissed at 100 %", "[wolf] summoned: "] },
        // The Necromancer's K raises a thrall for life.
        { [.. As("Necromancer"), "key K"], ["[necromancer] raised Bone thrall for 26 life"] },
        // T sends the Dire Wolf at the creature under the crosshair; at Heel it takes on nothing else.
        { [.. As("Ranger"), "key B", "key B", "key B", "spawn Boar 1", "key T", Until("[xp] Boar by pet")], ["Dire Wolf mode: Heel", "[xp] Boar by pet"] },
    };

    [Theory, MemberData(nameof(CompanionKeys))]
    public void CompanionKeysCallAndDismiss(string[] lines, string[] shown) => Shows(Play(lines), shown);

    [Fact]
    public void HoldingKRaisesThrallsOneAfterAnother()
    {
        // A held K raises once a second while life allows; at rank 3 a thrall costs 22.08 of the player's 100 health.
        var shown = Play([.. As("Necromancer", 40), "key K 2"]);
        Assert.True(Regex.Matches(shown, @"\[necromancer\] raised Bone thrall for 22\.08 life").Count >= 2, shown);
    }

    public static TheoryData<string[], string[]> OtherKeys => new()
    {
        // B cycles the Dire Wolf's mode; F8 logs the adapters.
        { [.. As("Ranger"), "key B"], ["Dire Wolf mode: Opener"] },
        { ["rest", "give TrophyEikthyr 1", "key F8"], ["[adapters] resting=True coins=0 TrophyEikthyr=1 TrophyTheElder=0 stateLocked=False"] },
    };

    [Theory, MemberData(nameof(OtherKeys))]
    public void WolfModeAndDebugKeysPrintTheirLine(string[] lines, string[] shown) => Shows(Play(lines), shown);
}
