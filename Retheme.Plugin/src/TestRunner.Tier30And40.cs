/*
 * Runs a coroutine of live in-game checks for the rank 3 and 4 promotions and for the tier 30 and
 * tier 40 picks, adding one pass/fail `Row` per check to `_rows`. It builds a throwaway
 * `CharacterState`, promotes it with a `FakeInventory`, and then installs it as
 * `RethemePlugin.State` so the casting, pet and damage code acts on its picks. Each check follows
 * the same pattern: set picks with `Select`, reset the static recorders it reads (`BoltUpgrades`,
 * `ElementalZones`, `Proliferation`, `PetManager`), spawn high-health skeletons, cast or hit,
 * wait, then compare the recorded values against numbers computed from the same `MageConfig`.
 * Because those recorders are shared statics, each check resets them first so stale values from an
 * earlier check cannot pass it. At the end the picks, pet and bolt overrides are cleared and the
 * player's real state `live` is put back.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using Retheme.Core;
using UnityEngine;

namespace Retheme.Plugin
{
    internal sealed partial class TestRunner : MonoBehaviour
    {
        /// <summary>
        /// Takes the live player, their real state (restored at the very end) and the config that
        /// every expected value is derived from; it must run as a coroutine because most checks
        /// wait for in-world bolts, deaths and timers.
        /// </summary>
        private IEnumerator Tier30Scenario(Player player, CharacterState live, MageConfig cfg)
        {
            // A fresh state separate from `live`, so granting XP, promoting and changing picks
            // here leaves the player's own progress untouched.
            CharacterState state = new CharacterState(cfg, null);

            // The promotion checks run against a fake inventory that holds the rank trophies.
            var inventory = new FakeInventory(cfg.PromotionTrophies);
            // The first two grant-and-promote pairs only advance the rank; the row below expects
            // rank 3 after the third promotion, so exactly two must come before it.
            state.GrantCombatXp(268435455);
            state.Promote(inventory, true);
            state.GrantCombatXp(268435455);
            state.Promote(inventory, true);
            state.GrantCombatXp(268435455);
            // The preview is taken before `Promote`, because once the promotion happens a preview
            // describes the following step instead.
            Retheme.Core.PromotionPreview toMagister = state.PreviewPromotion(inventory, true);
            CommandResult ranked = state.Promote(inventory, true);
            bool promotedToMagister = ranked.Ok;
            // Granting again after the promotion lets the level climb to the new cap; the pass
            // check expects level 40, so the grant must stop at the ceiling rather than overshoot
            // it.
            state.GrantCombatXp(268435455);
            _rows.Add(new Row { Scenario = "Rank 3: Bonemass promotes and opens 31-40", Manual = "At level 30 as Arcanist with a Bonemass trophy, open the Promotion tab and promote", Expected = "trophy TrophyBonemass, Arcanist to Magister, cap 40, no tier unlocked by the trophy (tier 30 opens at level 30)", Observed = $"trophy {toMagister?.Trophy}, {toMagister?.FromRankName} to {toMagister?.ToRankName}, cap {toMagister?.NewCeiling}, unlocks {toMagister?.UnlocksTierLevel}; promoted={promotedToMagister}, level {state.Level}, rank {state.Mage.Rank}", Pass = promotedToMagister && toMagister?.Trophy == "TrophyBonemass" && toMagister.ToRankName == "Magister" && toMagister.NewCeiling == 40 && !toMagister.UnlocksTierLevel.HasValue && state.Level == 40 && state.Mage.Rank == 3 });

            // The state is now Magister at level 40, so this preview should describe the step to
            // Runemaster with a cap of 50.
            Retheme.Core.PromotionPreview queen = state.PreviewPromotion(inventory, true);
            CommandResult runemastered = state.Promote(inventory, true);
            bool promotedToRunemaster = runemastered.Ok;
            _rows.Add(new Row { Scenario = "Rank 4: Moder promotes at 40 to Runemaster", Manual = "At level 40 as Magister with a Dragon Queen trophy, open the Promotion tab and promote", Expected = "trophy TrophyDragonQueen, Magister to Runemaster, cap 50 (the Yagluth rank opens 41-50), not yet the terminal rank", Observed = $"trophy {queen?.Trophy}, {queen?.FromRankName} to {queen?.ToRankName}, cap {queen?.NewCeiling}; promoted={promotedToRunemaster}, rank {state.Mage.Rank}, terminal={state.AtSliceTerminal}", Pass = promotedToRunemaster && queen?.Trophy == "TrophyDragonQueen" && queen.ToRankName == "Runemaster" && queen.NewCeiling == 50 && state.Mage.Rank == 4 && !state.AtSliceTerminal });

            // From here on, in-world code reads picks from this test state; the one-second wait
            // lets it take effect before the first cast.
            RethemePlugin.State = state;
            yield return new WaitForSeconds(1f);

            // ---- the chosen tier's bolt effects against real enemies, not a state readout ----
            Select(state, 5, "fire");
            // The Swift Bolt baseline needs a caster with fire and no tier 30 pick at all, so any
            // earlier tier 30 choice is removed.
            Select(state, 1, "caster");
            state.Mage.Choices.Remove(30);
            // Topping up eitr and clearing the cooldown before every cast keeps a cast from being
            // refused for cost or timing, which would leave the last recorded value unchanged.
            player.AddEitr(10_000f);
            BasicBolt.ResetCooldown();
            yield return new WaitForSeconds(0.4f);
            BasicBolt.TryCast(player, cfg);
            // `LastLaunchSpeedFactor` is read right after each cast, so the two reads compare the
            // same bolt with and without the pick; the pass check expects about 1 and about
            // `SwiftBoltSpeedFactor`.
            float withoutSwift = BoltUpgrades.LastLaunchSpeedFactor;
            Select(state, 30, "swift_bolt");
            BasicBolt.ResetCooldown();
            yield return new WaitForSeconds(0.4f);
            BasicBolt.TryCast(player, cfg);
            float swift = BoltUpgrades.LastLaunchSpeedFactor;
            _rows.Add(new Row { Scenario = "Tier 30 Swift Bolt flies faster", Manual = "Caster at 30, pick Swift Bolt, press G: the bolt is visibly quicker and reaches farther", Expected = $"launch speed x{cfg.SwiftBoltSpeedFactor:0.##} with Swift Bolt, x1 without", Observed = $"without x{withoutSwift:0.##}, with x{swift:0.##}", Pass = Near(withoutSwift, 1f, 0.05f) && Near(swift, cfg.SwiftBoltSpeedFactor, 0.05f) });
            Select(state, 30, "splash");
            // Clears the recorded splash and hit info so the wait loop below cannot be satisfied
            // by a value left over from an earlier cast.
            BoltUpgrades.ResetForTests();
            // Three skeletons are raised to 5000 health so neither the bolt nor the splash kills
            // them before the splash is recorded.
            var pack = SpawnCluster(player, 3, out _, "Skeleton", 7f);
            foreach (GameObject go in pack)
            {
                Character target = go.GetComponent<Character>();
                target.SetMaxHealth(5000f);
                target.SetHealth(5000f);
            }

            yield return new WaitForSeconds(1f);

            // sit them 1 m apart so any of them is well inside the splash radius
            for (int i = 1; i < pack.Count; i++)
            {
                // Places the extra skeletons on a 1 m circle around the first one, at 120° and
                // 240°, so each is within the splash radius of the bolt's target.
                pack[i].transform.position = pack[0].transform.position + Quaternion.Euler(0f, 120f * i, 0f) * Vector3.forward * 1f;
            }

            // Waits one frame so the moved positions apply before the aim point is read.
            yield return null;

            Vector3 trunk = pack[0].GetComponent<Character>().GetCenterPoint();
            player.AddEitr(10_000f);
            BasicBolt.ResetCooldown();
            FaceTowards(player, trunk);
            yield return new WaitForSeconds(0.3f);
            BasicBolt.TryCast(player, cfg);
            // `Item1` of `BasicBolt.Last` is taken as the cast's damage; if nothing was recorded
            // it falls back to 0, and the expected splash then becomes 0.
            float boltDamage = BasicBolt.Last?.Item1 ?? 0f;

            float wait = 0f;
            // Polls every 0.1 s for up to 3 s, giving the bolt time to fly and land.
            while (wait < 3f && BoltUpgrades.LastSplash == null)
            {
                yield return new WaitForSeconds(0.1f);
                wait += 0.1f;
            }

            (int Others, float Amount)? splash = BoltUpgrades.LastSplash;
            // The pack is removed before the row is written so it cannot catch later bolts; the
            // null check skips any skeleton that is already gone.
            foreach (GameObject go in pack)
            {
                if (go != null)
                {
                    ZNetScene.instance.Destroy(go);
                }
            }

            // The expected splash amount is the bolt's damage times `SplashDamageFactor`; for
            // example, a 40-damage bolt with a factor of 0.5 should give 20 to each other
            // skeleton.
            _rows.Add(new Row { Scenario = "Tier 30 Splash hits the pack around the target", Manual = "Caster at 30, pick Splash, bolt one skeleton in a group: the others take a smaller hit", Expected = $"other targets within {cfg.SplashRadius:0.#} m take {boltDamage * cfg.SplashDamageFactor:0.##}", Observed = splash == null ? $"no splash recorded (hit {BoltUpgrades.LastHitWhat} at {BoltUpgrades.LastHitPoint}, target at {trunk})" : $"{splash.Value.Others} other target(s), {splash.Value.Amount:0.##} each", Pass = splash != null && splash.Value.Others >= 1 && Near(splash.Value.Amount, boltDamage * cfg.SplashDamageFactor, 0.05f) });

            // Dropping the tier 30 pick keeps Splash or Swift Bolt from mixing into the zone
            // numbers; the zone tracker is reset so `Created` starts from 0.
            state.Mage.Choices.Remove(30);
            Select(state, 40, "elemental_zones");
            BoltUpgrades.ResetForTests();
            ElementalZones.Reset();
            var zoneTarget = SpawnCluster(player, 1, out _, "Skeleton", 7f)[0];
            Character zoneDummy = zoneTarget.GetComponent<Character>();
            zoneDummy.SetMaxHealth(5000f);
            zoneDummy.SetHealth(5000f);
            yield return new WaitForSeconds(1f);

            Vector3 zoneAim = zoneDummy.GetCenterPoint();
            player.AddEitr(10_000f);
            BasicBolt.ResetCooldown();
            FaceTowards(player, zoneAim);
            yield return new WaitForSeconds(0.3f);
            BasicBolt.TryCast(player, cfg);
            float zoneBolt = BasicBolt.Last?.Item1 ?? 0f;
            float w = 0f;
            // Polls every 0.05 s for up to 3 s until the first field exists.
            while (w < 3f && ElementalZones.Created == 0)
            {
                yield return new WaitForSeconds(0.05f);
                w += 0.05f;
            }

            int zones = ElementalZones.Created;
            // The skeleton is held at the first field's centre; if no field was made, the aim
            // point is used so the loop still runs and the row records the failure.
            Vector3 ground = zones > 0 ? new Vector3(ElementalZones.Tracker.Zones[0].X, ElementalZones.Tracker.Zones[0].Y, ElementalZones.Tracker.Zones[0].Z) : zoneAim;
            w = 0f;
            // Re-pins the skeleton every 0.1 s for the field's whole life plus 0.8 s, so it stays
            // inside for every tick and the field has expired when `Tracker.Count` is checked.
            while (w < cfg.ZoneSeconds + 0.8f)
            {
                if (zoneTarget != null)
                {
                    zoneTarget.transform.position = ground;
                }

                yield return new WaitForSeconds(0.1f);
                w += 0.1f;
            }

            // Expected damage per tick: divide the bolt damage by the attunement factor to remove
            // that scaling, multiply by `ZoneDamagePerSecond`, then by `ZoneTickSeconds`; for
            // example, a 30 bolt with factor 1.5 gives 20, ×0.5 gives 10, and ×0.5 s gives 5 per
            // tick.
            float tickTotal = (((zoneBolt) / Retheme.Core.AttunementMath.Factor(cfg, Spells.AttunementRanks)) * cfg.ZoneDamagePerSecond) * cfg.ZoneTickSeconds;
            _rows.Add(new Row { Scenario = "Tier 40 Elemental Zones leaves a field that ticks on enemies inside", Manual = "Caster at 40 after Moder, pick Elemental Zones, bolt an enemy: a field pulses where the bolt landed and keeps hurting what stands in it", Expected = $"1 field, {Retheme.Core.ZoneTracker.TicksPerZone(cfg)} ticks of {tickTotal:0.##}, gone after {cfg.ZoneSeconds:0.#} s", Observed = $"{zones} field(s), {ElementalZones.TickHits} tick hit(s) of {ElementalZones.LastTickDamage:0.##}, {ElementalZones.Tracker.Count} left", Pass = zones == 1 && ElementalZones.TickHits == Retheme.Core.ZoneTracker.TicksPerZone(cfg) && Near(ElementalZones.LastTickDamage, tickTotal, 0.05f) && ElementalZones.Tracker.Count == 0 });
            if (zoneTarget != null)
            {
                ZNetScene.instance.Destroy(zoneTarget);
            }

            // Clears the timed field so the cap check starts with an empty tracker.
            ElementalZones.Reset();

            // More fields than the cap: bolt a spot every 5 m, the oldest must go
            for (int i = 0; i < cfg.ZoneMaxCount + 1; i++)
            {
                // Landings are placed 20 m, 25 m, 30 m and so on ahead of the player, one more
                // than the cap, so the first one (at 20 m) is the oldest and should be evicted.
                ElementalZones.OnBoltLanded(player.transform.position + (player.transform.forward * (20f + (5f * i))), 10f);
            }

            int capped = ElementalZones.Tracker.Count;
            // The nearest remaining field shows which one was dropped: above 24 m means the 20 m
            // field is gone and the 25 m one is now nearest.
            float oldestDistance = ElementalZones.Tracker.Zones.Min(z => Vector3.Distance(player.transform.position, new Vector3(z.X, z.Y, z.Z)));
            _rows.Add(new Row { Scenario = "Tier 40 Elemental Zones keeps at most three fields", Manual = "Bolt four different spots quickly: the first field stops pulsing", Expected = $"{cfg.ZoneMaxCount} fields, the oldest (20 m away) gone", Observed = $"{capped} field(s), nearest {oldestDistance:0.#} m away", Pass = capped == cfg.ZoneMaxCount && oldestDistance > 24f });
            ElementalZones.Reset();

            // Without the pick there is no field at all
            Select(state, 40, null);
            ElementalZones.OnBoltLanded(player.transform.position + (player.transform.forward * 20f), 10f);
            _rows.Add(new Row { Scenario = "No field without the Elemental Zones pick", Manual = "Caster at 40 with no tier 40 pick: bolts leave nothing behind", Expected = "0 fields", Observed = $"{ElementalZones.Tracker.Count} field(s)", Pass = ElementalZones.Tracker.Count == 0 });
            ElementalZones.Reset();

            // Each element runs the same spread check; all three recorders are reset per element
            // so counts such as `Spreads` start again from zero.
            foreach (string element in new[] { "fire", "frost", "lightning" })
            {
                Select(state, 5, element);
                Select(state, 40, "proliferation");
                Proliferation.Reset();
                ShockSystem.Reset();
                ChillSystem.UseRolls(null);

                List<GameObject> group = SpawnCluster(player, 3, out _, "Skeleton", 7f);
                foreach (GameObject go in group)
                {
                    Character target = go.GetComponent<Character>();
                    target.SetMaxHealth(5000f);
                    target.SetHealth(5000f);
                }

                // Waits for the spawned skeletons to settle before they are grouped and hit.
                yield return new WaitForSeconds(1f);
                Character primary = group[0].GetComponent<Character>();
                Huddle(group);
                yield return null;

                // The first hit is elemental magic with the current element applied through
                // `Spells.SetElement`, so it should leave the primary burning, chilled or shocked;
                // `spread` records whether it did, and the pass check requires it.
                HitData elemental = new HitData { m_point = primary.GetCenterPoint(), m_skill = Skills.SkillType.ElementalMagic };
                Spells.SetElement(elemental, 10f, false);
                elemental.SetAttacker(player);
                primary.Damage(elemental);
                yield return new WaitForSeconds(0.5f);
                bool spread = Proliferation.Affected(primary, element);
                Huddle(group);
                yield return null;

                // Dropping the primary to 1 health lets a plain 50 blunt hit kill it; that hit
                // carries no element, so any effect on the neighbours must come from the spread on
                // death.
                primary.SetHealth(1f);
                HitData kill = new HitData { m_point = primary.GetCenterPoint() };
                kill.m_damage.m_blunt = 50f;
                kill.SetAttacker(player);
                primary.Damage(kill);
                yield return new WaitForSeconds(0.6f);

                // Either neighbour may already be destroyed, so a missing one counts as not
                // affected instead of throwing.
                Character first = group[1] != null ? group[1].GetComponent<Character>() : null;
                Character second = group[2] != null ? group[2].GetComponent<Character>() : null;
                bool firstAffected = first != null && Proliferation.Affected(first, element);
                bool secondAffected = second != null && Proliferation.Affected(second, element);
                // Expected spread damage is the config bolt damage scaled by the level factor,
                // passed through `SpellMath.Damage` for the caster path and then through
                // `ProliferationMath.Damage`.
                float expectedSpread = ProliferationMath.Damage(cfg, SpellMath.Damage(cfg, cfg.BoltDamage * SpellMath.BoltLevelFactor(cfg, state.Level), Spells.Caster, false), 1);
                _rows.Add(new Row { Scenario = $"Tier 40 Proliferation spreads {element} from an affected enemy that dies", Manual = $"Caster at 40, {element}, pick Proliferation: kill an enemy that is {(element == "fire" ? "burning" : element == "frost" ? "chilled" : "shocked")} in a group, the others catch the effect", Expected = $"a spread to 2 neighbours, {expectedSpread:0.##} each, both affected", Observed = $"was affected {spread}; spreads {Proliferation.Spreads}, targets {Proliferation.LastTargets}, {Proliferation.LastDamage:0.##} each ({Proliferation.LastElement}); neighbours affected {firstAffected}/{secondAffected}", Pass = spread && Proliferation.Spreads == 1 && Proliferation.LastTargets == 2 && Proliferation.LastElement == element && Near(Proliferation.LastDamage, expectedSpread, 0.05f) && firstAffected && secondAffected });
                foreach (GameObject go in group)
                {
                    if (go != null)
                    {
                        ZNetScene.instance.Destroy(go);
                    }
                }

                yield return null;
            }

            // Chain check: five skeletons are lined up; only the first four are shocked and
            // dropped to 1 health, so each spread kills the next one until the generation limit
            // stops it before the fifth.
            Select(state, 5, "lightning");
            Select(state, 40, "proliferation");
            Proliferation.Reset();
            List<GameObject> chain = SpawnCluster(player, 5, out _, "Skeleton", 7f);
            foreach (GameObject go in chain)
            {
                Character target = go.GetComponent<Character>();
                target.SetMaxHealth(5000f);
                target.SetHealth(5000f);
            }

            yield return new WaitForSeconds(1f);
            List<Character> links = chain.Select(link => link.GetComponent<Character>()).ToList();
            LineUp(chain);
            yield return null;

            // Only the first four links are shocked; the fifth stays unaffected and at full
            // health, so any change to it would mean the chain went past the limit.
            foreach (Character link in links.Take(4))
            {
                HitData shock = new HitData { m_point = link.GetCenterPoint(), m_skill = Skills.SkillType.ElementalMagic };
                Spells.SetElement(shock, 10f, false);
                shock.SetAttacker(player);
                link.Damage(shock);
            }

            yield return new WaitForSeconds(0.5f);
            // `LineUp` is called again after the shocks so the line is in place before the kill.
            LineUp(chain);
            yield return null;

            for (int i = 0; i < 4; i++)
            {
                links[i].SetHealth(1f);
            }

            HitData chainKill = new HitData { m_point = links[0].GetCenterPoint() };
            chainKill.m_damage.m_blunt = 50f;
            chainKill.SetAttacker(player);
            links[0].Damage(chainKill);
            yield return new WaitForSeconds(1.2f);

            // The fifth skeleton counts as untouched only if it still exists, is within 0.5 of its
            // max health, and does not carry the lightning effect.
            bool fifthUntouched = chain[4] != null && links[4] != null && links[4].GetHealth() >= links[4].GetMaxHealth() - 0.5f && !Proliferation.Affected(links[4], "lightning");
            _rows.Add(new Row { Scenario = "Tier 40 Proliferation chains three generations", Manual = "Kill a Shocked enemy at the head of a line of weak Shocked ones 4 m apart: the Shock jumps down the line, three jumps in all", Expected = $"{cfg.ProliferationMaxGenerations} spreads, the first four enemies dead, the fifth untouched", Observed = $"spreads {Proliferation.Spreads}, last generation {Proliferation.LastGeneration}, dead {Fell(links, 0)}/{Fell(links, 1)}/{Fell(links, 2)}/{Fell(links, 3)}, fifth untouched {fifthUntouched}", Pass = Proliferation.Spreads == cfg.ProliferationMaxGenerations && Proliferation.LastGeneration == cfg.ProliferationMaxGenerations && Fell(links, 0) && Fell(links, 1) && Fell(links, 2) && Fell(links, 3) && fifthUntouched });
            foreach (GameObject go in chain)
            {
                if (go != null)
                {
                    ZNetScene.instance.Destroy(go);
                }
            }

            yield return null;

            // Control case: an element is still set but tier 40 is cleared, so the kill below
            // should produce no spread.
            Select(state, 5, "lightning");
            Select(state, 40, null);
            Proliferation.Reset();
            List<GameObject> pair = SpawnCluster(player, 2, out _, "Skeleton", 7f);
            foreach (GameObject go in pair)
            {
                Character target = go.GetComponent<Character>();
                target.SetMaxHealth(5000f);
                target.SetHealth(5000f);
            }

            yield return new WaitForSeconds(1f);
            Character victim = pair[0].GetComponent<Character>();
            Character bystander = pair[1].GetComponent<Character>();
            // The bystander is placed 2 m to the right of the victim, close enough that a spread
            // would reach it if one fired.
            pair[1].transform.position = pair[0].transform.position + (Vector3.right * 2f);
            yield return null;

            HitData lit = new HitData { m_point = victim.GetCenterPoint(), m_skill = Skills.SkillType.ElementalMagic };
            Spells.SetElement(lit, 10f, false);
            lit.SetAttacker(player);
            victim.Damage(lit);
            yield return new WaitForSeconds(0.5f);

            // This uses the same kill pattern as the spread check: an elemental hit, then 1 health
            // and a 50 blunt finisher.
            victim.SetHealth(1f);
            HitData finish = new HitData { m_point = victim.GetCenterPoint() };
            finish.m_damage.m_blunt = 50f;
            finish.SetAttacker(player);
            victim.Damage(finish);
            yield return new WaitForSeconds(0.6f);

            _rows.Add(new Row { Scenario = "No spread without the Proliferation pick", Manual = "Caster at 40 with no tier 40 pick: a burning enemy dies and nothing spreads", Expected = "no spread, the neighbour is not burning", Observed = $"spreads {Proliferation.Spreads}, neighbour burning {Proliferation.Affected(bystander, "fire")}", Pass = Proliferation.Spreads == 0 && !Proliferation.Affected(bystander, "fire") });
            foreach (GameObject go in pair)
            {
                if (go != null)
                {
                    ZNetScene.instance.Destroy(go);
                }
            }

            // Switches to the conjurer path with Siphon and summons a fresh companion with eitr to
            // spare; the waits let the summon finish before `PetManager.Current` is read.
            Proliferation.Reset();
            Select(state, 5, "fire");
            Select(state, 1, "conjurer");
            Select(state, 30, "siphon");
            ClearPet();
            player.AddEitr(10_000f);
            yield return new WaitForSeconds(0.4f);
            PetManager.Summon(player, false);
            yield return new WaitForSeconds(1f);

            Character pet = PetManager.Current;
            if (pet != null)
            {
                // The companion is set to half health so a Siphon heal has room to show up as a
                // rise in health.
                pet.SetHealth(pet.GetMaxHealth() * 0.5f);
            }

            // Siphon and Rally share one setup; `BoltUpgrades.ResetForTests` clears the heal and
            // rally flags from the previous pick.
            foreach (string pick in new[] { "siphon", "rally" })
            {
                Select(state, 30, pick);
                BoltUpgrades.ResetForTests();
                Character foe = SpawnCluster(player, 1, out _, "Skeleton", 7f)[0].GetComponent<Character>();
                foe.SetMaxHealth(5000f);
                foe.SetHealth(5000f);
                yield return new WaitForSeconds(0.8f);

                // Health and run speed are captured before any cast, as the baselines for the heal
                // gain and the speed ratios.
                float petHealth = pet != null ? pet.GetHealth() : 0f;
                float petSpeed = pet != null ? pet.m_runSpeed : 0f;
                float dealt = 0f;
                // Up to three casts, each followed by up to 2 s of polling; the loop stops as soon
                // as a Siphon heal or an active Rally is recorded, so a missed bolt gets retried.
                for (int tries = 0; tries < 3 && !BoltUpgrades.LastSiphonHeal.HasValue && !BoltUpgrades.RallyActive; tries++)
                {
                    player.AddEitr(10_000f);
                    BasicBolt.ResetCooldown();
                    FaceTowards(player, foe.GetCenterPoint());
                    yield return new WaitForSeconds(0.3f);
                    BasicBolt.TryCast(player, cfg);
                    dealt = BasicBolt.Last?.Item1 ?? 0f;
                    float waited = 0f;
                    while (waited < 2f && !BoltUpgrades.LastSiphonHeal.HasValue && !BoltUpgrades.RallyActive)
                    {
                        yield return new WaitForSeconds(0.1f);
                        waited += 0.1f;
                    }
                }

                if (pick == "siphon")
                {
                    float? heal = BoltUpgrades.LastSiphonHeal;
                    float gained = pet != null ? pet.GetHealth() - petHealth : 0f;
                    // Expected heal is the last cast's damage times `BoltSiphonFraction`; the pass
                    // check also requires an actual rise in companion health, not just a recorded
                    // value.
                    _rows.Add(new Row { Scenario = "Tier 30 Siphon heals the companion", Manual = "Conjurer at 30, pick Siphon, hurt companion, bolt an enemy: the companion's bar rises", Expected = $"heal {dealt * cfg.BoltSiphonFraction:0.##}", Observed = !heal.HasValue ? $"no heal recorded (pet {pet != null}, hit {BoltUpgrades.LastHitWhat} at {BoltUpgrades.LastHitPoint}, foe at {foe.GetCenterPoint()})" : $"heal {heal.Value:0.##}, health +{gained:0.##}", Pass = heal.HasValue && Near(heal.Value, dealt * cfg.BoltSiphonFraction, 0.05f) && gained > 0f });
                }
                else
                {
                    // Rally state and speed are sampled right away, and again after `RallySeconds`
                    // + 0.5 s, to check both the boost and its expiry back to the baseline speed.
                    bool rallied = BoltUpgrades.RallyActive;
                    float rallySpeed = pet != null ? pet.m_runSpeed : 0f;
                    yield return new WaitForSeconds(cfg.RallySeconds + 0.5f);
                    bool expired = !BoltUpgrades.RallyActive;
                    float settledSpeed = pet != null ? pet.m_runSpeed : 0f;
                    _rows.Add(new Row { Scenario = "Tier 30 Rally speeds the companion up for a while", Manual = "Conjurer at 30, pick Rally, bolt an enemy: the companion runs and attacks faster, then slows after a few seconds", Expected = $"run speed x{1f + cfg.RallySpeedBonus:0.##} while active, back after {cfg.RallySeconds:0.#} s", Observed = $"hit {BoltUpgrades.LastHitWhat}; active={rallied}, speed {petSpeed:0.##} -> {rallySpeed:0.##} -> {settledSpeed:0.##}, expired={expired}", Pass = rallied && expired && Near(rallySpeed, petSpeed * (1f + cfg.RallySpeedBonus), 0.05f) && Near(settledSpeed, petSpeed, 0.05f) });
                }

                if (foe != null)
                {
                    ZNetScene.instance.Destroy(foe.gameObject);
                }
            }

            // Recovery check: with no companion out, a death is recorded now, and then a single
            // cast with no aim override should shorten the remaining wait.
            ClearPet();
            Select(state, 30, "siphon");
            BoltUpgrades.LastRecoveryCut = null;
            PetManager.Life.Died(PetManager.Now);
            // The wait is measured just before and just after the cast; the 0.5 s tolerance in the
            // pass check absorbs the frame that passes between the two reads.
            double waitBefore = PetManager.Life.SecondsUntilReady(PetManager.Now);
            player.AddEitr(10_000f);
            BasicBolt.ResetCooldown();
            BasicBolt.AimOverride = null;
            yield return null;

            BasicBolt.TryCast(player, cfg);
            double waitAfter = PetManager.Life.SecondsUntilReady(PetManager.Now);
            _rows.Add(new Row { Scenario = "Tier 30 Siphon speeds a fallen companion's return", Manual = "Conjurer at 30 with Siphon, let the companion die, then cast bolts: the respawn countdown drops faster", Expected = $"each cast cuts {cfg.SiphonRecoverySeconds:0.#} s", Observed = $"wait {waitBefore:0.#} s -> {waitAfter:0.#} s, cut {BoltUpgrades.LastRecoveryCut:0.#}", Pass = BoltUpgrades.LastRecoveryCut.HasValue && Math.Abs(waitBefore - waitAfter - cfg.SiphonRecoverySeconds) < 0.5 });
            // Resets to conjurer with Siphon and no tier 15 pick, and restores the companion's
            // life so it can be summoned again for the Greater Companion check.
            Select(state, 5, "fire");
            Select(state, 1, "conjurer");
            Select(state, 15, null);
            Select(state, 30, "siphon");
            PetManager.Life.Restore(false, 1f, 0d);
            ClearPet();
            player.AddEitr(10_000f);
            yield return new WaitForSeconds(0.4f);
            PetManager.Summon(player, false);
            yield return new WaitForSeconds(1f);

            Character companion = PetManager.Current;
            // Max health, x scale and damage are recorded before the tier 40 pick, so the row can
            // show the growth.
            float healthBefore = companion != null ? companion.GetMaxHealth() : 0f;
            float sizeBefore = companion != null ? companion.transform.localScale.x : 0f;
            float damageBefore = PetManager.CurrentDamage();
            // The pick is changed while the pet is out; the pass check requires
            // `PetManager.Current` to stay the same instance, so the upgrade must apply to the
            // existing companion rather than spawn a new one.
            Select(state, 40, "greater_companion");
            yield return new WaitForSeconds(1f);

            Character greater = PetManager.Current;
            // The expected figures come from `CompanionMath` for `default(PetKind)` at the current
            // level; damage is also multiplied by `PetDamageMultiplier` to match what
            // `CurrentDamage` reports.
            float greaterHealth = CompanionMath.Health(cfg, default(PetKind), state.Level, true, false, true);
            float greaterScale = CompanionMath.Scale(cfg, default(PetKind), false, true);
            float greaterDamage = CompanionMath.Damage(cfg, default(PetKind), state.Level, true, false, false, true) * cfg.PetDamageMultiplier;
            _rows.Add(new Row { Scenario = "Tier 40 Greater Companion is larger, tougher and hits harder", Manual = "Conjurer at 40 after Moder, pick Greater Companion with the pet out: it grows, its health bar and damage rise", Expected = $"{greaterHealth:0.#} HP, size x{greaterScale:0.##}, damage {greaterDamage:0.##}", Observed = greater == null ? "no companion" : $"{healthBefore:0.#} -> {greater.GetMaxHealth():0.#} HP, size {sizeBefore:0.##} -> {greater.transform.localScale.x:0.##}, damage {damageBefore:0.##} -> {PetManager.CurrentDamage():0.##}", Pass = greater != null && greater == companion && Near(greater.GetMaxHealth(), greaterHealth, 0.5f) && Near(greater.transform.localScale.x, greaterScale, 0.02f) && Near(PetManager.CurrentDamage(), greaterDamage, 0.05f) && greater.GetMaxHealth() > healthBefore * 1.3f && greaterScale > sizeBefore * 1.3f });

            // Roll 0 is expected to fall below `TripleHitChance` and trigger a triple; 0.99 is
            // expected not to. `Echoes` is the minimum number of echoes each case must show.
            var echoCases = new (string Name, bool Echo, double Roll, int Echoes)[]
            {
                ("Triple hit without Pack Echo", false, 0d, 2),
                ("Triple hit with Pack Echo", true, 0d, 2),
                ("No triple on a high roll, Pack Echo still echoes once", true, 0.99, 1),
                ("No triple and no Pack Echo is a single hit", false, 0.99, 0),
            };
            foreach (var (name, echo, roll, echoes) in echoCases)
            {
                Select(state, 15, echo ? "pack_echo" : null);
                Character dummy = SpawnCluster(player, 1, out _, "Skeleton", 7f)[0].GetComponent<Character>();
                dummy.SetMaxHealth(5000f);
                dummy.SetHealth(5000f);
                yield return new WaitForSeconds(0.5f);

                // Injecting the roll makes the triple-hit decision deterministic, and both
                // counters are zeroed so only this hit is counted; the random roll is put back
                // after the loop.
                PetManager.TripleRoll = () => roll;
                PetManager.EchoesFired = 0;
                PetManager.TripleHits = 0;
                if (greater != null)
                {
                    // A 1-point fire hit attributed to the Greater Companion runs its on-hit path
                    // without risking the dummy's 5000 health.
                    HitData touch = new HitData();
                    touch.m_damage.m_fire = 1f;
                    touch.m_point = dummy.GetCenterPoint();
                    touch.SetAttacker(greater);
                    dummy.Damage(touch);
                }

                // Waits two echo delays plus 0.6 s so every delayed echo has had time to fire.
                yield return new WaitForSeconds(cfg.EchoDelaySeconds * 2f + 0.6f);
                // On a low roll the case needs at least one triple and enough echoes; on a high
                // roll it needs no triple, and either zero echoes or at least the listed count.
                // For example, the third case passes with no triple and one Pack Echo.
                _rows.Add(new Row { Scenario = $"Tier 40 {name}", Manual = "Watch the Greater Companion fight: now and then a hit lands three times", Expected = $"{echoes} echo(es) after the hit", Observed = $"{PetManager.EchoesFired} echo(es), triple rolls {PetManager.TripleHits}", Pass = roll < cfg.TripleHitChance ? PetManager.TripleHits >= 1 && PetManager.EchoesFired >= echoes : PetManager.TripleHits == 0 && (echoes == 0 ? PetManager.EchoesFired == 0 : PetManager.EchoesFired >= echoes) });
                if (dummy != null)
                {
                    ZNetScene.instance.Destroy(dummy.gameObject);
                }
            }

            PetManager.TripleRoll = () => UnityEngine.Random.value;
            // The same recovery check as before, but with Greater Companion still picked, so each
            // cast should cut `GreaterSiphonRecoverySeconds`; the Greater heal share is checked
            // directly through `CompanionMath.SiphonFraction`.
            Select(state, 15, null);
            ClearPet();
            BoltUpgrades.LastRecoveryCut = null;
            PetManager.Life.Died(PetManager.Now);
            double greaterWaitBefore = PetManager.Life.SecondsUntilReady(PetManager.Now);
            player.AddEitr(10_000f);
            BasicBolt.ResetCooldown();
            BasicBolt.AimOverride = null;
            yield return null;

            BasicBolt.TryCast(player, cfg);
            double greaterWaitAfter = PetManager.Life.SecondsUntilReady(PetManager.Now);
            _rows.Add(new Row { Scenario = "Tier 40 Greater Companion improves Siphon", Manual = "With Siphon and Greater Companion, let the companion die and cast bolts", Expected = $"each cast cuts {cfg.GreaterSiphonRecoverySeconds:0.#} s (heal share {cfg.GreaterSiphonFraction:P0})", Observed = $"wait {greaterWaitBefore:0.#} s -> {greaterWaitAfter:0.#} s; heal share {CompanionMath.SiphonFraction(cfg, Spells.GreaterCompanion):P0}", Pass = Math.Abs(greaterWaitBefore - greaterWaitAfter - cfg.GreaterSiphonRecoverySeconds) < 0.5 && Near(CompanionMath.SiphonFraction(cfg, Spells.GreaterCompanion), cfg.GreaterSiphonFraction, 0.05f) });
            // Clears tiers 40, 15 and 30 and summons a fresh companion, so the Shared Bond control
            // step runs with no picks at all.
            Select(state, 40, null);
            Select(state, 15, null);
            Select(state, 30, null);
            PetManager.Life.Restore(false, 1f, 0d);
            ClearPet();
            player.AddEitr(10_000f);
            yield return new WaitForSeconds(0.4f);
            PetManager.Summon(player, false);
            yield return new WaitForSeconds(1f);

            // God mode is turned off so the hits actually lower the player's health; it is turned
            // back on once the five steps finish.
            player.SetGodMode(false);
            float hitSize = 8f;
            float share = cfg.SharedBondFraction;
            float[] youLost = new float[5];
            float[] petLost = new float[5];
            float shieldBefore = 0f;
            float shieldAfter = 0f;
            int redirects = 0;
            bool fell = false;
            // Step 0 is the no-pick control, step 1 adds Shared Bond, step 2 adds Bulwark, step 3
            // removes the companion, and step 4 brings it back at 1 health. Each step takes the
            // same hit.
            for (int step = 0; step < 5; step++)
            {
                if (step == 1)
                {
                    Select(state, 40, "shared_bond");
                }

                if (step == 2)
                {
                    Select(state, 15, "bulwark");
                    yield return new WaitForSeconds(1.2f);
                    // The shield pool is read after Bulwark has had 1.2 s to build, and again
                    // after the hit.
                    shieldBefore = PetManager.ShieldPool;
                }

                if (step == 3)
                {
                    Select(state, 15, null);
                    ClearPet();
                    yield return new WaitForSeconds(0.4f);
                    // The redirect counter is sampled before the hit and turned into a difference
                    // after it, so only redirects caused by this hit are counted.
                    redirects = SharedBondPatch.Redirects;
                }

                if (step == 4)
                {
                    PetManager.Life.Restore(false, 1f, 0d);
                    PetManager.Summon(player, false);
                    yield return new WaitForSeconds(1f);
                    if (PetManager.Current != null)
                    {
                        // A companion at 1 health should fall to its share of the hit, which is
                        // what step 4 checks.
                        PetManager.Current.SetHealth(1f);
                    }
                }

                Character bonded = PetManager.Current;
                // Full health before every step, so each step's loss is measured from the same
                // starting point.
                player.SetHealth(player.GetMaxHealth());
                yield return null;

                float youBefore = player.GetHealth();
                float bondedBefore = bonded != null ? bonded.GetHealth() : 0f;
                HitData blow = new HitData();
                // The same generic damage hit is used every time, with stagger turned off so no
                // knockback changes the later steps.
                blow.m_damage.m_damage = hitSize;
                blow.m_point = player.GetCenterPoint();
                blow.m_staggerMultiplier = 0f;
                player.Damage(blow);
                yield return new WaitForSeconds(0.3f);

                youLost[step] = youBefore - player.GetHealth();
                // A dead or missing companion counts as losing nothing, so a fallen pet's health
                // is not compared.
                petLost[step] = bonded != null && !bonded.IsDead() ? bondedBefore - bonded.GetHealth() : 0f;
                if (step == 2)
                {
                    shieldAfter = PetManager.ShieldPool;
                }

                if (step == 3)
                {
                    redirects = SharedBondPatch.Redirects - redirects;
                }

                if (step == 4)
                {
                    fell = bonded == null || bonded.IsDead() || PetManager.Current == null;
                }
            }

            player.SetHealth(player.GetMaxHealth());
            player.SetGodMode(true);
            // Expected splits scale from the measured control loss rather than the raw hit size of
            // 8, since the player's own damage reduction applies before the split; for example, a
            // control loss of 6 with a 0.25 share expects 4.5 for the player and 1.5 for the
            // companion.
            float control = youLost[0];
            // `control > 2` makes sure the control hit really landed, so the ratio checks mean
            // something.
            _rows.Add(new Row { Scenario = "Tier 40 Shared Bond moves a share of your damage to the companion", Manual = "Conjurer at 40 after Moder with Shared Bond and the companion out: take a hit and watch both health bars", Expected = $"without the pick you lose all of it; with it you lose {1f - share:P0} and the companion takes {share:P0}", Observed = $"control: you {control:0.##}, companion {petLost[0]:0.##}; Shared Bond: you {youLost[1]:0.##}, companion {petLost[1]:0.##}", Pass = control > 2f && Near(petLost[0], 0f, 0.3f) && Near(youLost[1], control * (1f - share), 0.4f) && Near(petLost[1], control * share, 0.4f) });
            _rows.Add(new Row { Scenario = "Tier 40 Shared Bond damage is absorbed by the companion's Bulwark first", Manual = "Shared Bond with Bulwark: take a hit, the companion's blue shield drops, not its health", Expected = $"shield drops by about {control * share:0.##}, companion health unchanged", Observed = $"shield {shieldBefore:0.##} -> {shieldAfter:0.##}, companion health lost {petLost[2]:0.##}, you {youLost[2]:0.##}", Pass = shieldBefore > control * share && Near(shieldBefore - shieldAfter, control * share, 0.4f) && Near(petLost[2], 0f, 0.3f) && Near(youLost[2], control * (1f - share), 0.4f) });
            _rows.Add(new Row { Scenario = "Tier 40 Shared Bond does nothing with no companion out", Manual = "Shared Bond with the companion stowed or fallen: take a hit", Expected = "you take all of it", Observed = $"you {youLost[3]:0.##} of {control:0.##}, redirects {redirects}", Pass = Near(youLost[3], control, 0.4f) && redirects == 0 });
            _rows.Add(new Row { Scenario = "Tier 40 Shared Bond can kill the companion", Manual = "Shared Bond with the companion nearly dead: take a hit", Expected = $"the companion falls and you still lose only {1f - share:P0}", Observed = $"companion fell {fell}, you {youLost[4]:0.##} of {control:0.##}", Pass = fell && Near(youLost[4], control * (1f - share), 0.4f) });
            // Cleanup clears tier 40, the pet, the recorded bolt values and the aim override, and
            // then returns `RethemePlugin.State` to the player's real state.
            Select(state, 40, null);
            ClearPet();
            PetManager.Life.Restore(false, 1f, 0d);
            BoltUpgrades.ResetForTests();
            BasicBolt.AimOverride = null;
            RethemePlugin.State = live;
            yield return new WaitForSeconds(1.5f);
        }
    }
}
