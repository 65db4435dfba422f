using System.Text.RegularExpressions;
using BepInEx;
using Retheme.Plugin;
using UnityEngine;
using Xunit;

namespace Retheme.Tests;

/// <summary>
/// Sessions of the host program, played as a user plays them: the plug-in is loaded once, as BepInEx does, and each
/// session enters the world from the main menu, plays the typed lines, then saves and logs out. Each test plays in a
/// game folder of its own, as a fresh start of the game.
/// </summary>
[Collection("plugin")]
public abstract class HostTest : IDisposable
{
    private static readonly string[] Trophies = { "TrophyEikthyr", "TrophyTheElder", "TrophyBonemass", "TrophyDragonQueen" };
    private readonly string _cwd = Directory.GetCurrentDirectory();
    private readonly string _dir = Directory.CreateTempSubdirectory("retheme-host-").FullName;

    /// <summary>Eitr refills in a moment while a test waits for a spell, and back to the default after.</summary>
    protected const string FastEitr = "retheme_tune EitrRegen 50", PlainEitr = "retheme_tune EitrRegen 1";

    static HostTest() => PluginJobTests.LoadPlugin();

    protected HostTest()
    {
        Directory.SetCurrentDirectory(_dir);
        // The game's folder holds BepInEx's, where the plug-in writes its files; cheats start off.
        Directory.CreateDirectory("BepInEx");
        Terminal.m_cheat = false;
    }

    public void Dispose()
    {
        // A session that failed midway logs out, so the next test starts from the menu.
        if (Game.instance != null) Game.instance.Logout();
        HostLoop.Tick(1f / 30f);
        Directory.SetCurrentDirectory(_cwd);
        Directory.Delete(_dir, true);
    }

    /// <summary>One session with these lines typed; what the game printed.</summary>
    protected static string Play(params string[] lines)
    {
        var output = new StringWriter();
        GameHost.Program.Run(new Typist(lines, output), output, Array.Empty<string>());
        return output.ToString();
    }

    /// <summary>A line that lets time pass, a quarter second at a time, until the game has shown the text (15 s at most).</summary>
    protected static string Until(string text) => UntilMark + text;

    /// <summary>A line at which the test itself reads or sets the game, between two frames.</summary>
    protected static string Do(Action action)
    {
        Actions.Add(action);
        return DoMark + (Actions.Count - 1);
    }

    private const string UntilMark = "until ", DoMark = "do ";
    private static readonly List<Action> Actions = new();

    /// <summary>Types the lines one at a time, reading the game's output at each <see cref="Until"/> line and running the test's action at each <see cref="Do"/> line.</summary>
    private sealed class Typist(string[] lines, StringWriter shown) : TextReader
    {
        private int _next, _waits;

        public override string? ReadLine()
        {
            for (; _next < lines.Length; _next++, _waits = 0)
            {
                if (lines[_next].StartsWith(DoMark)) Actions[int.Parse(lines[_next][DoMark.Length..])]();
                else if (!lines[_next].StartsWith(UntilMark)) break;
                else if (!shown.ToString().Contains(lines[_next][UntilMark.Length..]) && _waits++ < 60) return "wait 0.25";
            }
            return _next < lines.Length ? lines[_next++] : null;
        }
    }

    /// <summary>Each line was printed.</summary>
    protected static void Shows(string shown, params string[] lines)
    {
        foreach (var line in lines) Assert.True(shown.Contains(line), $"\"{line}\" is not in:\n{shown}");
    }

    /// <summary>
    /// The lines that make a character of the class at level 1 or at a rank's ceiling (10 … 50), as a player does:
    /// choose the class on the spellbook's first page, turn on cheats, then <see cref="Rise"/>.
    /// </summary>
    protected static string[] As(string cls, int level = 1, params string[] picks) =>
        ["spellbook", "click TALENTS", "click " + cls, "click Close", "devcommands", .. Rise(1, level, picks)];

    /// <summary>
    /// The lines that take the character from one ceiling to a higher one: resting by a fire, gain XP by command and
    /// promote with the trophy each rank asks for, then pick talents ("10:Elemental Burst"), each with two clicks.
    /// </summary>
    protected static string[] Rise(int from, int level, params string[] picks)
    {
        var lines = new List<string> { "spellbook", "rest" };
        for (int rank = Math.Max(0, from / 10 - 1); (rank + 1) * 10 < level; rank++)
            lines.AddRange(new[] { "retheme_xp 1000000", "give " + Trophies[rank] + " 1", "click CLASS", "click Promote", "click Promote" });
        if (level > from) lines.Add("retheme_xp 1000000");
        lines.Add("click TALENTS");
        foreach (var pick in picks)
        {
            var (tier, option) = (pick.Split(':')[0], pick.Split(':')[1]);
            lines.AddRange(new[] { "click Lv " + tier, "click " + option, "click Confirm " + option });
        }
        lines.AddRange(new[] { "click Close", "rest off" });
        return lines.ToArray();
    }

    /// <summary>Sets [Classes] EnableUnfinishedClasses by hand in the plug-in's config file, which it reads again within 2 s.</summary>
    protected static void EditUnfinishedClasses(bool on)
    {
        var path = ((BaseUnityPlugin)RethemePlugin.Instance).Config.ConfigFilePath;
        File.WriteAllText(path, Regex.Replace(File.ReadAllText(path), @"EnableUnfinishedClasses = \w+", "EnableUnfinishedClasses = " + (on ? "true" : "false")));
    }
}

public sealed class GameHostTests : HostTest
{
    [Fact]
    public void ASecondStartFindsTheProgressTheFirstSaved()
    {
        Shows(Play([.. As("Mage"), "retheme_xp 300"]), "[console] class +300, mastery +0, discarded 0; level 3");
        // Cheats stay on while the game runs, as the console's are.
        Shows(Play("retheme_xp 0"), "[console] class +0, mastery +0, discarded 0; level 3");
    }
}
