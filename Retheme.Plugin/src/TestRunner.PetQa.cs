/*
 * Runs companion-pet QA scenarios in a live game and provides small helpers for dumping prefabs
 * and setting up ranger tests. PetQaScenarios is a coroutine: each scenario picks options on a
 * CharacterState, clears and summons a pet through PetManager, waits in game time, then records a
 * row through AddRow with the expected text, the observed text and a pass flag. Scenarios share
 * PetManager's static state (Current, LastPetHit, ShieldPool, Life), so each one clears the pet
 * before starting and after finishing. DumpPrefab writes a text report of one prefab's components,
 * stats, renderers, particles and lights to the BepInEx root folder.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using BepInEx;
using Retheme.Core;
using UnityEngine;

namespace Retheme.Plugin
{
    internal sealed partial class TestRunner : MonoBehaviour
    {
        /// <summary>
        /// Always writes a file, even when the lookup fails, in which case the file holds the
        /// single line "prefab not found". ZNetScene.instance is dereferenced without a check, so a
        /// scene must be loaded. Each prefab name gets its own file, and calling again overwrites
        /// it.
        /// </summary>
        private static void DumpPrefab(string name)
        {
            ZNetScene scene = ZNetScene.instance;
            GameObject prefab = scene.GetPrefab(name);
            List<string> lines = new List<string>();
            if (prefab == null)
            {
                lines.Add("prefab not found");
            }
            else
            {
                Character character = prefab.GetComponent<Character>();
                BaseAI baseAi = prefab.GetComponent<BaseAI>();
                MonsterAI monsterAi = prefab.GetComponent<MonsterAI>();
                // The first line is a presence map of the main gameplay components. LevelEffects
                // is searched for in inactive children too, because it can sit below the root.
                lines.Add($"{name}: Character={character != null} MonsterAI={monsterAi != null} " +
                    $"AnimalAI={prefab.GetComponent<AnimalAI>() != null} Tameable={prefab.GetComponent<Tameable>() != null} " +
                    $"Humanoid={prefab.GetComponent<Humanoid>() != null} CharacterDrop={prefab.GetComponent<CharacterDrop>() != null} " +
                    $"LevelEffects={prefab.GetComponentInChildren<LevelEffects>(true) != null}");
                if (character != null)
                {
                    // The three damage modifiers are printed slash-separated in frost/fire/blunt
                    // order.
                    lines.Add($"hp {character.m_health} boss {character.m_boss} faction {character.m_faction} " +
                        $"speed {character.m_speed} walk {character.m_walkSpeed} run {character.m_runSpeed} flying {character.m_flying} " +
                        $"swim {character.m_swimSpeed} tolerateWater {character.m_tolerateWater} tolerateFire {character.m_tolerateFire} " +
                        $"dmgMods {character.m_damageModifiers.m_frost}/{character.m_damageModifiers.m_fire}/{character.m_damageModifiers.m_blunt}");
                }
                if (monsterAi != null)
                {
                    lines.Add($"alertRange {monsterAi.m_alertRange} hearRange {monsterAi.m_hearRange} viewRange {monsterAi.m_viewRange} " +
                        $"sleeping {monsterAi.m_sleeping} wake {monsterAi.m_wakeupRange} minAttackInt {monsterAi.m_minAttackInterval} " +
                        $"avoidFire {monsterAi.m_avoidFire} afraidOfFire {monsterAi.m_afraidOfFire} " +
                        $"circle {monsterAi.m_circleTargetInterval} circleDist {monsterAi.m_circleTargetDistance} jumpInterval {monsterAi.m_jumpInterval}");
                }
                if (baseAi != null)
                {
                    lines.Add($"pathAgent {baseAi.m_pathAgentType} randomMove {baseAi.m_randomMoveRange} avoidWater {baseAi.m_avoidWater}");
                }
                Humanoid humanoid = prefab.GetComponent<Humanoid>();
                if (humanoid != null)
                {
                    // Wrapping m_defaultItems in a one-element array lets SelectMany turn a null
                    // array into an empty sequence, so the loop never iterates over null.
                    foreach (GameObject drop in new[] { humanoid.m_defaultItems }.SelectMany(x => x ?? Array.Empty<GameObject>()))
                    {
                        ItemDrop item = drop.GetComponent<ItemDrop>();
                        // Default items without an ItemDrop are skipped silently, so the report
                        // only lists entries that have item data.
                        if (item == null)
                        {
                            continue;
                        }
                        ItemDrop.ItemData.SharedData shared = item.m_itemData.m_shared;
                        Attack attack = shared.m_attack;
                        lines.Add($"ATTACK {drop.name}: type {attack.m_attackType} range {attack.m_attackRange} projectile {(attack.m_attackProjectile != null ? attack.m_attackProjectile.name : "none")} " +
                            $"anim {attack.m_attackAnimation} dmg blunt {shared.m_damages.m_blunt} slash {shared.m_damages.m_slash} pierce {shared.m_damages.m_pierce} " +
                            $"frost {shared.m_damages.m_frost} fire {shared.m_damages.m_fire} lightning {shared.m_damages.m_lightning} " +
                            $"aiAttackRange {shared.m_aiAttackRange} interval {shared.m_aiAttackInterval} onlyInCombat {shared.m_aiWhenFlying}");
                    }
                }
                // The bounds start as a zero-size box at the prefab's position, so the result
                // always contains that point even if every renderer sits elsewhere. Particle
                // renderers are skipped so particle effects don't inflate the mesh size.
                Bounds bounds = new Bounds(prefab.transform.position, Vector3.zero);
                foreach (Renderer renderer in prefab.GetComponentsInChildren<Renderer>(true))
                {
                    if (renderer is ParticleSystemRenderer)
                    {
                        continue;
                    }
                    bounds.Encapsulate(renderer.bounds);
                }
                lines.Add($"mesh bounds size {bounds.size} scale {prefab.transform.localScale}");
                // This second pass lists every renderer, including the particle renderers excluded
                // from the bounds above. It prints "-" when a renderer has no shared material.
                foreach (Renderer renderer in prefab.GetComponentsInChildren<Renderer>(true))
                {
                    lines.Add($"RENDERER {renderer.GetType().Name} {renderer.name} shader {(renderer.sharedMaterial != null ? renderer.sharedMaterial.shader.name : "-")}");
                }
                foreach (ParticleSystem particles in prefab.GetComponentsInChildren<ParticleSystem>(true))
                {
                    ParticleSystem.MainModule main = particles.main;
                    // constantMax is the upper constant of the start-size curve, which is enough
                    // to spot oversized particles.
                    lines.Add($"PS {particles.name} loop {main.loop} size {main.startSize.constantMax} space {main.simulationSpace} playOnAwake {main.playOnAwake}");
                }
                foreach (Light light in prefab.GetComponentsInChildren<Light>(true))
                {
                    lines.Add($"LIGHT {light.name} range {light.range} intensity {light.intensity}");
                }
                // This catch-all lists every other component by type name. Transforms and the
                // kinds already reported above are skipped to keep the file short.
                foreach (Component other in prefab.GetComponentsInChildren<Component>(true))
                {
                    if (other is Transform or Renderer or ParticleSystem or Light)
                    {
                        continue;
                    }
                    lines.Add($"COMP {other.GetType().Name} on {other.name}");
                }
                if (character != null)
                {
                    lines.Add($"hit/death/spawn effects: {character.m_hitEffects.m_effectPrefabs.Length} / {character.m_deathEffects.m_effectPrefabs.Length} / spawn {(monsterAi == null ? "" : "")}");
                }
                CharacterDrop drops = prefab.GetComponent<CharacterDrop>();
                if (drops != null)
                {
                    lines.Add("drops: " + string.Join(", ", drops.m_drops.Select(d => d.m_prefab.name)));
                }
            }
            // With name "Surtling", for example, the file is retheme-prefab-Surtling.txt in the
            // BepInEx root folder.
            File.WriteAllLines(Path.Combine(Paths.BepInExRootPath, $"retheme-prefab-{name}.txt"), lines);
        }
        /// <summary>
        /// This is the predicate handed to probe.AssertSingle. Only tamed characters whose prefab
        /// name is one of the companion prefabs count, so wild copies of the same creatures never
        /// trip the single-pet check. For example, an untamed StoneGolem returns false.
        /// </summary>
        private static bool IsMagePetPrefab(Character c)
        {
            string p = Utils.GetPrefabName(c.gameObject);
            return c.IsTamed() && (p == "Surtling" || p == "BlobFrost" || p == "BlobFrost" || p == "StoneGolem");
        }

        /// <summary>
        /// Scenarios run strictly in sequence, and each one leaves the pet cleared for the next.
        /// cfg.PetDeathCooldownSeconds is changed during the save-and-load cooldown scenario and
        /// put back right after it.
        /// </summary>
        private IEnumerator PetQaScenarios(Player player, CharacterState state, MageConfig cfg)
        {
            Select(state, 1, null);
            Select(state, 15, null);
            Select(state, 20, null);
            // Saved here so the death-cooldown scenario can force 60 s and then restore the
            // player's setting.
            double savedCooldown = cfg.PetDeathCooldownSeconds;
            PetProbe probe;

            // Two summon/dismiss cycles per element leave nothing behind.
            foreach ((string elementTag, PetKind kind) in new[] { ("fire", PetKind.Fire), ("frost", PetKind.Frost), ("lightning", PetKind.Earth) })
            {
                // The "lightning" element tag pairs with PetKind.Earth, the golem companion, as
                // the loop's tuple list shows.
                Select(state, 5, elementTag);
                ClearPet();
                // Topping up eitr by 10000 keeps the summon cost from blocking any summon in the
                // cycle.
                player.AddEitr(10000f);
                yield return new WaitForSeconds(0.5f);
                probe = MagePetProbe(player, kind.ToString());
                probe.Baseline();
                // Runs two summon/dismiss cycles with 4 s of watching, which matches the "for 4 s"
                // wording in the row below.
                yield return probe.Cycle(2, 4f);
                AddRow($"{kind} companion: summon and dismiss twice leaves nothing behind",
                    "Summon and dismiss twice (K, Shift+K), watch for a huge flat sprite or anything left standing",
                    "pet ready each time, no nested network object, no oversized renderer or particle for 4 s, characters and network objects back to baseline",
                    probe.Summary(), probe.Failures.Count == 0);
                // Failures are cleared so the recall row reports only its own problems while
                // reusing the same probe and baseline.
                probe.Failures.Clear();

                yield return probe.Spawn();
                PetManager.Recall(player);
                yield return probe.WatchVisuals(3f);
                probe.AssertSingle(IsMagePetPrefab);
                Character recalled = PetManager.Current;
                // styleOk is automatically true for fire and frost, so only the golem must pass
                // the styling check.
                bool styleOk = kind != PetKind.Earth || (recalled != null && PetManager.IsGolemStyled(recalled));
                AddRow($"{kind} companion: recall", "Walk away and press K to recall it",
                    "one pet at your side, no oversized visual" + (kind == PetKind.Earth ? ", onyx skin and aura intact" : ""),
                    probe.Summary() + (styleOk ? "" : "; golem not styled"), probe.Failures.Count == 0 && styleOk);

                // The golem: onyx skin with a steady crackle of small sparks around it and no big flash quad.
                if (kind == PetKind.Earth && recalled != null)
                {
                    // The aura is found by child name. If it is missing, the array is empty,
                    // flashQuiet is vacuously true and crackle depends on config alone, but the
                    // row still fails on auraRoot being null.
                    Transform auraRoot = recalled.transform.Find("retheme_lightning_aura");
                    ParticleSystem[] aura = auraRoot != null ? auraRoot.GetComponentsInChildren<ParticleSystem>(true) : Array.Empty<ParticleSystem>();
                    // Crackle also passes when PetGolemAura is at or below 0.001, which treats an
                    // aura turned off in config as acceptable.
                    bool crackle = aura.Any(ps => ps.main.loop && ps.emission.enabled) || cfg.PetGolemAura <= 0.001f;
                    // Non-looping systems (the one-shot flash) must stay silent.
                    bool flashQuiet = aura.Where(ps => !ps.main.loop).All(ps => !ps.emission.enabled && ps.particleCount == 0);
                    AddRow("Golem visuals: onyx skin, lightning crackle, no flash quad", "Look at the golem: black glossy skin, small blue-white sparks around it, no big flat sprite",
                        "aura object present, looping crackle emitting, one-shot flash silenced, skin styled",
                        $"aura={auraRoot != null}, crackle={crackle}, flashQuiet={flashQuiet}, styled={PetManager.IsGolemStyled(recalled)}, systems={aura.Length}",
                        auraRoot != null && crackle && flashQuiet && PetManager.IsGolemStyled(recalled));
                }

                // The golem's hands and back pieces must match the body's shader, colour and value
                // after each fresh summon and after a restyle.
                if (kind == PetKind.Earth)
                {
                    ClearPet();
                    yield return new WaitForSeconds(0.5f);
                    List<string> results = new List<string>();
                    bool allOk = true;
                    // Three rounds, each: summon, wait 6 s, check, restyle with Reapply, wait 3 s,
                    // check again, then dismiss. A missing golem stops the loop early and fails
                    // the row.
                    for (int round = 0; round < 3; round++)
                    {
                        player.AddEitr(10000f);
                        PetManager.Summon(player, false);
                        yield return new WaitForSeconds(6f);
                        Character golem = PetManager.Current;
                        if (golem == null)
                        {
                            allOk = false;
                            results.Add("no golem");
                            break;
                        }
                        string fresh = PetManager.GolemUniformity(golem);
                        PetManager.Reapply();
                        yield return new WaitForSeconds(3f);
                        string restyled = PetManager.GolemUniformity(golem);
                        results.Add($"summon {round + 1}: {fresh} / after restyle: {restyled}");
                        // A GolemUniformity result counts as passing only when it starts with
                        // "ok". Any other text fails the round but is still recorded in the row.
                        allOk &= fresh.StartsWith("ok") && restyled.StartsWith("ok");
                        PetManager.Dismiss();
                        yield return new WaitForSeconds(1f);
                    }
                    AddRow("Golem hands and back pieces match the body", "Summon the golem a few times: hands and back crystal are the same dark slate blue as the body, never solid black",
                        "every mesh part uses the body's shader, colour and value, 6 s after each summon and after a restyle", string.Join("; ", results), allOk);
                }
                ClearPet();
                yield return new WaitForSeconds(1f);
            }

            // The frost companion lands a hit; the recorded hit carries its PetKind.
            Select(state, 5, "frost");
            Select(state, 1, null);
            ClearPet();
            player.AddEitr(10000f);
            yield return new WaitForSeconds(0.4f);
            PetManager.Summon(player, false);
            yield return new WaitForSeconds(1.5f);
            // LastPetHit is reset so the wait loop below reacts only to a hit landed in this
            // scenario.
            PetManager.LastPetHit = null;
            List<GameObject> enemy = SpawnCluster(player, 1, out Vector3 _, "Skeleton", 4f);
            PetManager.AttackTarget(enemy[0].GetComponent<Character>());
            float waitedAttack = 0f;
            // Polls every 0.25 s for up to 30 s, which is about 120 checks, and stops as soon as a
            // hit is recorded.
            while (waitedAttack < 30f && !PetManager.LastPetHit.HasValue)
            {
                yield return new WaitForSeconds(0.25f);
                waitedAttack += 0.25f;
            }
            (float hitAmount, PetKind hitKind)? frostHit = PetManager.LastPetHit;
            AddRow("Frost companion lands a hit after summon", "Send the frost companion at a skeleton with L", "a frost hit within 30 s",
                frostHit is null ? "no hit landed" : $"{frostHit.Value.hitKind} hit for {frostHit.Value.hitAmount:0.#}", frostHit is not null && frostHit.Value.hitKind == PetKind.Frost);
            Destroy(enemy);
            ClearPet();
            yield return new WaitForSeconds(1f);

            // Size and health per element for a Caster and a Conjurer.
            PetManager.Life.Restore(false, 1f, 0);
            foreach ((string elementTag, PetKind kind) in new[] { ("fire", PetKind.Fire), ("frost", PetKind.Frost), ("lightning", PetKind.Earth) })
            {
                Select(state, 5, elementTag);
                Select(state, 1, "caster");
                ClearPet();
                player.AddEitr(10000f);
                yield return new WaitForSeconds(0.4f);
                PetManager.Summon(player, false);
                yield return new WaitForSeconds(1f);
                Character caster = PetManager.Current;
                // The expected health uses the state's current level, so both the caster and the
                // conjurer rows compare against the same level.
                int levelCap = state.Level;
                // Expected values come from CompanionMath with the caster's flag pattern. The
                // conjurer below uses a different pattern. Tolerances are 0.01 on scale and 0.5 on
                // health.
                float casterScale = CompanionMath.Scale(cfg, kind, true, false);
                float casterHp = CompanionMath.Health(cfg, kind, levelCap, false, true, false);
                AddRow($"Caster {kind} companion: size and health", "Pick Caster, summon, compare with a Conjurer's pet",
                    $"scale {casterScale:0.###}, {casterHp:0.#} HP", caster == null ? "nothing spawned" : $"scale {caster.transform.localScale.x:0.###}, {caster.GetMaxHealth():0.#} HP",
                    caster != null && Near(caster.transform.localScale.x, casterScale, 0.01f) && Near(caster.GetMaxHealth(), casterHp, 0.5f));

                ClearPet();
                Select(state, 1, "conjurer");
                player.AddEitr(10000f);
                yield return new WaitForSeconds(0.4f);
                PetManager.Summon(player, false);
                yield return new WaitForSeconds(1f);
                Character conjurer = PetManager.Current;
                float conjurerHp = CompanionMath.Health(cfg, kind, levelCap, true, false, false);
                float conjurerScale = CompanionMath.Scale(cfg, kind, false, false);
                AddRow($"Conjurer {kind} companion: size and health", "Pick Conjurer, summon", $"scale {conjurerScale:0.###}, {conjurerHp:0.#} HP",
                    conjurer == null ? "nothing spawned" : $"scale {conjurer.transform.localScale.x:0.###}, {conjurer.GetMaxHealth():0.#} HP",
                    conjurer != null && Near(conjurer.transform.localScale.x, conjurerScale, 0.01f) && Near(conjurer.GetMaxHealth(), conjurerHp, 0.5f));
                ClearPet();
                Select(state, 1, null);
            }

            // Swapping to a different element respawns a different companion (fire to lightning) and
            // the health fraction survives.
            Select(state, 5, "fire");
            ClearPet();
            player.AddEitr(10000f);
            yield return new WaitForSeconds(0.4f);
            probe = MagePetProbe(player, "swap");
            probe.Baseline();
            PetManager.Summon(player, false);
            yield return new WaitForSeconds(1f);
            // Health is set to half before the element swap. The check later accepts a fraction
            // within 0.06 of 0.5, so roughly 44% to 56% passes.
            PetManager.Current?.SetHealth(PetManager.Current.GetMaxHealth() * 0.5f);
            Select(state, 5, "lightning");
            yield return new WaitForSeconds(2f);
            Character golemSwap = PetManager.Current;
            probe.AssertSingle(IsMagePetPrefab);
            // -1 is used when no pet exists. It can never be near 0.5, so the row fails.
            float swapFraction = golemSwap != null ? golemSwap.GetHealth() / golemSwap.GetMaxHealth() : -1f;
            bool swapped = golemSwap != null && PetManager.CurrentKind == PetKind.Earth
                && Utils.GetPrefabName(golemSwap.gameObject) == "StoneGolem" && PetManager.IsGolemStyled(golemSwap);
            yield return probe.WatchVisuals(3f);
            Select(state, 5, "frost");
            yield return new WaitForSeconds(2f);
            Character frostOoze = PetManager.Current;
            // The second swap, to frost, must produce a BlobFrost, and AssertSingle must still see
            // exactly one companion.
            bool frost = frostOoze != null && Utils.GetPrefabName(frostOoze.gameObject) == "BlobFrost";
            probe.AssertSingle(IsMagePetPrefab);
            PetManager.Dismiss();
            yield return new WaitForSeconds(3f);
            // After the dismiss and a 3 s wait, the probe's counts are checked against its
            // baseline with zero leaks allowed.
            probe.AssertNoLeaks(0);
            AddRow("Changing element swaps the companion", "Switch the element at a fire while the pet is out",
                "golem at 50% health, then frost ooze, one pet each time, nothing leaked",
                $"golem={swapped}, health {swapFraction:P0}, frost={frost}, {probe.Summary()}", swapped && Near(swapFraction, 0.5f, 0.06f) && frost && probe.Failures.Count == 0);

            // A stray companion is destroyed and only the live one stays.
            Select(state, 5, "fire");
            ClearPet();
            player.AddEitr(10000f);
            yield return new WaitForSeconds(0.4f);
            PetManager.Summon(player, false);
            yield return new WaitForSeconds(1f);
            Character livePet = PetManager.Current;
            // The stray is a tamed StoneGolem, one of the companion prefabs, spawned next to the
            // live fire pet. The row passes only if exactly one object is purged and Current is
            // still the live pet.
            GameObject stray = SpawnPrefab(player, "StoneGolem", out Vector3 _);
            stray?.GetComponent<Character>()?.SetTamed(true);
            yield return new WaitForSeconds(0.5f);
            int purged = PetManager.PurgeStrays();
            yield return new WaitForSeconds(0.8f);
            // Unity's overloaded == reports destroyed objects as null, so stray == null checks
            // that the stray was actually destroyed.
            AddRow("Stray companions are removed, the live one stays", "Quit with the pet out and reload: no second pet", "1 stray removed, live pet untouched",
                $"removed {purged}, live pet kept={livePet != null && PetManager.Current == livePet}, stray gone={stray == null}",
                purged == 1 && livePet != null && PetManager.Current == livePet && stray == null);
            ClearPet();

            // Save and load: an out pet comes back free, at its saved health fraction.
            Select(state, 5, "frost");
            ClearPet();
            player.AddEitr(10000f);
            yield return new WaitForSeconds(0.4f);
            PetManager.Summon(player, false);
            yield return new WaitForSeconds(1f);
            // Health is set to 60% before encoding. The pet is then destroyed directly and Current
            // is nulled, so Restore runs from the encoded line alone, as on a reload.
            PetManager.Current?.SetHealth(PetManager.Current.GetMaxHealth() * 0.6f);
            string petLine = PetManager.Encode();
            if (PetManager.Current != null)
            {
                ZNetScene.instance.Destroy(PetManager.Current.gameObject);
                PetManager.Current = null;
            }
            PetManager.Restore(petLine);
            float waitedReturn = 0f;
            // Polls every 0.2 s for up to 4 s for the restored pet to appear.
            while (PetManager.Current == null && waitedReturn < 4f)
            {
                yield return new WaitForSeconds(0.2f);
                waitedReturn += 0.2f;
            }
            Character returned = PetManager.Current;
            float returnFraction = returned != null ? returned.GetHealth() / returned.GetMaxHealth() : -1f;
            AddRow("Save and load brings the companion back", "Quit with the pet out, reload the world", "an out pet returns free of charge at 60% health",
                $"line {petLine}, back={returned != null}, health {returnFraction:P0}",
                petLine.StartsWith("pet1|1|") && returned != null && Near(returnFraction, 0.6f, 0.05f));
            ClearPet();

            // A dead companion stays on cooldown across save and load.
            cfg.PetDeathCooldownSeconds = 60d;
            PetManager.Life.Died(PetManager.Now);
            string deadLine = PetManager.Encode();
            // Life is reset before Restore, so a blocked summon can only come from the cooldown
            // carried in deadLine.
            PetManager.Life.Restore(false, 1f, 0);
            PetManager.Restore(deadLine);
            bool stillOnCooldown = !PetManager.Life.CanSummon(PetManager.Now);
            AddRow("A fallen companion's cooldown survives save and load", "Let it die, quit and reload", "still recovering after load",
                $"line {deadLine}, blocked={stillOnCooldown}", stillOnCooldown);
            cfg.PetDeathCooldownSeconds = savedCooldown;
            ClearPet();

            // Conjurer Bulwark: the shield soaks a hit, and picking Pack Echo at 15 drops it.
            Select(state, 5, "fire");
            Select(state, 1, "conjurer");
            Select(state, 15, "bulwark");
            ClearPet();
            player.AddEitr(10000f);
            yield return new WaitForSeconds(0.4f);
            PetManager.Summon(player, false);
            float waitedShield = 0f;
            // The shield pool may fill after the summon, so this waits up to 4 s, in 0.2 s steps,
            // for it to become positive.
            while (PetManager.ShieldPool <= 0f && waitedShield < 4f)
            {
                yield return new WaitForSeconds(0.2f);
                waitedShield += 0.2f;
            }
            Character shielded = PetManager.Current;
            float shieldBefore = PetManager.ShieldPool;
            float hpBefore = shielded != null ? shielded.GetHealth() : 0f;
            if (shielded != null)
            {
                // A bare HitData with 4 blunt damage and no attacker is enough to test absorption.
                HitData soak = new HitData();
                soak.m_damage.m_blunt = 4f;
                shielded.Damage(soak);
            }
            yield return new WaitForSeconds(0.3f);
            // The shield soaked the hit if the pool shrank while health stayed within 0.01 of its
            // value before the hit.
            bool shieldSoaked = shielded != null && PetManager.ShieldPool < shieldBefore && Near(shielded.GetHealth(), hpBefore, 0.01f);
            Select(state, 15, "pack_echo");
            yield return new WaitForSeconds(0.5f);
            // Dropping the shield requires all three: Bulwark off, the pool at or below zero, and
            // Pack Echo active.
            bool shieldDropped = !PetManager.Bulwark && PetManager.ShieldPool <= 0f && Spells.PackEcho;
            AddRow("Bulwark shield takes a hit; swapping to Pack Echo drops the shield", "Conjurer + Bulwark: hit the pet, then swap the tier-15 pick",
                "shield absorbs a 4 damage hit with no health lost; Pack Echo replaces it",
                $"shield {shieldBefore:0.#}, absorbed={shieldSoaked}, shield gone after swap={shieldDropped}", shieldBefore > 0f && shieldSoaked && shieldDropped);
            ClearPet();
            // Selections for tiers 1, 15 and 5 are nulled and the pet is cleared, so later tests
            // start from the same blank picks the coroutine began with.
            Select(state, 1, null);
            Select(state, 15, null);
            Select(state, 5, null);
            ClearPet();
        }

        /// <summary>
        /// Builds a ranger through the normal promotion path. Each loop grants (1 &lt;&lt; 28) - 1
        /// = 268435455 combat XP and then promotes using a FakeInventory filled with the configured
        /// promotion trophies. A final XP grant follows the loop.
        /// </summary>
        private static CharacterState NewRanger(MageConfig cfg, int promotions)
        {
            CharacterState state = CharacterState.CreateNew(cfg, null);
            state.SwitchClass("ranger", true);
            FakeInventory bag = new FakeInventory(cfg.PromotionTrophies);
            for (int i = 0; i < promotions; i++)
            {
                state.GrantCombatXp((1 << 28) - 1);
                state.Promote(bag, true);
            }
            // At the final rank, jump straight to level 20.
            state.GrantCombatXp((1 << 28) - 1);
            // Only a state that ends at rank 2 is forced to level 20. Lower ranks keep whatever
            // level the XP grants gave them.
            if (state.ActiveState.Rank == 2)
            {
                state.SetProgressForTesting(20, long.MaxValue);
            }
            return state;
        }

        /// <summary>
        /// Resets shared ranger state between tests: dismisses the wolf, clears the rain and gives
        /// RangerGame a new kit built from its config.
        /// </summary>
        private static void FreshRanger()
        {
            WolfManager.Dismiss();
            RangerGame.ClearRain();
            RangerGame.Kit = new RangerKit(RangerGame.Config, null);
        }

        /// <summary>
        /// Sets eitr to an exact value by filling it first and then spending the difference. For
        /// example, if eitr caps at 200 and value is 30, topping up gives 200 and UseEitr(170)
        /// leaves 30. A value at or above the cap leaves eitr at the cap.
        /// </summary>
        private static void SetEitr(Player p, float value)
        {
            p.AddEitr(100000f);
            float current = p.GetEitr();
            if (value < current)
            {
                p.UseEitr(current - value);
            }
        }

        /// <summary>
        /// Builds a Bows-skill hit aimed at the victim's centre point with only pierce damage,
        /// attributed to the player. Its collider is the first one found in the victim's children,
        /// and its direction defaults to the player's forward vector.
        /// </summary>
        private static HitData ArrowHit(Player p, Character victim, float pierce, Vector3? dir = null)
        {
            HitData hit = new HitData
            {
                m_skill = Skills.SkillType.Bows,
                m_hitCollider = victim.GetComponentInChildren<Collider>(),
                m_point = victim.GetCenterPoint(),
                m_dir = dir ?? p.transform.forward
            };
            hit.m_damage.m_pierce = pierce;
            hit.SetAttacker(p);
            return hit;
        }

        /// <summary>
        /// This overload takes a sequence, so calls like Destroy(enemy) with a
        /// List&lt;GameObject&gt; resolve here rather than to Unity's Object.Destroy. Null or
        /// already destroyed entries are skipped, and the rest go through
        /// ZNetScene.instance.Destroy.
        /// </summary>
        private static void Destroy(IEnumerable<GameObject> list)
        {
            foreach (GameObject go in list)
            {
                if (go != null)
                {
                    ZNetScene.instance.Destroy(go);
                }
            }
        }
    }
}
