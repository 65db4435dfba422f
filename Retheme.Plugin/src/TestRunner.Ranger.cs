// Ranger checks. RangerScenarios builds a Ranger, checks its numbers,
// arrows, abilities and wolf companion, and ends by handing the Mage
// character state back. Assertions are the rows AddRow writes.

namespace Retheme.Plugin
{
    using System.Collections;
    using System.Collections.Generic;
    using System.Linq;
    using System.Reflection;
    using HarmonyLib;
    using Retheme.Core;
    using UnityEngine;

    internal sealed partial class TestRunner
    {
        /// <summary>
        /// Runs every Ranger check as one Unity coroutine. Each yield hands control back to the
        /// game, either for a frame or for a set number of seconds, so spawns, patches and timed
        /// effects take hold before they are read. Checks run in a fixed order, and many depend on
        /// picks, Eitr or spawned creatures left by the step before. Every result becomes a row
        /// through AddRow with five parts: the title, the player's steps, the expected text, the
        /// actual text and the pass flag. The Mage state passed in is restored as
        /// RethemePlugin.State near the end.
        /// </summary>
        private IEnumerator RangerScenarios(Player player, CharacterState mage)
        {
            // Short aliases for the plugin config, the Ranger config and the Ranger math object,
            // which many expectations below call with a RangerBuild.
            var config = RethemePlugin.Config;
            var rconfig = RangerGame.Config;
            var math = RangerGame.Math;

            // Every hook the Ranger mod needs resolved against this exact
            // game, so a rename after an update fails one row, not silently.
            var unpatched =
                new[]
                {
                    typeof(RangerDamagePatch), typeof(RangerDrawPatch),
                    typeof(RangerProjectileSetupPatch),
                    typeof(RangerProjectileHitPatch),
                    typeof(RangerDrawStaminaPatch), typeof(RangerDodgePatch),
                    typeof(RangerMaxEitrPatch), typeof(WolfFollowPatch),
                }
                .Where(type => !Harmony.GetAllPatchedMethods().Select(Harmony.GetPatchInfo)
                    .Any(info => info.Prefixes.Concat(info.Postfixes).Concat(info.Finalizers).Any(p => p.PatchMethod.DeclaringType == type)))
                .Select(type => type.Name)
                .ToList();
            // Only prefixes, postfixes and finalizers are searched, so a patch class is listed as
            // unpatched when none of its methods is attached to any patched method Harmony knows
            // of. The row passes only when the list of the eight patch types comes back empty.
            this.AddRow(
                "Every Ranger game hook found its target in this game version",
                "(automatic)",
                "all of damage, draw, draw stamina, dodge, Eitr and follow patched",
                unpatched.Count == 0
                    ? "all patched"
                    : "NOT patched: " + string.Join(", ", unpatched),
                unpatched.Count == 0);

            // A fresh CharacterState with no registry gives the no-class baseline, and the
            // regeneration and Eitr readings taken just after the wait are compared against it.
            RethemePlugin.State =
                CharacterState.CreateNew(config, registry: null);

            // --- numbers ----------------------------------------------------
            TestRunner.FreshRanger();
            // The 1.5 s wait lets the game apply the state set just before this line, so the
            // maximum and regeneration values read next match that state.
            yield return new WaitForSeconds(1.5f);

            // These three no-class readings are the base for the Eitr pool and regeneration rows.
            // They are read before the Scout and Tracker rows run and before the Ranger state
            // replaces the baseline.
            var levelEitr = player.GetMaxEitr();
            var levelEitrRegen = player.m_eiterRegen;
            var levelStaminaRegen = player.m_staminaRegen;
            // Yielding a nested IEnumerator makes the coroutine wait until those rows finish. The
            // Scout rows receive the baseline Eitr figures taken above.
            yield return this.RangerScoutRows(player, config, levelEitr, levelEitrRegen);
            yield return this.RangerTrackerRows(player, config);

            // r is the one Ranger state that every pick in the first half of this method edits. It
            // stays assigned as RethemePlugin.State until the veteran replaces it further down.
            var r = TestRunner.NewRanger(config, 2);
            RethemePlugin.State = r;
            TestRunner.FreshRanger();
            yield return new WaitForSeconds(1.5f);

            // Read after the same 1.5 s wait as the baseline, so both sets of numbers come from a
            // settled player.
            var maxEitr = player.GetMaxEitr();
            var rangerEitrRegen = player.m_eiterRegen;
            var rangerStaminaRegen = player.m_staminaRegen;
            // All three classes must report playable for the row to pass. The actual text prints
            // each flag so a single failure is visible.
            this.AddRow(
                "Ranger is offered in the class chooser",
                "Open the spellbook Class tab",
                "Ranger, Berserker and Mage playable",
                "ranger " + ClassGate.IsPlayable("ranger")
                    + ", berserker " + ClassGate.IsPlayable("berserker")
                    + ", mage " + ClassGate.IsPlayable("mage"),
                ClassGate.IsPlayable("ranger")
                    && ClassGate.IsPlayable("berserker")
                    && ClassGate.IsPlayable("mage"));
            // Worked example: at level 20 the pool is 30 + (20 - 1) = 49 over the no-class
            // maximum. The 0.6 tolerance allows for float rounding in GetMaxEitr.
            this.AddRow(
                "Ranger Eitr pool: 30 + 1 per level above 1 (level 20 = 49)",
                "Switch to Ranger, read the Eitr bar maximum",
                "+49 over the no-class maximum (" + levelEitr.ToString("0") + ")",
                maxEitr.ToString("0") + " ("
                    + (maxEitr - levelEitr).ToString("+0.#;-0.#") + ")",
                Near(maxEitr - levelEitr, 49f, 0.6f));
            // Three Steady Breath steps of 1.25% each make 3.75%. For example, a baseline of 2.0
            // expects 2.075, within 0.003.
            this.AddRow(
                "Ranger Eitr regeneration: +3.75% from the level 2, 8 and 16 Steady Breath steps",
                "Compare Eitr regeneration with no class",
                "x1.0375 of " + levelEitrRegen.ToString("0.###"),
                rangerEitrRegen.ToString("0.###"),
                Near(rangerEitrRegen, levelEitrRegen * 1.0375f, 0.003f));
            // Uses the same three-step factor as the Eitr row, applied to m_staminaRegen instead
            // of m_eiterRegen.
            this.AddRow(
                "Ranger stamina regeneration: +3.75% from the level 2, 8 and 16 Steady Breath steps",
                "Compare stamina regeneration with no class",
                "x1.0375 of " + levelStaminaRegen.ToString("0.###"),
                rangerStaminaRegen.ToString("0.###"),
                Near(rangerStaminaRegen, levelStaminaRegen * 1.0375f, 0.003f));

            // Builds a bare hit of 100 slash and passes it to OnWolfHurt with no wolf. The Hide
            // reduction is then read from the changed damage: 100 minus 2.5% gives 97.5.
            var hide = new HitData();
            hide.m_damage.m_slash = 100f;
            WolfManager.OnWolfHurt(hide, null);
            this.AddRow(
                "Dire Wolf Hide: every hit on the wolf is reduced by the level-20 steps (2.5%)",
                "(automatic)",
                "100 becomes 97.5",
                hide.m_damage.m_slash.ToString("0.##"),
                Near(hide.m_damage.m_slash, 97.5f, 0.05f));

            // --- combat arithmetic ------------------------------------------
            TestRunner.Pick(r, 1, null);
            // Picking null at tiers 1, 5, 10, 15 and 20 leaves those tiers without a choice. The
            // arrow multipliers below then start from the class's own bonuses alone.
            TestRunner.Pick(r, 5, null);
            TestRunner.Pick(r, 10, null);
            TestRunner.Pick(r, 15, null);
            TestRunner.Pick(r, 20, null);

            // Spawns two boars. The first is Marked below and the second stays unmarked, so one
            // volley compares both cases.
            var cluster = TestRunner.SpawnCluster(player, 2, out _, "Boar", 10f);
            var marked = cluster[0].GetComponent<Character>();
            var unmarked = cluster[1].GetComponent<Character>();
            // FreshRanger comes after the picks, and Eitr is set to 45 next. MarkTarget pays the
            // Mark from that pool and does nothing when the pool is too small.
            TestRunner.FreshRanger();
            TestRunner.SetEitr(player, 45f);
            // Steady Hand's flat bonus is added to the arrow's base damage before any multiplier,
            // so every expectation below is written as (base + flat) × factor.
            var flat = math.SteadyHandFlat(RangerBuild.From(r));

            // MarkTarget must run before the hit is built so that OnArrowHit sees the target as
            // Marked.
            this.MarkTarget(marked);
            // ArrowHit builds a 100-damage hit from the player. OnArrowHit then rescales its
            // pierce in place, and that changed value is what the row reads.
            var fullHit = TestRunner.ArrowHit(player, marked, 100f);
            RangerGame.OnArrowHit(marked, fullHit, 1f);
            var halfHit = TestRunner.ArrowHit(player, unmarked, 100f);
            RangerGame.OnArrowHit(unmarked, halfHit, 0.5f);
            // The bonuses add into one bucket: 15% for a full draw plus 15% for the Mark gives
            // x1.30. A half draw on an unmarked boar adds nothing, so that hit stays 100 + flat.
            // With a flat of 4, for example, the two hits are 135.2 and 104.
            this.AddRow(
                "Arrows: Marked + full draw is 1.30; a plain half draw is 1.0",
                "Shoot a marked enemy at full draw, another at half draw",
                "(100 + " + flat.ToString("0.#") + ") becomes x1.30; x1.0 at half draw",
                fullHit.m_damage.m_pierce.ToString("0.#") + ", "
                    + halfHit.m_damage.m_pierce.ToString("0.#"),
                Near(fullHit.m_damage.m_pierce, (100f + flat) * 1.3f, 0.1f)
                    && Near(halfHit.m_damage.m_pierce, 100f + flat, 0.1f));

            // The double-dip guard: ability hits carry no weapon, so the
            // arrow patch refuses them.
            var noItem = new HitData { m_skill = Skills.SkillType.Bows };
            // The hit has the Bows skill and an attacker but no weapon. Passing a marked target at
            // full draw still must leave the pierce at exactly 100.
            noItem.m_damage.m_pierce = 100f;
            noItem.SetAttacker(player);
            RangerGame.OnArrowHit(marked, noItem, 1f);
            this.AddRow(
                "Ability hits (no collider) never get the bucket twice",
                "Rain of Arrows damage is not multiplied again by the arrow patch",
                "100 stays 100",
                noItem.m_damage.m_pierce.ToString("0.#"),
                Near(noItem.m_damage.m_pierce, 100f, 0.01f));

            // Marksman, Packhunter and Keen Eye are stacked here to push the bucket past its
            // ceiling.
            TestRunner.Pick(r, 1, "marksman");
            TestRunner.Pick(r, 5, "packhunter");
            TestRunner.Pick(r, 15, "keen_eye");
            TestRunner.FreshRanger();
            TestRunner.SetEitr(player, 45f);
            this.MarkTarget(marked);
            // Recording a wolf bite on the Marked boar at the current time supplies the Crossfire
            // condition that Packhunter adds to the bucket.
            RangerGame.Kit.OnWolfBite(RangerGame.IdOf(marked), RangerGame.Now);
            var capped = TestRunner.ArrowHit(player, marked, 100f);
            RangerGame.OnArrowHit(marked, capped, 1f);
            // The stacked bonuses would reach x1.70, but the bucket stops at +60%. With a flat of
            // 4, for example, the expected hit is 104 × 1.6 = 166.4.
            this.AddRow(
                "Hunter bucket stops at +60% with everything stacked",
                "Marked + Crossfire (Packhunter) + full draw + Keen Eye",
                "(100 + " + flat.ToString("0.#") + ") becomes x1.60 (the cap), not x1.70",
                capped.m_damage.m_pierce.ToString("0.#"),
                Near(capped.m_damage.m_pierce, (100f + flat) * 1.6f, 0.1f));

            // Skirmisher replaces Packhunter at tier 5, and tier 15 is cleared, so only full draw
            // and the dodge bonus apply to the next arrow.
            TestRunner.Pick(r, 5, "skirmisher");
            TestRunner.Pick(r, 15, null);
            TestRunner.FreshRanger();
            TestRunner.FillStamina(player);
            // FieldRefAccess returns a by-reference accessor for the private m_stamina field. The
            // test writes stamina directly instead of spending it through game actions.
            var staminaField = HarmonyLib.AccessTools.FieldRefAccess<Player, float>(
                "m_stamina");
            // Leaving exactly 20 below the maximum makes room for the refund. A 6-point refund is
            // then not cut short by the stamina cap.
            staminaField(player) = player.GetMaxStamina() - 20f;
            var before = staminaField(player);
            // A 20-stamina dodge refunds 30%, which is 20 × 0.3 = 6. The dodge also arms the next
            // arrow for 3 s.
            RangerGame.OnDodge(player, 20f);
            var refund = staminaField(player) - before;
            // Shot at the unmarked boar, so the x1.30 comes from 15% full draw plus 15% dodge, not
            // from a Mark.
            var armedHit = TestRunner.ArrowHit(player, unmarked, 100f);
            RangerGame.OnArrowHit(unmarked, armedHit, 1f);
            this.AddRow(
                "Skirmisher: a roll refunds 30% of its stamina and arms the next arrow (+15%)",
                "Dodge roll, then shoot within 3 s",
                "stamina +6, armed, (100 + flat) becomes x1.30 (full draw 15% + dodge 15%)",
                "stamina +" + refund.ToString("0.#") + ", armed "
                    + (RangerGame.LastArrow?.DodgeArmed)
                    + ", " + armedHit.m_damage.m_pierce.ToString("0.#"),
                Near(refund, 6f, 0.2f)
                    && RangerGame.LastArrow != null
                    && RangerGame.LastArrow.DodgeArmed
                    && Near(armedHit.m_damage.m_pierce, (100f + flat) * 1.3f, 0.1f));

            // Light Draw at tier 15 stacks on Steady Hand: 1 - 0.075 - 0.15 = 0.775 draw stamina.
            // The expected Quick Shot cost of 5.1 is the configured cost times 0.85; a configured
            // 6 gives 5.1.
            TestRunner.Pick(r, 15, "light_draw");
            this.AddRow(
                "Light Draw: bow draw stamina -22.5% (7.5% Steady Hand + 15%), class Eitr costs -15%",
                "Pick Light Draw; draw a bow; press G",
                "draw stamina x0.775; Quick Shot costs 5.1",
                "draw x" + RangerGame.DrawStaminaFactor().ToString("0.##")
                    + ", Quick Shot "
                    + math.EitrCost(RangerBuild.From(r), rconfig.QuickShotEitr)
                        .ToString("0.##"),
                Near(RangerGame.DrawStaminaFactor(), 0.775f, 0.005f)
                    && Near(
                        math.EitrCost(
                            RangerBuild.From(r), rconfig.QuickShotEitr),
                        5.1f,
                        0.01f));
            // Clears tier 15 again so Light Draw does not change any later cost or draw check.
            TestRunner.Pick(r, 15, null);

            // --- abilities --------------------------------------------------
            TestRunner.Pick(r, 5, null);
            // Rain of Arrows is picked at tier 10 with tier 5 cleared. Eitr is set to 45 so the
            // 14-point cast can be paid.
            TestRunner.Pick(r, 10, "rain_of_arrows");
            TestRunner.FreshRanger();
            TestRunner.SetEitr(player, 45f);
            TestRunner.Destroy(cluster);
            // Destroying the old boars and yielding one frame lets Unity finish the destruction
            // before the new pack spawns.
            yield return null;

            Vector3 rainPoint;
            // Eight boars are spawned, more than the six-target limit, so the row can show the
            // cap. rainPoint receives the spot to aim the cast at.
            cluster = TestRunner.SpawnCluster(player, 8, out rainPoint, "Boar", 8f);
            foreach (var critter in cluster)
            {
                var ai = critter.GetComponent<BaseAI>();
                if (ai != null)
                {
                    // Turning off each boar's AI keeps the pack in place inside the rain area.
                    // Critters without a BaseAI are skipped.
                    ai.enabled = false;
                }
            }

            // Rain of Arrows is a bow-only ability: arm a bow first, with no
            // arrows to shoot.
            var rainBow = player.GetInventory().AddItem("Bow", 1, 1, 0, 0L, "", false, false);
            // The bow is equipped with no arrows in the inventory, so the first cast must fail for
            // lack of ammunition.
            player.EquipItem(rainBow, false);

            // Clearing LastAbility first means dry holds only the result of this dry cast.
            RangerGame.LastAbility = null;
            RangerGame.CastActive10(player, rainPoint);
            var dry = RangerGame.LastAbility;
            var dryEitr = player.GetEitr();

            // Now give ammo and cast over every critter around.
            player.GetInventory().AddItem("ArrowWood", 20, 1, 0, 0L, "", false, false);
            ItemDrop.ItemData loaded;
            var before10 = RangerGame.ArrowCount(player, out loaded);
            var expected = 0f;
            // Minus one marks "no tick yet", so a cast that never ticks leaves a value that cannot
            // equal the expected six.
            RangerGame.LastTargets = -1;
            // The expected damage is worked out inside the same call as the cast, so both use the
            // same bow skill. It uses the loaded arrow's damage and the hunter multiplier with
            // every ArrowContext flag false. The per-target figure divided by 5 is the value
            // compared with LastRainDamage.
            TestRunner.AtTestBowSkill(
                player,
                () =>
                {
                    expected = RangerGame.Math.RainDamagePerTarget(
                        RangerGame.LoadedArrowDamage(player, loaded),
                        RangerGame.Math.HunterMultiplier(Retheme.Core.RangerBuild.From(r),
                            new Retheme.Core.ArrowContext(false, false, 0f, false, false, false))) / 5f;
                    RangerGame.CastActive10(player, rainPoint);
                });
            // The arrow count and Eitr are read straight after the cast. The 1.6 s wait follows,
            // so RainTicks and LastRainDamage have time to be set before the row reads them.
            var after10 = RangerGame.ArrowCount(player, out _);
            var eitrAfter = player.GetEitr();
            yield return new WaitForSeconds(1.6f);

            // Eitr goes 45 → 31 for a 14-point cast, and the 0.8 tolerance covers regeneration
            // during the wait. The dry cast must leave Eitr near 45 and report NotEnoughArrows.
            // The pass also requires exactly one tick, six targets and a positive expected damage.
            this.AddRow(
                "Rain of Arrows: costs two arrows and ticks on up to six targets",
                "Press backtick with and without arrows, aiming at a pack",
                "no arrows: refused, Eitr unchanged; then hits 6, arrows 20 -> 18, Eitr 45 -> 31, "
                    + expected.ToString("0.#") + " each",
                dry?.Reason + ", Eitr " + dryEitr.ToString("0.#")
                    + "; hits " + RangerGame.LastTargets
                    + ", arrows " + before10 + " -> " + after10
                    + ", Eitr " + eitrAfter.ToString("0.#")
                    + ", " + RangerGame.LastRainDamage.ToString("0.#") + " each",
                dry != null
                    && dry.Reason == Retheme.Core.Failure.NotEnoughArrows
                    && Near(dryEitr, 45f, 0.8f)
                    && RangerGame.RainTicks == 1
                    && RangerGame.LastTargets == 6
                    && before10 - after10 == 2
                    && Near(eitrAfter, 31f, 0.8f)
                    && Near(
                        RangerGame.LastRainDamage, expected, 0.01f)
                    && expected > 0f);

            // Removing the bow keeps later arrow and capstone checks from running with it
            // equipped.
            player.UnequipItem(rainBow, false);
            player.GetInventory().RemoveItem(rainBow);
            TestRunner.Destroy(cluster);
            // Pinning Shot replaces Rain of Arrows at tier 10. Eitr is topped back to 45 for its
            // cost.
            TestRunner.Pick(r, 10, "pinning_shot");
            TestRunner.FreshRanger();
            TestRunner.SetEitr(player, 45f);

            cluster = TestRunner.SpawnCluster(player, 2, out _, "Boar", 10f);
            var pinned = cluster[0].GetComponent<Character>();
            cluster[1].GetComponent<Character>();
            // The boar's speed before the pin is the value it must both halve from and return to.
            var baseSpeed = pinned.m_speed;

            // Casting with no point arms Pinning Shot for the next arrow, and PinningArmed
            // confirms it at the current time.
            RangerGame.CastActive10(player, null);
            var armed = RangerGame.Kit.PinningArmed(RangerGame.Now);
            // A small 10-damage arrow applies the pin. The speed and the slowed flag are read at
            // once, before any time passes.
            var pinHit = TestRunner.ArrowHit(player, pinned, 10f);
            RangerGame.OnArrowHit(pinned, pinHit, 1f);
            var slowed = pinned.m_speed;
            var recorded = RangerGame.IsSlowed(pinned);

            // Waiting 3.4 s is past the 3 s slow, so the final speed must be back near the start
            // and IsSlowed false. For example, a speed of 7 expects 7 → 3.5 → 7.
            yield return new WaitForSeconds(3.4f);
            this.AddRow(
                "Pinning Shot: the strongest slow is 50% for 3 s, then speed returns",
                "(automatic)",
                "armed, speed " + baseSpeed.ToString("0.##")
                    + " -> " + (baseSpeed * 0.5f).ToString("0.##")
                    + " -> " + baseSpeed.ToString("0.##"),
                "armed " + armed + ", " + baseSpeed.ToString("0.##")
                    + " -> " + slowed.ToString("0.##")
                    + " -> " + pinned.m_speed.ToString("0.##")
                    + ", pin recorded " + recorded,
                armed && recorded
                    && Near(slowed, baseSpeed * 0.5f, 0.02f)
                    && Near(pinned.m_speed, baseSpeed, 0.02f)
                    && !RangerGame.IsSlowed(pinned));

            // --- capstone line: Killshot and the wolf options --------------
            TestRunner.Pick(r, 20, "killshot");
            // Marksman at tier 1 with Killshot at tier 20. Eitr 49 pays the 4-point Mark and the
            // 28-point Killshot, leaving 17.
            TestRunner.Pick(r, 1, "marksman");
            TestRunner.FreshRanger();
            TestRunner.SetEitr(player, 49f);
            TestRunner.Destroy(cluster);

            yield return null;
            // Two frames pass after destroying the old cluster before new boars spawn.
            yield return null;
            cluster =
                TestRunner.SpawnCluster(player, 2, out Vector3 dir, "Boar", 10f);
            var pin = cluster[0].GetComponent<Character>();
            var wight = cluster[1].GetComponent<Character>();
            this.MarkTarget(pin);
            RangerGame.CastCapstone(player);
            var readied = player.GetEitr();
            // The direction is recomputed from the first boar to the second. That makes the
            // arrow's line run through the boar behind, which the pierce must reach.
            dir = (wight.transform.position - pin.transform.position).normalized;
            var wightHealth = wight.GetHealth();
            // An 8-damage base keeps the 3.9 multiplier small enough that the boar behind is not
            // killed outright in most cases.
            var clean10 =
                TestRunner.ArrowHit(player, pin, 8f, dir: dir);
            RangerGame.OnArrowHit(pin, clean10, 1f);
            var dealt10 = clean10.m_damage.m_pierce;
            yield return new WaitForSeconds(0.3f);
            // The damage taken behind is read 0.3 s after the hit, since the pierce lands on the
            // second boar through the game's own damage path.
            var behind = wightHealth - wight.GetHealth();
            // 3 × 1.3 = 3.9, so with a flat of 4, for example, the hit is 12 × 3.9 = 46.8. The
            // boar behind must either die or take between 9 and 18, which is about half.
            this.AddRow(
                "Killshot: 3x on a Marked target (with the bucket), 28 Eitr, pierces one enemy behind at 50%",
                "Mark, press J, loose a full draw",
                "Eitr 49 -> 17; (8 + flat) becomes x3.9 (3 x 1.3); the enemy behind takes about half",
                "Eitr " + readied.ToString("0.#") + "; " + dealt10.ToString("0.##")
                    + "; behind took " + behind.ToString("0.#")
                    + " (pierced the expected boar " + (RangerGame.LastPierced == wight)
                    + ", its health " + wightHealth.ToString("0.#") + " -> "
                    + wight.GetHealth().ToString("0.#") + ", dead "
                    + wight.IsDead() + ")",
                Near(readied, 17f, 0.8f)
                    && Near(dealt10, (8f + flat) * 3.9f, 0.05f)
                    && RangerGame.LastPierced == wight
                    && (wight.IsDead() || (behind > 9f && behind < 18f)));

            // --- kills: Killshot refund --------------------------------------
            TestRunner.SetEitr(player, 10f);
            // With Eitr set to 10, killing the Marked Killshot target refunds 4 + 8 = 12, giving
            // 22. The row also requires LastKill to report a Marked kill.
            RangerGame.OnKill(player, pin);
            this.AddRow(
                "Killing the Killshot target that was Marked refunds 4 + 8 Eitr once",
                "Kill the target of your Killshot",
                "Eitr 10 -> 22 (plus 20 stamina from level 17)",
                "Eitr " + player.GetEitr().ToString("0.#") + ", marked kill "
                    + RangerGame.LastKill?.MarkedKill,
                Near(player.GetEitr(), 22f, 0.5f)
                    && RangerGame.LastKill?.MarkedKill == true);
            // The same kill is reported again on the same boar. The Mark's refund is spent, so
            // Eitr must stay at 10.
            TestRunner.SetEitr(player, 10f);
            RangerGame.OnKill(player, pin);
            this.AddRow(
                "The refund is paid only once per Mark",
                "Kill the same Marked enemy again",
                "Eitr unchanged",
                "Eitr " + player.GetEitr().ToString("0.#"),
                Near(player.GetEitr(), 10f, 0.3f));
            TestRunner.Destroy(cluster);

            // --- the wolf: summon, escalate, heel, whistle, rescue ---------
            TestRunner.Pick(r, 5, "packhunter");
            TestRunner.Pick(r, 10, null);
            TestRunner.Pick(r, 20, null);
            TestRunner.FreshRanger();
            TestRunner.SetEitr(player, 49f);
            // Summoning costs 12 of the 49 Eitr, leaving 37. The one-second wait lets the wolf
            // spawn before WolfManager.Current is read.
            WolfManager.Summon(player);
            yield return new WaitForSeconds(1f);

            // Base Dire Wolf form: tame state, Alpha health, size, taming off,
            // no loot.
            var w1 = WolfManager.Current;
            var build1 = Retheme.Core.RangerBuild.From(r);
            // The Tameable component may be missing. The row accepts either a missing component or
            // a disabled one.
            var tame = (w1 != null)
                ? w1.GetComponent<Tameable>() : null;
            // Health and scale are compared with WolfHealth and WolfScale for the same build.
            // Pierce must be Resistant, the wolf tamed, and no CharacterDrop present.
            this.AddRow(
                "Summon wolf: 12 Eitr, stock Wolf, tamed, rank-2 scale, Alpha health and resistance, no loot, stock taming off",
                "Press K",
                "Eitr 49 -> 37, health " + math.WolfHealth(build1).ToString("0.#")
                    + ", scale " + math.WolfScale(build1, packHunt: false).ToString("0.##")
                    + ", Resistant to physical, Tameable off, no drops",
                w1 == null
                    ? "no wolf"
                    : "Eitr " + player.GetEitr().ToString("0.#")
                        + ", health " + w1.GetMaxHealth().ToString("0.#")
                        + ", scale " + w1.transform.localScale.x.ToString("0.##")
                        + ", tamed " + w1.IsTamed()
                        + ", pierce " + w1.m_damageModifiers.m_pierce
                        + ", Tameable " + ((tame == null) ? "absent"
                            : (tame.enabled ? "ON" : "off"))
                        + ", drops " + (w1.GetComponent<CharacterDrop>() != null),
                w1 != null
                    && Near(player.GetEitr(), 37f, 0.8f)
                    && Near(w1.GetMaxHealth(), math.WolfHealth(build1), 0.5f)
                    && Near(
                        w1.transform.localScale.x,
                        math.WolfScale(build1, packHunt: false),
                        0.02f)
                    && w1.IsTamed()
                    && w1.m_damageModifiers.m_pierce == HitData.DamageModifier.Resistant
                    && (tame == null || !tame.enabled)
                    && w1.GetComponent<CharacterDrop>() == null);

            // Wolf bite: our damage, credited to the owner by the kill.
            cluster = TestRunner.SpawnCluster(player, 1, out _, "Boar", 14f);
            var target = cluster[0].GetComponent<Character>();
            TestRunner.SetEitr(player, 10f);
            this.MarkTarget(target);
            // Clearing LastBite and LastAward makes both values come only from the bite below.
            WolfManager.LastBite = null;
            KillCredit.LastAward = null;
            // At one health, a 1-slash hit from the wolf is enough to kill. The kill path then
            // credits the owner and pays the Marked-kill refund of 4, taking Eitr from 6 back to
            // 10.
            target.SetHealth(1f);
            var biteHit = new HitData();
            biteHit.m_damage.m_slash = 1f;
            biteHit.SetAttacker(w1);
            target.Damage(biteHit);
            yield return new WaitForSeconds(0.4f);
            // Whether the recorded bite was a pounce is known only after the hit, so the expected
            // value reads it back from LastBite. It then adds the Mark bonus as 1 + MarkBonus.
            var expectedBite = RangerGame.Kit.BiteDamage(build1, pounce: WolfManager.LastBite?.Item2 == true, flank: false, RangerGame.Now)
                * (1f + math.MarkBonus(build1, false));
            this.AddRow(
                "Wolf bite: our damage (24.2 + 10% passive, +50% when it was a pounce), kill credited to the owner once, Marked kill refunds Eitr",
                "Let the wolf kill a Marked enemy",
                "bite " + expectedBite.ToString("0.##") + ", credited to the pet, Eitr 6 -> 10",
                "bite " + WolfManager.LastBite?.Item1.ToString("0.##")
                    + ", award by pet " + KillCredit.LastAward?.Item1
                    + ", Eitr " + player.GetEitr().ToString("0.#"),
                WolfManager.LastBite != null
                    && Near(WolfManager.LastBite.Value.Item1, expectedBite, 0.05f)
                    && KillCredit.LastAward?.Item1 == true
                    && Near(player.GetEitr(), 10f, 0.6f));
            TestRunner.Destroy(cluster);
            // FreshRangerKeepWolf resets the Ranger with build1 and keeps w1 out, so the next
            // checks reuse the same wolf.
            TestRunner.FreshRangerKeepWolf(player, build1);

            // Pounce: a target more than 6 m away gets a speed burst and a
            // burst first bite.
            cluster = TestRunner.SpawnCluster(player, 1, out _, "Boar", 22f);
            var far = cluster[0].GetComponent<Character>();
            // The wolf is placed 2 m to the player's right. SyncTransforms pushes the moved
            // position to physics before Attack measures the 22 m gap.
            w1.transform.position = player.transform.position
                + (player.transform.right * 2f);
            Physics.SyncTransforms();
            WolfManager.LastPounce = null;
            WolfManager.LastEngageNote = "";
            // A boar beyond 6 m makes this order a pounce. LastPounce and LastEngageNote were
            // cleared first, so they show only this engagement.
            WolfManager.Attack(far);
            yield return new WaitForSeconds(0.45f);
            var pounce = WolfManager.LastPounce;
            var pouncing = new HitData();
            pouncing.SetAttacker(w1);
            // An empty hit from the wolf is passed to OnBite, which fills in the bite damage and
            // stagger. The pounce version must give the +50% damage and a stagger of x2.
            WolfManager.OnBite(far, pouncing);
            var pouncedBite = RangerGame.Kit.BiteDamage(build1, pounce: true, flank: false, RangerGame.Now);
            this.AddRow(
                "Pounce: a target more than 6 m away gets a speed burst and a +50% first bite with x2 stagger",
                "Send the wolf at a far enemy",
                "pounce, first bite " + pouncedBite.ToString("0.##") + ", stagger x2",
                (pounce == null ? "none" : "pounce ok=" + pounce.Ok)
                    + ", first bite " + pouncing.m_damage.m_slash.ToString("0.##")
                    + ", stagger x" + pouncing.m_staggerMultiplier.ToString("0.#")
                    + ", recorded pounce " + (WolfManager.LastBite?.Item2)
                    + "; engage: " + WolfManager.LastEngageNote,
                pounce != null && pounce.Ok
                    && Near(pouncing.m_damage.m_slash, pouncedBite, 0.05f)
                    && Near(pouncing.m_staggerMultiplier, 2f, 0.01f)
                    && WolfManager.LastBite?.Item2 == true);

            // Heel mode: no fight is taken. A fresh enemy is used, since a fight already running is
            // not checked again.
            TestRunner.Destroy(cluster);
            cluster = TestRunner.SpawnCluster(player, 1, out _, "Boar", 8f);
            // Heel mode is set before the order. After 0.6 s the wolf must have no target.
            RangerGame.Kit.Mode = Retheme.Core.WolfMode.Heel;
            WolfManager.Attack(cluster[0].GetComponent<Character>());
            yield return new WaitForSeconds(0.6f);
            var heeled = (WolfManager.TargetOf(w1) == null);
            this.AddRow(
                "Heel mode: the wolf does not take a fight it was not ordered into",
                "Cycle to Heel and stand near an enemy",
                "target dropped",
                "target " + (heeled ? "dropped" : "kept"),
                heeled);
            // Assist is restored so the wolf fights normally in later steps.
            RangerGame.Kit.Mode = Retheme.Core.WolfMode.Assist;

            // Wolf mode saved and restored: Guard survives the string, and a
            // pre-mode string restores as Assist.
            RangerGame.Kit.Mode = Retheme.Core.WolfMode.Guard;
            // Encode captures the save string while the mode is Guard. Restoring it after
            // switching to Assist must bring Guard back.
            var withMode = WolfManager.Encode();
            RangerGame.Kit.Mode = Retheme.Core.WolfMode.Assist;
            WolfManager.Restore(withMode);
            var guardBack = RangerGame.Kit.Mode == Retheme.Core.WolfMode.Guard;
            // This string is the pre-mode form described in the row. Restoring it must leave the
            // mode as Assist.
            WolfManager.Restore("wolf1|1|0.5|0");
            var oldAssist = RangerGame.Kit.Mode == Retheme.Core.WolfMode.Assist;
            this.AddRow(
                "Wolf mode is saved with the wolf; an old string (no mode) restores as Assist",
                "Pick Guard, save and reload; load an older save",
                "Guard comes back; old string gives Assist",
                "saved '" + withMode + "', guard back " + guardBack
                    + ", old string -> " + RangerGame.Kit.Mode,
                guardBack && oldAssist);
            // WolfManager.Restore above may have changed the kit's wolf record. It is reset here
            // with the same arguments used after each such step in this method.
            RangerGame.Kit.Wolf.Restore(true, 1f, 0d);

            // Whistle: a wolf beyond range is brought to you, target dropped.
            TestRunner.Destroy(cluster);
            // Moving the wolf 45 m ahead puts it past the 30 m whistle range. SyncTransforms makes
            // the move count at once.
            w1.transform.position = player.transform.position
                + (player.transform.forward * 45f);
            Physics.SyncTransforms();
            var strayed = Vector3.Distance(
                w1.transform.position, player.transform.position);
            // After 0.3 s the wolf must be within 5 m and have no target.
            WolfManager.Whistle(player);
            yield return new WaitForSeconds(0.3f);
            var returned = Vector3.Distance(
                w1.transform.position, player.transform.position);
            this.AddRow(
                "Whistle: a wolf more than 30 m away is brought to you at once, target dropped",
                "Wander off, press K with the wolf out",
                "wolf within 5 m, no target",
                strayed.ToString("0.#") + " m -> " + returned.ToString("0.#") + " m, target "
                    + (WolfManager.TargetOf(w1) == null ? "none" : "kept"),
                returned < 5f && WolfManager.TargetOf(w1) == null);
            RangerGame.Kit.Wolf.Restore(true, 1f, 0d);

            // Rescue: low and engaged, the wolf pounces the attacker once.
            cluster = TestRunner.SpawnCluster(player, 1, out _, "Boar", 3f);
            WolfManager.TestAggressor = cluster[0].GetComponent<Character>();
            w1.transform.position = player.transform.position
                + (player.transform.right * 2f);
            Physics.SyncTransforms();
            var lowMax = player.GetMaxHealth();
            // 30% health is below the 35% rescue threshold. The 1.2 s wait gives the rescue time
            // to fire.
            player.SetHealth(lowMax * 0.3f);
            WolfManager.LastRescue = null;
            yield return new WaitForSeconds(1.2f);

            var rescue = WolfManager.LastRescue;
            // The test aggressor is cleared and full health restored right after reading
            // LastRescue, so later steps do not start the rescue again.
            WolfManager.TestAggressor = null;
            player.SetHealth(lowMax);
            this.AddRow(
                "Rescue: below 35% health with an enemy on you, the wolf pounces it",
                "Drop to low health with an enemy attacking and the wolf near",
                "fires once (stagger x2, taunt attempted)",
                rescue == null
                    ? "did not fire"
                    : "fired: stagger x" + rescue.Stagger.ToString("0.#")
                        + ", taunt " + rescue.TauntSeconds.ToString("0.#")
                        + "s, wolf -" + rescue.WolfDamageReduction.ToString("P0"),
                rescue != null && rescue.Ok);
            TestRunner.Destroy(cluster);

            // --- fallen wolf and Pack Hunt revive --------------------------
            TestRunner.Pick(r, 20, "pack_hunt");
            TestRunner.FreshRanger();
            TestRunner.SetEitr(player, 49f);
            WolfManager.Summon(player);
            yield return new WaitForSeconds(0.6f);
            // Dismissing the wolf and then reporting its death makes it count as fallen. The
            // capstone cast then revives it instead of empowering a live wolf.
            WolfManager.Dismiss();
            RangerGame.Kit.OnWolfDied(RangerGame.Now);
            var fallen = RangerGame.Kit.Wolf.Fallen(RangerGame.Now);
            TestRunner.SetEitr(player, 49f);
            RangerGame.CastCapstone(player); // wolf is null here: revives
            yield return new WaitForSeconds(0.8f);
            var back = WolfManager.Current;
            // Reviving costs 24 of the 49 Eitr, leaving 25. The wolf must come back at half health
            // and at the Pack Hunt scale for build1.
            this.AddRow(
                "Pack Hunt: revives a fallen wolf at 50% health, x1.3 size, 24 Eitr",
                "Let the wolf fall, press J",
                "wolf back at 50%, scale " + math.WolfScale(build1, packHunt: true).ToString("0.##")
                    + ", Eitr 49 -> 25",
                back == null
                    ? "no wolf (fallen " + fallen + ")"
                    : "health " + (back.GetHealth() / back.GetMaxHealth()).ToString("P0")
                        + ", scale " + back.transform.localScale.x.ToString("0.##")
                        + ", Eitr " + player.GetEitr().ToString("0.#"),
                fallen && back != null
                    && Near(back.GetHealth() / back.GetMaxHealth(), 0.5f, 0.05f)
                    && Near(
                        back.transform.localScale.x,
                        math.WolfScale(build1, packHunt: true), 0.03f)
                    && Near(player.GetEitr(), 25f, 0.8f));

            // --- art on a companion instance, not on the prefab -----------
            var stockWolf = ZNetScene.instance.GetPrefab("Wolf");
            // A stock Wolf prefab instance 6 m to the side stands in for a wolf the player tamed.
            // SetTamed makes it count as tamed.
            var wild = UnityEngine.Object.Instantiate(
                stockWolf,
                player.transform.position + (player.transform.right * 6f),
                Quaternion.identity);
            var wildCharacter = wild.GetComponent<Character>();
            wildCharacter.SetTamed(true);
            // PurgeStrays must remove nothing, and the tamed wolf must stay alive and not count as
            // the Ranger's wolf.
            var purged = WolfManager.PurgeStrays();
            var wildAlive = wild != null && !wildCharacter.IsDead();
            this.AddRow(
                "A wolf you tamed yourself is not purged and earns no credit",
                "Tame a wolf, then summon yours",
                "vanilla wolf kept, not treated as ours",
                "purged " + purged + ", vanilla alive " + wildAlive
                    + ", counted as ours " + WolfManager.IsWolf(wildCharacter),
                purged == 0 && wildAlive
                    && !WolfManager.IsWolf(wildCharacter));
            // The stock prefab and the wild copy must both be free of DireWolfAppearance and share
            // the same material list. Every prefab MeshFilter must hold a mesh ending in
            // _DireWolfOriginal; All is true when there are none. No prefab material may use a
            // Retheme/ shader.
            var stockUntouched = wild != null
                && wild.GetComponent<DireWolfAppearance>() == null
                && stockWolf.GetComponent<DireWolfAppearance>() == null
                && wild.GetComponentsInChildren<SkinnedMeshRenderer>(true)
                    .SelectMany(renderer => renderer.sharedMaterials)
                    .SequenceEqual(
                        stockWolf.GetComponentsInChildren<SkinnedMeshRenderer>(true)
                            .SelectMany(renderer => renderer.sharedMaterials))
                && stockWolf.GetComponentsInChildren<MeshFilter>(true)
                    .All(f => f.sharedMesh.name.EndsWith(
                        "_DireWolfOriginal", System.StringComparison.Ordinal))
                && stockWolf.GetComponentsInChildren<SkinnedMeshRenderer>(true)
                    .SelectMany(renderer => renderer.sharedMaterials)
                    .All(m => !m.shader.name.StartsWith("Retheme/", System.StringComparison.Ordinal));
            // Checks the revived wolf's art against the stock prefab. artDetail explains what was
            // found.
            var hasArt = TestRunner.HasDireWolfArt(back, stockWolf, out var artDetail);
            this.AddRow(
                "Dire Wolf art on revival stays on the companion instance",
                "(automatic)",
                "brow and mane, emissive eyes, stock rig and colliders, wild wolf unchanged",
                artDetail + ", wild stock " + stockUntouched,
                hasArt && stockUntouched);
            // Summon is called again, and the current wolf is read after the 0.4 s wait for the
            // collision checks.
            WolfManager.Summon(player);
            yield return new WaitForSeconds(0.4f);

            // --- companions pass through the player and each other --------
            var summoned = WolfManager.Current;
            // Apply is run before reading PassesThrough. The wolf and player are checked in both
            // directions, and the tamed wild wolf must still collide.
            CompanionCollision.Apply();
            var wolfThroughPlayer = summoned != null
                && CompanionCollision.PassesThrough(summoned, player)
                && CompanionCollision.PassesThrough(player, summoned);
            var wolfBlocksTame = summoned != null
                && !CompanionCollision.PassesThrough(summoned, wildCharacter);
            // Starts true, so only a pack wolf that actually spawns can fail this part of the row.
            var ensemblePassed = true;
            if (summoned != null)
            {
                var ally = WolfManager.SpawnPackWolf(
                    player, build1, 0.75f, "test");
                if (ally != null)
                {
                    // The new pack wolf is given a frame to exist before Apply runs again over all
                    // companions.
                    yield return null;
                    CompanionCollision.Apply();
                    ensemblePassed = CompanionCollision.PassesThrough(summoned, ally)
                        && CompanionCollision.PassesThrough(ally, summoned)
                        && CompanionCollision.PassesThrough(ally, player);
                }
            }

            this.AddRow(
                "Companions pass through the player and each other, not through creatures we do not own",
                "(automatic: wolf, pack wolf, player, a wolf you tamed)",
                "wolf <-> player and wolf <-> pack wolf ignore each other; a self-tamed wolf still collides",
                "through player " + wolfThroughPlayer + ", pack " + ensemblePassed
                    + ", tamed wolf still solid " + wolfBlocksTame,
                wolfThroughPlayer && ensemblePassed && wolfBlocksTame);

            // Clears the pack, passing null, and destroys the tamed wild wolf.
            WolfManager.ClearPack(null);
            ZNetScene.instance.Destroy(wild);

            // --- Skewer: the Killshot line also marks (5 s) ---------------
            r.SetProgressForTesting(30, long.MaxValue);
            _ = Retheme.Core.RangerBuild.From(r);
            TestRunner.Pick(r, 20, "killshot");
            TestRunner.Pick(r, 30, "skewer");
            TestRunner.FreshRanger();
            TestRunner.SetEitr(player, 49f);
            var line3 = TestRunner.SpawnCluster(player, 3, out _, "Boar", 10f);
            var first = line3[0].GetComponent<Character>();
            var behind1 = line3[1].GetComponent<Character>();
            var behind2 = line3[2].GetComponent<Character>();
            // Forward is flattened and normalized so the three boars sit on a level line at 8, 11
            // and 14 m.
            var ahead = player.transform.forward; ahead.y = 0f; ahead.Normalize();
            var p0 = player.transform.position + (ahead * 8f);
            first.transform.position = p0;
            behind1.transform.position = p0 + (ahead * 3f);
            behind2.transform.position = p0 + (ahead * 6f);
            Physics.SyncTransforms();
            foreach (var e in new[] { first, behind1, behind2 })
            {
                // 5000 health keeps every boar alive, so damage behind is read as 5000 minus the
                // remaining health.
                e.SetMaxHealth(5000f);
                e.SetHealth(5000f);
            }

            RangerGame.CastCapstone(player);
            var skewerHit = TestRunner.ArrowHit(
                player, first, 8f, dir: ahead);
            RangerGame.OnArrowHit(first, skewerHit, 1f);
            var firstDealt = skewerHit.m_damage.m_pierce;
            yield return new WaitForSeconds(0.3f);
            var deep1 = 5000f - behind1.GetHealth();
            var deep2 = 5000f - behind2.GetHealth();
            var bothMarked = RangerGame.Kit.IsMarked(RangerGame.IdOf(behind1), RangerGame.Now)
                && RangerGame.Kit.IsMarked(RangerGame.IdOf(behind2), RangerGame.Now);
            // Checked 5.5 s ahead of now, past the 5 s Mark, so the first boar behind must no
            // longer be Marked at that time.
            var faded = !RangerGame.Kit.IsMarked(RangerGame.IdOf(behind1), RangerGame.Now + 5.5);
            // Each boar behind must take the first boar's damage within 20%. For example, a 46.8
            // hit accepts 37.4 to 56.2 behind.
            this.AddRow(
                "Skewer: Killshot hits everything in its line at full damage and Marks each for 5 s",
                "Line up three enemies, press J, loose a full draw",
                "both behind take "
                    + firstDealt.ToString("0.#") + ", Marked, the Marks gone after 5 s",
                "behind took " + deep1.ToString("0.#") + " and " + deep2.ToString("0.#")
                    + ", marked " + bothMarked + ", gone later " + faded,
                Near(deep1, firstDealt, firstDealt * 0.2f)
                    && Near(deep2, firstDealt, firstDealt * 0.2f)
                    && bothMarked && faded);
            TestRunner.Destroy(line3);

            // --- Reaper's Mark: a Killshot kill on a Mark resets its cooldown
            TestRunner.Pick(r, 30, null);
            // Reaper's Mark replaces Skewer at tier 30, and the Killshot pick at tier 20 stays.
            TestRunner.Pick(r, 30, "reapers_mark");
            TestRunner.FreshRanger();
            TestRunner.SetEitr(player, 49f);
            var solo = TestRunner.SpawnCluster(player, 1, out _, "Boar", 10f)[0]
                .GetComponent<Character>();
            this.MarkTarget(solo);
            RangerGame.CastCapstone(player);
            // TryCapstone is probed right after the cast. A not-Ok result shows the Killshot is
            // cooling down.
            var reload = !RangerGame.Kit.TryCapstone(
                RangerBuild.From(r), 49f, RangerGame.Now).Ok;
            // The Killshot arrow hits the Marked boar, then OnKill reports the kill. After that,
            // TryCapstone must be Ok again and LastKill must report the reset.
            var killing = TestRunner.ArrowHit(player, solo, 8f);
            RangerGame.OnArrowHit(solo, killing, 1f);
            RangerGame.OnKill(player, solo);
            var ready = RangerGame.Kit.TryCapstone(
                RangerBuild.From(r), 49f, RangerGame.Now)
                .Ok;
            this.AddRow(
                "Reaper's Mark: a Killshot kill on a Marked target resets the Killshot cooldown",
                "Mark, press J, kill the Marked target with the Killshot",
                "cooling before, ready right after the kill",
                "cooling before " + reload
                    + ", reset " + RangerGame.LastKill?.CapstoneReset
                    + ", ready after " + ready,
                reload && RangerGame.LastKill?.CapstoneReset == true && ready);
            ZNetScene.instance.Destroy(solo.gameObject);

            // --- Pack Hunt bite rate limit: one stagger per 3 s per target ---
            TestRunner.Pick(r, 30, null);
            // Pack Hunt returns at tier 20 with Rout at tier 30. Casting the capstone with a wolf
            // out starts Pack Hunt.
            TestRunner.Pick(r, 20, "pack_hunt");
            TestRunner.Pick(r, 30, "rout");
            TestRunner.FreshRanger();
            TestRunner.SetEitr(player, 49f);
            WolfManager.Summon(player);
            yield return new WaitForSeconds(0.6f);
            RangerGame.CastCapstone(player);
            yield return new WaitForSeconds(0.4f);
            var rateLimit = TestRunner.SpawnCluster(
                player, 1, out _, "Boar", 6f)[0].GetComponent<Character>();
            // The high health keeps the boar alive through both bites.
            rateLimit.SetMaxHealth(5000f);
            rateLimit.SetHealth(5000f);
            // RoutStaggers is a running count, so the difference over two back-to-back bites must
            // be 1.
            var before2 = WolfManager.RoutStaggers;
            var bite1 = new HitData();
            bite1.SetAttacker(WolfManager.Current);
            WolfManager.OnBite(rateLimit, bite1);
            var bite2 = new HitData();
            bite2.SetAttacker(WolfManager.Current);
            WolfManager.OnBite(rateLimit, bite2);
            var staggersFromTwo = WolfManager.RoutStaggers - before2;
            this.AddRow(
                "Rout: Pack Hunt bites stagger a target at most once every 3 s",
                "Pack Hunt with Rout; let the wolf bite the same enemy twice",
                "one stagger from two quick bites",
                staggersFromTwo + " stagger(s)",
                staggersFromTwo == 1);
            ZNetScene.instance.Destroy(rateLimit.gameObject);

            // --- Second Fang: a smaller wolf that is not saved -------------
            TestRunner.Pick(r, 30, null);
            // Second Fang at tier 30. The save string is taken before the capstone, so the pack
            // wolf must not change it.
            TestRunner.Pick(r, 30, "second_fang");
            TestRunner.FreshRanger();
            TestRunner.SetEitr(player, 49f);
            WolfManager.Summon(player);
            yield return new WaitForSeconds(0.6f);
            var saveBefore = WolfManager.Encode();
            RangerGame.CastCapstone(player);
            yield return new WaitForSeconds(0.8f);
            // The first pack wolf may be missing. In that case the pack bite has no attacker and
            // the row's checks fail.
            var second = WolfManager.Pack.FirstOrDefault();
            var mainBite = new HitData();
            mainBite.SetAttacker(WolfManager.Current);
            var victimObject = TestRunner.SpawnCluster(player, 1, out _, "Boar", 6f)[0];
            var victim = victimObject.GetComponent<Character>();
            WolfManager.OnBite(victim, mainBite);
            var mainBiteDamage = mainBite.m_damage.m_slash;
            var packBite = new HitData();
            if (second != null)
            {
                packBite.SetAttacker(second);
            }

            WolfManager.OnBite(victim, packBite);
            var packBiteDamage = packBite.m_damage.m_slash;
            ZNetScene.instance.Destroy(victimObject);
            var hooks = second != null && WolfManager.IsWolf(second) && !WolfManager.IsMain(second);
            var secondBuild = Retheme.Core.RangerBuild.From(r);
            // The expected scale removes the Pack Hunt factor and applies the Second Fang factor.
            // With Pack Hunt 1.3 and Second Fang 0.75, for example, 1.3 becomes 0.75. The pack
            // wolf must also be strictly smaller than the main wolf.
            var smaller = second != null
                && Near(
                    second.transform.localScale.x,
                    math.WolfScale(secondBuild, true) / RangerGame.Config.PackHuntScale
                        * RangerGame.Config.SecondFangScale,
                    0.2f)
                && second.transform.localScale.x < WolfManager.Current.transform.localScale.x;
            // PurgeStrays must remove nothing, and the save string must equal the one taken before
            // the cast.
            var purgedSecond = WolfManager.PurgeStrays();
            var savedSame = WolfManager.Encode() == saveBefore;
            // The pack bite must be 0.75 of the main bite within 5% of the main bite. For example,
            // a main bite of 24 accepts 17.4 to 18.6.
            this.AddRow(
                "Second Fang: a smaller wolf bites at 0.75, counts as a Dire Wolf, is never saved or purged",
                "Pack Hunt with Second Fang",
                "one pack wolf, smaller, bite 0.75 of the main wolf's, nothing purged, save string unchanged",
                "pack " + WolfManager.Pack.Count + ", hooks " + hooks
                    + ", smaller " + smaller
                    + ", bites " + packBiteDamage.ToString("0.#") + "/" + mainBiteDamage.ToString("0.#")
                    + ", purged " + purgedSecond
                    + ", saved same " + savedSame,
                WolfManager.Pack.Count == 1 && hooks && smaller
                    && Near(packBiteDamage, mainBiteDamage * 0.75f, mainBiteDamage * 0.05f)
                    && purgedSecond == 0 && savedSame);

            // The pack wolf builds from the same stock Dire Wolf, so it
            // carries the same art at its own size.
            var mainArt = TestRunner.HasDireWolfArt(
                WolfManager.Current, stockWolf, out var mainDetail);
            var packArt = TestRunner.HasDireWolfArt(
                second, stockWolf, out var packDetail);
            this.AddRow(
                "Pack Hunt and Second Fang each carry Dire Wolf art on the stock rig",
                "(automatic)",
                "two fur meshes and emissive eyes at both sizes",
                "main " + mainDetail + "; Second Fang " + packDetail,
                smaller && mainArt && packArt);

            // OnDeath is reported before the object is destroyed, so the pack removes the wolf
            // through its death path.
            if (second != null)
            {
                WolfManager.OnDeath(second);
                ZNetScene.instance.Destroy(second.gameObject);
            }

            // After the pack wolf's death the pack must be empty while the main wolf stays out and
            // the kit's wolf is Active.
            this.AddRow(
                "Second Fang: a fallen pack wolf leaves the pack with no revive and no effect on the main wolf",
                "Let the second wolf die",
                "pack empty, main wolf active",
                "pack " + WolfManager.Pack.Count + ", main " + (WolfManager.Current != null),
                WolfManager.Pack.Count == 0 && WolfManager.Current != null
                    && RangerGame.Kit.Wolf.Active);

            // Larger packs: every wolf hooks, purges and re-saves as one.
            foreach (var count in new[] { 1, 2, 4 })
            {
                // ReconcilePack grows the test pack to count wolves. Every one must count as a
                // Dire Wolf, none may be purged, and the save string must stay as before.
                WolfManager.ReconcilePack("test_pack", count, player, secondBuild);
                var ok = WolfManager.Pack.Count == count
                    && WolfManager.Pack.All(WolfManager.IsWolf)
                    && WolfManager.PurgeStrays() == 0
                    && WolfManager.Encode() == saveBefore;
                var packHide = new HitData();
                packHide.m_damage.m_slash = 100f;
                // Hide must reduce a 100-slash hit on the first pack wolf, so any value under 100
                // passes.
                WolfManager.OnWolfHurt(packHide, WolfManager.Pack.FirstOrDefault());
                // Setting the count back to 0 ends the effect. Zero wolves must remain before the
                // next count is tried.
                WolfManager.ReconcilePack("test_pack", 0, player, secondBuild);
                this.AddRow(
                    "Pack of " + count + ": hooks, purge and the save string treat every wolf alike, and ending the effect removes them",
                    "(automatic)",
                    count + " wolves, Hide applies, none purged or saved, 0 left",
                    "all " + ok + ", hurt " + packHide.m_damage.m_slash.ToString("0.##")
                        + ", left " + WolfManager.Pack.Count,
                    ok && packHide.m_damage.m_slash < 100f && WolfManager.Pack.Count == 0);
            }

            // --- frame cost of the fur meshes on three wolves --------------
            WolfManager.ReconcilePack("test_perf", 2, player, secondBuild);
            yield return new WaitForSeconds(1f);
            var wolves = WolfManager.Pack.Concat(new[] { WolfManager.Current })
                .Where(w => w != null)
                .ToList();
            // Only MeshRenderers that DireWolfAppearance reports as fur are collected. Two per
            // wolf gives the expected six.
            var furRenderers = wolves
                .SelectMany(w => w.GetComponentsInChildren<MeshRenderer>(true))
                .Where(renderer => DireWolfAppearance.IsFur(renderer))
                .ToList();
            var drawnMs = 0f;
            var hiddenMs = 0f;
            const int rounds = 3;
            // Each of the three rounds measures with fur drawn and then hidden, and each mode's
            // frame time is averaged over the rounds.
            for (var round = 0; round < rounds; round++)
            {
                foreach (var drawn in new[] { true, false })
                {
                    TestRunner.SetFurDrawn(furRenderers, drawn);
                    // A half-second settle after toggling comes before the 3 s sample.
                    yield return new WaitForSeconds(0.5f);
                    var frameTotal = 0f;
                    var frames = 0;
                    var elapsed = 0f;
                    while (elapsed < 3f)
                    {
                        // Adds the previous frame's unscaled time before yielding. The average
                        // covers whole frames and ignores timeScale.
                        frameTotal += Time.unscaledDeltaTime;
                        frames++;
                        yield return null;
                        elapsed += Time.unscaledDeltaTime;
                    }

                    // A mean frame in milliseconds. For example, 180 frames totalling 3 s gives
                    // 16.67 ms.
                    var frameMs = frames > 0 ? frameTotal / frames * 1000f : 0f;
                    if (drawn)
                    {
                        drawnMs += frameMs / rounds;
                    }
                    else
                    {
                        hiddenMs += frameMs / rounds;
                    }
                }
            }

            // The fur is left drawn once measuring ends.
            TestRunner.SetFurDrawn(furRenderers, true);
            // Drawn fur may cost at most 0.5 ms or 10% of the hidden time, whichever is larger.
            // For example, a hidden 8 ms allows up to 8.8 ms drawn, and a hidden 3 ms allows up to
            // 3.5 ms.
            this.AddRow(
                "Three Dire Wolves with the fur meshes cost little frame time",
                "(automatic)",
                wolves.Count + " wolves, " + furRenderers.Count
                    + " fur renderers, drawn vs hidden within 0.5 ms or 10%",
                wolves.Count + " wolves, " + furRenderers.Count + " fur renderers; drawn "
                    + drawnMs.ToString("0.00") + " ms, hidden " + hiddenMs.ToString("0.00")
                    + " ms, extra " + (drawnMs - hiddenMs).ToString("+0.00;-0.00") + " ms",
                wolves.Count == 3 && furRenderers.Count == 6
                    && drawnMs - hiddenMs <= Mathf.Max(0.5f, hiddenMs * 0.1f));
            // The test pack is emptied, and the kit is reset before the tier 40 checks.
            WolfManager.ReconcilePack("test_perf", 0, player, secondBuild);
            RangerGame.Kit.Reset();
            yield return new WaitForSeconds(0.6f);

            // --- tier 40: Greater Dire Wolf and Bloodbond -------------------
            TestRunner.Pick(r, 30, null);
            TestRunner.Pick(r, 20, null);
            // veteran is a second Ranger state for the tier 40 checks. It becomes
            // RethemePlugin.State, and the picks below apply to it.
            var veteran = TestRunner.NewRanger(config, 4);
            RethemePlugin.State = veteran;
            foreach (var (level, pick) in new[] { (20, "pack_hunt"), (30, "second_fang") })
            {
                TestRunner.Pick(veteran, level, pick);
            }

            TestRunner.Pick(veteran, 40, "greater_dire_wolf");
            TestRunner.FreshRanger();
            TestRunner.SetEitr(player, 49f);
            var greaterBuild = Retheme.Core.RangerBuild.From(veteran);
            // plainBuild copies the veteran's build with the tier 40 choice removed. For example,
            // {20: pack_hunt, 30: second_fang, 40: greater_dire_wolf} becomes {20: pack_hunt, 30:
            // second_fang}. This gives a plain wolf to compare against.
            var plainBuild = new Retheme.Core.RangerBuild(
                greaterBuild.Level,
                greaterBuild.Rank,
                new Dictionary<int, string>(veteran.ActiveState.Choices) { [40] = "" }
                    .Where(kv => !string.IsNullOrEmpty(kv.Value))
                    .ToDictionary(kv => kv.Key, kv => kv.Value),
                veteran.ActiveState.Spent);
            WolfManager.Summon(player);
            yield return new WaitForSeconds(0.8f);

            var greaterWolf = WolfManager.Current;
            var greaterScale = math.WolfScale(greaterBuild, false);
            var greaterHealth = math.WolfHealth(greaterBuild);
            // The Greater wolf must match its own expected scale and health, grow less than 15%
            // over the plain scale, and bite harder than the plain wolf.
            this.AddRow(
                "Greater Dire Wolf: the same wolf, a small step larger, +60% health, eyes brighter",
                "Pick Greater Dire Wolf at level 40, press K",
                "scale " + greaterScale.ToString("0.###")
                    + " (plain " + math.WolfScale(plainBuild, false).ToString("0.###") + "), "
                    + greaterHealth.ToString("0.#") + " HP (plain "
                    + math.WolfHealth(plainBuild).ToString("0.#") + ")",
                greaterWolf == null
                    ? "no wolf"
                    : "scale " + greaterWolf.transform.localScale.x.ToString("0.###")
                        + ", " + greaterWolf.GetMaxHealth().ToString("0.#")
                        + " HP, bite " + math.WolfBite(greaterBuild, false, false, false).ToString("0.#"),
                greaterWolf != null
                    && Near(greaterWolf.transform.localScale.x, greaterScale, 0.02f)
                    && Near(greaterWolf.GetMaxHealth(), greaterHealth, 0.5f)
                    && greaterScale / math.WolfScale(plainBuild, false) < 1.15f
                    && math.WolfBite(greaterBuild, false, false, false)
                        > math.WolfBite(plainBuild, false, false, false));

            var echoTarget = TestRunner.SpawnCluster(
                player, 1, out _, "Boar", 6f)[0].GetComponent<Character>();
            // 50000 health keeps the target alive through the bite and both echoes.
            echoTarget.SetMaxHealth(50000f);
            echoTarget.SetHealth(50000f);
            // A roll that always returns 0 forces the 15% triple hit, and the counters are zeroed
            // so only this bite counts.
            WolfManager.TripleRoll = () => 0d;
            WolfManager.TripleHits = 0;
            WolfManager.BiteEchoes = 0;
            var tripleBite = new HitData();
            tripleBite.SetAttacker(WolfManager.Current);
            WolfManager.OnBite(echoTarget, tripleBite);
            var tripleBiteDamage = tripleBite.m_damage.m_slash;
            // Twice the echo delay plus 0.6 s covers both delayed echoes.
            yield return new WaitForSeconds(
                RangerGame.Config.GreaterWolfEchoDelaySeconds * 2f + 0.6f);

            var rolledEchoes = WolfManager.BiteEchoes;
            var rolledTriples = WolfManager.TripleHits;
            // A roll that always returns 1 forces a miss, which must produce no echoes.
            // Random.value is put back afterwards for normal play.
            WolfManager.TripleRoll = () => 1d;
            WolfManager.BiteEchoes = 0;
            var missedBite = new HitData();
            missedBite.SetAttacker(WolfManager.Current);
            WolfManager.OnBite(echoTarget, missedBite);
            yield return new WaitForSeconds(
                RangerGame.Config.GreaterWolfEchoDelaySeconds * 2f + 0.6f);

            var missedEchoes = WolfManager.BiteEchoes;
            WolfManager.TripleRoll = () => UnityEngine.Random.value;
            // The pass needs exactly two echoes and one triple from the forced roll, and none from
            // the forced miss.
            this.AddRow(
                "Greater Dire Wolf: a bite has a 15% chance to land three times (the bite and two half-damage echoes)",
                "Fight with the Greater Dire Wolf; now and then a bite lands three times",
                "a rolled bite: 2 echoes after it; a missed roll: none; echoes never echo",
                "rolled: " + rolledEchoes + " echo(es), " + rolledTriples + " triple(s) on a "
                    + tripleBiteDamage.ToString("0.#") + " bite; missed roll: "
                    + missedEchoes + " echo(es)",
                rolledEchoes == 2 && rolledTriples == 1 && missedEchoes == 0);
            ZNetScene.instance.Destroy(echoTarget.gameObject);
            // Switching the tier 40 pick with the wolf out must keep the same wolf object and
            // shrink it to the plain scale.
            TestRunner.Pick(veteran, 40, "bloodbond");
            yield return new WaitForSeconds(0.6f);

            var switched = WolfManager.Current;
            this.AddRow(
                "Switching to Bloodbond shrinks the live wolf back in place",
                "Change the tier 40 pick with the wolf out",
                "same wolf, scale " + math.WolfScale(plainBuild, false).ToString("0.###"),
                switched == null
                    ? "no wolf"
                    : "same wolf " + (switched == greaterWolf)
                        + ", scale " + switched.transform.localScale.x.ToString("0.###"),
                switched != null && switched == greaterWolf
                    && Near(switched.transform.localScale.x, math.WolfScale(plainBuild, false), 0.02f));

            // A new kit replaces the one used above, so no earlier kit state carries into the
            // Bloodbond checks. Its wolf record is then restored with the usual arguments.
            RangerGame.Kit = new Retheme.Core.RangerKit(RangerGame.Config, null);
            RangerGame.Kit.Wolf.Restore(true, 1f, 0d);
            // A full heal and then 40% health leave room for every heal below to show.
            player.Heal(player.GetMaxHealth(), false);
            player.SetHealth(player.GetMaxHealth() * 0.4f);
            var bondTarget = TestRunner.SpawnCluster(
                player, 1, out _, "Boar", 6f)[0].GetComponent<Character>();
            bondTarget.SetMaxHealth(5000f);
            bondTarget.SetHealth(5000f);
            var healthBefore = player.GetHealth();
            var healedBefore = WolfManager.BloodbondHealed;
            var firstBite = new HitData();
            firstBite.SetAttacker(WolfManager.Current);
            WolfManager.OnBite(bondTarget, firstBite);
            var firstHeal = WolfManager.BloodbondHealed - healedBefore;
            var firstBiteDamage = firstBite.m_damage.m_slash;
            var burstStart = WolfManager.BloodbondHealed;
            // Eight more bites at once test the cap. Whatever they heal in total must stay within
            // 10.
            for (var i = 0; i < 8; i++)
            {
                var burstBite = new HitData();
                burstBite.SetAttacker(WolfManager.Current);
                WolfManager.OnBite(bondTarget, burstBite);
            }

            var burst = WolfManager.BloodbondHealed - burstStart;
            // The first heal is 25% of the bite, capped at 10. For example, a 30 bite heals 7.5,
            // while a 48 bite would heal 10. Health must end above where it started.
            this.AddRow(
                "Bloodbond: a Dire Wolf bite heals you for 25% of its damage, at most 10 health per second",
                "Pick Bloodbond, get hurt, let the wolf bite",
                "first bite heals " + (firstBiteDamage * 0.25f).ToString("0.#")
                    + ", a burst of bites adds at most 10",
                "healed " + firstHeal.ToString("0.#") + " of a " + firstBiteDamage.ToString("0.#")
                    + " bite, burst " + burst.ToString("0.#") + ", health "
                    + healthBefore.ToString("0.#") + " -> " + player.GetHealth().ToString("0.#"),
                Near(firstHeal, Mathf.Min(firstBiteDamage * 0.25f, 10f), 0.1f)
                    && burst <= 10.01f
                    && player.GetHealth() > healthBefore);
            // With the tier 40 pick cleared, a bite must leave the BloodbondHealed counter
            // unchanged.
            TestRunner.Pick(veteran, 40, null);
            yield return new WaitForSeconds(0.3f);

            var plainHealed = WolfManager.BloodbondHealed;
            var plainBite = new HitData();
            plainBite.SetAttacker(WolfManager.Current);
            WolfManager.OnBite(bondTarget, plainBite);
            this.AddRow(
                "Without Bloodbond a bite heals nothing",
                "(automatic)",
                "0 healed",
                (WolfManager.BloodbondHealed - plainHealed).ToString("0.##") + " healed",
                Near(WolfManager.BloodbondHealed - plainHealed, 0f, 0.001f));
            ZNetScene.instance.Destroy(bondTarget.gameObject);

            // --- Greater Dire Wolf after a reload and a revive --------------
            TestRunner.Pick(veteran, 40, "greater_dire_wolf");
            // Greater Dire Wolf and Second Fang are both picked again. reloadBuild is the build
            // every expectation in the next three rows uses.
            TestRunner.Pick(veteran, 30, "second_fang");
            TestRunner.FreshRanger();
            TestRunner.SetEitr(player, 49f);
            var reloadBuild = Retheme.Core.RangerBuild.From(veteran);
            WolfManager.Summon(player);
            yield return new WaitForSeconds(0.8f);
            // OnLogout is the step this row uses for the save and reload. After 1.3 s the current
            // wolf is read as the rebuilt one.
            WolfManager.OnLogout();
            yield return new WaitForSeconds(1.3f);

            var reloaded = WolfManager.Current;
            this.AddRow(
                "Greater Dire Wolf: a wolf rebuilt after a reload has the Greater size, health and coat",
                "Save and reload with the Greater Dire Wolf out",
                "scale " + math.WolfScale(reloadBuild, false).ToString("0.###") + ", "
                    + math.WolfHealth(reloadBuild).ToString("0.#") + " HP, Greater coat",
                reloaded == null
                    ? "no wolf"
                    : "scale " + reloaded.transform.localScale.x.ToString("0.###") + ", "
                        + reloaded.GetMaxHealth().ToString("0.#") + " HP, coat "
                        + reloaded.GetComponent<DireWolfAppearance>()?.Greater,
                reloaded != null
                    && Near(reloaded.transform.localScale.x, math.WolfScale(reloadBuild, false), 0.02f)
                    && Near(reloaded.GetMaxHealth(), math.WolfHealth(reloadBuild), 0.5f)
                    && reloaded.GetComponent<DireWolfAppearance>()?.Greater == true);
            // The current wolf, if any, is reported dead and destroyed. Revive then brings a new
            // one back at half health.
            if (WolfManager.Current != null)
            {
                var fallenWolf = WolfManager.Current;
                WolfManager.OnDeath(fallenWolf);
                ZNetScene.instance.Destroy(fallenWolf.gameObject);
            }

            yield return new WaitForSeconds(0.4f);
            WolfManager.Revive(player, 0.5f);
            yield return new WaitForSeconds(0.8f);

            var revived = WolfManager.Current;
            this.AddRow(
                "Greater Dire Wolf: a revived wolf (Pack Hunt revive) is Greater at half health",
                "Let the wolf fall, then revive it",
                "scale " + math.WolfScale(reloadBuild, false).ToString("0.###") + ", health 50%, Greater coat",
                revived == null
                    ? "no wolf"
                    : "scale " + revived.transform.localScale.x.ToString("0.###") + ", health "
                        + (revived.GetHealth() / revived.GetMaxHealth()).ToString("P0") + ", coat "
                        + revived.GetComponent<DireWolfAppearance>()?.Greater,
                revived != null
                    && Near(revived.transform.localScale.x, math.WolfScale(reloadBuild, false), 0.02f)
                    && Near(revived.GetHealth() / revived.GetMaxHealth(), 0.5f, 0.05f)
                    && revived.GetComponent<DireWolfAppearance>()?.Greater == true);

            // --- Second Fang with the Greater Dire Wolf --------------------
            TestRunner.FreshRanger();
            TestRunner.SetEitr(player, 49f);
            WolfManager.Summon(player);
            yield return new WaitForSeconds(0.6f);
            RangerGame.CastCapstone(player);
            yield return new WaitForSeconds(0.8f);

            var fang = WolfManager.Pack.FirstOrDefault();
            // Expected size and health are the Greater values times the Second Fang scale. For
            // example, with a 0.75 factor, 1.2 scale and 400 HP become 0.9 and 300.
            var fangScale = math.WolfScale(reloadBuild, false) * RangerGame.Config.SecondFangScale;
            var fangHealth = math.WolfHealth(reloadBuild) * RangerGame.Config.SecondFangScale;
            var fangTarget = TestRunner.SpawnCluster(
                player, 1, out _, "Boar", 6f)[0].GetComponent<Character>();
            fangTarget.SetMaxHealth(50000f);
            fangTarget.SetHealth(50000f);
            // The pack wolf's bite is forced to roll the triple hit, so two echoes show that it
            // rolls on its own.
            WolfManager.TripleRoll = () => 0d;
            WolfManager.BiteEchoes = 0;
            var fangBite = new HitData();
            if (fang != null)
            {
                fangBite.SetAttacker(fang);
            }

            WolfManager.OnBite(fangTarget, fangBite);
            yield return new WaitForSeconds(
                RangerGame.Config.GreaterWolfEchoDelaySeconds * 2f + 0.6f);

            var fangEchoes = WolfManager.BiteEchoes;
            WolfManager.TripleRoll = () => UnityEngine.Random.value;
            this.AddRow(
                "Second Fang with the Greater Dire Wolf: 0.75 of the Greater size and health, Greater coat, rolls its own triple hit",
                "Pack Hunt with Second Fang and Greater Dire Wolf",
                "scale " + fangScale.ToString("0.###") + ", " + fangHealth.ToString("0.#")
                    + " HP, Greater coat, 2 echoes from a rolled bite",
                fang == null
                    ? "no pack wolf"
                    : "scale " + fang.transform.localScale.x.ToString("0.###") + ", "
                        + fang.GetMaxHealth().ToString("0.#") + " HP, coat "
                        + fang.GetComponent<DireWolfAppearance>()?.Greater + ", "
                        + fangEchoes + " echo(es)",
                fang != null
                    && Near(fang.transform.localScale.x, fangScale, 0.03f)
                    && Near(fang.GetMaxHealth(), fangHealth, 1f)
                    && fang.GetComponent<DireWolfAppearance>()?.Greater == true
                    && fangEchoes == 2);
            ZNetScene.instance.Destroy(fangTarget.gameObject);

            // --- the Killshot line keeps the Kinship picks -----------------
            TestRunner.Pick(veteran, 20, "killshot");
            TestRunner.Pick(veteran, 30, "skewer");
            TestRunner.FreshRanger();
            TestRunner.SetEitr(player, 49f);
            var killshotBuild = Retheme.Core.RangerBuild.From(veteran);
            WolfManager.Summon(player);
            yield return new WaitForSeconds(0.8f);

            var killshotWolf = WolfManager.Current;
            var greaterOnKillshot = killshotWolf != null
                && Near(killshotWolf.transform.localScale.x, math.WolfScale(killshotBuild, false), 0.02f)
                && Near(killshotWolf.GetMaxHealth(), math.WolfHealth(killshotBuild), 0.5f)
                && killshotWolf.GetComponent<DireWolfAppearance>()?.Greater == true
                && WolfManager.Pack.Count == 0;
            // Bloodbond is picked with the wolf out. The kit is then rebuilt, and health set to
            // 40% as in the earlier Bloodbond row.
            TestRunner.Pick(veteran, 40, "bloodbond");
            yield return new WaitForSeconds(0.4f);

            RangerGame.Kit = new Retheme.Core.RangerKit(RangerGame.Config, null);
            RangerGame.Kit.Wolf.Restore(true, 1f, 0d);
            player.Heal(player.GetMaxHealth(), false);
            player.SetHealth(player.GetMaxHealth() * 0.4f);
            // This target is kept alive until the Killshot heal checks further down, which shoot
            // it again.
            var healTarget = TestRunner.SpawnCluster(
                player, 1, out _, "Boar", 6f)[0].GetComponent<Character>();
            healTarget.SetMaxHealth(5000f);
            healTarget.SetHealth(5000f);
            var killshotHealedBefore = WolfManager.BloodbondHealed;
            var healBite = new HitData();
            healBite.SetAttacker(WolfManager.Current);
            WolfManager.OnBite(healTarget, healBite);
            var killshotHeal = WolfManager.BloodbondHealed - killshotHealedBefore;
            var healBiteDamage = healBite.m_damage.m_slash;
            // The heal must be positive and equal 25% of the bite, capped at 10.
            this.AddRow(
                "Killshot line: Greater Dire Wolf and Bloodbond both work without Pack Hunt",
                "Killshot + Skewer, then each Kinship pick",
                "Greater size, health and coat, no pack wolf; Bloodbond heals 25% of the bite",
                "greater " + greaterOnKillshot + ", pack " + WolfManager.Pack.Count
                    + ", bloodbond healed " + killshotHeal.ToString("0.#")
                    + " of a " + healBiteDamage.ToString("0.#") + " bite",
                greaterOnKillshot
                    && Near(killshotHeal, Mathf.Min(healBiteDamage * 0.25f, 10f), 0.1f)
                    && killshotHeal > 0f);

            // --- companions are enemies of wild creatures of their kind ----
            var wildWolf = TestRunner.SpawnCluster(
                player, 1, out _, "Wolf", 12f)[0].GetComponent<Character>();
            // Both directions are shown, but the pass needs the Dire Wolf to see the wild wolf as
            // an enemy and to have an empty group.
            var wolfIsEnemy = killshotWolf != null && BaseAI.IsEnemy(killshotWolf, wildWolf);
            this.AddRow(
                "Companions are enemies of wild creatures of their own kind: the Dire Wolf versus a wild wolf",
                "Spawn a wild wolf near the Dire Wolf",
                "enemy, group cleared",
                "group '" + killshotWolf?.m_group + "', enemy " + wolfIsEnemy
                    + ", wild sees it as enemy "
                    + (killshotWolf != null && BaseAI.IsEnemy(wildWolf, killshotWolf)),
                wolfIsEnemy && killshotWolf != null && killshotWolf.m_group == "");
            ZNetScene.instance.Destroy(wildWolf.gameObject);
            // Summons the Mage pet. When none appears, a failing row is written instead of
            // skipping the check.
            PetManager.SummonForFeel(player);
            yield return new WaitForSeconds(0.8f);

            var pet = PetManager.Current;
            if (pet != null)
            {
                var petKin = TestRunner.SpawnCluster(
                    player, 1, out _, Utils.GetPrefabName(pet.gameObject), 12f)[0]
                    .GetComponent<Character>();
                var petIsEnemy = BaseAI.IsEnemy(pet, petKin);
                this.AddRow(
                    "Companions are enemies of wild creatures of their own kind: the Mage pet versus a wild one of its kind",
                    "Spawn a wild creature of the pet's kind",
                    "enemy, group cleared",
                    Utils.GetPrefabName(pet.gameObject) + ": group '" + pet.m_group
                        + "', enemy " + petIsEnemy,
                    petIsEnemy && pet.m_group == "");
                ZNetScene.instance.Destroy(petKin.gameObject);
            }
            else
            {
                this.AddRow(
                    "Companions are enemies of wild creatures of their own kind: the Mage pet versus a wild one of its kind",
                    "(automatic)",
                    "a Mage pet",
                    "no pet spawned",
                    false);
            }

            // Spawns one Necromancer minion and takes the first live key of ByChar. A failing row
            // records when none appears.
            var thrallCount = NecromancerGame.SpawnFeelThralls(player, 1);
            yield return new WaitForSeconds(0.6f);

            var thrall = NecromancerGame.ByChar.Keys.FirstOrDefault(c => c != null);
            if (thrall != null)
            {
                var thrallKin = TestRunner.SpawnCluster(
                    player, 1, out _, Utils.GetPrefabName(thrall.gameObject), 12f)[0]
                    .GetComponent<Character>();
                var thrallIsEnemy = BaseAI.IsEnemy(thrall, thrallKin);
                this.AddRow(
                    "Companions are enemies of wild creatures of their own kind: the Necromancer minion versus a wild one of its kind",
                    "Spawn a wild creature of the minion's kind",
                    "enemy, group cleared",
                    Utils.GetPrefabName(thrall.gameObject) + ": group '" + thrall.m_group
                        + "', enemy " + thrallIsEnemy,
                    thrallIsEnemy && thrall.m_group == "");
                ZNetScene.instance.Destroy(thrallKin.gameObject);
            }
            else
            {
                this.AddRow(
                    "Companions are enemies of wild creatures of their own kind: the Necromancer minion versus a wild one of its kind",
                    "(automatic)",
                    "a minion",
                    "none spawned (" + thrallCount + ")",
                    false);
            }

            // For each prefab, two wild copies start out; friendsBefore is only shown. Tamed and
            // detached, the first must then count the second as an enemy.
            foreach (var prefab in new[] { "Surtling", "BlobFrost", "StoneGolem" })
            {
                var stock = TestRunner.SpawnCluster(
                    player, 1, out _, prefab, 14f)[0].GetComponent<Character>();
                var other = TestRunner.SpawnCluster(
                    player, 1, out _, prefab, 15f)[0].GetComponent<Character>();
                var stockGroup = stock.m_group;
                var friendsBefore = !BaseAI.IsEnemy(stock, other);
                stock.SetTamed(true);
                CompanionGroup.Detach(stock);
                var enemiesNow = BaseAI.IsEnemy(stock, other);
                this.AddRow(
                    "Companions are enemies of wild creatures of their own kind: " + prefab + " once detached",
                    "(automatic)",
                    "an enemy of a wild one",
                    "stock group '" + stockGroup + "', before detach "
                        + (friendsBefore ? "friends" : "enemies")
                        + ", now " + (enemiesNow ? "enemies" : "friends"),
                    enemiesNow);
                ZNetScene.instance.Destroy(stock.gameObject);
                ZNetScene.instance.Destroy(other.gameObject);
            }

            // The minion is destroyed only after the prefab checks, and ClearPet removes the Mage
            // pet.
            if (thrall != null)
            {
                ZNetScene.instance.Destroy(thrall.gameObject);
            }

            TestRunner.ClearPet();

            // --- Bloodbond: a Killshot heals the wolf ----------------------
            WolfManager.KillshotWolfHealed = 0f;
            TestRunner.Pick(veteran, 40, "bloodbond");
            RangerGame.Kit = new Retheme.Core.RangerKit(RangerGame.Config, null);
            RangerGame.Kit.Wolf.Restore(true, 1f, 0d);
            TestRunner.SetEitr(player, 49f);
            RangerGame.CastCapstone(player);
            var healedWolf = WolfManager.Current;
            // Half health leaves room for the heal. expectedGain is capped by the missing health.
            healedWolf.SetHealth(healedWolf.GetMaxHealth() * 0.5f);
            var wolfBefore = healedWolf.GetHealth();
            var shot = TestRunner.ArrowHit(player, healTarget, 8f);
            RangerGame.OnArrowHit(healTarget, shot, 1f);
            var gained = healedWolf.GetHealth() - wolfBefore;
            // For example, a shot of 40 total damage on a wolf at 150 of 300 expects min(10, 150)
            // = 10.
            var expectedGain = Mathf.Min(
                shot.GetTotalDamage() * 0.25f, healedWolf.GetMaxHealth() - wolfBefore);
            this.AddRow(
                "Bloodbond: a Killshot heals the Dire Wolf for 25% of its damage on the target",
                "Bloodbond + Killshot with a hurt wolf, press J, loose a full draw",
                "the wolf gains " + expectedGain.ToString("0.#"),
                "the wolf gained " + gained.ToString("0.#")
                    + " (counter " + WolfManager.KillshotWolfHealed.ToString("0.#") + ")",
                expectedGain > 1f
                    && Near(gained, expectedGain, 0.6f)
                    && Near(WolfManager.KillshotWolfHealed, gained, 0.6f));

            // Greater replaces Bloodbond, and the same hurt-wolf Killshot must leave the wolf's
            // health unchanged.
            TestRunner.Pick(veteran, 40, "greater_dire_wolf");
            RangerGame.Kit = new Retheme.Core.RangerKit(RangerGame.Config, null);
            RangerGame.Kit.Wolf.Restore(true, 1f, 0d);
            TestRunner.SetEitr(player, 49f);
            RangerGame.CastCapstone(player);
            healedWolf.SetHealth(healedWolf.GetMaxHealth() * 0.5f);
            var wolfBefore2 = healedWolf.GetHealth();
            var shot2 = TestRunner.ArrowHit(player, healTarget, 8f);
            RangerGame.OnArrowHit(healTarget, shot2, 1f);
            this.AddRow(
                "Without Bloodbond a Killshot heals the wolf nothing",
                "(automatic)",
                "no gain",
                "gain " + (healedWolf.GetHealth() - wolfBefore2).ToString("0.##"),
                Near(healedWolf.GetHealth(), wolfBefore2, 0.01f));
            ZNetScene.instance.Destroy(healTarget.gameObject);

            // --- switching away hands the Mage state back -----------------
            TestRunner.FreshRanger();
            // The Ranger state is set first and then the Mage state. OnSwitched is told of a
            // switch from ranger to mage, and it must dismiss the wolf and clear the marks.
            RethemePlugin.State = r;
            RethemePlugin.State = mage;
            ClassSwitch.OnSwitched(
                new Retheme.Core.SwitchResult(true, Retheme.Core.Failure.None, "ranger", "mage"));
            yield return new WaitForSeconds(0.6f);

            // Passes only with no current wolf, no active marks and the kit's wolf no longer
            // Active.
            this.AddRow(
                "Switching away from the Ranger dismisses the wolf and clears marks",
                "Switch from Ranger to Mage with the wolf out",
                "wolf gone (health kept), no marks",
                "wolf " + (WolfManager.Current == null ? "gone" : "still out")
                    + ", marks " + RangerGame.Kit.ActiveMarks(RangerGame.Now).Count
                    + ", lifecycle active " + RangerGame.Kit.Wolf.Active,
                WolfManager.Current == null
                    && RangerGame.Kit.ActiveMarks(RangerGame.Now).Count == 0
                    && !RangerGame.Kit.Wolf.Active);
            TestRunner.FreshRanger();
            // Tops up the Eitr bar by far more than any pool used in this method.
            player.AddEitr(100000f);
        }

        /// <summary>
        /// Marks c through the kit as the local Ranger's Mark does, paying its Eitr.
        /// </summary>
        private void MarkTarget(Character c)
        {
            var player = Player.m_localPlayer;
            // Marks through the kit with the current build, the boss flag and the player's Eitr.
            // Eitr is spent only when the kit accepts, so a refused Mark leaves the target
            // unmarked and the checks that follow fail on their own.
            var r = RangerGame.Kit.TryMark(RangerGame.Build, RangerGame.IdOf(c), c.IsBoss(), player.GetEitr(), RangerGame.Now);
            if (r.Ok) player.UseEitr(r.EitrCost);
        }

        /// <summary>Shows or hides the fur renderers.</summary>
        private static void SetFurDrawn(IEnumerable<MeshRenderer> renderers, bool drawn)
        {
            // Only toggles enabled, so hidden fur still exists and can be shown again.
            foreach (var renderer in renderers) renderer.enabled = drawn;
        }
    }
}
