/*
 * Two in-game test coroutines drive real casts against spawned boars, wait for the game to resolve
 * the hits, and record each check as a row through AddRow with an expected text, an observed text
 * and a pass flag. ScoutQuickShotRows aims Quick Shot at two AI-disabled dummies and checks the
 * Eitr refusal, the cost, the cooldown, the damage window, the Pinning slow and the Mark.
 * ShockScenarios runs its numbered cases in sequence against shared ShockSystem counters. It calls
 * Select before casting and ShockSystem.Reset before comparing the Applied and Boosted counts with
 * exact numbers, then puts Attunement, Chill rolls and selections back at the end.
 */
using System.Collections;
using System.Collections.Generic;
using BepInEx;
using Jotunn.Managers;
using Jotunn.Utils;
using Retheme.Core;
using UnityEngine;

namespace Retheme.Plugin
{
    internal sealed partial class TestRunner : MonoBehaviour
    {
        /// Quick Shot: one projectile for Eitr only, with Pinning slow and Mark on its target.
        private System.Collections.IEnumerator ScoutQuickShotRows(Player player)
        {
            // Pinning is armed before the shot, and pinningUp records that, so the later check can
            // require that this shot used it up.
            FreshRanger();
            SetEitr(player, 38f);
            RangerGame.CastActive10(player);
            bool pinningUp = RangerGame.Kit.PinningArmed(RangerGame.Now);

            // The second boar is moved 2 units along the player's right so it stands beside the
            // primary; it must keep 100 HP and no slow, which shows the shot hit one target only.
            var spawned = SpawnCluster(player, 2, out var ground, "Boar", 7f);
            Character primary = spawned[0].GetComponent<Character>();
            Character neighbor = spawned[1].GetComponent<Character>();
            neighbor.transform.position = primary.transform.position + player.transform.right * 2f;
            // SyncTransforms pushes the moved transform into physics at once, so the projectile
            // meets the neighbor at its new place rather than the old one.
            Physics.SyncTransforms();
            // AI is off so neither dummy walks into or out of the shot, and health is set to 100
            // so damage can later be read as 100 minus remaining health.
            foreach (Character dummy in new[] { primary, neighbor })
            {
                BaseAI ai = dummy.GetComponent<BaseAI>();
                if (ai != null) ai.enabled = false;
                dummy.SetMaxHealth(100f);
                dummy.SetHealth(100f);
            }
            // The base speed is captured before the hit, because Pinning is checked as a drop to
            // 75% of it, e.g. 8 becomes 6.
            float speed = primary.m_speed;

            // Arrows and stamina are read before any cast so resourcesOk can show that only Eitr
            // was spent.
            int arrows = RangerGame.ArrowCount(player, out _);
            float stamina = player.GetStamina();
            SetEitr(player, 5f);
            // The 5 Eitr is below the 6 that a shot costs. The refusal must report NotEnoughEitr and
            // leave the 5 untouched.
            bool refused = RangerGame.CastQuickShot(player, primary.GetCenterPoint()) == null
                           && RangerGame.LastAbility?.Reason == Failure.NotEnoughEitr
                           && Near(player.GetEitr(), 5f);
            // With 30 Eitr the shot is affordable, and eitrSpent is 30 minus what is left,
            // expected to be 6 within 0.2.
            SetEitr(player, 30f);
            Projectile launched = RangerGame.CastQuickShot(player, primary.GetCenterPoint());
            bool tracer = launched != null
                && launched.GetComponentInChildren<TrailRenderer>() != null;
            // An immediate second cast must return null because of the cooldown; eitrSpent is read
            // after it, so if that refusal charged Eitr the spend would exceed 6.2 and fail.
            bool onCooldown = RangerGame.CastQuickShot(player, primary.GetCenterPoint()) == null;
            float eitrSpent = 30f - player.GetEitr();
            bool resourcesOk = Near(stamina, player.GetStamina())
                               && arrows == RangerGame.ArrowCount(player, out _);
            // One second lets the projectile fly and land before health is read.
            yield return new WaitForSeconds(1f);

            float damage = 100f - primary.GetHealth();
            // The (object) cast compares plain references instead of Unity's overloaded null
            // check, so a projectile already destroyed on impact still counts as launched. A
            // missing trail is accepted when Spells.CastFx is below 0.5. The damage bounds are 14
            // ±10%, that is 12.6 to 15.4, with 0.01 of slack.
            bool ok = refused && (object)launched != null && onCooldown && resourcesOk
                      && Near(eitrSpent, 6f, 0.2f)
                      && (tracer || Spells.CastFx < 0.5f)
                      && damage >= 12.59f && damage <= 15.41f   // 13.5 + 0.5 Steady Hand, +-10%
                      && Near(neighbor.GetHealth(), 100f, 0.05f);
            // Pinned holds only if Pinning was armed before and is no longer armed, the primary is
            // slowed to 75% of its speed within 0.02, and the neighbor is not slowed.
            bool pinned = pinningUp && !RangerGame.Kit.PinningArmed(RangerGame.Now)
                          && RangerGame.IsSlowed(primary)
                          && Near(primary.m_speed, speed * 0.75f, 0.02f)
                          && !RangerGame.IsSlowed(neighbor);
            bool marked = RangerGame.Kit.IsMarked(RangerGame.IdOf(primary), RangerGame.Now);
            ok = ok && pinned && marked;

            AddRow(
                "Quick Shot fires one projectile with a tracer for Eitr only",
                "(automatic)",
                "low Eitr refuses; one projectile hits for 12.6–15.4 " +
                "(13.5 + 0.5 Steady Hand, ±10%), spends 6 Eitr, applies 25% Pinning slow and Marks its target, with zero stamina or ammo",
                $"refused {refused}, launched {(object)launched != null}, trail {tracer}, cooldown {onCooldown}, Eitr {eitrSpent:0.##}, other resources unchanged {resourcesOk}, damage {damage:0.##}, neighbor HP {neighbor.GetHealth():0.##}, pinned {pinned}",
                ok);
            // On impact the projectile may already be gone, in which case Unity's null check skips
            // the destroy.
            if (launched != null) ZNetScene.instance.Destroy(launched.gameObject);
            Destroy(spawned);
        }

