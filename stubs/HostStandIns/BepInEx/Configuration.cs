// Stands in for BepInEx.Configuration: a .cfg text file of [Section] / Key = value lines, its bound entries
// and KeyboardShortcut.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using UnityEngine;

namespace BepInEx.Configuration;

public sealed class ConfigDefinition
{
    public string Section { get; }
    public string Key { get; }

    public ConfigDefinition(string section, string key)
    {
        Section = section;
        Key = key;
    }
}

public sealed class ConfigFile
{
    private readonly List<ConfigEntryBase> _entries = new();
    // Values read from the file, by "section\nkey"; kept for keys nobody has bound yet.
    private Dictionary<string, string> _saved = new();
    private bool _reloading;

    public string ConfigFilePath { get; }
    public bool SaveOnConfigSet { get; set; } = true;

    public ConfigFile(string configPath, bool saveOnInit)
    {
        ConfigFilePath = configPath;
        if (File.Exists(configPath)) _saved = Read();
        else if (saveOnInit) Save();
    }

    public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description)
    {
        var found = _entries.FirstOrDefault(e => e.Definition.Section == section && e.Definition.Key == key);
        if (found != null) return (ConfigEntry<T>)found;
        var entry = new ConfigEntry<T>(this, new ConfigDefinition(section, key), defaultValue, description);
        if (_saved.TryGetValue(section + "\n" + key, out var text)) entry.SetSerialized(text, false);
        _entries.Add(entry);
        Save();
        return entry;
    }

    /// <summary>Re-reads the file; entries whose value changed raise SettingChanged.</summary>
    public void Reload()
    {
        _saved = Read();
        _reloading = true;
        try
        {
            foreach (var e in _entries)
                if (_saved.TryGetValue(e.Definition.Section + "\n" + e.Definition.Key, out var text)) e.SetSerialized(text, true);
        }
        finally { _reloading = false; }
    }

    /// <summary>
    /// For each key this writes only the description, the default and the value; a file written by
    /// BepInEx also carries a setting-type line for each entry.
    /// </summary>
    public void Save()
    {
        var sb = new StringBuilder();
        var bound = _entries.Select(e => (e.Definition.Section, e.Definition.Key, e.Description, Value: e.GetSerialized(), Default: ConfigEntryBase.Serialize(e.DefaultValue)));
        var orphans = _saved.Select(kv => kv.Key.Split('\n'))
            .Where(k => !_entries.Any(e => e.Definition.Section == k[0] && e.Definition.Key == k[1]))
            .Select(k => (Section: k[0], Key: k[1], Description: (string)null, Value: _saved[k[0] + "\n" + k[1]], Default: (string)null));
        foreach (var section in bound.Concat(orphans).GroupBy(e => e.Section).OrderBy(g => g.Key, StringComparer.Ordinal))
        {
            sb.Append('[').Append(section.Key).AppendLine("]").AppendLine();
            foreach (var e in section)
            {
                if (e.Description != null) sb.Append("## ").AppendLine(e.Description.Replace("\n", "\n## "));
                if (e.Default != null) sb.Append("# Default value: ").AppendLine(e.Default);
                sb.Append(e.Key).Append(" = ").AppendLine(e.Value).AppendLine();
            }
        }
        Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(ConfigFilePath)));
        File.WriteAllText(ConfigFilePath, sb.ToString());
    }

    internal void OnValueSet()
    {
        if (SaveOnConfigSet && !_reloading) Save();
    }

    private Dictionary<string, string> Read()
    {
        var values = new Dictionary<string, string>();
        string section = "";
        foreach (var raw in File.ReadAllLines(ConfigFilePath))
        {
            var line = raw.Trim();
            if (line.StartsWith("[") && line.EndsWith("]")) section = line.Substring(1, line.Length - 2).Trim();
            else if (!line.StartsWith("#") && line.Contains('='))
            {
                int eq = line.IndexOf('=');
                values[section + "\n" + line.Substring(0, eq).Trim()] = line.Substring(eq + 1).Trim();
            }
        }
        return values;
    }
}

