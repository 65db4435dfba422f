// Stands in for the game's console and HUD: Terminal and Console (typed lines run registered commands; the
// cheat ones, god among them, need devcommands first), Chat, Menu, MessageHud (prints to standard output), Minimap pins,
// InventoryGui (Tab/Esc, its info row), EnemyHud (creature names), Hud (its health bar and adrenaline label), GuiBar, DamageText, UITooltip, GameCamera (behind and above the player) and
// Localization. Nothing is drawn.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Text.RegularExpressions;
using Splatform;
using UnityEngine;

public class Terminal : MonoBehaviour
{
    public delegate void ConsoleEvent(string[] args);

    /// <summary>A console command; making one registers it.</summary>
    public class ConsoleCommand
    {
        public string Command, Description;
        public bool IsCheat;
        public ConsoleEvent Action;

        public ConsoleCommand(string command, string description, ConsoleEvent action, bool isCheat = false)
        {
            Command = command;
            Description = description;
            Action = action;
            IsCheat = isCheat;
            commands[command] = this;
        }
    }

    public static readonly Dictionary<string, ConsoleCommand> commands = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>Whether cheat commands may run; devcommands toggles it.</summary>
    public static bool m_cheat;

    public List<string> m_chatBuffer = new();

    static Terminal()
    {
        new ConsoleCommand("devcommands", "Toggles cheat commands.", _ =>
        {
            m_cheat = !m_cheat;
            Console.instance?.Print("Dev commands: " + m_cheat);
        });
        new ConsoleCommand("god", "Toggles god mode.", _ =>
        {
            if (Player.m_localPlayer == null) return;
            Player.m_localPlayer.SetGodMode(!Player.m_localPlayer.m_godMode);
            Console.instance?.Print("God mode: " + Player.m_localPlayer.m_godMode);
        }, true);
    }

    /// <summary>Prints to standard output and keeps the line in the buffer.</summary>
    public void Print(string text)
    {
        m_chatBuffer.Add(text);
        System.Console.WriteLine("[console] " + text);
    }

    /// <summary>Runs a typed line: its first word names the command, the rest are its arguments.</summary>
    public void TryRunCommand(string text, bool silentFail = false, bool skipAllowedCheck = false)
    {
        var words = text.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
        if (words.Length == 0) return;
        if (!commands.TryGetValue(words[0], out var command))
        {
            if (!silentFail) Print("Unknown command: " + words[0]);
            return;
        }
        if (command.IsCheat && !m_cheat && !skipAllowedCheck)
        {
            Print("'" + words[0] + "' is a cheat command: run devcommands first.");
            return;
        }
        command.Action(words.Skip(1).ToArray());
    }
}

public class Console : Terminal
{
    public static Console instance;
    public bool m_visible;

    public void Awake() => instance = this;
    public static bool IsVisible() => instance != null && instance.m_visible;
}

public class Chat : Terminal
{
    public static Chat instance;
    public bool m_hasFocus;

    public void Awake() => instance = this;
    public bool HasFocus() => m_hasFocus;
}

public class Menu : MonoBehaviour
{
    public static Menu instance;
    public bool m_visible;

    public void Awake() => instance = this;
    public static bool IsVisible() => instance != null && instance.m_visible;
}

public class MessageHud : MonoBehaviour
{
    public enum MessageType { TopLeft = 1, Center = 2 }

    public class MsgData
    {
        public Sprite m_icon;
        public string m_text;
        public int m_amount;
    }

    public static MessageHud instance;

    private Queue<MsgData> m_msgQeue = new();

    public void Awake() => instance = this;

    /// <summary>Prints the message; top-left ones also join the queue.</summary>
    public void ShowMessage(MessageType type, string text, int amount = 0, Sprite icon = null)
    {
        if (type == MessageType.TopLeft) m_msgQeue.Enqueue(new MsgData { m_icon = icon, m_text = text, m_amount = amount });
        System.Console.WriteLine($"[message {type}] {text}" + (amount != 0 ? " x" + amount : ""));
    }
}

