/*
 * Coroutines that drive the live game through two sets of scenarios and add a pass/fail row for
 * each check. The first set checks that a companion's Bulwark shield survives stowing and
 * summoning, and that a fallen companion is replaced with a full shield. The second set checks the
 * Chill freeze cycle and which area spells build Chill. State is read back through static members
 * of PetManager, ChillSystem and Spells between fixed waits. Each coroutine picks its options with
 * Select at the start and sets those slots back to null before it ends. The small probe classes
 * format diagnostic strings about a prefab, its copy and the copy's animation.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using BepInEx.Configuration;
using HarmonyLib;
using Retheme.Core;
using UnityEngine;

namespace Retheme.Plugin
{
    internal sealed partial class TestRunner : MonoBehaviour
    {
        private sealed partial class StrippedCopyProbe
        {
            public GameObject prefab;
            public GameObject copy;
            public GameObject live;

            /// <summary>
            /// Lists each MonoBehaviour type on the prefab once, including scripts on inactive
            /// children, because the true argument includes them.
            /// </summary>
            internal string DescribeVisuals()
            {
                return "equipment/visuals: " + string.Join(", ", (from m in prefab.GetComponentsInChildren<MonoBehaviour>(true)
                    select m.GetType().Name).Distinct());
            }

            /// <summary>
            /// Unlike DescribeVisuals, this lists every Component type and not only scripts, so
            /// Transforms and Renderers left on the copy show up too.
            /// </summary>
            internal string DescribeCopy()
            {
                return "left on copy: " + string.Join(", ", (from c in copy.GetComponentsInChildren<Component>(true)
                    select c.GetType().Name).Distinct());
            }

            internal string DescribeLive()
            {
                // The comparisons use Unity's overloaded equality, so a destroyed copy reads as
                // "not spawned" rather than throwing on access.
                return "live copy: " + (live != null ? live.name : "not spawned")
                    + " at " + (live != null ? live.transform.position.ToString() : "-");
            }
        }
        private sealed class CopyAnimationProbe
        {
            public Animator anim;
            public float t0;
            public TestRunner.StrippedCopyProbe copyProbe;

            /// <summary>
            /// Needs copyProbe and its copy to be set, since both are read without a null check;
            /// only the Animator may be missing, which prints "-" and a normalized time of -1.
            /// Animator state is read from layer 0, and t0 is printed as the starting value before
            /// the current normalized time. The enabled-renderer count omits inactive objects,
            /// while the total passes true and includes them. A result of 2/5 therefore means two
            /// of five renderers draw.
            /// </summary>
            internal string Describe()
            {
                return string.Format("after 2 s: animator enabled {0} state {1} normalizedTime {2:0.00} -> {3:0.00} | renderers enabled {4}/{5} | particles playing {6} | position {7}", new object[]
                {
                    anim != null && anim.enabled,
                    anim != null ? anim.GetCurrentAnimatorStateInfo(0).shortNameHash.ToString() : "-",
                    this.t0,
                    anim != null ? anim.GetCurrentAnimatorStateInfo(0).normalizedTime : -1f,
                    this.copyProbe.copy.GetComponentsInChildren<Renderer>().Count(r => r.enabled), this.copyProbe.copy.GetComponentsInChildren<Renderer>(true).Length,
                    this.copyProbe.copy.GetComponentsInChildren<ParticleSystem>().Count(s => s.isPlaying), this.copyProbe.copy.transform.position
                 });
            }
        }
        private sealed class ZoneDistance
        {
            public Player player;

            /// <summary>
            /// Straight-line distance that includes the vertical axis. For example, a zone at
            /// (0,10,0) and a player at the origin are 10 m apart.
            /// </summary>
            internal float DistanceTo(ZoneTracker.Zone z)
            {
                return UnityEngine.Vector3.Distance(new UnityEngine.Vector3(z.X, z.Y, z.Z), this.player.transform.position);
            }
        }
        /// <summary>
        /// Passed by ref to Thrash, starting with Max set to the companion's current ShieldMax.
        /// </summary>
        private struct BulwarkShield
        {
            public float Max;
        }
        private sealed class FixedRoll
        {
            public double roll;

            /// <summary>
            /// Returns the same stored value on every call.
            /// </summary>
            internal double Roll()
            {
                return this.roll;
            }
        }
        /// <summary>
        /// Adds three rows in order: stowing keeps the shield share, stowing does not refresh a
        /// spent shield, and death gives a fresh full shield.
        /// </summary>
        private IEnumerator BulwarkStowRows(Player player, CharacterState state, MageConfig cfg)
        {
            this.Select(state, 1, "conjurer");
            this.Select(state, 15, "bulwark");
            this.Select(state, 5, "fire");
            TestRunner.ClearPet();
            player.AddEitr(10000f);
            yield return new WaitForSeconds(0.4f);
            PetManager.Summon(player, false);
            // Polls every 0.2 s for up to 5 s until the new companion has a shield. On timeout it
            // goes on, and the row then fails on its own checks.
            float waited = 0f;
            while (PetManager.ShieldPool <= 0f && waited < 5f)
            {
                yield return new WaitForSeconds(0.2f);
                waited += 0.2f;
            }
            TestRunner.BulwarkShield shield = default(TestRunner.BulwarkShield);
            shield.Max = PetManager.ShieldMax;
            TestRunner.Thrash(0.6f, ref shield);
            yield return new WaitForSeconds(0.3f);
            // A zero maximum gives a share of 0, which fails the 0.2 lower bound and does not
            // divide by zero. Example: pool 40 of max 100 gives 0.4, so a share after summoning
            // from 0.33 to 0.47 passes the 0.08 tolerance.
            float shareBefore = PetManager.ShieldMax > 0f ? PetManager.ShieldPool / PetManager.ShieldMax : 0f;
            PetManager.Dismiss();
            yield return new WaitForSeconds(0.4f);
            PetManager.Summon(player, true);
            yield return new WaitForSeconds(1.5f);
            float shareAfter = PetManager.ShieldMax > 0f ? PetManager.ShieldPool / PetManager.ShieldMax : 0f;
            this._rows.Add(new TestRunner.Row
            {
                Scenario = "A stowed companion keeps its Bulwark shield",
                Manual = "Let the companion take hits, stow it (Shift+K) and summon it again, look at its shield",
                Expected = "the shield comes back at the same share of its maximum (about 40%), not full",
                Observed = string.Format("before the stow {0:P0}, after summoning again {1:P0}", shareBefore, shareAfter),
                Pass = shareBefore > 0.2f && shareBefore < 0.6f && Mathf.Abs(shareAfter - shareBefore) < 0.08f
            });
            // This second, larger call must leave the pool at 0.5 or less. The expected text takes
            // the refresh delay from cfg.BulwarkRefreshSeconds.
            TestRunner.Thrash(5f, ref shield);
            yield return new WaitForSeconds(0.3f);
            float pool = PetManager.ShieldPool;
            PetManager.Dismiss();
            yield return new WaitForSeconds(0.4f);
            PetManager.Summon(player, true);
            yield return new WaitForSeconds(1.5f);
            float shieldPool = PetManager.ShieldPool;
            this._rows.Add(new TestRunner.Row
            {
                Scenario = "Stow and summon does not refresh a spent Bulwark",
                Manual = "Spend the shield, stow and summon again straight away",
                Expected = string.Format("still empty (the shield only returns {0:0} s after it was spent)", cfg.BulwarkRefreshSeconds),
                Observed = string.Format("spent {0:0.#}, after stow and summon {1:0.#}", pool, shieldPool),
                Pass = pool <= 0.5f && shieldPool <= 0.5f
            });
            // Runs the death handling before the object is destroyed, so the next summon is
            // handled as a replacement and not as a return from being stowed.
            Character character = PetManager.Current;
            if (character != null)
            {
                PetManager.OnDeath(character);
                ZNetScene.instance.Destroy(character.gameObject);
            }
            TestRunner.ClearPet();
            yield return new WaitForSeconds(0.4f);
            PetManager.Summon(player, true);
            waited = 0f;
            // Reuses the same polling as the first summon. The row passes only if the pool is
            // within 0.5 of a positive maximum.
            while (PetManager.ShieldPool <= 0f && waited < 5f)
            {
                yield return new WaitForSeconds(0.2f);
                waited += 0.2f;
            }
            this._rows.Add(new TestRunner.Row
            {
                Scenario = "A companion that fell is replaced with a fresh Bulwark",
                Manual = "Let the companion die, wait out the cooldown, summon it",
                Expected = "the new companion starts with a full shield",
                Observed = string.Format("shield {0:0.#} of {1:0.#}", PetManager.ShieldPool, PetManager.ShieldMax),
                Pass = PetManager.ShieldMax > 0f && PetManager.ShieldPool >= PetManager.ShieldMax - 0.5f
            });
            // Clears the companion and the three slots this coroutine selected.
            TestRunner.ClearPet();
            this.Select(state, 15, null);
            this.Select(state, 1, null);
            this.Select(state, 5, null);
        }
        private IEnumerator ChillScenarios(Player player, CharacterState state, MageConfig cfg)
        {
            this.Select(state, 1, null);
            this.Select(state, 15, null);
            this.Select(state, 5, "frost");
            this.Select(state, 10, "elemental_burst");
            // Fixes the rolls with Fixed40 so that freeze results can be repeated. The call is
            // made again before the boss test and before each spell scenario.
            ChillSystem.UseRolls(TestRunner.Fixed40());
            List<GameObject> group = TestRunner.SpawnCluster(player, 1, out Vector3 _, "Boar", 8f);
            Character target = group[0].GetComponent<Character>();
            yield return new WaitForSeconds(0.5f);
            yield return TestRunner.ChillHits(player, target, 3);
            bool frozen = ChillSystem.IsFrozen(target);
            (double, bool)? freeze = ChillSystem.LastFreeze;
            float speed = TestRunner.AnimSpeed(target);
            string crack = ChillSystem.LastCrack;
            // The position is taken right after the freeze and compared 1 s later. The vertical
            // part is zeroed so that only sideways movement counts against the 0.6 m limit.
            Vector3 pos0 = target.transform.position;
            yield return new WaitForSeconds(1f);
            Vector3 offset = target.transform.position - pos0;
            offset.y = 0f;
            float drift = offset.magnitude;
            this.AddRow("Frost hits freeze a normal enemy", "Hit a boar three times with the frost bolt, watch it stop", "frozen 2 s, animation stopped, stays put, crack sound played",
                string.Format("frozen={0}, {1:0.##} s, anim speed {2}, moved {3:0.##} m, crack={4}", frozen, freeze.HasValue ? new double?(freeze.GetValueOrDefault().Item1) : null, speed, drift, crack),
                crack != null && frozen && freeze.HasValue && TestRunner.Near((float)freeze.Value.Item1, 2f, 0.05f) && TestRunner.Near(speed, 0f, 0.05f) && drift < 0.6f);
            // Together with the 1 s drift wait this gives 2.4 s after the freeze, past the
            // expected 2 s freeze, so the boar should have thawed.
            yield return new WaitForSeconds(1.4f);
            this.AddRow("Thaw restores it", "Wait for the freeze to end, watch it move again", "not frozen, animation speed 1",
                string.Format("frozen={0}, anim speed {1}", ChillSystem.IsFrozen(target), TestRunner.AnimSpeed(target)),
                !ChillSystem.IsFrozen(target) && TestRunner.Near(TestRunner.AnimSpeed(target), 1f, 0.05f));
            // Re-freezes right after the thaw and then again 1.2 s later, past the expected 1 s
            // second freeze. The 0.7 s wait then passes the expected 0.5 s third freeze.
            yield return TestRunner.ChillHits(player, target, 3);
            (double, bool)? freeze2 = ChillSystem.LastFreeze;
            yield return new WaitForSeconds(1.2f);
            yield return TestRunner.ChillHits(player, target, 3);
            (double, bool)? freeze3 = ChillSystem.LastFreeze;
            yield return new WaitForSeconds(0.7f);
            // LastFreeze is reset before the fourth round. A leftover value from the third freeze
            // would otherwise hide a missing freeze, and "declined" needs it to stay null.
            ChillSystem.LastFreeze = null;
            yield return TestRunner.ChillHits(player, target, 3);
            bool declined = !ChillSystem.IsFrozen(target) && ChillSystem.LastFreeze == null;
            this.AddRow("Declining freezes then immunity", "Keep re-freezing the same boar; note the shorter freezes and then no freeze", "freezes of 1 s then 0.5 s, then no freeze",
                string.Format("{0:0.##} s, {1:0.##} s, then frozen={2}", freeze2.HasValue ? new double?(freeze2.GetValueOrDefault().Item1) : null, freeze3.HasValue ? new double?(freeze3.GetValueOrDefault().Item1) : null, ChillSystem.IsFrozen(target)),
                freeze2.HasValue && freeze3.HasValue && TestRunner.Near((float)freeze2.Value.Item1, 1f, 0.05f) && TestRunner.Near((float)freeze3.Value.Item1, 0.5f, 0.05f) && declined);
            // Waits out the immunity, then clears LastFreeze again. Only a freeze from this round
            // can then count, and it must be 2 s as at the start of the sequence.
            yield return new WaitForSeconds(8.5f);
            ChillSystem.LastFreeze = null;
            yield return TestRunner.ChillHits(player, target, 3);
            (double, bool)? freeze4 = ChillSystem.LastFreeze;
            this.AddRow("Recovery after immunity", "Wait out the immunity, freeze it again", "freezes again for 2 s (sequence restarted)",
                string.Format("{0:0.##} s", freeze4.HasValue ? new double?(freeze4.GetValueOrDefault().Item1) : null), freeze4.HasValue && TestRunner.Near((float)freeze4.Value.Item1, 2f, 0.05f));
            // Entries that are already destroyed read as null under Unity's equality and are
            // skipped.
            foreach (GameObject gameObject in group)
            {
                if (gameObject != null)
                    ZNetScene.instance.Destroy(gameObject);
            }
            ChillSystem.UseRolls(TestRunner.Fixed40());
            GameObject eik = TestRunner.SpawnPrefab(player, "Eikthyr", out Vector3 _);
            Character eikthyr = eik != null ? eik.GetComponent<Character>() : null;
            // If Eikthyr fails to spawn, a failing row is recorded instead of skipping the check.
            if (eikthyr != null)
            {
                yield return new WaitForSeconds(0.5f);
                yield return TestRunner.ChillHits(player, eikthyr, 6);
                this.AddRow("Bosses cannot be frozen", "Hit a boss repeatedly with the frost bolt", "no freeze, no Chill",
                    string.Format("frozen={0}, meter {1:0.#}", ChillSystem.IsFrozen(eikthyr), ChillSystem.Meter(eikthyr)),
                    !ChillSystem.IsFrozen(eikthyr) && ChillSystem.Meter(eikthyr) < 0.01);
                ZNetScene.instance.Destroy(eik);
            }
            else
                this.AddRow("Bosses cannot be frozen", "Hit a boss repeatedly with the frost bolt", "no freeze", "could not spawn Eikthyr", false);
            (string, string, bool, bool)[] scenarios = new (string, string, bool, bool)[]
            {
                ("Frost Burst builds Chill (once per target)", "frost", false, true),
                ("Fire Burst builds no Chill", "fire", false, false),
                ("Prismatic Convergence builds no Chill", "frost", true, false)
            };
            // Each tuple gives the row label, the school for slot 5, whether to cast Convergence
            // instead of Burst, and whether Chill should build.
            foreach (var (label, school, prismatic, builds) in scenarios)
            {
                ChillSystem.UseRolls(TestRunner.Fixed40());
                this.Select(state, 5, school);
                this.Select(state, 20, prismatic ? "prismatic_convergence" : null);
                player.AddEitr(10000f);
                Spells.ResetCooldowns();
                yield return new WaitForSeconds(0.5f);
                group = TestRunner.SpawnCluster(player, 6, out Vector3 p, "Boar", 8f);
                // The keys are taken before the cast, and the meters are later read through
                // MeterByKey with them.
                List<long> keys = (from g in @group select ChillSystem.Key(g.GetComponent<Character>())).ToList();
                // LastArea is cleared so the hit count comes only from this cast. If it stays
                // null, the count is 0 and the row fails.
                Spells.LastArea = null;
                if (prismatic)
                    Spells.CastConvergence(player, p);
                else
                    Spells.CastBurst(player, p);
                yield return new WaitForSeconds(0.4f);
                int hit = (Spells.LastArea != null ? new int?(Spells.LastArea.GetValueOrDefault().Item1) : null) ?? 0;
                // A meter above 30 counts as "about 40", and any value above 0.01 counts as some
                // Chill.
                int withChill = keys.Count((long k) => ChillSystem.MeterByKey(k) > 30.0);
                int withAny = keys.Count((long k) => ChillSystem.MeterByKey(k) > 0.01);
                this.AddRow(label, "Cast the spell on a group of boars and watch whether they start freezing",
                    builds ? "all 6 targets at about 40 Chill" : "no Chill on any target",
                    string.Format("spell hit {0}; {1} at about 40, {2} with any Chill", hit, withChill, withAny),
                    hit == 6 && (builds ? withChill == 6 : withAny == 0));
                foreach (GameObject gameObject in group)
                {
                    if (gameObject != null)
                        ZNetScene.instance.Destroy(gameObject);
                }
                // A short pause after the boars are destroyed, before the next scenario spawns its
                // group.
                yield return new WaitForSeconds(0.3f);
            }
            // Clears the school and spell slots the scenarios set.
            this.Select(state, 20, null);
            this.Select(state, 5, null);
        }
    }
}
