/*
 * Necromancer test helpers for the partial TestRunner. A setup routine builds a ranked necromancer
 * state, applies default and requested talent picks, buys every mastery upgrade it can, installs
 * the state as RethemePlugin.State and prepares the player. One coroutine checks the Stats tab
 * passive summaries at several levels. Another runs Pestilence-tier scenarios (Deep Curse,
 * Spreading Wither, Death Cloud, Reaping Chain, the curse cap) against AI-disabled dummies and
 * records each result with AddRow. Scenarios share NecromancerGame's static state, so they reset
 * it between runs, and dummies made by NecroDummy are removed through Vanish.
 */
using System;
using System.Collections;
using System.Linq;
using UnityEngine;
using Retheme.Core;
using Retheme.Plugin.Ui;

namespace Retheme.Plugin;

internal sealed partial class TestRunner : MonoBehaviour
{
    /// <summary>
    /// Prepares the test player from a step name whose last character is the rank digit. Default
    /// picks are applied first, then the explicit picks, so an explicit pick at a tier overrides
    /// the default there. Mastery upgrades are bought only after all talents are set.
    /// </summary>
    private void ApplyNecromancerSetup(string step, string picks)
    {
        var player = Player.m_localPlayer;
        var cfg = RethemePlugin.Config;
        NoNaturalSpawns = true;
        ClearPet(); ClearClutter(200f); ClearHostiles(80f);
        foreach (var prefab in new[] { "laugh", "skeleton", "smoke", "blobtar", "tar" })
            Console.instance.TryRunCommand("retheme_prefabs " + prefab, false, false);

        // The step's last character becomes the rank, for example "necro3" gives 3 and "necro6"
        // gives 6, clamped to 5. A non-digit character gives a value outside 0..5 that the clamp
        // pulls back in. The arena rank stops at 4, so "necro6" uses arena 4.
        var rank = Mathf.Clamp(step[^1] - '0', 0, 5);
        var arenaRank = Mathf.Min(rank, 4);
        // Only the exact step "necro6" requests Final Oath.
        var finalOath = step == "necro6";
        var state = NewNecro(cfg, rank);
        // Each default pair is tried in turn; with Final Oath requested, final_oath replaces the
        // tier 50 default. A pick the rank has not opened is logged and skipped, not fatal.
        foreach (var (tier, defaultPick) in NecroDefaults)
            NecroTryPick(state, tier, finalOath && tier == 50 ? "final_oath" : defaultPick);
        // A null picks string counts as empty. Ids may be split by commas or spaces. Each id is
        // matched to the first tier that lists it as an option, and an unknown id only logs a
        // warning.
        foreach (var id in (picks ?? "").Split(new[] { ',', ' ' }, StringSplitOptions.RemoveEmptyEntries))
        {
            var tier = NecromancerCatalog.Tiers.FirstOrDefault(t => t.Options.Contains(id));
            if (tier == null)
            {
                RethemePlugin.Logger.LogWarning($"[test] necromancer pick '{id}' is not an option; ignored");
                continue;
            }
            NecroTryPick(state, tier.Level, id);
        }
        // Keeps the current level and sets the second progress value to long.MaxValue before the
        // mastery purchases below.
        state.SetProgressForTesting(state.Level, long.MaxValue);
        bool topped;
        // Repeats full passes over the upgrade list until a pass buys nothing. An upgrade that
        // only opens after another one is bought is still reached in a later pass. The loop ends
        // only once every purchase attempt in a pass fails.
        do
        {
            topped = false;
            foreach (var up in state.ActiveDefinition.Upgrades)
                if (state.PurchaseMastery(up, true).Ok) { topped = true; }
        }
        while (topped);
        // The new state is published first; after that the game-side necromancer and lich test
        // state is reset and the ultimate cooldown cleared, so nothing from an earlier run
        // remains.
        RethemePlugin.State = state;
        NecromancerGame.ResetForTest();
        NecromancerGame.ResetLichForTest();
        state.ResetUltimateCooldown();
        FeelKit.Give(player, arenaRank);
        player.Heal(player.GetMaxHealth(), false);
        player.AddEitr(1000f);
        // At rank 5, if neither the defaults nor the explicit picks gave an ultimate, Lich Form is
        // forced at tier 50.
        if (!state.HasUltimatePick && rank >= 5)
            NecroTryPick(state, 50, "lich_form");
        Console.instance.TryRunCommand("devcommands", false, false);
        player.SetGodMode(true);

        FeelArenaRank = arenaRank;
        // Picks listed in ascending tier order.
        var picksLabel = from kv in state.ActiveState.Choices.OrderBy(kv => kv.Key) select kv.Value.Replace('_', ' ');
        var ult = state.UltimatePick == "final_oath" ? "Final Oath" : "Lich Form (level 50)";
        var fight = "No enemies yet: stage up, then press F5 and type retheme_arena.";
        // Both conditions are needed: Final Oath must be requested and must actually have been
        // selected. Only then are three enemies spawned and the ultimate cast at once.
        if (finalOath && state.UltimatePick == "final_oath")
        {
            SpawnCluster(player, 3, out _, BerserkerArenas[arenaRank].Item1, 5f);
            NecromancerGame.CastUltimate(player);
            fight = "Final Oath cast at three nearby enemies. To replay, run retheme_arena and retheme_ult_reset, then use the ultimate key.";
        }
        // The summary is shown in the centre of the screen and also written to the log with a
        // "[test]" prefix.
        var line = $"Setup ready ({step}, {BerserkerArenas[arenaRank].Item5}): level {state.Level}, {state.ActiveRankName}, " +
            $"picks: {string.Join(", ", picksLabel)}. {RethemePlugin.KeyLabel(0)} Wither, {RethemePlugin.KeyLabel(2)} Pestilence, " +
            $"K thralls, {RethemePlugin.KeyLabel(4)} {ult}. {fight} " +
            "God mode on (it only stops a death; damage still lands).";
        player.Message(MessageHud.MessageType.Center, line);
        RethemePlugin.Logger.LogInfo("[test] " + line);
    }

