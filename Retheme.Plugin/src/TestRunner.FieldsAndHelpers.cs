/*
 * Holds the shared state, reflection accessors, default pick tables and small helpers that the
 * in-game test scenarios use, along with one warrior capstone scenario. Scenarios call the game's
 * own block, hit, raise and damage paths, then read the outcome back from static fields such as
 * WarriorGame.LastBlock and WarriorGame.LastHit. Private game fields for stamina, block timer,
 * blocking flag and AI target are read and written through Harmony field references, so a scenario
 * can set an exact state just before a hit. Many helpers first reset game state through
 * FreshWarrior, FreshRanger, ResetForTest or HuntsEnd.Clear, so each measurement starts from a
 * known baseline.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using BepInEx.Configuration;
using HarmonyLib;
using Jotunn.Configs;
using Jotunn.Entities;
using Retheme.Core;
using UnityEngine;

namespace Retheme.Plugin;

internal sealed partial class TestRunner : MonoBehaviour
{
    /// <summary>
    /// Scenario results, one Row per check.
    /// </summary>
    private readonly List<Row> _rows = new();
    private string _abort = "";

    /// <summary>
    /// A Harmony FieldRef is a by-ref accessor, so an assignment like StaminaRef(player) = 40f
    /// writes straight into the private field. The two refs below work the same way and apply to
    /// Player because it derives from those classes.
    /// </summary>
    private static readonly AccessTools.FieldRef<Player, float> StaminaRef =
        AccessTools.FieldRefAccess<Player, float>("m_stamina");

    private static readonly AccessTools.FieldRef<Humanoid, float> BlockTimerRef =
        AccessTools.FieldRefAccess<Humanoid, float>("m_blockTimer");

    private static readonly AccessTools.FieldRef<Character, bool> BlockingRef =
        AccessTools.FieldRefAccess<Character, bool>("m_blocking");

    /// <summary>
    /// Filled by HitWhileBlocking: whether IsBlocking was true before the hit, and whether any
    /// block outcome was reported.
    /// </summary>
    private static string LastBlockDiag = "";

    private static readonly MethodInfo RpcDamage = AccessTools.Method(typeof(Character), "RPC_Damage");

    /// <summary>
    /// Forces the player into a block with the given timer and sends a 5-damage hit from the
    /// attacker. It returns whether the block resolved as a parry, the Opening time left on target
    /// tid, and whether the block timer stayed within 0.05 of its set value.
    /// </summary>
    private (bool parry, float remaining, bool held) HitWhileBlocking(Player player, Character attacker, float timer, long tid)
    {
        FreshWarrior();
        FillStamina(player);
        BlockingRef(player) = true;
        BlockTimerRef(player) = timer;
        // Cleared first so that an outcome left over from an earlier scenario cannot count as this
        // hit's result.
        WarriorGame.LastBlock = null;
        LastBlockDiag = $"blocking={player.IsBlocking()}";
        Incoming(player, IncomingHit(player, attacker, 5f));
        LastBlockDiag += $", reported={WarriorGame.LastBlock != null}";
        // Read before the timer is reset below. Otherwise held would compare -1 against timer.
        var held = Near(BlockTimerRef(player), timer, 0.05f);
        // Blocking is switched off again so that later scenarios do not start inside a block.
        BlockingRef(player) = false;
        BlockTimerRef(player) = -1f;
        var outcome = WarriorGame.LastBlock;
        var remaining = (float)WarriorGame.Kit.Openings.Remaining(1L, tid, WarriorGame.Now);
        return (outcome is { Parry: true }, remaining, held);
    }

    /// <summary>
    /// Spawns one boar and waits 0.2 s before reading its target id. It then selects talents
    /// through Pick at several ranks and checks four capstone effects in turn, adding one Row per
    /// check. The boar is cleared at the end.
    /// </summary>
    private IEnumerator RefinementAndCapstones(Player player, CharacterState w)
    {
        var cfg = WarriorGame.Config;
        var one = SpawnCluster(player, 1, out _, "Boar", 8f);
        var target = one[0].GetComponent<Character>();
        yield return new WaitForSeconds(0.2f);
        var tid = WarriorGame.TargetId(target);

        // Perfect Riposte: after a parry, the first hit on that enemy staggers and
        // refunds 10 stamina; the second hit is the Opening alone.
        Pick(w, 20, "perfect_riposte");
        Pick(w, 15, null);
        Pick(w, 5, "bastion");
        FreshWarrior();
        // Noting 50 stamina spent gives the parry enough spent stamina to cover the full 10
        // refund. Refunds are capped at what was spent, as the next check shows.
        StaminaRef(player) = 40f;
        WarriorGame.Kit.NoteStaminaSpent(50f);
        WarriorGame.ResolveBlock(player, CurrentWarriorBuild(), target, true, 0f, 4f);
        player.GetStamina();
        // These flags make the Damage calls below count as one-handed melee hits. They are turned
        // off again once both hits land.
        WarriorGame.InMelee = true;
        WarriorGame.MeleeWeapon = WeaponClass.OneHanded;
        // Each hit gets a fresh HitData with 100 slash in the facing direction. LastHit is read
        // right after each Damage call so that the two outcomes stay separate.
        var first = new HitData(); first.m_damage.m_slash = 100f; first.m_dir = player.transform.forward; first.SetAttacker(player);
        target.Damage(first);
        var firstHit = WarriorGame.LastHit;
        var second = new HitData(); second.m_damage.m_slash = 100f; second.m_dir = player.transform.forward; second.SetAttacker(player);
        target.Damage(second);
        var secondHit = WarriorGame.LastHit;
        WarriorGame.InMelee = false;
        // Worked numbers: the first hit is 1.10 x (1 + 0.30 Opening + 0.60 riposte) = 2.09. The
        // second loses the riposte part, giving 1.10 x 1.30 = 1.43. Both are checked within 0.003.
        AddRow("Perfect Riposte: first hit after a parry is x2.09, staggers, refunds 10 stamina",
            "Parry, then hit that enemy twice",
            "first hit 1.10 x (1 + 0.30 + 0.60) = 2.09 with stagger and a 10 stamina refund; second hit back to 1.43, no stagger",
            $"first x{firstHit?.DamageMultiplier:0.###} stagger {firstHit?.Stagger} refund {firstHit?.Refund:0.#}; second x{secondHit?.DamageMultiplier:0.###} stagger {secondHit?.Stagger}",
            firstHit is { Riposte: true, Stagger: true } && Near(firstHit.DamageMultiplier, 2.09f, .003f)
                && Near(firstHit.Refund, 10f, .01f) && secondHit is { } s2 && Near(s2.DamageMultiplier, 1.43f, .003f) && !s2.Stagger);

        // A refund never exceeds what the parry cost: nothing spent, nothing returned.
        FreshWarrior();
        StaminaRef(player) = 50f;
        // Only the Refund of the returned outcome matters here. The block is resolved with no
        // stamina noted as spent since FreshWarrior.
        var refundUnused = WarriorGame.ResolveBlock(player, CurrentWarriorBuild(), target, true, 0f, 0f).Refund;
        AddRow("Refunds never exceed stamina actually spent",
            "Parry with nothing spent first", "no refund", $"{refundUnused:0.#}", Near(refundUnused, 0f, .001f));

        // Opportunist returns 3 on each landed hit during the decisive window, and
        // its cooldown reduction applies to that blow only (the first hit).
        Pick(w, 20, null);
        Pick(w, 15, "opportunist");
        Pick(w, 10, "counterstance");
        FreshWarrior();
        StaminaRef(player) = player.GetMaxStamina();
        // The cooldown is read after the cast and again after the first hit. For example, 10.0
        // then 9.0 s gives a drop of 1.0, which passes within the 0.2 tolerance.
        WarriorGame.CastManeuver(player, null);
        var cdBefore = WarriorGame.Kit.ManeuverCooldownRemaining(WarriorGame.Now);
        // Noting 40 spent leaves room under the spent cap for both 3-stamina refunds.
        WarriorGame.Kit.NoteStaminaSpent(40f);
        WarriorGame.ResolveBlock(player, CurrentWarriorBuild(), target, true, 0f, 0f);
        WarriorGame.InMelee = true;
        WarriorGame.MeleeWeapon = WeaponClass.OneHanded;
        var h1 = new HitData(); h1.m_damage.m_slash = 100f; h1.m_dir = player.transform.forward; h1.SetAttacker(player);
        target.Damage(h1);
        var o1 = WarriorGame.LastHit;
        var cdAfter = WarriorGame.Kit.ManeuverCooldownRemaining(WarriorGame.Now);
        var h2 = new HitData(); h2.m_damage.m_slash = 100f; h2.m_dir = player.transform.forward; h2.SetAttacker(player);
        target.Damage(h2);
        var o2 = WarriorGame.LastHit;
        WarriorGame.InMelee = false;
        AddRow("Opportunist: 3 stamina per hit on an opened enemy; the first hit shortens the Maneuver cooldown by 1 s",
            "Parry, then hit twice with the Maneuver cooling",
            "3 back on each hit, cooldown 1 s shorter after the first hit only",
            $"refunds {o1?.Refund:0.#} and {o2?.Refund:0.#}, cooldown {cdBefore:0.0} -> {cdAfter:0.0} s",
            o1 is not null && o2 is not null && Near(o1.Refund, 3f, .01f) && Near(o2.Refund, 3f, .01f)
                && Near((float)(cdBefore - cdAfter), 1f, .2f));

        // Exacting: +8% on Opening hits and a 5 s Opening.
        Pick(w, 15, "exacting");
        FreshWarrior();
        WarriorGame.ResolveBlock(player, CurrentWarriorBuild(), target, true, 0f, 0f);
        // Opening time left on the target right after the parry, expected near 5 s within 0.2.
        var dur = (float)WarriorGame.Kit.Openings.Remaining(1L, tid, WarriorGame.Now);
        // Worked number: 1.10 x (1 + 0.30 + 0.08) = 1.518, checked within 0.003.
        var mult = WarriorGame.Kit.Maths.HitMultiplier(CurrentWarriorBuild(), WeaponClass.OneHanded, true, false, false, 2f);
        AddRow("Exacting: Opening lasts 5 s and hits +38% (30% + 8%)",
            "Pick Exacting, parry, hit",
            "Opening about 5 s, multiplier 1.10 x 1.38 = 1.518", $"{dur:0.0} s, x{mult:0.###}",
            Near(dur, 5f, .2f) && Near(mult, 1.518f, .003f));
        Pick(w, 15, null);
        ClearHostiles(one);
    }

    /// <summary>
    /// Rank and talent-id pairs in ascending rank order. The necromancer table adds rank 50, and
    /// the berserker table adds ranks 30 and 40.
    /// </summary>
    private static readonly (int rank, string pick)[] WarriorDefaults =
    {
        (1, "sentinel"), (5, "bastion"), (10, "challenging_shout"),
        (15, "unyielding"), (20, "immovable"),
    };

    private static readonly (int rank, string pick)[] NecroDefaults =
    {
        (1, "hexer"), (5, "plagueweaver"), (10, "harvest"),
        (15, "endless_host"), (20, "pestilence"), (50, "lich_form"),
    };

    private static readonly (int rank, string pick)[] BerserkerDefaults =
    {
        (1, "crushing"), (5, "ravager"), (10, "whirlwind"),
        (15, "wrath"), (20, "titan_slam"), (30, "sundering"),
        (40, "bloodtithe"),
    };

    /// <summary>
    /// One row per tier: regular enemy, a base count, tier-15 enemy, boss and area name. Its five
    /// rows line up by index with the five rows of BerserkerExtraWeapons.
    /// </summary>
    private static readonly (string target, int baseMax, string tier15, string boss, string area)[] BerserkerArenas =
    {
        ("Boar", 4, "Greydwarf_Elite", "Eikthyr", "Meadows"),
        ("Greydwarf", 6, "Troll", "Eikthyr", "Black Forest"),
        ("Draugr", 5, "Abomination", "gd_king", "Swamp"),
        ("Wolf", 5, "StoneGolem", "Bonemass", "Mountains"),
        ("Goblin", 5, "GoblinBrute", "GoblinKing", "Plains"),
    };

    private static readonly string[][] BerserkerExtraWeapons =
    {
        new[] { "KnifeFlint" },
        new[] { "AtgeirBronze", "KnifeCopper" },
        new[] { "SledgeIron", "AtgeirIron", "KnifeCopper" },
        new[] { "Battleaxe", "AtgeirIron", "KnifeSilver" },
        new[] { "Battleaxe", "AtgeirIron", "KnifeSilver" },
    };

    internal static int FeelArenaRank = -1;

    /// <summary>
    /// Passes a starting multiplier of 1 through every active status effect's health-regen modifier
    /// and returns the combined result. It returns 1 if no effect changes it.
    /// </summary>
    private static float Life(Player player) { var regen = 1f; player.GetSEMan().ModifyHealthRegen(ref regen); return regen; }

    /// <summary>
    /// Returns 0 for a null or unregistered thrall. Otherwise it passes one point of slash through
    /// the minion hit handler, so the returned total reads as that thrall's damage factor.
    /// </summary>
    private static float ThrallHitDamage(Character thrall, Character target)
    {
        if (thrall == null || !NecromancerGame.ByChar.TryGetValue(thrall, out var m)) return 0f;
        var hit = new HitData();
        hit.m_damage.m_slash = 1f;
        NecromancerGame.OnMinionHit(target, hit, m);
        return hit.GetTotalDamage();
    }

    /// <summary>
    /// Measures the health cost of raising one minion at a given level. Health is set to max first,
    /// so with max 100 and 80 left after the raise the cost is 20. A failed raise gives 0.
    /// </summary>
    private static float Cost(int level, float max, CharacterState state, Player player)
    {
        NecromancerGame.ResetForTest();
        state.SetProgressForTesting(level, 0L);
        player.SetMaxHealth(max);
        player.SetHealth(max);
        return NecromancerGame.TryRaiseOne(player, NecromancerGame.Build, NecromancerGame.Now, true, out _, false)
            ? max - player.GetHealth() : 0f;
    }

    internal static string EmphasisName(string emphasis) => emphasis.Length == 0 ? "no emphasis" : emphasis;

    internal static bool IsCursed(Character c) => NecromancerGame.Kit.Curses.IsCursed(NecromancerGame.IdOf(c));

    /// <summary>
    /// SyncTransforms pushes the new position to the physics scene at once, so overlap and raycast
    /// queries made before the next physics step already see it.
    /// </summary>
    internal static void Jump(Character c, Vector3 point)
    {
        c.transform.position = point;
        Physics.SyncTransforms();
    }

    internal static readonly string[] AllGroups =
    {
        "bolt", "p5", "tier30", "p6", "fx", "area", "chill", "shock", "pet", "petqa",
        "mastery", "classes", "berserker", "warrior", "ultimate", "necro", "npass",
        "pest", "rev", "thrall", "swap", "lich", "oath", "dmight", "ranger",
        "ui", "respawn",
    };

    /// <summary>
    /// Every name here also appears in AllGroups.
    /// </summary>
    internal static readonly string[] SmokeGroups = { "bolt", "mastery", "ui", "respawn" };

    /// <summary>
    /// Returns all-zero damage for a null spectre. Otherwise it runs 10 slash through the minion
    /// hit handler and returns the per-type damage, so any change to damage types stays visible.
    /// </summary>
    private static HitData.DamageTypes SpectreHit(Character spectre, Character enemy)
    {
        if (spectre == null)
        {
            return default;
        }

        var hit = new HitData();
        hit.SetAttacker(spectre);
        hit.m_damage.m_slash = 10f;
        NecromancerGame.OnMinionHit(enemy, hit, NecromancerGame.ByChar[spectre]);
        return hit.m_damage;
    }

    /// <summary>
    /// Tops up eitr by 1000 before casting. It throws if no Revenant exists after the cast, so
    /// callers never get a null.
    /// </summary>
    private static Character Raise(Player player, NecromancerBuild b, double now)
    {
        player.AddEitr(1000f);
        NecromancerGame.CastRevenant(player, b, now);
        return NecromancerGame.RevenantChar ?? throw new InvalidOperationException("Test Revenant failed to spawn");
    }

    /// <summary>
    /// The offset follows the player's facing, not the Revenant's, so the dummy lands 1.5 units
    /// ahead of the Revenant along the player's forward direction.
    /// </summary>
    private static void PlaceBeforeRevenant(Character dummy, Character rev, Player player)
    {
        dummy.transform.position = rev.transform.position + player.transform.forward * 1.5f;
        Physics.SyncTransforms();
    }

    internal static float HealthLost(Character victim, float damage)
    {
        // Run the real pipeline with the damage scalings divided back out.
        var before = victim.GetHealth();
        var hit = new HitData { m_point = victim.GetCenterPoint() };
        // For example, an enemy with a difficulty scale of 1.5 and a player damage rate of 1 gets
        // 30 / 1.5 = 20 on the hit, which the game scales back up to 30.
        var scale = victim is Player ? Game.m_localDamgeTakenRate : Game.instance.GetDifficultyDamageScaleEnemy(victim.transform.position) * Game.m_playerDamageRate;
        hit.m_damage.m_damage = damage / scale;
        victim.ApplyDamage(hit, false, false, HitData.DamageModifier.Normal);
        return before - victim.GetHealth();
    }

    /// <summary>
    /// The hit starts with no damage, so the total is only what the minion hit handler adds for
    /// that attacker.
    /// </summary>
    internal static float HitDamage(Character attacker, Character victim)
    {
        var hit = new HitData();
        hit.SetAttacker(attacker);
        NecromancerGame.OnMinionHit(victim, hit, NecromancerGame.ByChar[attacker]);
        return hit.GetTotalDamage();
    }

    private static void Thrash(float share, ref BulwarkShield shield)
    {
        var thrash = new HitData();
        // For example, a Max of 200 with share 0.25 gives 100 blunt. Nothing happens when there is no
        // current pet.
        thrash.m_damage.m_blunt = shield.Max * share * 2f;
        PetManager.Current?.Damage(thrash);
    }

    /// <summary>Mage/Berserker/Warrior/Necromancer/Ranger playability flags.</summary>
    internal static string ClassListForTesting() =>
        $"mage {ClassGate.IsPlayable("mage")}, berserker {ClassGate.IsPlayable("berserker")}, warrior {ClassGate.IsPlayable("warrior")}, necromancer {ClassGate.IsPlayable("necromancer")}, ranger {ClassGate.IsPlayable("ranger")}";

    /// <summary>
    /// By-ref access to the AI's private target, so a scenario can read or overwrite whom a monster
    /// is chasing.
    /// </summary>
    private static readonly AccessTools.FieldRef<MonsterAI, Character> AiTarget =
        AccessTools.FieldRefAccess<MonsterAI, Character>("m_targetCreature");

    /// <summary>
    /// Builds a ranger at the given level and installs it as the plugin's current state. The pick
    /// is applied only when it is non-null and the level is at least 50, so ArenaRanger(40) gets no
    /// pick.
    /// </summary>
    internal static CharacterState ArenaRanger(int level = 50, string pick = "pack_attack")
    {
        HuntsEnd.Clear();
        FreshRanger();
        var w = NewRanger(RethemePlugin.Config, 5);
        w.SetProgressForTesting(level, long.MaxValue);
        if (pick != null && level >= 50)
        {
            Pick(w, 50, pick);
        }
        RethemePlugin.State = w;
        return w;
    }

    /// <summary>
    /// Any exception becomes an "ERR Type: message" line, so one failing probe shows up in the
    /// output instead of stopping the run. SafeLine behaves the same way.
    /// </summary>
    internal static string Safe(Func<string> f)
    {
        try { return f(); } catch (Exception e) { return "ERR " + e.GetType().Name + ": " + e.Message; }
    }

    /// <summary>
    /// Returns "-" when the list or its prefab array is null. Entries with a null prefab are
    /// skipped, and the rest are joined by name with commas.
    /// </summary>
    internal static string KeyOf(EffectList el) => el == null || el.m_effectPrefabs == null
        ? "-" : string.Join(",", el.m_effectPrefabs.Where(e => e.m_prefab != null).Select(e => e.m_prefab.name));

    /// <summary>
    /// Counts include inactive children. The loop flag is true if any particle system loops.
    /// </summary>
    internal static string Describe(GameObject p) =>
        $"ps {p.GetComponentsInChildren<ParticleSystem>(true).Length} loop {p.GetComponentsInChildren<ParticleSystem>(true).Any(s => s.main.loop)} netview {p.GetComponent<ZNetView>() != null} lights {p.GetComponentsInChildren<Light>(true).Length} audio {p.GetComponentsInChildren<AudioSource>(true).Length} timedDestr {p.GetComponent<TimedDestruction>() != null}";

    /// <summary>The prefab's name and the distinct component types on it and its children.</summary>
    internal static string Dump(GameObject prefab) =>
        prefab.name + ": " + string.Join(", ", prefab.GetComponentsInChildren<Component>(true).Select(c => c.GetType().Name).Distinct());

    internal static string SafeLine(Func<string> f)
    {
        try { return f(); } catch (Exception e) { return "ERR " + e.GetType().Name + ": " + e.Message; }
    }

    /// <summary>
    /// Uses a fixed absolute tolerance of 0.0001, so it is suited only to values near unit scale.
    /// </summary>
    internal static bool ApproximatelyEqual(float a, float b) => Mathf.Abs(a - b) < 0.0001f;

    /// <summary>
    /// Needs at least three objects. The second and third go 2 units to either side of the first
    /// along world X.
    /// </summary>
    private static void Huddle(List<GameObject> group)
    {
        var origin = group[0].transform.position;
        group[1].transform.position = origin + Vector3.right * 2f;
        group[2].transform.position = origin + Vector3.left * 2f;
    }

    /// <summary>
    /// Spaces the links 4 units apart along world X from the first, so index 3 lands 12 units away.
    /// Null entries are skipped but keep their slot in the spacing.
    /// </summary>
    private static void LineUp(List<GameObject> chain)
    {
        var origin = chain[0].transform.position;
        for (var i = 1; i < chain.Count; i++)
        {
            if (chain[i] != null)
            {
                chain[i].transform.position = origin + Vector3.right * 4f * i;
            }
        }
    }

    /// <summary>
    /// A destroyed Unity object also compares equal to null, so a destroyed link counts as fallen.
    /// </summary>
    private static bool Fell(List<Character> links, int i) =>
        links[i] == null || links[i].IsDead();

    private sealed class CapSnapshot
    {
        public int Level;
        public int Rank;
        public int Spent;
        public int Xp;
        public long Mastery;
        public string Lance = "";
        public string Tier10 = "";
    }

    /// <summary>
    /// One result line: what was tested, how to reproduce it by hand, and the expected and observed
    /// values.
    /// </summary>
    private sealed class Row
    {
        public bool Pass;
        public string Scenario = "";
        public string Manual = "";
        public string Expected = "";
        public string Observed = "";
    }

    private sealed class Spec
    {
        public string Name;
        public string Manual;
        public string Tier1;
        public string Tier15;
        public float Damage;
        public float Cost;

        /// <summary>
        /// Tier1 and Tier15 are not set here and stay null until assigned.
        /// </summary>
        public Spec(string name, float damage, float cost, string manual)
        {
            Name = name;
            Damage = damage;
            Cost = cost;
            Manual = manual;
        }
    }

    /// <summary>
    /// Every listed item starts with a count of 1, and duplicate names in the input make
    /// ToDictionary throw. Remove returns false without changing anything when the count is below
    /// the amount, so a second Remove of the same item fails.
    /// </summary>
    private sealed class FakeInventory : IInventory
    {
        private readonly Dictionary<string, int> _items;
        public FakeInventory(IEnumerable<string> items) => _items = items.ToDictionary(i => i, _ => 1);
        public int Count(string prefab) => _items.TryGetValue(prefab, out var n) ? n : 0;
        public bool Remove(string prefab, int amount) { if (Count(prefab) < amount) return false; _items[prefab] -= amount; return true; }
    }
}
