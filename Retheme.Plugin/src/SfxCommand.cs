/*
 * Console command that lists stock sfx_ prefabs or plays one at the local player's position.
 * Listing gathers names that start with "sfx_" and contain the lowercased filter, from the scene's
 * prefabs and its non-networked prefab list. Playing a name looks it up through RewardCues.Find
 * and spawns it as a one-entry effect list. The command counts as a cheat, and Register adds it to
 * Jotunn's command manager.
 */
using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using Jotunn.Entities;
using Jotunn.Managers;
using UnityEngine;

namespace Retheme.Plugin
{
    // retheme_sfx list [filter] / retheme_sfx <name> - probe stock sfx_ prefabs
    // for reward cues without rebuilding. Cheat-only; no balance effect.
    internal sealed class SfxCommand : ConsoleCommand
    {
        public override string Name => "retheme_sfx";
        public override string Help => "retheme_sfx list [text] | retheme_sfx <prefab name>: "
            + "list or play stock sfx_ prefabs.";
        public override bool IsCheat => true;

        public override void Run(string[] args)
        {
            var p = Player.m_localPlayer;
            // A local player is needed even for listing, since played sounds spawn at its
            // position.
            if (args.Length < 1 || p == null)
            {
                Console.instance.Print("usage: retheme_sfx list [text] | retheme_sfx <name>");
                return;
            }
            if (args[0] == "list")
            {
                // With no filter the empty string matches every sfx_ name.
                string filter = args.Length > 1 ? args[1].ToLowerInvariant() : "";
                var scene = ZNetScene.instance;
                // The networked names are sorted and cut to the first 60.
                System.Collections.Generic.List<string> names = scene.m_prefabs
                    .Where(g => g != null).Select(g => g.name)
                    .Where(n => n.StartsWith("sfx_") && n.ToLowerInvariant().Contains(filter))
                    .Distinct().OrderBy(n => n).Take(60).ToList();
                var extra = AccessTools.Field(typeof(ZNetScene), "m_nonNetViewPrefabs")
                    ?.GetValue(scene) as List<GameObject>;
                // Names from the non-networked list are merged in, then sorted, de-duplicated and
                // cut to 60 again.
                if (extra != null)
                    names = names.Concat(extra.Where(g => g != null).Select(g => g.name)
                            .Where(n => n.StartsWith("sfx_") && n.ToLowerInvariant().Contains(filter)))
                        .Distinct().OrderBy(n => n).Take(60).ToList();
                Console.instance.Print(names.Count == 0 ? "none" : string.Join(", ", names));
                return;
            }

            GameObject go = RewardCues.Find(args[0]);
            if (go == null)
            {
                Console.instance.Print(args[0] + " not found");
                return;
            }
            // A one-entry effect list spawns the prefab in the same way reward cues do.
            new EffectList { m_effectPrefabs = new[] { new EffectList.EffectData
                { m_prefab = go, m_enabled = true } } }
                .Create(p.transform.position, Quaternion.identity, null);
            Console.instance.Print("played " + args[0]);
        }

        internal static void Register()
        {
            CommandManager.Instance.AddConsoleCommand(new SfxCommand());
        }
    }
}
