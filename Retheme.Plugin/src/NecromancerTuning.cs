/*
 * Binds each public read/write float, double, int or bool property of NecromancerConfig to a
 * "Necromancer" config entry, skipping names bound elsewhere. Defaults come from a fresh
 * NecromancerConfig. The file value is written into NecromancerGame.Config at bind time and again
 * on every change.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using BepInEx.Configuration;
using Retheme.Core;

namespace Retheme.Plugin
{
    // Reflection over every public tunable on NecromancerConfig: adding a number there binds and
    // applies live with nothing to edit here.
    internal static class NecromancerTuning
    {
        /// <summary>
        /// Running count of entries bound; it is never reset, so repeated Bind calls add to it.
        /// </summary>
        internal static int Bound;

        internal static void Bind(
            ConfigFile file,
            ISet<string> alreadyTuned)
        {
            var defaults = new NecromancerConfig();
            foreach (var property in typeof(NecromancerConfig).GetProperties(BindingFlags.Instance | BindingFlags.Public))
            {
                // Read-only properties, write-only properties and names already in `alreadyTuned`
                // are skipped; other property types fall through and stay unbound.
                if (!property.CanRead || !property.CanWrite || alreadyTuned.Contains(property.Name)) continue;
                var type = property.PropertyType;
                // Identity converters: the config value is stored as the property's own type.
                if (type == typeof(float)) BindOne(file, property, (float)property.GetValue(defaults), v => v, v => v);
                else if (type == typeof(double)) BindOne(file, property, (double)property.GetValue(defaults), v => v, v => v);
                else if (type == typeof(int)) BindOne(file, property, (int)property.GetValue(defaults), v => v, v => v);
                else if (type == typeof(bool)) BindOne(file, property, (bool)property.GetValue(defaults), v => v, v => v);
            }
            RethemePlugin.Logger.LogInfo($"[necromancer] {Bound} tunables bound under [Necromancer]");
        }

        private static void BindOne<T>(ConfigFile file, PropertyInfo property, T def, Func<T, T> toConfig, Func<T, T> fromConfig)
        {
            var entry = file.Bind("Necromancer", property.Name, def, $"Necromancer {property.Name} (default {def}). Applies live.");
            // Applies the saved file value right away, so it overrides the default before any
            // change event fires.
            property.SetValue(NecromancerGame.Config, fromConfig(entry.Value));
            entry.SettingChanged += (_, __) =>
            {
                property.SetValue(NecromancerGame.Config, fromConfig(entry.Value));
                RethemePlugin.Logger.LogInfo($"[tuning] Necromancer {property.Name} = {entry.Value}");
            };
            Bound++;
        }
    }
}
