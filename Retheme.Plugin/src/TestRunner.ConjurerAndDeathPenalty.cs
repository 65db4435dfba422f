/*
 * Runs in-game checks for the Conjurer talents, the death penalty at level 20 and the plugin
 * packaging, plus a helper that builds a pet probe for the mage companion. Each block sets up the
 * character through Select, resets the shared static state in RootSystem, Spells and PetManager,
 * casts or saves, waits so timers and spawned objects can settle, and appends a Row with expected
 * text, observed text and a pass flag to _rows. DeathPenaltyBefore captures a snapshot at level 20
 * that DeathPenaltyRows later compares against, so the character is expected to drop to level 19
 * between the two calls. Every scenario clears or resets what it changed before the next one
 * starts.
 */
using System.Linq;
using BepInEx;
using Jotunn.Managers;
using Jotunn.Utils;
using Retheme.Core;
using UnityEngine;

namespace Retheme.Plugin
{
    internal sealed partial class TestRunner : MonoBehaviour
    {
        /// <summary>
        /// Coroutine with several timed phases that share one set of spawned Boars; each phase
        /// relies on the time already spent in the earlier ones. It ends with every tier pick
        /// cleared and the roots reset.
        /// </summary>
        private System.Collections.IEnumerator ConjurerScenario(Player player, CharacterState state, MageConfig cfg)
        {
            Select(state, 1, "conjurer");
            // The offers at tiers 10 and 20 depend on the tier-1 pick. They are joined with "/"
            // and compared as exact strings, so the order in which OfferedOptions returns them
            // matters.
            string conjTier10 = string.Join("/", MageCatalog.Definition.OfferedOptions(state.Mage.Choices, 10));
            string conjTier20 = string.Join("/", MageCatalog.Definition.OfferedOptions(state.Mage.Choices, 20));
            Select(state, 1, "caster");
            string castTier10 = string.Join("/", MageCatalog.Definition.OfferedOptions(state.Mage.Choices, 10));
            string castTier20 = string.Join("/", MageCatalog.Definition.OfferedOptions(state.Mage.Choices, 20));
            _rows.Add(new Row
            {
                Scenario = "Conjurer tier 10 and 20 offers",
                Manual = "Open the Talents tab as a Conjurer and as a Caster, read the level 10 and 20 rows",
                Expected = "Conjurer: entangle/pack_ward and prismatic_lance/spirit_volley; Caster keeps burst/ward and lance/convergence",
                Observed = $"conjurer {conjTier10} | {conjTier20}; caster {castTier10} | {castTier20}",
                Pass = conjTier10 == "entangle/pack_ward" && conjTier20 == "prismatic_lance/spirit_volley"
                    && castTier10 == "elemental_burst/elemental_ward" && castTier20 == "prismatic_lance/prismatic_convergence",
            });

            Select(state, 1, "conjurer");
            Select(state, 10, "entangle");
            Select(state, 5, "fire");
            // Roots, cooldowns and Eitr are reset so the cast cannot be refused for cooldown or
            // cost, and old roots cannot count as new ones.
            RootSystem.Reset();
            Spells.ResetCooldowns();
            player.AddEitr(10000f);
            yield return new WaitForSeconds(0.4f);

            // Spawns three Boars and returns the point that every Entangle cast in this scenario
            // targets. The wait gives them time to initialise before their Character components
            // are read.
            var foes = SpawnCluster(player, 3, out var point, "Boar", 6f);
            yield return new WaitForSeconds(0.5f);
            var chars = foes.Select(g => g.GetComponent<Character>()).ToList();
            float eitrBefore = player.GetEitr();
            Spells.CastEntangle(player, point);
            // Eitr is read straight before and after the cast, so spent holds only this cast's
            // cost plus any regeneration in between, which the 0.5 tolerance absorbs.
            float spent = eitrBefore - player.GetEitr();
            yield return new WaitForSeconds(0.2f);
            int rootedNow = chars.Count(RootSystem.IsRooted);
            // The property pattern {Rooted: 3} also fails when LastEntangle is null.
            var lastEntangle = RootSystem.LastEntangle;
            _rows.Add(new Row
            {
                Scenario = "Entangle roots everything in the area",
                Manual = "Conjurer + Entangle: press the Ability key at a group of enemies, watch the green ring and that they stop moving",
                Expected = $"3 of 3 rooted for {cfg.EntangleSeconds:0.#} s, Eitr {cfg.EntangleEitrCost:0.#}",
                Observed = $"{rootedNow} of {chars.Count} rooted (cast reported {lastEntangle?.Rooted}/{lastEntangle?.Targets}), Eitr spent {spent:0.##}",
                Pass = rootedNow == 3 && lastEntangle is {Rooted: 3} && Near(spent, cfg.EntangleEitrCost, 0.5f),
            });

            // The position is taken 0.2 s after the root and compared 1.5 s later. Any drift under
            // 0.3 m passes, which allows for small physics movement.
            var p0 = chars[0].transform.position;
            yield return new WaitForSeconds(1.5f);
            float moved = Vector3.Distance(p0, chars[0].transform.position);
            _rows.Add(new Row
            {
                Scenario = "A rooted enemy does not move",
                Manual = "Watch a rooted enemy try to reach you; it stays where it is",
                Expected = "moved under 0.3 m in 1.5 s while rooted",
                Observed = $"moved {moved:0.##} m, still rooted {RootSystem.IsRooted(chars[0])}",
                Pass = moved < 0.3f && RootSystem.IsRooted(chars[0]),
            });

            // The cooldown has run since the cast above, about 1.7 s ago, so this cast and the
            // next should both be refused. Only the second is measured, from eitrAfter. With a 20
            // s cooldown the remaining time is about 18.3 s, above the 17 s bound.
            Spells.CastEntangle(player, point);
            float eitrAfter = player.GetEitr();
            Spells.CastEntangle(player, point);
            _rows.Add(new Row
            {
                Scenario = "Entangle cooldown",
                Manual = "Press the Ability key again straight away",
                Expected = $"refused, no Eitr spent ({cfg.EntangleCooldownSeconds:0} s cooldown)",
                Observed = $"Eitr change {player.GetEitr() - eitrAfter:0.##}, ready in {Spells.EntangleReadyAt - Time.time:0.#} s",
                Pass = Near(player.GetEitr(), eitrAfter, 0.3f) && Spells.EntangleReadyAt - Time.time > cfg.EntangleCooldownSeconds - 3f,
            });

            // About 1.7 s have passed since the first cast, so the total wait comes to
            // EntangleSeconds + 0.8 s. For a 4 s root that is a 3.1 s wait, with the last 0.8 s as
            // margin past release.
            yield return new WaitForSeconds((float)cfg.EntangleSeconds - 1.5f + 0.6f);
            int stillRooted = chars.Count(RootSystem.IsRooted);
            // Cooldowns are reset so this cast is refused only by immunity. Its ImmuneRefused
            // count of 3 needs all three Boars still in the area and an immunity that lasts past
            // the 0.8 s margin.
            Spells.ResetCooldowns();
            Spells.CastEntangle(player, point);
            var lastSecond = RootSystem.LastEntangle;
            _rows.Add(new Row
            {
                Scenario = "Root ends, then the same enemies are immune",
                Manual = $"Entangle the same group again right after the roots end",
                Expected = $"released after {cfg.EntangleSeconds:0.#} s, a second Entangle roots none for {cfg.EntangleImmunitySeconds:0} s",
                Observed = $"rooted after the time {stillRooted}; second cast rooted {lastSecond?.Rooted}, refused {lastSecond?.ImmuneRefused}",
                Pass = stillRooted == 0 && lastSecond is {Rooted: 0, ImmuneRefused: 3},
            });
            foreach (var foe in foes)
            {
                // Entries that are already gone are skipped. The rest are removed through
                // ZNetScene, so networked instances are destroyed rather than only the local
                // GameObject.
                if (foe != null) ZNetScene.instance.Destroy(foe);
            }
            RootSystem.Reset();

            // Bulwark at tier 15 gives the companion its own shield pool. That pool is read before
            // Pack Ward is cast, so the two pools can be compared.
            Select(state, 1, "conjurer");
            Select(state, 10, "pack_ward");
            Select(state, 15, "bulwark");
            ClearPet();
            // The player's ward pool and expiry are zeroed, so WardPool afterwards holds only this
            // cast's value.
            Spells.WardPool = 0f;
            Spells.WardExpiresAt = 0f;
            Spells.ResetCooldowns();
            player.AddEitr(10000f);
            yield return new WaitForSeconds(0.4f);
            PetManager.Summon(player, false);
            // Waits for the summoned companion to appear and for Bulwark to apply its pool before
            // ShieldPool is read.
            yield return new WaitForSeconds(1.5f);
            float bulwarkPool = PetManager.ShieldPool;
            Spells.CastAbility(player);
            yield return new WaitForSeconds(0.3f);
            float expectWard = SpellMath.WardPool(cfg, state.Level);
            float expectPet = ShieldStack.PackWardPetPool(cfg, state.Level);
            // Health, shown shield and the Pack Ward pool are recorded before the test hit. A
            // missing companion gives 0 health, and the row then fails on its null check.
            float hpBefore = PetManager.Current != null ? PetManager.Current.GetHealth() : 0f;
            float shown0 = PetManager.ShownShield;
            float packBefore = PetManager.PackWardPool;
            if (PetManager.Current != null)
            {
                // A blunt hit of half the expected pet pool should be fully absorbed. Health stays
                // the same while the shown shield shrinks.
                var partial = new HitData();
                partial.m_damage.m_blunt = expectPet * 0.5f;
                PetManager.Current.Damage(partial);
            }
            yield return new WaitForSeconds(0.3f);
            float hpAfter = PetManager.Current != null ? PetManager.Current.GetHealth() : 0f;
            // The shown shield must equal the larger of the Pack Ward and Bulwark pools, not their
            // sum. With a pack pool of 40 and a Bulwark pool of 25, the expected shown value is
            // 40.
            _rows.Add(new Row
            {
                Scenario = "Pack Ward shields the player and the companion",
                Manual = "Conjurer + Pack Ward with the companion out: cast it, the companion bar shows the shield, let the companion take a hit",
                Expected = $"player pool {expectWard:0.#}, companion pool {expectPet:0.#} (larger than its Bulwark {bulwarkPool:0.#} applies), a half-pool hit costs it no health",
                Observed = $"player {Spells.WardPool:0.#}, companion {packBefore:0.#}, shown {shown0:0.#}, after the hit shown {PetManager.ShownShield:0.#}, health {hpBefore:0.#} -> {hpAfter:0.#}",
                Pass = PetManager.Current != null
                    && Near(Spells.WardPool, expectWard, 0.5f) && Near(packBefore, expectPet, 0.5f)
                    && Near(shown0, Mathf.Max(expectPet, bulwarkPool), 0.5f)
                    && Near(hpBefore, hpAfter, 0.5f) && PetManager.ShownShield < shown0,
            });

            // The companion and its Pack Ward pool are cleared so the Spirit Volley section starts
            // with no companion shield.
            ClearPet();
            PetManager.PackWardPool = 0f;
            Select(state, 1, "conjurer");
            Select(state, 15, "pack_echo");
            Select(state, 20, "spirit_volley");
            Spells.ResetCooldowns();
            player.AddEitr(10000f);
            yield return new WaitForSeconds(0.4f);

            var bosses = SpawnCluster(player, 1, out var bossPoint, "Draugr_Elite", 6f);
            var draugr = bosses[0].GetComponent<Character>();
            var draugrAi = bosses[0].GetComponent<BaseAI>();
            // With the Draugr's AI switched off it stays where it spawned, so every spirit line
            // can reach the target point taken from it.
            if (draugrAi != null) draugrAi.enabled = false;
            yield return new WaitForSeconds(3f);

            float full = cfg.LanceDamage;
            // The per-spirit damage is derived from the full Lance damage. The row text calls it
            // 40 percent, so a 50-damage Lance would give 20 per spirit.
            float perSpirit = SpiritVolleyMath.DamagePerSpirit(cfg, full);
            // Network object counts are only reported. They are left out of Pass because the stock
            // Lance hit effects add and remove objects; the spiritViews count is what checks that
            // spirits stay local.
            int objectsBefore = PetProbe.NetObjectCount();
            Spells.LastEcho = null;
            float eitrSpiritBefore = player.GetEitr();
            Spells.CastSpiritVolley(player, draugr.GetCenterPoint());
            float spiritSpent = eitrSpiritBefore - player.GetEitr();
            yield return new WaitForSeconds(0.45f);
            // Sampled at 0.45 s, when every spirit is expected to be alive at once.
            int liveMid = SpiritVisual.LiveCount;
            int objectsMid = PetProbe.NetObjectCount();
            // Scans every GameObject in the scene for spirits by name. A spirit that carries a
            // ZNetView makes the row fail.
            int spiritViews = Object.FindObjectsOfType<GameObject>()
                .Count(g => g.name == "retheme_spirit" && g.GetComponent<ZNetView>() != null);
            // Waits the spirit lifetime plus 4 s, so every spirit has expired and LastSpiritHits
            // holds the whole volley.
            yield return new WaitForSeconds(cfg.SpiritLifetimeSeconds + 4f);
            var hits = Spells.LastSpiritHits.ToList();
            int liveAfter = SpiritVisual.LiveCount;
            int objectsAfter = PetProbe.NetObjectCount();
            // The Count > 0 guard is needed because All returns true on an empty list.
            bool hitsMatch = hits.Count > 0 && hits.All(h => Near(h.Damage, perSpirit, 0.6f));
            _rows.Add(new Row
            {
                Scenario = "Spirit Volley",
                Manual = "Conjurer + Spirit Volley: press the Capstone key at an enemy, watch three glowing spirits each fire a line",
                Expected = $"{cfg.SpiritCount} spirits show then vanish after {cfg.SpiritLifetimeSeconds:0.#} s, {cfg.SpiritCount} lines of {perSpirit:0.#} (40% of a {full:0.#} Lance), Eitr {cfg.SpiritVolleyEitrCost:0.#}, the spirits register no network object (the stock Lance hit effects do come and go)",
                Observed = $"{liveMid} live at 0.45 s, {liveAfter} after, {hits.Count} hits of {string.Join("/", hits.Select(h => h.Damage.ToString("0.#")))}, Eitr {spiritSpent:0.##}, spirits with a network view {spiritViews}, objects {objectsBefore} -> {objectsMid} -> {objectsAfter} (hit effects)",
                Pass = liveMid == cfg.SpiritCount && liveAfter == 0 && hits.Count == cfg.SpiritCount && hitsMatch
                    && Near(spiritSpent, cfg.SpiritVolleyEitrCost, 0.5f) && spiritViews == 0,
            });
            if (draugr != null) ZNetScene.instance.Destroy(draugr.gameObject);

            // Clears every tier pick so the scenarios that follow start with no selection.
            Select(state, 1, null);
            Select(state, 10, null);
            Select(state, 15, null);
            Select(state, 20, null);
            Select(state, 5, null);
            RootSystem.Reset();
        }

