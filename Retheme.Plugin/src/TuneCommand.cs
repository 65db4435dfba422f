/*
 * Console command that lists, shows or sets the plugin's float tuning entries by name.
 */
using System.Globalization;
using System.Linq;
using BepInEx.Configuration;
using Jotunn.Entities;
using Jotunn.Managers;

namespace Retheme.Plugin
{
    internal sealed class TuneCommand : ConsoleCommand
    {
        public override string Name => "retheme_tune";
        public override string Help => "retheme_tune [name] [value] - list settings, show one, or set one (applies immediately).";

        public override void Run(string[] args)
        {
            var tuning = RethemePlugin.TuningEntries;
            // With no arguments, it prints every entry as name=value on one comma-separated line.
            if (args.Length == 0)
            {
                Console.instance.Print(string.Join(", ", tuning.Select(kv => $"{kv.Key}={kv.Value.Value}")));
                return;
            }

            if (!tuning.TryGetValue(args[0], out ConfigEntry<float> entry))
            {
                Console.instance.Print($"unknown setting '{args[0]}'; run retheme_tune with no arguments to list them");
                return;
            }

            // One argument shows the current value next to its default; any arguments past the
            // second are ignored.
            if (args.Length == 1)
            {
                Console.instance.Print($"{entry.Definition.Key} = {entry.Value} (default {entry.DefaultValue})");
                return;
            }

            // Invariant culture means "0.75" parses on every locale, while "0,75" is rejected.
            if (!float.TryParse(args[1], NumberStyles.Float, CultureInfo.InvariantCulture, out float value))
            {
                Console.instance.Print("value must be a number");
                return;
            }

            // Setting a BepInEx ConfigEntry value raises its SettingChanged event, and the echo
            // reads the value back from the entry.
            entry.Value = value;
            Console.instance.Print($"{entry.Definition.Key} = {entry.Value}");
        }

        internal static void Register()
        {
            CommandManager.Instance.AddConsoleCommand(new TuneCommand());
        }
    }
}
