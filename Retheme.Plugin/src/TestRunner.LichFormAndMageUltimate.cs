/*
 * Runs in-game coroutine scenarios for the necromancer's Final Oath and Lich Form ultimates and
 * the mage's Cataclysm and Avatar ultimates, recording one pass/fail row per check through AddRow.
 * Each scenario follows the same pattern: reset the static NecromancerGame or mage state, pick
 * talents, pin health, skills or config values, cast, yield frames or seconds so the game can
 * process the cast, then compare measured values with figures derived from the same config and
 * rule objects the game uses. NecromancerGame, RethemePlugin.State and the shared config objects
 * are global, so each scenario changes them in sequence and puts saved durations and the saved
 * character state back before it ends. Later steps rely on earlier ones, such as the chosen build,
 * the life floor and the captured base run speed.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using BepInEx.Configuration;
using HarmonyLib;
using Jotunn.Managers;
using Retheme.Plugin.Ui;
using Retheme.Core;
using UnityEngine;

namespace Retheme.Plugin;

internal sealed partial class TestRunner : MonoBehaviour
    {
        /// <summary>
        /// Final Oath: a point-blank volley is checked against the Siphon caps,
        /// Blood Magic XP equal to one native raise per ghost, the single curse it
        /// leaves and the spirit damage the target takes.
        /// </summary>
        private IEnumerator OathDamageScenario(
            Player player, CharacterState state, bool boss, float expected)
        {
            // Clears game state and the ultimate cooldown so the cast below is not refused by a
            // cooldown left over from an earlier scenario.
            NecromancerGame.ResetForTest();
            state.ResetUltimateCooldown();

            var target = NecroDummy(player, "Draugr_Elite", 0.5f, 0f);
            target.m_boss = boss;
            // Normal spirit resistance makes the measured health loss match the expected spirit
            // figure, and poison immunity keeps any poison component out of that loss.
            target.m_damageModifiers.m_spirit = HitData.DamageModifier.Normal;
            target.m_damageModifiers.m_poison = HitData.DamageModifier.Immune;
            // A 5000 HP pool keeps the dummy alive through the volley, so the full damage can be
            // read as lost health.
            target.SetMaxHealth(5000);
            target.SetHealth(5000);
            // Half a metre in front of the player makes the volley point-blank, and SyncTransforms
            // lets physics queries made during the cast see the new position at once.
            target.transform.position = player.transform.position + player.transform.forward * 0.5f;
            Physics.SyncTransforms();
            float hp = target.GetHealth();

            // GetSkill is not public, so it is reached through reflection, and the returned Skill
            // is changed in place through its fields.
            var blood = (Skills.Skill)AccessTools.Method(typeof(Skills), "GetSkill")
                .Invoke(player.GetSkills(), new object[] { Skills.SkillType.BloodMagic });
            // The real level and accumulator are saved here and put back after the XP comparison,
            // and both are pinned at 50 and 0 so the cast's gain can be repeated exactly below.
            float skillLevel = blood.m_level;
            float skillProgress = blood.m_accumulator;
            blood.m_level = 50f;
            blood.m_accumulator = 0f;

            var cfg = NecromancerGame.Config;
            float maxHealth = player.GetMaxHealth();
            // At 10% health the Siphon healing has room to land and is not clipped by full health.
            player.SetHealth(maxHealth * 0.1f);
            NecromancerGame.CastUltimate(player);

            // Two frames give the ghosts time to hit and the skill gain time to be applied before
            // it is read.
            yield return null;
            yield return null;

            // The post-cast skill is captured, the skill is reset to the same 50/0 start, and
            // FinalOathGhostCount native raises of 1 are applied, so equal results mean the cast
            // gave exactly one native raise per ghost.
            float afterLevel = blood.m_level;
            float afterAccumulator = blood.m_accumulator;
            blood.m_level = 50f;
            blood.m_accumulator = 0f;
            for (int i = 0; i < cfg.FinalOathGhostCount; i++)
            {
                player.RaiseSkill(Skills.SkillType.BloodMagic, 1f);
            }
            // The last clause stops a cast that gave no XP at all from passing because both sides
            // stayed at 50/0.
            bool raiseOnce = Near(afterLevel, blood.m_level, 0.001f)
                && Near(afterAccumulator, blood.m_accumulator, 0.001f)
                && (afterLevel > 50f || afterAccumulator > 0f);
            blood.m_level = skillLevel;
            blood.m_accumulator = skillProgress;

            // Spreads the expected damage evenly over the ghosts; for example, an expected 500
            // over 25 ghosts gives 20 per ghost.
            float perGhost = expected / cfg.FinalOathGhostCount;
            float rate = NecromancerGame.Kit.Rules.SiphonRate(
                NecromancerGame.Build, SiphonSource.Spell, false);
            // Each ghost's heal is clipped to the per-hit cap, multiplied by the ghost count, and
            // the total is clipped to the window cap. Example: 20 damage at rate 0.1 gives 2,
            // under a 5 HP per-hit cap; 25 ghosts give 50, and a 30% window cap on 100 max health
            // lowers that to 30.
            float expectedSiphon = Mathf.Min(
                    Mathf.Min(perGhost * rate, maxHealth * cfg.SiphonHitCapPct)
                        * cfg.FinalOathGhostCount,
                    maxHealth * cfg.SiphonWindowCapPct);
            // Passes only when every ghost is gone, the XP matches, and the recorded Siphon is
            // within 0.05 of the capped figure.
            AddRow(boss
                    ? "Boss Oath contacts give capped Siphon and one XP award each"
                    : "Same-frame Oath contacts share Siphon and give one XP award each",
                "Measure a point-blank volley against the Siphon cap and 25 native Blood Magic raises",
                $"Siphon {expectedSiphon:0.##}, Blood Magic matches 25 native raises",
                $"Siphon {NecromancerGame.LastSiphon:0.##}, matching XP={raiseOnce}",
                NecromancerGame.FinalOathGhostsAlive == 0 && raiseOnce
                    && Near(NecromancerGame.LastSiphon, expectedSiphon, 0.05f));

            NecroFull(player, 1000f);
            var curses = NecromancerGame.Kit.Curses;
            long id = NecromancerGame.IdOf(target);
            // The single-curse check runs only for the non-boss dummy. It needs exactly one curse
            // record, the dummy cursed, and the player as its owner.
            if (!boss)
            {
                AddRow("A full Final Oath volley leaves a single curse",
                    "Hit one dummy with the full wave",
                    "one curse on the dummy",
                    $"{curses.Count} records, dummy cursed {curses.IsCursed(id)}",
                    curses.Count == 1 && curses.IsCursed(id)
                        && curses.OwnerOf(id) == NecromancerGame.IdOf(player));
            }

            // The Spirit effect deals its damage over its lifetime, so the test waits its full ttl
            // plus a quarter second before reading health. If no effect was applied, the row fails
            // without waiting.
            var spirit = target.GetSEMan().GetStatusEffect(SEMan.s_statusEffectSpirit);
            if (spirit != null)
            {
                yield return new WaitForSeconds(spirit.m_ttl + 0.25f);
            }
            // Health lost is measured against the baseline taken before the cast, with an 8%
            // tolerance on the caller's expected figure.
            float taken = hp - target.GetHealth();
            AddRow(boss
                    ? "A boss takes half the Final Oath damage"
                    : "A lone dummy takes the full Final Oath volley",
                "Cast at a point-blank dummy with normal spirit resistance",
                $"{expected:0} spirit damage",
                $"{taken:0.##} health lost, Spirit applied {spirit != null}",
                spirit != null && Near(taken, expected, expected * 0.08f));
            NecroGone(target);
        }

        /// <summary>
        /// Scans every Transform in the loaded scenes on each call and counts the ones named as
        /// Oath ghost visuals, so its cost grows with scene size.
        /// </summary>
        private static int CountOathVisuals()
            => UnityEngine.Object.FindObjectsByType<Transform>(
                FindObjectsSortMode.None).Count(t => t.name == "retheme_oath_ghost");

        private IEnumerator LichFormScenarios(Player player, CharacterState saved)
        {
            // A 50% life floor is what the later 49% and 50% raise attempts test against.
            NecromancerGame.Config.ThrallLifeFloorPct = 0.5f;
            NecromancerGame.UseCheapRaiseForTest();
            var mageConfig = RethemePlugin.Config;
            var cfg = NecromancerGame.Config;
            // The default form and shield-linger durations are saved because they are shortened
            // for the expiry checks and put back afterwards.
            double oldSeconds = cfg.LichSeconds;
            double oldLinger = cfg.LichShieldLingerSeconds;
            CharacterState necro = NewNecro(mageConfig, 5);
            // The new character becomes the global state, so the game code reads its level and
            // picks.
            RethemePlugin.State = necro;
            NecromancerGame.ResetForTest();
            NecromancerGame.ResetLichForTest();
            Pick(necro, 1, null);
            Pick(necro, 5, null);
            Pick(necro, 10, null);
            Pick(necro, 15, null);
            Pick(necro, 20, null);
            player.SetGodMode(true);
            NecroFull(player, 1000f);
            yield return new WaitForSeconds(1.5f);
            // Pending is captured before the cast. noCooldown checks that neither the body swap
            // nor the form started, meaning the unpicked key did nothing.
            bool pending = necro.UltimatePickPending;
            NecromancerGame.CastUltimate(player);
            bool noCooldown = !LichSwapSpike.Active && !NecromancerGame.LichActive;
            AddRow("Level 50 row: unpicked ultimate does nothing",
                "Press Y at level 50 before choosing",
                "pick pending, key inert",
                $"level {necro.Level} rank {necro.ActiveState.Rank}, pending {pending}, form {NecromancerGame.LichActive}",
                necro.Level >= 50 && pending && noCooldown);

            Pick(necro, 50, "lich_form");
            // Base run speed is captured before the form starts, so both the +25% bonus and its
            // removal can be checked against it.
            float baseRun = player.m_runSpeed;
            NecromancerGame.CastUltimate(player);
            yield return new WaitForSeconds(0.6f);
            // After 0.6 s the shared cooldown should show 148–150 s, which allows for the elapsed
            // time and for rounding to whole seconds.
            long shown = necro.UltimateCooldownSecondsRemaining(DateTimeOffset.UtcNow);
            AddRow("Lich Form starts on the ultimate key and uses the shared cooldown",
                "Pick Lich Form, press Y",
                "form active, cooldown about 150 s",
                $"active {NecromancerGame.LichActive}, cooldown {shown}s, cast {NecromancerGame.LastUltimate?.Ok}",
                NecromancerGame.LichActive
                    && NecromancerGame.LastUltimate is { Ok: true } && shown >= 148 && shown <= 150);
            // Expected run speed is base × (1 + LichRunSpeedBonus); for example, 7 with a 0.25
            // bonus gives 8.75.
            AddRow("Lich Form: skeleton body, +25% run speed, drain mode on",
                "Look at the player while in the form",
                "skeleton mesh worn, run speed x1.25, Siphon in Lich mode",
                $"swap {LichSwapSpike.Active} ({LichSwapSpike.LastNote}), run {baseRun:0.##} -> {player.m_runSpeed:0.##}, siphon lich {NecromancerGame.Kit.Siphon.Lich}",
                LichSwapSpike.Active && Near(player.m_runSpeed, baseRun * (1f + cfg.LichRunSpeedBonus), 0.01f)
                    && NecromancerGame.Kit.Siphon.Lich);
            // Yielding the shot coroutine runs it to completion before the scenario goes on.
            yield return LichSwapSpike.Shot("lich-form");

            // GetDodgeStaminaUse is not public, so it is called through reflection and its boxed
            // float is unboxed.
            float dodge = (float)AccessTools.Method(typeof(Player), "GetDodgeStaminaUse")
                .Invoke(player, null);
            AddRow("Lich Form: dodging costs no stamina",
                "Dodge in the form",
                "dodge cost 0",
                $"dodge cost {dodge:0.##}",
                Near(dodge, 0f, 0.001f));

            // A second cast during the cooldown must be refused with the UltimateOnCooldown
            // reason, which the pattern match checks through the bound result.
            NecromancerGame.CastUltimate(player);
            AddRow("A second cast is refused while the cooldown runs",
                "Press Y again", "refused, form unchanged",
                $"{NecromancerGame.LastUltimate?.Reason}",
                NecromancerGame.LastUltimate is { Ok: false } r && r.Reason == Failure.UltimateOnCooldown);

            float max = player.GetMaxHealth();
            player.SetHealth(max * 0.5f);
            // Siphon windows are reset, Lich mode is forced on and LastSiphon is zeroed, so the
            // 50-damage drain on an arbitrary id is measured from a clean start.
            NecromancerGame.Kit.Siphon.Reset();
            NecromancerGame.Kit.Siphon.Lich = true;
            NecromancerGame.LastSiphon = 0f;
            NecromancerGame.DrainForTest(player, 50f, 123456789L);
            // Expected heal is 50 × spell rate × LichDrainMultiplier, clipped to the per-hit cap.
            // Example: rate 0.2 and multiplier 2 give 20, which a 5% cap on 200 max health lowers
            // to 10.
            float expectedHeal = Mathf.Min(
                    50f * NecromancerGame.Kit.Rules.SiphonRate(
                            NecromancerGame.Build, SiphonSource.Spell, false)
                        * cfg.LichDrainMultiplier,
                    max * cfg.SiphonHitCapPct);
            AddRow("Lich drain: an uncursed target heals at double the spell rate",
                "Hit an uncursed enemy with Wither in the form",
                $"heals {expectedHeal:0.##} with Blood Thrift and the 5% per-hit cap",
                $"healed {NecromancerGame.LastSiphon:0.##}",
                Near(NecromancerGame.LastSiphon, expectedHeal, 0.05f));

            NecromancerGame.Kit.Siphon.Reset();
            NecromancerGame.Kit.Siphon.Lich = true;
            NecromancerGame.LastSiphon = 0f;
            // Forty 5000-damage drains, with health set to 1 before each one so every heal has
            // room; each hit is clipped to the per-hit cap and the running total to
            // LichWindowCapPct.
            for (int i = 0; i < 40; i++)
            {
                player.SetHealth(1f);
                NecromancerGame.DrainForTest(player, 5000f, 5L);
            }
            // LastSiphon, zeroed above, is read as the total for the window.
            float windowTotal = NecromancerGame.LastSiphon;
            // The pass band runs from the window cap minus one per-hit cap up to the window cap,
            // each ±0.5; for 200 max health, 40% and 5% give 70–80.
            AddRow("Lich drain: the 5 s healing cap is 40% of max health",
                "Drain many hits at once",
                $"total at most {max * cfg.LichWindowCapPct:0.#} (40% of {max:0.#})",
                $"drained {windowTotal:0.#}",
                windowTotal <= max * cfg.LichWindowCapPct + 0.5f
                    && windowTotal >= max * cfg.LichWindowCapPct - max * cfg.SiphonHitCapPct - 0.5f);

            // Waiting past the 5 s window lets the next drain start with no healing already
            // counted against the cap.
            yield return new WaitForSeconds(5.2f);
            NecromancerGame.Shield.Clear();
            NecromancerGame.Kit.Siphon.Reset();
            NecromancerGame.Kit.Siphon.Lich = true;
            player.SetHealth(max);
            NecromancerGame.DrainForTest(player, 5000f, 6L);
            // At full health the whole capped drain goes into the shield; for example, 200 max
            // health, a 5% cap and a 1.5 fill multiplier give 15.
            float expectedFill = max * cfg.SiphonHitCapPct * cfg.LichShieldFillMultiplier;
            AddRow("Healing past full health fills the Bone Shield",
                "Drain at full health",
                $"shield {expectedFill:0.#} from capped drain, no health restored",
                $"shield {NecromancerGame.Shield.Pool:0.#}, overheal {NecromancerGame.LastOverheal:0.#}",
                Near(NecromancerGame.Shield.Pool, expectedFill, 0.1f));

            // The wait lets the HUD refresh before its shield tuple (bar shown, covered fraction)
            // is read. The fraction is compared with pool ÷ max health, clamped to 0–1.
            yield return new WaitForSeconds(0.6f);
            var (live, shown2) = HudView.PlayerShield;
            float expectedFraction = Mathf.Clamp01(NecromancerGame.Shield.Pool / max);
            AddRow("The Bone Shield shows as a bar on the health bar",
                "Look at the health bar with a Bone Shield",
                $"bar on, covering {expectedFraction * 100f:0.#}% of it",
                $"bar on {live}, covers {shown2 * 100f:0.#}% (pool {NecromancerGame.Shield.Pool:0.#} of {max:0.#} health)",
                live && Near(shown2, expectedFraction, 0.02f));

            float pool0 = NecromancerGame.Shield.Pool;
            float health0 = player.GetHealth();
            // A slash hit equal to half the pool should halve the pool and leave health untouched.
            var hit = new HitData { m_point = player.GetCenterPoint(), m_dir = Vector3.forward };
            hit.m_damage.m_slash = pool0 * 0.5f;
            player.ApplyDamage(hit, false, false, HitData.DamageModifier.Normal);
            AddRow("Bone Shield absorbs damage before health",
                "Take a hit while shielded",
                "pool drops by the hit, health unchanged",
                $"pool {pool0:0.#} -> {NecromancerGame.Shield.Pool:0.#}, health {health0:0.#} -> {player.GetHealth():0.#}",
                Near(NecromancerGame.Shield.Pool, pool0 * 0.5f, 0.2f)
                    && Near(player.GetHealth(), health0, 0.2f));
            // The pool is emptied so the healing-overflow check starts from zero.
            NecromancerGame.Shield.Clear();

            // With 4 HP missing, a 10 HP heal restores 4 and turns the other 6 into shield at the
            // fill multiplier, limited by LichShieldMaxPct. The 2 × max heal afterwards overflows
            // enough to reach that ceiling.
            player.SetHealth(max - 4f);
            player.Heal(10f, false);
            float filled = NecromancerGame.Shield.Pool;
            bool fullStands = Near(player.GetHealth(), max, 0.05f);
            player.Heal(2f * max, false);
            AddRow("Ordinary healing converts only its overflow and respects the Bone Shield ceiling",
                "Deliver healing through the same path used by food regeneration and meads",
                $"4 HP restored, 6 HP converted at x{cfg.LichShieldFillMultiplier:0.##}, ceiling {max * cfg.LichShieldMaxPct:0.##}",
                $"health full={fullStands}, first fill {filled:0.##}, capped pool {NecromancerGame.Shield.Pool:0.##}",
                fullStands
                    && Near(filled, Mathf.Min(6f * cfg.LichShieldFillMultiplier,
                        max * cfg.LichShieldMaxPct), 0.05f)
                    && Near(NecromancerGame.Shield.Pool, max * cfg.LichShieldMaxPct, 0.05f));

            var nb = NecromancerGame.Build;
            // At 49% health, one point under the 50% floor set earlier, the raise must fail with
            // LifeFloor. At 50% it must succeed.
            player.SetHealth(max * 0.49f);
            double nnow = NecromancerGame.Now;
            bool refused = !NecromancerGame.TryRaiseOne(player, nb, nnow,
                    true, out NecromancerFailure why, false)
                && why == NecromancerFailure.LifeFloor;
            player.SetHealth(max * 0.5f);
            float lifeBefore = player.GetHealth();
            bool raised = NecromancerGame.TryRaiseOne(player, nb, nnow, true,
                out _, false);
            yield return new WaitForSeconds(0.3f);
            // The second raise is given a time two seconds after the current clock, and health
            // must still be unchanged after both raises.
            bool raised2 = NecromancerGame.TryRaiseOne(player, nb, NecromancerGame.Now + 2.0,
                true, out _, false);
            yield return new WaitForSeconds(0.5f);
            AddRow("In the form raising a thrall costs no life",
                "Raise thralls with K while in Lich Form",
                "health unchanged after two raises",
                $"raised {raised}/{raised2}, health {lifeBefore:0.#} -> {player.GetHealth():0.#}",
                raised && raised2 && Near(player.GetHealth(), lifeBefore, 0.5f));
            AddRow("Lich Form still requires the Raise Thrall life floor",
                "Attempt a free raise at 49% health, then at 50%",
                "49% refused, 50% succeeds with zero cost",
                $"49% result {why}, 50% raised={raised}",
                refused && raised);

            // Needs at least two thralls. The second one is moved 30 m ahead and both are set to
            // 30% health, so only the near one should gain more than 0.5 HP from the drain. With
            // fewer thralls the row is recorded as failed.
            var thralls = NecromancerGame.ThrallList.ToList();
            if (thralls.Count >= 2)
            {
                var nearThrall = thralls[0];
                var farThrall = thralls[1];
                farThrall.transform.position = player.transform.position
                                               + player.transform.forward * 30f;
                Physics.SyncTransforms();
                nearThrall.SetHealth(nearThrall.GetMaxHealth() * 0.3f);
                farThrall.SetHealth(farThrall.GetMaxHealth() * 0.3f);
                float nBefore = nearThrall.GetHealth();
                float fBefore = farThrall.GetHealth();
                NecromancerGame.Kit.Siphon.Reset();
                NecromancerGame.Kit.Siphon.Lich = true;
                player.SetHealth(max * 0.5f);
                NecromancerGame.LastShared = 0f;
                NecromancerGame.DrainForTest(player, 50f, 7L);
                AddRow("Healing is shared with minions within 20 m only",
                    "Drain with thralls near and far",
                    "the near thrall heals, the far one (30 m) does not",
                    $"near {nBefore:0.#} -> {nearThrall.GetHealth():0.#}, far {fBefore:0.#} -> {farThrall.GetHealth():0.#}, shared to {NecromancerGame.LastSharedCount}",
                    nearThrall.GetHealth() > nBefore + 0.5f
                        && Near(farThrall.GetHealth(), fBefore, 0.01f));
            }
            else
            {
                AddRow("Healing is shared with minions within 20 m only",
                    "Drain with thralls near and far",
                    "two thralls available",
                    $"only {thralls.Count} thrall(s) raised", false);
            }

            // New picks at levels 5 and 15 change the build, so Build and Kit are read again for
            // the minion-rate check.
            Pick(necro, 5, "soulreaper");
            Pick(necro, 15, "hunger");
            nb = NecromancerGame.Build;
            var nk = NecromancerGame.Kit;
            var brand = NecroDummy(player, "Draugr_Elite", 4f, 0f);
            long brandId = NecromancerGame.IdOf(brand);
            // The Wither hit on the 4 m dummy is expected to leave Soul Brand, which the row
            // checks through KindOf.
            nk.OnWitherHit(nb, NecromancerGame.Now, brandId, NecromancerGame.IdOf(player),
                0f, true, false);
            nk.Siphon.Reset();
            nk.Siphon.Lich = true;
            player.SetHealth(max * 0.5f);
            var wraith = nk.ThrallStats(nb, ThrallType.Wraith, NecromancerGame.Now);
            var minionHit = new HitData();
            float sb = NecromancerGame.LastSiphon;
            // minionHit starts empty and is read after OnMinionHit for its total damage, so the
            // expected drain uses whatever damage the call wrote into it. The drain itself is the
            // change in LastSiphon.
            NecromancerGame.OnMinionHit(brand, minionHit, new Minion
            { Kind = MinionKind.Thrall, Type = ThrallType.Wraith, Stats = wraith });
            // Minion rate with the branded flag set, times the Lich multiplier, limited by the
            // per-hit cap.
            float minionRate = nk.Rules.SiphonRate(nb, SiphonSource.Minion, true)
                               * cfg.LichDrainMultiplier;
            float minionExpectedRaw = Mathf.Min(minionHit.GetTotalDamage() * minionRate,
                max * cfg.SiphonHitCapPct);
            float minionDrained = NecromancerGame.LastSiphon - sb;
            AddRow("Lich Wraith hits use the minion rate with Hunger, Blood Thrift and Soul Brand",
                "Drive a Wraith thrall hit on a branded target",
                $"minion-rate capped drain {minionExpectedRaw:0.##}",
                $"drained {minionDrained:0.##}",
                nk.Curses.KindOf(brandId) == CurseKind.SoulBrand
                    && minionExpectedRaw > 0f && Near(minionDrained, minionExpectedRaw, 0.05f));
            NecroGone(brand);

            // The form is ended, the shield cleared, Siphon reset and the cooldown reset, so the
            // next cast starts a fresh form.
            NecromancerGame.EndLich(player, false);
            NecromancerGame.Shield.Clear();
            NecroFull(player, 1000f);
            NecromancerGame.Kit.Siphon.Reset();
            necro.ResetUltimateCooldown();

            // Both durations are cut to 2 s. The check at about 2.9 s after the cast falls after
            // the form's end and within the linger that follows.
            cfg.LichSeconds = 2.0;
            cfg.LichShieldLingerSeconds = 2.0;
            NecromancerGame.CastUltimate(player);
            yield return new WaitForSeconds(0.5f);
            // Fills the shield to max health at the 0.5 s mark, so the linger check expects at
            // least 90% of max to remain.
            NecromancerGame.Shield.Fill(max, max, Time.timeAsDouble, 1f);
            yield return new WaitForSeconds(2.4f);
            bool formGone = NecromancerGame.LichActive == false
                && !LichSwapSpike.Active
                && Near(player.m_runSpeed, baseRun, 0.01f) && !NecromancerGame.Kit.Siphon.Lich;
            float shieldAfter = NecromancerGame.Shield.Pool;
            AddRow("The form ends on time: body, speed and drain restored, shield lingers",
                "Wait out the form",
                "form over, skeleton gone, run speed back, shield still up",
                $"form {NecromancerGame.LichActive}, swap {LichSwapSpike.Active}, run {player.m_runSpeed:0.##} (base {baseRun:0.##}), shield {shieldAfter:0.#}",
                formGone
                    && shieldAfter >= max * 0.9f);

            // Empties the pool during the linger. A 5 HP heal at full health should then refill it
            // by 5 × the fill multiplier.
            NecromancerGame.Shield.Absorb(shieldAfter, Time.timeAsDouble);
            player.SetHealth(max);
            player.Heal(5f, false);
            float overfill = NecromancerGame.Shield.Pool;
            AddRow("Ordinary overheal refills a depleted shield during linger",
                "Empty the pool after Lich Form ends, then heal at full HP",
                $"shield gains {5f * cfg.LichShieldFillMultiplier:0.##}",
                $"shield gained {overfill:0.##}",
                formGone && Near(overfill, 5f * cfg.LichShieldFillMultiplier, 0.05f));
            // After another 2.2 s the linger is over, so the pool must be empty and inactive even
            // after a second heal at full health.
            yield return new WaitForSeconds(2.2f);
            player.Heal(5f, false);
            AddRow("The Bone Shield expires after its linger",
                "Wait out the linger",
                "shield gone",
                $"shield {NecromancerGame.Shield.Pool:0.#}",
                NecromancerGame.Shield.Pool <= 0.01f
                    && !NecromancerGame.Shield.Active(Time.timeAsDouble));
            // Puts back the durations saved at the start before the normal-length form is cast.
            cfg.LichSeconds = oldSeconds;
            cfg.LichShieldLingerSeconds = oldLinger;

            necro.ResetUltimateCooldown();
            NecromancerGame.CastUltimate(player);
            yield return new WaitForSeconds(0.4f);
            bool onBefore = NecromancerGame.LichActive && LichSwapSpike.Active;
            // Switching to mage mid-form must end the form, the body swap and the speed bonus
            // within 0.3 s.
            var sw = ClassSwitch.Switch("mage", true);
            yield return new WaitForSeconds(0.3f);
            AddRow("Switching class ends the form at once",
                "Switch class while in the form",
                "form over, skeleton gone, speed back",
                $"was on {onBefore}, switch ok {sw.Ok}, form {NecromancerGame.LichActive}, swap {LichSwapSpike.Active}, run {player.m_runSpeed:0.##}",
                onBefore && sw.Ok && !NecromancerGame.LichActive && !LichSwapSpike.Active
                    && Near(player.m_runSpeed, baseRun, 0.01f));

            // Lich and game state are reset, and god mode is set again for the scenarios that
            // follow.
            NecromancerGame.ResetLichForTest();
            NecromancerGame.ResetForTest();
            player.SetGodMode(true);
        }

        private IEnumerator MageUltimateScenarios(Player player, CharacterState mage)
        {
            var cfg = RethemePlugin.Config;
            // A fresh character switched to mage is brought to level 50 through five rounds of XP
            // and promotions from a fake trophy inventory, plus a final XP grant.
            var ult = CharacterState.CreateNew(cfg, null);
            ult.SwitchClass("mage", true);
            var promotions = new FakeInventory(cfg.PromotionTrophies);
            for (int i = 0; i < 5; i++)
            {
                ult.GrantCombatXp(0x0FFFFFFF);
                ult.Promote(promotions, true);
            }
            ult.GrantCombatXp(0x0FFFFFFF);
            Select(ult, 1, "caster");
            Select(ult, 5, "fire");
            RethemePlugin.State = ult;
            yield return new WaitForSeconds(0.3f);
            // Full health and a large Eitr top-up keep the cast from being refused for lack of
            // resources.
            player.Heal(player.GetMaxHealth(), false);
            player.AddEitr(10000f);

            // The combined cast counters are taken as a baseline. With no pick, a cast must leave
            // them unchanged, keep the cooldown end at 0 and leave the pick pending.
            int beforeCasts = MageUltimate.CataclysmCasts + MageUltimate.AvatarCasts;
            MageUltimate.Cast(player);
            AddRow("Mage level 50 ultimate: an unpicked slot casts nothing",
                "Reach level 50 and press the ultimate key before picking",
                "no cast, no cooldown, pick pending",
                $"level {ult.Level}, casts {MageUltimate.CataclysmCasts + MageUltimate.AvatarCasts - beforeCasts}, cooldown {ult.UltimateCooldownEndUnix}, pending {ult.UltimatePickPending}",
                ult.Level == 50 && MageUltimate.CataclysmCasts + MageUltimate.AvatarCasts == beforeCasts
                    && ult.UltimateCooldownEndUnix == 0 && ult.UltimatePickPending);
            Pick(ult, 50, "cataclysm");

            // Three boars are placed at 9 m and one at CataclysmRadius + 8 m, which should be
            // outside the blast.
            var near = SpawnCluster(player, 3, out _, "Boar", 9f);
            var far = SpawnCluster(player, 1, out _, "Boar", cfg.CataclysmRadius + 8f);
            yield return new WaitForSeconds(0.3f);
            // The far boar's health is read after a short settle, as the baseline for the
            // untouched check.
            float farHp = far[0].GetComponent<Character>().GetHealth();
            yield return new WaitForSeconds(1.2f);
            player.AddEitr(10000f);
            // -1 is a sentinel, so a cast that never records its targets cannot meet the
            // three-target requirement.
            MageUltimate.LastTargets = -1;
            MageUltimate.Cast(player);
            // The wait covers every wave spaced by the delay, plus half a second; for example, 3
            // waves at 0.5 s give 1.5 s.
            yield return new WaitForSeconds(
                (float)(cfg.CataclysmWaveDelaySeconds * (cfg.CataclysmWaves - 1)) + 0.5f);
            bool farUntouched = far[0] == null
                                || Near(far[0].GetComponent<Character>().GetHealth(), farHp, 0.01f);
            long cd = ult.UltimateCooldownSecondsRemaining(DateTimeOffset.UtcNow);
            // Changing the level 50 pick to Avatar during the cooldown must fail with
            // UltimateOnCooldown.
            bool swapBlocked = ult.SelectTalent(50, "avatar", true,
                DateTimeOffset.UtcNow).Reason == Failure.UltimateOnCooldown;
            // Eitr spent must be within 1 of CataclysmEitrFraction × max Eitr. All waves must
            // fire, at least three targets must be hit, per-wave damage must reach the base share,
            // and the cooldown must fall within 1 to CataclysmCooldownSeconds.
            AddRow("Cataclysm: a huge tri-element blast, reaching 12 m and no further",
                "Pick Cataclysm, press the ultimate key among enemies",
                $"{cfg.CataclysmWaves} waves of {cfg.CataclysmDamage * cfg.CataclysmWaveFraction:0} (more as a Caster) on the three boars at 9 m, spares the one beyond 12 m, {cfg.CataclysmCooldownSeconds} s cooldown, swap blocked",
                $"waves {MageUltimate.WavesFired}, hit {MageUltimate.LastTargets}, wave damage {MageUltimate.LastDamage:0.#}, far boar untouched {farUntouched}, cooldown {cd}s, swap blocked {swapBlocked}, Eitr spent {MageUltimate.LastEitrSpent:0.#} of {player.GetMaxEitr():0.#}",
                Near(MageUltimate.LastEitrSpent,
                         cfg.CataclysmEitrFraction * player.GetMaxEitr(), 1f)
                     && MageUltimate.WavesFired == cfg.CataclysmWaves
                     && MageUltimate.LastTargets >= 3
                     && MageUltimate.LastDamage >= cfg.CataclysmDamage * cfg.CataclysmWaveFraction
                     && farUntouched
                     && cd > 0 && cd <= cfg.CataclysmCooldownSeconds
                     && swapBlocked);
            ClearHostiles(near);
            ClearHostiles(far);

            // The cooldown is reset so Avatar can be picked and cast, and its duration is cut to
            // 1.5 s so the fade can be seen.
            ult.ResetUltimateCooldown();
            Pick(ult, 50, "avatar");
            double was = cfg.AvatarSeconds;
            cfg.AvatarSeconds = 1.5;
            MageUltimate.Cast(player);
            yield return new WaitForSeconds(0.6f);
            // Counts the Avatar companions and their distinct elements (first tuple item). Current
            // staying null shows the normal companion slot was not used.
            int count = PetManager.Avatar.Count;
            int kinds = PetManager.Avatar.Values.Select(v => v.Item1).Distinct().Count();
            bool normalUntouched = PetManager.Current == null;
            // 0.6 s + 1.8 s is past the 1.5 s duration, so the Avatar collection should be empty.
            yield return new WaitForSeconds(1.8f);
            bool faded = PetManager.Avatar.Count == 0;
            AddRow("Avatar: fire, frost and lightning companions together, then they fade",
                "Pick Avatar and press the ultimate key",
                $"three companions, one of each element, gone after {cfg.AvatarSeconds:0.#} s, normal companion unaffected",
                $"count {count}, distinct elements {kinds}, normal companion untouched {normalUntouched}, faded {faded}",
                count == 3 && kinds == 3 && normalUntouched && faded);
            // Puts back the saved Avatar duration and the caller's mage state, then tops up
            // health.
            cfg.AvatarSeconds = was;

            RethemePlugin.State = mage;
            player.Heal(player.GetMaxHealth(), false);
        }
    }
