/*
 * Plays short reward cues for a level-up, a mastery point or a promotion, controlled by two config
 * entries that Bind creates. Play picks the effects for each cue. Level and Promotion reuse the
 * player's skill level-up effect list, read by reflection. Mastery and Promotion also spawn a
 * named prefab located through Find. A missing effect is warned about once per name, any exception
 * is logged as a warning, and Last keeps the name of the most recent cue.
 */
using System;
using System.Collections.Generic;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;

namespace Retheme.Plugin
{
    internal static class RewardCues
    {
        internal enum Cue { None, Level, Mastery, Promotion }

        private static ConfigEntry<bool> _sounds;
        private static ConfigEntry<bool> _reduced;
        /// <summary>
        /// Names already warned about; HashSet.Add returns false on a repeat, which keeps the log
        /// to one warning per name.
        /// </summary>
        private static readonly HashSet<string> Warned = new HashSet<string>();

        internal static string Last { get; private set; }

        internal static void Bind(ConfigFile cfg)
        {
            _sounds = cfg.Bind("Effects", "RewardSounds", true,
                "Plays a short sound when you level up, earn a mastery point or are promoted. Off mutes them.");
            _reduced = cfg.Bind("Effects", "ReducedEffects", false,
                "Skips the reward cue's visual flash and keeps only the sound.");
        }

        internal static void Play(Player player, Cue cue)
        {
            if (cue == Cue.None || player == null) return;
            // Before Bind runs, the entries are null and sounds count as on.
            if (_sounds != null && !_sounds.Value) return;

            // Visuals are shown unless reduced effects are switched on; an unbound entry counts as
            // off.
            bool visual = _reduced == null || !_reduced.Value;
            try
            {
                // Last is set before any effect plays, so it records the cue even when the effects
                // are missing or fail.
                Last = cue.ToString();
                if (cue == Cue.Level || cue == Cue.Promotion) LevelCue(player, visual);
                if (cue == Cue.Mastery) Named(player, "sfx_cooking_station_done");
                // A promotion plays the level cue and the forge sound together.
                if (cue == Cue.Promotion) Named(player, "sfx_gui_craftitem_forge_end");
            }
            catch (Exception ex) { RethemePlugin.Logger.LogWarning("[cue] " + ex.Message); }
        }

        private static void LevelCue(Player player, bool visual)
        {
            var fx = AccessTools.Field(typeof(Player), "m_skillLevelupEffects")
                ?.GetValue(player) as EffectList;
            if (fx == null || fx.m_effectPrefabs == null)
            {
                Warn("level");
                return;
            }

            EffectList use;
            if (!visual)
            {
                use = new EffectList();
                // With reduced effects, a copy of the list keeps only prefabs whose names do not
                // start with "vfx_", which leaves the sound entries; null prefabs are dropped too.
                use.m_effectPrefabs = Array.FindAll(fx.m_effectPrefabs, e => e.m_prefab != null
                    && !e.m_prefab.name.StartsWith("vfx_"));
            }
            else use = fx;

            var made = use.Create(player.transform.position, Quaternion.identity, null);
            RethemePlugin.Logger.LogInfo("[cue] level: " + made.Length + " effect(s) from "
                + string.Join("+", Array.ConvertAll(use.m_effectPrefabs, e =>
                    e.m_prefab != null ? e.m_prefab.name : "null")));
        }

        /// <summary>
        /// Looks through the networked prefabs first, then the non-networked prefab list read by
        /// reflection. Returns null when no scene exists or no prefab has that exact name.
        /// </summary>
        internal static GameObject Find(string name)
        {
            ZNetScene scene = ZNetScene.instance;
            if (scene == null) return null;
            var p = scene.GetPrefab(name);
            if (p != null) return p;
            var extra = AccessTools.Field(typeof(ZNetScene), "m_nonNetViewPrefabs")
                ?.GetValue(scene) as List<GameObject>;
            return extra?.Find(go => go != null && go.name == name);
        }

        private static void Named(Player player, string name)
        {
            GameObject go = Find(name);
            if (go == null)
            {
                Warn(name);
                return;
            }

            var made = new EffectList
            {
                m_effectPrefabs = new[] { new EffectList.EffectData { m_prefab = go, m_enabled = true } }
            }.Create(player.transform.position, Quaternion.identity, null);
            RethemePlugin.Logger.LogInfo("[cue] " + name + ": " + made.Length + " effect(s)");
        }

        private static void Warn(string what)
        {
            if (Warned.Add(what)) RethemePlugin.Logger.LogWarning("[cue] " + what + " not found; no sound");
        }
    }
}
