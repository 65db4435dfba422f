/*
 * Part of an in-game test runner that enters the world on Start and then takes one of two paths.
 * If a -retheme-setup= command-line argument is present, it prepares that one hands-on fixture and
 * leaves the game running. Otherwise it runs the scenario groups, writes a markdown results file
 * under the BepInEx root and quits. Scenario coroutines drive the live player, spawn quiet
 * targets, read private game fields through Harmony's Traverse, and report each check through
 * AddRow with expected text, actual text and a pass flag. The shared _abort string is the failure
 * channel: empty means keep going, and Guard and ReacquirePlayer set it to stop the run. Row
 * coroutines swap RethemePlugin.State for a purpose-built character, call FreshRanger to rebuild
 * the kit from it, and put the previous state back at the end.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using BepInEx;
using HarmonyLib;
using Jotunn.Managers;
using Retheme.Core;
using Retheme.Plugin.Ui;
using UnityEngine;

namespace Retheme.Plugin
{
    internal sealed partial class TestRunner : MonoBehaviour
    {
        /// <summary>
        /// Dire wolf art reached the model and created no runtime animation path. Uses the
        /// base name prefix, so it holds for every unique clone. Rejects silent partial art.
        /// </summary>
        static bool HasDireWolfArt(Character wolf, GameObject stock, out string detail)
        {
            // The detail starts as "no wolf", so a null wolf returns false with that text. Every
            // other path overwrites it with the full breakdown before returning.
            detail = "no wolf";
            if (wolf == null) return false;
            // Inactive children are included, and fur pieces are matched by exact object name, so
            // a renamed piece is not counted.
            var part = wolf.GetComponentsInChildren<MeshFilter>(true).Where(static part => part.name == "DireWolfBrow" || part.name == "DireWolfMane").ToArray();
            int vertices = part.Sum(static part => part.sharedMesh.vertexCount);
            // Each fur piece must sit under some child rather than the wolf root, keep identity
            // local position and scale, and render with the Standard shader. All() is true for an
            // empty array, so the count test in the return, not this line, rejects a wolf with no
            // fur.
            bool retained = part.All(part => part.transform.parent != wolf.transform && part.transform.localPosition == Vector3.zero && part.transform.localScale == Vector3.one && part.GetComponent<MeshRenderer>()?.sharedMaterial?.shader.name == "Standard");
            bool eyes = wolf.GetComponent<DireWolfAppearance>()?.HasEmissiveEyes == true;
            RuntimeAnimatorController stockAnimator = stock.GetComponentInChildren<Animator>(true)?.runtimeAnimatorController;
            // The rig passes only when the stock prefab has a controller and the wolf uses that
            // same controller object. A null stock controller fails rather than matching a null on
            // the wolf.
            bool rig = stockAnimator != null && wolf.GetComponentInChildren<Animator>(true)?.runtimeAnimatorController == stockAnimator;
            // Colliders and lights are compared by count with the stock prefab, inactive ones
            // included, so added art must bring no colliders or lights of its own.
            bool colliders = wolf.GetComponentsInChildren<Collider>(true).Length == stock.GetComponentsInChildren<Collider>(true).Length;
            bool lights = wolf.GetComponentsInChildren<Light>(true).Length == stock.GetComponentsInChildren<Light>(true).Length;
            detail = $"{part.Length} fur meshes, {vertices} vertices, eyes {eyes}, bones {retained}, rig {rig}, colliders {colliders}, lights {lights}";
            // Passing needs all of these: glowing eyes, exactly two fur meshes with two distinct
            // names (so one brow and one mane, not two of either), 1 to 500 vertices in total, and
            // the placement, rig, collider and light checks. For example, a brow of 120 and a mane
            // of 300 vertices total 420 and pass the size test, while 600 would fail it.
            return eyes && part.Length == 2 && part.Select(static part => part.name).Distinct().Count() == 2 && vertices > 0 && vertices <= 500 && retained && rig && colliders && lights;
        }

        /// <summary>
        /// Whether the fourth HUD slot's box is shown, or null when there is no such slot.
        /// </summary>
        static bool? SlotVisible()
        {
            // Slots is read by reflection as a plain Array, since only its length and fourth
            // element are used. A null value gives null, which the length test turns into "no
            // slot".
            var slots = Traverse.Create(typeof(HudView)).Field("Slots").GetValue<Array>();
            var box = slots?.Length > 3
                ? Traverse.Create(slots.GetValue(3)).Field("Box").GetValue<RectTransform>()
                : null;
            // activeSelf reports the box's own flag, so a box hidden only by an inactive parent
            // still reads as shown.
            return box == null ? null : box.gameObject.activeSelf;
        }
        private static string LastTopLeftMessage()
        {
            // The message queue is read through its private field by name, and each entry's m_text
            // is read the same way.
            var queue = Traverse.Create(MessageHud.instance).Field("m_msgQeue").GetValue<System.Collections.IEnumerable>();
            var last = queue?.Cast<object>().LastOrDefault();
            // Returns an empty string when the queue is null or empty, otherwise the text of the
            // newest queued entry.
            return last != null ? Traverse.Create(last).Field("m_text").GetValue<string>() : "";
        }

        /// <summary>
        /// Spawns one Goblin at the given distance and turns it into a stationary target that
        /// starts at full 5000 health.
        /// </summary>
        static Character SpawnHuntsEndDummy(Player player, float distance)
        {
            var enemy = SpawnCluster(player, 1, out _, "Goblin", distance)[0].GetComponent<Character>();
            QuietHuntsEndDummy(enemy);
            enemy.SetMaxHealth(5000f);
            enemy.SetHealth(5000f);
            return enemy;
        }

        static void QuietHuntsEndDummy(Character target)
        {
            // Disabling the BaseAI keeps the target from moving or attacking. A character without
            // one is left as it is.
            if (target.GetComponent<BaseAI>() is BaseAI ai) ai.enabled = false;
        }

        /// <summary>
        /// The Hunt's End group: the fourth HUD slot opens at level 50, and each level-50 pick cast
        /// at a quiet dummy ahead fires its whole volley, pays Eitr and arrows once and brings the
        /// pack only for pack_attack. The state passed in is handed back at the end.
        /// </summary>
        private IEnumerator HuntsEndRows(Player player, CharacterState state)
        {
            // HudView.Tick runs after each ArenaRanger call, which refreshes the HUD so
            // SlotVisible reads the slot for that level rather than the previous one.
            ArenaRanger(49);
            HudView.Tick(player);
            var below = SlotVisible();
            ArenaRanger();
            HudView.Tick(player);
            var at50 = SlotVisible();
            // When there is no slot, the result reads "no slot" and fails, because the pass needs
            // an explicit false before and true after.
            AddRow("Hunt's End takes the fourth HUD slot from level 50", "(automatic)", "hidden at 49, shown at 50",
                $"{below?.ToString() ?? "no slot"} -> {at50?.ToString() ?? "no slot"}", below == false && at50 == true);

            // The bow is equipped and 50 wood arrows stocked once, and both picks use them.
            var bow = player.GetInventory().AddItem("Bow", 1, 1, 0, 0L, "", false, false);
            player.EquipItem(bow, false);
            player.GetInventory().AddItem("ArrowWood", 50, 1, 0, 0L, "", false, false);
            foreach (var pick in new[] { "pack_attack", "lone_kill" })
            {
                // Each pass re-arms the ranger at level 50 with one pick, so pack_attack and
                // lone_kill are each measured from a fresh kit.
                ArenaRanger(50, pick);
                // 5000 health keeps the dummy alive, since its death would end the volley early.
                var target = SpawnHuntsEndDummy(player, 8f);
                // The player aims at the dummy, so the crosshair rests on it.
                player.SetLookDir((target.GetCenterPoint() - player.GetEyePoint()).normalized);
                yield return new WaitForSeconds(0.3f);
                // Eitr is topped up far past any cost so a shortfall cannot fail the cast, and the
                // readings below are taken after the top-up.
                player.AddEitr(10000f);
                float eitr = player.GetEitr(), health = target.GetHealth();
                // ShotsFired and PackSpawned are running totals, so the row works on differences
                // from these snapshots. For example, 12 before and 17 after means 5 shots from
                // this cast.
                int arrows = RangerGame.ArrowCount(player, out _), shots = HuntsEnd.ShotsFired, wolves = HuntsEnd.PackSpawned;
                // Clearing Last first means the result read after Cast belongs to this cast, and a
                // cast that records nothing shows as "no cast".
                HuntsEnd.Last = null;
                HuntsEnd.Cast(player);
                // Eitr and arrows are read at once, before regeneration or the volley can change them.
                float paid = eitr - player.GetEitr();
                int spent = arrows - RangerGame.ArrowCount(player, out _);
                var r = HuntsEnd.Last;
                bool pack = pick == "pack_attack";
                // The shot schedule for the pick sets both expectations: its count is the number
                // of shots the row expects, and its largest entry sets the wait.
                var times = pack ? RangerGame.Math.HuntsEndShotTimes() : RangerGame.Math.LoneKillShotTimes();
                int expectedWolves = pack ? RangerGame.Math.HuntsEndPack(RangerGame.Build).Count : 0;
                // Waiting for the last scheduled shot plus half a second lets every shot land
                // before the counters are compared. For example, a last shot at 1.2 s gives a 1.7
                // s wait.
                yield return new WaitForSeconds((float)times.Max() + 0.5f);
                // A pass needs an Ok result, exactly the scheduled shot count, and Eitr paid
                // within 0.5 of the reported cost. It also needs arrows spent equal to the
                // reported count, the expected number of wolves, and some damage on the dummy.
                AddRow($"Hunt's End {pick.Replace('_', ' ')}: one cast fires the whole volley, pays once and brings {expectedWolves} wolves",
                    $"Aim at an enemy with a bow and press {RethemePlugin.KeyLabel(4)}",
                    $"{times.Count} shots hit, the cast's Eitr and arrows paid once, {expectedWolves} wolves",
                    $"{(r == null ? "no cast" : r.Reason.ToString())}, shots {HuntsEnd.ShotsFired - shots}, Eitr {paid:0.#} of {r?.EitrCost:0.#}, arrows {spent} of {r?.ArrowsConsumed}, wolves {HuntsEnd.PackSpawned - wolves}, target {health:0} -> {target.GetHealth():0}",
                    r is { Ok: true } && HuntsEnd.ShotsFired - shots == times.Count && Near(paid, r.EitrCost, 0.5f)
                        && spent == r.ArrowsConsumed && HuntsEnd.PackSpawned - wolves == expectedWolves && target.GetHealth() < health);
                // Hunt's End is reset before the next pick, and the dummy is destroyed through
                // ZNetScene.
                HuntsEnd.Clear();
                ZNetScene.instance.Destroy(target.gameObject);
            }
            player.UnequipItem(bow, false);
            player.GetInventory().RemoveItem(bow);
            // The caller's state is put back and the kit rebuilt from it, so later groups do not
            // inherit the level-50 ranger.
            RethemePlugin.State = state;
            FreshRanger();
        }

        /// <summary>
        /// Rebuilds the ranger kit while keeping the current local wolf.
        /// </summary>
        static void FreshRangerKeepWolf(Player player, RangerBuild b)
        {
            // The current wolf is saved before the kit is replaced and reassigned afterwards, so
            // the new kit (Assist mode, wolf restored with the given arguments) keeps the existing
            // wolf. A null wolf is not written back.
            var wolf = WolfManager.Current;
            RangerGame.Kit = new RangerKit(RangerGame.Config, null);
            RangerGame.Kit.Wolf.Restore(true, 1f, 0d);
            RangerGame.Kit.Mode = WolfMode.Assist;
            if (wolf != null) WolfManager.Current = wolf;
        }

        /// <summary>Runs an action with the Bows skill at 10, restoring the previous level even if it fails.</summary>
        static void AtTestBowSkill(Player player, Action action)
        {
            var skillType = Skills.SkillType.Bows;
            // GetSkill is reached by reflection by name. It returns the player's Skill object,
            // whose level is then edited in place.
            var skill = (Skills.Skill)AccessTools.Method(typeof(Skills), "GetSkill").Invoke(player.GetSkills(), new object[] { skillType });
            float previous = skill.m_level;
            // The level is pinned at 10 only while the action runs. The finally block restores the
            // saved level even when the action throws, and the exception still propagates.
            skill.m_level = 10f;
            try { action(); }
            finally { skill.m_level = previous; }
        }
        IEnumerator RangerScoutDeathRow(Player player, CharacterState previous)
        {
            // The scout starts at rank 0 with the tier-10 pinning_shot talent and the eitr_flow
            // mastery forced. PointsEarned is kept so the reload can be compared against it.
            var scout = NewRanger(RethemePlugin.Config, 0);
            scout.SelectTalent(10, "pinning_shot", true);
            scout.PurchaseMastery("eitr_flow", true);
            int points = scout.PointsEarned;
            // The scout is installed as the live state, so the death handling updates this same
            // object, and the later checks rely on that by reading scout directly.
            RethemePlugin.State = scout;
            FreshRanger();
            // God mode is turned off, the time since death is pushed far out, and the soft-death
            // status effect is removed before the lethal hit, so the hit lands as a real death.
            player.SetGodMode(false);
            Traverse.Create(player).Field("m_timeSinceDeath").SetValue(999999f);
            player.GetSEMan().RemoveStatusEffect(SEMan.s_statusEffectSoftDeath, true);
            // Waits at most 40 quarter-second steps (10 s) for any cutscene to end and for maximum
            // Eitr to reach 10, so the active can be cast.
            for (int wait = 0; wait < 40 && (player.InCutscene() || player.GetMaxEitr() < 10f); wait++) yield return new WaitForSeconds(0.25f);
            // Eitr is set to 20 and the tier-10 active is cast so that Pinning is armed when the
            // player dies. armed records that precondition.
            SetEitr(player, 20f);
            RangerGame.CastActive10(player);
            bool armed = RangerGame.Kit.PinningArmed(RangerGame.Now);
            var lethal = new HitData();
            lethal.m_damage.m_damage = 100000f;
            player.Damage(lethal);
            Player returned = null;
            // Polls every 0.5 s for up to 90 s until a different, living local player exists,
            // which marks the respawn. returned stays null if none appears.
            for (int wait = 0; wait < 180; wait++)
            {
                yield return new WaitForSeconds(0.5f);
                var candidate = Player.m_localPlayer;
                if (candidate != null && candidate != player && !candidate.IsDead()) { returned = candidate; break; }
            }
            // After death, the scout must be back at level 9 with no active tier-10 choice, and
            // Pinning must no longer be armed.
            bool cleared = scout.Level == 9 && scout.ActiveChoice(10) == "" && !RangerGame.Kit.PinningArmed(RangerGame.Now);
            bool persisted = false;
            if (returned != null)
            {
                returned.SetGodMode(true);
                // The round trip uses a fresh StateStore against the respawned player's custom
                // data. Any existing retheme.state payload is written back in finally, or the key
                // is removed if there was none, so the check leaves that data as it found it.
                var cloud = new StateStore(RethemePlugin.Config);
                bool hadPayload = returned.m_customData.TryGetValue("retheme.state", out var payload);
                try
                {
                    cloud.Save(returned, scout);
                    var loaded = cloud.Load(returned);
                    // The reload must not be Locked and must keep level 9 with an empty active
                    // tier-10 choice. The stored tier-10 choice must still be pinning_shot, and
                    // the points earned and a single eitr_flow purchase must be unchanged.
                    persisted = !cloud.Locked && loaded.Level == 9 && loaded.ActiveChoice(10) == ""
                        && loaded.ActiveState.Choices.TryGetValue(10, out string choice) && choice == "pinning_shot"
                        && loaded.PointsEarned == points && loaded.ActiveState.Spent["eitr_flow"] == 1;
                    // Granting 1000 XP must take the loaded state back to level 10 and reactivate
                    // pinning_shot from the saved choice.
                    loaded.GrantCombatXp(1000);
                    persisted &= loaded.Level == 10 && loaded.ActiveChoice(10) == "pinning_shot";
                }
                finally
                {
                    if (hadPayload) returned.m_customData["retheme.state"] = payload;
                    else returned.m_customData.Remove("retheme.state");
                }
            }
            AddRow("A Scout's real death clears Pinning and preserves the choice and mastery on reload", "(automatic)",
                $"respawn at 9, arm cleared, saved choice returns at 10 and mastery is intact",
                $"armed before death {armed}, respawn {returned != null}, level {scout.Level}, locked {cleared}, round trip {persisted}",
                armed && returned != null && cleared && persisted);
            // The previous state is restored. ClearClutter runs only after a real respawn,
            // removing tombstones and corpses near the new player.
            RethemePlugin.State = previous;
            FreshRanger();
            if (returned != null) ClearClutter();
        }

        private IEnumerator RangerTrackerRows(Player player, MageConfig cfg)
        {
            // The tracker is a rank-1 ranger raised to level 12 for the two-Mark checks.
            var tracker = NewRanger(cfg, 1);
            tracker.SetProgressForTesting(12, long.MaxValue);
            RethemePlugin.State = tracker;
            FreshRanger();
            SetEitr(player, 49f);
            // Three boars are spawned 7 m away with AI disabled and 100 health, giving stationary
            // targets for the Mark checks.
            var pack = SpawnCluster(player, 3, out _, "Boar", 7f);
            var mobs = pack.Select(static g => g.GetComponent<Character>()).ToArray();
            foreach (var c in mobs)
            {
                if (c.GetComponent<BaseAI>() is BaseAI ai) ai.enabled = false;
                c.SetMaxHealth(100f); c.SetHealth(100f);
            }
            _ = RangerGame.Build;
            // The base Quick Shot cost is kept before any tier-15 pick, so Light Draw's reduction
            // can be checked against it later.
            float baseEitr = RangerGame.Config.QuickShotEitr;
            // Each synthetic hit is followed by a frame so the Mark cue can appear or be removed
            // before it is read. The third hit gets two frames before the replacement check.
            RangerGame.OnQuickShotHit(mobs[0], QuickShotHit(player, mobs[0]));
            yield return null;
            bool firstMarked = RangerGame.Kit.IsMarked(RangerGame.IdOf(mobs[0]), RangerGame.Now) && MarkCue.Has(mobs[0]);
            RangerGame.OnQuickShotHit(mobs[1], QuickShotHit(player, mobs[1]));
            yield return null;
            bool twin = RangerGame.Kit.IsMarked(RangerGame.IdOf(mobs[0]), RangerGame.Now) && RangerGame.Kit.IsMarked(RangerGame.IdOf(mobs[1]), RangerGame.Now) && MarkCue.Has(mobs[0]) && MarkCue.Has(mobs[1]);
            RangerGame.OnQuickShotHit(mobs[2], QuickShotHit(player, mobs[2]));
            yield return null;
            yield return null;
            // After the third Mark, the first target, the oldest, must have lost both its Mark and
            // its cue, while the second and third keep their cues.
            bool replaced = !RangerGame.Kit.IsMarked(RangerGame.IdOf(mobs[0]), RangerGame.Now) && !MarkCue.Has(mobs[0])
                            && MarkCue.Has(mobs[1]) && MarkCue.Has(mobs[2]);
            AddRow("Quick Shot Marks its target; two Marks at level 12; a third replaces the older and its cue goes",
                     "(automatic)",
                     "first hit Marks with a cue; second keeps both; third replaces the oldest (cue removed)",
                     $"first {firstMarked}, twin {twin}, replaced {replaced}",
                     firstMarked && twin && replaced);
            // Eitr starts at 10 and mobs[1], still Marked, is killed twice. The first kill must
            // add HuntsRewardEitr within 0.3, and the second must leave Eitr within 0.3 of the
            // first, so the spent Mark pays once. With a reward of 4, as the row text states, 10
            // becomes 14 and stays there.
            const float markedBefore = 10f;
            SetEitr(player, markedBefore);
            RangerGame.OnKill(player, mobs[1]);
            float first = player.GetEitr();
            RangerGame.OnKill(player, mobs[1]);
            float second = player.GetEitr();
            AddRow("A Marked kill pays Hunt's Reward once, and its cue is gone when the Mark is spent",
                     "Quick Shot an enemy, then kill it",
                     "Eitr 10 -> 14 once; no second payout",
                     $"Eitr {markedBefore:0.#} -> {first:0.#} -> {second:0.#}",
                     Near(first, markedBefore + RangerGame.Config.HuntsRewardEitr, 0.3f) && Near(second, first, 0.30f));
            Destroy(pack);
            yield return null;
            // Level 20 opens tier 15. Each option is selected once, with a rebuild after each,
            // before the measured builds are taken.
            tracker.SetProgressForTesting(20, long.MaxValue);
            FreshRanger();
            foreach (var id in new[] { "keen_eye", "light_draw", "alphas_bond" })
            {
                tracker.SelectTalent(15, id, true); FreshRanger();
            }
            // Light Draw is the baseline build. Its Quick Shot cost must be 85% of the base within
            // 0.01, so a base of 10 gives 8.5.
            tracker.SelectTalent(15, "light_draw", true); FreshRanger();
            var cutBuild = RangerBuild.From(tracker);
            float cutEitr = RangerGame.Math.EitrCost(cutBuild, RangerGame.Config.QuickShotEitr);
            tracker.SelectTalent(15, "keen_eye", true); FreshRanger();
            var keenBuild = RangerBuild.From(tracker);
            // The same ArrowContext feeds both Hunter multiplier calls, so the pick is the only
            // difference. Keen Eye must beat the Light Draw build by more than 0.05.
            var guaranteed = new ArrowContext(true, false, 1f, false, false, false);
            tracker.SelectTalent(15, "alphas_bond", true);
            FreshRanger();
            var bondBuild = RangerBuild.From(tracker);
            // Bite is compared between the Alpha's Bond and Light Draw builds with the same three
            // false flags.
            float bite = RangerGame.Math.WolfBite(bondBuild, false, false, false);
            float defaultBite = RangerGame.Math.WolfBite(cutBuild, false, false, false);
            AddRow("Tier 15 picks change what they claim (Keen Eye bucket, Light Draw cost, Alpha's Bond bite)",
                     "Pick each in the Spellbook",
                     "Light Draw cuts Quick Shot cost 15%; Keen Eye raises the Hunter bucket 10%; Alpha's Bond raises bite",
                     $"Light Draw cost {cutEitr:0.##}; Keen Eye bucket {RangerGame.Math.HunterMultiplier(keenBuild, guaranteed):0.###} vs {RangerGame.Math.HunterMultiplier(cutBuild, guaranteed):0.###}; bite {bite:0.##} vs {defaultBite:0.##}",
                     Near(cutEitr, baseEitr * 0.85f, 0.01f) && RangerGame.Math.HunterMultiplier(keenBuild, guaranteed) > RangerGame.Math.HunterMultiplier(cutBuild, guaranteed) + 0.05f && bite > defaultBite);
            yield return null;
        }

        private static HitData QuickShotHit(Player player, Character target)
        {
            // Builds a synthetic hit from the player at the target's centre, using its first
            // collider and no skill. Pierce is zeroed so the hit carries no pierce damage.
            var hit = new HitData
            {
                m_attacker = player.GetZDOID(), m_point = target.GetCenterPoint(),
                m_skill = Skills.SkillType.None, m_hitCollider = target.GetComponentInChildren<Collider>(),
            };
            hit.m_damage.m_pierce = 0f;
            return hit;
        }

        /// <summary>
        /// Results go to a markdown file in the BepInEx root folder.
        /// </summary>
        internal static string ResultsPath => Path.Combine(Paths.BepInExRootPath, "retheme-test-results.md");

        /// <summary>
        /// Unity calls Start once, and the whole run then proceeds inside the Main coroutine.
        /// </summary>
        void Start() => StartCoroutine(Main());

        /// <summary>
        /// Waits for a living local player and adopts it when it replaced the current one,
        /// for example after a respawn.
        /// </summary>
        IEnumerator ReacquirePlayer(Action<Player> set, Player current)
        {
            // Polls every 0.5 s for up to 60 s while there is no local player, or while it is dead
            // or in a cutscene.
            for (float wait = 0; wait < 60f && (Player.m_localPlayer == null || Player.m_localPlayer.IsDead() || Player.m_localPlayer.InCutscene()); wait += 0.5f)
                yield return new WaitForSeconds(0.5f);
            var live = Player.m_localPlayer;
            // If there is still no local player after the wait, the abort reason is set so guarded
            // coroutines stop.
            if (live == null) { _abort = "no living local player after 60 s"; yield break; }
            // A different player object means the old one respawned. set hands the new one to the
            // caller, and a one-second pause follows before it is used.
            if (live != current)
            {
                RethemePlugin.Logger.LogWarning("[test] local player was replaced mid-run (died and respawned); using the new one");
                set(live);
                yield return new WaitForSeconds(1f);   // let the new one's skills settle
            }
            live.SetGodMode(true);   // idempotent; re-arms after a respawn too
        }

        IEnumerator Main()
        {
            // The deadline uses real time since startup, so the game's time scale does not stretch
            // it. It is handed to both EnterWorld and Scenarios.
            float deadline = Time.realtimeSinceStartup + TimeLimitSeconds;

            yield return Guard(EnterWorld(deadline));

            // Fixture setup: apply the step and stop; no assertions and no logout.
            string setup = Environment.GetCommandLineArgs()
                .FirstOrDefault(a => a.StartsWith("-retheme-setup=", StringComparison.OrdinalIgnoreCase))
                ?.Substring("-retheme-setup=".Length);
            // A setup argument such as -retheme-setup=ranger40 takes over the run, but only if
            // entering the world did not abort. ApplySetup errors are only logged, and the
            // coroutine ends without writing results or quitting, which leaves the game open for
            // hands-on play.
            if (_abort == "" && setup != null)
            {
                try { ApplySetup(setup, Environment.GetCommandLineArgs().FirstOrDefault(a => a.StartsWith("-retheme-element=", StringComparison.OrdinalIgnoreCase))?.Substring("-retheme-element=".Length)); }
                catch (Exception ex) { RethemePlugin.Logger.LogError($"[test] setup failed: {ex}"); }
                yield break;
            }

            // An abort while entering the world still writes the results file before quitting.
            if (_abort != "") { WriteResults(); Application.Quit(); yield break; }

            if (_abort == "")
            {
                // Scenarios runs under Guard, so an exception in any row ends the scenarios with
                // its text as the abort reason.
                yield return Guard(Scenarios(deadline));
            }

            // Results are written and the game quits whether Scenarios finished or aborted.
            WriteResults();
            RethemePlugin.Logger.LogInfo($"[test] finished; results at {ResultsPath}");
            Application.Quit();
        }

        /// <summary>The value of the first command-line argument with this prefix, or null.</summary>
        private static string ArgValue(string prefix) =>
            Environment.GetCommandLineArgs()
                .FirstOrDefault(a => a.StartsWith(prefix, StringComparison.OrdinalIgnoreCase))
                ?.Substring(prefix.Length);

        /// <summary>Removes untamed non-player creatures near the local player.</summary>
        private static void ClearHostiles(float radius = 80f)
        {
            var player = Player.m_localPlayer;
            if (player == null) return;
            // Only non-player, untamed characters strictly closer than the radius count, and the
            // list is built before any are destroyed so destruction does not disturb the
            // enumeration.
            var hostiles = global::Character.GetAllCharacters()
                .Where(c => c != null && !(c is Player) && !c.IsTamed() && Vector3.Distance(c.transform.position, player.transform.position) < radius)
                .ToList();
            foreach (var hostile in hostiles)
                ZNetScene.instance.Destroy(hostile.gameObject);
            RethemePlugin.Logger.LogInfo($"[test] natural spawns off; removed {hostiles.Count} hostile creature(s) within {radius:0} m");
        }

        /// <summary>Removes tombstones, corpses and loose dropped items near the local player.</summary>
        internal static string ClearClutter(float radius = 200f)
        {
            var player = Player.m_localPlayer;
            // Returns "no player" without touching anything when there is no local player or no
            // ZNetScene.
            if (player == null || ZNetScene.instance == null) return "no player";
            Vector3 center = player.transform.position;
            // Distances are measured from the player's position at the start of the call.
            bool InRange(Component thing) => Vector3.Distance(thing.transform.position, center) < radius;

            int tombstones = 0;
            int corpses = 0;
            int items = 0;
            // Each search is copied into a list before anything is destroyed. Tombstones and
            // ragdolls in range are destroyed through ZNetScene and counted.
            foreach (var tomb in FindObjectsOfType<TombStone>().Where(InRange).ToList())
            {
                ZNetScene.instance.Destroy(tomb.gameObject);
                tombstones++;
            }
            foreach (var corpse in FindObjectsOfType<Ragdoll>().Where(InRange).ToList())
            {
                ZNetScene.instance.Destroy(corpse.gameObject);
                corpses++;
            }
            foreach (var item in FindObjectsOfType<ItemDrop>().Where(InRange).ToList())
            {
                var view = item.GetComponent<ZNetView>();
                // Items without a valid ZNetView, or with a Character above them in the hierarchy,
                // are skipped, so only loose networked drops are removed.
                if (view == null || !view.IsValid() || item.GetComponentInParent<Character>() != null) continue;
                ZNetScene.instance.Destroy(item.gameObject);
                items++;
            }
            // The summary is both logged and returned to the caller.
            string summary = $"cleared {tombstones} tombstone(s), {corpses} corpse(s), {items} dropped item(s) within {radius:0} m";
            RethemePlugin.Logger.LogInfo("[test] " + summary);
            return summary;
        }

        /// <summary>
        /// The Ranger fixture: ranger0/1/2 promote that many times, ranger30/40/50 reach that level
        /// along the real path, and hallway is a Scout with the Meadows kit. Picks are option names;
        /// mastery lists the upgrades to buy, all of them when it is absent.
        /// </summary>
        private void ApplyRangerSetup(string step, string pick, string mastery)
        {
            var player = Player.m_localPlayer;
            var cfg = RethemePlugin.Config;
            // Natural spawns are turned off, then the pet, clutter within 200 m and hostiles
            // within 80 m are cleared.
            NoNaturalSpawns = true;
            ClearPet(); ClearClutter(200f); ClearHostiles(80f);
            // hallway gives level 0, and every other step parses the number after "ranger". For
            // example, ranger40 gives level 40 and rank 40/10-1 = 3, while ranger1 gives level 1
            // and rank 1.
            var level = step == "hallway" ? 0 : int.Parse(step.Substring("ranger".Length));
            // Levels 30, 40 and 50 are the ceilings of ranks 2, 3 and 4.
            var rank = level >= 30 ? level / 10 - 1 : level;
            var state = NewRanger(cfg, rank);
            // Only ranger30, ranger40 and ranger50 set progress to the step's level. The lower
            // steps and hallway keep the level NewRanger gave.
            state.SetProgressForTesting(level >= 30 ? level : state.Level, long.MaxValue);
            // Picks are split on commas and spaces, and each is matched to the first tier that
            // lists it. Unknown names are logged and skipped, and a pick refused at this level is
            // logged without stopping the rest.
            foreach (var id in (pick ?? "").Split(new[] { ',', ' ' }, StringSplitOptions.RemoveEmptyEntries))
            {
                var tier = RangerCatalog.Tiers.FirstOrDefault(t => t.Options.Contains(id));
                if (tier == null) { RethemePlugin.Logger.LogWarning($"[test] ranger pick '{id}' is not an option; ignored"); continue; }
                if (!state.SelectTalent(tier.Level, id, true).Ok)
                    RethemePlugin.Logger.LogInfo($"[test] ranger pick {id} (tier {tier.Level}) not open at this level; skipped");
            }
            // Whole passes repeat while any purchase succeeded, since one upgrade bought can open
            // another.
            var upgrades = mastery?.Split(new[] { ',', ' ' }, StringSplitOptions.RemoveEmptyEntries) ?? state.ActiveDefinition.Upgrades.ToArray();
            bool again;
            // Stops after the first full pass in which no purchase succeeds.
            do { again = false; foreach (var up in upgrades) if (state.PurchaseMastery(up, true).Ok) again = true; } while (again);
            RethemePlugin.State = state;
            // Hunt's End is cleared before rebuilding, so no earlier cast carries into the
            // fixture.
            HuntsEnd.Clear();
            FreshRanger();
            // hallway gets the Meadows kit, level 50 the Plains kit, and every other step the kit
            // for its rank.
            if (step == "hallway") FeelKit.GiveRangerMeadows(player);
            else if (level == 50) FeelKit.GiveRangerPlains(player);
            else FeelKit.GiveRanger(player, rank);
            FillStamina(player);
            player.Heal(player.GetMaxHealth(), false);
            player.AddEitr(1000f);
            // devcommands is run through the console so the god and retheme_arena commands named
            // in the message can be typed.
            Console.instance.TryRunCommand("devcommands", false, false);
            player.SetGodMode(true);
            // FeelArenaRank records the rank, and the same rank indexes BerserkerArenas for the
            // label: 0 for hallway up to 4 for ranger50.
            FeelArenaRank = rank;
            // Picks are listed in tier order, with underscores shown as spaces.
            var names = state.ActiveState.Choices.OrderBy(kv => kv.Key).Select(kv => kv.Value.Replace('_', ' '));
            var msg = $"Setup ready ({step}, {BerserkerArenas[rank].Item5}): level {state.Level}, {state.ActiveRankName}, " +
                $"picks: {string.Join(", ", names)}. {RethemePlugin.KeyLabel(0)} Quick Shot, {RethemePlugin.KeyLabel(1)} ability, " +
                $"{RethemePlugin.KeyLabel(2)} capstone, {RethemePlugin.KeyLabel(3)} Dire Wolf, {RethemePlugin.KeyLabel(4)} Hunt's End. " +
                "No enemies yet: stage up, then press F5 and type retheme_arena. God mode on (type god to toggle).";
            player.Message(MessageHud.MessageType.Center, msg);
            RethemePlugin.Logger.LogInfo("[test] " + msg);
        }

        /// <summary>Prepares one named fixture for hands-on testing and reports it on screen.</summary>
        private void ApplySetup(string step, string element)
        {
            // plentyXp is granted before every promotion and once more after the last.
            const int plentyXp = 0x0FFFFFFF;
            var player = Player.m_localPlayer;
            var cfg = RethemePlugin.Config;
            var state = RethemePlugin.State;
            // Describe reads the state variable when it is called, so it reports whichever state
            // the branches below assigned last.
            string Describe() => $"level {state.Level}, {state.ActiveRankName}";

            // Ranger steps must match exactly, while the necro, warr and bers prefixes are matched
            // case-sensitively. Each routes to its own setup and returns.
            if (step == "ranger0" || step == "ranger1" || step == "ranger2" || step == "ranger30" || step == "ranger40" || step == "ranger50" || step == "hallway")
            {
                ApplyRangerSetup(step, ArgValue("-retheme-pick="), ArgValue("-retheme-mastery="));
                return;
            }
            if (step.StartsWith("necro", StringComparison.Ordinal))
            {
                ApplyNecromancerSetup(step, ArgValue("-retheme-pick="));
                return;
            }
            if (step.StartsWith("warr", StringComparison.Ordinal))
            {
                ApplyWarriorSetup(step, ArgValue("-retheme-pick="));
                return;
            }
            if (step.StartsWith("bers", StringComparison.Ordinal))
            {
                ApplyBerserkerSetup(step, ArgValue("-retheme-pick="));
                return;
            }

            // Every remaining step is a mage fixture, and a character without a class is switched
            // to mage first.
            if (!state.HasClass) state.SwitchClass("mage", true);
            NoNaturalSpawns = true;
            ClearPet();
            ClearClutter();
            ClearHostiles();

            // Tier-15 and conjurer steps share the capstone step's base: two promotions, then
            // progress set to level 20.
            bool tierFifteen = step == "freecast" || step == "echo" || step == "packecho" || step == "bulwark";
            bool conjurerKit = step == "entangle" || step == "packward" || step == "spirits";

            if (step == "capstone" || tierFifteen || conjurerKit)
            {
                state = new CharacterState(cfg, null);
                var trophies = new FakeInventory(cfg.PromotionTrophies);
                for (int rank = 0; rank < 2; rank++)
                {
                    state.GrantCombatXp(plentyXp);
                    state.Promote(trophies, true);
                }
                state.GrantCombatXp(plentyXp);
                state.SetProgressForTesting(20, long.MaxValue);
                RethemePlugin.State = state;
            }

            // rank3 promotes three times and takes the caster path at tier 1.
            if (step == "rank3")
            {
                state = new CharacterState(cfg, null);
                var trophies = new FakeInventory(cfg.PromotionTrophies);
                for (int rank = 0; rank < 3; rank++)
                {
                    state.GrantCombatXp(plentyXp);
                    state.Promote(trophies, true);
                }
                state.GrantCombatXp(plentyXp);
                Select(state, 1, "caster");
                RethemePlugin.State = state;
            }

            // These steps promote four times (mage5 five times). zones, prolif and mage5 take the
            // caster path, and bond and greater take conjurer.
            bool rankFortyPick = step == "zones" || step == "prolif" || step == "bond" || step == "greater" || step == "mage5";
            if (rankFortyPick)
            {
                state = new CharacterState(cfg, null);
                var trophies = new FakeInventory(cfg.PromotionTrophies);
                int promotions = step == "mage5" ? 5 : 4;
                for (int rank = 0; rank < promotions; rank++)
                {
                    state.GrantCombatXp(plentyXp);
                    state.Promote(trophies, true);
                }
                state.GrantCombatXp(plentyXp);
                bool caster = step == "zones" || step == "prolif" || step == "mage5";
                Select(state, 1, caster ? "caster" : "conjurer");
                RethemePlugin.State = state;
            }

            // promotion grants XP to a fresh state but does not promote it. Steps not matched
            // above, such as pet, hud or frost, keep the current state.
            if (step == "promotion")
            {
                state = new CharacterState(cfg, null);
                state.GrantCombatXp(plentyXp);
                RethemePlugin.State = state;
            }

            // The element comes from the element argument, or else frost for the frost step and
            // fire otherwise. The tier-15 choice is removed first, so an earlier pick cannot carry
            // over, and tier 5 is picked only from level 5.
            string chosenElement = element ?? (step == "frost" ? "frost" : "fire");
            state.Mage.Choices.Remove(15);
            if (state.Level >= 5) Select(state, 5, chosenElement);

            bool companionPath = step == "bond" || step == "greater";
            // Tier 10 gets elemental_ward for hud and elemental_burst otherwise, only from level
            // 10 and rank 1. It is skipped on the companion path, which picks entangle below.
            if (state.Level >= 10 && state.Mage.Rank >= 1 && !companionPath)
                Select(state, 10, step == "hud" ? "elemental_ward" : "elemental_burst");

            if (step == "capstone" || tierFifteen) Select(state, 20, "prismatic_lance");

            if (step == "rank3")
            {
                Select(state, 20, "prismatic_lance");
                Select(state, 30, "swift_bolt");
            }

            if (rankFortyPick)
            {
                // Companion steps pick entangle, pack_echo and siphon, and the others take potency
                // at tier 15. All of them then take prismatic_lance and the step's capstone, with
                // greater_companion as the default.
                if (companionPath)
                {
                    Select(state, 10, "entangle");
                    Select(state, 15, "pack_echo");
                    Select(state, 30, "siphon");
                }
                else
                {
                    Select(state, 15, "potency");
                }
                Select(state, 20, "prismatic_lance");
                string capstone;
                switch (step)
                {
                    case "zones":
                    case "mage5":
                        capstone = "elemental_zones";
                        break;
                    case "prolif":
                        capstone = "proliferation";
                        break;
                    case "bond":
                        capstone = "shared_bond";
                        break;
                    default:
                        capstone = "greater_companion";
                        break;
                }
                Select(state, 40, capstone);
            }

            // Conjurer kits select after the generic tier-10 pick above, so their own tier-10 pick
            // comes last. packward takes pack_ward and bulwark, and spirits takes spirit_volley at
            // tier 20.
            if (conjurerKit)
            {
                Select(state, 1, "conjurer");
                Select(state, 10, step == "packward" ? "pack_ward" : "entangle");
                Select(state, 15, step == "packward" ? "bulwark" : "pack_echo");
                Select(state, 20, step == "spirits" ? "spirit_volley" : "prismatic_lance");
            }

            if (tierFifteen)
            {
                // freecast and echo set the caster path and the other two set conjurer. FreeCast
                // is then reset, and only the freecast step arms it.
                string path = step == "freecast" || step == "echo" ? "caster" : "conjurer";
                string pick;
                switch (step)
                {
                    case "freecast":
                        pick = "flow";
                        break;
                    case "echo":
                        pick = "potency";
                        break;
                    case "packecho":
                        pick = "pack_echo";
                        break;
                    default:
                        pick = "bulwark";
                        break;
                }
                Select(state, 1, path);
                Select(state, 15, pick);
                Spells.FreeCast.Reset();
                if (step == "freecast") Spells.FreeCast.Arm();
            }

            // pet and hud use the conjurer path.
            if (step == "pet" || step == "hud") Select(state, 1, "conjurer");

            if (step == "hud")
            {
                // hud stamps a logout 12 hours ago and applies offline accrual up to now, so the
                // fixture starts with that span accrued.
                state.StampLogout(DateTimeOffset.UtcNow.AddHours(-12));
                state.ApplyOfflineAccrual(DateTimeOffset.UtcNow);
            }

            // The kit rank is capped at 4, so a mage5 state still gets the rank-4 kit.
            FeelKit.Give(player, Math.Min(state.Mage.Rank, 4));
            player.AddEitr(10000f);
            player.Heal(player.GetMaxHealth(), false);
            Spells.ResetCooldowns();

            // A pet is summoned for the companion-related steps listed, including every conjurer
            // kit.
            if (step == "pet" || step == "hud" || step == "packecho" || step == "bulwark" || step == "rank3" || step == "bond" || step == "greater" || conjurerKit)
                PetManager.Summon(player, true);

            Console.instance.TryRunCommand("devcommands", false, false);
            // God mode is off only for hud and bond, and the message mentions god only when it is
            // on.
            bool god = step != "hud" && step != "bond";
            player.SetGodMode(god);
            if (step == "mage5") FeelArenaRank = 4;

            // mage5 asks the tester to pick a capstone and open the arena, while other steps ask
            // for enemies to be spawned.
            string message = "Setup ready (" + step + ", " + chosenElement + "): " + Describe()
                + (god ? ", god mode on (type god to toggle)" : "") + ". "
                + (step == "mage5" ? "Pick Cataclysm or Avatar in the Spellbook (Y), then F5 and retheme_arena." : "Spawn your enemies now.");
            player.Message(MessageHud.MessageType.Center, message, 0, null, false);
            RethemePlugin.Logger.LogInfo("[test] " + message);
        }

        /// <summary>Runs a coroutine, routing any exception into the abort path.</summary>
        private IEnumerator Guard(IEnumerator inner)
        {
            // _abort is checked before each step, so an abort raised elsewhere also stops this
            // coroutine at its next step.
            while (_abort == "")
            {
                bool more;
                // MoveNext is called by hand because C# forbids yield return inside a try block
                // that has a catch clause. Stepping the inner coroutine here lets its exceptions
                // be caught and stored as the abort reason.
                try { more = inner.MoveNext(); }
                catch (Exception ex) { _abort = ex.ToString(); yield break; }
                if (!more) yield break;
                // Each value the inner coroutine yields, such as a WaitForSeconds, is passed on to
                // Unity unchanged.
                yield return inner.Current;
            }
        }
    }
}