        /// <summary>
        /// Picks the caster line with Prismatic Lance and forces level 20. The snapshot holds the
        /// rank, mastery, spent points and picks that the death must leave unchanged.
        /// </summary>
        private CapSnapshot DeathPenaltyBefore(CharacterState state)
        {
            Select(state, 1, "caster");
            Select(state, 10, "elemental_burst");
            Select(state, 20, "prismatic_lance");
            var mage = state.Mage;
            state.SetProgressForTesting(20, mage.MasteryXp);
            return new CapSnapshot
            {
                Xp = mage.ClassXp, Level = state.Level, Rank = mage.Rank, Spent = mage.SpentTotal,
                Mastery = mage.MasteryXp, Lance = mage.Choices[20],
                Tier10 = mage.Choices[10],
            };
        }

        private System.Collections.IEnumerator DeathPenaltyRows(CharacterState state, MageConfig cfg, CapSnapshot before)
        {
            var player = Player.m_localPlayer;
            if (player == null) yield break;
            var mage = state.Mage;
            // Expected XP is the old XP minus the rounded-up share of level 20's cost, but never
            // below the level-19 threshold. Subtracting 1e-9 stops a product sitting a float hair
            // above a whole number from rounding up. For example, a cost of 500 at 0.5 gives 250,
            // so 10000 XP becomes 9750.
            int expectedXp = System.Math.Max(state.Threshold(19),
                before.Xp - (int)System.Math.Ceiling(cfg.CostForLevel(20)
                                                      * cfg.DeathPenaltyFraction - 1e-9));
            // The capstone must be unusable through the level gate alone: ChoiceAt(20) is empty
            // while the CapstoneLost marker stays false.
            bool unlearned = before.Level == 20 && state.Level == 19 && mage.ClassXp == expectedXp
                && !state.CapstoneLost && Spells.ChoiceAt(20) == "";
            // The level-20 pick must still be stored in Choices even though it cannot be used.
            bool keptElsewhere = mage.Rank == before.Rank && mage.MasteryXp == before.Mastery
                && mage.SpentTotal == before.Spent
                && mage.Choices.TryGetValue(20, out string lance) && lance == before.Lance
                && mage.Choices[10] == before.Tier10;
            _rows.Add(new Row
            {
                Scenario = "Death at 20 costs half a level and darkens the capstone",
                Manual = "Die as an Elder Mage at level 20, then look at the XP strip and the spellbook",
                Expected = "level 19, half of level 20's cost below the cap, the capstone dark (level gate, no marker), rank, mastery and every pick unchanged",
                Observed = $"level {before.Level} -> {state.Level}, XP {mage.ClassXp} (expected {expectedXp}), marker {state.CapstoneLost}, usable '{Spells.ChoiceAt(20)}', rank {mage.Rank}, mastery {mage.MasteryXp}, spent {mage.SpentTotal}, capstone pick {(mage.Choices.TryGetValue(20, out string l) ? l : "none")}",
                Pass = unlearned && keptElsewhere,
            });

            // Polls every 0.25 s, for at most 20 s or 80 steps, until the player has an Eitr
            // maximum of at least 30 and no cutscene is playing. The Eitr checks below would be
            // meaningless before that.
            for (float wait = 0f; wait < 20f && (player.GetMaxEitr() < 30f || player.InCutscene()); wait += 0.25f)
                yield return new WaitForSeconds(0.25f);
            player.AddEitr(10000f);
            Spells.ResetCooldowns();
            string nothing = Spells.ChoiceAt(20);
            float eitrLocked = player.GetEitr();
            // A refused cast must leave LanceReadyAt exactly as it was, so the value is compared
            // with Approximately rather than a tolerance.
            float readyLocked = Spells.LanceReadyAt;
            Spells.CastCapstone(player);
            _rows.Add(new Row
            {
                Scenario = "A locked capstone cannot be cast",
                Manual = "After the death, press the Capstone key",
                Expected = "the usable pick is empty, no Eitr spent, no cooldown started",
                Observed = $"usable pick '{nothing}', Eitr change {player.GetEitr() - eitrLocked:0.##}, Lance ready at {Spells.LanceReadyAt:0.#} (was {readyLocked:0.#})",
                Pass = nothing == "" && Mathf.Abs(player.GetEitr() - eitrLocked) < 0.3f
                    && Mathf.Approximately(Spells.LanceReadyAt, readyLocked),
            });

            RethemePlugin.Store.Save(player, state);
            // The stored string is read back from the player's custom data. A missing entry
            // becomes "", so the slicing and StartsWith below cannot throw.
            player.m_customData.TryGetValue("retheme.state", out string encoded);
            encoded ??= "";
            bool roundTrip = false;
            try
            {
                // A Decode exception leaves roundTrip false. Re-encoding must reproduce the stored
                // string exactly.
                var restored = CharacterState.Decode(encoded, cfg, null);
                roundTrip = !restored.CapstoneLost && restored.Level == 19
                    && restored.ActiveChoice(20) == ""
                    && restored.Encode() == encoded;
            }
            catch { }
            _rows.Add(new Row
            {
                Scenario = "A character a death dropped below 20 saves in the old format and loads back",
                Manual = "Save and reload after the death",
                Expected = "the stored string starts rt2 (no marker needed) and decodes to the same level-19 character",
                Observed = $"starts {encoded[..Mathf.Min(4, encoded.Length)]}, round trip {roundTrip}",
                Pass = encoded.StartsWith("rt2|") && roundTrip,
            });

            // Grants level 19's cost in XP, which is expected to bring the character back to level
            // 20 and unlock the capstone through the level gate.
            state.GrantCombatXp(cfg.CostForLevel(19));
            player.AddEitr(10000f);
            yield return new WaitForSeconds(0.3f);
            float eitrBefore = player.GetEitr();
            Spells.CastCapstone(player);
            // Cooldowns are reset after the measured cast so the Lance cooldown does not carry
            // into later scenarios.
            Spells.ResetCooldowns();
            RethemePlugin.Store.Save(player, state);
            player.m_customData.TryGetValue("retheme.state", out string back);
            back ??= "";
            _rows.Add(new Row
            {
                Scenario = "Reaching level 20 again restores the capstone",
                Manual = "Earn the XP back, press the Capstone key",
                Expected = $"level 20, not locked, the Lance casts for {cfg.LanceEitrCost:0.#} Eitr, the next save is the old format again",
                Observed = $"level {state.Level}, locked {state.CapstoneLost}, usable '{Spells.ChoiceAt(20)}', Eitr spent {eitrBefore - player.GetEitr():0.##} (had {eitrBefore:0.#} of {player.GetMaxEitr():0.#}, dead {player.IsDead()}, cutscene {player.InCutscene()}, free {Spells.LastCastFree}, mage {ClassGate.IsMage}, state is stored one {ReferenceEquals(state, RethemePlugin.State)}), saved as {back[..Mathf.Min(4, back.Length)]}",
                Pass = state.Level == 20 && !state.CapstoneLost
                    && Spells.ChoiceAt(20) == "prismatic_lance"
                    && Mathf.Abs(eitrBefore - player.GetEitr() - cfg.LanceEitrCost) < 1.2f
                    && !back.StartsWith("rt4|"),
            });
        }