    /// <summary>
    /// Passes true as the third argument. A refused pick is logged at info level only, so the setup
    /// carries on with whatever picks succeeded.
    /// </summary>
    private static void NecroTryPick(CharacterState state, int tier, string option)
    {
        if (!state.SelectTalent(tier, option, true).Ok)
            RethemePlugin.Logger.LogInfo(
                $"[test] necromancer pick {option} (tier {tier}) not open at this rank; skipped");
    }

    /// <summary>
    /// Needs the inventory GUI; without it, one failed row is recorded and the coroutine ends. For
    /// each level it sets progress, refreshes the dialog and waits one frame so the UI rebuilds
    /// before it is read. The state is left at level 50 afterwards.
    /// </summary>
    private IEnumerator NecromancerPassiveStats(CharacterState state)
    {
        var gui = InventoryGui.instance;
        if (gui == null)
        {
            AddRow("Necromancer Stats opens", "Open the Stats tab", "dialog built",
                "no inventory GUI", false);
            yield break;
        }
        var inventoryWasVisible = InventoryGui.IsVisible();
        SpellbookDialog.Open(gui);
        SpellbookDialog.SelectTab(3);
        foreach (var level in new[] { 20, 26, 30, 50 })
        {
            state.SetProgressForTesting(level, 0);
            SpellbookDialog.Refresh();
            yield return null;
            var stats = Passives.StatsFor("necromancer");
            // Expected lines come from the same text builder the dialog uses, one per passive stat
            // at that level. Any line not found on screen is listed in the result.
            var expected = stats.Select(stat => NecromancerText.PassiveTotalText(stat, level)).ToArray();
            // The tab counts as present only if the dialog is open, tab 3 is not locked and the
            // "Current level" header matches the level just set.
            var present = SpellbookDialog.IsOpen && !SpellbookDialog.TabLocked(3) &&
                SpellbookDialog.Has($"Current level: {level}");
            // These label and ladder strings are fixed, so each level checks the same text.
            var labels = stats.All(stat => SpellbookDialog.Has(Passives.Name(stat))) &&
                SpellbookDialog.Has("At level 50: +9%") &&
                SpellbookDialog.Has("At level 50: -6% life cost, +6% Siphon rate") &&
                SpellbookDialog.Has("At level 50: +1.5 damage") &&
                SpellbookDialog.Has("+0.25 Routed Damage");
            var missing = expected.Where(line => !SpellbookDialog.Has(line)).ToArray();
            AddRow($"Necromancer Stats shows Core totals at level {level}",
                "Open Stats and read the four summaries and their ladder",
                string.Join(" / ", expected),
                $"open={present}, labels={labels}, missing={string.Join(" / ", missing)}",
                present && labels && missing.Length == 0);
        }
        // The inventory is hidden again only if it was hidden before the test, so the GUI is left
        // as it was found.
        SpellbookDialog.Close();
        if (!inventoryWasVisible)
            gui.Hide();
    }
    /// <summary>
    /// Deactivates each dummy first, so it leaves play at once, then destroys it through the
    /// network scene; null entries are skipped in both steps.
    /// </summary>
    private static void Vanish(params Character[] cs)
    {
        foreach (var c in cs) if (c != null) c.gameObject.SetActive(false);
        NecroGone(cs);
    }
    private IEnumerator NecromancerPestilenceScenarios(Player player)
    {
        // A rank 5 necromancer at level 40 drives every scenario below. Each scenario re-picks
        // only the tiers it changes and resets the game state afterwards.
        var cfg = NecromancerGame.Config; var state = NewNecro(RethemePlugin.Config, 5);
        RethemePlugin.State = state; state.SetProgressForTesting(40, 0);
        Pick(state, 1, "hexer"); Pick(state, 15, "virulence"); Pick(state, 20, "pestilence");
        // Waits one frame after the reset before Deep Curse is picked.
        ClearHostiles(80f); NecromancerGame.ResetForTest(); yield return null;
        Pick(state, 30, "deep_curse");
        var build = NecromancerGame.Build; var dummy = NecroDummy(player, "Draugr_Elite", 3f); var dummyId = NecromancerGame.IdOf(dummy);
        double at = NecromancerGame.Now; float skill = NecromancerGame.Skill(player);
        // A standalone kit is fed the same build, time, target id and skill as the live game. It
        // serves as a reference timeline to compare against the live ticks.
        var kit = new NecromancerKit(cfg); kit.OnWitherHit(build, at, dummyId, 1, skill, true, false);
        NecromancerGame.OnWitherHit(player, dummy, NecroWitherHit(0f));
        // Seed tick = remaining DoT divided by ticks left, plus the routed Hexer tick damage added
        // to every curse tick.
        var hexer = kit.Rules.RoutedCurseTickDamage(build, skill); var h0 = kit.Curses.RemainingDot(dummyId) / kit.Curses.TicksLeft(dummyId) + hexer;
        NecromancerGame.AdvanceCurses(player, build, at + 2.5);
        var h25 = NecromancerGame.LastCurseTickDamage;
        var age5 = kit.AdvanceCurses(at + 2.5).Last().Damage + hexer;
        // Wither is reapplied at 2.5 s on both timelines to test that the curse age, and with it
        // the ramp, survives a refresh.
        NecromancerGame.OnWitherHit(player, dummy, NecroWitherHit(0f)); kit.OnWitherHit(build, at + 2.5, dummyId, 1, skill, true, false);
        NecromancerGame.AdvanceCurses(player, build, at + 5.05); var h5 = NecromancerGame.LastCurseTickDamage;
        var age10 = kit.AdvanceCurses(at + 5.05).Last().Damage + hexer;
        // Passes when live ticks match the reference at 0, 2.5 and 5.05 s within 0.001 and the 5 s
        // tick is larger than the 2.5 s tick.
        AddRow("Deep Curse gains its ramp at five seconds across a refresh", "Compare age 0 seed, 2.5 s tick and 5 s tick", $"{h0:0.###}, {age5:0.###}, {age10:0.###}", $"{h0:0.###}, {h25:0.###}, {h5:0.###}",
            Near(h0, h25, 0.001f) && Near(h25, age5, 0.001f) && Near(h5, age10, 0.001f) && h5 > h25);
        Vanish(dummy); NecromancerGame.ResetForTest();

        Pick(state, 30, "spreading_wither"); build = NecromancerGame.Build; kit = NecromancerGame.Kit;
        // Relative to the primary (3 m ahead), near sits 1 m further on, boundary 2 m to the side,
        // far 3 m to the side and outsideSpan 5 m further ahead.
        var primary = NecroDummy(player, "Draugr_Elite", 3f); var near = NecroDummy(player, "Draugr_Elite", 4f, 0f);
        var boundary = NecroDummy(player, "Draugr_Elite", 3f, 2f); var far = NecroDummy(player, "Draugr_Elite", 3f, -3f);
        var outsideSpan = NecroDummy(player, "Draugr_Elite", 8f); var nearHp = near.GetHealth(); var boundaryHp = boundary.GetHealth();
        at = NecromancerGame.Now; NecromancerGame.OnWitherHit(player, primary, NecroWitherHit(0f));
        // Expected spread DoT is the primary's remaining DoT times the spread factor. Both spread
        // targets must match within 0.05, and their health must not move, which shows the spread
        // did no direct damage.
        var base0 = kit.Curses.RemainingDot(NecromancerGame.IdOf(primary)) * cfg.SpreadingWitherDotFactor;
        var halved = Near(kit.Curses.RemainingDot(NecromancerGame.IdOf(near)), base0, 0.05f) &&
            Near(kit.Curses.RemainingDot(NecromancerGame.IdOf(boundary)), base0, 0.05f);
        var noDirect = Near(near.GetHealth(), nearHp, 0.05f) && Near(boundary.GetHealth(), boundaryHp, 0.05f);
        // Ticking 1.05 s on must still leave exactly three curses, so the spread targets did not
        // pass the curse on a second time.
        NecromancerGame.AdvanceCurses(player, build, at + 1.05);
        AddRow("Wither spreads half strength to two nearby enemies", "Put three dummies inside the spread radius and one outside",
            "source + nearest two, half DoT, no direct damage or next hop",
            $"active {kit.Curses.Count}, half {halved}, no hit {noDirect}", kit.Curses.Count == 3 && halved && noDirect && !IsCursed(far) && !IsCursed(outsideSpan));
        Vanish(primary, near, boundary, far, outsideSpan); NecromancerGame.ResetForTest();

        Pick(state, 40, "death_cloud"); build = NecromancerGame.Build; kit = NecromancerGame.Kit;
        // Two extra dummies start 10 m ahead, outside the cloud. One is moved in before the early
        // pulse and the other only before the pulse at the exact expiry time.
        var primary2 = NecroDummy(player, "Draugr_Elite", 3f); var outside = NecroDummy(player, "Draugr_Elite", 10f); var entrant = NecroDummy(player, "Draugr_Elite", 10f, 4f);
        NecroFull(player); NecromancerGame.OnWitherHit(player, primary2, NecroWitherHit(0f)); NecromancerGame.CastCapstone(player);
        var cloud = NecromancerGame.LastAbility?.Cloud;
        var cursedInside = IsCursed(primary2) && !IsCursed(outside) && NecromancerGame.DeathCloudActive;
        Jump(outside, primary2.transform.position + player.transform.right);
        // A pulse about 1 s into the cloud must curse the dummy that moved in after the cast.
        if (cloud != null) NecromancerGame.PulseDeathCloud(player, build, cloud.ExpiresAt - 2.95);
        var cursedEntrant = IsCursed(outside);
        Jump(entrant, primary2.transform.position - player.transform.right);
        // A pulse at the exact expiry time must not curse the late entrant and must remove the
        // cloud.
        if (cloud != null) NecromancerGame.PulseDeathCloud(player, build, cloud.ExpiresAt);
        AddRow("Death Cloud polls current enemies until four seconds", "Cast with a dummy inside, move a second in for the 1 s pulse and a third in at expiration",
            "inside and entrant cursed, last dummy untouched, cloud removed",
            $"{cursedInside}, {cursedEntrant}, late={IsCursed(entrant)}, active={NecromancerGame.DeathCloudActive}",
            cloud != null && cursedInside && cursedEntrant && !IsCursed(entrant) && !NecromancerGame.DeathCloudActive);
        Vanish(primary2, outside, entrant); NecromancerGame.ResetForTest();

        kit = NecromancerGame.Kit;
        var sA = NecroDummy(player, "Draugr_Elite", 3f); var sB = NecroDummy(player, "Draugr_Elite", 6f);
        var sC = NecroDummy(player, "Draugr_Elite", 9f); var sD = NecroDummy(player, "Draugr_Elite", 12f);
        // Puts sB, sC and sD on the line from the player through sA at 3, 6 and 9 m beyond it. The
        // 50000 health keeps the DoT from killing them mid-test.
        var fwd = sA.transform.position - player.transform.position; fwd.y = 0f; fwd.Normalize();
        Jump(sB, sA.transform.position + fwd * 3f);
        Jump(sC, sA.transform.position + fwd * 6f);
        Jump(sD, sA.transform.position + fwd * 9f);
        foreach (var d in new[] { sA, sB, sC, sD }) { d.SetMaxHealth(50000f); d.SetHealth(50000f); }
        NecroFull(player); NecromancerGame.OnWitherHit(player, sA, NecroWitherHit(0f));
        // The Wither hit on sA may already have spread to sB, so sB's curse is removed to make the
        // cloud the only source of hops.
        var idB = NecromancerGame.IdOf(sB); kit.Curses.Remove(idB);
        // The radius is shrunk only for the cast, so only sA is inside the cloud, and restored at
        // once so later scenarios see the configured value.
        var oldRadius = cfg.DeathCloudRadius; cfg.DeathCloudRadius = 1.5f;
        NecromancerGame.CastCapstone(player);
        cfg.DeathCloudRadius = oldRadius;
        cloud = NecromancerGame.LastAbility?.Cloud;
        if (cloud != null)
        {
            // The cloud start is derived from its expiry; the advances at 1.01, 2.02 and 3.03 s
            // then land just after each one-second hop.
            var cloudStart = cloud.ExpiresAt - cfg.DeathCloudSeconds;
            var aD = kit.Curses.RemainingDot(NecromancerGame.IdOf(sA)) / kit.Curses.TicksLeft(NecromancerGame.IdOf(sA));
            var hx = kit.Rules.RoutedCurseTickDamage(build, NecromancerGame.Skill(player));
            NecromancerGame.AdvanceCurses(player, build, cloudStart + 1.01);
            var hop1 = IsCursed(sB) && !IsCursed(sC);
            var oneCloud = NecromancerGame.LastCurseTickDamage;
            NecromancerGame.AdvanceCurses(player, build, cloudStart + 2.02); var hop2 = IsCursed(sC) && !IsCursed(sD);
            var bDot = kit.Curses.RemainingDot(idB) / kit.Curses.TicksLeft(idB);
            var cDot = kit.Curses.RemainingDot(NecromancerGame.IdOf(sC)) / kit.Curses.TicksLeft(NecromancerGame.IdOf(sC));
            NecromancerGame.TestCurseTickDamage.TryGetValue(idB, out var twoCloud);
            NecromancerGame.AdvanceCurses(player, build, cloudStart + 3.03);
            // Each hop's per-tick DoT must equal the factor times the previous one within 6%. Here
            // sC's DoT is compared with sB's.
            AddRow("Death Cloud spreads for exactly two hops", "Space four dummies 3 m apart, with only the first inside the cloud", "two half-strength hops, no third hop",
                $"first={hop1} ({bDot:0.###}), second={hop2} ({cDot:0.###}), third spread={IsCursed(sD)} [d12 {Vector3.Distance(sB.transform.position, sC.transform.position):0.##}, d01 {Vector3.Distance(sA.transform.position, sB.transform.position):0.##}, d23 {Vector3.Distance(sC.transform.position, sD.transform.position):0.##}, twoDead {sC.IsDead()}, hostilesNearOne {NecromancerGame.Hostiles(sB.transform.position, cfg.SpreadingWitherRadius).Count}]", hop1 && hop2 && !IsCursed(sD) && Near(bDot, aD * cfg.SpreadingWitherDotFactor, aD * 0.06f) && Near(cDot, bDot, bDot * 0.06f));
            // Live tick damage must equal the per-tick DoT plus the routed Hexer damage, and that
            // Hexer part must be positive.
            AddRow("Cloud and propagated ticks use the routed damage", "Compare cloud and half-strength spread with Virulence and the live Hexer route", $"cloud {aD + hx:0.###}, spread {bDot + hx:0.###}", $"cloud {oneCloud:0.###}, spread {twoCloud:0.###}", hx > 0 && Near(oneCloud, aD + hx, 0.02f) && Near(twoCloud, bDot + hx, 0.02f));
        }
        else
        {
            AddRow("Death Cloud spreads for exactly two hops", "Cast with Spreading Wither", "cloud created", "no cloud", false);
        }
        var cloudWasActive = NecromancerGame.DeathCloudActive;
        // Switching class straight after the cast must clear the cloud. The class is switched back
        // so the remaining scenarios run as necromancer.
        var switchOk = ClassSwitch.Switch("mage", true).Ok;
        AddRow("Death Cloud clears on class switch", "Switch immediately after creating a cloud", "cloud removed", $"started={cloudWasActive}, switched={switchOk}, active={NecromancerGame.DeathCloudActive}",
            cloudWasActive && switchOk && !NecromancerGame.DeathCloudActive);
        ClassSwitch.Switch("necromancer", true);
        Vanish(sA, sB, sC, sD); yield return null; NecromancerGame.ResetForTest();

        Pick(state, 30, "deep_curse"); Pick(state, 40, "reaping_chain"); Pick(state, 15, "hunger");
        build = NecromancerGame.Build; kit = NecromancerGame.Kit;
        // Five dummies 3 m ahead at side offsets -2.8, -1.4, 0, 1.4 and 2.8 m. Player health is
        // halved so Siphon healing can be measured.
        var targets = Enumerable.Range(0, 5).Select(i => NecroDummy(player, "Draugr_Elite", 3f, i * 1.4f - 2.8f)).ToArray();
        NecroFull(player); player.SetHealth(player.GetMaxHealth() * 0.5f); at = NecromancerGame.Now;
        // Only the first four are cursed and set to 1 HP; the fifth stays uncursed as the control.
        for (var i = 0; i < 4; i++) { NecromancerGame.OnWitherHit(player, targets[i], NecroWitherHit(0f)); targets[i].SetHealth(1f); }
        var wantXp = targets.Take(4).Sum(KillCredit.XpFor);
        var xp0 = state.ActiveState.ClassXp + state.ActiveState.MasteryXp; var before2 = player.GetHealth();
        NecromancerGame.CastCapstone(player);
        var cast = NecromancerGame.LastAbility;
        // Records when Pestilence would have come off cooldown at cast time. That time, minus now,
        // minus the remaining cooldown, gives the total trim applied.
        var ready = at + kit.CooldownRemaining("pestilence", at);
        var deadline = Time.time + 5f;
        while (Time.time < deadline && targets.Take(4).Any(c => c != null && !c.IsDead())) yield return null;
        yield return new WaitForSeconds(0.3f);
        var reductionWindow = ready - NecromancerGame.Now - kit.CooldownRemaining("pestilence", NecromancerGame.Now);
        var gainedXp = state.ActiveState.ClassXp + state.ActiveState.MasteryXp - xp0;
        var reward = NecromancerGame.LastReaping!;
        // Expects four hits, a 50% refund per kill (four kills make twice the cost in total), a
        // trim of 12 ± 0.5 s and a surviving fifth dummy.
        AddRow("Reaping Chain refunds every qualifying kill and caps total trim", "Detonate four pre-cursed 1 HP dummies; leave a fifth uncursed",
            "4 hits, 50% refund each, 12 s trim, uncursed dummy survives",
            $"hits={cast?.Hits.Count}, total refund={NecromancerGame.ReapingRefundTotal:0.##}, trim={reductionWindow:0.##}",
            cast != null && cast.Ok && cast.Hits.Count == 4 && Near(reward.EitrRefund, cast.EitrCost * 0.5f, 0.05f) && Near(NecromancerGame.ReapingRefundTotal, cast.EitrCost * 2f, 0.05f) && Math.Abs(reductionWindow - 12) < 0.5 && targets[4] != null && !targets[4].IsDead());
        // Gained XP must equal the summed kill credit exactly, so no kill is counted twice. Siphon
        // healing must stay under max health times the window cap, with a 0.01 tolerance.
        AddRow("Reaping kills award XP once and obey the Hunger Siphon cap", "Read XP and shared Siphon healing after the four deaths",
            $"{wantXp} XP and healing within the shared window", $"{gainedXp} XP, heal={NecromancerGame.LastSiphon:0.##}",
            gainedXp == wantXp && NecromancerGame.LastSiphon > 0 && NecromancerGame.LastSiphon <= player.GetMaxHealth() * kit.Rules.SiphonWindowCapPct(build) + 0.01f && player.GetHealth() > before2);
        // Killing the uncursed dummy must leave the last Reaping record equal to the earlier one.
        NecroKill(targets[4]); yield return new WaitForSeconds(0.3f);
        AddRow("Uncursed kills do not trigger Reaping Chain", "Kill the surviving uncursed dummy after the detonation",
            "no additional refund or trim", $"last refund {NecromancerGame.LastReaping!.EitrRefund:0.##}, last trim {NecromancerGame.LastReaping.CooldownTrim:0.##}",
            reward.Equals(NecromancerGame.LastReaping));
        Vanish(targets);
        // Runs the curse cap check under both spread and reaping pairings. Ten dummies stand 3 m
        // ahead at side offsets from -2.5 to 2.0 m, and the curse count must equal the cap
        // exactly.
        foreach (var (spread, reaping) in new[] { ("spreading_wither", "death_cloud"), ("deep_curse", "reaping_chain") })
        {
            NecromancerGame.ResetForTest();
            Pick(state, 30, spread);
            Pick(state, 40, reaping);
            var pool = Enumerable.Range(0, 10).Select(i => NecroDummy(player, "Draugr_Elite", 3f, (i - 5) * 0.5f)).ToArray();
            foreach (var target in pool) NecromancerGame.OnWitherHit(player, target, NecroWitherHit(0f));
            var poolKit = NecromancerGame.Kit;
            AddRow($"The shared curse cap holds with {reaping.Replace('_', ' ')}",
                "Apply Wither to ten eligible enemies",
                $"{cfg.MaxCursedTargets} unique curses",
                $"{poolKit.Curses.Count}", poolKit.Curses.Count == cfg.MaxCursedTargets);
            Vanish(pool);
        }
        NecromancerGame.ResetForTest();
    }