public abstract class ConfigEntryBase
{
    public ConfigFile ConfigFile { get; }
    public ConfigDefinition Definition { get; }
    public string Description { get; }
    public object DefaultValue { get; }
    public abstract object BoxedValue { get; set; }

    protected ConfigEntryBase(ConfigFile configFile, ConfigDefinition definition, object defaultValue, string description)
    {
        ConfigFile = configFile;
        Definition = definition;
        DefaultValue = defaultValue;
        Description = description;
    }

    public string GetSerialized() => Serialize(BoxedValue);

    /// <summary>
    /// Unreadable text throws here, because Enum.Parse and Convert.ChangeType raise on values they
    /// cannot read, and Bind or Reload then fails. BepInEx instead catches the error, logs a
    /// warning and keeps the entry's current value.
    /// </summary>
    internal void SetSerialized(string text, bool raise)
    {
        var type = DefaultValue.GetType();
        object value;
        if (type == typeof(KeyboardShortcut)) value = KeyboardShortcut.Deserialize(text);
        else if (type.IsEnum) value = Enum.Parse(type, text, true);
        else value = Convert.ChangeType(text, type, CultureInfo.InvariantCulture);
        if (raise) BoxedValue = value;
        else SetQuietly(value);
    }

    protected abstract void SetQuietly(object value);

    internal static string Serialize(object value) => value switch
    {
        KeyboardShortcut k => k.Serialize(),
        IFormattable f => f.ToString(null, CultureInfo.InvariantCulture),
        _ => value?.ToString() ?? "",
    };
}

public sealed class ConfigEntry<T> : ConfigEntryBase
{
    private T _value;

    public event EventHandler SettingChanged;

    internal ConfigEntry(ConfigFile configFile, ConfigDefinition definition, T defaultValue, string description)
        : base(configFile, definition, defaultValue, description) => _value = defaultValue;

    /// <summary>Setting a different value raises SettingChanged and saves the file.</summary>
    public T Value
    {
        get => _value;
        set
        {
            if (EqualityComparer<T>.Default.Equals(_value, value)) return;
            _value = value;
            ConfigFile.OnValueSet();
            SettingChanged?.Invoke(this, EventArgs.Empty);
        }
    }

    public override object BoxedValue { get => Value; set => Value = (T)value; }

    protected override void SetQuietly(object value) => _value = (T)value;
}

public struct KeyboardShortcut : IEquatable<KeyboardShortcut>
{
    private readonly KeyCode[] _modifiers;

    public KeyCode MainKey { get; }
    public IEnumerable<KeyCode> Modifiers => _modifiers ?? Array.Empty<KeyCode>();

    public KeyboardShortcut(KeyCode mainKey, params KeyCode[] modifiers)
    {
        MainKey = mainKey;
        _modifiers = modifiers;
    }

    /// <summary>"K + LeftShift": the main key, then the modifiers.</summary>
    public string Serialize() => string.Join(" + ", new[] { MainKey }.Concat(Modifiers));

    /// <summary>
    /// An unknown key name makes Enum.Parse throw in this stub; BepInEx's
    /// KeyboardShortcut.Deserialize catches that error, logs it and returns an empty shortcut.
    /// </summary>
    public static KeyboardShortcut Deserialize(string text)
    {
        var keys = text.Split('+').Select(s => s.Trim()).Where(s => s.Length > 0)
            .Select(s => (KeyCode)Enum.Parse(typeof(KeyCode), s, true)).ToArray();
        return keys.Length == 0 ? new KeyboardShortcut(KeyCode.None) : new KeyboardShortcut(keys[0], keys.Skip(1).ToArray());
    }

    public bool Equals(KeyboardShortcut other) => MainKey == other.MainKey && Modifiers.SequenceEqual(other.Modifiers);
    public override bool Equals(object obj) => obj is KeyboardShortcut k && Equals(k);
    public override int GetHashCode() => (int)MainKey;
    public override string ToString() => Serialize();
}
