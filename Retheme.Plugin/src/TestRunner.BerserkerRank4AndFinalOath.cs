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
        private IEnumerator BerserkerRank4Scenarios(Player player, CharacterState mage)
        {
            MageConfig cfg = RethemePlugin.Config;
            NativeFury meter = BerserkerGame.Meter;
            const string id = "berserker";
            CharacterState state = NewBerserker(cfg, 4);
            Pick(state, 1, null);
            Pick(state, 5, null);
            Pick(state, 10, "whirlwind");
            Pick(state, 20, "titan_slam");
            RethemePlugin.State = state;
            FreshKit();
            meter.Clear();
            FillStamina(player);
            yield return new WaitForSeconds(0.5f);

            // Overcharge: the cap is 50 without it and 60 with it.
            float baseCap = player.GetMaxAdrenaline();
            Pick(state, 40, "overcharge");
            yield return new WaitForSeconds(0.3f);
            float overCap = player.GetMaxAdrenaline();
            AddRow("Overcharge: Fury cap +10", "Pick Overcharge at level 40 and read the Fury bar's maximum", "50 without it, 60 with it", $"{baseCap:0} without, {overCap:0} with", Near(baseCap, 50f, 0.01f) && Near(overCap, 60f, 0.01f));
            Pick(state, 40, null);
            yield return new WaitForSeconds(0.2f);

            // Momentum: casting one ability shortens the others by 2 s.
            Pick(state, 40, "momentum");
            FreshKit();
            meter.Clear();
            meter.AddRaw(50f);
            FillStamina(player);
            yield return new WaitForSeconds(0.3f);
            List<GameObject> hostile = SpawnCluster(player, 1, out Vector3 center, "Boar", 3f);

            yield return new WaitForSeconds(0.3f);
            Vector3 at = hostile.Count > 0 && hostile[0] != null ? hostile[0].transform.position : player.transform.position;
            BerserkerGame.CastActive10(player, at);
            double wRemain = BerserkerGame.Kit.CooldownRemaining("whirlwind", BerserkerGame.Now);
            double tRemain = BerserkerGame.Kit.CooldownRemaining("titan_slam", BerserkerGame.Now);
            BerserkerGame.CastCapstone(player, at);
            double wAfterTitan = BerserkerGame.Kit.CooldownRemaining("whirlwind", BerserkerGame.Now);
            foreach (GameObject hostileItem in hostile) { if (hostileItem != null) ZNetScene.instance.Destroy(hostileItem); }
            AddRow("Momentum: each ability cast takes 2 s off the others' cooldowns", "Pick Momentum, cast Whirlwind then Titan Slam", "Whirlwind's cooldown is about 2 s shorter right after the Titan Slam than right after its own cast", $"Whirlwind {wRemain:0.0} s, then {wAfterTitan:0.0} s (Titan {tRemain:0.0} s before its cast)", wRemain > 7 && wAfterTitan < wRemain - 1.5);
            Pick(state, 40, null);
            FreshKit();
            meter.Clear();
            yield return new WaitForSeconds(0.2f);

            // Level 40: run and jump cost -12.5%, health regen +12.5%.
            var berserkerBase = BerserkerGame.PassiveBases;
            float cleanRegen = 1f;
            RethemePlugin.State = mage;
            player.GetSEMan().ModifyHealthRegen(ref cleanRegen);
            RethemePlugin.State = state;
            float berserkerRegen = 1f;
            player.GetSEMan().ModifyHealthRegen(ref berserkerRegen);
            berserkerRegen /= Mathf.Max(0.0001f, cleanRegen);
            bool run = berserkerBase.Item1 > 0 && Near(player.m_runStaminaDrain, berserkerBase.Item1 * 0.875f, 0.001f);
            bool jump = Near(player.m_jumpStaminaUsage, berserkerBase.Item2 * 0.875f, 0.001f);
            bool regen = Near(berserkerRegen, 1.125f, 0.001f);
            AddRow("Berserker passives at level 40: run cost, jump cost, health regeneration", "Switch to a level 40 Berserker; read the Stats tab", "run and jump cost -12.5% (x0.875), health regeneration +12.5% (x1.125)", $"run {player.m_runStaminaDrain:0.###}/{berserkerBase.Item1:0.###}, jump {player.m_jumpStaminaUsage:0.###}/{berserkerBase.Item2:0.###}, regen x{berserkerRegen:0.###}", run && jump && regen);

            // Brutality: +14 flat at 7 ranks, before the Fury bonus.
            state.ActiveState.Spent["brutality"] = 7;
            meter.Clear();
            var h0 = new HitData();
            h0.m_damage.m_slash = 100f;
            BerserkerGame.ModifyOutgoing(h0);
            meter.AddRaw(50f);
            var h50 = new HitData();
            h50.m_damage.m_slash = 100f;
            BerserkerGame.ModifyOutgoing(h50);
            AddRow("Brutality: +14 flat damage per hit at 7 ranks, before the Fury bonus", "Buy Brutality ranks; hit with and without Fury", "100 slash becomes 114 with no Fury and 136.8 at 50 Fury", $"{h0.m_damage.m_slash:0.#}, {h50.m_damage.m_slash:0.#}", Near(h0.m_damage.m_slash, 114f, 0.1f) && Near(h50.m_damage.m_slash, 136.8f, 0.1f));
            state.ActiveState.Spent["brutality"] = 0;
            meter.Clear();

            // Unbroken: no stagger and -15% physical damage in Frenzy.
            Pick(state, 30, "unbroken");
            FreshKit();
            meter.Clear();
            meter.AddRaw(50f);
            FillStamina(player);
            BerserkerGame.CastFrenzy(player);
            int blockedBefore = BerserkerStaggerPatch.Blocked;
            player.Stagger(Vector3.forward);
            yield return new WaitForSeconds(0.3f);
            int blocked = BerserkerStaggerPatch.Blocked - blockedBefore;
            var hu = new HitData();
            hu.m_damage.m_blunt = 100f;
            BerserkerGame.ModifyIncoming(hu);
            AddRow("Unbroken: no stagger and -15% physical damage during Frenzy", "Pick Unbroken, press G, get hit by something heavy", "the stagger is blocked (1), 100 blunt becomes 85, the player is not staggering", $"blocked {blocked}, blunt {hu.m_damage.m_blunt:0.#}, staggering {player.IsStaggering()}", blocked >= 1 && Near(hu.m_damage.m_blunt, 85f, 0.1f) && !player.IsStaggering());
            FreshKit();

            // Rampage: a kill during Frenzy extends it 1 s.
            Pick(state, 30, null);
            Pick(state, 30, "rampage");
            meter.Clear();
            meter.AddRaw(50f);
            FillStamina(player);
            BerserkerGame.CastFrenzy(player);
            double before = BerserkerGame.Kit.FrenzyRemaining(BerserkerGame.Now);
            BerserkerGame.OnKill(player);
            double after = BerserkerGame.Kit.FrenzyRemaining(BerserkerGame.Now);
            AddRow("Rampage: a kill during Frenzy extends it by 1 s", "Pick Rampage, press G, kill something", "Frenzy time left grows by 1 s", $"{before:0.00} -> {after:0.00}", Mathf.Abs((float)(after - before) - 1f) < 0.15f);
            FreshKit();

            // Sundering: a Whirlwind hit stacks Rend, and Rend adds to hits. The target gets
            // real health so it outlives the cast.
            Pick(state, 30, null);
            Pick(state, 30, "sundering");
            FreshKit();
            meter.Clear();
            meter.AddRaw(40f);
            FillStamina(player);
            List<GameObject> ring = SpawnCluster(player, 1, out Vector3 ringCenter, "Boar", 0.5f);
            Character target = ring.Count > 0 && ring[0] != null ? ring[0].GetComponent<Character>() : null;
            if (target != null) { target.SetMaxHealth(5000f); target.SetHealth(5000f); }
            BerserkerGame.LastRendStacks = 0;
            BerserkerGame.CastActive10(player, null);
            yield return new WaitForSeconds(0.3f);
            int stacksAfterCast = target != null ? BerserkerGame.Kit.Rend.Stacks(target.GetInstanceID(), BerserkerGame.Now) : -1;
            var probe = new HitData();
            probe.m_damage.m_slash = 100f;
            if (target != null) BerserkerGame.OnHitLanded(target, probe);
            AddRow("Sundering: a Whirlwind hit adds a Rend stack, and Rend adds 4% to your hits", "Pick Sundering, Whirlwind an enemy, then hit it", "1 stack after the Whirlwind (the patch added it), the next 100 damage hit becomes 104", $"stacks {stacksAfterCast}, hit {probe.m_damage.m_slash:0.#}", target != null && stacksAfterCast == 1 && Near(probe.m_damage.m_slash, 104f, 0.1f));
            foreach (GameObject hostileItem in ring) { if (hostileItem != null) ZNetScene.instance.Destroy(hostileItem); }
            FreshKit();

            // Bloodtithe: spending 50 Fury heals 7.5% of max health.
            Pick(state, 30, null);
            Pick(state, 40, "bloodtithe");
            FreshKit();
            meter.Clear();
            meter.AddRaw(50f);
            FillStamina(player);
            player.SetHealth(player.GetMaxHealth() * 0.5f);
            float hp0 = player.GetHealth();
            BerserkerGame.CastFrenzy(player);
            yield return new WaitForSeconds(0.2f);
            float healed = player.GetHealth() - hp0;
            AddRow("Bloodtithe: spending 50 Fury heals 7.5% of max health", "Pick Bloodtithe, press G at 50 Fury", $"health +{player.GetMaxHealth() * 0.075f:0.#}", $"health +{healed:0.#}", Near(healed, player.GetMaxHealth() * 0.075f, 1f));
            FreshKit();
            Pick(state, 40, null);
            RethemePlugin.State = mage;
            yield return new WaitForSeconds(0.3f);
            ClassSwitch.OnSwitched(new SwitchResult(true, Failure.None, id, "mage"));
            FreshKit();
        }

        // A full Fury bar must not fire the trinket's full-bar effect; spending Fury does.
        IEnumerator TrinketScenarios(Player player, CharacterState state, BerserkerConfig cfg) {
            NativeFury meter = BerserkerGame.Meter;

            // A real trinket must be equippable: a shared trinket item with a full-bar effect.
            ItemDrop trinketItem = ObjectDB.instance.m_items.Select(i => i == null ? null : i.GetComponent<ItemDrop>())
                .FirstOrDefault(d => d != null && d.m_itemData.m_shared.m_itemType == ItemDrop.ItemData.ItemType.Trinket && d.m_itemData.m_shared.m_fullAdrenalineSE != null);
            if (trinketItem == null) {
                AddRow("A full Fury bar does not fire the trinket", "Equip a trinket, fill Fury", "trinket not fired", "no trinket item with a full-bar effect found in the game data", false);
                AddRow("Spent Fury fires the trinket at half its cost", "Equip a trinket, press G with Fury", "trinket fires", "no trinket item found", false);
                yield break;
            }
            string trinketName = trinketItem.gameObject.name;
            ItemDrop.ItemData equipped = player.GetInventory().AddItem(trinketName, 1, 1, 0, 0, "", false, false);
            if (equipped == null || !player.EquipItem(equipped, true)) {
                AddRow("Trinket scenarios", "Equip a trinket", "equipped", $"could not equip {trinketName}", false);
                yield break;
            }
            StatusEffect trinketSE = equipped.m_shared.m_fullAdrenalineSE;
            ClearStatus(player, trinketSE);
            FreshKit();
            meter.Clear();
            yield return new WaitForSeconds(0.5f);
            int trinketCost = BerserkerGame.Kit.Trinket.TrinketCost;

            // A full Fury bar does NOT fire the full-Fury trinket effect.
            player.AddAdrenaline(100f);
            player.AddAdrenaline(100f);          // already at the cap: nothing spent
            int furyAtCap = meter.Value;
            bool trinketOnFull = player.GetSEMan().HaveStatusEffect(trinketSE.NameHash());
            AddRow("A full Fury bar does not fire the equipped trinket", $"Equip {equipped.m_shared.m_name}, fill Fury to the cap", "Fury stays at the cap (50), trinket effect not started", $"Fury {furyAtCap}, trinket effect active {trinketOnFull} (trinket cost {trinketCost})", furyAtCap == 50 && !trinketOnFull && trinketCost > 0);

            // The effect starts only when the action actually spends Fury.
            ClearStatus(player, trinketSE);
            FreshKit();
            meter.Clear();
            meter.Cap = 50;
            meter.AddRaw(50f);
            yield return new WaitForSeconds(0.2f);
            BerserkerGame.CastFrenzy(player);
            yield return new WaitForSeconds(0.2f);
            AbilityResult frenzy = BerserkerGame.LastAbility;
            bool trinketOnSpend = player.GetSEMan().HaveStatusEffect(trinketSE.NameHash());
            AddRow("Spent Fury fires the equipped trinket", "With a trinket equipped, build Fury and press G", $"proc reported, trinket effect started (needs {Mathf.CeilToInt(trinketCost * cfg.TrinketCostFactor)} spent of cost {trinketCost})", $"spent {frenzy?.FurySpent}, proc {frenzy?.TrinketProc}, effect active {trinketOnSpend}", frenzy != null && frenzy.Ok && frenzy.TrinketProc && trinketOnSpend);
            ClearStatus(player, trinketSE);

            // Cleanup.
            player.UnequipItem(equipped, true);
            player.GetInventory().RemoveItem(equipped);
            FreshKit();
            meter.Clear();

            // Level 50 ultimates.
            CharacterState ultimate = NewBerserker(RethemePlugin.Config, 5);
            RethemePlugin.State = ultimate;
            FreshKit();
            yield return new WaitForSeconds(0.3f);
            FillStamina(player);
            player.Heal(player.GetMaxHealth(), false);
            int castsBefore = BerserkerGame.BloodbathCasts + BerserkerGame.LastStandCasts;

            // An unpicked ultimate slot casts nothing: no effect, no cooldown.
            BerserkerGame.CastUltimate(player);
            AddRow("Level 50 ultimate: an unpicked slot casts nothing", "Reach level 50 and press the ultimate key before picking", "no cast, no cooldown, pick pending", $"level {ultimate.Level}, casts {BerserkerGame.BloodbathCasts + BerserkerGame.LastStandCasts - castsBefore}, cooldown {ultimate.UltimateCooldownEndUnix}, pending {ultimate.UltimatePickPending}", ultimate.Level == 50 && BerserkerGame.BloodbathCasts + BerserkerGame.LastStandCasts == castsBefore && ultimate.UltimateCooldownEndUnix == 0 && ultimate.UltimatePickPending);
            Pick(ultimate, 50, "bloodbath");

            // Bloodbath strikes, heals, enrages, and the enrage ends. Its enrage
            // length is shortened for the test and restored afterwards.
            double enrageWas = cfg.BloodbathEnrageSeconds;
            cfg.BloodbathEnrageSeconds = 1.5;
            List<GameObject> bbPack = SpawnCluster(player, 3, out Vector3 bbCenter, "Boar", 1f);
            FreshKit();
            meter.Clear();
            FillStamina(player);
            player.SetHealth(player.GetMaxHealth() * 0.4f);
            float hpBefore = player.GetHealth();
            float maxHp = player.GetMaxHealth();
            Vector3 baseScale = player.transform.localScale;
            BerserkerGame.LastTargets = -1;
            BerserkerGame.CastUltimate(player);
            yield return new WaitForSeconds(0.3f);
            float healed = player.GetHealth() - hpBefore;
            bool enragedNow = BerserkerGame.Enraged && Near(player.transform.localScale.x, baseScale.x * cfg.BloodbathEnrageScale, 0.01f);
            float factor = BerserkerGame.UltimateDamageFactor();

            // The ultimate pick cannot be switched while Bloodbath is running.
            bool swapBlocked = ultimate.SelectTalent(50, "last_stand", true, DateTimeOffset.UtcNow).Reason == Failure.UltimateOnCooldown;
            long cool = ultimate.UltimateCooldownSecondsRemaining(DateTimeOffset.UtcNow);
            yield return new WaitForSeconds(1.5f);
            bool ended = !BerserkerGame.Enraged && Near(player.transform.localScale.x, baseScale.x, 0.01f);
            AddRow("Bloodbath: strike, heal 20%, enrage with bigger size and damage, then it ends", "Pick Bloodbath, press the ultimate key near enemies", $"hits enemies, heals {cfg.BloodbathHealFraction:P0}, enrage x{cfg.BloodbathEnrageScale} size and +{cfg.BloodbathEnrageDamage:P0} damage, 15 s cooldown, swap blocked, enrage ends", $"hits {BerserkerGame.LastTargets}, healed {healed:0.#} of {maxHp:0.#}, enraged {enragedNow}, factor {factor:0.##}, cooldown {cool}s, swap blocked {swapBlocked}, ended {ended}", BerserkerGame.LastTargets > 0 && healed >= maxHp * cfg.BloodbathHealFraction * 0.95f && enragedNow && Near(factor, 1f + cfg.BloodbathEnrageDamage, 0.02f) && cool > 0 && cool <= cfg.BloodbathCooldownSeconds && swapBlocked && ended);
            cfg.BloodbathEnrageSeconds = enrageWas;
            foreach (GameObject enemy in bbPack) { if (enemy != null) ZNetScene.instance.Destroy(enemy); }
            ultimate.ResetUltimateCooldown();

            // Last Stand scales with missing health and grants a timed immunity.
            Pick(ultimate, 50, "last_stand");
            double immuneWas = cfg.LastStandImmunitySeconds;
            cfg.LastStandImmunitySeconds = 1.5;
            player.SetHealth(maxHp * 0.5f);
            float lowFactor = BerserkerGame.UltimateDamageFactor();
            int blockedBefore = BerserkerGame.ImmuneBlocked;
            BerserkerGame.CastUltimate(player);
            var hit = new HitData();
            hit.m_damage.m_slash = 80f;
            hit.m_damage.m_fire = 20f;
            hit.m_pushForce = 50f;
            BerserkerGame.ModifyIncoming(hit);
            bool nulled = hit.GetTotalDamage() <= 0 && hit.m_pushForce <= 0 && BerserkerGame.Immune;
            yield return new WaitForSeconds(1.8f);
            var after = new HitData();
            after.m_damage.m_slash = 80f;
            BerserkerGame.ModifyIncoming(after);
            bool returned = !BerserkerGame.Immune && after.GetTotalDamage() > 0;
            AddRow("Last Stand: damage rises as health falls; 10 s of immunity to all damage, then it ends", "Pick Last Stand, press the ultimate key and get hit", $"+{cfg.LastStandMaxDamageBonus / 2f:P0} damage at half health, hits during the window deal nothing and push nothing, damage returns after", $"factor at half health {lowFactor:0.##}, nulled {nulled}, blocked {BerserkerGame.ImmuneBlocked - blockedBefore}, damage returns {returned}", Near(lowFactor, 1f + cfg.LastStandMaxDamageBonus / 2f, 0.03f) && nulled && BerserkerGame.ImmuneBlocked - blockedBefore == 1 && returned);
            cfg.LastStandImmunitySeconds = immuneWas;
            BerserkerGame.EndUltimateEffects();
            ultimate.ResetUltimateCooldown();
            RethemePlugin.State = state;
            player.Heal(player.GetMaxHealth(), false);
            FreshKit();
            meter.Clear();
        }

        // Acceptance checks for Final Oath. The level 50 ultimate row offers both Necromancer
        // picks, and a running pick blocks the other.
        IEnumerator FinalOathScenarios(Player player) {
            CharacterState necro = NewNecro(RethemePlugin.Config, 5);
            RethemePlugin.State = necro;
            NecromancerGame.ResetForTest();
            NecromancerGame.ResetLichForTest();

            // Final Oath shares the last slot with Lich Form rather than having one of its own.
            ClearHostiles(80f);
            yield return null;
            IReadOnlyList<string> finalRow = necro.ActiveDefinition.TierAt(50)?.Options;
            bool rowHasBoth = finalRow != null && finalRow.SequenceEqual(new[] { "lich_form", "final_oath" }, StringComparer.Ordinal);
            AddRow("The level 50 Ultimate row offers both Necromancer picks", "Open the Talents tab at level 50", "Lich Form and Final Oath", finalRow == null ? "no options" : string.Join(", ", finalRow), rowHasBoth && necro.Level == 50 && necro.UltimatePickPending);
            Pick(necro, 50, "final_oath");

            // A cast with nothing hostile nearby launches a free wave.
            float hp0 = player.GetHealth();
            float eitr0 = player.GetEitr();
            NecromancerGame.CastUltimate(player);
            int without = NecromancerGame.FinalOathGhostsAlive;
            long freeCool = necro.UltimateCooldownSecondsRemaining(DateTimeOffset.UtcNow);
            AddRow("Final Oath launches a free radial wave on empty ground", "Cast with no enemies nearby", "25 ghosts, 150 s cooldown, no HP or Eitr spent", $"{without} ghosts, {freeCool} s cooldown, HP/Eitr spent {hp0 - player.GetHealth():0.##}/{eitr0 - player.GetEitr():0.##}", without == 25 && freeCool >= 149 && Near(player.GetHealth(), hp0, 0.05f) && Near(player.GetEitr(), eitr0, 0.05f) && NecromancerGame.LastUltimate is { Ok: true, Ability: "final_oath", CooldownSeconds: 150 });

            // While the ghosts are out Final Oath is the source of the block, so the blocked reason is named.
            CommandResult blockedPick = necro.SelectTalent(50, "lich_form", true);
            AddRow("Final Oath locks the Ultimate pick while the wave runs", "Try to pick Lich Form while the ghosts are out", "UltimateOnCooldown", $"{blockedPick.Reason}, {NecromancerGame.FinalOathGhostsAlive} ghosts", !blockedPick.Ok && blockedPick.Reason == Failure.UltimateOnCooldown && NecromancerGame.FinalOathGhostsAlive > 0 && necro.UltimatePick == "final_oath");

            // A Lich Form cast during the wave is refused. With nothing hostile nearby the ghosts
            // fly for eight seconds, and their visuals are gone by 8.5 s.
            necro.ActiveState.Choices[50] = "lich_form";
            NecromancerGame.CastUltimate(player);
            UltimateResult refusedLich = NecromancerGame.LastUltimate;
            necro.ActiveState.Choices[50] = "final_oath";
            yield return new WaitForSeconds(7.5f);
            int inFlight = CountOathVisuals();
            yield return new WaitForSeconds(1f);
            int left = CountOathVisuals();
            AddRow("Final Oath ghosts expire after 8 s", "Let the wave fly with no hostiles nearby", "25 visuals at 7.5 s, zero ghosts and visuals at 8.5 s", $"{inFlight} visuals at 7.5 s, {NecromancerGame.FinalOathGhostsAlive} ghosts and {left} visuals at 8.5 s", inFlight == 25 && NecromancerGame.FinalOathGhostsAlive == 0 && left == 0);
            necro.ResetUltimateCooldown();

            // The block also runs the other way: a running Lich Form refuses the Final Oath cast.
            Pick(necro, 50, "lich_form");
            NecromancerGame.CastUltimate(player);
            bool lichUp = NecromancerGame.LichActive;
            necro.ActiveState.Choices[50] = "final_oath";
            NecromancerGame.CastUltimate(player);
            UltimateResult refusedWave = NecromancerGame.LastUltimate;
            AddRow("Final Oath and Lich Form block each other's casts", "Cast each pick while the other pick's timer is running", "both casts refused with UltimateOnCooldown", $"Lich Form: {refusedLich?.Reason}; Final Oath: {refusedWave?.Reason}", lichUp && refusedLich is { Ok: false, Ability: "lich_form", Reason: Failure.UltimateOnCooldown } && refusedWave is { Ok: false, Ability: "final_oath", Reason: Failure.UltimateOnCooldown } && NecromancerGame.FinalOathGhostsAlive == 0);
            NecromancerGame.ResetLichForTest();
            necro.ResetUltimateCooldown();

            // A lone enemy past contact reach: the traveling wave still curses or kills it.
            Character distant = NecroDummy(player, "Draugr_Elite", 5f, 0f);
            NecromancerGame.CastUltimate(player);
            yield return new WaitForSeconds(2f);
            bool hit = distant == null || distant.IsDead() || distant.GetHealth() <= 0f
                || NecromancerGame.Kit.Curses.IsCursed(NecromancerGame.IdOf(distant));
            AddRow("Final Oath reaches an enemy outside contact range", "Cast with a lone enemy 5 m ahead", "the traveling wave curses or kills the enemy", $"enemy hit {hit}", hit);
            NecroGone(distant);
            yield return null;
            NecromancerGame.ResetForTest();
            necro.ResetUltimateCooldown();

            // Retargeting: kill the tracked target and its ghosts swing to the nearest replacement.
            Character original = NecroDummy(player, "Draugr_Elite", 9f, 0f);
            NecromancerGame.CastUltimate(player);
            yield return null;                                                   // let the visuals and targets track
            yield return null;
            int tracking = NecromancerGame.FinalOathGhostsTargeting(original);
            Character nearest = NecroDummy(player, "Draugr_Elite", 4f, -2f);
            Character farther = NecroDummy(player, "Draugr_Elite", 8f, -2f);
            NecroKill(original);
            yield return null;                                                   // let the sequencers reacquire
            yield return null;
            int followed = NecromancerGame.FinalOathGhostsTargeting(nearest);
            AddRow("Final Oath retargets after a target dies", "Kill the locked target with two new enemies in range", "ghosts leave the dead target and the closest replacement gains ghosts (ghosts with nothing in seek range keep flying straight)", $"originally tracked {tracking}, nearest now tracked {followed}, original now tracked {NecromancerGame.FinalOathGhostsTargeting(original)}", tracking > 0 && followed > 0 && NecromancerGame.FinalOathGhostsTargeting(original) < tracking);
            NecroGone(original, nearest, farther);

            // Damage.
            yield return OathDamageScenario(player, necro, false, 1125f);
            yield return OathDamageScenario(player, necro, true, 562.5f);

            // Switching while the ghosts are out clears the wave.
            necro.ResetUltimateCooldown();
            NecromancerGame.CastUltimate(player);
            int beforeSwitch = NecromancerGame.FinalOathGhostsAlive;
            SwitchResult switched = ClassSwitch.Switch("mage", true);
            bool clearedOnSwitch = NecromancerGame.FinalOathGhostsAlive == 0;
            yield return null;
            int left2 = CountOathVisuals();
            AddRow("Switching class during Final Oath clears the wave", "Switch to Mage with ghosts still in flight", "switch succeeds and all ghosts and visuals are removed", $"was {beforeSwitch}, switch {switched.Ok}, visuals {left2}", beforeSwitch == 25 && switched.Ok && clearedOnSwitch && left2 == 0);
            NecromancerGame.ResetForTest();
        }
    }
}
