// Stands in for BepInEx's loader and the game's main loop: loads the plug-in into a GameObject as BepInEx does,
// starts the game from its main menu with a character and a world, runs frames, and plays typed lines.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using HarmonyLib;
using Retheme.Plugin;
using UnityEngine;
using UnityEngine.UI;

namespace GameHost;

public static class Program
{
    /// <summary>Seconds per frame.</summary>
    private const float Frame = 1f / 30f;
    /// <summary>Simulated seconds the harness may run before the host gives up on it.</summary>
    private const float HarnessLimit = 900f;
    /// <summary>The harness waits 5 s in the world before it applies a -retheme-setup= step.</summary>
    private const float SetupSettle = 6f;
    /// <summary>Blunt damage of a strike with no weapon in hand.</summary>
    private const float FistDamage = 6f;
    /// <summary>Blunt damage of a creature's own attack.</summary>
    private const float CreatureDamage = 5f;

    /// <summary>The creatures the plug-in and its harness spawn by name (the arena table's bosses are bosses).</summary>
    private static readonly string[] Creatures =
    {
        "Boar", "Wolf", "Neck", "Greydwarf", "Greydwarf_Elite", "Troll", "Draugr", "Draugr_Elite", "Abomination",
        "Skeleton", "Skeleton_Poison", "Skeleton_NoArcher", "Ghost", "Surtling", "BlobFrost", "StoneGolem",
        "Goblin", "GoblinBrute", "FallenWarrior", "Eikthyr", "gd_king", "Bonemass", "GoblinKing",
    };
    private static readonly string[] Bosses = { "Eikthyr", "gd_king", "Bonemass", "GoblinKing" };
    /// <summary>The ranged attacks whose projectiles the plug-in launches, beyond the items the stand-in's ObjectDB holds, with their projectiles.</summary>
    private static readonly (string Name, string Projectile)[] Launchers = { ("blobtar_attack", "tarball_projectile") };

    public static int Main(string[] args) => Run(System.Console.In, System.Console.Out, args);

    /// <summary>
    /// One session: load the plug-in, enter the world (or let -retheme-test do it), play the lines of input,
    /// then save and log out. Everything the game shows goes to output.
    /// </summary>
    public static int Run(TextReader input, TextWriter output, string[] args)
    {
        var stdout = System.Console.Out;
        System.Console.SetOut(output);
        try
        {
            string character = Arg(args, "-character=") ?? "tosser";
            string world = Arg(args, "-world=") ?? "tosashdf";
            // BepInEx's chainloader: the plug-in is a component on a kept GameObject; adding it runs Awake.
            new GameObject("BepInEx_Manager").AddComponent<RethemePlugin>();
            // The game's content: creature and item prefabs, ready before any world starts.
            foreach (var name in Creatures) MakeCreature(ZNetScene.MakePrefab(name));
            foreach (var (name, projectile) in Launchers) MakeLauncher(name, projectile);
            // The start scene: a character and a world to pick, as made in the menu the first time.
            var profile = PlayerProfile.GetAllPlayerProfiles().FirstOrDefault(p => p.GetName() == character);
            if (profile == null) (profile = new PlayerProfile(character)).SavePlayerToDisk();
            if (!World.GetWorldList().Any(w => w.m_name == world)) new World(world).SaveWorldMetaData();
            var menu = new GameObject("_GameMain_Start").AddComponent<FejdStartup>();
            Tick(1);
            if (Array.IndexOf(Environment.GetCommandLineArgs(), "-retheme-test") >= 0)
            {
                // The harness picks the character and world itself and quits when done. With
                // -retheme-setup= it stays: the typed lines start once it had its settle time in the world.
                bool setup = Arg(Environment.GetCommandLineArgs(), "-retheme-setup=") != null;
                float entered = -1f;
                while (!HostLoop.QuitRequested && Time.time < HarnessLimit && (!setup || entered < 0f || Time.time < entered + SetupSettle))
                {
                    Tick(1);
                    if (entered < 0f && Player.m_localPlayer != null) entered = Time.time;
                }
                if (HostLoop.QuitRequested) return 0;
                if (!setup) System.Console.WriteLine($"[host] the harness did not quit within {HarnessLimit} s");
            }
            else
            {
                menu.OnStartGame();
                // The menu's character and world lists are private, as in the game; the harness picks them the same way.
                AccessTools.Method(typeof(FejdStartup), "SetSelectedProfile").Invoke(menu, new object[] { profile.GetFilename() });
                menu.OnCharacterStart();
                AccessTools.Field(typeof(FejdStartup), "m_world").SetValue(menu, World.GetWorldList().First(w => w.m_name == world));
                menu.OnWorldStart();
                while (Player.m_localPlayer == null) Tick(1);
                System.Console.WriteLine($"[host] '{character}' entered world '{world}'");
            }
            Play(input);
            // Leaving: the game's save and logout path writes the profile.
            if (Game.instance != null)
            {
                Game.instance.Logout();
                System.Console.WriteLine($"[host] logged out; '{character}' saved");
            }
            Tick(1);
            return 0;
        }
        finally
        {
            System.Console.Out.Flush();
            System.Console.SetOut(stdout);
        }
    }