        /// Shock: lightning hits apply it, Shocked enemies are staggered harder, it wears
        /// off, bosses are immune, and Attunement strengthens it.
        private System.Collections.IEnumerator ShockScenarios(Player player, CharacterState state, MageConfig cfg)
        {
            // These selections set the build for every case below; the choice in slot 5 is
            // switched later between lightning, fire and frost.
            Select(state, 1, null);
            Select(state, 15, null);
            Select(state, 5, "lightning");
            Select(state, 10, "elemental_burst");
            // The counters are reset here because the first case requires Applied to be exactly 0.
            ShockSystem.Reset();

            var one = SpawnCluster(player, 1, out _, "Boar", 8f);
            Character boar = one[0].GetComponent<Character>();
            // Half a second lets the spawned boar settle before the first hit.
            yield return new WaitForSeconds(0.5f);

            // 1. fire hits never Shock
            ShockHit(player, boar, lightning: false, 1f);
            yield return new WaitForSeconds(0.2f);
            AddRow("Fire hits do not Shock",
                "Hit a boar with the fire bolt",
                "not Shocked",
                $"shocked={ShockSystem.IsShocked(boar)}, applied {ShockSystem.Applied}",
                !ShockSystem.IsShocked(boar) && ShockSystem.Applied == 0);

            // 2. a lightning hit Shocks; the hit that applies it gets no stagger bonus
            ShockHit(player, boar, lightning: true, 1f);
            yield return new WaitForSeconds(0.2f);
            // Remaining is read 0.2 s after the applying hit, so it must fall between ShockSeconds
            // minus 0.6 and ShockSeconds; with 4 s that is above 3.4 and at most 4.
            double seconds = ShockSystem.Remaining(boar);
            AddRow("A lightning hit Shocks a normal enemy",
                "Hit a boar with the lightning bolt",
                $"Shocked for about {cfg.ShockSeconds:0.#} s; the applying hit gets no stagger bonus",
                $"shocked={ShockSystem.IsShocked(boar)}, {seconds:0.##} s left, boosted hits {ShockSystem.Boosted}",
                ShockSystem.IsShocked(boar)
                    && seconds > cfg.ShockSeconds - 0.6 && seconds <= cfg.ShockSeconds
                    && ShockSystem.Boosted == 0);

            // 3. the next hit on a Shocked enemy is staggered harder
            ShockHit(player, boar, lightning: false, 1f);
            yield return new WaitForSeconds(0.2f);
            // The expected multiplier is StaggerFactor at 0 Attunement ranks, and Boosted must be
            // exactly 1, which shows this hit was boosted but the applying hit was not.
            float factor = ShockTracker.StaggerFactor(cfg, 0);
            AddRow("Hits on a Shocked enemy stagger harder",
                "Hit a Shocked boar with anything",
                $"stagger x{factor:0.##}",
                $"stagger x{ShockSystem.LastBoostedStagger:0.##}, boosted hits {ShockSystem.Boosted}",
                ShockSystem.Boosted == 1 && Near(ShockSystem.LastBoostedStagger, factor, 0.05f));

            // 4. wears off after ShockSeconds
            yield return new WaitForSeconds((float)cfg.ShockSeconds + 0.3f);
            // The wait above runs ShockSeconds plus 0.3 from after the third case, longer than the
            // time left, so Shock should have lapsed.
            AddRow("Shock wears off",
                $"Wait a few seconds without lightning hits",
                "no longer Shocked",
                $"shocked={ShockSystem.IsShocked(boar)}",
                !ShockSystem.IsShocked(boar));
            // The null check skips entries that are already destroyed.
            foreach (var g in one) if (g != null) ZNetScene.instance.Destroy(g);

            // 5. bosses cannot be Shocked
            GameObject epic = SpawnPrefab(player, "Eikthyr", out _);
            // If the spawn fails, boss is null and the case records a failed row instead of
            // throwing.
            Character boss = epic != null ? epic.GetComponent<Character>() : null;
            if (boss != null)
            {
                yield return new WaitForSeconds(0.5f);
                ShockHit(player, boss, lightning: true, 1f);
                yield return new WaitForSeconds(0.2f);
                AddRow("Bosses cannot be Shocked",
                    "Hit a boss with the lightning bolt",
                    "not Shocked",
                    $"shocked={ShockSystem.IsShocked(boss)}",
                    !ShockSystem.IsShocked(boss));
                ZNetScene.instance.Destroy(epic);
            }
            else
                AddRow("Bosses cannot be Shocked", "Hit a boss with the lightning bolt",
                    "not Shocked", "could not spawn Eikthyr", false);

            // 6. Lightning Burst Shocks every target; Prismatic Convergence Shocks none
            var pairs = new (string Label, bool Convergence, bool ShouldShock)[]
            {
                ("Lightning Burst applies Shock", false, true),
                ("Prismatic Convergence applies no Shock", true, false),
            };
            // Each pass resets Shock, re-selects lightning, sets slot 20 to convergence or clears
            // it, adds 10000 Eitr and resets cooldowns, so the second spell is not blocked by the
            // first.
            for (int i = 0; i < pairs.Length; i++)
            {
                var (label, convergence, shouldShock) = pairs[i];
                ShockSystem.Reset();
                Select(state, 5, "lightning");
                Select(state, 20, convergence ? "prismatic_convergence" : null);
                player.AddEitr(10000f);
                Spells.ResetCooldowns();
                yield return new WaitForSeconds(0.5f);

                var group = SpawnCluster(player, 6, out Vector3 spell, "Boar", 8f);
                // LastArea is cleared before casting so a result left by an earlier cast cannot be
                // read; if nothing is recorded, targets is 0 and the row fails.
                Spells.LastArea = null;
                if (convergence)
                    Spells.CastConvergence(player, spell);
                else
                    Spells.CastBurst(player, spell);
                yield return new WaitForSeconds(0.4f);
                var hit = Spells.LastArea;
                // Item1 is read as the number of targets the area hit, and the row needs all 6.
                int targets = hit.HasValue ? hit.Value.Item1 : 0;
                AddRow(label,
                    "Cast the spell on a group of boars",
                    shouldShock ? "all 6 targets Shocked" : "no Shock applied",
                    $"spell hit {targets}; Shock applied {ShockSystem.Applied} times",
                    targets == 6 && (shouldShock ? ShockSystem.Applied == 6 : ShockSystem.Applied == 0));
                foreach (var g in group) if (g != null) ZNetScene.instance.Destroy(g);
                yield return new WaitForSeconds(0.3f);
            }

            // 7. Attunement
            state.Mage.Spent["attunement"] = 7;
            // factor7 is the Attunement multiplier for 7 ranks and is reused for the fire damage
            // and Chill expectations below.
            float factor7 = AttunementMath.Factor(cfg, 7);
            // The reset clears Shock state again before the Attunement boar is hit.
            ShockSystem.Reset();
            Select(state, 5, "lightning");
            var pair = SpawnCluster(player, 1, out _, "Boar", 8f);
            Character target = pair[0].GetComponent<Character>();
            yield return new WaitForSeconds(0.5f);
            ShockHit(player, target, lightning: true, 1f);   // Shocks
            yield return new WaitForSeconds(0.2f);
            ShockHit(player, target, lightning: false, 1f);  // staggered harder
            yield return new WaitForSeconds(0.2f);
            // shock7 must also exceed the 0-rank factor by more than 0.01, so the row fails if the
            // ranks changed nothing.
            float shock7 = ShockTracker.StaggerFactor(cfg, 7);
            AddRow("Attunement strengthens Shock",
                "With 7 ranks of Attunement, hit a Shocked boar",
                $"stagger x{shock7:0.###}",
                $"stagger x{ShockSystem.LastBoostedStagger:0.###}",
                Near(ShockSystem.LastBoostedStagger, shock7, 0.005f)
                && shock7 > ShockTracker.StaggerFactor(cfg, 0) + 0.01f);
            foreach (var g in pair) if (g != null) ZNetScene.instance.Destroy(g);

            // SetElement is applied to a fresh HitData with 10 base damage under each bolt choice;
            // fire should come out as 10 × factor7 and frost should stay at 10.
            Select(state, 5, "fire");
            HitData fire = new HitData();
            Spells.SetElement(fire, 10f, false);
            Select(state, 5, "frost");
            HitData frost = new HitData();
            Spells.SetElement(frost, 10f, false);
            AddRow("Attunement strengthens the burn, not frost damage",
                "With 7 ranks of Attunement, compare fire and frost bolt damage",
                $"fire x{factor7:0.##}, frost x1",
                $"fire {fire.m_damage.m_fire:0.##} of 10, frost {frost.m_damage.m_frost:0.##} of 10",
                Near(fire.m_damage.m_fire, 10f * factor7, 0.05f)
                && Near(frost.m_damage.m_frost, 10f, 0.05f));

            // The Fixed40 rolls make one frost hit build a predictable amount, expected to be 40 ×
            // factor7 within 1.5.
            ChillSystem.UseRolls(Fixed40());
            var one2 = SpawnCluster(player, 1, out _, "Boar", 8f);
            Character target2 = one2[0].GetComponent<Character>();
            yield return new WaitForSeconds(0.5f);
            // Yielding the ChillHits coroutine makes this one wait until it finishes before the
            // meter is read.
            yield return ChillHits(player, target2, 1);
            double meter2 = ChillSystem.Meter(target2);
            AddRow("Attunement builds Chill faster",
                "With 7 ranks of Attunement, hit a boar once with the frost bolt",
                $"about {40f * factor7:0.#} Chill (40 without)",
                $"{meter2:0.#} Chill",
                meter2 > 40f * factor7 - 1.5 && meter2 < 40f * factor7 + 1.5);
            foreach (var g in one2) if (g != null) ZNetScene.instance.Destroy(g);

            // cleanup
            state.Mage.Spent["attunement"] = 0;
            // Clearing the rolls, the slot 20 and slot 5 selections and the Shock state keeps any
            // later scenario from inheriting this setup.
            ChillSystem.UseRolls(null);
            Select(state, 20, null);
            Select(state, 5, null);
            ShockSystem.Reset();
        }
    }
}
