using Xunit;

namespace Retheme.Tests;

/// <summary>The plug-in's console commands, typed in the game's console (the spellbook command is with the spellbook's screens).</summary>
public sealed class HostCommandTests : HostTest
{
    public static TheoryData<string[], string[]> Commands => new()
    {
        // XP goes through the class's routing; a missing amount gets the usage line.
        { [.. As("Mage"), "retheme_xp", "retheme_xp 500"], ["usage: retheme_xp <amount>", "class +500, mastery +0, discarded 0; level 4"] },
        // A fresh level 1 Mage.
        { [.. As("Mage"), "retheme_xp 500", "retheme_reset", "retheme_xp 0"], ["Progress reset to a fresh Mage; level 1", "class +0, mastery +0, discarded 0; level 1"] },
        // retheme_ult_reset with no cooldown running (the ultimates' rows clear a running one).
        { ["devcommands", "retheme_ult_reset"], ["The ultimate was already ready."] },
        // The companion falls and recovers before it can come again.
        { [.. As("Mage"), FastEitr, "wait 1", "key K", "retheme_killpet", "wait 1", "key K", PlainEitr], ["Your companion fell (", "Your companion is recovering ("] },
        // retheme_arena in normal play (a feel step's arena is with -retheme-setup).
        { ["devcommands", "retheme_arena"], ["retheme_arena: start a Berserker or Ranger feel step first"] },
        // Read, set and read back a tuning value live; an unknown name is refused.
        { ["retheme_tune nosuch", "retheme_tune BoltSpeed 2", "retheme_tune BoltSpeed", "retheme_tune BoltSpeed 1"],
          ["unknown setting 'nosuch'; run retheme_tune with no arguments to list them", "[tuning] BoltSpeed = 2", "BoltSpeed = 2 (default 1)"] },
        // List and play stock sounds; a name the game doesn't hold is not found.
        { ["devcommands", "retheme_sfx", "retheme_sfx list level", "retheme_sfx sfx_skill_levelup", "retheme_sfx nosuch"],
          ["usage: retheme_sfx list [text] | retheme_sfx <name>", "[console] sfx_skill_levelup", "played sfx_skill_levelup", "nosuch not found"] },
        // The Lich Form swap draws the Skeleton's body on the player's bones, and puts the player's back.
        { ["retheme_lichswap on", "retheme_lichswap off"], ["lichswap on: swapped: bones mapped 3/3 (missing 0), mesh Skeleton", "lichswap off: restored"] },
    };

    [Theory, MemberData(nameof(Commands))]
    public void ConsoleCommandPrintsItsAnswer(string[] lines, string[] shown) => Shows(Play(lines), shown);

    public static TheoryData<string[], string[], string, string> Writers => new()
    {
        // A playtest note, with the player's class and place; no text gets the usage line.
        { [.. As("Mage"), "note", "note saw a bug"], ["usage: note <text>", "noted"], "retheme-notes.md", "| mage L1 Initiate | Meadows (0,0) | saw a bug" },
        // The probes' dumps (the Boar and its attack item match 'Boar'); retheme_prefabs with no term gets its usage line.
        { ["retheme_fonts"], ["retheme_fonts: "], "retheme-fonts.txt", "# root | path | font | size" },
        { ["retheme_prefabs", "retheme_prefabs Boar"], ["usage: retheme_prefabs <text> (in a world)", "retheme_prefabs: 2 matching 'Boar'"], "retheme-prefabs-Boar.txt", "Boar_attack | " },
        { ["retheme_ui"], ["retheme_ui written to retheme-ui.txt"], "retheme-ui.txt", "InventoryGui" },
        { ["retheme_lichswap"], ["lichswap probe: "], "retheme-lichswap-probe.txt", "SKELETON prefab" },
    };

    [Theory, MemberData(nameof(Writers))]
    public void ConsoleCommandWritesItsFile(string[] lines, string[] shown, string file, string written)
    {
        Shows(Play(lines), shown);
        Assert.Contains(written, File.ReadAllText(Path.Combine("BepInEx", file)));
    }
}