    private static string Arg(string[] args, string prefix) =>
        args.FirstOrDefault(a => a.StartsWith(prefix, StringComparison.OrdinalIgnoreCase))?.Substring(prefix.Length);

    private static void Tick(int frames)
    {
        for (int i = 0; i < frames && !HostLoop.QuitRequested; i++) HostLoop.Tick(Frame);
    }

    private static List<string> _shownButtons = new();

    /// <summary>Plays each typed line, then one frame; stops at the end of input, at quit, or when the game quits.</summary>
    private static void Play(TextReader input)
    {
        string line;
        while (!HostLoop.QuitRequested && (line = input.ReadLine()) != null)
        {
            line = line.Trim();
            if (line.Length == 0) continue;
            System.Console.WriteLine("> " + line);
            var words = line.Split(' ', StringSplitOptions.RemoveEmptyEntries);
            if (words[0] == "quit") break;
            switch (words[0])
            {
                case "key": Press(words.Length > 1 ? words[1] : ""); break;
                case "wait": Tick((int)Math.Round(Number(words, 1) / Frame)); break;
                case "spawn": Spawn(words.Length > 1 ? words[1] : "", (int)Number(words, 2)); break;
                case "hit": Hit(); break;
                case "rest": Rest(words.Length < 2 || words[1] != "off"); break;
                case "give": Give(words.Length > 1 ? words[1] : "", (int)Number(words, 2)); break;
                case "look": Look(); break;
                case "click": Click(line.Substring(5).Trim()); break;
                default: global::Console.instance.TryRunCommand(line); break;
            }
            Tick(1);
            ShowButtons();
        }
    }

    private static float Number(string[] words, int i) =>
        words.Length > i && float.TryParse(words[i], System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out var v) ? v : 1f;

    /// <summary>Holds the keys of a chord ("LeftShift+K") for one frame.</summary>
    private static void Press(string chord)
    {
        var keys = new List<KeyCode>();
        foreach (var name in chord.Split('+'))
        {
            if (!Enum.TryParse(name, true, out KeyCode key)) { System.Console.WriteLine($"[host] no key '{name}'"); return; }
            keys.Add(key);
        }
        foreach (var key in keys) HostLoop.SetKey(key, true);
        Tick(1);
        HostLoop.ClearKeys();
    }

    /// <summary>Spawns creatures of the named prefab a few metres in front of the player, who looks at the first.</summary>
    private static void Spawn(string name, int count)
    {
        var player = Player.m_localPlayer;
        if (player == null || ZNetScene.instance == null) { System.Console.WriteLine("[host] not in a world"); return; }
        var prefab = ZNetScene.instance.GetPrefab(name);
        if (prefab.GetComponent<Character>() == null) MakeCreature(prefab);
        for (int i = 0; i < count; i++)
        {
            var made = UnityEngine.Object.Instantiate(prefab, player.transform.position + player.transform.forward * 4f + Vector3.right * (2f * i - count + 1f), Quaternion.identity);
            // The player looks at the first one, so the crosshair rests on it.
            if (i == 0) player.SetLookDir((made.GetComponent<Character>().GetCenterPoint() - player.GetEyePoint()).normalized);
        }
        System.Console.WriteLine($"[host] spawned {count} {name}");
    }

    /// <summary>Makes a prefab a plain monster: a body with the stand-in's health and an attack item of its own (a
    /// melee strike), an AI and a collider on the character layer.</summary>
    private static void MakeCreature(GameObject prefab)
    {
        var body = prefab.AddComponent<Humanoid>();
        body.m_name = prefab.name;
        var attack = ZNetScene.MakePrefab(prefab.name + "_attack").AddComponent<ItemDrop>();
        attack.m_itemData.m_shared.m_name = attack.name;
        attack.m_itemData.m_shared.m_itemType = ItemDrop.ItemData.ItemType.OneHandedWeapon;
        attack.m_itemData.m_shared.m_damages.m_blunt = CreatureDamage;
        body.m_defaultItems = new[] { attack.gameObject };
        body.m_boss = Bosses.Contains(prefab.name);
        // Monsters outlast a spell or two, bosses far more; the Boar stays prey that a few strikes kill, and a Skeleton
        // has the 60 health of the harness's Bind Spectre example (a companion kills one in a few strikes).
        if (prefab.name != "Boar") body.m_health = body.m_boss ? 3000f : prefab.name == "Skeleton" ? 60f : 300f;
        if (prefab.name == "Skeleton") body.m_randomWeapon = new[] { "skeleton_bow", "skeleton_sword" }.Select(n => ZNetScene.MakePrefab(n).AddComponent<ItemDrop>().gameObject).ToArray();
        prefab.AddComponent<MonsterAI>();
        prefab.AddComponent<Animator>();
        prefab.layer = LayerMask.NameToLayer("character");
        prefab.AddComponent<CapsuleCollider>().center = Vector3.up;
    }

