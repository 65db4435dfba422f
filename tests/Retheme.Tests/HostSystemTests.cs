using System.Globalization;
using System.Text.RegularExpressions;
using Retheme.Core;
using UnityEngine;
using Xunit;

namespace Retheme.Tests;

/// <summary>
/// The game-play systems the plug-in runs; the second start is in
/// <see cref="GameHostTests"/>.
/// </summary>
public sealed class HostSystemTests : HostTest
{
    [Fact]
    public void DeathCostsHalfALevelOfXpUnlessNoSkillDrainIsOn()
    {
        // retheme_die kills the player; at level 3 the death takes half of level 3's 200 XP. The player
        // comes back with No Skill Drain, under which a death costs nothing.
        Shows(Play([.. As("Mage"), "retheme_xp 300", "retheme_die", "wait 1", "retheme_die", "wait 1", "retheme_xp 0"]),
            "[message TopLeft] Death: lost 100 XP and fell to level 2.", "[message TopLeft] Death: no XP lost (No Skill Drain).",
            "class +0, mastery +0, discarded 0; level 2");
    }

    [Fact]
    public void AKillGrantsItsXpOnce()
    {
        var shown = Play([.. As("Mage"), "spawn Boar 1", "hit", "hit", "hit"]);
        Shows(shown, "[xp] Boar by player: class+13 mastery+0 discarded 0; level 1", "[host] nothing to hit");
        Assert.Single(Regex.Matches(shown, @"\[xp\] Boar"));
    }

    [Fact]
    public void PromotionTakesTheRanksTrophyAndRaisesTheCap()
    {
        Shows(Play([.. As("Mage", 10), "spellbook", "rest", "click CLASS", "look", "give TrophyEikthyr 1", "click Promote", "click Promote", "retheme_xp 100000"]),
            "Promote to Adept (greyed)", "Trophy needed: TrophyEikthyr (<color=#FF5555>0 of 1</color>)", "[spellbook] Promoted to Adept.", "level 20");
    }

    [Fact]
    public void AnElementalZoneKeepsHurtingWhatStandsInIt()
    {
        // A bolt's zone ticks on the creature after the bolt has landed, beyond the fist's strike.
        var shown = Play([.. As("Mage", 40, "1:Caster", "40:Elemental Zones"), FastEitr, "wait 1", "spawn Greydwarf 1", "key G", "wait 0.5", "hit", "wait 3", "hit", PlainEitr]);
        var left = Regex.Matches(shown, @"\[host\] hit Greydwarf for ([\d.]+): ([\d.]+) health left")
            .Select(m => float.Parse(m.Groups[2].Value, CultureInfo.InvariantCulture)).ToArray();
        Assert.Equal(2, left.Length);
        Assert.True(left[1] < left[0] - 6f, shown);
    }

    [Fact]
    public void TheCompanionComesBackAfterARestart()
    {
        // The companion out at logout is stowed with the character and comes back with it.
        Shows(Play([.. As("Mage"), FastEitr, "wait 1", "key K", PlainEitr]), "[pet] summoned Fire (Surtling)");
        Shows(Play("wait 1"), "[pet] summoned Fire (Surtling)");
    }

    [Fact]
    public void AWeaponHitFillsTheBerserkersFury()
    {
        // A one-handed axe's hit gives the Berserker 8 Fury, which the HUD's adrenaline label shows.
        Shows(Play([.. As("Berserker"), "look", "give AxeEarly 1", "equip AxeEarly", "spawn Greydwarf 1", "hit", "look"]), "[ui] Fury 0", "[ui] Fury 8");
    }

    [Fact]
    public void PassivesScaleThePlayersOwnStatsWithoutCompoundingAndLeaveWithTheClass()
    {
        // With no class the player's stamina regen, run cost and Eitr regen are its own; the Mage's passives
        // multiply them at level 10, the same again seconds later, and a switch to the Berserker (level 1) gives them back.
        var seen = new List<(float Stamina, float Run, float Eitr)>();
        var read = Do(() => seen.Add((Player.m_localPlayer.m_staminaRegen, Player.m_localPlayer.m_runStaminaDrain, Player.m_localPlayer.m_eiterRegen)));
        Play(["wait 0.1", read, .. As("Mage", 10), read, "wait 2", read, "spellbook", "rest", "click CLASS", "click Berserker", "click Switch to Berserker", "wait 0.1", read]);
        var (stamina, run, eitr) = seen[0];
        Assert.Equal((stamina * Passives.Multiplier("mage", PassiveStat.StaminaRegen, 10), run * Passives.Multiplier("mage", PassiveStat.RunCost, 10),
            eitr * Passives.Multiplier("mage", PassiveStat.EitrRegen, 10)), seen[1]);
        Assert.True(seen[1].Stamina > stamina && seen[1].Run < run && seen[1].Eitr > eitr);
        Assert.Equal(seen[1], seen[2]);
        Assert.Equal((run, eitr), (seen[3].Run, seen[3].Eitr));
    }