public class Minimap : MonoBehaviour
{
    public enum PinType { Icon3 = 3 }

    public class PinData
    {
        public string m_name;
        public PinType m_type;
        public Vector3 m_pos;
        public Sprite m_icon;
        public bool m_save, m_checked;
        public long m_ownerID;
        public PlatformUserID m_author;
    }

    public static Minimap instance;
    public List<PinData> m_pins = new();

    public void Awake() => instance = this;

    /// <summary>Called each frame by the host; the map keeps its pins.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Update() { }

    public PinData AddPin(Vector3 pos, PinType type, string name, bool save, bool isChecked, long ownerID = 0L, PlatformUserID author = default)
    {
        var pin = new PinData { m_pos = pos, m_type = type, m_name = name, m_save = save, m_checked = isChecked, m_ownerID = ownerID, m_author = author };
        m_pins.Add(pin);
        return pin;
    }

    public void RemovePin(PinData pin) => m_pins.Remove(pin);
}

public class InventoryGui : MonoBehaviour
{
    public static InventoryGui instance;
    public bool m_visible;
    public Container m_currentContainer;

    public GameObject m_root;

    /// <summary>The window's root, hidden until shown, with the info row's Skills button (an Icon image in it).</summary>
    public void Awake()
    {
        instance = this;
        m_root = new GameObject("root", typeof(RectTransform));
        m_root.transform.SetParent(transform, false);
        var info = new GameObject("Info", typeof(RectTransform));
        info.transform.SetParent(m_root.transform, false);
        var skills = new GameObject("Skills", typeof(RectTransform), typeof(UnityEngine.UI.Image), typeof(UnityEngine.UI.Button), typeof(UITooltip));
        skills.transform.SetParent(info.transform, false);
        new GameObject("Icon", typeof(RectTransform), typeof(UnityEngine.UI.Image)).transform.SetParent(skills.transform, false);
        m_root.SetActive(false);
    }

    public static bool IsVisible() => instance != null && instance.m_visible;

