/*
 * Runs in-game scenarios for elemental companions, the Ward overlay, the Lance and warrior shield
 * blocking, and adds one row per check to _rows; WriteResults later turns those rows into a
 * markdown table. The scenario coroutines yield WaitForSeconds between steps so spawns, summons
 * and HUD reads can settle before values are compared. They share static game state:
 * PetManager.Current and Life, the Spells ward fields, the WarriorGame kit and flags, and config
 * fields that some scenarios change for a while and then set back. ApplyWarriorSetup builds a
 * warrior from talent picks, installs it as RethemePlugin.State and gives the player a kit for
 * hands-on testing.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using BepInEx;
using HarmonyLib;
using Jotunn.Managers;
using Jotunn.Utils;
using Retheme.Core;
using Retheme.Plugin.Ui;
using UnityEngine;
using UnityEngine.UI;

namespace Retheme.Plugin
{
    // The in-game scenario runner: each row records what to do, what is expected and what actually happened.
    internal sealed partial class TestRunner : MonoBehaviour
    {
        /// <summary>
        /// Deals count tiny frost hits marked with ChillSystem.Marker and credited to p, 0.15 s
        /// apart. The loop stops early once victim compares equal to null, which for a Unity object
        /// also covers a destroyed one.
        /// </summary>
        private static IEnumerator ChillHits(Player p, Character victim, int count)
        {
            // With count 3 and a victim that lives, the hits land at about 0, 0.15 and 0.30 s.
            for (int i = 0; i < count && victim != null; i++)
            {
                var hit = new HitData();
                hit.m_damage.m_frost = 0.01f;
                hit.m_variant = ChillSystem.Marker;
                hit.SetAttacker(p);
                victim.Damage(hit);
                yield return new WaitForSeconds(0.15f);
            }
        }

        /// <summary>
        /// Returns -1 when no Animator exists under c, so a caller can tell a missing animator from
        /// a real speed of 0.
        /// </summary>
        private static float AnimSpeed(Character c)
        {
            var anim = c.GetComponentInChildren<Animator>();
            return anim == null ? -1f : anim.speed;
        }

        /// <summary>
        /// Rows are kept in insertion order, and WriteResults prints them in that same order.
        /// </summary>
        private void AddRow(string name, string manual, string expected, string observed, bool pass)
        {
            _rows.Add(new Row { Scenario = name, Manual = manual, Expected = expected, Observed = observed, Pass = pass });
        }

        /// <summary>
        /// With lightning set, the hit carries lightning damage and the shock marker. Otherwise it
        /// is an unmarked fire hit, which gives a control case. The stagger multiplier defaults to
        /// 1.
        /// </summary>
        private static void ShockHit(Player p, Character victim, bool lightning, float stagger = 1f)
        {
            var hit = new HitData();
            hit.m_staggerMultiplier = stagger;
            hit.SetAttacker(p);
            if (lightning) { hit.m_damage.m_lightning = 0.01f; hit.m_variant = ShockSystem.Marker; }
            else hit.m_damage.m_fire = 0.01f;
            victim.Damage(hit);
        }

        /// <summary>
        /// Destroys the current pet over the network scene and clears the reference. The Life
        /// restore runs even when no pet exists, so each scenario starts from the same stored-life
        /// state.
        /// </summary>
        private static void ClearPet()
        {
            if (PetManager.Current != null)
            {
                ZNetScene.instance.Destroy(PetManager.Current.gameObject);
                PetManager.Current = null;
            }
            PetManager.Life.Restore(false, 1f, 0);
        }

        // One companion per element: summon, Eitr and health checks, then the talents, the Ward overlay,
        // the death cooldown and a fight per element
        private IEnumerator CompanionScenarios(Player player, CharacterState state, MageConfig cfg)
        {
            // Tiers 1, 15 and 20 are set to null before any summon, so the per-element rows
            // compare against CompanionMath with every talent flag false.
            Select(state, 1, null);
            Select(state, 15, null);
            Select(state, 20, null);
            // The level is read once and used for every expected health and damage value below.
            int level = state.Level;
            // Lightning maps to the Earth kind and the stone golem. The prefab name only appears
            // in the row label.
            foreach (var (element, kind, prefabName) in new[]
            {
                ("fire", PetKind.Fire, "Surtling"),
                ("frost", PetKind.Frost, "BlobFrost"),
                ("lightning", PetKind.Earth, "StoneGolem"),
            })
            {
                Select(state, 5, element);
                ClearPet();
                // The large Eitr grant keeps a summon from failing for lack of Eitr. The 0.4 s
                // wait lets the value settle before the baseline is read.
                player.AddEitr(10000f);
                yield return new WaitForSeconds(0.4f);
                float before = player.GetEitr();
                PetManager.Summon(player, false);
                yield return new WaitForSeconds(1f);
                var pet = PetManager.Current;
                // Eitr spent is the drop across the summon. It is compared with PetSummonEitrCost
                // with a 0.3 tolerance, which leaves room for regeneration during the 1 s wait.
                float spent = before - player.GetEitr();
                float health = CompanionMath.Health(cfg, kind, level, false, false, false);
                float scale = CompanionMath.Scale(cfg, kind, false, false);
                // The follow target is read from the pet's ZDO string and compared with the
                // player's name. It is empty when nothing spawned.
                string follows = pet != null ? pet.GetComponent<ZNetView>().GetZDO().GetString(ZDOVars.s_follow, "") : "";
                float size = pet != null ? pet.transform.localScale.x : 0f;
                // Only the x component of localScale is checked against CompanionMath.Scale.
                bool scaled = Near(size, scale, 0.01f);
                bool awake = pet != null && !pet.GetComponent<MonsterAI>().IsSleeping();
                // The onyx-and-aura styling only applies to Earth, so other kinds pass this part
                // automatically.
                bool styled = kind != PetKind.Earth || PetManager.IsGolemStyled(pet);
                // The row passes only when all of these hold: the pet exists, is awake, styled,
                // tamed and follows the player, and its health, Eitr cost and scale fall within
                // their tolerances.
                AddRow($"Summon {kind} companion ({prefabName})",
                    "Press K, look at the companion, check it is friendly, follows you and has the right health",
                    $"tamed, follows {player.GetPlayerName()}, {health:0.#} HP, Eitr spent {cfg.PetSummonEitrCost:0.#}, scale {scale:0.##}",
                    pet == null ? "nothing spawned" :
                        $"tamed={pet.IsTamed()}, awake={awake}, onyx+aura={styled}, follows {follows}, {pet.GetMaxHealth():0.#} HP, Eitr spent {spent:0.#}, scale {size:0.##}",
                    pet != null && awake && styled && pet.IsTamed() && follows == player.GetPlayerName()
                        && Near(pet.GetMaxHealth(), health, 0.5f) && Near(spent, cfg.PetSummonEitrCost, 0.3f) && scaled);
            }

            Select(state, 5, "fire");
            Select(state, 1, "conjurer");
            Select(state, 15, "pack_echo");
            // Three ranks of elemental_stride are written straight into Spent instead of being
            // bought.
            state.Mage.Spent["elemental_stride"] = 3;
            ClearPet();
            player.AddEitr(10000f);
            yield return new WaitForSeconds(0.4f);
            float eitrBefore = player.GetEitr();
            PetManager.Summon(player, false);
            yield return new WaitForSeconds(1f);
            var conjured = PetManager.Current;
            float conjuredSpent = eitrBefore - player.GetEitr();
            // The base speed comes from the Surtling prefab and not from the spawned pet, whose
            // m_speed is the value under test.
            float baseSpeed = ZNetScene.instance.GetPrefab("Surtling").GetComponent<Character>().m_speed;
            // The first flag is true here, for the Conjurer build. The summon rows above pass all
            // false.
            float conjuredHealth = CompanionMath.Health(cfg, PetKind.Fire, level, true, false, false);
            // The expected speed is base × config multiplier × a fixed constant. For example, base
            // 2 and multiplier 1.5 give 2 × 1.5 × 1.065625 = 3.196875.
            float expectedSpeed = baseSpeed * cfg.PetSpeedMultiplier * 1.065625f;
            AddRow("Conjurer + Pack Echo + Stride on the fire pet",
                "Pick all three, summon, compare health, Eitr and walking speed with before",
                $"{conjuredHealth:0.#} HP, Eitr {cfg.PetSummonEitrCost:0.##}, speed {expectedSpeed:0.##}",
                conjured == null ? "nothing spawned" : $"{conjured.GetMaxHealth():0.#} HP, Eitr {conjuredSpent:0.##}, speed {conjured.m_speed:0.##}",
                conjured != null && Near(conjured.GetMaxHealth(), conjuredHealth, 0.5f) && Near(conjuredSpent, cfg.PetSummonEitrCost, 0.3f)
                    && Near(conjured.m_speed, expectedSpeed, 0.01f));
            // Stride and tiers 1 and 15 are reset so the Caster row below sees only its own pick.
            state.Mage.Spent["elemental_stride"] = 0;
            Select(state, 1, null);
            Select(state, 15, null);

            Select(state, 5, "fire");
            Select(state, 1, "caster");
            ClearPet();
            player.AddEitr(10000f);
            yield return new WaitForSeconds(0.4f);
            PetManager.Summon(player, false);
            yield return new WaitForSeconds(1f);
            var caster = PetManager.Current;
            // The second flag is true for the Caster build, and the row also checks size against
            // CasterPetScale within 0.02.
            float casterHealth = CompanionMath.Health(cfg, PetKind.Fire, level, false, true, false);
            AddRow("Caster companion is weaker and smaller",
                "Pick Caster, summon the fire pet, compare health and size with a Conjurer's",
                $"{casterHealth:0.#} HP (x{cfg.CasterPetFactor}), size {cfg.CasterPetScale}",
                caster == null ? "nothing spawned" : $"{caster.GetMaxHealth():0.#} HP, size {caster.transform.localScale.x:0.##}",
                caster != null && Near(caster.GetMaxHealth(), casterHealth, 0.5f) && Near(caster.transform.localScale.x, cfg.CasterPetScale, 0.02f));
            // Health is halved before dismissing, so the stored fraction starts at exactly 0.5.
            if (caster != null) caster.SetHealth(caster.GetMaxHealth() * 0.5f);
            PetManager.Dismiss();
            yield return new WaitForSeconds(4f);
            float stored = PetManager.Life.HealthFraction;
            // The floor only counts 2.5 of the 4 waited seconds, which leaves slack for the stow
            // itself. At 0.02 regen per second the floor is 0.55, and the row passes for a stored
            // value from 0.55 up to but not including 1.
            float floor = 0.5f + cfg.PetStowedRegenPerSecond * 2.5f;
            AddRow("A stowed companion slowly recovers health",
                "Hurt the companion, stow it, wait 4 s, check its stored health",
                $"stored health above {floor:P0} (was 50%)", $"stored {stored:P1}", stored >= floor && stored < 1f);

            Select(state, 1, null);
            Select(state, 10, "elemental_ward");
            player.AddEitr(10000f);
            // Pool, expiry and cooldown are zeroed so the cast starts from an empty Ward and
            // cannot be refused by a cooldown.
            Spells.WardPool = 0f;
            Spells.WardExpiresAt = 0f;
            Spells.ResetWardCooldownForTest();
            Spells.CastAbility(player);
            yield return new WaitForSeconds(0.4f);
            float poolMax = Spells.WardPoolMax;
            // PlayerShield gives (shown, fill fraction). Right after the cast the fill is expected
            // to be 1 within 0.01.
            var (shown, full) = HudView.PlayerShield;
            // The pool is set directly rather than through damage. After 0.4 s the HUD should show
            // 0.25.
            Spells.WardPool = poolMax * 0.25f;
            yield return new WaitForSeconds(0.4f);
            float quarter = HudView.PlayerShield.Item2;
            Spells.WardPool = 0f;
            yield return new WaitForSeconds(0.4f);
            // With the pool at 0 the overlay should report not shown.
            bool hidden = !HudView.PlayerShield.Item1;
            AddRow("Ward overlay on the health bar shows the remaining pool",
                "Cast Ward and take some hits, watch the blue layer over your health bar",
                "full after the cast, 25% at a quarter pool, hidden when the Ward is spent",
                $"max {poolMax:0.#}, shown {shown}, full {full:0.00}, quarter {quarter:0.00}, hidden {hidden}",
                poolMax > 0f && shown && Mathf.Abs(full - 1f) < 0.01f && Mathf.Abs(quarter - 0.25f) < 0.01f && hidden);
            // Expiring the Ward stops it from absorbing damage in later scenarios.
            Spells.WardExpiresAt = 0f;
            Select(state, 10, null);

            // The death cooldown is cut to 4 s to keep the wait short, and the saved value is put
            // back after the row.
            double savedCooldown = cfg.PetDeathCooldownSeconds;
            cfg.PetDeathCooldownSeconds = 4d;
            ClearPet();
            player.AddEitr(10000f);
            yield return new WaitForSeconds(0.3f);
            PetManager.Summon(player, false);
            yield return new WaitForSeconds(0.8f);
            var doomed = PetManager.Current;
            bool hadPet = doomed != null;
            if (doomed != null)
            {
                var kill = new HitData();
                // A huge generic damage value makes the summoned pet die from a single hit.
                kill.m_damage.m_damage = 100000f;
                doomed.Damage(kill);
            }
            float waited = 0f;
            // Polls in 0.2 s steps, up to 6 s, until the dead pet is no longer PetManager.Current.
            while (waited < 6f && PetManager.Current != null)
            {
                yield return new WaitForSeconds(0.2f);
                waited += 0.2f;
            }
            float eitrAtRetry = player.GetEitr();
            PetManager.Summon(player, false);
            yield return new WaitForSeconds(0.3f);
            // Blocked means no pet appeared, Life reports that it cannot summon, and Eitr dropped
            // by less than 3. A real summon would spend the full cost.
            bool blocked = PetManager.Current == null && !PetManager.Life.CanSummon(PetManager.Now) && player.GetEitr() > eitrAtRetry - 3f;
            // Waits out the remaining cooldown plus a 0.4 s margin before the second attempt.
            yield return new WaitForSeconds((float)PetManager.Life.SecondsUntilReady(PetManager.Now) + 0.4f);
            PetManager.Summon(player, false);
            yield return new WaitForSeconds(0.5f);
            bool resummoned = PetManager.Current != null;
            AddRow("Fallen companion: cooldown before resummon",
                "Let the companion die, try K at once, then again after the wait",
                "blocked (no Eitr spent) while recovering, summonable after the cooldown",
                $"blocked={blocked}, summoned afterwards={resummoned}", hadPet && blocked && resummoned);
            cfg.PetDeathCooldownSeconds = savedCooldown;

            foreach (var (element, kind) in new[] { ("fire", PetKind.Fire), ("frost", PetKind.Frost), ("lightning", PetKind.Earth) })
            {
                Select(state, 5, element);
                ChillSystem.UseRolls(Fixed40());
                ClearPet();
                player.AddEitr(10000f);
                yield return new WaitForSeconds(0.4f);
                PetManager.Summon(player, false);
                yield return new WaitForSeconds(1f);
                // Last hit and last award are cleared, and the Chill counters are recorded, so
                // every value below belongs to this fight alone.
                PetManager.LastPetHit = null;
                KillCredit.LastAward = null;
                int countedBefore = ChillSystem.Counted;
                int seenBefore = ChillSystem.SeenMarked;
                var pet = PetManager.Current;
                // One skeleton is spawned 4 m ahead. Its out point is not needed here.
                var spawned = SpawnCluster(player, 1, out _, "Skeleton", 4f);
                var target = spawned[0].GetComponent<Character>();
                ChillSystem.Key(target);
                PetManager.AttackTarget(target);
                waited = 0f;
                // Polls in 0.25 s steps, up to 20 s, until the target dies or is gone.
                while (waited < 20f && target != null && !target.IsDead())
                {
                    yield return new WaitForSeconds(0.25f);
                    // Steps of 0.25 add up exactly in floating point, so waited % 3 < 0.25 is true
                    // at 0, 3, 6 s and so on. The attack order is issued again at those times
                    // until the pet lands a hit.
                    if (!PetManager.LastPetHit.HasValue && target != null && !target.IsDead() && waited % 3f < 0.25f)
                        PetManager.AttackTarget(target);
                    waited += 0.25f;
                }
                yield return new WaitForSeconds(0.5f);
                var petHit = PetManager.LastPetHit;
                var award = KillCredit.LastAward;
                // Chill hits are a delta against the recorded count, and only Frost requires at
                // least one.
                int chillHits = ChillSystem.Counted - countedBefore;
                // Expected damage uses all false flags and is compared with the recorded pet hit
                // within 0.1.
                float damage = CompanionMath.Damage(cfg, kind, level, false, false, false, false);
                bool chillOk = kind != PetKind.Frost || chillHits >= 1;
                // When the pet never hit, the row shows the distance and pet health instead, with
                // -1 standing for a missing object.
                string observed = petHit.HasValue
                    ? $"seen marked {ChillSystem.SeenMarked - seenBefore} ({ChillSystem.LastRejection}); hit for {petHit.Value.Item1:0.#}, credit by pet={award?.Item1}, chill hits counted {chillHits}"
                    : $"pet never hit (target dead={target == null || target.IsDead()}, pet-to-target {(pet != null && target != null ? Vector3.Distance(pet.transform.position, target.transform.position) : -1f):0.#} m, pet hp {(pet != null ? pet.GetHealth() : -1f):0})";
                AddRow($"{kind} companion fights",
                    "Send the companion at a skeleton with L and watch it kill it",
                    $"hit for {damage:0.#}, kill credited to you via the pet" + (kind == PetKind.Frost ? ", each hit counts toward Chill" : ""),
                    observed,
                    petHit.HasValue && Near(petHit.Value.Item1, damage, 0.1f) && award.HasValue && award.Value.Item1 && chillOk);
                ClearHostiles(spawned);
            }
            // Leaves no pet and no tier 5 pick for the scenarios that follow.
            ClearPet();
            Select(state, 5, null);
        }

        /// <summary>
        /// Places count prefabs on a 1.2 m ring around a point that lies distance ahead of the
        /// player at ground height. Each one is lifted by 0.2 × 1.2 = 0.24 m. With count 4 the
        /// angles are 0°, 90°, 180° and 270°. With count 1 the single spawn sits 1.2 m along +x
        /// from the point.
        /// </summary>
        private static List<GameObject> SpawnCluster(Player player, int count, out Vector3 point,
            string prefabName = "Boar", float distance = 8f)
        {
            var p = player.transform.position + player.transform.forward * distance;
            p.y = ZoneSystem.instance.GetSolidHeight(p);
            // The out point is the ring centre, not any spawn position.
            point = p;
            var prefab = ZNetScene.instance.GetPrefab(prefabName);
            var list = new List<GameObject>();
            for (int i = 0; i < count; i++)
            {
                float a = i * Mathf.PI * 2f / count;
                var c = p + new Vector3(Mathf.Cos(a), 0.2f, Mathf.Sin(a)) * 1.2f;
                list.Add(Instantiate(prefab, c, Quaternion.identity));
            }
            // Syncs transforms so that physics queries made right after the spawn see the new
            // colliders where they were placed.
            Physics.SyncTransforms();
            return list;
        }

        /// <summary>
        /// Spawns one prefab 12 m ahead and 0.2 m above the ground. It returns null when the name
        /// is not a known prefab.
        /// </summary>
        private static GameObject SpawnPrefab(Player player, string name, out Vector3 point)
        {
            var p = player.transform.position + player.transform.forward * 12f;
            p.y = ZoneSystem.instance.GetSolidHeight(p) + 0.2f;
            point = p;
            var prefab = ZNetScene.instance.GetPrefab(name);
            return prefab == null ? null : Instantiate(prefab, p, Quaternion.identity);
        }

        private IEnumerator LanceCase(Player player, string name, float totalDamage, float cost, string manual)
        {
            // Eitr is topped up and cooldowns cleared so the cast cannot be refused. LastLance is
            // nulled so a stale record cannot pass.
            player.AddEitr(10000f);
            Spells.ResetCooldowns();
            yield return new WaitForSeconds(0.5f);
            float before = player.GetEitr();
            Spells.LastLance = null;
            Spells.CastLance(player);
            yield return new WaitForSeconds(0.3f);
            float spent = before - player.GetEitr();
            var last = Spells.LastLance;
            // The total is expected to split evenly over fire, frost and lightning. A total of 30
            // gives 10 each, each checked within 0.05.
            float each = totalDamage / 3f;
            _rows.Add(new Row
            {
                Scenario = name,
                Manual = manual,
                Expected = $"{each:0.##} fire / {each:0.##} frost / {each:0.##} lightning, Eitr spent {cost:0.##}",
                Observed = last == null ? "no cast recorded" :
                    $"{last.Value.Item1:0.##} / {last.Value.Item2:0.##} / {last.Value.Item3:0.##}, Eitr spent {spent:0.##}",
                Pass = last != null && Near(last.Value.Item1, each, 0.05f) && Near(last.Value.Item2, each, 0.05f)
                    && Near(last.Value.Item3, each, 0.05f) && Near(spent, cost, 0.3f),
            });
        }

        /// <summary>
        /// Overwrites ResultsPath on every call with a markdown table. The aborted line appears
        /// only when _abort is not empty.
        /// </summary>
        private void WriteResults()
        {
            var sb = new StringBuilder();
            sb.AppendLine($"# Retheme test run {DateTime.Now:yyyy-MM-dd HH:mm:ss}");
            if (_abort != "") sb.AppendLine().AppendLine("**ABORTED:** " + _abort);
            sb.AppendLine().AppendLine("| Scenario | What I'd ask you to do | Expected | Observed | Result |")
              .AppendLine("| --- | --- | --- | --- | --- |");
            foreach (var r in _rows)
                sb.AppendLine($"| {r.Scenario} | {r.Manual} | {r.Expected} | {r.Observed} | {(r.Pass ? "PASS" : "FAIL")} |");
            File.WriteAllText(ResultsPath, sb.ToString());
        }

        private void ApplyWarriorSetup(string step, string picks)
        {
            var player = Player.m_localPlayer;
            var cfg = RethemePlugin.Config;
            // Natural spawns are turned off and pets, clutter and hostiles are cleared, so the
            // setup starts in an empty area.
            NoNaturalSpawns = true;
            ClearPet();
            ClearClutter(200f);
            ClearHostiles(80f);
            // Builds a warrior with 5 promotions. The defaults are tried first and the caller's
            // picks after them.
            var w = NewWarrior(cfg, 5);
            foreach (var (level, option) in WarriorDefaults) WarriorTryPick(w, level, option);
            // Picks are split on commas and spaces, and null is treated as an empty list. An id
            // found in no tier is logged and skipped.
            foreach (var id in (picks ?? "").Split(new[] { ',', ' ' }, StringSplitOptions.RemoveEmptyEntries))
            {
                var tier = WarriorCatalog.Tiers.FirstOrDefault(t => t.Options.Contains(id));
                if (tier == null) { RethemePlugin.Logger.LogWarning($"[test] warrior pick '{id}' is not an option; ignored"); continue; }
                WarriorTryPick(w, tier.Level, id);
            }
            // every held upgrade bought on top of the picks
            w.SetProgressForTesting(w.Level, long.MaxValue);
            bool again;
            do { again = false; foreach (var up in w.ActiveDefinition.Upgrades) if (w.PurchaseMastery(up, true).Ok) again = true; } while (again);
            RethemePlugin.State = w;
            // The state swap comes first, then the kit is rebuilt against the new state.
            FreshWarrior();
            FeelKit.Give(player, 4);
            FeelKit.GiveExtras(player, new[] { "Battleaxe", "AtgeirIron", "KnifeSilver" });
            FillStamina(player);
            player.Heal(player.GetMaxHealth(), false);
            // Dev commands are enabled before god mode is switched off, and the message tells the
            // tester that god mode is off.
            Console.instance.TryRunCommand("devcommands");
            player.SetGodMode(false);
            FeelArenaRank = 4;
            // Choices are ordered by tier key, and underscores become spaces for display.
            var names = w.ActiveState.Choices.OrderBy(kv => kv.Key)
                .Select(kv => kv.Value.Replace('_', ' '));
            var msg = $"Setup ready ({step}, Plains): level {w.Level}, {w.ActiveRankName}, " +
                $"picks: {string.Join(", ", names)}. ` Maneuver, Y ultimate once picked. " +
                "No enemies yet: stage up, then press F5 and type retheme_arena. " +
                "God mode off.";
            player.Message(MessageHud.MessageType.Center, msg);
            RethemePlugin.Logger.LogInfo($"[test] {msg}");
        }

        /// <summary>
        /// A pick that is not open at this rank is logged at info level and ignored, so setup
        /// carries on.
        /// </summary>
        private static void WarriorTryPick(CharacterState state, int tier, string option)
        {
            if (!state.SelectTalent(tier, option, true).Ok)
                RethemePlugin.Logger.LogInfo($"[test] warrior pick {option} (tier {tier}) not open at this rank; skipped");
        }

        private static void Incoming(Player p, HitData h)
        {
            // Sends the hit through the damage RPC with 0L as the first argument, in the same way
            // as a hit from the network.
            RpcDamage.Invoke(p, new object[] { 0L, h });
        }

        /// <summary>
        /// Each promotion grants (1 &lt;&lt; 28) − 1 = 268435455 combat XP and then promotes using
        /// a FakeInventory of the promotion trophies. One more grant follows the loop, and at rank
        /// 2 progress is set to level 20.
        /// </summary>
        private static CharacterState NewWarrior(MageConfig cfg, int promotions)
        {
            var state = CharacterState.CreateNew(cfg, null);
            state.SwitchClass("warrior", true);
            var inventory = new FakeInventory(cfg.PromotionTrophies);
            for (int i = 0; i < promotions; i++)
            {
                state.GrantCombatXp((1 << 28) - 1);
                state.Promote(inventory, true);
            }
            state.GrantCombatXp((1 << 28) - 1);
            if (state.ActiveState.Rank == 2) state.SetProgressForTesting(20, long.MaxValue);
            return state;
        }

        private static void FreshWarrior()
        {
            // A new kit object replaces the static one, so no per-kit state from earlier scenarios
            // carries over.
            WarriorGame.Kit = new WarriorKit(WarriorGame.Config, null);
        }

        private static WarriorBuild CurrentWarriorBuild()
        {
            return WarriorBuild.From(RethemePlugin.State);
        }

        private static HitData IncomingHit(Player p, Character attacker, float blunt = 5f)
        {
            // The hit lands 1 m above the player's position with a direction opposite the player's
            // forward, and it is blockable. Blunt damage defaults to 5.
            var hit = new HitData { m_point = p.transform.position + Vector3.up, m_dir = -p.transform.forward, m_blockable = true };
            hit.m_damage.m_blunt = blunt;
            hit.SetAttacker(attacker);
            return hit;
        }

        private static void ClearHostiles(IEnumerable<GameObject> list)
        {
            // Null entries, which include objects already destroyed, are skipped.
            foreach (var g in list) if (g != null) ZNetScene.instance.Destroy(g);
        }

        private IEnumerator ShieldBlockScenarios(Player player, CharacterState w, Character attacker)
        {
            // The game shield decides what counts as a block: take a real one so these
            // checks ask nothing of a particular common shield
            var shield = ObjectDB.instance.m_items.Select(i => i == null ? null : i.GetComponent<ItemDrop>())
                .FirstOrDefault(d => d != null && d.m_itemData.m_shared.m_itemType == ItemDrop.ItemData.ItemType.Shield
                    && d.m_itemData.m_shared.m_timedBlockBonus > 1f);
            // With no shield that has a timed-block bonus above 1, the scenario records one
            // failing row and stops.
            if (shield == null)
            {
                AddRow("Parry window and block cost through the game's block", "Equip a shield and block", "block resolves with the Warrior hooks", "no shield with a timed-block bonus found in the game data", false);
                yield break;
            }
            // The shield is added to the inventory and equipped. Failing either step records a
            // failing row and ends the scenario.
            var shieldItem = player.GetInventory().AddItem(shield.gameObject.name, 1, 1, 0, 0L, "", false, false);
            if (shieldItem == null || !player.EquipItem(shieldItem))
            {
                AddRow("Shield block scenarios", "Equip a shield", "equipped", $"could not equip {shield.gameObject.name}", false);
                yield break;
            }
            yield return new WaitForSeconds(0.3f);
            // The attacker id is looked up once and passed to every HitWhileBlocking call.
            long attackerId = WarriorGame.TargetId(attacker);
            Pick(w, 1, "duelist");
            w.ActiveState.Spent["steady_hands"] = 3;
            // Parry at the final window (0.3 s): Duelist's 0.35 s reaches it, plain 0.25 s does not
            var wide = HitWhileBlocking(player, attacker, 0.3f, attackerId);
            // HitWhileBlocking returns (parried, Opening uptime, block timer restored).
            bool parried = wide.Item1;
            float uptime = wide.Item2;
            bool restored = wide.Item3;
            Pick(w, 1, null);
            w.ActiveState.Spent["steady_hands"] = 0;
            // Without Duelist and Steady Hands, 0.3 s should be a plain block, while 0.1 s is a
            // parry either way.
            bool noClass = HitWhileBlocking(player, attacker, 0.3f, attackerId).Item1;
            bool tight = HitWhileBlocking(player, attacker, 0.1f, attackerId).Item1;
            AddRow("Duelist and Steady Hands widen the parry window to 0.35 s", "Block and let a hit land about 0.3 s in, with and without the class",
                "0.30 s is a parry with the class (4 s Opening), a plain block without it, and 0.10 s is a parry either way; the block timer is put back",
                $"[{LastBlockDiag}] 0.30 s widened: parry {parried} Opening {uptime:0.0} s, timer restored {restored}; 0.30 s plain: parry {noClass}; 0.10 s: parry {tight}",
                parried && Near(uptime, 4f, 0.2f) && restored && !noClass && tight);
            Pick(w, 1, "sentinel");
            Pick(w, 5, "bastion");
            Pick(w, 15, "unyielding");
            // Real shield block path: the parry flag decides Sentinel & Unyielding
            FreshWarrior();
            WarriorGame.BlockWasParry = true;
            // The savings add up, so the total is 0.6 and 20 × (1 − 0.6) = 8. With no picks the
            // cost stays 20.
            float cost = WarriorGame.ModifyBlockCost(player, 20f);
            Pick(w, 15, null);
            Pick(w, 5, null);
            Pick(w, 1, null);
            float plainCost = WarriorGame.ModifyBlockCost(player, 20f);
            AddRow("Block stamina: Sentinel, Bastion with a shield and Unyielding add into one 60% saving", "Block with and without the picks",
                "20 becomes 8; with no picks stays 20",
                $"{cost:0.#}; {plainCost:0.#}", Near(cost, 8f, 0.01f) && Near(plainCost, 20f, 0.01f));
            // Immovable: a guard break with a clock on it keeps you standing once per 15 s
            Pick(w, 20, "immovable");
            FreshWarrior();
            WarriorGame.BlockWasParry = false;
            WarriorGame.LastImmovable = false;
            // Stamina is set to 5 through the reference, below the 20 cost, so the block breaks
            // the guard.
            StaminaRef(player) = 5f;
            // The first block should cost just under the 5 stamina held, between 4.5 and 5, and
            // set LastImmovable. The second comes during the cooldown and must cost more than 15.
            float first = WarriorGame.ModifyBlockCost(player, 20f);
            bool flagged = WarriorGame.LastImmovable;
            float second = WarriorGame.ModifyBlockCost(player, 20f);
            Pick(w, 20, null);
            AddRow("Immovable: a guard-breaking block leaves you on your feet, once per 15 s",
                "With 5 stamina, block a heavy hit twice in a row",
                "first block costs 4.95 (stamina left at about 0), second is the full 20 (cooling down) times the always-on half-strength Braced saving",
                $"{first:0.##}, then {second:0.##}", flagged && first < 5f && first > 4.5f && second > 15f);
            // Stamina is refilled and the shield unequipped and removed, and tier 20 is cleared
            // again so later scenarios start without the shield or Immovable.
            FillStamina(player);
            player.UnequipItem(shieldItem);
            player.GetInventory().RemoveItem(shieldItem);
            Pick(w, 20, null);
        }
    }
}
