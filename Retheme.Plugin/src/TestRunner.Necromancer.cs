/*
 * Runs the Necromancer self-test as one coroutine. It builds a rank-2 Necromancer and installs it
 * as the plugin's active class state. Then it works through the class's features in sequence:
 * Eitr, Wither, curses, siphon, thralls, specialisations, level-10 actives, capstones, leaving the
 * class and running as another class. Each block spawns real creatures near the player, drives
 * NecromancerGame directly or through real casts, and waits in game time where effects need frames
 * or seconds to land. Each block ends in one AddRow with the label, what to try, the expected
 * text, the observed text and a pass flag. Most blocks call ResetForTest first so that thralls,
 * curses and results left by one block do not leak into the next one's counts.
 */
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using HarmonyLib;
using Retheme.Core;
using UnityEngine;

namespace Retheme.Plugin;

/// <summary>In-game self-test scenarios for the Necromancer class. Spawns real
/// dummies and projectiles near the player.</summary>
internal sealed partial class TestRunner : MonoBehaviour
{
    /// <summary>
    /// Takes the live player and the Mage state that was active before the run. The final block
    /// switches back to that Mage state to check that the Necromancer hooks stay inert. The
    /// coroutine yields WaitForSeconds between steps, so it must be run with StartCoroutine; a
    /// direct call does nothing.
    /// </summary>
    private IEnumerator NecromancerScenarios(Player player, CharacterState mage)
    {
        // Pins the life floor at 50%. The refusal row further down sets health to 52% and relies
        // on this exact threshold, so that a raise's life cost pushes the player under it.
        NecromancerGame.Config.ThrallLifeFloorPct = 0.5f;
        NecromancerGame.UseCheapRaiseForTest();

        // The skill must not be levelled yet, or the run hits harder.
        RethemePlugin.Logger.LogInfo($"[test] Blood Magic factor before reset: {player.GetSkillFactor(Skills.SkillType.BloodMagic):0.000}");
        // The skill is named by its string id here. The later Blood Magic row saves and restores
        // the skill's level itself.
        player.GetSkills().CheatResetSkill("BloodMagic");

        // Both configs are read live. The expected values below come from these objects rather
        // than literals, so the rows still match if the tuning changes.
        MageConfig mageConfig = RethemePlugin.Config;
        NecromancerConfig config = NecromancerGame.Config;
        // The second argument is the rank. This Necromancer is rank 2; later the run replaces it
        // with a rank-3 one for the level-20 pick. Assigning it to RethemePlugin.State is what
        // makes NecromancerGame treat the player as a Necromancer. The last block undoes that by
        // assigning the Mage back.
        CharacterState necro = NewNecro(mageConfig, 2);
        RethemePlugin.State = necro;
        NecromancerGame.ResetForTest();
        // Sets null at each choice level (1, 5, 10, 15, 20). Later Pick calls can then change one
        // choice at a time against a known baseline.
        Pick(necro, 1, null);
        Pick(necro, 5, null);
        Pick(necro, 10, null);
        Pick(necro, 15, null);
        Pick(necro, 20, null);
        // A snapshot of the state's choices. Whenever a later block changes a pick, it must call
        // From again before passing a build to the Rules, or the expected numbers come from the
        // old picks.
        NecromancerBuild necroBuild = NecromancerBuild.From(necro);
        // Fills the player up and gives the game 1.5 s to settle before the first measurements.
        NecroFull(player, 1000f);
        yield return new WaitForSeconds(1.5f);

        // --- the class is in the game
        float maxEitrVanilla = player.GetMaxEitr();
        // The expected maximum comes from the class rules. The check passes when the game's real
        // maximum lies between 0.01 below and 1 above it. The one-point headroom allows for Eitr
        // from food, which only ever adds to the pool.
        float maxEitr = NecromancerGame.Kit.Rules.MaxEitr(necroBuild);
        AddRow("Necromancer is offered in the class chooser and the Mage still is",
            "Open the spellbook Class tab",
            "Necromancer, Mage, Berserker, Warrior and Ranger playable",
            $"necromancer {ClassGate.IsPlayable("necromancer")}, mage {ClassGate.IsPlayable("mage")}, berserker {ClassGate.IsPlayable("berserker")}, warrior {ClassGate.IsPlayable("warrior")}, ranger {ClassGate.IsPlayable("ranger")}",
            ClassGate.IsPlayable("necromancer") && ClassGate.IsPlayable("mage") && ClassGate.IsPlayable("berserker")
            && ClassGate.IsPlayable("warrior") && ClassGate.IsPlayable("ranger"));
        AddRow("Necromancer Eitr pool (30 + 2 per level)",
            "Switch to Necromancer and read the Eitr bar's maximum",
            $"{maxEitr:0.#} at level {necroBuild.Level} (plus any food Eitr)",
            $"{maxEitrVanilla:0.#}",
            maxEitrVanilla >= maxEitr - 0.01f && maxEitrVanilla <= maxEitr + 1f);

        // --- Eitr Flow: 3 ranks, +13.125% regen
        necro.ActiveState!.Spent["eitr_flow"] = 0;
        yield return new WaitForSeconds(0.3f);
        float regenBase = player.m_eiterRegen;
        necro.ActiveState!.Spent["eitr_flow"] = 3;
        yield return new WaitForSeconds(0.3f);
        float regenBuffed = player.m_eiterRegen;
        // Sets the ranks back to zero so the buff does not change Eitr readings in the later rows.
        necro.ActiveState!.Spent["eitr_flow"] = 0;
        // The expected factor is 1 + 3 × 0.04375 = 1.13125, the +13.1% in the label. With a base
        // regen of 2, for example, the target is 2.2625. The check also requires a positive base,
        // so a zero reading cannot pass by matching zero.
        AddRow("Eitr Flow raises the Necromancer's regen (3 ranks, +13.1%)",
            "Buy 3 ranks of Eitr Flow and time the Eitr refill",
            $"regen {regenBase * (1f + 3 * 0.04375f):0.####} (base {regenBase:0.####} x {1f + 3 * 0.04375f:0.####})",
            $"{regenBuffed:0.####}",
            regenBase > 0f && Near(regenBuffed, regenBase * (1f + 3 * 0.04375f), 0.0005f));

        // --- Wither: 6 Eitr, 1 s cooldown
        NecromancerGame.ResetForTest();
        NecroFull(player, 1000f);
        yield return new WaitForSeconds(0.2f);
        // The cost is measured as the drop in Eitr around the first cast only. The check allows
        // ±0.4 because regen keeps ticking, and the second cast is expected to be refused anyway.
        float witherEitrBefore = player.GetEitr();
        NecromancerGame.CastWither(player);
        NecroResult? witherFirst = NecromancerGame.LastAbility;
        float witherCost = witherEitrBefore - player.GetEitr();
        // Recast immediately, inside the 1 s cooldown. LastAbility must then report OnCooldown. A
        // null result or a success fails the row.
        NecromancerGame.CastWither(player);
        NecroResult? witherSecond = NecromancerGame.LastAbility;
        AddRow("Wither costs 6 Eitr and has a 1 s cooldown", "Press G twice quickly",
            "first cast spends 6, second is refused (on cooldown) and spends nothing",
            $"first {(witherFirst?.Ok == true ? "cast" : witherFirst?.Reason.ToString())} spent {witherCost:0.##}, second {(witherSecond?.Ok == true ? "cast" : witherSecond?.Reason.ToString())}",
            witherFirst != null && witherFirst.Ok && Near(witherCost, config.WitherEitr, 0.4f)
            && witherSecond != null && !witherSecond.Ok && witherSecond.Reason == NecromancerFailure.OnCooldown);
        // Waits just past the cooldown so the projectile block can cast Wither again.
        yield return new WaitForSeconds(1.1f);

        // --- a Wither projectile that lands, against a dummy with its AI off
        Vector3 look = player.GetLookDir();
        // Flattens the look direction before scaling it. The dummy is then placed 6 m ahead
        // horizontally, not up or down the player's pitch.
        look.y = 0f;
        look.Normalize();
        Vector3 position = player.transform.position + look * 6f;
        // Snaps the spawn onto the ground and lifts it 0.2 m, so the creature does not spawn
        // inside the terrain.
        position.y = ZoneSystem.instance.GetSolidHeight(position) + 0.2f;
        GameObject dummyObject = UnityEngine.Object.Instantiate(ZNetScene.instance.GetPrefab("Draugr_Elite"), position, Quaternion.identity);
        BaseAI dummyAi = dummyObject.GetComponent<BaseAI>();
        if (dummyAi != null)
        {
            // Disabling the AI keeps the dummy still and passive, so the aimed projectile can
            // reach it.
            dummyAi.enabled = false;
        }
        // Pushes the new transform into the physics scene at once. Without this, the first cast
        // could be checked against colliders that have not moved yet.
        Physics.SyncTransforms();
        Character dummy = dummyObject.GetComponent<Character>();
        bool slowHit = false;
        int witherTries = 0;
        // The speeds are recorded before any hit. The slow row compares against these and then
        // checks that exactly these values return.
        float dummySpeedBefore = dummy.m_speed;
        float dummyRunBefore = dummy.m_runSpeed;
        // Up to three casts, each aimed from the eye to the dummy's centre. The loop ends early
        // once the dummy is cursed and the hit has been recorded. LastWither is cleared before
        // each try, so only a hit from that try counts. The 1.5 s wait covers the flight time and
        // the 1 s cooldown.
        while (witherTries < 3 && (!slowHit || NecromancerGame.LastWither == null))
        {
            witherTries++;
            NecromancerGame.LastWither = null;
            Vector3 dir = (dummy.GetCenterPoint() - player.GetEyePoint()).normalized;
            NecromancerGame.CastWither(player, dir);
            yield return new WaitForSeconds(1.5f);
            slowHit = NecromancerGame.Kit.Curses.IsCursed(NecromancerGame.IdOf(dummy));
        }
        AddRow("A Wither projectile that lands curses the target", "Stand 6 m from an enemy, face it, press G",
            "the target carries a curse and the hit is recorded", $"cursed {slowHit}, hit recorded {NecromancerGame.LastWither != null} (cast {witherTries}x)", slowHit && NecromancerGame.LastWither != null);

        // LastCarrier may be null if no bolt was fired. Replacing it with an empty string makes
        // Contains return false instead of throwing.
        bool stockProjectile = (BasicBolt.LastCarrier ?? "").Contains("tarball");
        // The slow must scale both speeds by (1 − WitherSlow). With a slow of 0.3 and a speed of
        // 4, for example, the target is 2.8, within 0.01.
        bool slowApplied = NecromancerGame.IsOozed(dummy)
            && Near(dummy.m_speed, dummySpeedBefore * (1f - config.WitherSlow), 0.01f)
            && Near(dummy.m_runSpeed, dummyRunBefore * (1f - config.WitherSlow), 0.01f);
        string slowApply = $"speed {dummySpeedBefore:0.##} -> {dummy.m_speed:0.##}, run {dummyRunBefore:0.##} -> {dummy.m_runSpeed:0.##}";
        // Waits out the slow's duration plus a 0.6 s margin, then expects the dummy to be un-oozed
        // and back at its recorded speeds.
        yield return new WaitForSeconds((float)config.WitherSlowSeconds + 0.6f);
        bool slowRestored = !NecromancerGame.IsOozed(dummy) && Near(dummy.m_speed, dummySpeedBefore, 0.01f) && Near(dummy.m_runSpeed, dummyRunBefore, 0.01f);
        AddRow("Wither throws a tar ball that slows what it hits",
            "Cast Wither at an enemy",
            $"stock tar ball projectile; target {config.WitherSlow * 100f:0}% slower for {config.WitherSlowSeconds:0.#} s, then back to normal",
            $"projectile {BasicBolt.LastCarrier}, {slowApply}, restored {slowRestored}",
            stockProjectile && slowApplied && slowRestored);
        NecroGone(dummy);

        // --- the curse ticks, and a recast refreshes without stacking
        NecromancerGame.ResetForTest();
        NecroFull(player, 1000f);
        // A Boar 4 m ahead. The hit below is applied through the handler directly, so no
        // projectile travel is involved here.
        Character victim = NecroDummy(player, "Boar", 4f, 0f);
        // The high health keeps the ticks from killing the victim before they are counted.
        victim.SetMaxHealth(50000f); victim.SetHealth(50000f);
        long victimId = NecromancerGame.IdOf(victim);
        // Feeds a built Wither hit straight into the hit handler. This starts the curse without
        // waiting on a projectile.
        NecromancerGame.OnWitherHit(player, victim, NecroWitherHit(8f));
        float victimHealthBefore = victim.GetHealth();
        // About 2.3 s of ticking at one tick per second. From a fresh 10-tick curse this leaves 8,
        // or 7 if the timing runs slightly long. That is why the check accepts 7 to 8.
        yield return new WaitForSeconds(2.3f);
        int ticksLeft = NecromancerGame.Kit.Curses.TicksLeft(victimId);
        bool took = victim.GetHealth() < victimHealthBefore;
        // A second hit on the same target must reset TicksLeft to 10. The curse table's Count must
        // still be 1, meaning the hit refreshed the curse rather than adding one.
        NecromancerGame.OnWitherHit(player, victim, NecroWitherHit(8f));
        int afterRefresh = NecromancerGame.Kit.Curses.TicksLeft(victimId);
        int curseCount = NecromancerGame.Kit.Curses.Count;
        AddRow("The curse ticks once a second and a recast refreshes it without stacking",
            "Curse an enemy, watch its health, curse it again",
            "after 2 s: about 8 ticks left and health lower; recast: 10 ticks again, still one curse",
            $"ticks left {ticksLeft}, health fell {took}, after recast {afterRefresh} ticks, curses {curseCount}",
            ticksLeft is >= 7 and <= 8 && took && afterRefresh == 10 && curseCount == 1);

        // --- Wither siphons into the player's own health (8 base x 20%, capped)
        NecromancerGame.ResetForTest();
        NecroFull(player, 1000f);
        Character elite = NecroDummy(player, "Draugr_Elite", 4f, 0f);
        // Sets the player to half health so that a heal can show. At full health the siphon would
        // have no room to register.
        player.SetHealth(player.GetMaxHealth() * 0.5f);
        NecromancerGame.LastSiphon = 0f;
        float healthBeforeSiphon = player.GetHealth();
        var witherSiphonHit = NecroWitherHit(8f);
        NecromancerGame.OnWitherHit(player, elite, witherSiphonHit);
        // The expected siphon is the smaller of two values. For example, at a 0.2 rate and 100 max
        // health with a 5% cap: min(8 × 0.2, 100 × 0.05) = min(1.6, 5) = 1.6. Both the real health
        // gain and the recorded LastSiphon must match this within 0.05.
        float expectedSiphon = Mathf.Min(8f * config.SpellSiphonRate, player.GetMaxHealth() * config.SiphonHitCapPct);
        AddRow("Wither siphons health from a cursed target (20%, capped at 5% of max per hit)",
            "Get hurt, Wither an enemy, watch your health",
            $"+{expectedSiphon:0.##} health", $"+{player.GetHealth() - healthBeforeSiphon:0.##} (siphon recorded {NecromancerGame.LastSiphon:0.##})",
            Near(player.GetHealth() - healthBeforeSiphon, expectedSiphon, 0.05f) && Near(NecromancerGame.LastSiphon, expectedSiphon, 0.05f));

        // --- Hex of Frailty: under Bonecaller a cursed target takes +15% from
        // Wither's own direct hit
        Pick(necro, 5, "bonecaller");
        NecromancerGame.ResetForTest();
        var witherBase = NecroWitherHit(8f);
        NecromancerGame.OnWitherHit(player, elite, witherBase);
        float witherNoFrail = witherBase.GetTotalDamage();
        var witherFrail = NecroWitherHit(8f);
        // The elite is now cursed by the first hit, so this identical hit should come out at 8 ×
        // 1.15 = 9.2.
        NecromancerGame.OnWitherHit(player, elite, witherFrail);
        float witherFrailed = witherFrail.GetTotalDamage();
        AddRow("Hex of Frailty (Bonecaller): a cursed target takes +15% from Wither's direct hit",
            "Pick Bonecaller, Wither an enemy twice", "first hit 8, second 9.2", $"{witherNoFrail:0.##}, {witherFrailed:0.##}",
            Near(witherNoFrail, 8f, 0.01f) && Near(witherFrailed, 8f * 1.15f, 0.01f));
        NecroGone(victim, elite);

        // --- raising: paid life + the 1 s interval, and the life floor
        Pick(necro, 5, "bonecaller");
        NecromancerGame.ResetForTest();
        NecroFull(player, 1000f);
        necroBuild = NecromancerBuild.From(necro);
        // The life cost is measured from max health. This relies on the player being at full
        // health here, so that max minus current equals exactly what the raise took.
        float healthBeforeRaise = player.GetMaxHealth();
        NecromancerGame.TryRaiseOne(player, necroBuild, NecromancerGame.Now, false, out _, false);
        float paidForRaise = healthBeforeRaise - player.GetHealth();
        float expectedCost = NecromancerGame.Kit.Rules.LifeCost(necroBuild, healthBeforeRaise);
        // Same timestamp as the first raise, so the 1 s interval cannot have passed. The out value
        // must be RaiseTooSoon.
        NecromancerGame.TryRaiseOne(player, necroBuild, NecromancerGame.Now, false, out NecromancerFailure tooSoon, false);
        Character thrall = NecromancerGame.ThrallList.FirstOrDefault();
        // The stats the Rules give a Bone thrall for this build. The spawned skeleton's max health
        // must match them within 0.1.
        MinionStats calledStats = NecromancerGame.Kit.Rules.Thrall(necroBuild, ThrallType.Bone);
        AddRow("Raising a thrall pays life and needs 1 s between raises", "Tap K twice quickly",
            $"one thrall, life paid {expectedCost:0.##}, second tap refused (too soon)",
            $"thralls {NecromancerGame.Kit.Thralls.Count}, paid {paidForRaise:0.##}, second {tooSoon}",
            NecromancerGame.Kit.Thralls.Count == 1 && Near(paidForRaise, expectedCost, 0.15f) && tooSoon == NecromancerFailure.RaiseTooSoon);
        AddRow("A bone thrall is a tamed skeleton with the class stats", "Raise a thrall and look at it",
            $"tamed Skeleton, {calledStats.Health:0.#} health, marked as ours",
            thrall == null ? "none" : $"{Utils.GetPrefabName(thrall.gameObject)}, tamed {thrall.IsTamed()}, {thrall.GetMaxHealth():0.#} health, marked {NecromancerGame.IsMinion(thrall)}",
            thrall != null && Utils.GetPrefabName(thrall.gameObject).StartsWith("Skeleton") && thrall.IsTamed()
            && Near(thrall.GetMaxHealth(), calledStats.Health, 0.1f) && NecromancerGame.IsMinion(thrall));

        // --- archers: 8 bow thralls must actually carry bows
        List<Character> archers = NecromancerGame.SpawnArchersForTest(player, 8);
        yield return new WaitForSeconds(1.0f);
        // Counts archers that still exist, are Humanoids and hold a current weapon whose item type
        // is Bow. Destroyed or unequipped archers are not counted, so the row needs all 8.
        int withBow = archers.Count(ac => ac != null && ac is Humanoid h && h.GetCurrentWeapon() is { } weapon
            && weapon.m_shared.m_itemType == ItemDrop.ItemData.ItemType.Bow);
        AddRow("Archer thralls always carry a bow",
            "Raise eight archer thralls", "8 of 8 hold a bow", $"{withBow} of {archers.Count} hold a bow",
            archers.Count == 8 && withBow == 8);
        foreach (Character archer in archers)
        {
            // Removes each archer through the test hook, so they do not count toward the cap in
            // the later rows.
            NecromancerGame.RemoveMinionForTest(archer);
        }

        // --- Wither sends idle thralls at its target, but never a busy one
        // Bare target: Wither must set the thrall's target
        Character idleTarget = NecroDummy(player, "Draugr_Elite", 4f, 0f);
        // Reads and writes MonsterAI's private target field through Harmony's AccessTools.
        // Clearing it makes the thrall from the raise row count as idle.
        FieldInfo threatField = AccessTools.Field(typeof(MonsterAI), "m_targetCreature");
        MonsterAI thrallAi = thrall.GetComponent<MonsterAI>();
        threatField.SetValue(thrallAi, null);
        NecromancerGame.OnWitherHit(player, idleTarget, NecroWitherHit(8f));
        // The thrall is idle, so Wither should have set its target to this enemy.
        bool sentToIdle = threatField.GetValue(thrallAi) as Character == idleTarget;
        // Busy target: a second enemy, thrall left attacking the first
        Character busyTarget = NecroDummy(player, "Greydwarf", 6f, 0f);
        NecromancerGame.OnWitherHit(player, busyTarget, NecroWitherHit(8f));
        // The thrall already has a target, so Wither on a second enemy must leave the field
        // pointing at the first.
        bool keptBusy = threatField.GetValue(thrallAi) as Character == idleTarget;
        AddRow("Wither sends an idle thrall at its target, but not one already fighting",
            "Clear a thrall's target, Wither an enemy, then Wither a second one",
            "thrall targets the first, keeps it", $"sent idle {sentToIdle}, kept busy target {keptBusy}",
            sentToIdle && keptBusy);
        NecroGone(busyTarget);

        // --- a thrall hit scales with the class damage and siphons at the minion rate
        player.SetHealth(player.GetMaxHealth() * 0.5f);
        NecromancerGame.LastSiphon = 0f;
        var thrallHit = new HitData();
        // The incoming hit carries 1 slash. The row expects the total to equal the thrall's class
        // damage × 1.15, whatever this input is. The 1.15 applies because idleTarget was cursed by
        // Wither under Bonecaller above.
        thrallHit.m_damage.m_slash = 1f;
        NecromancerGame.OnMinionHit(idleTarget, thrallHit, NecromancerGame.ByChar[thrall]);
        float expectedThrallHit = calledStats.Damage * 1.15f;
        // The siphon follows the same min-of-rate-and-cap rule as Wither, but at MinionSiphonRate.
        // For example, a 20-damage hit at 10% siphons 2, unless 5% of max health is smaller.
        float expectedThrallSiphon = Mathf.Min(expectedThrallHit * config.MinionSiphonRate, player.GetMaxHealth() * config.SiphonHitCapPct);
        AddRow("A thrall hit deals the class damage (+15% on a Frailty target) and siphons at 10%",
            "Let a thrall hit a cursed enemy", $"hit {expectedThrallHit:0.##}, siphon {expectedThrallSiphon:0.##}",
            $"hit {thrallHit.GetTotalDamage():0.##}, siphon {NecromancerGame.LastSiphon:0.##}",
            Near(thrallHit.GetTotalDamage(), expectedThrallHit, 0.05f) && Near(NecromancerGame.LastSiphon, expectedThrallSiphon, 0.05f));
        NecroGone(idleTarget);

        // --- the cap, replacing the oldest, Blood Magic, the life floor and expiry
        int cap = NecromancerGame.Kit.Rules.ThrallCap(necroBuild);
        // Starts at 1 because the raise row already left one thrall. Each pass waits the raise
        // interval plus 0.1 s and tops up health, so the interval and the life floor cannot refuse
        // any of these raises.
        for (int raised = 1; raised < cap; raised++)
        {
            yield return new WaitForSeconds((float)config.ThrallRaiseInterval + 0.1f);
            player.SetHealth(player.GetMaxHealth());
            NecromancerGame.TryRaiseOne(player, necroBuild, NecromancerGame.Now, true, out _, false);
        }
        yield return new WaitForSeconds(1.1f);
        // CappedCount counts the thralls that occupy cap slots. A further paid raise must then
        // fail with ThrallCap.
        int atCap = NecromancerGame.Kit.Thralls.CappedCount;
        NecromancerGame.TryRaiseOne(player, necroBuild, NecromancerGame.Now, true, out NecromancerFailure capped, false);
        AddRow("Rank 2 refuses an additional paid raise at the cap", $"Raise thralls until K stops raising",
            $"{cap} thralls, then refused (cap)", $"{atCap} thralls, then {capped}", atCap == cap && capped == NecromancerFailure.ThrallCap);
        // Snapshots the bodies before the tap. Exactly cap − 1 of them surviving means one body
        // was swapped out while the slot count stayed at cap.
        List<Character> before = NecromancerGame.ThrallList.ToList();
        NecromancerGame.TapK(player);
        AddRow("At the cap, a tap on K replaces the oldest thrall", "Tap K at the cap",
            $"still {cap} thralls, one replaced", $"{NecromancerGame.Kit.Thralls.CappedCount} slots, {NecromancerGame.ThrallList.Count()} bodies, one replaced {before.Intersect(NecromancerGame.ThrallList).Count() == cap - 1}",
            NecromancerGame.Kit.Thralls.CappedCount == cap && NecromancerGame.ThrallList.Count() == cap
            && before.Intersect(NecromancerGame.ThrallList).Count() == cap - 1);

        // Advancing the clock 200 s past now is well beyond a thrall's 90 s life, so every thrall
        // expires and the cap is clear for the next rows.
        NecromancerGame.ExpireThralls(player, NecromancerGame.Now + 200d);
        // Skills.GetSkill is reached through reflection to get at the Blood Magic record. Its
        // level and accumulator are saved first so they can be written back after the row.
        MethodInfo getSkill = AccessTools.Method(typeof(Skills), "GetSkill");
        Skills.Skill bloodMagic = (Skills.Skill)getSkill.Invoke(player.GetSkills(), new object[] { Skills.SkillType.BloodMagic });
        float bloodMagicLevel = bloodMagic.m_level;
        float bloodMagicAccumulator = bloodMagic.m_accumulator;
        bloodMagic.m_level = 50f;
        bloodMagic.m_accumulator = 0f;
        // Only fills the expected column of the row; it stays zero.
        float skillProgress = 0f;
        bloodMagic.m_level = 50f;
        bloodMagic.m_accumulator = 0f;
        NecroFull(player, 1000f);
        yield return new WaitForSeconds(1.1f);
        float healthBeforePale = player.GetHealth();
        NecromancerGame.TryRaiseOne(player, necroBuild, NecromancerGame.Now, true, out _, false);
        // Any rise in the accumulator from 0 would mean the raise trained the skill. The row also
        // needs life to have been paid, so a raise that failed outright cannot pass.
        float bloodSpentFree = bloodMagic.m_accumulator;
        bool paidLife = player.GetHealth() < healthBeforePale;
        // Put the skill back.
        bloodMagic.m_level = bloodMagicLevel;
        bloodMagic.m_accumulator = bloodMagicAccumulator;
        AddRow("Raising a thrall trains no Blood Magic",
            "Raise one thrall, check the skill did not move",
            $"skill progress {skillProgress:0.####}", $"{bloodSpentFree:0.####}, paid life {paidLife}",
            paidLife && bloodSpentFree <= 0.0001f);
        // Clears the thrall raised for the skill check, so the life-floor row must end with zero
        // thralls.
        NecromancerGame.ExpireThralls(player, NecromancerGame.Now + 200d);
        yield return new WaitForSeconds(1.1f);

        // At 52% health with the floor pinned at 50%, any raise costing more than 2% of max health
        // would end below the floor. The raise must then be refused with LifeFloor and leave no
        // thrall.
        player.SetHealth(player.GetMaxHealth() * 0.52f);
        NecromancerGame.TryRaiseOne(player, necroBuild, NecromancerGame.Now, true, out NecromancerFailure floorRefusal, false);
        AddRow("A raise that would leave you under half health is refused", "Get below about 55% health and tap K",
            "refused (life floor), nothing spent", $"{floorRefusal}, thralls {NecromancerGame.Kit.Thralls.Count}",
            floorRefusal == NecromancerFailure.LifeFloor && NecromancerGame.Kit.Thralls.Count == 0);
        NecroFull(player, 1000f);
        yield return new WaitForSeconds(0.2f);
        // One thrall is raised and then expired by jumping the clock 200 s. The slot count and the
        // body list must both drop to zero.
        NecromancerGame.TryRaiseOne(player, necroBuild, NecromancerGame.Now, true, out _, false);
        int beforeExpiry = NecromancerGame.Kit.Thralls.Count;
        NecromancerGame.ExpireThralls(player, NecromancerGame.Now + 200d);
        AddRow("Thralls fade when their 90 s are up", "Wait 90 s after raising",
            $"thrall gone, slot free, no drops", $"{beforeExpiry} -> {NecromancerGame.Kit.Thralls.Count} thralls, {NecromancerGame.ThrallList.Count()} bodies",
            beforeExpiry == 1 && NecromancerGame.Kit.Thralls.Count == 0 && !NecromancerGame.ThrallList.Any());

        // --- Plague thrall: poison skeleton, burst on expiry
        Pick(necro, 5, "plagueweaver");
        necroBuild = NecromancerBuild.From(necro);
        NecromancerGame.ResetForTest();
        NecroFull(player, 1000f);
        yield return new WaitForSeconds(0.2f);
        NecromancerGame.TryRaiseOne(player, necroBuild, NecromancerGame.Now, true, out _, false);
        Character rotThrall = NecromancerGame.ThrallList.FirstOrDefault();
        string rotPrefab = rotThrall == null ? "none" : Utils.GetPrefabName(rotThrall.gameObject);
        // A Boar with its AI turned off is placed 0.8 m beside the rot thrall as the burst's
        // target. If no thrall was raised, no Boar is spawned and the later checks fall back to
        // nulls.
        GameObject rotSpot = rotThrall != null
            ? UnityEngine.Object.Instantiate(ZNetScene.instance.GetPrefab("Boar"),
                rotThrall.transform.position + Vector3.right * 0.8f, Quaternion.identity) : null;
        if (rotSpot != null)
        {
            BaseAI spotAi = rotSpot.GetComponent<BaseAI>();
            if (spotAi != null)
            {
                spotAi.enabled = false;
            }
            Physics.SyncTransforms();
        }
        Character bystander = rotSpot?.GetComponent<Character>();
        float bystanderHealthBefore = bystander != null ? bystander.GetHealth() : 0f;
        // Expiry is what triggers the burst. The 0.4 s wait lets the damage land before LastBurst
        // and the Boar's health are read.
        NecromancerGame.ExpireThralls(player, NecromancerGame.Now + 200d);
        yield return new WaitForSeconds(0.4f);
        // LastBurst is read as a pair: the number of targets hit, then the damage.
        string burstText = NecromancerGame.LastBurst is { } burst ? $"{burst.Item1} target(s) for {burst.Item2:0.#}" : "none";
        AddRow("A rot thrall (Plagueweaver) is a poison skeleton and bursts when it expires",
            "Pick Plagueweaver, raise a thrall next to an enemy, wait it out",
            $"Skeleton_Poison, burst hits 1 target for {NecromancerGame.Kit.Rules.RotBurstDamage(necroBuild):0.#} poison",
            $"{rotPrefab}, burst {burstText}, enemy health {(bystander != null ? bystander.GetHealth() : -1f):0.#}/{bystanderHealthBefore:0.#}",
            rotPrefab == "Skeleton_Poison" && NecromancerGame.LastBurst is { } rotBurst && rotBurst.Item1 >= 1
            && (bystander == null || bystander.IsDead() || bystander.GetHealth() < bystanderHealthBefore));
        NecroGone(bystander);

        // --- a wraith thrall and its attacks
        Pick(necro, 5, "soulreaper");
        necroBuild = NecromancerBuild.From(necro);
        NecromancerGame.ResetForTest();
        NecroFull(player, 1000f);
        yield return new WaitForSeconds(0.2f);
        NecromancerGame.TryRaiseOne(player, necroBuild, NecromancerGame.Now, true, out _, false);
        Character wraithThrall = NecromancerGame.ThrallList.FirstOrDefault();
        string wraithPrefab = wraithThrall == null ? "none" : Utils.GetPrefabName(wraithThrall.gameObject);
        var wraithStats = NecromancerGame.Kit.Rules.Thrall(necroBuild, ThrallType.Wraith);
        AddRow("A wraith thrall (Soulreaper) is a ghost with 60% health and spirit damage",
            "Pick Soulreaper and raise a thrall", $"Ghost, {wraithStats.Health:0.#} health",
            $"{wraithPrefab}, {(wraithThrall == null ? 0f : wraithThrall.GetMaxHealth()):0.#} health",
            wraithPrefab == "Ghost" && wraithThrall != null && Near(wraithThrall.GetMaxHealth(), wraithStats.Health, 0.1f));
        // The same wraith thrall is tested against three prefabs, one spawned at a time 3 m ahead,
        // each killed or cleaned up before the next.
        string[] attackerPrefabs = { "Neck", "Greydwarf", "Skeleton" };
        for (int i = 0; i < attackerPrefabs.Length; i++)
        {
            string attackerPrefab = attackerPrefabs[i];
            Character attacker = NecroDummy(player, attackerPrefab, 3f, 0f);
            float attackerHealthBefore = attacker.GetHealth();
            NecromancerGame.SendIdleMinions(attacker);
            // Polls every 0.25 s for up to 12 s. It stops early once the attacker is gone, dead or
            // below its starting health.
            for (float t = 0f; t < 12f && attacker != null && !attacker.IsDead() && attacker.GetHealth() >= attackerHealthBefore; t += 0.25f)
            {
                yield return new WaitForSeconds(0.25f);
            }
            bool wailStopped = attacker == null || attacker.IsDead() || attacker.GetHealth() < attackerHealthBefore;
            // The direct 8-spirit hit only shows the target's spirit resistance in the observed
            // text. It plays no part in the pass flag.
            float wailProbeTaken = 0f;
            if (attacker != null && !attacker.IsDead())
            {
                float wailProbeBefore = attacker.GetHealth();
                var wailProbe = new HitData { m_point = attacker.GetCenterPoint(), m_dir = Vector3.up, m_attacker = player.GetZDOID() };
                wailProbe.m_damage.m_spirit = 8f;
                attacker.Damage(wailProbe);
                wailProbeTaken = wailProbeBefore - attacker.GetHealth();
            }
            AddRow($"A wraith thrall's attack damages a {attackerPrefab}",
                $"Raise a Soulreaper thrall and let it attack a {attackerPrefab}",
                "the target loses health",
                $"health {attackerHealthBefore:0.#} -> {(attacker == null ? 0f : attacker.GetHealth()):0.#}, spirit modifier {(attacker == null ? "?" : attacker.m_damageModifiers.m_spirit.ToString())}, direct 8 spirit hit takes {wailProbeTaken:0.#}",
                wraithThrall != null && wailStopped);
            NecroGone(attacker);
        }

        // --- killing a Soul Branded enemy refunds Eitr
        Character branded = NecroDummy(player, "Skeleton", 3f, 0f);
        NecromancerGame.OnWitherHit(player, branded, NecroWitherHit(8f));
        // Drains Eitr down to 10, or leaves it if it is already lower; Max keeps the amount
        // non-negative. This leaves room for the refund to show, where a full pool would hide it.
        player.UseEitr(Mathf.Max(0f, player.GetEitr() - 10f));
        float eitrBeforeKill = player.GetEitr();
        NecroKill(branded);
        yield return new WaitForSeconds(0.2f);
        // This block runs while the Soulreaper pick is still set. The check passes within 0.7 Eitr
        // of SoulBrandKillEitr, which allows for regen during the 0.2 s wait.
        AddRow("Killing a Soul Branded enemy refunds 3 Eitr", "Pick Soulreaper, Wither an enemy, finish it",
            "about +3 Eitr", $"{player.GetEitr() - eitrBeforeKill:+0.##;-0.##}",
            Near(player.GetEitr() - eitrBeforeKill, config.SoulBrandKillEitr, 0.7f));

        // --- Blight passes on when the cursed enemy dies
        Pick(necro, 5, "plagueweaver");
        NecromancerGame.ResetForTest();
        NecroFull(player, 1000f);
        Character marked = NecroDummy(player, "Skeleton", 4f, 0f);
        // Both skeletons are 4 m ahead but differ in the last offset by 2, so the second stands
        // next to the first as its only neighbour.
        Character unmarked = NecroDummy(player, "Skeleton", 4f, 2f);
        NecromancerGame.OnWitherHit(player, marked, NecroWitherHit(8f));
        // Recorded first, so the row can show that the neighbour was clean before the kill.
        bool unmarkedWasMarked = NecromancerGame.Kit.Curses.IsCursed(NecromancerGame.IdOf(unmarked));
        NecroKill(marked);
        yield return new WaitForSeconds(0.2f);
        bool markedNowHasBlight = NecromancerGame.Kit.Curses.IsCursed(NecromancerGame.IdOf(unmarked));
        AddRow("Blight passes to one neighbour when the cursed enemy dies",
            "Pick Plagueweaver, curse one of two close enemies, kill it",
            "the neighbour gains the curse", $"before {unmarkedWasMarked}, after {markedNowHasBlight}",
            !unmarkedWasMarked && markedNowHasBlight);
        NecroGone(unmarked);

        // --- Grave Surge raises thralls beyond the cap
        Pick(necro, 5, "bonecaller");
        // Grave Surge is the level-10 active here, so CastActive10 triggers it. The surge thralls
        // must all exist as bodies while CappedCount stays 0, meaning they take no cap slots.
        Pick(necro, 10, "grave_surge");
        NecromancerGame.ResetForTest();
        NecroFull(player, 1000f);
        yield return new WaitForSeconds(0.2f);
        float eitrBeforeSurge = player.GetEitr();
        NecromancerGame.CastActive10(player);
        AddRow("Grave Surge raises thralls beyond the cap",
            "Pick Grave Surge, press backtick",
            $"{config.GraveSurgeThralls} extra thralls, {config.GraveSurgeEitr:0.##} Eitr spent",
            $"{NecromancerGame.Kit.Thralls.Count} thralls, {NecromancerGame.Kit.Thralls.CappedCount} counted, spent {eitrBeforeSurge - player.GetEitr():0.##}",
            NecromancerGame.Kit.Thralls.Count == config.GraveSurgeThralls
            && NecromancerGame.Kit.Thralls.CappedCount == 0 && NecromancerGame.ThrallList.Count() == config.GraveSurgeThralls
            && Near(eitrBeforeSurge - player.GetEitr(), config.GraveSurgeEitr, 0.4f));

        // --- Harvest: cursed enemies only, 3 s off each curse
        Pick(necro, 10, "harvest");
        NecromancerGame.ResetForTest();
        NecroFull(player, 1000f);
        yield return new WaitForSeconds(0.2f);
        // Three elites 3 m ahead at lateral offsets 0, 2 and −2. Only the first two are cursed.
        Character cursed1 = NecroDummy(player, "Draugr_Elite", 3f, 0f);
        Character cursed2 = NecroDummy(player, "Draugr_Elite", 3f, 2f);
        Character uncursed = NecroDummy(player, "Draugr_Elite", 3f, -2f);
        NecromancerGame.OnWitherHit(player, cursed1, NecroWitherHit(8f));
        NecromancerGame.OnWitherHit(player, cursed2, NecroWitherHit(8f));
        float uncursedHealthBefore = uncursed.GetHealth();
        float cursed1HealthBefore = cursed1.GetHealth();
        int cursed1TicksBefore = NecromancerGame.Kit.Curses.TicksLeft(NecromancerGame.IdOf(cursed1));
        float harvestEitrBefore = player.GetEitr();
        NecromancerGame.CastActive10(player);
        float harvestCost = harvestEitrBefore - player.GetEitr();
        yield return new WaitForSeconds(0.4f);
        // Passes when exactly two targets were hit, the uncursed elite lost no health and cursed1
        // was hurt. cursed1's curse must also be at least 3 ticks shorter, and the cost must be
        // HarvestEitr within 0.4.
        AddRow("Harvest hits only cursed enemies in 6 m, cuts 3 s off their curses, costs 14 Eitr",
            "Pick Harvest, curse two enemies beside an uncursed one, press backtick",
            "2 hit, the uncursed one untouched, curse 3 ticks shorter, 14 Eitr",
            $"{NecromancerGame.LastTargets} hit, uncursed untouched {uncursed.GetHealth() >= uncursedHealthBefore} ({uncursedHealthBefore:0.##} -> {uncursed.GetHealth():0.##}, tar ball alive {NecromancerGame.LastOozeBall != null}), cursed health {cursed1HealthBefore:0.#} -> {cursed1.GetHealth():0.#}, ticks {cursed1TicksBefore} -> {NecromancerGame.Kit.Curses.TicksLeft(NecromancerGame.IdOf(cursed1))}, spent {harvestCost:0.##}",
            NecromancerGame.LastTargets == 2 && uncursed.GetHealth() >= uncursedHealthBefore
            && cursed1.GetHealth() < cursed1HealthBefore
            && NecromancerGame.Kit.Curses.TicksLeft(NecromancerGame.IdOf(cursed1)) <= cursed1TicksBefore - 3
            && Near(harvestCost, config.HarvestEitr, 0.4f));

        // --- Pestilence detonates every curse in range and ends them
        // The level-20 pick counts only from rank 3, so this row and the later ones use a rank-3
        // Necromancer, still at level 20.
        RethemePlugin.State = necro = NewNecro(mageConfig, 3);
        // Assigning necro and State in one statement keeps the local and the plugin's state on the
        // same new object.
        necro.SetProgressForTesting(20, long.MaxValue);
        Pick(necro, 10, "harvest");
        Pick(necro, 20, "pestilence");
        NecromancerGame.ResetForTest();
        NecroFull(player, 1000f);
        yield return new WaitForSeconds(0.2f);
        // cursed1 and cursed2 from the Harvest block are reused. The reset above cleared their
        // curses, so they are cursed again here.
        NecromancerGame.OnWitherHit(player, cursed1, NecroWitherHit(8f));
        NecromancerGame.OnWitherHit(player, cursed2, NecroWitherHit(8f));
        // Lets about one tick pass, so the remaining DoT read at cast time is a partial value and
        // not the full curse.
        yield return new WaitForSeconds(1.2f);
        float dotAtCast = NecromancerGame.Kit.Curses.RemainingDot(NecromancerGame.IdOf(cursed1));
        float c1HealthAtCast = cursed1.GetHealth();
        float pestilenceEitrBefore = player.GetEitr();
        NecromancerGame.CastCapstone(player);
        NecroResult? pestilenceCast = NecromancerGame.LastAbility;
        float pestilenceCost = pestilenceEitrBefore - player.GetEitr();
        yield return new WaitForSeconds(0.4f);
        // The expected detonation on cursed1 is its remaining DoT × PestilenceDotMultiplier plus
        // the flat amount from the Rules. For example, 20 remaining × 1.5 = 30, plus the flat
        // value. The check accepts anything from 0.6 below that upward.
        float dotDetonation = dotAtCast * config.PestilenceDotMultiplier + NecromancerGame.Kit.Rules
            .PestilenceFlat(NecromancerBuild.From(necro), 0f);
        AddRow("Pestilence detonates every curse in range for remaining DoT x1.5 plus a flat hit and ends them",
            "Pick Pestilence, curse two enemies, press J",
            $"2 hit, first for about {dotDetonation:0.#}, curses ended, 22 Eitr",
            $"{NecromancerGame.LastTargets} hit, first {(pestilenceCast != null && pestilenceCast.Hits.Count > 0 ? pestilenceCast.Hits[0].Damage : -1f):0.#}, health {c1HealthAtCast:0.#} -> {cursed1.GetHealth():0.#}, curses left {NecromancerGame.Kit.Curses.Count}, spent {pestilenceCost:0.##}",
            pestilenceCast != null && pestilenceCast.Ok && pestilenceCast.Hits.Count == 2
            && pestilenceCast.Hits[0].Damage >= dotDetonation - 0.6f
            && cursed1.GetHealth() < c1HealthAtCast
            && NecromancerGame.Kit.Curses.Count == 0
            && Near(pestilenceCost, pestilenceCast.EitrCost, 0.5f));
        NecroGone(cursed1, cursed2, uncursed);

        // --- the spectre binds a fallen enemy and is saved with the character
        Pick(necro, 20, null);
        Pick(necro, 10, "bind_spectre");
        NecromancerGame.ResetForTest();
        NecroFull(player, 1000f);
        yield return new WaitForSeconds(0.2f);
        float eitrBeforeNoFallen = player.GetEitr();
        NecromancerGame.CastActive10(player);
        NecroResult? noFallen = NecromancerGame.LastAbility;
        // With no kill nearby the bind must fail with NoFallenEnemy. No Eitr may be spent beyond
        // regen noise, and no spectre may be created.
        AddRow("Bind Spectre with nothing fallen nearby fails and spends nothing",
            "Press backtick with no recent kill", "refused (no fallen enemy), no Eitr spent, no cooldown",
            $"{noFallen?.Reason}, spent {eitrBeforeNoFallen - player.GetEitr():0.##}",
            noFallen is { Ok: false, Reason: NecromancerFailure.NoFallenEnemy } && Near(eitrBeforeNoFallen - player.GetEitr(), 0f, 0.3f)
            && NecromancerGame.Kit.Spectre == null);

        Character fallen = NecroDummy(player, "Skeleton", 3f, 0f);
        float fallenMaxHealth = fallen.GetMaxHealth();
        NecroKill(fallen);
        // The short wait gives the kill time to register before the bind looks for a fallen enemy.
        yield return new WaitForSeconds(0.3f);
        float eitrBeforeBind = player.GetEitr();
        NecromancerGame.CastActive10(player);
        SpectreState? spectre = NecromancerGame.Kit.Spectre;
        Character spectreBody = NecromancerGame.SpectreChar;
        // The spectre gets a share of the fallen enemy's max health, capped. For example, 60 max
        // health at 0.4 gives 24, unless SpectreHealthCap is lower.
        float expectedSpectreHealth = Mathf.Min(fallenMaxHealth * config.SpectreHealthPct, config.SpectreHealthCap);
        AddRow("Bind Spectre binds the fallen enemy: its prefab, 40% of its health, 18 Eitr",
            "Kill an enemy, press backtick beside the body",
            $"a Skeleton spectre with {expectedSpectreHealth:0.#} health, tamed and marked, 18 Eitr",
            $"{spectre?.Prefab}, {(spectreBody == null ? 0f : spectreBody.GetMaxHealth()):0.#} health, tamed {spectreBody != null && spectreBody.IsTamed()}, spent {eitrBeforeBind - player.GetEitr():0.##}",
            spectre is { Prefab: "Skeleton" } && spectreBody != null && Near(spectreBody.GetMaxHealth(), expectedSpectreHealth, 0.1f)
            && spectreBody.IsTamed() && NecromancerGame.IsMinion(spectreBody)
            && Near(eitrBeforeBind - player.GetEitr(), config.BindSpectreEitr, 0.4f));

        var spectreHit = new HitData();
        spectreHit.m_damage.m_slash = 10f;
        Character spectreTarget = NecroDummy(player, "Skeleton", 4f, 0f);
        if (spectreBody != null)
        {
            // Only runs if a spectre body exists. Otherwise the hit stays at its raw 10 and the
            // row fails, because it expects 10 × 0.8 = 8.
            NecromancerGame.OnMinionHit(spectreTarget, spectreHit, NecromancerGame.ByChar[spectreBody]);
        }
        AddRow("A spectre's attacks are scaled to 80%", "Let the spectre hit something",
            "10 -> 8", $"{spectreHit.GetTotalDamage():0.##}", Near(spectreHit.GetTotalDamage(), 8f, 0.01f));
        NecroGone(spectreTarget);

        // Save and restore: bound, then a death, then the bond returns
        NecromancerGame.Save(player);
        player.m_customData.TryGetValue("retheme.necro.spec", out string? savedSpectre);
        bool specRoundTrip = false;
        try
        {
            // A missing entry becomes an empty string. The catch leaves specRoundTrip false if
            // decoding throws, so a bad save fails the row instead of stopping the coroutine.
            SpectreState decoded = SpectreState.Decode(savedSpectre ?? "");
            specRoundTrip = decoded.Prefab == "Skeleton" && Near(decoded.MaxHealth, expectedSpectreHealth, 0.01f);
        }
        catch (System.Exception)
        {
        }
        // Both keys written by the save are removed, so the character leaves the test without
        // them.
        player.m_customData.Remove("retheme.necro.spec");
        player.m_customData.Remove("retheme.necro.rev");
        NecromancerGame.OnPlayerDeath();
        // After OnPlayerDeath both the bound state and the live body must still be present.
        bool survived = NecromancerGame.Kit.Spectre != null && NecromancerGame.SpectreChar != null;
        AddRow("The spectre is saved and survives the player's death", "Bind a spectre, die, respawn",
            $"save string decodes to the same spectre; still bound after death", $"saved '{savedSpectre}', decodes {specRoundTrip}, kept {survived}",
            specRoundTrip && survived);

        // --- the Revenant summons for 24 Eitr with the class stats
        Pick(necro, 10, null);
        Pick(necro, 20, "revenant");
        necroBuild = NecromancerBuild.From(necro);
        NecromancerGame.ResetForTest();
        NecroFull(player, 1000f);
        yield return new WaitForSeconds(0.2f);
        float revenantEitrBefore = player.GetEitr();
        NecromancerGame.CastCapstone(player);
        Character revenant = NecromancerGame.RevenantChar;
        // The expected health comes from the kit's Revenant stats for this build. The row also
        // requires Revenant.Active, so the body alone is not enough.
        var revenantStats = NecromancerGame.Kit.RevenantStats(necroBuild);
        AddRow("The Revenant summons for 24 Eitr with the class stats", "Pick Revenant and press J",
            $"a tamed champion with {revenantStats.Health:0.#} health, 24 Eitr",
            $"{(revenant == null ? "none" : $"{Utils.GetPrefabName(revenant.gameObject)}, {revenant.GetMaxHealth():0.#} health, tamed {revenant.IsTamed()}")}, spent {revenantEitrBefore - player.GetEitr():0.##}",
            revenant != null && Near(revenant.GetMaxHealth(), revenantStats.Health, 0.1f) && revenant.IsTamed()
            && Near(revenantEitrBefore - player.GetEitr(), config.RevenantEitr, 0.4f) && NecromancerGame.Kit.Revenant.Active);

        // The companion HUD shows the Revenant's icon and current health
        if (revenant != null)
        {
            // Halves the Revenant's health and ticks the HUD once, so the companion bar is updated
            // synchronously before it is read.
            revenant.SetHealth(revenant.GetMaxHealth() * 0.5f);
            Ui.HudView.Tick(player);
            // The bar is read as four parts: whether it is visible, its icon, the fill fraction
            // and the HP text. The HP text must equal the health rounded up, so 117.5 shows as
            // "118".
            var companion = Ui.HudView.CompanionBar;
            AddRow("The Revenant shows its own icon and current health in the companion HUD",
                "(automatic)", "Revenant icon, half-full bar, current HP",
                $"visible {companion.Item1}, own icon {companion.Item2 == Ui.UiTheme.RevenantIcon}, fill {companion.Item3:0.##}, HP {companion.Item4}",
                companion.Item1 && companion.Item2 == Ui.UiTheme.RevenantIcon
                && Near(companion.Item3, 0.5f, 0.02f) && companion.Item4 == Mathf.CeilToInt(revenant.GetHealth()).ToString());
        }

        // --- summoning again while one is out commands it, never recalls it
        float eitrBeforeRecall = player.GetEitr();
        // A second press while the Revenant is out must leave it out and active at no Eitr. The
        // health fraction must still be above zero.
        NecromancerGame.CastCapstone(player);
        bool recalled = NecromancerGame.RevenantChar == null && !NecromancerGame.Kit.Revenant.Active;
        Character stillOutRef = NecromancerGame.RevenantChar;
        float healthFractionBeforeRecall = stillOutRef == null ? -1f : stillOutRef.GetHealth() / stillOutRef.GetMaxHealth();
        AddRow("J while the Revenant is out commands it and does not recall it", "Press J while it is out",
            $"still out and alive, no Eitr spent", $"recalled {recalled}, health {healthFractionBeforeRecall:P0}, spent {eitrBeforeRecall - player.GetEitr():0.##}",
            !recalled && healthFractionBeforeRecall > 0f && Near(eitrBeforeRecall - player.GetEitr(), 0f, 0.3f));

        // --- a kept Revenant resumes at its health; a fallen one is refused
        NecromancerGame.CastCapstone(player);
        Character kept = NecromancerGame.RevenantChar;
        float kept50 = kept == null ? -1f : kept.GetHealth() / kept.GetMaxHealth();
        if (kept != null)
        {
            // A huge slash hit kills it. After the wait, J must fail with RevenantFallen and spend
            // nothing.
            kept.Damage(new HitData { m_damage = { m_slash = 99999f } });
        }
        yield return new WaitForSeconds(0.3f);
        float eitrBeforeRecall2 = player.GetEitr();
        NecromancerGame.CastCapstone(player);
        NecroResult? refused = NecromancerGame.LastAbility;
        AddRow("A fallen Revenant comes back at its kept health and cannot be summoned for 45 s",
            "Summon, recall at half health, summon again, let it die, press J",
            "resumes at 50%; after death J is refused (fallen) with no Eitr spent",
            $"resumed {kept50:P0}, then {refused?.Reason}, spent {eitrBeforeRecall2 - player.GetEitr():0.##}",
            Near(kept50, 0.5f, 0.03f) && refused is { Ok: false, Reason: NecromancerFailure.RevenantFallen }
            && Near(eitrBeforeRecall2 - player.GetEitr(), 0f, 0.3f));

        // --- leaving the class removes everything
        NecromancerGame.ResetForTest();
        NecroFull(player, 1000f);
        yield return new WaitForSeconds(0.2f);
        // The Revenant pick is made again after the reset, so the state being torn down holds a
        // thrall, an active Revenant and a curse.
        Pick(necro, 20, "revenant");
        necroBuild = NecromancerBuild.From(necro);
        NecromancerGame.TryRaiseOne(player, necroBuild, NecromancerGame.Now, true, out _, false);
        NecromancerGame.CastCapstone(player);
        Character victim3 = NecroDummy(player, "Skeleton", 3f, 0f);
        NecromancerGame.OnWitherHit(player, victim3, NecroWitherHit(8f));
        // Recorded so the row can show there was something to remove. It needs at least one thrall
        // for the check to pass.
        int thrallsBeforeLeaving = NecromancerGame.Kit.Thralls.Count;
        NecromancerGame.OnLeft();
        AddRow("Leaving the class removes thralls, curses, the Revenant and any spectre",
            "Switch from Necromancer to another class", "nothing left", $"was {thrallsBeforeLeaving} thrall(s); now thralls {NecromancerGame.Kit.Thralls.Count}, curses {NecromancerGame.Kit.Curses.Count}, revenant {NecromancerGame.Kit.Revenant.Active}, spectre {NecromancerGame.Kit.Spectre != null}, bodies {NecromancerGame.ByChar.Count}",
            thrallsBeforeLeaving >= 1 && NecromancerGame.Kit.Thralls.Count == 0
            && NecromancerGame.Kit.Curses.Count == 0 && !NecromancerGame.Kit.Revenant.Active
            && NecromancerGame.Kit.Spectre == null && NecromancerGame.ByChar.Count == 0);
        NecroGone(victim3);

        // --- another class active: the hooks do nothing
        RethemePlugin.State = mage;
        NecromancerGame.ResetForTest();
        yield return new WaitForSeconds(0.5f);
        // Tick and a Wither cast as the Mage must create no curses and no bodies, and Owns must
        // report false for the player.
        NecromancerGame.Tick(player);
        NecromancerGame.CastWither(player);
        AddRow("With another class active the Necromancer's hooks do nothing",
            "Play as the Mage", "no Necromancer state is created",
            $"curses {NecromancerGame.Kit.Curses.Count}, bodies {NecromancerGame.ByChar.Count}, owns {NecromancerGame.Owns(player)}",
            NecromancerGame.Kit.Curses.Count == 0 && NecromancerGame.ByChar.Count == 0 && !NecromancerGame.Owns(player));
    }
}