    [Fact]
    public void ThrallsPassThroughThePlayerAndEachOtherButNotAWildCreatureAndLeaveTheirGroup()
    {
        // The Necromancer's thralls rise from Skeleton prefabs, here given a group; within a second their colliders
        // ignore the player's and each other's, a wild Skeleton's still blocks them, and the wild one keeps the group.
        var prefabs = new List<Character>();
        var thralls = new List<(bool Player, bool Others, bool Wild, string Group)>();
        string? wildGroup = null;
        try
        {
            Play([Do(() =>
                {
                    prefabs.AddRange(new[] { "Skeleton", "Skeleton_NoArcher" }.Select(n => ZNetScene.instance.GetPrefab(n).GetComponent<Character>()));
                    prefabs.ForEach(c => c.m_group = "undead");
                }), .. As("Necromancer", 40), "key K 2", "spawn Skeleton 1", "wait 1.1",
                Do(() =>
                {
                    var all = Character.GetAllCharacters();
                    var wild = all.Single(c => c is not Player && !c.IsTamed());
                    wildGroup = wild.m_group;
                    foreach (var t in all.Where(c => c.IsTamed()))
                        thralls.Add((Ignores(t, Player.m_localPlayer), all.Where(o => o.IsTamed() && o != t).All(o => Ignores(t, o)), Ignores(t, wild), t.m_group));
                })]);
        }
        finally
        {
            prefabs.ForEach(c => c.m_group = "");
        }
        Assert.True(thralls.Count >= 2);
        Assert.All(thralls, t => Assert.Equal((true, true, false, ""), t));
        Assert.Equal("undead", wildGroup);
    }

    private static bool Ignores(Character a, Character b) => Physics.GetIgnoreCollision(a.GetCollider(), b.GetCollider());

    [Fact]
    public void PacingLogRowsLoadClassAndLevel()
    {
        Play([.. As("Mage"), "retheme_xp 300"]);
        Shows(File.ReadAllText("BepInEx/retheme-pacing.csv"), "utc,character,event,level,rank,class_xp,mastery_xp,seconds_since_last_row,class",
            ",tosser,load,1,,0,0,0,none", ",tosser,class,1,Initiate,0,0,", ",tosser,level_up,3,Initiate,");
    }

    [Fact]
    public void TheWarriorIsOfferedOnceTheConfigFileEnablesUnfinishedClasses()
    {
        // A hand edit of the config file is read within 2 s; then the Warrior's parry (a creature strikes 2 s
        // after it chose its target), maneuver, capstone and ultimate, and the spellbook's description of its picks.
        // The plug-in notes the file's time in its first frame, so the edit comes after one.
        Play();
        EditUnfinishedClasses(true);
        try
        {
            Shows(Play(["wait 2.1", .. As("Warrior", 50, "1:Duelist", "10:Challenging Shout", "20:Perfect Riposte", "50:Shield Wall"), "spellbook", "click Lv 10", "look", "click Close",
                    "give ShieldWood 1", "equip ShieldWood", "spawn Greydwarf 1", "wait 1.8", "block", Until("[warrior] parry"), "block off",
                    "spawn Boar 3", "key BackQuote", "key Mouse4", "key Y", "retheme_ult_reset"]),
                "[tuning] config file changed; reloaded", "Class: Warrior.", "[ui] Maneuver", "[ui] Up to 6 enemies within ",
                "[warrior] parry: Opening on Greydwarf until +", "[warrior] challenging shout: stamina 30, forced 4 of 4 candidate(s)",
                "Your capstone is always active", "[shield_wall] immune for 8s, forced 4 monster(s)", "Ultimate cooldown cleared (");
        }
        finally
        {
            EditUnfinishedClasses(false);
            Play("wait 2.1");
        }
    }

    [Fact]
    public void ASecondSessionRunsEachPatchOnce()
    {
        // The patches are applied once, when BepInEx loads the plug-in, not again for each world entered.
        Play();
        Assert.Single(Regex.Matches(Play(), "Retheme state loaded: "));
    }
}
