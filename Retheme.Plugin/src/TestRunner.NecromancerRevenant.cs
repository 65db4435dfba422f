/*
 * Runs a coroutine of Revenant test scenarios. It picks necromancer nodes on a fresh state and
 * drives the Revenant with explicit simulated times built from `now`. Each scenario records one or
 * more pass/fail rows through AddRow. The locals `build`, `now`, `revenant`, `kit`, `thrall` and
 * `enemy` carry over between scenarios: the Greater, Bonded Host, Warrior and Spectre checks reuse
 * the enemy dummy and some skip ResetForTest. Reordering or removing a block can therefore change
 * what later blocks measure. After every Pick, NecromancerGame.Build is read again, because the
 * cached `build` would otherwise describe the previous selection.
 */
using System;
using System.Collections;
using System.Linq;
using Retheme.Core;
using UnityEngine;
namespace Retheme.Plugin;

internal sealed partial class TestRunner : MonoBehaviour
{
    private IEnumerator NecromancerRevenantScenarios(Player player)
    {
        var config = NecromancerGame.Config;
        // Setting this threshold to 0.35 places the 36% and 34% health checks below on either side
        // of it.
        config.RevenantUltimateHealthThreshold = 0.35f;

        var state = NewNecro(RethemePlugin.Config, 5);
        // The state is installed as the plugin-wide state before any Pick so that the picks below
        // apply to it.
        RethemePlugin.State = state;
        state.SetProgressForTesting(40, 0L);
        Pick(state, 5, "bonecaller");
        Pick(state, 20, "revenant");
        // Hostiles are cleared so that nothing nearby can trigger an ability during the
        // empty-ground tick in the loop.
        ClearHostiles(80f);
        // Waits one frame so the setup takes effect before the first scenario.
        yield return null;

        NecromancerBuild build;
        double now;
        Character revenant;

        // Each minor lineage casts only with a hostile in range, keeps its
        // cooldown through a recall and is weakened against bosses.
        foreach (var (seedName, ability, cooldown) in new[]
        {
            ("revenant_berserker", RevenantMiniAbility.TitanSlam, config.RevenantSlamCooldown),
            ("revenant_warrior", RevenantMiniAbility.ChallengingShout, config.RevenantShoutCooldown)
        })
        {
            // Selects the lineage for this iteration. The iteration then starts from a reset game,
            // so the cast counters begin at zero, which `quietTick` and the later `== 1` and `==
            // 2` checks depend on.
            Pick(state, 30, seedName);
            build = NecromancerGame.Build;
            NecromancerGame.ResetForTest();
            NecroFull(player, 1000f);
            now = NecromancerGame.Now;
            revenant = Raise(player, build, now);
            NecromancerGame.TickRevenant(player, build, now);
            // No hostile exists yet, so a tick at the summon time must not cast.
            var quietTick = NecromancerGame.RevenantAbilityCasts == 0;
            var target = NecroDummy(player, "Draugr_Elite", 2f, 0f);
            PlaceBeforeRevenant(target, revenant, player);
            var before = target.GetHealth();
            // This first tick with a target in range is the cast; Slam proves it by a health drop
            // and Shout by a taunt that still has its full RevenantShoutSeconds at the same time
            // value.
            NecromancerGame.TickRevenant(player, build, now + 0.25);
            var fired = NecromancerGame.LastRevenantAbility == ability
                && NecromancerGame.RevenantAbilityCasts == 1;
            var monster = target.GetComponent<MonsterAI>();
            var connected = ability == RevenantMiniAbility.TitanSlam
                ? target.GetHealth() < before
                : NecromancerGame.RevenantTauntRemaining(monster, now + 0.25)
                    == config.RevenantShoutSeconds;
            // A recall half a second after the cast must remove the body and end the taunt on that
            // same call, not on a later tick.
            NecromancerGame.RecallRevenantForTest(player, build, now + 0.5);
            var cleared = NecromancerGame.RevenantChar == null
                && NecromancerGame.RevenantTauntRemaining(monster, now + 0.5) == 0d;
            // The resummon time sits ten seconds after the recall, yet the cooldown is measured
            // from the cast at now + 0.25.
            revenant = Raise(player, build, now + 10.5);
            PlaceBeforeRevenant(target, revenant, player);
            // This tick lands half a second before the cooldown ends, measured from the cast. For
            // example, with an 8 s cooldown the cast is at 0.25 and this tick at 7.75, so the
            // count must stay at one.
            NecromancerGame.TickRevenant(player, build, now + cooldown - 0.25);
            var heldAcrossRecall = NecromancerGame.RevenantAbilityCasts == 1;

            var boss = NecroDummy(player, "Eikthyr", 6f, 0f);
            // The boss is placed 1.5 m behind the Revenant along the player's facing.
            // SyncTransforms makes the moved transform visible to physics queries before the next
            // tick.
            boss.transform.position = revenant.transform.position - player.transform.forward * 1.5f;
            Physics.SyncTransforms();
            var bossBefore = boss.GetHealth();
            // This tick lands 0.05 s after the cooldown is due, so exactly one more cast is
            // expected, and the boss is in range for it.
            var entryTick = now + cooldown + 0.3;
            NecromancerGame.TickRevenant(player, build, entryTick);
            var castOnEntry = NecromancerGame.RevenantAbilityCasts == 2;
            AddRow($"{ability} fires only in range and keeps its cooldown through recall",
                "Tick on empty ground, bring a hostile within range and recall for ten simulated seconds",
                "no empty cast, one cast on entry, no early cast and a second when due",
                $"empty={quietTick}, fired={fired}, connected={connected}, recalled={cleared}, "
                + $"held={heldAcrossRecall}, due={castOnEntry}",
                quietTick && fired && connected && cleared && heldAcrossRecall && castOnEntry);
            var lineage = NecromancerGame.Kit.RevenantLineage;
            var (damage, stagger, tauntDuration) = lineage.AbilityEffect(ability, false);
            var (boostedDamage, boostedStagger, boostedTauntDuration) = lineage.AbilityEffect(ability, true);
            // The flagged effect must equal the plain effect times RevenantBossFactor for damage,
            // stagger and taunt. Damage and stagger use a 0.05 tolerance and taunt duration uses
            // 0.001 seconds.
            var boostedScaling = Near(boostedStagger, stagger * config.RevenantBossFactor, 0.05f)
                && Near(boostedDamage, damage * config.RevenantBossFactor, 0.05f)
                && Math.Abs(boostedTauntDuration - tauntDuration * config.RevenantBossFactor) < 0.001;
            // The boss check matches the ability: Shout compares the boss's taunt with the flagged
            // duration at the cast time, and Slam only needs a health drop.
            var boostedApplied = ability == RevenantMiniAbility.ChallengingShout
                ? Math.Abs(NecromancerGame.RevenantTauntRemaining(boss.GetComponent<MonsterAI>(), entryTick)
                      - boostedTauntDuration) < 0.001
                : boss.GetHealth() < bossBefore;
            AddRow($"{ability} has the Core boss resistance",
                "Include Eikthyr in the second cast and compare per-target effects",
                $"{config.RevenantBossFactor:P0} stagger, damage and taunt duration where applicable",
                $"boss affected={boostedApplied}, damage x{boostedDamage}, stagger {boostedStagger}, taunt {boostedTauntDuration}s",
                boss.IsBoss() && boostedScaling && boostedApplied);
            // Both dummies are removed so the next lineage starts with no hostile in range.
            NecroGone(target, boss);
        }

        // Berserker is selected again for the last-stand checks.
        Pick(state, 30, "revenant_berserker");
        build = NecromancerGame.Build;
        NecromancerGame.ResetForTest();
        NecroFull(player, 1000f);
        now = NecromancerGame.Now;
        revenant = Raise(player, build, now);
        var maxHealth = revenant.GetMaxHealth();
        // 36% is above the 0.35 threshold set at the start, so this tick must not start the
        // ultimate.
        revenant.SetHealth(maxHealth * 0.36f);
        NecromancerGame.TickRevenant(player, build, now);
        var safeAt36 = NecromancerGame.RevenantUltimateCasts == 0;

        // 34% is below the threshold. The next tick should start Last Stand, and the remaining
        // immunity read at that same time should equal the full RevenantUltimateImmunitySeconds.
        revenant.SetHealth(maxHealth * 0.34f);
        NecromancerGame.TickRevenant(player, build, now + 0.25);
        var revenantLineage = NecromancerGame.Kit.RevenantLineage;
        var triggered = NecromancerGame.LastRevenantUltimate == RevenantMiniUltimate.LastStand
            && Near((float)revenantLineage.ImmunityRemaining(build, now + 0.25),
                (float)config.RevenantUltimateImmunitySeconds, 0.05f);
        // An 8-point hit during immunity must remove almost nothing.
        var blocked = Near(HealthLost(revenant, 8f), 0f, 0.05f);
        // This tick lands exactly when immunity ends. The aura and the immunity clock must both be
        // off, and the cast count must still be one even though health is still 34%.
        NecromancerGame.TickRevenant(player, build,
            now + 0.25 + config.RevenantUltimateImmunitySeconds);
        var expired = !NecromancerGame.RevenantAuraActive
            && !revenantLineage.ImmunityActive(build,
                now + 0.25 + config.RevenantUltimateImmunitySeconds)
            && NecromancerGame.RevenantUltimateCasts == 1;
        AddRow("Mini ultimate starts at 34% but not 36% and has a hard six-second end",
            "Tick at both health values and test the minion-only immunity clock",
            "34% triggers once, hit blocked, aura gone at six seconds",
            $"36% safe={safeAt36}, 34% triggers={triggered}, blocked={blocked}, expired={expired} "
            + $"[max {maxHealth:0.##}, casts {NecromancerGame.RevenantUltimateCasts}, last "
            + $"{NecromancerGame.LastRevenantUltimate}, thr {config.RevenantUltimateHealthThreshold}, "
            + $"immune {revenantLineage.ImmunityRemaining(build, now + 0.25):0.##}, "
            + $"lineage {build.Lineage}]",
            safeAt36 && triggered && blocked && expired);

        // A hit that would cross the threshold is cancelled on the same call,
        // while the player and thralls keep taking damage.
        NecromancerGame.ResetForTest();
        NecroFull(player, 1000f);
        now = NecromancerGame.Now;
        revenant = Raise(player, build, now);
        // A thrall is raised with the Revenant out so the row can show that damage to thralls
        // still lands.
        var raised = NecromancerGame.TryRaiseOne(player, build, now, true, out _, false);
        var thrall = NecromancerGame.ThrallList.FirstOrDefault();
        maxHealth = revenant.GetMaxHealth();
        // Starting from full health, the 49% hit must remove close to its full amount (2%
        // tolerance) without starting the ultimate.
        var lostAt49 = HealthLost(revenant, maxHealth * 0.49f);
        var landed = Near(lostAt49, maxHealth * 0.49f, 0.02f) && NecromancerGame.RevenantUltimateCasts == 0;
        // Health is restored to full so the 51% hit starts from the same point as the 49% hit.
        revenant.SetHealth(maxHealth);
        // The 51% hit must remove nothing and start the ultimate once. The 8-point hit after it
        // must also be blocked, which shows immunity began on that same call.
        var lostAt51 = HealthLost(revenant, maxHealth * 0.51f);
        var lostNext = HealthLost(revenant, 8f);
        var playerLost = HealthLost(player, 5f);
        // With no thrall the loss reads zero, which fails the row's `thrallLost > 0f` check.
        var thrallLost = thrall == null ? 0f : HealthLost(thrall, 5f);
        var cancelled = Near(lostAt51, 0f, 0.05f) && Near(lostNext, 0f, 0.05f)
            && NecromancerGame.RevenantUltimateCasts == 1;
        AddRow("A 51% hit is cancelled on the same call and a 49% hit lands",
            "Apply direct health damage to the Revenant, player and a thrall",
            "one trigger, the Revenant alone is immune",
            $"49% lost={lostAt49:0.##}, 51% lost={lostAt51:0.##}, next={lostNext:0.##}, "
            + $"player={playerLost:0.##}, thrall={thrallLost:0.##}",
            landed && cancelled && raised && playerLost > 0f && thrallLost > 0f);

        // The real-time wait of the immunity span plus 0.1 s is only needed when immunity actually
        // started.
        if (cancelled)
        {
            yield return new WaitForSecondsRealtime((float)config.RevenantUltimateImmunitySeconds + 0.1f);
        }

        // Damage must land again, and the immunity clock must be off at the current game time.
        var damageResumed = HealthLost(revenant, 8f) > 0f
            && !NecromancerGame.Kit.RevenantLineage.ImmunityActive(build, NecromancerGame.Now);
        // The kill time is read before the kill, so the death gate below is measured from this
        // instant.
        var killedAt = NecromancerGame.Now;
        NecroKill(revenant);
        var deadline = Time.time + 4f;
        // Polls for up to four seconds of game time until the body is gone; the loop also stops at
        // the deadline.
        while (NecromancerGame.RevenantChar != null && Time.time < deadline)
        {
            yield return null;
        }

        var kit = NecromancerGame.Kit;
        var readyAt = kit.Revenant.ReadyAt;
        // A summon attempt 0.01 s before ReadyAt must fail with RevenantFallen.
        var early = kit.TryRevenant(build, readyAt - 0.01, 1000f, 1f);
        var furyCleared = !kit.RevenantLineage.ImmunityActive(build, killedAt)
            && Near(kit.RevenantLineage.FuryDamageBonus(build, killedAt), 0f, 0.05f);
        // The gate is compared with RevenantDeathCooldown within 4.1 s. That is slightly more than
        // the polling window, since death may register any time during it.
        AddRow("Damage resumes after immunity and death locks the Revenant for 45 seconds",
            "Wait out immunity then kill the Revenant through vanilla damage",
            "damage lands, body gone, 45 s death gate",
            $"resumed={damageResumed}, gate={readyAt - killedAt:0.##}, early={early.Reason}",
            damageResumed && NecromancerGame.RevenantChar == null
                && Math.Abs(readyAt - killedAt - config.RevenantDeathCooldown) < 4.1
                && furyCleared && !early.Ok && early.Reason == NecromancerFailure.RevenantFallen);

        // Bonded Host extends an existing thrall's lifetime once per arrival.
        Pick(state, 40, "bonded_host");
        // The build is read only after picking Bonded Host at tier 40.
        build = NecromancerGame.Build;
        NecromancerGame.ResetForTest();
        NecroFull(player, 1000f);
        now = NecromancerGame.Now;
        // The thrall is raised before the Revenant exists, so only the arrival at now + 1 can
        // extend its ExpiresAt.
        var firstRaised = NecromancerGame.TryRaiseOne(player, build, now, true, out _, false);
        var bonded = NecromancerGame.Kit.Thralls.Live.FirstOrDefault();
        var bondedBody = NecromancerGame.ThrallList.FirstOrDefault();
        var baseExpiry = bonded?.ExpiresAt ?? 0d;
        Raise(player, build, now + 1d);
        var firstExpiry = bonded?.ExpiresAt ?? 0d;
        // While the Revenant is recalled, the second raise must get no lifetime bonus and must be
        // a different entry from the bonded one.
        NecromancerGame.RecallRevenantForTest(player, build, now + 2d);
        var secondRaised = NecromancerGame.TryRaiseOne(player, build, now + 3d, true, out _, false);
        var recalledRaise = NecromancerGame.Kit.Thralls.Live.LastOrDefault();
        var noBonusWhileRecalled = recalledRaise != null && recalledRaise != bonded
            && recalledRaise.BondedLifetimeBonusSeconds == 0d;
        // Summoning again at now + 4 must leave the first thrall's expiry unchanged, so the bonus
        // applies once per thrall.
        Raise(player, build, now + 4d);
        var secondExpiry = bonded?.ExpiresAt ?? 0d;
        // Expiring at the original deadline must keep the body, and expiring at the extended
        // deadline must remove it. The row compares the extension for exact equality with
        // BondedHostLifetimeBonusSeconds.
        NecromancerGame.ExpireThralls(player, baseExpiry);
        var outlivedBase = bondedBody != null && NecromancerGame.ThrallList.Contains(bondedBody);
        NecromancerGame.ExpireThralls(player, firstExpiry);
        var fadedAtExtension = !NecromancerGame.ThrallList.Contains(bondedBody);
        AddRow("Bonded Host extends an existing thrall once on Revenant arrival",
            "Raise, summon, recall, raise again, then resummon and drive both expiry deadlines",
            $"+{config.BondedHostLifetimeBonusSeconds:0.##} s once, no bonus on the raise while recalled, body fades at its extended deadline",
            $"first extension={firstExpiry - baseExpiry:0.##} s, second extension={secondExpiry - firstExpiry:0.##} s, "
            + $"no bonus while recalled={noBonusWhileRecalled}, expiry verified={outlivedBase && fadedAtExtension}",
            firstRaised && secondRaised && noBonusWhileRecalled
                && firstExpiry == baseExpiry + config.BondedHostLifetimeBonusSeconds
                && secondExpiry == firstExpiry && outlivedBase && fadedAtExtension);

        // Greater Revenant keeps the living body's health fraction.
        Pick(state, 40, null);
        build = NecromancerGame.Build;
        NecromancerGame.ResetForTest();
        NecroFull(player, 1000f);
        now = NecromancerGame.Now;
        revenant = Raise(player, build, now);
        var baseScale = revenant.transform.localScale;
        var lesserMax = revenant.GetMaxHealth();
        // Health is set to 70% of the plain maximum. After the switch, the Greater body must keep
        // that fraction of its own maximum.
        revenant.SetHealth(lesserMax * 0.7f);
        // Greater is picked while the Revenant is alive, and the scale recorded above is the base
        // for the size check.
        Pick(state, 40, "greater_revenant");
        build = NecromancerGame.Build;
        var enemy = NecroDummy(player, "Draugr_Elite", 2f, 0f);
        PlaceBeforeRevenant(enemy, revenant, player);
        // This tick applies the new build, and the Berserker lineage still chosen at tier 30 makes
        // it cast Slam on the enemy.
        NecromancerGame.TickRevenant(player, build, now + 0.25);
        var greaterHit = HitDamage(revenant, enemy);
        var greaterStats = NecromancerGame.Kit.RevenantStats(build);
        // The expected hit is the Greater damage scaled by one plus the last-stand bonus at a 0.7
        // health fraction.
        var expectedHit = greaterStats.Damage
            * (1f + NecromancerGame.Kit.RevenantLineage.LastStandDamageBonus(build, 0.7f));
        AddRow("Greater Revenant preserves health fraction and keeps its lineage",
            "Select Greater while the living Revenant is at 70%, then bring an enemy in range",
            $"Core HP {greaterStats.Health:0.##}, 70%, x{greaterStats.Scale:0.##} size, hit {expectedHit:0.##}, Slam active",
            $"HP {revenant.GetMaxHealth():0.##}, fraction {revenant.GetHealth() / revenant.GetMaxHealth():0.##}, hit {greaterHit:0.##}",
            Near(revenant.GetMaxHealth(), greaterStats.Health, 0.05f)
                && Near(revenant.GetHealth() / greaterStats.Health, 0.7f, 0.05f)
                && Vector3.Distance(revenant.transform.localScale, baseScale * greaterStats.Scale) < 0.01f
                && Near(greaterHit, expectedHit, 0.05f)
                && NecromancerGame.LastRevenantAbility == RevenantMiniAbility.TitanSlam);

        // Bonded Host's damage share lasts only while the Revenant is out.
        Pick(state, 40, "bonded_host");
        build = NecromancerGame.Build;
        kit = NecromancerGame.Kit;
        // Picking Bonded Host without a reset keeps the Greater Revenant alive, and this tick
        // applies the new build to it.
        NecromancerGame.TickRevenant(player, build, now + 0.5);
        NecroFull(player, 1000f);
        var bondedRaised = NecromancerGame.TryRaiseOne(player, build, now + 1d, true, out _, false);
        thrall = NecromancerGame.ThrallList.FirstOrDefault();
        var bondedThrall = kit.Thralls.Live.FirstOrDefault();
        var bondedExpiry = bondedThrall?.ExpiresAt ?? 0d;
        // The Revenant takes a hit before the damage comparison so that a live share exists.
        HealthLost(revenant, 5f);
        var bondedDamage = thrall == null ? 0f : HitDamage(thrall, enemy);
        // Thrall stats are read while the Revenant is still out, so BondedDamageBonus reflects the
        // active share.
        var thrallStats = kit.ThrallStats(build, ThrallType.Bone, NecromancerGame.Now);
        NecromancerGame.RecallRevenantForTest(player, build, now + 1.25);
        // After the recall, the same hit gives the unshared damage. The row expects the earlier
        // hit to equal this value times one plus BondedDamageBonus.
        var recalledDamage = thrall == null ? 0f : HitDamage(thrall, enemy);
        // This raise comes after the recall, one ThrallRaiseInterval past now + 1.1, so it must
        // carry a zero lifetime bonus. The first thrall must keep the expiry it was raised with.
        var nextRaised = NecromancerGame.TryRaiseOne(player, build,
            now + 1.1 + config.ThrallRaiseInterval, true, out _, false);
        AddRow("Bonded Host gives a live Fury share and keeps the raise-time lifetime after recall",
            "Raise with the Revenant out, get it hit, compare damage before and after recall, then raise again",
            "positive half Fury share, first lifetime +30 s, second +0 s, original expiry kept",
            $"bonded damage {bondedDamage:0.##}, recalled damage {recalledDamage:0.##}, "
            + $"first bonus {bondedThrall?.BondedLifetimeBonusSeconds}, raises {kit.Thralls.Count} "
            + $"[first {bondedRaised}, second {nextRaised}, bondedBonus {thrallStats.BondedDamageBonus:0.####}, "
            + $"expiryKept {(bondedThrall != null && bondedThrall.ExpiresAt == bondedExpiry)}, "
            + $"lastBonus {kit.Thralls.Live.Last().BondedLifetimeBonusSeconds}, revActive {kit.Revenant.Active}]",
            bondedRaised && nextRaised && thrallStats.BondedDamageBonus > 0f
                && Near(bondedDamage, recalledDamage * (1f + thrallStats.BondedDamageBonus), 0.05f)
                && bondedThrall?.BondedLifetimeBonusSeconds == config.BondedHostLifetimeBonusSeconds
                && bondedThrall.ExpiresAt == bondedExpiry
                && kit.Thralls.Live.Last().BondedLifetimeBonusSeconds == 0d);

        Pick(state, 30, "revenant_warrior");
        build = NecromancerGame.Build;
        // Picking the Warrior lineage and raising it is what the guarded hit below measures.
        revenant = Raise(player, build, now + 2d);
        if (thrall != null)
        {
            // A War Cry still running reduces the guarded hit further, so the expected ratio
            // includes it.
            var warCryFactor = NecromancerGame.WarCryRemaining > 0d
                ? 1f - config.RevenantWarCryDamageReduction
                : 1f;
            var guardedLoss = HealthLost(thrall, 8f);
            var guardMultiplier = kit.ThrallStats(build, ThrallType.Bone, NecromancerGame.Now)
                .BondedDamageTakenMultiplier;
            // After the recall, the same 8-point hit must land without the guard multiplier.
            NecromancerGame.RecallRevenantForTest(player, build, now + 2.25);
            var unguardedLoss = HealthLost(thrall, 8f);
            AddRow("Bonded Host guard ends immediately on recall",
                "Apply the same direct hit to an existing thrall while the Warrior lives and after recalling it",
                $"active damage x{guardMultiplier:0.##}",
                $"active={guardedLoss:0.##}, recalled={unguardedLoss:0.##} [mult {guardMultiplier:0.####}]",
                guardMultiplier < 1f && unguardedLoss > 0f
                    && Near(guardedLoss, unguardedLoss * guardMultiplier * warCryFactor, 0.01f));
        }

        // A new Warrior is raised, since the previous one was recalled, and then dropped to 34% to
        // trigger its ultimate.
        revenant = Raise(player, build, now + 2.5);
        PlaceBeforeRevenant(enemy, revenant, player);
        revenant.SetHealth(revenant.GetMaxHealth() * 0.34f);
        NecromancerGame.TickRevenant(player, build, now + 2.75);
        var enemyMonster = enemy.GetComponent<MonsterAI>();
        // Shield-Wall must be the last ultimate, its aura must be active, and the enemy must have
        // a positive taunt. The result is checked in the class-switch row.
        var shieldWall = NecromancerGame.LastRevenantUltimate == RevenantMiniUltimate.ShieldWall
            && NecromancerGame.RevenantAuraActive
            && NecromancerGame.RevenantTauntRemaining(enemyMonster, now + 2.75) > 0d;

        // The Summoner emphasis routes its flat term into spirit damage only.
        Pick(state, 1, "summoner");
        // The spectre is created once. It is hit-tested under Summoner and again after switching
        // to Hexer, so the expected routing follows the emphasis current at each hit.
        var spectreState = new SpectreState("Skeleton", 100f, 40f, config.SpectreDamageScale, 1f);
        var spawned = NecromancerGame.SpawnSpectre(player, spectreState);
        var spectre = NecromancerGame.SpectreChar;
        var flatDamage = kit.Rules.RoutedFlatDamage(NecromancerGame.Build, NecromancerDamageSource.Minion);
        var summonerHit = SpectreHit(spectre, enemy);
        Pick(state, 1, "hexer");
        var hexerHit = SpectreHit(spectre, enemy);
        // Expected spirit is the routed flat minion damage times the spectre's DamageScale. Hexer
        // is expected to add no spirit, and slash must be identical under both emphases.
        var expectedSpirit = flatDamage * spectreState.DamageScale;
        var expectedSlash = 10f * spectreState.DamageScale;
        AddRow("Spectre routes the Summoner flat term into spirit only",
            "Measure the same stock slash hit with Summoner and Hexer emphasis",
            $"spirit {expectedSpirit:0.###} for Summoner, zero for Hexer, slash {expectedSlash:0.###} for both",
            $"spirit {summonerHit.m_spirit:0.###}/{hexerHit.m_spirit:0.###}, slash {summonerHit.m_slash:0.###}/{hexerHit.m_slash:0.###}",
            spawned && flatDamage > 0f
                && Near(summonerHit.m_spirit, expectedSpirit, 0.05f)
                && Near(hexerHit.m_spirit, 0f, 0.05f)
                && Near(summonerHit.m_slash, expectedSlash, 0.05f)
                && Near(hexerHit.m_slash, expectedSlash, 0.05f));

        // The switch runs while Shield-Wall is active. The body, the aura and the enemy's taunt
        // must all be gone, with the taunt read at the time it was applied.
        var switched = ClassSwitch.Switch("mage", true).Ok;
        AddRow("Class switch clears the Revenant and its world effects",
            "Trigger Shield-Wall, then switch class",
            "body, aura and forced targets gone",
            $"shield-wall={shieldWall}, switched={switched}, aura={NecromancerGame.RevenantAuraActive}",
            shieldWall && switched && NecromancerGame.RevenantChar == null
                && !NecromancerGame.RevenantAuraActive
                && NecromancerGame.RevenantTauntRemaining(enemyMonster, now + 2.75) == 0d);
        // The enemy dummy is removed and the game is reset so later scenarios start clean.
        NecroGone(enemy);
        NecromancerGame.ResetForTest();
    }
}
