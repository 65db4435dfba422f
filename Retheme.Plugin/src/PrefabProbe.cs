/*
 * Adds a console command that writes a text report of game prefabs and ObjectDB items whose names
 * contain a term, ignoring case. Each prefab gets one line of component counts and an approximate
 * size. Each item gets a line describing its attacks, effects and status effects, followed by
 * indented lines for those status effects, projectiles and spawn-on-trigger prefabs. The report is
 * written to the BepInEx root, and the match count is echoed to the log and the console. The
 * command exists only after Register has been called.
 */
using System;
using System.IO;
using System.Linq;
using System.Text;
using BepInEx;
using Jotunn.Entities;
using Jotunn.Managers;
using UnityEngine;
using Logger = Jotunn.Logger;

namespace Retheme.Plugin
{
    /// <summary>
    /// Developer tool: dumps a measured inventory of stock prefabs and items matching a term,
    /// so effects can be borrowed from what the game already ships.
    /// </summary>
    internal sealed class PrefabProbe : ConsoleCommand
    {
        public override string Name => "retheme_prefabs";
        public override string Help =>
            "retheme_prefabs <text>: list stock prefabs whose name contains the text, with their effect makeup, to BepInEx/retheme-prefabs-<text>.txt";
        public override bool IsCheat => false;

        public override void Run(string[] args)
        {
            // Needs a term and a loaded scene; only the first argument is used, so a multi-word
            // term is cut to its first word.
            if (args.Length < 1 || ZNetScene.instance == null)
            {
                Console.instance?.Print("usage: retheme_prefabs <text> (in a world)");
                return;
            }
            string term = args[0];
            var report = new StringBuilder();
            report.AppendLine("# name | particle systems (looping) | lights | audio | ZNetView | TimedDestruction | Character | mesh renderers | approx size");
            // Substring match, sorted by name so repeated runs produce the same order.
            var matched = ZNetScene.instance.m_prefabs
                .Where(p => p != null && p.name.IndexOf(term, StringComparison.OrdinalIgnoreCase) >= 0)
                .OrderBy(p => p.name)
                .ToList();
            foreach (var p in matched)
            {
                var ps = p.GetComponentsInChildren<ParticleSystem>(true);
                int looping = ps.Count(x => x.main.loop);
                // Starts as a zero-size box at the root and grows over every renderer, including
                // inactive ones. Example: root at the origin and one renderer spanning x 2 to 4
                // give a box from 0 to 4, so the size is 4.
                Bounds b = new Bounds(p.transform.position, Vector3.zero);
                foreach (var r in p.GetComponentsInChildren<Renderer>(true)) b.Encapsulate(r.bounds);
                report.AppendLine($"{p.name} | ps {ps.Length} ({looping} loop) | lights {p.GetComponentsInChildren<Light>(true).Length} | audio {p.GetComponentsInChildren<AudioSource>(true).Length} | netview {p.GetComponent<ZNetView>() != null} | timedDestr {p.GetComponent<TimedDestruction>() != null} | char {p.GetComponent<Character>() != null} | meshes {p.GetComponentsInChildren<MeshRenderer>(true).Length} | size {b.size.magnitude:0.#}");
            }
            // The item section is written only when ObjectDB exists; items without an ItemDrop are
            // skipped.
            if (ObjectDB.instance != null)
            {
                // Item and status effect makeup.
                foreach (var item in ObjectDB.instance.m_items
                    .Where(i => i != null && i.name.IndexOf(term, StringComparison.OrdinalIgnoreCase) >= 0)
                    .OrderBy(i => i.name))
                {
                    var drop = item.GetComponent<ItemDrop>();
                    if (drop == null) continue;
                    var s = drop.m_itemData.m_shared;
                    report.AppendLine($"ITEM {item.name} ({s.m_name}) type {s.m_itemType} | primary {s.m_attack.m_attackAnimation} trigger {EffectNames(s.m_triggerEffect)} hit {EffectNames(s.m_hitEffect)} | secondary {s.m_secondaryAttack.m_attackAnimation} (cost stamina {s.m_secondaryAttack.m_attackStamina}, eitr {s.m_secondaryAttack.m_attackEitr}) status-on-hit {(s.m_attackStatusEffect != null ? s.m_attackStatusEffect.name : "-")} | equip status {(s.m_equipStatusEffect != null ? s.m_equipStatusEffect.name : "-")} | holdStart {EffectNames(s.m_holdStartEffect)}");
                    // Lists the on-hit and equip status effects, skipping whichever is null.
                    foreach (var se in new[] { s.m_attackStatusEffect, s.m_equipStatusEffect })
                    {
                        if (se == null) continue;
                        report.AppendLine($"   STATUS {se.name} ({se.m_name}) ttl {se.m_ttl} start {EffectNames(se.m_startEffects)} stop {EffectNames(se.m_stopEffects)}");
                    }
                    // Checks both primary and secondary attacks for a projectile and a spawned
                    // prefab.
                    foreach (var att in new[] { s.m_attack, s.m_secondaryAttack })
                    {
                        if (att.m_attackProjectile != null) report.AppendLine($"   PROJECTILE {att.m_attackProjectile.name}");
                        if (att.m_spawnOnTrigger != null) report.AppendLine($"   SPAWN-ON-TRIGGER {att.m_spawnOnTrigger.name}");
                    }
                }
            }
            // Keeps only letters and digits for the file name, so "fx_fire" becomes "fxfire"; an
            // existing report with that name is overwritten.
            string safe = new string(term.Where(char.IsLetterOrDigit).ToArray());
            var path = Path.Combine(Paths.BepInExRootPath, $"retheme-prefabs-{safe}.txt");
            File.WriteAllText(path, report.ToString());
            // The count covers prefabs only, not matching items.
            RethemePlugin.Logger.LogInfo($"[prefabs] {matched.Count} prefab(s) matching '{term}' written to {path}");
            Console.instance?.Print($"retheme_prefabs: {matched.Count} matching '{term}'");
        }

        internal static void Register()
        {
            CommandManager.Instance.AddConsoleCommand(new PrefabProbe());
        }

        internal static string EffectNames(EffectList l)
        {
            // Returns "-" when the list or its array is null, skips entries with no prefab and
            // joins the names with "+".
            return l?.m_effectPrefabs == null ? "-" : string.Join("+", l.m_effectPrefabs.Where(e => e.m_prefab != null).Select(e => e.m_prefab.name).ToArray());
        }
    }
}
