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
    /// <summary>The sounds and effects the plug-in and the game's level-up play by name.</summary>
    private static readonly string[] Effects =
    {
        "sfx_arrow_hit", "sfx_club_hit", "sfx_cooking_station_done", "sfx_fenring_alerted", "sfx_frozenking_death_crystal_break",
        "sfx_gui_craftitem_forge_end", "sfx_ice_destroyed", "sfx_skeleton_big_alerted", "sfx_skill_levelup", "sfx_staffspiritcaller_summon",
        "sfx_troll_rock_destroyed", "sfx_trollfire_attack_slam_impact", "sfx_weapons_nature_root", "sfx_wolf_alerted",
        "vfx_clubhit", "vfx_greydwarf_root_destroyed", "vfx_ice_hit", "vfx_skill_levelup", "fx_chainlightning_hit", "fx_DvergerMage_Nova_ring",
        "fx_fireskeleton_nova", "fx_gdking_rootspawn", "fx_goblinbrute_groundslam", "fx_hit_camshake", "fx_Lightning", "fx_RootAshlands",
        "fx_summon_spirit_spawn", "smokebomb_explosion",
    };
    /// <summary>The ranged attacks whose projectiles the plug-in launches, beyond the items the stand-in's ObjectDB holds, with their projectiles.</summary>
    private static readonly (string Name, string Projectile)[] Launchers = { ("blobtar_attack", "tarball_projectile") };

    public static int Main(string[] args) => Run(System.Console.In, System.Console.Out, args);

    /// <summary>
    /// One session: load the plug-in (the first time in the process), enter the world (or let -retheme-test do it),
    /// play the lines of input, then save and log out to the main menu. Everything the game shows goes to output.
    /// </summary>
    public static int Run(TextReader input, TextWriter output, string[] args)
    {
        var stdout = System.Console.Out;
        System.Console.SetOut(output);
        try
        {
            string character = Arg(args, "-character=") ?? "tosser";
            string world = Arg(args, "-world=") ?? "tosashdf";
            // BepInEx's chainloader: once a process, the plug-in is a component on a kept GameObject; adding it runs Awake.
            if (UnityEngine.Object.FindObjectsOfType<RethemePlugin>().Length == 0) new GameObject("BepInEx_Manager").AddComponent<RethemePlugin>();
            // The game's content: creature, item, sound and effect prefabs, made once, ready before any world starts.
            if (!_contentMade)
            {
                foreach (var prefab in Creatures.Select(ZNetScene.MakePrefab)) { MakeCreature(prefab); MakeArt(prefab); }
                foreach (var (name, projectile) in Launchers) MakeLauncher(name, projectile);
                foreach (var name in Effects) MakeArt(ZNetScene.MakePrefab(name));
                _contentMade = true;
            }
            // The start scene: a character and a world to pick, as made in the menu the first time.
            var profile = PlayerProfile.GetAllPlayerProfiles().FirstOrDefault(p => p.GetName() == character);
            if (profile == null) (profile = new PlayerProfile(character)).SavePlayerToDisk();
            if (!World.GetWorldList().Any(w => w.m_name == world)) new World(world).SaveWorldMetaData();
            // A session after a logout starts from the main menu the logout went back to.
            var menu = FejdStartup.instance != null ? FejdStartup.instance : new GameObject("_GameMain_Start").AddComponent<FejdStartup>();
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
            // A new session's screen has shown no buttons yet.
            _shownButtons.Clear();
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

    private static bool _contentMade;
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
                case "key": Press(words.Length > 1 ? words[1] : "", words.Length > 2 ? Number(words, 2) : Frame); break;
                case "wait": Tick((int)Math.Round(Number(words, 1) / Frame)); break;
                case "spawn": Spawn(words.Length > 1 ? words[1] : "", (int)Number(words, 2)); break;
                case "hit": Hit(); break;
                case "rest": Rest(words.Length < 2 || words[1] != "off"); break;
                case "give": Give(words.Length > 1 ? words[1] : "", (int)Number(words, 2)); break;
                case "equip": Equip(words.Length > 1 ? words[1] : ""); break;
                case "block": Block(words.Length < 2 || words[1] != "off"); break;
                case "look": Look(line.Substring(4).Trim()); break;
                case "click": Click(line.Substring(5).Trim()); break;
                default: global::Console.instance.TryRunCommand(line); break;
            }
            Tick(1);
            ShowButtons();
        }
    }

    private static float Number(string[] words, int i) =>
        words.Length > i && float.TryParse(words[i], System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out var v) ? v : 1f;

    /// <summary>Holds the keys of a chord ("LeftShift+K") for some seconds, one frame at the least.</summary>
    private static void Press(string chord, float seconds)
    {
        var keys = new List<KeyCode>();
        foreach (var name in chord.Split('+'))
        {
            if (!Enum.TryParse(name, true, out KeyCode key)) { System.Console.WriteLine($"[host] no key '{name}'"); return; }
            keys.Add(key);
        }
        foreach (var key in keys) HostLoop.SetKey(key, true);
        Tick(Math.Max(1, (int)Math.Round(seconds / Frame)));
        HostLoop.ClearKeys();
    }

    /// <summary>Spawns creatures of the named prefab a few metres in front of the player, who looks at the first.</summary>
    private static void Spawn(string name, int count)
    {
        var player = Player.m_localPlayer;
        if (player == null || ZNetScene.instance == null) { System.Console.WriteLine("[host] not in a world"); return; }
        var prefab = ZNetScene.instance.GetPrefab(name);
        if (prefab == null || prefab.GetComponent<Character>() == null) { System.Console.WriteLine($"[host] no creature '{name}'"); return; }
        for (int i = 0; i < count; i++)
        {
            var made = UnityEngine.Object.Instantiate(prefab, player.transform.position + player.transform.forward * 4f + Vector3.right * (2f * i - count + 1f), Quaternion.identity);
            // The player looks at the first one, so the crosshair rests on it.
            if (i == 0) LookAt(player, made.GetComponent<Character>());
        }
        System.Console.WriteLine($"[host] spawned {count} {name}");
    }

    /// <summary>Turns the player's look (and so the camera's centre ray) from its eyes to the creature's centre.</summary>
    private static void LookAt(Player player, Character target) =>
        player.SetLookDir((target.GetCenterPoint() - player.GetEyePoint()).normalized);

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
        // The Wolf is tameable: the use key reaches its Tameable.
        if (prefab.name == "Wolf") prefab.AddComponent<Tameable>();
        prefab.layer = LayerMask.NameToLayer("character");
        prefab.AddComponent<CapsuleCollider>().center = Vector3.up;
    }

    /// <summary>Gives a prefab the blank placeholder art the plug-in reads on it, if any.</summary>
    private static void MakeArt(GameObject prefab)
    {
        switch (prefab.name)
        {
            // Lich Form draws the Skeleton's body on the player's rig; the Dire Wolf repaints the Wolf's coat.
            case "Skeleton" or "Wolf":
                VisEquipment.MakeBody(prefab.transform, prefab.name);
                break;
            // The golem styling sets these values of its creature material.
            case "StoneGolem":
                var golem = VisEquipment.MakeBody(prefab.transform, prefab.name, "Custom/Creature").sharedMaterial;
                foreach (var value in new[] { "_SnowCover", "_Value", "_Saturation", "_UseGlossmap", "_MetalGloss", "_Metallic", "_Glossiness", "_UseStyles", "_NoiseGlowEnabled" }) golem.SetFloat(value, 1f);
                foreach (var color in new[] { "_Color", "_MetalColor", "_EmissionColor", "_NoiseGlowColor" }) golem.SetColor(color, Color.white);
                foreach (var texture in new[] { "_MetallicGlossMap", "_EmissionMap", "_NoiseGlowTex" }) golem.SetTexture(texture, null);
                break;
            // The golem's aura: a looping crackle and a one-shot flash.
            case "fx_Lightning":
                foreach (var (part, loop) in new[] { ("crackle", true), ("flash", false) })
                {
                    var system = new GameObject(part);
                    system.transform.SetParent(prefab.transform, false);
                    var main = system.AddComponent<ParticleSystem>().main;
                    main.loop = loop;
                }
                break;
        }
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
        LookAt(player, target);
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

    /// <summary>Equips a held item of the named prefab, as using it from the inventory does.</summary>
    private static void Equip(string name)
    {
        var player = Player.m_localPlayer;
        var item = player?.GetInventory().GetAllItems().FirstOrDefault(i => string.Equals(i.m_dropPrefab?.name, name, StringComparison.OrdinalIgnoreCase));
        if (item == null) System.Console.WriteLine($"[host] no {name} held");
        else System.Console.WriteLine(player.EquipItem(item) ? $"[host] equipped {name}" : $"[host] {name} can't be equipped");
    }

    /// <summary>Raises the shield, which starts its block timer anew (a hit landing at once is a parry), or lowers it ("block off").</summary>
    private static void Block(bool up)
    {
        var player = Player.m_localPlayer;
        if (player == null) { System.Console.WriteLine("[host] not in a world"); return; }
        player.m_blocking = up;
        if (up) player.m_blockTimer = 0f;
        var blocker = player.GetCurrentBlocker();
        System.Console.WriteLine(!up ? "[host] shield lowered" : blocker == null ? "[host] blocking with empty hands: nothing stops a hit" : $"[host] blocking with {blocker.m_shared.m_name}");
    }

    /// <summary>Prints the texts on screen: the open windows' labels in hierarchy order, the hovered creature's name
    /// and text, the minimap's pins and the GUI labels of the last frame. Given a name ("look Dire"), the player first
    /// looks at the nearest creature whose name starts with it.</summary>
    private static void Look(string at)
    {
        var player = Player.m_localPlayer;
        var seen = at.Length == 0 || player == null ? null : Character.GetAllCharacters()
            .Where(c => c != player && c.m_name.StartsWith(at, StringComparison.OrdinalIgnoreCase))
            .OrderBy(c => Vector3.Distance(c.transform.position, player.transform.position)).FirstOrDefault();
        if (seen != null)
        {
            LookAt(player, seen);
            // The camera follows the look in the frame's LateUpdate.
            Tick(1);
        }
        else if (at.Length > 0) System.Console.WriteLine($"[host] no creature '{at}'");
        foreach (var text in UnityEngine.Object.FindObjectsOfType<Text>())
            if (!string.IsNullOrWhiteSpace(text.text)) System.Console.WriteLine("[ui] " + text.text.Replace("\n", " / "));
        var hover = player?.GetHoverCreature();
        var tameable = hover?.GetComponent<Tameable>();
        if (hover == null) System.Console.WriteLine("[hover] nothing");
        else System.Console.WriteLine($"[hover] {hover.m_name}: name '{tameable?.GetHoverName() ?? hover.GetHoverName()}', text '{(tameable?.GetHoverText() ?? hover.GetHoverText()).Replace("\n", " / ")}'");
        foreach (var pin in Minimap.instance?.m_pins ?? new List<Minimap.PinData>())
            System.Console.WriteLine($"[pin] {pin.m_type} '{pin.m_name}' at {pin.m_pos.x:0.#}, {pin.m_pos.z:0.#}");
        foreach (var label in HostLoop.Labels) System.Console.WriteLine("[gui] " + label.Replace("\n", " / "));
    }

    /// <summary>Visible buttons with their labels (a text child's, else the tooltip's), in hierarchy order.</summary>
    private static List<(Button button, string label)> Buttons() =>
        UnityEngine.Object.FindObjectsOfType<Button>()
            .Where(b => b.GetComponentInChildren<Text>() != null || !string.IsNullOrEmpty(b.GetComponent<UITooltip>()?.m_text))
            .Select(b => (b, b.GetComponentInChildren<Text>()?.text ?? b.GetComponent<UITooltip>().m_text)).ToList();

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
