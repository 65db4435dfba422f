/*
 * Runs one of two kinds of test pass, picked from the command line. Five probe flags each dump
 * facts about game prefabs, items, sounds, skills or one prefab to a text file under the BepInEx
 * root, set _abort to a reason and end. Only the first matching flag in the checked order runs.
 * Without a probe flag, the coroutine waits for a living local player, clears the area, builds a
 * promoted CharacterState and installs it as RethemePlugin.State. It then runs the test groups
 * chosen by OnlyGroups/Wants in a fixed order. Inline checks append Row results to _rows, and
 * larger groups are delegated to other scenario coroutines.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text.RegularExpressions;
using UnityEngine;
using BepInEx;
using HarmonyLib;
using Retheme.Core;

namespace Retheme.Plugin
{
    internal sealed partial class TestRunner : MonoBehaviour
    {
        /// <summary>
        /// Coroutine body; every wait is a yield, so game frames keep running between steps. Any
        /// early exit sets _abort to a human-readable reason before yield break, and normal
        /// completion leaves _abort untouched. The deadline parameter is not read in this method.
        /// </summary>
        private IEnumerator Scenarios(float deadline)
        {
            // Captured before the probes and the player wait; it is compared with
            // Player.m_localPlayer later to detect a respawned player.
            Player player = Player.m_localPlayer;
            MageConfig cfg = RethemePlugin.Config;
            // Array.IndexOf matches whole arguments exactly, so "-retheme-probe" does not fire
            // when only "-retheme-probe2" or "-retheme-probe3" is given.
            if (Array.IndexOf(Environment.GetCommandLineArgs(), "-retheme-probe") >= 0)
            {
                // Case-insensitive name filter for creature prefabs; only prefabs that also carry
                // a Character component are listed.
                Regex rx = new Regex("golem|surtling|ooze|blob|frost|ice|elem", RegexOptions.IgnoreCase);
                List<string> prefabLines = ZNetScene.instance.m_prefabs
                    .Where(p => p != null && rx.IsMatch(p.name) && p.GetComponent<Character>() != null)
                    .Select(p => { Character ch = p.GetComponent<Character>(); return p.name + " | " + ch.m_name + " | hp " +
                        ch.m_health + " | faction " + ch.m_faction + " | ai " +
                        (p.GetComponent<MonsterAI>() != null ? "Monster" : p.GetComponent<AnimalAI>() != null ? "Animal" : "other"); })
                    .OrderBy(s => s).ToList();
                // Lists every ObjectDB item whose name starts with "Staff" (any case) with its
                // attack projectile, burst settings, Eitr cost and elemental damages. The lambda
                // assumes each such item has an ItemDrop.
                IEnumerable<string> weaponLines = ObjectDB.instance.m_items
                    .Where(i => i != null && i.name.StartsWith("Staff", StringComparison.OrdinalIgnoreCase))
                    .Select(i => {
                        ItemDrop d = i.GetComponent<ItemDrop>();
                        Attack a = d.m_itemData.m_shared.m_attack;
                        return "ITEM " + i.name + " | projectile " + (a.m_attackProjectile != null ? a.m_attackProjectile.name : "none") +
                            " | projectiles " + a.m_projectiles + " | bursts " + a.m_projectileBursts + " | burstInterval " +
                            a.m_burstInterval + " | vel " + a.m_projectileVel + " | accuracy " + a.m_projectileAccuracy +
                            " | eitr " + a.m_attackEitr + " | frost " + d.m_itemData.m_shared.m_damages.m_frost +
                            " fire " + d.m_itemData.m_shared.m_damages.m_fire + " lightning " + d.m_itemData.m_shared.m_damages.m_lightning +
                            " | anim " + a.m_attackAnimation;
                    });
                // Staff lines are appended after the sorted creature lines, so only the creature
                // block is alphabetical.
                prefabLines.AddRange(weaponLines);
                // Matches effect prefabs whose name has an sfx_/vfx_/fx_ prefix followed anywhere
                // later by a frost or breakage word, e.g. "vfx_ice_shatter".
                Regex fx = new Regex("(sfx|vfx|fx)_.*(frost|ice|freez|frozen|crack|shatter|glass|break|snap)", RegexOptions.IgnoreCase);
                ZNetScene scene = ZNetScene.instance;
                // m_nonNetViewPrefabs is read by reflection through HarmonyLib's AccessTools, so
                // effect prefabs without a ZNetView are searched along with the networked
                // m_prefabs list.
                List<GameObject> extra = (List<GameObject>)AccessTools.Field(typeof(ZNetScene), "m_nonNetViewPrefabs").GetValue(scene);
                foreach (GameObject p in scene.m_prefabs.Concat(extra).Where(p => p != null && fx.IsMatch(p.name)))
                {
                    ParticleSystem[] ps = p.GetComponentsInChildren<ParticleSystem>(true);
                    prefabLines.Add("FX " + p.name + " | particleSystems " + ps.Length + " | looping " +
                        ps.Any(s => s.main.loop) + " | netview " + (p.GetComponent<ZNetView>() != null) +
                        " | lights " + p.GetComponentsInChildren<Light>(true).Length + " | timedDestruction " +
                        (p.GetComponent<TimedDestruction>() != null));
                }
                // Dumps every material on every renderer of the StoneGolem prefab, including
                // inactive children, with the shader's property names.
                foreach (Renderer r in ZNetScene.instance.GetPrefab("StoneGolem").GetComponentsInChildren<Renderer>(true))
                {
                    foreach (Material m in r.sharedMaterials.Where(m => m != null))
                    {
                        // Each shader property is tagged "(color)" or "(tex)" by its
                        // ShaderPropertyType; other types get no tag.
                        IEnumerable<string> props = Enumerable.Range(0, m.shader.GetPropertyCount())
                            .Select(i => m.shader.GetPropertyName(i) + (m.shader.GetPropertyType(i) == UnityEngine.Rendering.ShaderPropertyType.Color ? "(color)" : m.shader.GetPropertyType(i) == UnityEngine.Rendering.ShaderPropertyType.Texture ? "(tex)" : ""));
                        prefabLines.Add("MAT " + r.name + " | " + m.name + " | shader " + m.shader.name +
                            " | " + string.Join(" ", props));
                    }
                }
                // The whole report is written in one call and replaces any earlier
                // retheme-probe.txt.
                File.WriteAllLines(Path.Combine(BepInEx.Paths.BepInExRootPath, "retheme-probe.txt"), prefabLines);
                // No scenario runs on a probe pass; the reason string is all that marks the run as
                // a probe.
                _abort = "probe run (no scenarios)";
                yield break;
            }
            // Single-prefab dump mode; the prefab name comes from a "-retheme-prefab=NAME"
            // argument.
            if (Array.IndexOf(Environment.GetCommandLineArgs(), "-retheme-probe-prefab") >= 0)
            {
                // When ArgValue returns null (no such argument), BlobFrost is dumped.
                string name = ArgValue("-retheme-prefab=") ?? "BlobFrost";
                DumpPrefab(name);
                _abort = "prefab probe (no scenarios)";
                yield break;
            }
            // Sound probe: only prefabs whose name starts with "sfx_" (case-sensitive prefix) and
            // also matches the cue-word regex are reported.
            if (Array.IndexOf(Environment.GetCommandLineArgs(), "-retheme-probe3") >= 0)
            {
                ZNetScene scene = ZNetScene.instance;
                List<GameObject> extra = (List<GameObject>)AccessTools.Field(typeof(ZNetScene), "m_nonNetViewPrefabs").GetValue(scene);
                // Covers level-up, crafting, boss-death, UI and magic sound names. Each match
                // reports its AudioSources, whether any loop, clip names with lengths to one
                // decimal, and volumes.
                Regex rx = new Regex("level|skill|trophy|upgrade|craft|bell|chime|achiev|unlock|boss.*(death|dead)|gui|ui_|rune|magic|cast_end|ward|shield", RegexOptions.IgnoreCase);
                List<string> lines = scene.m_prefabs.Concat(extra)
                    .Where(p => p != null && p.name.StartsWith("sfx_") && rx.IsMatch(p.name))
                    .OrderBy(p => p.name)
                    .Select(p => {
                        AudioSource[] src = p.GetComponentsInChildren<AudioSource>(true);
                        return p.name + " | sources " + src.Length + " | loop " + src.Any(x => x.loop) +
                            " | clip " + string.Join(",", src.Where(x => x.clip != null).Select(x => x.clip.name + ":" + x.clip.length.ToString("0.0"))) +
                            " | vol " + string.Join(",", src.Select(x => x.volume.ToString("0.0")));
                    }).ToList();
                File.WriteAllLines(Path.Combine(BepInEx.Paths.BepInExRootPath, "retheme-probe3.txt"), lines);
                _abort = "probe3 run (no scenarios)";
                yield break;
            }
            // Multi-section probe. Each section starts with a "##" header, and the V3 and boss
            // sections spawn creatures and wait, so this probe takes several seconds of game time.
            if (Array.IndexOf(Environment.GetCommandLineArgs(), "-retheme-probe2") >= 0)
            {
                List<string> lines = new List<string>();
                ZNetScene scene = ZNetScene.instance;
                List<GameObject> extra = (List<GameObject>)AccessTools.Field(typeof(ZNetScene), "m_nonNetViewPrefabs").GetValue(scene);
                // Networked and non-networked prefabs combined once, null entries dropped, and
                // reused by the later name searches.
                List<GameObject> all = scene.m_prefabs.Concat(extra).Where(p => p != null).ToList();
                lines.Add("## V1 lightning items");
                foreach (GameObject item in ObjectDB.instance.m_items.Where(i => i != null))
                {
                    ItemDrop drop = item.GetComponent<ItemDrop>();
                    if (drop == null)
                    {
                        continue;
                    }
                    ItemDrop.ItemData.SharedData d = drop.m_itemData.m_shared;
                    // An item is listed when it deals lightning damage or its lowercased name
                    // contains "lightning"; both conditions must fail for it to be skipped.
                    if (d.m_damages.m_lightning <= 0 && !item.name.ToLower().Contains("lightning"))
                    {
                        continue;
                    }
                    Attack a = d.m_attack;
                    // The Projectile component is read only when the attack has a projectile
                    // prefab; otherwise the projectile columns print "-".
                    Projectile p = a.m_attackProjectile != null ? a.m_attackProjectile.GetComponent<Projectile>() : null;
                    lines.Add("ITEM " + item.name + " | lightning " + d.m_damages.m_lightning + " | projectile " +
                        (a.m_attackProjectile != null ? a.m_attackProjectile.name : "none") + " | hitFx " +
                        (p != null ? KeyOf(p.m_hitEffects) : "-") + " | spawnOnHit " + (p != null && p.m_spawnOnHit != null ? p.m_spawnOnHit.name : "-") +
                        " | startFx " + KeyOf(a.m_startEffect) + " | triggerFx " + KeyOf(a.m_triggerEffect) + " | hitTerrainFx " +
                        (p != null ? KeyOf(p.m_hitEffects) : "-"));
                }
                lines.Add("## V1 lightning-ish prefabs");
                // Matches "lightning", "lighting", thunder, shock and similar names in any case.
                Regex lrx = new Regex("light(n)?ing|thunder|shock|spark|electr|zap|eikthyr|storm", RegexOptions.IgnoreCase);
                foreach (GameObject p in all.Where(p => lrx.IsMatch(p.name)).OrderBy(p => p.name))
                {
                    lines.Add("PREFAB " + p.name + " | " + Describe(p));
                }
                lines.Add("## D18 spirit-like prefabs");
                Regex srx = new Regex("spirit|ghost|wraith|soul|wisp|spectre|specter|shade|banshee|north|draugr|fenring|vamp", RegexOptions.IgnoreCase);
                foreach (GameObject p in all.Where(p => srx.IsMatch(p.name)).OrderBy(p => p.name))
                {
                    Character c = p.GetComponent<Character>();
                    lines.Add("PREFAB " + p.name + " | character " + (c != null ? c.m_name + " hp " + c.m_health : "no") +
                        " | animators " + p.GetComponentsInChildren<Animator>(true).Length + " | renderers " +
                        p.GetComponentsInChildren<Renderer>(true).Length + " | " + Describe(p));
                }
                lines.Add("## all Character prefabs");
                // Only networked prefabs (scene.m_prefabs) are scanned here, each with its display
                // name and IsBoss flag.
                foreach (GameObject p in scene.m_prefabs.Where(p => p != null && p.GetComponent<Character>() != null).OrderBy(p => p.name))
                {
                    lines.Add("CHAR " + p.name + " | " + p.GetComponent<Character>().m_name + " | boss " + p.GetComponent<Character>().IsBoss());
                }
                lines.Add("## V2 skill-up cue");
                // Reflection scan of Skills, Player and Hud for fields and methods whose names
                // suggest a skill-up cue.
                foreach (Type owner in new[] { typeof(Skills), typeof(Player), typeof(Hud) })
                {
                    // Only instance fields, public or not, whose name contains "level" or "skill"
                    // and whose type is EffectList or GameObject are listed.
                    foreach (FieldInfo f in owner.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic).Where(f => Regex.IsMatch(f.Name, "level|skill", RegexOptions.IgnoreCase) && (f.FieldType == typeof(EffectList) || f.FieldType == typeof(GameObject))))
                    {
                        lines.Add("FIELD " + owner.Name + "." + f.Name + " : " + f.FieldType.Name +
                            (f.FieldType == typeof(EffectList) ? " (instance value read below)" : ""));
                    }
                    // DeclaredOnly keeps inherited methods out, so each type reports only its own
                    // level-up style methods.
                    foreach (MethodInfo m in owner.GetMethods(BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.DeclaredOnly).Where(m => Regex.IsMatch(m.Name, "levelup|skillup|onskill", RegexOptions.IgnoreCase)))
                    {
                        lines.Add("METHOD " + owner.Name + "." + m.Name + "(" + string.Join(", ", m.GetParameters().Select(x => x.ParameterType.Name + " " + x.Name)) + ")");
                    }
                }
                // Reads the player's private m_skillLevelupEffects list; the as-cast yields null
                // when the field is missing or of another type. The line is built inside Safe.
                lines.Add(Safe(() => "Player.m_skillLevelupEffects (cfg): " + KeyOf(AccessTools.Field(typeof(Player), "m_skillLevelupEffects")?.GetValue(player) as EffectList)));
                lines.Add(Safe(() => "Skills.m_levelUpOwner and m_levelUpEffect (instance): " + KeyOf(typeof(Skills).GetField("m_levelUpEffect")?.GetValue(player.GetSkills()) as EffectList)));
                foreach (GameObject p in all.Where(p => Regex.IsMatch(p.name, "skill|levelup|level_up", RegexOptions.IgnoreCase)).OrderBy(p => p.name))
                {
                    lines.Add("PREFAB " + p.name + " | " + Describe(p));
                }
                lines.Add("## V3 Elemental Magic scaling");
                // Damage is sampled at Elemental Magic skill 0, 50 and 100.
                float[] levels = new[] { 0f, 50f, 100f };
                for (int i = 0; i < levels.Length; i++)
                {
                    float lvl = levels[i];
                    Skills sk = player.GetSkills();
                    // The skill is reset before each sample so the raise to lvl is absolute rather
                    // than cumulative; at level 0 no raise is made.
                    sk.CheatResetSkill("ElementalMagic");
                    if (lvl > 0)
                    {
                        sk.CheatRaiseSkill("ElementalMagic", lvl);
                    }
                    // A fresh target is spawned per sample and given 1 s to initialise before it
                    // is hit.
                    GameObject target = SpawnPrefab(player, "Troll", out _);
                    yield return new WaitForSeconds(1f);
                    Character tc = target != null ? target.GetComponent<Character>() : null;
                    if (tc == null)
                    {
                        lines.Add("skill " + lvl + ": no boar");
                        continue;
                    }
                    float before = tc.GetHealth();
                    // Builds a hit of 30 fire tagged with the ElementalMagic skill and the player
                    // as attacker. The reported damage is hpBefore minus health 0.7 s after the
                    // hit, e.g. 30 fire leaving a 600 hp target at 575 reports 25.00.
                    HitData h = new HitData { m_point = tc.GetCenterPoint(), m_dir = Vector3.forward, m_skill = Skills.SkillType.ElementalMagic, m_attacker = player.GetZDOID() };
                    h.m_damage.m_fire = 30f;
                    tc.Damage(h);
                    yield return new WaitForSeconds(0.7f);
                    // GetSkillFactor is logged next to the damage so the two can be compared
                    // across the three skill levels.
                    lines.Add("skill " + lvl + ": GetSkillFactor " + player.GetSkillFactor(Skills.SkillType.ElementalMagic).ToString("0.000") +
                        " | target " + tc.name + " maxHp " + tc.GetMaxHealth() + " hpBefore " + before.ToString("0.0") +
                        " | 30 fire dealt " + (before - tc.GetHealth()).ToString("0.00"));
                    // Destroyed through ZNetScene so the networked object is removed, not just the
                    // local GameObject.
                    ZNetScene.instance.Destroy(target);
                    target = null;
                    tc = null;
                }
                // Resets the raised skill so the probe leaves the player at skill 0.
                player.GetSkills().CheatResetSkill("ElementalMagic");
                lines.Add("## ModifySpeed on bosses");
                string[] bosses = new[] { "Boar", "Eikthyr" };
                for (int i = 0; i < bosses.Length; i++)
                {
                    string name = bosses[i];
                    GameObject target = SpawnPrefab(player, name, out _);
                    yield return new WaitForSeconds(0.5f);
                    Character tc = target != null ? target.GetComponent<Character>() : null;
                    if (tc == null)
                    {
                        lines.Add(name + ": not spawned");
                        continue;
                    }
                    SEMan sem = tc.GetSEMan();
                    // Collects, by reflection, every method declared on SEMan whose name contains
                    // "Speed" and prints each with its parameter types.
                    List<MethodInfo> speedish = AccessTools.GetDeclaredMethods(typeof(SEMan)).Where(m => m.Name.Contains("Speed")).ToList();
                    lines.Add(name + ": SEMan speed methods = " + string.Join("; ", speedish.Select(m => m.Name + "(" + string.Join(", ", m.GetParameters().Select(x => x.ParameterType.Name)) + ")")));
                    lines.Add(Safe(() => name + ": moveVelocity " + tc.GetVelocity() + " controller " + (tc.GetMoveDir()) + " speed " + tc.m_speed));
                    // A method is invoked only when it takes no parameters or exactly one float,
                    // which gets 1f; any other signature reports "n/a". Each call is built inside
                    // Safe.
                    foreach (MethodInfo m in speedish)
                    {
                        lines.Add(Safe(() => name + ": " + m.Name + ": " + (m.GetParameters().Length == 0
                            ? m.Invoke(sem, null)?.ToString()
                            : m.GetParameters().Length == 1 && m.GetParameters()[0].ParameterType == typeof(float)
                                ? m.Invoke(sem, new object[] { 1f })?.ToString()
                                : "n/a")));
                    }
                    lines.Add(Safe(() => name + ": ApplyModifyers..."));
                    ZNetScene.instance.Destroy(target);
                    target = null;
                    tc = null;
                }
                File.WriteAllLines(Path.Combine(BepInEx.Paths.BepInExRootPath, "retheme-probe2.txt"), lines);
                _abort = "probe2 run (no scenarios)";
                yield break;
            }
            if (Array.IndexOf(Environment.GetCommandLineArgs(), "-retheme-probe4") >= 0)
            {
                // Probe 4 compares a live networked FallenWarrior with a locally instantiated copy
                // stripped down to its visual parts.
                GameObject prefab = ZNetScene.instance.GetPrefab("FallenWarrior");
                List<string> lines = new List<string>();
                // With no such prefab the probe still writes its file, holding just the not-found
                // line, before ending.
                if (prefab == null)
                {
                    lines.Add("FallenWarrior prefab not found");
                    File.WriteAllLines(Path.Combine(BepInEx.Paths.BepInExRootPath, "retheme-probe4.txt"), lines);
                    _abort = "probe4 run";
                    yield break;
                }
                lines.Add("## FallenWarrior prefab");
                lines.Add(SafeLine(() => Dump(prefab)));
                Character ch0 = prefab.GetComponent<Character>();
                // Reads the prefab's own transform, not a spawned instance.
                lines.Add(SafeLine(() => "Sync eyes: eye " + new Vector3(ch0.transform.position.x, ch0.transform.position.y, ch0.transform.position.z)));
                lines.Add(SafeLine(() => "eye local " + JsonUtility.ToJson(ch0.transform.InverseTransformPoint(ch0.transform.TransformPoint(new Vector3(0f, 1f, 0.5f))))));
                lines.Add(SafeLine(() => "ZNetView vis? " + Safe(() => prefab.GetComponent<VisEquipment>() != null ? "yes" : "no")));
                // Reads ZNetView's private m_loadedData on the prefab by reflection; the unboxing
                // cast sits inside Safe.
                lines.Add(SafeLine(() => "ZNetView loaded " + Safe(() => ((bool)typeof(ZNetView).GetField("m_loadedData", BindingFlags.Instance | BindingFlags.NonPublic)?.GetValue(prefab.GetComponent<ZNetView>())).ToString())));
                // The live instance is spawned normally; the copy below is placed 6 m ahead of and
                // 2.5 m to the right of the player, facing back toward the player.
                GameObject live = SpawnPrefab(player, "FallenWarrior", out _);
                Vector3 fwd = player.transform.forward;
                Vector3 onGround = player.transform.position + fwd * 6f + player.transform.right * 2.5f;
                // The current global flag is saved so the finally block can put back whatever
                // value it had, not just false.
                bool prev = ZNetView.m_forceDisableInit;
                GameObject copy = null;
                // While this flag is set, ZNetView initialisation is skipped for objects
                // instantiated in the try block, so the copy is not registered as a networked
                // object. The finally block restores the flag even if Instantiate throws.
                ZNetView.m_forceDisableInit = true;
                try
                {
                    copy = UnityEngine.Object.Instantiate(prefab, onGround, Quaternion.LookRotation(-fwd));
                }
                finally
                {
                    ZNetView.m_forceDisableInit = prev;
                }
                lines.Add("## stripped copy");
                if (copy != null)
                {
                    // Four removal passes, each re-collecting the surviving components. Unity
                    // refuses to destroy a component another component still requires, so the
                    // dependents must go first. VisEquipment is kept, and a failed destroy is
                    // ignored.
                    for (int pass = 0; pass < 4; pass++)
                    {
                        foreach (MonoBehaviour c in copy.GetComponentsInChildren<MonoBehaviour>(true).Where(m => m != null && m.GetType().Name != "VisEquipment").ToList())
                        {
                            try { UnityEngine.Object.DestroyImmediate(c); } catch { }
                        }
                    }
                    // Physics components are removed after the scripts, leaving the copy with only
                    // transforms, renderers, the animator and VisEquipment.
                    foreach (Rigidbody r in copy.GetComponentsInChildren<Rigidbody>(true))
                    {
                        try { UnityEngine.Object.DestroyImmediate(r); } catch { }
                    }
                    foreach (Collider k in copy.GetComponentsInChildren<Collider>(true))
                    {
                        try { UnityEngine.Object.DestroyImmediate(k); } catch { }
                    }
                    lines.Add(SafeLine(() => "copy remaining components: " + string.Join(", ", copy.GetComponentsInChildren<Component>(true).Select(c => c.GetType().Name).ToList())));
                    // GetComponentInChildren without the true flag finds only an Animator on an
                    // active object.
                    Animator anim = copy.GetComponentInChildren<Animator>();
                    yield return new WaitForSeconds(1f);
                    // normalizedTime is sampled 1 s apart. A t1 greater than t0 means the animator
                    // keeps running with no scripts driving it; -1 marks a copy without an active
                    // Animator.
                    float t0 = anim != null ? anim.GetCurrentAnimatorStateInfo(0).normalizedTime : -1f;
                    yield return new WaitForSeconds(1f);
                    lines.Add(SafeLine(() => "copy anim t0 " + t0.ToString("0.000") + " t1 " + (anim != null ? anim.GetCurrentAnimatorStateInfo(0).normalizedTime : -1f).ToString("0.000") +
                        " state " + Safe(() => anim.GetCurrentAnimatorStateInfo(0).shortNameHash + " name " + anim.GetCurrentAnimatorClipInfo(0).Select(c => c.clip.name).FirstOrDefault()) +
                        " speed " + (anim != null ? anim.speed.ToString("0.00") : "-")));
                }
                else
                {
                    lines.Add("copy failed");
                }
                lines.Add(SafeLine(() => "live: GetAnimator frozen test 2 s later"));
                // The file is written before the 25 s hold, so the report exists even if the run
                // is cut short during the hold.
                File.WriteAllLines(Path.Combine(BepInEx.Paths.BepInExRootPath, "retheme-probe4.txt"), lines);
                RethemePlugin.Logger.LogInfo("[probe4] written; holding the copies on screen for 25 s");
                // Keeps both figures in view for visual comparison.
                yield return new WaitForSeconds(25f);
                if (copy != null)
                {
                    // The copy was created with Object.Instantiate outside the network, so plain
                    // Destroy removes it; the live one goes through ZNetScene.
                    UnityEngine.Object.Destroy(copy);
                }
                if (live != null)
                {
                    ZNetScene.instance.Destroy(live);
                }
                _abort = "probe4 run (no scenarios)";
                yield break;
            }
            // Waits in 0.5 s steps, at most 120 steps, for a local player that exists, is alive
            // and is not in a cutscene.
            float waited = 0f;
            while (waited < 60f && (Player.m_localPlayer == null || Player.m_localPlayer.IsDead() || Player.m_localPlayer.InCutscene()))
            {
                yield return new WaitForSeconds(0.5f);
                waited += 0.5f;
            }
            // The captured player can be stale if a respawn created a new Player during the wait.
            // The new one then gets 1 s to settle, and a null m_localPlayer also takes this
            // branch.
            if (Player.m_localPlayer != player)
            {
                RethemePlugin.Logger.LogInfo("[test] local player was replaced during load (respawn); using the new one");
                player = Player.m_localPlayer;
                yield return new WaitForSeconds(1f);
            }
            // Reached when the 60 s wait ended without any local player; a dead or cutscene player
            // still passes this check.
            if (player == null)
            {
                _abort = "no living local player after 60 s";
                yield break;
            }
            // God mode keeps the test player alive through spawned enemies and their hits.
            player.SetGodMode(true);
            player.UnequipAllItems();
            player.GetInventory().RemoveAll();
            // Turns off natural spawning, then removes clutter and pets so scenarios start from an
            // empty area.
            NoNaturalSpawns = true;
            ClearClutter();
            ClearPet();
            PetManager.PurgeStrays();
            // Every non-player Character is destroyed through ZNetScene. The list is materialised
            // with ToList first, so the destroy loop doesn't run over GetAllCharacters itself.
            foreach (Character extra in global::Character.GetAllCharacters().Where(c => c != null && c != player && !(c is Player)).ToList())
            {
                ZNetScene.instance.Destroy(extra.gameObject);
            }
            // Only other players can survive the purge above; any within 40 m are logged as a
            // warning and the run continues.
            List<Character> nearby = global::Character.GetAllCharacters().Where(c => c != null && c != player && c.transform != null && Vector3.Distance(c.transform.position, player.transform.position) < 40f).ToList();
            if (nearby.Count > 0)
            {
                RethemePlugin.Logger.LogWarning("[test] " + nearby.Count + " other creature(s) within 40 m may disturb the scenarios: " + string.Join(", ", nearby.Select(c => c.m_name + " at " + Vector3.Distance(c.transform.position, player.transform.position).ToString("0.0") + " m")));
            }
            // A standalone CharacterState built from the config, promoted twice with a trophy set
            // taken from cfg.PromotionTrophies.
            CharacterState state = new CharacterState(cfg, null);
            FakeInventory trophies = new FakeInventory(cfg.PromotionTrophies);
            // Each promotion attempt follows the same XP grant. A failed Promote stops the run,
            // since no later scenario has a valid promoted state to use.
            state.GrantCombatXp(268435455);
            CommandResult p1 = state.Promote(trophies);
            if (!p1.Ok)
            {
                _abort = "could not build test state (first promotion failed)";
                yield break;
            }
            state.GrantCombatXp(268435455);
            CommandResult p2 = state.Promote(trophies);
            if (!p2.Ok)
            {
                _abort = "could not build test state (second promotion failed)";
                yield break;
            }
            state.GrantCombatXp(268435455);
            // Forces level 20 and a maximal progress value on top of the two promotions, so later
            // checks run on a high-level character.
            state.SetProgressForTesting(20, long.MaxValue);
            // Installs the test state globally; later groups reinstall this same object before
            // they run.
            RethemePlugin.State = state;
            RethemePlugin.Logger.LogInfo("[test] state: level " + state.Level + ", rank " + state.Mage.Rank);
            // Gives consumers of RethemePlugin.State time to pick up the new state before the
            // first check.
            yield return new WaitForSeconds(1.5f);
            // "uiprobe", "shots" and "runes" are exclusive modes. Each opens or renders UI, runs
            // one dump, and ends without setting _abort or adding rows.
            if (ArgValue("-retheme-only=") == "uiprobe")
            {
                InventoryGui.instance?.Show(null);
                yield return new WaitForSeconds(2f);
                UiProbe.Dump();
                yield break;
            }
            // Opens the inventory, then logs sprites and runs the screenshot coroutine, waiting
            // for it to finish.
            if (ArgValue("-retheme-only=") == "shots")
            {
                yield return new WaitForSeconds(1f);
                InventoryGui.instance?.Show(null);
                yield return new WaitForSeconds(1f);
                UiSpriteLog.Run();
                yield return UiShots.Run();
                yield break;
            }
            if (ArgValue("-retheme-only=") == "runes")
            {
                yield return new WaitForSeconds(1f);
                yield return UiRuneSheet.Run();
                yield break;
            }
            // Null means no group filter (Wants is expected to accept every group); a "?" entry
            // marks an unknown group name and aborts with the valid list.
            HashSet<string>? only = OnlyGroups();
            if (only != null && only.Contains("?"))
            {
                _abort = "unknown test group; valid: " + string.Join(", ", AllGroups) + ", smoke";
                yield break;
            }
            // Bolt checks are split into three blocks, and the p5, tier30 and p6 groups run
            // between the second and third, so with no filter the order is bolt specs, bolt
            // launch, p5, tier30, p6, then frost/lightning bolts.
            if (Wants(only, "bolt"))
            {
                // Each Spec gives a name, expected damage, expected Eitr spent and a manual check.
                // Caster is 24 x 1.20 = 28.8; the armed Free Cast case is 28.8 x 1.30 = 37.44 at
                // cost 0.
                Spec[] specs = new[]
                {
                    new Spec("Baseline (no tier-1 or tier-15 talent)", 24f, 8f, "Clear both choices in the spellbook, press G, read the [bolt] line and Eitr bar"),
                    new Spec("Caster", 24f * 1.20f, 8f, "Pick Caster, press G, read the [bolt] line and Eitr bar"){ Tier1 = "caster" },
                    new Spec("Caster + Spell Echo (cast itself unchanged)", 24f * 1.20f, 8f, "Pick Caster + Spell Echo, press G, read the [bolt] line and Eitr bar"){ Tier1 = "caster", Tier15 = "potency" },
                    new Spec("Caster + Free Cast (armed cast free, +30%)", 37.44f, 0f, "Pick Caster + Free Cast, press G once, read the [bolt] line and Eitr bar"){ Tier1 = "caster", Tier15 = "flow" },
                    new Spec("Conjurer + Pack Echo (bolt unchanged)", 24f, 8f, "Pick Conjurer + Pack Echo, press G, read the [bolt] line and Eitr bar"){ Tier1 = "conjurer", Tier15 = "pack_echo" },
                };
                foreach (Spec spec in specs)
                {
                    // Tier 1 and tier 15 choices are cleared for every spec, so the previous
                    // spec's talents never carry over.
                    state.Mage.Choices.Remove(1);
                    state.Mage.Choices.Remove(15);
                    bool ok = true;
                    foreach ((int tier, string id) in new[] { (1, spec.Tier1), (15, spec.Tier15) })
                    {
                        if (id == null) continue;
                        // A null Tier1 or Tier15 skips that tier. A refused selection adds a
                        // failing row with the reason and skips the cast for this spec.
                        CommandResult r = state.SelectTalent(tier, id, true);
                        if (!r.Ok)
                        {
                            _rows.Add(new Row { Scenario = spec.Name, Manual = spec.Manual, Expected = "talent selectable", Observed = "SelectTalent(" + tier + ", " + id + ") failed: " + r.Reason });
                            ok = false; break;
                        }
                    }
                    if (!ok) continue;
                    // Large Eitr top-up and a cooldown reset so the cast can't be refused for cost
                    // or cooldown; the Free Cast state is reset for every spec.
                    player.AddEitr(10000f);
                    BasicBolt.ResetCooldown();
                    Spells.FreeCast.Reset();
                    // Only the Free Cast spec arms the free cast, so its expected cost is 0 while
                    // the others expect 8.
                    if (spec.Tier15 == "flow")
                    {
                        Spells.FreeCast.Arm();
                    }
                    yield return new WaitForSeconds(0.5f);
                    // Pool read right before casting; the difference after 0.3 s is compared with
                    // spec.Cost.
                    float eitr = player.GetEitr();
                    BasicBolt.TryCast(player, cfg);
                    yield return new WaitForSeconds(0.3f);
                    // The Eitr spent by the cast: the pool read
                    // before casting minus the pool 0.3 s later. A Caster spec expects 8.
                    float spent = eitr - player.GetEitr();
                    (float Damage, string Element, int Shards)? cast = BasicBolt.Last;
                    // Damage must match within 0.05 and cost within 0.3. E.g. a Caster cast
                    // reporting 28.8 damage and 7.9 spent passes, while 8.4 spent fails.
                    bool damageOk = cast.HasValue && Mathf.Abs(cast.Value.Damage - spec.Damage) < 0.05f;
                    bool costOk = Mathf.Abs(spent - spec.Cost) < 0.3f;
                    _rows.Add(new Row
                    {
                        Scenario = spec.Name, Manual = spec.Manual,
                        Expected = "damage " + spec.Damage.ToString("0.##") + ", Eitr spent " + spec.Cost.ToString("0.##"),
                        Observed = cast.HasValue ? "damage " + cast.Value.Damage.ToString("0.##") + ", Eitr spent " + spent.ToString("0.##") + " (element " + cast.Value.Element + ")" : "no cast recorded",
                        Pass = damageOk && costOk,
                    });
                }
            }
            // Launch check: caster with the tier-5 fire choice and no tier-30 choice, then one
            // cast whose projectile is followed frame by frame.
            if (Wants(only, "bolt"))
            {
                Select(state, 1, "caster");
                Select(state, 5, "fire");
                state.Mage.Choices.Remove(30);
                player.AddEitr(10000f);
                BasicBolt.ResetCooldown();
                yield return new WaitForSeconds(0.4f);
                BasicBolt.TryCast(player, cfg);
                // The launched object is held so its position can be tracked; the loop stops early
                // if it is destroyed.
                GameObject created = BasicBolt.LastLaunched;
                List<string> frames = new List<string>();
                Vector3 eyeAtLaunch = player.GetEyePoint();
                Vector3 bodyAtLaunch = player.GetCenterPoint();
                float movedAfter = -1f;
                // When no projectile was recorded, the origin falls back to Vector3.zero and the
                // tracking loop runs zero times.
                Vector3 originAtLaunch = (created != null ? created.transform.position : Vector3.zero);
                // Tracks up to 12 frames and logs elapsed time and distance for the first 6.
                for (int i = 0; i < 12 && created != null; i++)
                {
                    yield return null;
                    if (created == null)
                    {
                        break;
                    }
                    float moved = Vector3.Distance(created.transform.position, originAtLaunch);
                    // movedAfter keeps the launch-relative time of the first frame where the bolt
                    // is more than 0.05 m from its spawn point; -1 means it never moved.
                    if (movedAfter < 0f && moved > 0.05f)
                    {
                        movedAfter = Time.time - BasicBolt.LastLaunchTime;
                    }
                    if (i < 6)
                    {
                        frames.Add((Time.time - BasicBolt.LastLaunchTime).ToString("0.000") + "s:" + moved.ToString("0.00") + "m");
                    }
                }
                // Spawn point distances from body centre, right hand and eye are reported. Only
                // the hand distance is part of the pass test.
                float fromBody = Vector3.Distance(BasicBolt.LastLaunchOrigin, bodyAtLaunch);
                Transform handTransform = player.GetComponent<VisEquipment>()?.m_rightHand;
                // With no VisEquipment or right-hand transform the distance is 99, which fails the
                // 0.5 m bound.
                float fromHand = handTransform != null ? Vector3.Distance(BasicBolt.LastLaunchOrigin, handTransform.position) : 99f;
                // Passes when movement begins within 0.05 s of launch and the spawn is under 0.5 m
                // from the hand.
                AddRow("Bolt leaves the casting hand and moves from its first frame", "Press G and watch the ball leave the hand",
                    "spawned within 0.5 m of the right hand, moving from the first frame",
                    "first movement after " + movedAfter.ToString("0.000") + " s; spawn " + fromHand.ToString("0.00") +
                    " m from hand, " + fromBody.ToString("0.00") + " m from body centre, " +
                    Vector3.Distance(BasicBolt.LastLaunchOrigin, eyeAtLaunch).ToString("0.00") + " m from eye; frames " + string.Join(" ", frames),
                    movedAfter >= 0f && movedAfter < 0.05f && fromHand < 0.5f);
                created = null;
                frames = null;
            }
            // Each delegated group is run to completion via yield return before the next starts.
            if (Wants(only, "p5"))
            {
                yield return TierFifteenScenario(player, state, cfg);
            }
            if (Wants(only, "tier30"))
            {
                yield return Tier30Scenario(player, state, cfg);
            }
            if (Wants(only, "p6"))
            {
                yield return PackagingRows();
                yield return BulwarkStowRows(player, state, cfg);
                yield return ConjurerScenario(player, state, cfg);
            }
            if (Wants(only, "bolt"))
            {
                // Tier 1 and 15 are cleared and the frost element picked before casting.
                Select(state, 1, null);
                Select(state, 15, null);
                Select(state, 5, "frost");
                player.AddEitr(10000f);
                BasicBolt.ResetCooldown();
                yield return new WaitForSeconds(0.5f);
                // Fixed40() is handed to ChillSystem.UseRolls just before the frost cast.
                ChillSystem.UseRolls(Fixed40());
                BasicBolt.TryCast(player, cfg);
                yield return new WaitForSeconds(0.8f);
                (float Damage, string Element, int Shards)? frost = BasicBolt.Last;
                _rows.Add(new Row
                {
                    Scenario = "Frost bolt fires a 3-shard volley",
                    Manual = "Pick frost, press G, count the ice shards, read the [bolt] line",
                    Expected = "3 shards, " + cfg.BoltDamage.ToString("0.#") + " total damage, frost",
                    Observed = !frost.HasValue ? "no cast recorded" :
                        frost.Value.Shards + " shards, " + frost.Value.Damage.ToString("0.#") + " total, " + frost.Value.Element,
                    Pass = frost.HasValue && frost.Value.Shards == cfg.FrostShards && Near(frost.Value.Damage, cfg.BoltDamage, 0.05f) &&
                        frost.Value.Element == "frost",
                });
                Select(state, 5, null);
                // The tier-5 choice is cleared first, then lightning is selected.
                Select(state, 5, "lightning");
                player.AddEitr(10000f);
                BasicBolt.ResetCooldown();
                yield return new WaitForSeconds(0.5f);
                BasicBolt.TryCast(player, cfg);
                bool seen = false;
                // Polls up to 20 frames for any live Projectile whose name starts with
                // staff_lightning_projectile, stopping at the first sighting.
                for (int i = 0; i < 20 && !seen; i++)
                {
                    seen = UnityEngine.Object.FindObjectsOfType<Projectile>().Any(pj => pj.name.StartsWith("staff_lightning_projectile"));
                    if (!seen)
                    {
                        yield return null;
                    }
                }
                (float Damage, string Element, int Shards)? cast = BasicBolt.Last;
                // Last is read before this wait, so the reported cast is this lightning bolt's;
                // the 2 s lets the bolt finish before the next group.
                yield return new WaitForSeconds(2f);
                _rows.Add(new Row
                {
                    Scenario = "Lightning bolt uses the stock lightning projectile",
                    Manual = "Pick lightning, press G, watch the bolt (blue-white, not a fireball) and its impact",
                    Expected = "carrier staff_lightning_projectile in flight, " + cfg.BoltDamage.ToString("0.#") + " lightning damage",
                    Observed = "carrier " + BasicBolt.LastCarrier + ", in flight " + seen + ", " +
                        (cast.HasValue ? cast.Value.Damage.ToString("0.#") + " " + cast.Value.Element : "no cast"),
                    Pass = BasicBolt.LastCarrier == "staff_lightning_projectile" && seen && cast.HasValue &&
                        cast.Value.Element == "lightning" && Near(cast.Value.Damage, cfg.BoltDamage, 0.05f),
                });
                Select(state, 5, null);
                cast = null;
            }
            // Effects group: reward cues, lance beam lifetime and per-element impact effects.
            if (Wants(only, "fx"))
            {
                FieldInfo levelFx = AccessTools.Field(typeof(Player), "m_skillLevelupEffects");
                EffectList eff = levelFx?.GetValue(player) as EffectList;
                // The level cue counts as present when the player's private level-up EffectList
                // has at least one effect prefab.
                bool levelVisual = eff != null && eff.m_effectPrefabs != null && eff.m_effectPrefabs.Length > 0;
                bool masteryFound = RewardCues.Find("sfx_cooking_station_done") != null;
                bool promotionFound = RewardCues.Find("sfx_gui_craftitem_forge_end") != null;
                string error = "";
                try
                {
                    // Plays the three cues in order, so RewardCues.Last should read "Promotion"
                    // afterwards; an exception stops the loop and its message is reported.
                    foreach (RewardCues.Cue cue in new[] { RewardCues.Cue.Level, RewardCues.Cue.Mastery, RewardCues.Cue.Promotion })
                    {
                        RewardCues.Play(player, cue);
                    }
                }
                catch (Exception ex)
                {
                    error = ex.Message;
                }
                yield return new WaitForSeconds(0.3f);
                _rows.Add(new Row
                {
                    Scenario = "Reward cues resolve and play",
                    Manual = "Level up, earn a mastery point, get promoted: one short sound each (listening check)",
                    Expected = "level list, mastery and promotion sounds all resolve; cues play without error",
                    Observed = "level list " + levelVisual + ", mastery sfx " + masteryFound + ", promotion sfx " + promotionFound +
                        ", last cue " + RewardCues.Last + ", error [" + error + "]",
                    Pass = levelVisual && masteryFound && promotionFound && error == "" && RewardCues.Last == "Promotion",
                });
                // Captured before the lance casts, then the lance talent is selected on top of
                // Caster.
                bool shaderFound = LanceBeam.ShaderFound;
                Select(state, 1, "caster");
                Select(state, 20, "prismatic_lance");
                player.AddEitr(10000f);
                int live = 0;
                // Nine casts on consecutive frames with cooldowns reset each time; the maximum
                // LiveCount seen must stay between 1 and 6.
                for (int i = 0; i < 9; i++)
                {
                    Spells.ResetCooldowns();
                    Spells.CastLance(player);
                    live = Mathf.Max(live, LanceBeam.LiveCount);
                    yield return null;
                }
                yield return new WaitForSeconds(0.6f);
                // After 0.6 s every beam must be gone (count 0) for the row to pass.
                int after = LanceBeam.LiveCount;
                _rows.Add(new Row
                {
                    Scenario = "Lance beam appears, stays bounded and disappears",
                    Manual = "Cast Prismatic Lance (J): a three-colour streak for a quarter second",
                    Expected = "shader found, 1 to 6 beams live while casting 9 times, 0 after 0.6 s",
                    Observed = "shader " + shaderFound + ", max live " + live + ", after " + after,
                    Pass = shaderFound && live >= 1 && live <= 6 && after == 0,
                });
                // FxNames gives each element's effect names as one string; the row needs all three
                // non-empty and pairwise different.
                string fireFx = null, frostFx = null, lightningFx = null, burstError = "";
                Select(state, 20, null);
                fireFx = Spells.FxNames("fire");
                frostFx = Spells.FxNames("frost");
                lightningFx = Spells.FxNames("lightning");
                Vector3 burstAt = player.transform.position + player.transform.forward * 6f;
                try
                {
                    // Includes null and an unknown element name. An exception from any variant
                    // stops the loop and its message fails the row.
                    foreach (string burstElement in new[] { "fire", "frost", "lightning", "prismatic", null, "nonsense" })
                    {
                        Spells.PlayEffect(burstAt, burstElement, 1f);
                    }
                }
                catch (Exception ex)
                {
                    burstError = ex.Message;
                }
                yield return new WaitForSeconds(0.5f);
                _rows.Add(new Row
                {
                    Scenario = "Burst/Lance/Convergence impacts are per element",
                    Manual = "Cast Burst in fire, frost and lightning, then Lance and Convergence; each impact should look like its element",
                    Expected = "three distinct non-empty effect sets; all variants play without error",
                    Observed = "fire [" + fireFx + "] frost [" + frostFx + "] lightning [" + lightningFx + "] error [" + burstError + "]",
                    Pass = fireFx.Length > 0 && frostFx.Length > 0 && lightningFx.Length > 0 && fireFx != frostFx && frostFx != lightningFx && fireFx != lightningFx && burstError == "",
                });
            }
            if (Wants(only, "area"))
            {
                yield return PrismaticAndArea(player, state, cfg);
            }
            if (Wants(only, "chill"))
            {
                yield return ChillScenarios(player, state, cfg);
            }
            if (Wants(only, "shock"))
            {
                yield return ShockScenarios(player, state, cfg);
            }
            if (Wants(only, "pet"))
            {
                yield return CompanionScenarios(player, state, cfg);
            }
            if (Wants(only, "petqa"))
            {
                yield return PetQaScenarios(player, state, cfg);
            }
            // Tier 1 and 15 are cleared so only the Eitr Flow ranks change the regen read below.
            if (Wants(only, "mastery"))
            {
                state.Mage.Choices.Remove(1);
                state.Mage.Choices.Remove(15);
                // Ranks are written straight into Spent; each 0.3 s wait gives the game time to
                // apply the new value before m_eiterRegen is read.
                state.Mage.Spent["eitr_flow"] = 0;
                yield return new WaitForSeconds(0.3f);
                float before = player.m_eiterRegen;
                state.Mage.Spent["eitr_flow"] = 3;
                yield return new WaitForSeconds(0.3f);
                float after = player.m_eiterRegen;
                state.Mage.Spent["eitr_flow"] = 0;
                // Three ranks must scale base regen by 1.13125 within 0.0005, e.g. base 1.0
                // expects 1.13125.
                _rows.Add(new Row
                {
                    Scenario = "Eitr Flow mastery (3 ranks)",
                    Manual = "Buy 3 ranks in the Mastery tab, drain Eitr, time how fast it refills against before",
                    Expected = "regen " + (before * 1.13125f).ToString("0.####") + " (base " + before.ToString("0.####") + " x " + 1.13125f.ToString("0.####") + ")",
                    Observed = "regen " + after.ToString("0.####"),
                    Pass = Mathf.Abs(after - before * 1.13125f) < 0.0005f,
                });
                // Six ranks for the Free Cast chance check; the non-Flow-Caster chance must stay
                // at cfg.FreeCastChance whatever the rank.
                state.Mage.Spent["eitr_flow"] = 6;
                double withFlow = FreeCastMath.Chance(cfg, flowCaster: true, eitrFlowRanks: state.Mage.Spent["eitr_flow"]);
                double noFlow = FreeCastMath.Chance(cfg, flowCaster: false, eitrFlowRanks: state.Mage.Spent["eitr_flow"]);
                state.Mage.Spent["eitr_flow"] = 0;
                double rank0 = FreeCastMath.Chance(cfg, flowCaster: true, eitrFlowRanks: state.Mage.Spent["eitr_flow"]);
                string tip = MasteryText.Tooltip("eitr_flow", 2, state.Mage.Rank, pointsAvailable: 1, cfg, flowCaster: true);
                // Expected rank-6 chance is the base chance plus MasteryRamp.Units(6) times the
                // per-rank increment; all comparisons use 1e-6.
                double expected = cfg.FreeCastChance + MasteryRamp.Units(6) * cfg.EitrFlowFreeCastChancePerRank;
                _rows.Add(new Row
                {
                    Scenario = "Eitr Flow raises Free Cast chance (Flow Caster)",
                    Manual = "Pick Caster + Flow, read the Eitr Flow tooltip in the Mastery tab; it names the chance",
                    Expected = "rank 0 " + cfg.FreeCastChance.ToString("P0") + ", rank 6 " + expected.ToString("P0") + ", non-Flow-Caster unchanged, tooltip mentions Free Cast chance",
                    Observed = "rank 0 " + rank0.ToString("P0") + ", rank 6 " + withFlow.ToString("P0") + ", no-Flow " + noFlow.ToString("P0") + ", tooltip has chance " + tip.Contains("Free Cast chance"),
                    Pass = Math.Abs(rank0 - cfg.FreeCastChance) < 1e-6 && Math.Abs(withFlow - expected) < 1e-6 && Math.Abs(noFlow - cfg.FreeCastChance) < 1e-6 && tip.Contains("Free Cast chance"),
                });
            }
            // Checks the HUD strip metal at each rank: one probe state per entry of
            // cfg.RankCeilings.
            if (Wants(only, "mastery"))
            {
                CharacterState prev = RethemePlugin.State;
                List<string> lines = new List<string>();
                bool freshIsTin = true;
                // Every rank expects "tin", so the array holds one "tin" per ceiling.
                string[] expected = cfg.RankCeilings.Select(_ => "tin").ToArray();
                for (int rank = 0; rank < cfg.RankCeilings.Length; rank++)
                {
                    // A fresh state is promoted rank times with the same XP grant. Promote results
                    // are not checked here; AtCeiling below catches a state that fell short.
                    CharacterState probe = new CharacterState(cfg, null);
                    FakeInventory t = new FakeInventory(cfg.PromotionTrophies);
                    for (int i = 0; i < rank; i++)
                    {
                        probe.GrantCombatXp(268435455);
                        probe.Promote(t);
                    }
                    probe.GrantCombatXp(268435455);
                    // The probe is installed globally and given 0.5 s so the HUD applies its metal
                    // before AppliedMetalId is read.
                    RethemePlugin.State = probe;
                    yield return new WaitForSeconds(0.5f);
                    string metal = Ui.HudView.AppliedMetalId;
                    lines.Add("rank " + rank + " ceiling " + probe.Ceiling + " -> " + metal);
                    // A rank fails when it isn't at its ceiling, shows another metal than
                    // expected, or its metal disagrees with MasteryMetal.ForCeiling.
                    if (!probe.AtCeiling || metal != expected[rank] || MasteryMetal.ForCeiling(probe.Ceiling).Id != metal)
                    {
                        freshIsTin = false;
                    }
                }
                // The state that was installed before the loop is restored, and the HUD gets 2 s
                // to switch back.
                RethemePlugin.State = prev;
                yield return new WaitForSeconds(2f);
                _rows.Add(new Row
                {
                    Scenario = "Mastery strip metal is tin at every rank",
                    Manual = "Reach the level cap at each rank and look at the XP strip colour and texture",
                    Expected = "tin at every rank",
                    Observed = string.Join("; ", lines),
                    Pass = freshIsTin,
                });
            }
            if (Wants(only, "classes"))
            {
                yield return ClassGatingScenario(player, state);
            }
            if (Wants(only, "berserker"))
            {
                yield return BerserkerScenarios(player, state);
            }
            if (Wants(only, "warrior"))
            {
                yield return WarriorScenarios(player, state);
            }
            // The shared state is reinstalled before each later group, so a group that replaced
            // RethemePlugin.State does not leave the next group on another state.
            RethemePlugin.State = state;
            if (Wants(only, "ultimate"))
            {
                yield return MageUltimateScenarios(player, state);
            }
            RethemePlugin.State = state;
            if (Wants(only, "necro"))
            {
                yield return NecromancerScenarios(player, state);
            }
            RethemePlugin.State = state;
            if (Wants(only, "npass"))
            {
                yield return NecromancerPassiveScenarios(player);
            }
            RethemePlugin.State = state;
            if (Wants(only, "pest"))
            {
                yield return NecromancerPestilenceScenarios(player);
            }
            RethemePlugin.State = state;
            if (Wants(only, "rev"))
            {
                yield return NecromancerRevenantScenarios(player);
            }
            RethemePlugin.State = state;
            if (Wants(only, "thrall"))
            {
                yield return NecromancerThrallScenarios(player);
            }
            RethemePlugin.State = state;
            if (Wants(only, "lich"))
            {
                yield return LichFormScenarios(player, state);
            }
            // The callback replaces the local player variable, so the groups after this use
            // whatever player ReacquirePlayer hands back.
            yield return ReacquirePlayer(p => player = p, player);
            RethemePlugin.State = state;
            if (Wants(only, "oath"))
            {
                yield return FinalOathScenarios(player);
            }
            RethemePlugin.State = state;
            if (Wants(only, "dmight"))
            {
                yield return NecromancerDeathsMightScenarios(player);
            }
            RethemePlugin.State = state;
            if (Wants(only, "ranger"))
            {
                yield return RangerScenarios(player, state);
            }
            RethemePlugin.State = state;
            if (Wants(only, "ui"))
            {
                // Key bindings are snapshotted before the spellbook dialog scenario and restored
                // after it.
                List<BepInEx.Configuration.KeyboardShortcut> savedKeys = KeyBinds.Snapshot();
                yield return SpellbookDialogScenario(player);
                KeyBinds.Restore(savedKeys);
                savedKeys = null;
            }
            RethemePlugin.State = state;
            if (Wants(only, "respawn"))
            {
                yield return RespawnScenario(player, state);
            }
            RethemePlugin.State = state;
            // The swap, scout-death and hunt rows re-read Player.m_localPlayer and are skipped
            // when it is null or dead.
            if (Wants(only, "swap"))
            {
                Player swapPlayer = Player.m_localPlayer;
                if (swapPlayer != null && !swapPlayer.IsDead())
                    yield return LichSwapScenarios(swapPlayer);
            }
            // The scout-death row runs only when both the respawn and ranger groups are wanted.
            if (Wants(only, "respawn") && Wants(only, "ranger"))
            {
                Player scoutPlayer = Player.m_localPlayer;
                if (scoutPlayer != null && !scoutPlayer.IsDead())
                    yield return RangerScoutDeathRow(scoutPlayer, state);
            }
            if (Wants(only, "ranger"))
            {
                Player huntPlayer = Player.m_localPlayer;
                if (huntPlayer != null && !huntPlayer.IsDead())
                    yield return HuntsEndRows(huntPlayer, state);
            }
        }
    }
}