    /// <summary>Fresh necromancer state, promoted the requested number of times.</summary>
    private static CharacterState NewNecro(MageConfig cfg, int promotions)
    {
        // Each promotion is preceded by a grant of (1 << 28) - 1 = 268435455 combat XP, with the
        // trophies supplied by a fake inventory. A final grant follows the last promotion.
        var state = CharacterState.CreateNew(cfg, null);
        state.SwitchClass("necromancer", true);
        var trophies = new FakeInventory(cfg.PromotionTrophies);
        for (var p = 0; p < promotions; p++)
        {
            state.GrantCombatXp((1 << 28) - 1);
            state.Promote(trophies, true);
        }
        state.GrantCombatXp((1 << 28) - 1);
        // A state that ends at rank 2 is set to level 20 with maximum progress.
        if (state.ActiveState.Rank == 2) state.SetProgressForTesting(20, long.MaxValue);
        return state;
    }

    /// <summary>A hostile of the given prefab placed `forward` metres ahead of
    /// the player, optionally offset to the right, just above the ground and
    /// with its AI disabled.</summary>
    private static Character NecroDummy(Player p, string prefab, float forward, float side = 0)
    {
        var pos = p.transform.position + p.transform.forward * forward + p.transform.right * side;
        // Ground height at that point plus 0.2 m, so the dummy does not spawn inside terrain.
        pos.y = ZoneSystem.instance.GetSolidHeight(pos) + 0.2f;
        var go = Instantiate(ZNetScene.instance.GetPrefab(prefab), pos, Quaternion.identity);
        var ai = go.GetComponent<BaseAI>();
        if (ai != null) ai.enabled = false;
        // Syncs transforms so physics queries in the same frame already see the new dummy.
        Physics.SyncTransforms();
        return go.GetComponent<Character>();
    }

    /// <summary>Deals a lethal slash hit.</summary>
    private static void NecroKill(Character c)
    {
        // Null is a no-op. Otherwise a 99999 slash hit at the centre point is applied.
        if (c == null) return;
        var hit = new HitData { m_point = c.GetCenterPoint(), m_dir = Vector3.up };
        hit.m_damage.m_slash = 99999f;
        c.Damage(hit);
    }

    private static void NecroGone(params Character[] cs)
    {
        // Nothing is destroyed when the network scene is gone.
        foreach (var c in cs) if (c != null && ZNetScene.instance != null) ZNetScene.instance.Destroy(c.gameObject);
    }

    private static HitData NecroWitherHit(float damage)
    {
        // Spirit-only hit data; callers here pass 0, so Wither handling runs without direct
        // damage.
        var hit = new HitData();
        hit.m_damage.m_spirit = damage;
        return hit;
    }

    private static void NecroFull(Player p, float eitr = 1000)
    {
        // Restores full health and adds eitr, 1000 by default.
        p.SetHealth(p.GetMaxHealth());
        p.AddEitr(eitr);
    }
}
