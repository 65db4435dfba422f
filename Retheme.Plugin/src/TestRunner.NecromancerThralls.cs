/*
 * Runs an in-game coroutine test of necromancer thralls over three promotions and then under
 * Endless Host with Grave Surge, recording every check as a row through AddRow. Setup changes the
 * game config, installs a fresh state and clears nearby hostiles. It saves the player's health and
 * inventory visibility, which the finally block restores however the scenario ends. Each promotion
 * pass raises two thralls, promotes, then checks retention, the displayed cap, the life-floor
 * refusal, the cost per raise at two maximum-health values and replacement at the cap. A local
 * clock keeps taps at least one raise interval plus 0.1 apart, and CheckThrallStats and
 * CheckThrallSpacing inspect whatever thralls are alive when they are called.
 */
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
namespace Retheme.Plugin {
internal sealed partial class TestRunner : MonoBehaviour {
    System.Collections.IEnumerator NecromancerThrallScenarios(Player player) {
        // The life-floor refusal check later in each pass relies on this floor through
        // rules.LifeFloor.
        NecromancerGame.Config.ThrallLifeFloorPct = 0.5f;
        NecromancerGame.UseCheapRaiseForTest();
        var cfg = RethemePlugin.Config;
        var config = NecromancerGame.Config;
        var state = NewNecro(cfg, 2);
        RethemePlugin.State = state;
        NecromancerGame.ResetForTest();
        ClearHostiles(80f);
        // Saved before the try so the finally block can put the inventory and health back as they
        // were.
        bool inventoryWasVisible = InventoryGui.IsVisible();
        float savedMax = player.GetMaxHealth(), savedHealth = player.GetHealth();
        // Declared outside the try so the finally block can pass it to NecroGone even if creating
        // the dummy never ran.
        Character target = null;
        try {
            yield return null;
            var rules = NecromancerGame.Kit.Rules;
            var roster = NecromancerGame.Kit.Thralls;
            var trophies = new FakeInventory(cfg.PromotionTrophies);
            // Index i pairs a cap, a specialization and rank i + 3; for example, i = 0 picks
            // bonecaller and expects rank 3 with cap 5.
            int[] expectedCaps = { 5, 6, 7 };
            string[] specializations = { "bonecaller", "plagueweaver", "soulreaper" };
            Pick(state, 1, "summoner");
            Pick(state, 10, "grave_surge");
            target = NecroDummy(player, "Draugr_Elite", 10f, 0f);
            // Holds where the previous pass left the clock, so the next pass starts at least 20
            // seconds later.
            double clock = 0.0;
            for (int i = 0; i < expectedCaps.Length; i++) {
                int rank = i + 3, expectedCap = expectedCaps[i];
                Pick(state, 5, specializations[i]);
                state.GrantCombatXp(268435455);
                player.SetMaxHealth(150f);
                player.SetHealth(150f);
                var now = System.Math.Max(NecromancerGame.Now, clock + 20.0);
                var raiseInterval = config.ThrallRaiseInterval + 0.1;
                // These two raises produce the pair of thralls that the promotion below must keep.
                for (int k = 0; k < 2; k++) {
                    NecromancerGame.TapK(player, now);
                    now += raiseInterval;
                }
                // Snapshots by object and by id let the retention check spot a respawned body or a
                // reset timer.
                var bodiesBefore = NecromancerGame.ThrallList.ToArray();
                var expiresBefore = roster.Live.ToDictionary(t => t.Id, t => t.ExpiresAt);
                int rankBefore = state.ActiveState.Rank;
                // Wounding to 60% makes a respawned body detectable, because it would come back
                // with a different health value.
                foreach (var body in bodiesBefore)
                    body.SetHealth(body.GetMaxHealth() * 0.6f);
                var healthBefore = bodiesBefore.ToDictionary(body => body, body => body.GetHealth());
                var inventory = InventoryGui.instance;
                if (inventory != null) {
                    Ui.SpellbookDialog.Open(inventory);
                    Ui.SpellbookDialog.SelectTab(3);
                }
                // Wounded bodies prove retention preserves body state as well as their roster.
                var promotion = state.Promote(trophies, true);
                var build = NecromancerGame.Build;
                var bodies = NecromancerGame.ThrallList.ToArray();
                var live = NecromancerGame.Kit.Thralls.Live;
                // Passes only with exactly two bodies and two live entries, where every body is a
                // pre-promotion object within 0.001 HP of its old health and every entry keeps its
                // expiry by id.
                bool retained = bodies.Length == 2 && live.Count == 2
                    && bodies.All(body => healthBefore.TryGetValue(body, out var health) && Near(body.GetHealth(), health, 0.001f))
                    && live.All(t => expiresBefore.TryGetValue(t.Id, out var expiry) && t.ExpiresAt == expiry);
                AddRow($"Promotion from rank {rankBefore} to {rank} preserves the thralls",
                    "Promote with two wounded thralls out", "same two bodies, health and expiry",
                    $"rank {build.Rank}, bodies {bodies.Length}, slots {live.Count}, retained={retained}",
                    promotion.Ok && build.Rank == rank && retained);
                // Read from the post-promotion build, so it should equal expectedCap for this
                // rank.
                int cap = rules.ThrallCap(build);
                string status = NecromancerGame.Status();
                if (inventory != null) Ui.SpellbookDialog.Tick();
                string ladder = string.Join("   ", rules.ThrallLadder().Select(step => $"{step.Rank}: {step.BaseCap}"));
                float rankCost = rules.LifeCost(build, player.GetMaxHealth());
                // Can only be true when the dialog was opened above, which needs a non-null
                // InventoryGui.instance.
                bool navigation = Ui.SpellbookDialog.IsOpen
                    && Ui.SpellbookDialog.Has($"Current thrall cap: {expectedCap}")
                    && Ui.SpellbookDialog.Has(ladder)
                    && Ui.SpellbookDialog.Has($"Raise cost: {rankCost:0.##} HP");
                // Also expects an empty status and a count text of two raised out of the cap, e.g.
                // "2/5" at rank 3.
                AddRow($"Rank {rank} shows its thrall cap and paid cost", "Promote and read Stats and the HUD",
                    $"cap {expectedCap}, thrall count 2/{expectedCap}, Stats ladder and {rankCost:0.##} HP",
                    $"cap {cap}, {status}, Stats={navigation}",
                    cap == expectedCap && status == "" && NecromancerGame.ThrallCountText() == $"{2}/{expectedCap}" && navigation);
                Ui.SpellbookDialog.Close();
                // Hides the inventory only if it was hidden before the test, leaving the player's
                // own view alone.
                if (!inventoryWasVisible && inventory != null) inventory.Hide();

                // Puts health half a raise cost above the floor, so paying the full cost would
                // cross it and TapK must refuse without taking any life.
                float threshold = rules.LifeFloor(player.GetMaxHealth()) + rankCost * 0.5f;
                player.SetHealth(threshold);
                now += 5.0;
                NecromancerGame.TapK(player, now);
                float thresholdPaid = threshold - player.GetHealth();
                AddRow($"Rank {rank} refuses a raise below the life floor", "Tap K with less life than a safe raise needs",
                    "zero HP paid and two thralls still out",
                    $"{thresholdPaid:0.###} HP paid, {roster.Count} thrall(s), {NecromancerGame.LastRefusal}",
                    Near(thresholdPaid, 0f, 0.001f) && roster.Count == 2 && NecromancerGame.LastRefusal == "too wounded to raise");
                // Jumping past the lifetime empties the roster, so the cost loop starts from zero
                // thralls.
                NecromancerGame.ExpireThralls(player, now + rules.ThrallLifetime(build) + 1.0);
                yield return null;

                // 150 lets health run down across raises; 25 is small enough that health is
                // refilled before each tap.
                foreach (float maximumHealth in new[] { 150f, 25f }) {
                    player.SetMaxHealth(maximumHealth);
                    player.SetHealth(maximumHealth);
                    float expectedCost = rules.LifeCost(build, maximumHealth);
                    var valueBefore = new System.Collections.Generic.List<string>();
                    bool allValuesMatch = true;
                    for (int thrall = 0; thrall < cap; thrall++) {
                        // At 25 max HP health is reset before every tap; at 150 the cost is taken
                        // from what is left after earlier raises.
                        if (maximumHealth == 25f) player.SetHealth(maximumHealth); // Enough for every refusal-safe raise.
                        float gaugeBefore = player.GetHealth();
                        now += raiseInterval;
                        NecromancerGame.TapK(player, now);
                        float paid = gaugeBefore - player.GetHealth();
                        valueBefore.Add($"{thrall}: {paid:0.###}/{expectedCost:0.###}");
                        // Every tap must add exactly one capped entry and one body, cost within
                        // 0.001 of the rule's cost and cost at least 2.999 HP.
                        allValuesMatch &= roster.CappedCount == thrall + 1
                            && NecromancerGame.ThrallList.Count() == thrall + 1
                            && Near(paid, expectedCost, 0.001f) && paid >= 2.999f;
                    }
                    AddRow($"Rank {rank} pays the Core cost at every count with {maximumHealth:0} max HP",
                        "Tap K once per slot", $"{cap} bodies, {expectedCost:0.###} HP per raise, at least 3 HP",
                        "count before raise: paid/expected HP (" + string.Join(", ", valueBefore) + ")", allValuesMatch);
                    // Stats are checked only on the 150 HP pass, and spacing only at rank 5, the
                    // largest cap.
                    if (maximumHealth == 150f) {
                        CheckThrallStats(build, target, cap);
                        if (rank == 5) CheckThrallSpacing(cap);
                    }

                    // One body at the cap must be replaced for the same paid cost.
                    player.SetHealth(maximumHealth);
                    float replacementGaugeBefore = player.GetHealth();
                    // Copied to a list so the comparison after the tap sees the bodies from before
                    // it.
                    var oldBodies = NecromancerGame.ThrallList.ToList();
                    now += raiseInterval;
                    NecromancerGame.TapK(player, now);
                    float replacementPaid = replacementGaugeBefore - player.GetHealth();
                    // An overlap of cap − 1 between old and new bodies means exactly one body was
                    // swapped out.
                    AddRow($"Rank {rank} replaces the oldest thrall at the cap with {maximumHealth:0} max HP",
                        "Tap K again at the cap", $"still {cap} bodies, one replaced, {expectedCost:0.###} HP paid",
                        $"{NecromancerGame.ThrallList.Count()} bodies, one body replaced {oldBodies.Intersect(NecromancerGame.ThrallList).Count() == cap - 1}, {replacementPaid:0.###} HP",
                        allValuesMatch && roster.CappedCount == cap && NecromancerGame.ThrallList.Count() == cap
                        && oldBodies.Intersect(NecromancerGame.ThrallList).Count() == cap - 1
                        && Near(replacementPaid, expectedCost, 0.001f));
                    // Clearing the roster and moving the clock 10 seconds on lets the next
                    // max-health value start empty.
                    NecromancerGame.ExpireThralls(player, now + rules.ThrallLifetime(build) + 1.0);
                    now += 10.0;
                    yield return null;
                }
                // Hands the final time to the next pass through clock.
                clock = now;
            }

            // Endless Host extends the cap, while Grave Surge adds its slots beyond it.
            Pick(state, 15, "endless_host");
            var endlessBuild = NecromancerGame.Build;
            int maximumCap = rules.ThrallCap(endlessBuild);
            // Last cap plus the Endless Host bonus plus the Grave Surge slots; Surge slots are
            // outside the capped count.
            int expectedFinal = expectedCaps.Last() + config.EndlessHostCapBonus + config.GraveSurgeThralls;
            double summonClock = System.Math.Max(NecromancerGame.Now, clock + 20.0);
            player.SetMaxHealth(150f);
            float attemptCost = rules.LifeCost(endlessBuild, player.GetMaxHealth());
            // Raises one fewer than the cap, with health refilled each time, so one paid slot is
            // left for after the Surge.
            for (int i = 0; i < maximumCap - 1; i++) {
                player.SetHealth(player.GetMaxHealth());
                NecromancerGame.TapK(player, summonClock);
                summonClock += config.ThrallRaiseInterval + 0.1;
            }
            NecroFull(player, 1000f);
            float beforeSurge = player.GetHealth();
            NecromancerGame.CastActive10(player);
            float surgePaid = beforeSurge - player.GetHealth();
            NecromancerGame.TapK(player, summonClock); // The one slot left under Cap + Endless.
            // Subtracts the Surge's payment from the total drop since beforeSurge, leaving only
            // what the last tap cost.
            float lastPaid = beforeSurge - surgePaid - player.GetHealth();
            string countText = NecromancerGame.ThrallCountText();
            // The count text is expected as capped/capped followed by "+" and the Surge slots.
            AddRow("Endless Host and Grave Surge stack at rank 5", "Cast Grave Surge one slot short of the Endless Host cap, then tap K",
                $"{expectedFinal} bodies, capped {maximumCap}, Surge costs 0 HP, last paid slot costs {attemptCost:0.###} HP",
                $"{roster.Count} entries, {NecromancerGame.ThrallList.Count()} bodies, {countText}, paid {surgePaid:0.###} and {lastPaid:0.###} HP",
                maximumCap == expectedCaps.Last() + config.EndlessHostCapBonus && roster.CappedCount == maximumCap
                && roster.Count == expectedFinal && NecromancerGame.ThrallList.Count() == expectedFinal
                && Near(surgePaid, 0f, 0.001f) && Near(lastPaid, attemptCost, 0.001f) && countText == $"{maximumCap}/{maximumCap} +{config.GraveSurgeThralls}");
            CheckThrallSpacing(expectedFinal);
            CheckThrallStats(endlessBuild, target, expectedFinal);
            // One expiry past the lifetime must remove paid and Surge entries together, which the
            // next row checks.
            NecromancerGame.ExpireThralls(player, summonClock + rules.ThrallLifetime(endlessBuild) + 1.0);
            AddRow("Expiry clears the paid and Surge slots together", "Let every thrall's time run out with Surge active", "zero bodies and zero roster entries",
                $"{NecromancerGame.ThrallList.Count()} bodies, {roster.Count} entries", roster.Count == 0 && !NecromancerGame.ThrallList.Any());
        } finally {
            // Runs even if a check throws or the coroutine is stopped early, undoing the setup
            // from the top of the scenario.
            Ui.SpellbookDialog.Close();
            if (!inventoryWasVisible && InventoryGui.instance != null) InventoryGui.instance.Hide();
            NecroGone(new Character[] { target });
            NecromancerGame.ResetForTest();
            player.SetMaxHealth(savedMax);
            player.SetHealth(savedHealth);
        }
    }

