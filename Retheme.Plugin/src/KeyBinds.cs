using System;
using System.Collections.Generic;
using System.Linq;
using BepInEx.Configuration;
using UnityEngine;

namespace Retheme.Plugin
{
    /// <summary>
    /// Every rune and action key in one place. Each bind wraps the config entry
    /// everything else reads; edits are held as pending until saved.
    /// </summary>
    internal static class KeyBinds
    {
        internal sealed class Bind
        {
            public string Label = "";
            public ConfigEntry<KeyboardShortcut> Entry;
            public string Pair; // binds that share a Pair may use the same key
        }

        internal static bool Capturing;

        private static readonly List<Bind> Binds = new();
        private static readonly HashSet<KeyCode> Modifiers = new()
        {
            KeyCode.LeftControl, KeyCode.RightControl,
            KeyCode.LeftAlt, KeyCode.RightAlt,
            KeyCode.LeftShift, KeyCode.RightShift,
        };

        /// <summary>Keys the game needs, so no bind may use them.</summary>
        private static readonly HashSet<KeyCode> Reserved = new()
        {
            KeyCode.W, KeyCode.A, KeyCode.S, KeyCode.D, KeyCode.E,
            KeyCode.Space, KeyCode.Tab, KeyCode.Return, KeyCode.F5,
        };

        /// <summary>
        /// Codes below Mouse0 (323) are keyboard keys. Lone modifiers are left out, and of the
        /// mouse buttons only Mouse2 to Mouse6 are kept, so left and right click are never
        /// captured.
        /// </summary>
        private static readonly KeyCode[] Keyboard = Enum.GetValues(typeof(KeyCode)).Cast<KeyCode>()
            .Where(k => (k > 0 && (int)k < 323 && !Modifiers.Contains(k)) || (k >= KeyCode.Mouse2 && k <= KeyCode.Mouse6))
            .Distinct().ToArray();

        internal static IReadOnlyList<Bind> All => Binds;

        /// <summary>Left and right mouse buttons, which the game uses and no bind may take.</summary>
        internal static bool IsGameMouse(KeyCode k) =>
            k == KeyCode.Mouse0 || k == KeyCode.Mouse1;

        internal const string GameMouseMessage =
            "Left and right mouse buttons are used by the game.";

        /// <summary>Frame in which Esc was handled; the inventory is not hidden in it.</summary>
        internal static int EscGuardFrame = -1;

        /// <summary>Frame in which a bound key fired; the inventory is not hidden in it.</summary>
        internal static int BoundFrame = -1;

        /// <summary>
        /// The inventory stays open while a key is being captured and in the frame an Esc or bound
        /// key was handled.
        /// </summary>
        internal static bool BlockInventoryHide => Capturing || Time.frameCount == EscGuardFrame || Time.frameCount == BoundFrame;

        /// <summary>While capturing, or in the frame a bound key fired, other input is thrown away.</summary>
        internal static bool SwallowInput => Capturing || Time.frameCount == BoundFrame;

        internal static bool HasPending => Pending.Count > 0;

        /// <summary>Edited bindings not yet saved, by bind index.</summary>
        private static readonly Dictionary<int, KeyboardShortcut> Pending = new();

        /// <summary>What to read a binding from: the value being edited, else the saved value.</summary>
        internal static KeyboardShortcut Current(int i) =>
            Pending.TryGetValue(i, out var s) ? s : Binds[i].Entry.Value;

        /// <summary>Writes the pending edits to their config entries.</summary>
        internal static void Save()
        {
            foreach (var kv in Pending) Binds[kv.Key].Entry.Value = kv.Value;
            if (Pending.Count > 0) RethemePlugin.Logger.LogInfo($"[keys] saved {Pending.Count} change(s)");
            Pending.Clear();
        }

        internal static void Discard() => Pending.Clear();

        internal static void Register(string label, ConfigEntry<KeyboardShortcut> entry, string pair = null) =>
            Binds.Add(new Bind { Label = label, Entry = entry, Pair = pair });

        internal static string Describe(KeyboardShortcut s)
        {
            if (s.MainKey == KeyCode.None) return "Unbound";
            // BackQuote shows as "`", extra mouse buttons as M2 to M6; "Alpha1" becomes "1".
            string key = s.MainKey == KeyCode.BackQuote ? "`" : MouseName(s.MainKey) ?? s.MainKey.ToString();
            if (key.StartsWith("Alpha")) key = key.Substring(5);
            string[] mods = s.Modifiers
                .Select(m => m.ToString().Replace("Left", "").Replace("Right", ""))
                .ToArray();
            return mods.Length == 0 ? key : string.Join(" + ", mods) + " + " + key;
        }

