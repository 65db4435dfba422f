/*
 * Tick compares the local character, level, rank and class with the values seen last time. When
 * one differs, it appends a row to retheme-pacing.csv in the BepInEx root and writes a header
 * first if the file is new.
 */
using System;
using System.IO;
using BepInEx;
using Retheme.Core;

namespace Retheme.Plugin
{
    // One CSV row per load, level-up, rank change and class change: the day-one data for whether
    // progression pacing is right.
    internal static class PacingLog
    {
        /// <summary>
        /// The -1 and empty sentinels make sure the first real values differ.
        /// </summary>
        static int _level = -1, _rank = -1;
        static string _classId = "", _name;
        static DateTime _lastRow;

        internal static void Tick()
        {
            if (RethemePlugin.TestMode) return;
            var player = Player.m_localPlayer;
            // Clearing the name makes the next character seen log as a load.
            if (player == null) { _name = null; return; }
            var state = RethemePlugin.State;
            var active = state.ActiveState;
            var name = player.GetPlayerName();
            var cls = state.ActiveClassId ?? "none";
            var rank = active?.Rank ?? 0;

            string changed = null;
            // Precedence: a name change is a load, then a level change, then a class change wins
            // over a rank change.
            if (_name != name) changed = "load";
            else if (state.Level != _level) changed = state.Level > _level ? "level_up" : "level_down";
            else if (rank != _rank || cls != _classId) changed = cls != _classId ? "class" : "rank";

            // The seen values update before writing, so a failed write does not repeat the same
            // row on the next tick.
            _name = name;
            _level = state.Level;
            _rank = rank;
            _classId = cls;
            if (changed == null) return;
            try
            {
                var path = Path.Combine(Paths.BepInExRootPath, "retheme-pacing.csv");
                var now = DateTime.UtcNow;
                var newFile = !File.Exists(path);
                // Left null for load rows and the first row, and written as 0. Rows at 10:00:00
                // and 10:05:30 give 330.
                var secondsSinceLastRow = changed == "load" || _lastRow == default(DateTime) ? (double?)null : (now - _lastRow).TotalSeconds;
                using (var w = new StreamWriter(path, true))
                {
                    if (newFile) w.WriteLine("utc,character,event,level,rank,class_xp,mastery_xp,seconds_since_last_row,class");
                    w.WriteLine(
                        $"{now:yyyy-MM-ddTHH:mm:ssZ},{name},{changed},{state.Level},{(active == null ? "" : state.ActiveRankName)},{active?.ClassXp ?? 0},{active?.MasteryXp ?? 0},{secondsSinceLastRow ?? 0:0},{cls}");
                }
                _lastRow = now;
            }
            catch (Exception e) { RethemePlugin.Logger.LogWarning("[pacing] could not write log: " + e.Message); }
        }
    }
}