    /// <summary>Makes an item prefab whose attack launches a projectile prefab of its own.</summary>
    private static void MakeLauncher(string name, string projectileName)
    {
        var projectile = ZNetScene.MakePrefab(projectileName);
        projectile.AddComponent<Projectile>();
        var item = ZNetScene.MakePrefab(name).AddComponent<ItemDrop>().m_itemData.m_shared;
        item.m_name = name;
        item.m_attack.m_attackProjectile = projectile;
    }

    /// <summary>Strikes the nearest living creature with the equipped weapon, or a fist.</summary>
    private static void Hit()
    {
        var player = Player.m_localPlayer;
        var target = player == null ? null : Character.GetAllCharacters()
            .Where(c => c != player && !c.IsDead() && !c.IsTamed())
            .OrderBy(c => Vector3.Distance(c.transform.position, player.transform.position)).FirstOrDefault();
        if (target == null) { System.Console.WriteLine("[host] nothing to hit"); return; }
        // The player steps up to it and faces it; a held weapon swings through the game's own attack.
        var toTarget = target.transform.position - player.transform.position;
        toTarget.y = 0f;
        player.transform.position = target.transform.position - toTarget.normalized * 1f;
        player.transform.rotation = Quaternion.LookRotation(toTarget.normalized);
        player.SetLookDir((target.GetCenterPoint() - player.GetEyePoint()).normalized);
        float before = target.GetHealth();
        if (player.GetCurrentWeapon() == null || !player.StartAttack(target, false))
        {
            var hit = new HitData { m_point = target.GetCenterPoint(), m_dir = toTarget.normalized };
            hit.m_damage.m_blunt = FistDamage;
            hit.SetAttacker(player);
            target.Damage(hit);
        }
        System.Console.WriteLine($"[host] hit {target.m_name} for {before - target.GetHealth():0.#}: " +
            (target.IsDead() || target.GetHealth() <= 0f ? "it dies" : $"{target.GetHealth():0.#} health left"));
    }

    /// <summary>Sits down by a fire under a roof, which gives the Resting status, or gets up again ("rest off").</summary>
    private static void Rest(bool on)
    {
        var seman = Player.m_localPlayer?.GetSEMan();
        if (seman == null) { System.Console.WriteLine("[host] not in a world"); return; }
        if (on) seman.AddStatusEffect(SEMan.s_statusEffectResting, true);
        else seman.RemoveStatusEffect(SEMan.s_statusEffectResting);
        System.Console.WriteLine(on ? "[host] resting by a fire" : "[host] up and about");
    }

    /// <summary>Picks up items of the named prefab into the player's inventory (a trophy for a promotion, say).</summary>
    private static void Give(string name, int count)
    {
        var item = Player.m_localPlayer?.GetInventory().AddItem(name, count, 1, 0, 0L, "");
        System.Console.WriteLine(item == null ? $"[host] no item '{name}'" : $"[host] picked up {count} {name}");
    }

    /// <summary>Prints the texts on screen: the open windows' labels, in hierarchy order.</summary>
    private static void Look()
    {
        foreach (var text in UnityEngine.Object.FindObjectsOfType<Text>())
            if (!string.IsNullOrWhiteSpace(text.text)) System.Console.WriteLine("[ui] " + text.text.Replace("\n", " / "));
    }

    /// <summary>Visible buttons with their labels, in hierarchy order.</summary>
    private static List<(Button button, string label)> Buttons() =>
        UnityEngine.Object.FindObjectsOfType<Button>()
            .Where(b => b.GetComponentInChildren<Text>() != null)
            .Select(b => (b, b.GetComponentInChildren<Text>().text)).ToList();

    /// <summary>Clicks the button with this label, or else the first whose label starts with it.</summary>
    private static void Click(string label)
    {
        var all = Buttons().Where(b => b.button.interactable).ToList();
        var match = all.FirstOrDefault(b => string.Equals(b.label, label, StringComparison.OrdinalIgnoreCase));
        if (match.button == null) match = all.FirstOrDefault(b => b.label.StartsWith(label, StringComparison.OrdinalIgnoreCase));
        if (match.button == null) { System.Console.WriteLine($"[host] no button '{label}'"); _shownButtons.Clear(); return; }
        match.button.onClick.Invoke();
    }

    /// <summary>Prints the visible buttons when they changed, so the open UI can be read and clicked.</summary>
    private static void ShowButtons()
    {
        var labels = Buttons().Select(b => b.button.interactable ? b.label : b.label + " (greyed)").ToList();
        if (labels.SequenceEqual(_shownButtons)) return;
        _shownButtons = labels;
        System.Console.WriteLine("[ui] buttons: " + (labels.Count > 0 ? string.Join(" | ", labels) : "(none)"));
    }
}
