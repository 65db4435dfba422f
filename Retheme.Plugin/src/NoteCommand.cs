/*
 * Adds a "note" console command that appends one markdown list line to retheme-notes.md in the
 * BepInEx root. The line holds local time, class, level, rank, biome, position and the text.
 */
using System;
using System.IO;
using BepInEx;
using Jotunn.Entities;
using Jotunn.Managers;
using Retheme.Core;

namespace Retheme.Plugin
{
    // One-line playtest notes with position, biome, class and level, so a field observation is
    // findable later without anyone having to remember where it was.
    internal sealed class NoteCommand : ConsoleCommand
    {
        public override string Name => "note";
        public override string Help => "note <text>: save a playtest comment with time, class, level, biome and position to retheme-notes.md.";

        public override void Run(string[] args)
        {
            // With no words there is nothing to record, so only the usage is printed.
            if (args.Length < 1)
            {
                Console.instance.Print("usage: note <text>");
                return;
            }
            var text = string.Join(" ", args);
            try
            {
                var player = Player.m_localPlayer;
                var state = RethemePlugin.State;
                // Only x and z are written, rounded to whole numbers; height is left out.
                var where = player == null ? "no player" : $"{player.GetCurrentBiome()} ({player.transform.position.x:0},{player.transform.position.z:0})";
                var cls = state.ActiveClassId ?? "none";
                var line = $"- {DateTime.Now:yyyy-MM-dd HH:mm:ss} | {cls} L{state.Level} {state.ActiveRankName} | {where} | {text}{Environment.NewLine}";
                File.AppendAllText(Path.Combine(Paths.BepInExRootPath, "retheme-notes.md"), line);
                Console.instance.Print("noted");
            }
            catch (Exception e) { Console.instance.Print("note failed: " + e.Message); }
        }

        internal static void Register()
        {
            CommandManager.Instance.AddConsoleCommand(new NoteCommand());
        }
    }
}
