/*
 * Runs the necromancer passive checks as a coroutine and records each one through AddRow as an
 * expected figure, an observed figure and a pass flag. It sets up a fresh level-5 necromancer and
 * clears the NecromancerGame statics and nearby hostiles. It then covers, in order: the stat
 * group, Grave Flow regeneration and its removal on class switch, a raised thrall's stats and hit,
 * Wither damage, curse ticks and Blood Thrift life cost. The emphasis is the entry under key 1 of
 * the active state's Choices dictionary, and the loops change it directly. Changing that
 * dictionary changes what the next NecromancerGame.Build read returns.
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
        /// Must be driven as a coroutine. Several checks wait for frames or game time, and the stat
        /// group is yielded as a nested coroutine so it finishes before the regeneration checks
        /// start.
        /// </summary>
        private IEnumerator NecromancerPassiveScenarios(Player player)
        {
            // The raise prices the necro group sets up before this group, also when this group runs alone.
            NecromancerGame.UseCheapRaiseForTest();
            // Every later SetProgressForTesting, Pick and Choices change acts on this one object,
            // which is also made the plugin-wide state.
            CharacterState state = NewNecro(RethemePlugin.Config, 5);
            RethemePlugin.State = state;

            // Every test in this class is independent: no curse, dot, vulnerability, or thrall from one may
            // bleed into the next through the statics below.
            NecromancerGame.ResetForTest();
            ClearHostiles(80f);
            // One frame passes after the hostiles are cleared and before the first measurement.
            yield return null;

            yield return NecromancerPassiveStats(state);

            // Grave Flow: the regeneration hook returns the base regeneration times the rule's multiplier,
            // read twice at each level.
            NecromancerMath rules = NecromancerGame.Kit.Rules;
            // The level-20 reading is the baseline. Each level's row passes only when the
            // multiplied figure is above it, so the multiplier must exceed 1 at both 22 and 50.
            state.SetProgressForTesting(20, 0L);
            float baseRegen = Life(player);
            foreach (int level in new[] { 22, 50 })
            {
                state.SetProgressForTesting(level, 0L);
                // Build is read after the progress change, so the multiplier is priced at the new
                // level.
                float expected = baseRegen * rules.HealthRegenMultiplier(NecromancerGame.Build);
                float again = Life(player);
                AddRow($"Grave Flow regenerates health at level {level}",
                    "Read the local player's health regeneration hook twice",
                    $"{expected:0.####} both times",
                    $"{again:0.####}, {Life(player):0.####}",
                    baseRegen > 0f && expected > baseRegen && Near(again, expected, 1e-4f) && Near(Life(player), expected, 1e-4f));
            }

            // Runs at level 50, where the loop left the state. The row needs the switch to succeed
            // and regeneration to fall back to the level-20 baseline.
            SwitchResult moved = ClassSwitch.Switch("mage", true);
            bool cleared = moved.Ok;
            float afterDown = Life(player);
            AddRow("Grave Flow clears on class switch", "Switch to Mage at level 50",
                $"baseline {baseRegen:0.####}", $"{afterDown:0.####}", cleared && Near(afterDown, baseRegen, 1e-4f));
            // The result of switching back is not checked. Every later section assumes the
            // character is a necromancer again.
            ClassSwitch.Switch("necromancer", true);
            NecromancerConfig cfg = NecromancerGame.Config;

            // A raised thrall's stats and hit, checked against the rule's figures and the Skeleton prefab's
            // speeds.
            Character target = NecroDummy(player, "Draugr_Elite", 5f, 0f);
            state.SetProgressForTesting(24, 0L);
            // This is a live reference, so adding or removing key 1 below changes the emphasis
            // that later Build reads see.
            Dictionary<int, string> choices = state.ActiveState.Choices;
            Pick(state, 5, "bonecaller");
            NecroFull(player, 1000f);
            NecromancerBuild build = NecromancerGame.Build;
            MinionStats thrallStats = rules.Thrall(build, ThrallType.Bone);
            NecromancerFailure raiseFailure;
            // The failure reason is not reported. A failed raise leaves the list empty, so the
            // null guards below record zeros and the row fails.
            bool raised = NecromancerGame.TryRaiseOne(player, build, NecromancerGame.Now, true, out raiseFailure, false);
            Character thrall = NecromancerGame.ThrallList.FirstOrDefault();
            float liveHealth = thrall != null ? thrall.GetMaxHealth() : 0f;
            float liveSpeed = thrall != null ? thrall.m_speed : 0f;
            float baseHit = ThrallHitDamage(thrall, target);
            Character skeletonPrefab = ZNetScene.instance.GetPrefab("Skeleton").GetComponent<Character>();
            // Each speed is the prefab's figure scaled by the rule's multiplier. For example, a
            // prefab speed of 2 with a multiplier of 1.5 expects 3, within 0.05.
            float expectedSpeed = skeletonPrefab.m_speed * thrallStats.SpeedMultiplier;
            bool speedOk = thrall != null
                && Near(liveSpeed, expectedSpeed, 0.05f)
                && Near(thrall.m_runSpeed, skeletonPrefab.m_runSpeed * thrallStats.SpeedMultiplier, 0.05f)
                && Near(thrall.m_walkSpeed, skeletonPrefab.m_walkSpeed * thrallStats.SpeedMultiplier, 0.05f);
            AddRow("A raised thrall uses the Thrall Vigor stats", "Raise one Bone thrall at level 24 and exercise its hit hook",
                $"health {thrallStats.Health:0.##}, hit {thrallStats.Damage:0.##}, speed {expectedSpeed:0.##}",
                $"health {liveHealth:0.##}, hit {baseHit:0.##}, speed {liveSpeed:0.##}",
                raised && speedOk && Near(liveHealth, thrallStats.Health, 0.05f) && Near(baseHit, thrallStats.Damage, 0.05f));

            // The earned flat damage is added only under Summoner. Each emphasis reprices the next hit with the
            // math written out here.
            float earnedFigure = Passives.EarnedFlatDamage("necromancer", PassiveStat.RoutedDamage, 24);
            foreach (string emphasis in new[] { "summoner", "hexer", "" })
            {
                // An empty string means no emphasis, which is represented by removing the key
                // rather than storing "".
                if (emphasis.Length == 0) choices.Remove(1); else choices[1] = emphasis;
                float bonusFactor = emphasis == "summoner" ? 1f + cfg.SummonerMinionBonus : 1f;
                float rate = Passives.Multiplier("necromancer", PassiveStat.ThrallVigor, 24, 0);
                // Level 24 contributes 23 per-level steps. With base 10, 0.5 per level, an earned
                // figure of 2, a Summoner bonus of 0.25 and a rate of 1.1, the result is (10 +
                // 11.5 + 2) × 1.25 × 1.1 = 32.3125.
                float expectedHit = (cfg.ThrallDamageBase + 23f * cfg.ThrallDamagePerLevel + (emphasis == "summoner" ? earnedFigure : 0f)) * bonusFactor * rate;
                // The thrall was raised under an earlier emphasis, so a match shows that the
                // damage is priced at hit time and not fixed at raise time.
                float observed = ThrallHitDamage(thrall, target);
                AddRow($"An existing thrall routes flat damage with {EmphasisName(emphasis)}",
                    "Change emphasis and hit with the same thrall",
                    $"{expectedHit:0.####}", $"{observed:0.####}",
                    earnedFigure > 0f && Near(observed, expectedHit, 1e-3f));
            }
            NecroGone(target);

            // Wither and its curse, end to end, under every emphasis. Only Hexer adds the earned flat damage.
            foreach (string emphasis in new[] { "hexer", "summoner", "" })
            {
                // The reset clears LastWither so the retry loop below runs for every emphasis.
                NecromancerGame.ResetForTest();
                if (emphasis.Length == 0) choices.Remove(1); else choices[1] = emphasis;
                Character hit = NecroDummy(player, "Draugr_Elite", 5f, 0f);

                // Retry the cast up to three times, waiting out the cooldown between attempts.
                float expectedWither = 0f;
                // The loop ends as soon as a Wither has landed. Otherwise it stops after three
                // casts.
                for (int attempt = 0; attempt < 3 && NecromancerGame.LastWither == null; attempt++)
                {
                    NecroFull(player, 1000f);
                    float skill = NecromancerGame.Skill(player);
                    float bonusFactor = emphasis == "hexer" ? 1f + cfg.HexerDamageBonus : 1f;
                    // This is recomputed on each attempt from the skill read just before that
                    // cast, so it matches the cast that finally lands.
                    expectedWither = (cfg.WitherDamage + (emphasis == "hexer" ? earnedFigure : 0f)) * bonusFactor
                        * (1f + cfg.SkillDamagePerFactor * skill);
                    NecromancerGame.CastWither(player, (hit.GetCenterPoint() - player.GetEyePoint()).normalized);
                    // Waits at least 1.5 seconds, or the cooldown plus 0.1 seconds if that is
                    // longer.
                    float until = Time.time + Mathf.Max(1.5f, (float)cfg.WitherCooldown + 0.1f);
                    while (NecromancerGame.LastWither == null && Time.time < until) yield return null;
                }
                float observedWither = NecromancerGame.LastWitherDamage;
                // If no curse is on the dummy, the row shows "missed" and fails whatever damage
                // was recorded.
                bool cursed = NecromancerGame.Kit.Curses.IsCursed(NecromancerGame.IdOf(hit));
                AddRow($"Wither routes flat damage with {EmphasisName(emphasis)}", "Fire Wither at a fresh dummy at level 24",
                    $"{expectedWither:0.####}", cursed ? $"{observedWither:0.####}" : "missed",
                    cursed && earnedFigure > 0f && Near(observedWither, expectedWither, 1e-3f));
                NecroGone(hit);
            }
            NecromancerGame.ResetForTest();

            // A running curse prices each tick under the emphasis current at that tick: Hexer adds the routed
            // direct damage, Summoner and no emphasis leave only the DoT share.
            Character cursedFoe = NecroDummy(player, "Draugr_Elite", 4f, 0f);
            choices[1] = "hexer";
            NecromancerBuild hexerBuild = NecromancerGame.Build;
            double t0 = NecromancerGame.Now;
            // The hit is applied directly instead of cast, so the curse starts at the known time
            // t0 with no travel or cooldown delay.
            NecromancerGame.OnWitherHit(player, cursedFoe, NecroWitherHit(0f));
            WitherHit applied = NecromancerGame.LastWither;
            long id = NecromancerGame.IdOf(cursedFoe);
            CurseTracker stack = NecromancerGame.Kit.Curses;
            int ticksBefore = stack.TicksLeft(id);

            // Math.Max keeps the division defined when no ticks are reported.
            float dotPerTick = stack.RemainingDot(id) / Math.Max(1, ticksBefore);
            float directPerTick = rules.RoutedCurseTickDamage(hexerBuild, NecromancerGame.Skill(player));

            // The targets of 1.5, 2.5 and 3.5 tick intervals each cross exactly one new tick
            // boundary, which is why the row expects three ticks consumed. With 2-second ticks the
            // targets are t0 + 3, t0 + 5 and t0 + 7.
            NecromancerGame.AdvanceCurses(player, hexerBuild, t0 + cfg.CurseTickSeconds * 1.5);
            float beforeSwap = NecromancerGame.LastCurseTickDamage;
            choices[1] = "summoner";
            // Build is read again after each emphasis change, so each tick sees the emphasis
            // current at that moment.
            NecromancerGame.AdvanceCurses(player, NecromancerGame.Build, t0 + cfg.CurseTickSeconds * 2.5);
            float summonerTick = NecromancerGame.LastCurseTickDamage;
            choices.Remove(1);
            NecromancerGame.AdvanceCurses(player, NecromancerGame.Build, t0 + cfg.CurseTickSeconds * 3.5);
            float neutralTick = NecromancerGame.LastCurseTickDamage;
            AddRow("A running curse reroutes each tick as emphasis changes",
                "Keep one curse and change Hexer to Summoner, then clear emphasis",
                $"{dotPerTick + directPerTick:0.####}, {dotPerTick:0.####}, {dotPerTick:0.####}",
                $"{beforeSwap:0.####}, {summonerTick:0.####}, {neutralTick:0.####}",
                applied != null && applied.Cursed && directPerTick > 0f
                && ticksBefore - stack.TicksLeft(id) == 3
                && Near(beforeSwap, dotPerTick + directPerTick, 1e-3f)
                && Near(summonerTick, dotPerTick, 1e-3f)
                && Near(neutralTick, dotPerTick, 1e-3f));
            NecroGone(cursedFoe);

            // Blood Thrift, end to end against live max health. Max health and health are restored afterwards,
            // so the harness leaves the player as it found them.
            float storedMaxHealth = player.GetMaxHealth();
            float storedHealth = player.GetHealth();
            try
            {
                // The pre-change cost is priced from the build the first raise ran under.
                float preChange = Cost(22, 150f, state, player);
                float preCost = rules.LifeCost(NecromancerGame.Build, 150f);
                float postChange = Cost(50, 150f, state, player);
                // A 25 max-health raise is priced low enough that the 3 HP floor is what the row
                // expects.
                float postCost = Cost(50, 25f, state, player);
                NecromancerBuild post = NecromancerGame.Build;
                float expectedCost = rules.LifeCost(post, 150f);
                AddRow("Blood Thrift reduces the life paid for a raise, with a 3 HP minimum",
                    "Raise before and after Blood Thrift, then raise with 25 max health",
                    $"{preCost:0.###}, {expectedCost:0.###}, 3 HP",
                    $"{preChange:0.###}, {postChange:0.###}, {postCost:0.###} HP",
                    Near(preChange, preCost, 1e-3f) && Near(postChange, expectedCost, 1e-3f)
                    && postChange < preChange && Near(postCost, 3f, 1e-3f));
            }
            finally
            {
                // This restore runs even if a check throws, and the final reset leaves no curse,
                // dot or thrall behind for the next group.
                player.SetMaxHealth(storedMaxHealth);
                player.SetHealth(storedHealth);
                NecromancerGame.ResetForTest();
            }
        }
    }
}