        /// <summary>
        /// Checks the class chooser with the unfinished-class override forced off and then on. It
        /// then sets the override back to null, so the normal setting applies again. The routine
        /// has no waits and ends with yield break.
        /// </summary>
        private System.Collections.IEnumerator PackagingRows()
        {
            ClassGate.UnfinishedOverride = false;
            string early = ClassListForTesting();
            bool earlyOffers = ClassGate.IsPlayable("mage") && ClassGate.IsPlayable("berserker")
                && ClassGate.IsPlayable("necromancer") && ClassGate.IsPlayable("ranger")
                && !ClassGate.IsPlayable("warrior");
            ClassGate.UnfinishedOverride = true;
            string all = ClassListForTesting();
            bool allOffered = ClassGate.IsPlayable("mage") && ClassGate.IsPlayable("berserker")
                && ClassGate.IsPlayable("warrior") && ClassGate.IsPlayable("necromancer")
                && ClassGate.IsPlayable("ranger");
            ClassGate.UnfinishedOverride = null;
            _rows.Add(new Row
            {
                Scenario = "Early access offers every class except the Warrior",
                Manual = "Open the spellbook on a fresh character, look at the class chooser; turn on [Classes] EnableUnfinishedClasses and look again",
                Expected = "default: the Mage, Berserker, Necromancer and Ranger; with the switch on: all five",
                Observed = $"default: {early} | switch on: {all}",
                Pass = earlyOffers && allOffered,
            });

            string version = RethemePlugin.Version;
            _rows.Add(new Row
            {
                Scenario = "The plugin version is a Thunderstore version",
                Manual = "Compare the version in the log with the package's manifest",
                Expected = "x.y.z",
                Observed = version,
                Pass = System.Text.RegularExpressions.Regex.IsMatch(version, @"^\d+\.\d+\.\d+$"),
            });
            yield break;
        }

        /// <summary>
        /// Wraps PetManager's current, summon and dismiss calls as delegates, so the probe can
        /// drive the mage companion. IsMagePetPrefab decides which creatures count as the pet.
        /// </summary>
        private static PetProbe MagePetProbe(Player player, string label)
        {
            return new PetProbe(
                label,
                () => PetManager.Current,
                () => PetManager.Summon(player, false),
                () => PetManager.Dismiss()) {IsPetCreature = IsMagePetPrefab};
        }
    }
}