    /// <summary>
    /// Checks every live thrall against the rule stats for the build's thrall type and passes only
    /// when all of them match. Health and damage come from the stats directly, while speeds are
    /// compared with the spawned prefab's speeds times SpeedMultiplier. Damage is measured by
    /// running OnMinionHit against target with a fresh HitData and reading spirit or slash damage
    /// depending on DamageType.
    /// </summary>
    void CheckThrallStats(Retheme.Core.NecromancerBuild build, Character target, int count) {
        var rules = NecromancerGame.Kit.Rules;
        var type = rules.ThrallFor(build);
        var stats = rules.Thrall(build, type);
        var values = new List<string>();
        int matches = 0;
        foreach (var body in NecromancerGame.ThrallList) {
            // The prefab is looked up by the body's prefab name so its speeds serve as the base
            // for the multiplier.
            var prefab = ZNetScene.instance.GetPrefab(Utils.GetPrefabName(body.gameObject)).GetComponent<Character>();
            var minion = NecromancerGame.ByChar[body];
            var hit = new HitData();
            NecromancerGame.OnMinionHit(target, hit, minion);
            // Checking the named channel as well as the total makes sure the damage is not just
            // landing under another type.
            float delivered = stats.DamageType == "spirit" ? hit.m_damage.m_spirit : hit.m_damage.m_slash;
            var movement = body.GetComponent<MonsterAI>();
            values.Add($"{body.GetMaxHealth():0.##}/{hit.GetTotalDamage():0.##}/{body.m_speed:0.##}");
            bool correct = minion.Type == type && Near(body.GetMaxHealth(), stats.Health, 0.05f)
                && Near(hit.GetTotalDamage(), stats.Damage, 0.05f) && Near(delivered, stats.Damage, 0.05f)
                && minion.Stats?.Siphon == stats.Siphon && Near(body.m_speed, prefab.m_speed * stats.SpeedMultiplier, 0.05f)
                && Near(body.m_runSpeed, prefab.m_runSpeed * stats.SpeedMultiplier, 0.05f)
                && Near(body.m_walkSpeed, prefab.m_walkSpeed * stats.SpeedMultiplier, 0.05f)
                && movement != null && Near(movement.m_minAttackInterval, stats.AttackInterval, 0.05f);
            if (correct) matches += 1;
        }
        // Requiring values.Count == count also fails the row if the number of live bodies differs
        // from the expected count.
        AddRow($"Rank {build.Rank} thralls use Core stats including Vigor ({count} bodies)",
            "Inspect each minion and run its hit hook",
            $"{count} matches, {stats.Health:0.##} HP, {stats.Damage:0.##} damage, {stats.SpeedMultiplier:0.##}x speed, {stats.AttackInterval:0.##} s interval",
            $"{matches} matches, HP/damage/speed: {string.Join(", ", values)}",
            matches == count && values.Count == count);
    }

    /// <summary>
    /// Compares every pair of live thralls and keeps the smallest distance. With fewer than two
    /// bodies that distance stays infinite, so only the count comparison can fail the row.
    /// </summary>
    void CheckThrallSpacing(int count) {
        var positions = NecromancerGame.ThrallList.Select(thrall => thrall.transform.position).ToList();
        float minimumDistance = float.PositiveInfinity;
        for (int i = 0; i < positions.Count; i++)
            for (int j = i + 1; j < positions.Count; j++)
                minimumDistance = Mathf.Min(minimumDistance, Vector3.Distance(positions[i], positions[j]));
        AddRow($"All {count} thralls have separate spawn points", "Raise the full roster and check the distances immediately",
            "every pair at least 0.5 m apart", $"{positions.Count} bodies, closest pair {minimumDistance:0.###} m",
            positions.Count == count && minimumDistance >= 0.5f);
    }
}
}
