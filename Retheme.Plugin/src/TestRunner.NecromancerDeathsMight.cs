/*
 * Runs an in-game test of the Necromancer "deaths_might" mastery as a coroutine, adding one result
 * row per check. It sets up a level-50 state, then makes two passes, at rank 0 and rank 6. On the
 * rank-6 pass it buys the first rank through the Spellbook UI and buys the rest directly. Each
 * pass checks the Revenant, Pestilence, Lich Form and Final Oath against config values scaled by 1
 * + 0.04 per rank, and the rank-6 Revenant numbers are also checked against the rank-0 baseline.
 * Last, it reads the Stats tab and resets the mastery through the UI, and the finally block
 * restores the dialog and game state.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using HarmonyLib;
using Retheme.Core;
using Retheme.Plugin.Ui;
using UnityEngine;

namespace Retheme.Plugin {
internal sealed partial class TestRunner : MonoBehaviour {
  IEnumerator NecromancerDeathsMightScenarios(Player player) {
    var state = NewNecro(RethemePlugin.Config, 4);
    state.SetProgressForTesting(50, 10_000_000L);
    RethemePlugin.State = state;
    var config = NecromancerGame.Config;
    Pick(state, 1, "hexer");
    Pick(state, 5, "bonecaller");
    Pick(state, 20, "revenant");
    Pick(state, 30, "revenant_berserker");
    Pick(state, 40, "greater_revenant");
    Pick(state, 50, "lich_form");
    ClearHostiles(80f);
    yield return null;
    var inventory = InventoryGui.instance;
    var inventoryWasVisible = InventoryGui.IsVisible();
    var forcedResting = SpellbookDialog.ForceResting;
    // Mastery points are captured up front so the purchase and the later refund can be checked as
    // exact deltas from this value.
    var pointsBefore = state.PointsAvailable;
    try {
    float hp50 = 0f, hit50 = 0f;
    // Rank 0 runs first so it can record the baseline in hp50 and hit50. On that pass the relative
    // checks compare the values with themselves and pass trivially.
    foreach (var rank in new[] {0, 6}) {
      if (rank > 0) {
        if (inventory != null) {
          SpellbookDialog.ForceResting = true;
          SpellbookDialog.Open(inventory);
          SpellbookDialog.SelectTab(1);
          // Short-circuiting means the mastery is only clicked if the dialog actually opened.
          var opened = SpellbookDialog.IsOpen && SpellbookDialog.Click("Death's Might");
          yield return null;
          yield return null;
          var bonusesShown = SpellbookDialog.Has("Each rank adds " + (config.DeathsMightStep * 100f).ToString("0.##", CultureInfo.InvariantCulture) + "%")
            && SpellbookDialog.Has("Bone Shield fill speed");
          var bought = opened && bonusesShown && SpellbookDialog.Click("Buy rank 1");
          yield return null;
          yield return null;
          var purchased = bought && state.ActiveState.Spent["deaths_might"] == 1;
          AddRow("Death's Might opens in the Spellbook at class rank 4", "Open the fourth mastery and buy its first rank while resting",
            "per-rank effects shown and one point spent",
            $"opened={opened}, effects={bonusesShown}, purchased={state.ActiveState.Spent["deaths_might"]}",
            purchased && state.PointsAvailable == pointsBefore - 1);
          SpellbookDialog.Close();
          // The inventory is hidden again only if it was hidden before the test, so the player's
          // UI is left as it was.
          if (!inventoryWasVisible) inventory.Hide();
        } else AddRow("Death's Might opens in the Spellbook at class rank 4", "Open Mastery", "dialog available", "no inventory GUI", false);
        // The loop starts from whatever the UI purchase achieved, 1 or 0, and buys directly up to
        // the target. If the UI step failed, all six ranks are still bought.
        for (var spent = state.ActiveState.Spent["deaths_might"]; spent < rank; spent += 1) state.PurchaseMastery("deaths_might", true);
      }
      // The test uses a fixed 0.04 per rank rather than the config step. Rank 6 gives a multiplier
      // of 0.24 and a factor of 1.24.
      var multiplier = rank * 0.04;
      var factor = (float)(1 + multiplier);
      state.ResetUltimateCooldown();
      // These picks must be repeated each pass, because later steps replace tier 20 with
      // pestilence and tier 50 with final_oath.
      Pick(state, 20, "revenant");
      Pick(state, 30, "revenant_berserker");
      Pick(state, 40, "greater_revenant");
      Pick(state, 50, "lich_form");
      NecromancerGame.ResetForTest();
      var build = NecromancerGame.Build;
      NecroFull(player, 1000f);
      var now = NecromancerGame.Now;
      NecromancerGame.CastRevenant(player, build, now);
      var companion = NecromancerGame.RevenantChar;
      var attacker = NecroDummy(player, "Draugr_Elite", 3f, 0f);
      var health = companion?.GetMaxHealth() ?? 0f;
      float damageAfter = 0;
      var slamRetriggered = false;
      if (companion != null) {
      attacker.transform.position = companion.transform.position + player.transform.forward * 1.5f;
      // Physics.SyncTransforms pushes the moved transform to the physics scene immediately, so
      // queries in the same frame see the new position.
      Physics.SyncTransforms();
      // Dropping to 70% HP before OnDamageTaken arms Fury. It also leaves 30% missing health,
      // which is why the expected damage uses 0.3 times the Last Stand bonus.
      companion.SetHealth(health * 0.7f);
      NecromancerGame.Kit.RevenantLineage.OnDamageTaken(build, now);
      var strike = new HitData();
      strike.SetAttacker(companion);
      // OnMinionHit rewrites the strike in place, so its total damage is read afterwards.
      NecromancerGame.OnMinionHit(attacker, strike, NecromancerGame.ByChar[companion]);
      damageAfter = strike.GetTotalDamage();
      NecromancerGame.TickRevenant(player, build, now);
      // The Slam cooldown shrinks by the multiplier, for example to 0.76 of the config value at
      // rank 6. The first tick casts, a tick 0.3 s before readiness must not cast again, and a
      // tick 0.01 s after it must cast a second time.
      var slamReady = config.RevenantSlamCooldown * (1 - multiplier);
      NecromancerGame.TickRevenant(player, build, now + slamReady - 0.3);
      var oneCast = NecromancerGame.RevenantAbilityCasts == 1;
      NecromancerGame.TickRevenant(player, build, now + slamReady + 0.01);
      slamRetriggered = oneCast && NecromancerGame.RevenantAbilityCasts == 2;
      }
      if (rank == 0) (hp50, hit50) = (health, damageAfter);
      // Base Revenant stats grow linearly, as base plus per-level times (level - 1). Greater and
      // the mastery factor then multiply that result.
      var stockHealth = config.RevenantHealthBase + config.RevenantHealthPerLevel * (state.Level - 1);
      var stockDamage = config.RevenantDamageBase + config.RevenantDamagePerLevel * (state.Level - 1);
      var expectedHealth = stockHealth * (1f + config.GreaterRevenantHealthBonus) * factor;
      var expectedDamage = stockDamage * (1f + config.GreaterRevenantDamageBonus) * factor
        * (1f + config.RevenantFuryDamagePerHit) * (1f + 0.3f * config.RevenantLastStandMaxDamageBonus);
      AddRow($"Death's Might rank {rank}: Revenant, Greater and Fury stack", "Summon, arm Fury at 70% HP, measure a hit and drive two Slam cooldown boundaries",
        $"HP {expectedHealth:0.##}, hit {expectedDamage:0.##}, Slam {config.RevenantSlamCooldown * (1 - multiplier):0.##} s",
        $"HP {health:0.##}, hit {damageAfter:0.##}, cooldown verified={slamRetriggered}",
        expectedHealth > 0 && Near(health, expectedHealth, 0.05f) && Near(damageAfter, expectedDamage, 0.05f) && slamRetriggered && Near(health, hp50 * factor, 0.05f) && Near(damageAfter, hit50 * factor, 0.05f));
      NecroGone(attacker);

      NecromancerGame.ResetForTest();
      // Picking pestilence at tier 20 deselects the Revenant. rules.Revenant is then expected to
      // return the unscaled base stats, with no Greater bonus and no factor.
      Pick(state, 20, "pestilence");
      build = NecromancerGame.Build;
      var rules = NecromancerGame.Kit.Rules;
      var stock = rules.Revenant(build);
      attacker = NecroDummy(player, "Draugr_Elite", 3f, 0f);
      NecroFull(player, 1000f);
      var kit = NecromancerGame.Kit;
      // The Withering curse is applied with 40 as its value, and the expected Pestilence hit is
      // (40 × dot multiplier + flat) × factor.
      kit.Curses.Apply(NecromancerGame.IdOf(attacker), NecromancerGame.IdOf(player), CurseKind.Withering, 40f, 10, NecromancerGame.Now, false);
      now = NecromancerGame.Now;
      var flat = rules.PestilenceFlat(build, NecromancerGame.Skill(player));
      NecromancerGame.CastCapstone(player);
      var hit = NecromancerGame.LastAbility?.Hits.FirstOrDefault().Damage ?? 0f;
      var cooldown = kit.CooldownRemaining("pestilence", now);
      AddRow($"Death's Might rank {rank}: Pestilence damage and cooldown follow the pick", "Cast Pestilence on one cursed enemy and read the unselected Revenant's base stats",
        $"hit {(40f * config.PestilenceDotMultiplier + flat) * factor:0.##}, cooldown {config.PestilenceCooldown * (1 - multiplier):0.##} s, Revenant base {stockHealth:0.##} HP/{stockDamage:0.##} damage",
        $"hit {hit:0.##}, cooldown {cooldown:0.##} s, Revenant {stock.Health:0.##} HP/{stock.Damage:0.##} damage",
        Near(hit, (40f * config.PestilenceDotMultiplier + flat) * factor, 0.05f) && Math.Abs(cooldown - config.PestilenceCooldown * (1 - multiplier)) < 0.05
        && Near(stock.Health, stockHealth, 0.05f) && Near(stock.Damage, stockDamage, 0.05f));
      NecroGone(attacker);

      NecromancerGame.ResetForTest();
      NecroFull(player, 1000f);
      var castTime = Time.timeAsDouble;
      NecromancerGame.CastUltimate(player);
      var duration = NecromancerGame.LichEndsAt - castTime;
      var max = player.GetMaxHealth();
      // At half health the drain is not wasted by a full bar. The expected drain is the smaller of
      // 2 × siphon rate × Lich multiplier × factor and the per-hit cap of max HP.
      player.SetHealth(max * 0.5f);
      NecromancerGame.DrainForTest(player, 2f, 123_456_789L);
      var drained = NecromancerGame.LastSiphon;
      var drainPotential = Mathf.Min(2f * rules.SiphonRate(build, SiphonSource.Spell, false) * config.LichDrainMultiplier * factor, max * config.SiphonHitCapPct);
      // Healing 5 at full HP is pure overheal, so all of it should go to the shield, capped at the
      // Lich maximum share of max HP.
      player.SetHealth(max);
      player.Heal(5f, false);
      var shield = NecromancerGame.Shield.Pool;
      var shieldPotential = Mathf.Min(5f * config.LichShieldFillMultiplier * factor, max * config.LichShieldMaxPct);
      AddRow($"Death's Might rank {rank}: Lich duration, drain and shield fill", "Cast Lich Form, drain below full HP, then overheal for five",
        $"{config.LichSeconds * factor:0.##} s, drain {drainPotential:0.##}, shield {shieldPotential:0.##}, 150 s shared cooldown",
        $"{duration:0.##} s, drain {drained:0.##}, shield {shield:0.##}, cooldown {NecromancerGame.LastUltimate?.CooldownSeconds}",
        NecromancerGame.LichActive && Math.Abs(duration - config.LichSeconds * factor) < 0.01
        && Near(drained, drainPotential, 0.01f) && Near(shield, shieldPotential, 0.01f)
        && NecromancerGame.LastUltimate?.CooldownSeconds == config.LichCooldownSeconds);
      // The Lich state and the shared ultimate cooldown are cleared so Final Oath can be cast
      // immediately after Lich Form.
      NecromancerGame.ResetLichForTest();
      state.ResetUltimateCooldown();
      Pick(state, 50, "final_oath");
      var fatal = NecroDummy(player, "Draugr_Elite", 0.5f, 0f);
      // Neutral spirit, immune poison and 5000 HP make the damage taken, 5000 minus current
      // health, equal the ghosts' spirit damage.
      fatal.m_damageModifiers.m_spirit = HitData.DamageModifier.Normal;
      fatal.m_damageModifiers.m_poison = HitData.DamageModifier.Immune;
      fatal.SetMaxHealth(5000f);
      fatal.SetHealth(5000f);
      fatal.transform.position = player.transform.position + player.transform.forward * 0.5f;
      Physics.SyncTransforms();
      NecromancerGame.CastUltimate(player);
      var ghosts = NecromancerGame.FinalOathGhostsAlive;
      // The ghost counts of 25 and 31 are fixed in the test, not derived from config.
      var expectedGhosts = rank == 0 ? 25 : 31;
      var expectedOath = expectedGhosts * config.FinalOathGhostDamage * factor;
      yield return null;
      yield return null;
      var spirit = fatal.GetSEMan().GetStatusEffect(SEMan.s_statusEffectSpirit);
      // Waiting out the spirit status effect plus 0.25 s lets its lingering damage land before
      // health is read. An 8% tolerance covers the remaining variation.
      if (spirit != null) yield return new WaitForSeconds(spirit.m_ttl + 0.25f);
      var damagedAfter = 5000f - fatal.GetHealth();
      AddRow($"Death's Might rank {rank}: Final Oath count and damage", "Send the entire volley into one point-blank, spirit-neutral enemy",
        $"{expectedGhosts} ghosts for {expectedOath:0.##} spirit damage", $"{ghosts} ghosts for {damagedAfter:0.##} spirit damage",
        ghosts == expectedGhosts && Near(damagedAfter, expectedOath, expectedOath * 0.08f));
      NecroGone(fatal);
      fatal = null;
    }
    // The mastery is still at rank 6 here, so the Stats tab should show the rank-6 Pestilence
    // bonus and the 31-ghost count.
    if (inventory != null) {
      SpellbookDialog.ForceResting = true;
      SpellbookDialog.Open(inventory);
      SpellbookDialog.SelectTab(3);
      var opened = SpellbookDialog.Has("Pestilence +" + (Retheme.Core.NecromancerMath.DeathsMightBonus(config, 6) * 100d).ToString("0.##", CultureInfo.InvariantCulture) + "% damage")
        && SpellbookDialog.Has("31 ghosts");
      SpellbookDialog.SelectTab(1);
      // Resetting takes two clicks, the reset button and then the confirmation. Each is followed
      // by frames so the dialog can update.
      bool reset = SpellbookDialog.Click("Reset mastery");
      yield return null;
      bool confirmed = SpellbookDialog.Click("Reset");
      yield return null;
      yield return null;
      // A successful reset returns the points count to the value captured before the test, which
      // means all six points were refunded.
      var refunded = reset && confirmed && state.ActiveState.Spent["deaths_might"] == 0 && state.PointsAvailable == pointsBefore;
      AddRow("Death's Might shows active bonuses and refunds through the Spellbook", "Read Stats for Pestilence and Final Oath, then reset mastery while resting",
        "active bonuses shown and six points returned", $"stats={opened}, reset={refunded}, available={state.PointsAvailable}",
        opened && refunded);
    }
    } finally {
      // The finally block runs when the iterator completes or is disposed. It restores the resting
      // override, closes the dialog and clears the Lich and game state for later scenarios.
      SpellbookDialog.ForceResting = forcedResting;
      SpellbookDialog.Close();
      if (inventory != null && !inventoryWasVisible) inventory.Hide();
      NecromancerGame.ResetLichForTest();
      NecromancerGame.ResetForTest();
      NecroFull(player, 1000f);
    }
  }
}
}