        /// <summary>Short name for the extra mouse buttons, null for any other key.</summary>
        internal static string MouseName(KeyCode k)
        {
            if (k < KeyCode.Mouse2 || k > KeyCode.Mouse6) return null;
            // Numbered from Mouse0, so Mouse2 gives "M2".
            return "M" + ((int)k - (int)KeyCode.Mouse0);
        }

        /// <summary>
        /// Empty when the bind is allowed, otherwise why not. Two shortcuts clash
        /// when they share the main key and one's modifiers are all held by the other.
        /// </summary>
        internal static string Validate(int index, KeyboardShortcut s)
        {
            // Checks run in order: no key or a lone modifier, left or right mouse, a reserved key,
            // then a clash with another bind.
            if (s.MainKey == KeyCode.None || Modifiers.Contains(s.MainKey))
                return "Pick a normal key (a letter, number or F key).";
            if (IsGameMouse(s.MainKey))
                return GameMouseMessage;
            string name = Describe(s);
            if (Reserved.Contains(s.MainKey))
                return name + " is used by the game. Pick another key.";
            for (int i = 0; i < Binds.Count; i++)
            {
                if (i == index) continue;
                var other = Binds[i];
                // Compared against Current, so unsaved edits to other binds count as clashes.
                if (!Overlaps(s, Current(i))) continue;
                // Binds sharing a Pair may take the same key.
                if (Binds[index].Pair != null && Binds[index].Pair == other.Pair) continue;
                return name + " is already used by " + other.Label + ".";
            }
            return "";
        }

        /// <summary>
        /// A shortcut with no modifiers clashes with every shortcut on the same main key: Q clashes
        /// with Shift+Q, but Ctrl+Q and Shift+Q do not clash.
        /// </summary>
        private static bool Overlaps(KeyboardShortcut a, KeyboardShortcut b) =>
            a.MainKey == b.MainKey && (ModsWithin(a, b) || ModsWithin(b, a));

        private static bool ModsWithin(KeyboardShortcut a, KeyboardShortcut b) =>
            a.Modifiers.All(m => b.Modifiers.Contains(m));

        internal static string TrySet(int index, KeyCode key, params KeyCode[] modifiers)
        {
            if (index < 0 || index >= Binds.Count) return "Unknown key slot.";
            var s = modifiers.Length == 0
                ? new KeyboardShortcut(key)
                : new KeyboardShortcut(key, modifiers);
            string err = Validate(index, s);
            if (err.Length > 0) return err;
            // Choosing the saved value again drops the edit, so HasPending can return to false.
            if (s.Equals(Binds[index].Entry.Value)) Pending.Remove(index);
            else Pending[index] = s;
            return "";
        }

        /// <summary>The saved value of every bind, for Restore.</summary>
        internal static List<KeyboardShortcut> Snapshot() =>
            Binds.Select(b => b.Entry.Value).ToList();

        internal static void Restore(List<KeyboardShortcut> saved)
        {
            Pending.Clear();
            // Writes straight to the config entries. If the snapshot is shorter, the later binds
            // are left unchanged.
            for (int i = 0; i < Binds.Count && i < saved.Count; i++) Binds[i].Entry.Value = saved[i];
        }

        internal static void ResetAll()
        {
            Pending.Clear();
            // DefaultValue is typed as object, hence the cast.
            foreach (var b in Binds) b.Entry.Value = (KeyboardShortcut)b.Entry.DefaultValue;
            RethemePlugin.Logger.LogInfo("[keys] reset to defaults");
        }

        internal static bool TryRead(out KeyCode key, out KeyCode[] modifiers)
        {
            key = KeyCode.None;
            modifiers = Array.Empty<KeyCode>();
            foreach (var k in Keyboard)
            {
                // If several keys go down in the same frame, the first in Keyboard order wins.
                if (!Input.GetKeyDown(k)) continue;
                key = k;
                // Only the left-hand modifiers are read, and a recorded modifier is always the
                // left key.
                modifiers = new[] { KeyCode.LeftShift, KeyCode.LeftControl, KeyCode.LeftAlt }
                    .Where(Input.GetKey).ToArray();
                return true;
            }
            return false;
        }
    }
}