    /// <summary>Tab opens the inventory; Tab or Esc closes it, and so does the player's death.</summary>
    public void Update()
    {
        if (Player.m_localPlayer == null || Player.m_localPlayer.IsDead())
        {
            if (m_visible) Hide();
            return;
        }
        if (m_visible && (Input.GetKeyDown(KeyCode.Escape) || Input.GetKeyDown(KeyCode.Tab))) Hide();
        else if (!m_visible && Input.GetKeyDown(KeyCode.Tab)) Show(null);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Show(Container container, int activeGroup = 1)
    {
        m_currentContainer = container;
        m_visible = true;
        m_root.SetActive(true);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Hide()
    {
        m_currentContainer = null;
        m_visible = false;
        m_root.SetActive(false);
    }
}

/// <summary>One hud per live creature near the local player; each hud's GUI object holds a "Name" child, a text showing the creature's hover name.</summary>
public class EnemyHud : MonoBehaviour
{
    public class HudData
    {
        public Character m_character;
        public GameObject m_gui;
    }

    public static EnemyHud instance;
    public float m_maxShowDistance = 30f;
    private Dictionary<Character, HudData> m_huds = new();

    public void Awake() => instance = this;

    /// <summary>Called each frame by the host.</summary>
    public void Update() => UpdateHuds(Player.m_localPlayer, Time.deltaTime);

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void UpdateHuds(Player player, float dt)
    {
        foreach (var gone in m_huds.Keys.Where(c => c == null || c.IsDead()).ToList())
        {
            Destroy(m_huds[gone].m_gui);
            m_huds.Remove(gone);
        }
        if (player == null) return;
        foreach (var c in Character.GetAllCharacters())
        {
            if (c is Player || m_huds.ContainsKey(c) || Vector3.Distance(c.transform.position, player.transform.position) > m_maxShowDistance) continue;
            var gui = new GameObject("EnemyHud");
            gui.transform.SetParent(transform, false);
            new GameObject("Name", typeof(RectTransform), typeof(UnityEngine.UI.Text)).transform.SetParent(gui.transform, false);
            m_huds[c] = new HudData { m_character = c, m_gui = gui };
        }
        foreach (var hud in m_huds.Values) hud.m_gui.transform.Find("Name").GetComponent<UnityEngine.UI.Text>().text = hud.m_character.GetHoverName();
    }
}

public class Hud : MonoBehaviour
{
    public static Hud instance;

    public GameObject m_rootObject;
    public RectTransform m_healthPanel;
    public RectTransform m_foodBarRoot;
    public GuiBar m_healthBarFast;
    public Component m_adrenalineText;

    public void Awake()
    {
        instance = this;
        m_rootObject = new GameObject("hudroot", typeof(RectTransform));
        m_rootObject.transform.SetParent(transform, false);
        // The health panel with its bar: the bar's fill image sits in the bar's own object.
        m_healthPanel = (RectTransform)new GameObject("healthpanel", typeof(RectTransform)).transform;
        m_healthPanel.SetParent(m_rootObject.transform, false);
        var health = new GameObject("Health", typeof(RectTransform));
        health.transform.SetParent(m_healthPanel, false);
        m_healthBarFast = new GameObject("health_fast", typeof(RectTransform)).AddComponent<GuiBar>();
        m_healthBarFast.transform.SetParent(health.transform, false);
        m_healthBarFast.m_bar = (RectTransform)new GameObject("bar", typeof(RectTransform), typeof(UnityEngine.UI.Image)).transform;
        m_healthBarFast.m_bar.SetParent(m_healthBarFast.transform, false);
        // The adrenaline label, blank until something writes it.
        m_adrenalineText = new GameObject("AdrenalineText", typeof(RectTransform), typeof(UnityEngine.UI.Text)).GetComponent<UnityEngine.UI.Text>();
        m_adrenalineText.transform.SetParent(m_rootObject.transform, false);
    }

    /// <summary>Called each frame by the host.</summary>
    public void Update()
    {
        if (Player.m_localPlayer != null) UpdateAdrenaline(Player.m_localPlayer);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void UpdateAdrenaline(Player player) { }
}

public class GuiBar : MonoBehaviour
{
    public RectTransform m_bar;
}

public class UITooltip : MonoBehaviour
{
    public string m_text = "";
    public string m_topic = "";
}

public class DamageText : MonoBehaviour
{
    public enum TextType { Normal }

    public static DamageText instance;

    public void Awake() => instance = this;
    public void ShowText(TextType type, Vector3 pos, float dmg, bool player = false) { }
}

public class GameCamera : MonoBehaviour
{
    public static GameCamera instance;

    public void Awake() => instance = this;
    public void AddShake(Vector3 point, float range, float strength, bool continous) { }

    /// <summary>The third-person view: 3 m behind the local player's eyes and 0.6 m above them, over the player's
    /// own collider, looking where the player looks, so its centre ray is the player's aim.</summary>
    public void LateUpdate()
    {
        var player = Player.m_localPlayer;
        if (player == null) return;
        transform.rotation = Quaternion.LookRotation(player.GetLookDir());
        transform.position = player.GetEyePoint() - transform.forward * 3f + Vector3.up * 0.6f;
    }
}

public class Localization
{
    public static Localization instance = new();

    /// <summary>Translations by token, without the leading '$'.</summary>
    public Dictionary<string, string> m_translations = new();

    /// <summary>Replaces each $token that has a translation; other text stays as it is.</summary>
    public string Localize(string text) =>
        Regex.Replace(text ?? "", @"\$(\w+)", m => m_translations.TryGetValue(m.Groups[1].Value, out var t) ? t : m.Value);
}
