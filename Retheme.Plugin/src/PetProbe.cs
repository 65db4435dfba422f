/*
 * Checks one summon path inside a running game and records what went wrong. A caller takes a
 * Baseline of characters and network views, spawns the pet through the supplied summon delegate,
 * and waits until it is networked and awake. It then samples nearby renderers for oversized meshes
 * or particles, dismisses the pet and compares what remains against the snapshot. Every check
 * appends a message to Failures instead of throwing, so a run continues and Summary condenses the
 * result. Spawn, WaitReady, WatchVisuals, Dismiss and Cycle are coroutines and must be yielded
 * from a Unity coroutine.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using BepInEx;
using HarmonyLib;
using Jotunn.Configs;
using Jotunn.Entities;
using Jotunn.Managers;
using Jotunn.Utils;
using UnityEngine;
using Logger = Jotunn.Logger;
using Object = UnityEngine.Object;

namespace Retheme.Plugin
{
    /// <summary>
    /// In-game verification. Drives the summon paths, samples the visuals, and tears down,
    /// then reports the failures it found.
    /// </summary>
    internal sealed class PetProbe
    {
        /// <summary>
        /// Prefixes every failure message so reports from several probes can be told apart.
        /// </summary>
        public readonly string Label;
        /// <summary>
        /// Invoked on every read of Pet, so the probe always sees what the getter returns right
        /// now, including null after a dismissal.
        /// </summary>
        readonly Func<Character> _current;
        readonly Action _summon, _dismiss;

        /// <summary>
        /// Filled by Baseline; in AssertNoLeaks' default mode BaselineCharacters is subtracted from
        /// the current character count.
        /// </summary>
        public int BaselineCharacters, BaselineNetObjects;
        /// <summary>
        /// Accumulates across calls until Baseline clears it; duplicates are kept here and only
        /// collapsed in Summary.
        /// </summary>
        public readonly List<string> Failures = new();

        /// <summary>Mesh renderers past this extent are a scale accident.</summary>
        public float MaxMeshExtent = 10f;

        /// <summary>Particles larger than this are projectile-sized clouds.</summary>
        public float MaxParticleSize = 2f;

        /// <summary>Visual checks only look this close: everything a pet owns is parented
        /// somewhere on it; the rest of the scene is the world, not the pet.</summary>
        public float ProbeRadius = 12f;

        /// <summary>
        /// When set, AssertNoLeaks identifies leftovers with this predicate instead of by count
        /// deltas.
        /// </summary>
        public Func<Character, bool> IsPetCreature;

        /// <summary>
        /// Snapshot of views that existed at Baseline; any view not in it counts as new. It starts
        /// empty, so before Baseline every view is treated as new.
        /// </summary>
        HashSet<ZNetView> _baseViews = new();

        /// <summary>
        /// Handle to ZNetScene's private instance dictionary, the source for both counting and
        /// enumerating network views; callers check it for null before use.
        /// </summary>
        static readonly FieldInfo Instances = AccessTools.Field(typeof(ZNetScene), "m_instances");

        public PetProbe(string label, Func<Character> current, Action summon, Action dismiss)
        {
            Label = label;
            _current = current;
            _summon = summon;
            _dismiss = dismiss;
        }

        public Character Pet => _current();

        /// <summary>
        /// Returns 0 when there is no scene or the field was not found, otherwise the dictionary's
        /// entry count.
        /// </summary>
        public static int NetObjectCount()
        {
            if (ZNetScene.instance == null || Instances == null) return 0;
            var d = (System.Collections.IDictionary)Instances.GetValue(ZNetScene.instance);
            return d.Count;
        }

        public static int CharacterCount() => Character.GetAllCharacters().Count;

        /// <summary>
        /// Destroyed views compare equal to null under Unity's rules and are filtered out.
        /// </summary>
        static IEnumerable<ZNetView> AllViews()
        {
            if (ZNetScene.instance == null || Instances == null)
                return Enumerable.Empty<ZNetView>();
            var d = (System.Collections.IDictionary)Instances.GetValue(ZNetScene.instance);
            return d.Values.Cast<ZNetView>().Where(v => v != null);
        }

        /// <summary>
        /// Must run before the cycle under test: it resets Failures and fixes the snapshot that
        /// leak checks compare against.
        /// </summary>
        public void Baseline()
        {
            BaselineCharacters = CharacterCount();
            BaselineNetObjects = NetObjectCount();
            _baseViews = new HashSet<ZNetView>(AllViews());
            Failures.Clear();
        }

        public IEnumerator Spawn()
        {
            _summon();
            yield return WaitReady(3f);
        }

        /// <summary>
        /// The loop counter advances a fixed 0.1 per poll, so a timeout of 3 means about 30 polls,
        /// not exact wall time. Ready means the pet exists, its ZNetView is valid and its MonsterAI
        /// is not sleeping; a pet with no MonsterAI counts as awake.
        /// </summary>
        public IEnumerator WaitReady(float timeout)
        {
            for (float t = 0f; t < timeout; t += 0.1f)
            {
                Character c = Pet;
                if (c != null && c.GetComponent<ZNetView>() is { } nv && nv.IsValid()
                    && !(c.GetComponent<MonsterAI>()?.IsSleeping() ?? false))
                {
                    // Extra settle time after the pet first looks ready, before callers start
                    // inspecting it.
                    yield return new WaitForSeconds(0.2f);
                    yield break;
                }
                yield return new WaitForSeconds(0.1f);
            }
            // Reached only when every poll failed.
            Failures.Add($"{Label}: pet never became ready");
        }

        /// <summary>Anything near the pet rendering past the size limits, right now.</summary>
        public List<string> OversizedNow()
        {
            // With no pet the result is empty, so visual checks pass silently.
            var suspects = new List<string>();
            Character c = Pet;
            if (c == null) return suspects;
            Vector3 pos = c.transform.position;

            // Exact renderers only; Resources.FindObjectsOfTypeAll also returns prefab assets,
            // which carry huge mesh bounds in a shared coordinate space and are not pet content.
            foreach (Renderer r in Object.FindObjectsOfType<Renderer>())
            {
                // Disabled renderers and inactive objects are ignored, and trail and line
                // renderers are excluded from both checks.
                if (r == null || !r.enabled || !r.gameObject.activeInHierarchy) continue;
                if (r is TrailRenderer || r is LineRenderer) continue;
                Bounds b = r.bounds;
                // Distance is measured from the bounds centre; with radius 12, a renderer centred
                // 15 units away is skipped even if it belongs to the pet.
                if (Vector3.Distance(b.center, pos) > ProbeRadius) continue;
                if (r is ParticleSystemRenderer pr)
                {
                    var ps = pr.GetComponent<ParticleSystem>();
                    // Only live particles of systems parented under the pet are measured.
                    if (ps == null || ps.particleCount == 0) continue;
                    if (!ps.transform.IsChildOf(c.transform)) continue;
                    // At most 64 particles are sampled; n is the number GetParticles actually
                    // copied.
                    var parts = new ParticleSystem.Particle[Mathf.Min(ps.particleCount, 64)];
                    int n = ps.GetParticles(parts);
                    // Locally scaled systems use their sizes as they are; the others are
                    // multiplied by the emitter's world scale.
                    float ms = ps.main.scalingMode == ParticleSystemScalingMode.Local
                        ? 1f : ps.transform.lossyScale.x;
                    // Stops at the first oversized particle, so each system is reported at most
                    // once per sample. Example: size 1.5 under non-local scaling with lossyScale.x
                    // 2 gives 3, which exceeds the default 2 and is flagged.
                    for (int i = 0; i < n; i++)
                    {
                        float cur = parts[i].GetCurrentSize(ps) * ms;
                        if (cur > MaxParticleSize)
                        {
                            suspects.Add($"particle {ps.transform.name} size {cur:0.#}");
                            break;
                        }
                    }
                }
                else if (r.transform.IsChildOf(c.transform) && b.size.magnitude > MaxMeshExtent)
                {
                    suspects.Add($"renderer {r.name} extent {b.size.magnitude:0.#}");
                }
            }
            return suspects;
        }

        /// <summary>Watch for <paramref name="seconds"/>, sampling every 100 ms.</summary>
        public IEnumerator WatchVisuals(float seconds)
        {
            // A set, so a suspect seen in many samples is reported once; the message embeds the
            // rounded size, so a changing size yields separate entries.
            var seen = new HashSet<string>();
            for (float t = 0f; t < seconds; t += 0.1f)
            {
                foreach (string s in OversizedNow()) seen.Add(s);
                yield return new WaitForSeconds(0.1f);
            }
            // Failures are recorded only after the whole watch has ended.
            foreach (string s in seen)
                Failures.Add($"{Label}: oversized {s}");
        }

        public void AssertNoNestedNetViews()
        {
            Character c = Pet;
            if (c == null) return;
            // Includes inactive children; any ZNetView on a GameObject other than the pet's own is
            // a failure.
            foreach (ZNetView nv in c.GetComponentsInChildren<ZNetView>(true))
            {
                if (nv.gameObject != c.gameObject)
                    Failures.Add($"{Label}: nested ZNetView on '{nv.name}'");
            }
        }

        public void AssertSingle(Func<Character, bool> isPetPrefab)
        {
            // Counts living characters that match, so both zero and two or more pets fail.
            int n = Character.GetAllCharacters().Count(
                c => c != null && !c.IsDead() && isPetPrefab(c));
            if (n != 1)
                Failures.Add($"{Label}: expected 1 pet, found {n}");
        }

        /// <summary>
        /// Waits a fixed time, 3 s by default, so despawns can finish before leak checks run.
        /// </summary>
        public IEnumerator Dismiss(float settle = 3f)
        {
            _dismiss();
            yield return new WaitForSeconds(settle);
        }

        /// <summary>After dismissing, nothing that was not there before should remain.</summary>
        public void AssertNoLeaks(int slack = 0)
        {
            if (IsPetCreature != null)
            {
                // Real-pet mode: leaks are defined by the creature's own component, not by a
                // character-count delta.
                int creatures = Character.GetAllCharacters().Count(c => c != null && IsPetCreature(c));
                var viewLeaks = AllViews()
                    .Where(v => !_baseViews.Contains(v) && v.GetComponent<Character>() is { } ch
                                 && IsPetCreature(ch))
                    .ToList();
                // Slack is the number of leftovers tolerated; with the default 0, a single
                // remaining creature fails.
                if (creatures > slack)
                    Failures.Add($"{Label}: {creatures} pet creature(s) still present after dismiss");
                if (viewLeaks.Count > slack)
                    Failures.Add($"{Label}: {viewLeaks.Count} stray pet network object(s) after dismiss: "
                                 + string.Join(",", viewLeaks.Select(v => v.name).Take(4)));
                // Skips the count-based checks below.
                return;
            }

            // Can be negative when characters left the scene; only a rise above slack fails.
            int dChar = CharacterCount() - BaselineCharacters;
            // Views named with the sfx_, vfx_ or fx_ prefixes are not counted as leaks.
            var leaks = AllViews()
                .Where(v => !_baseViews.Contains(v)
                            && !v.name.StartsWith("sfx_") && !v.name.StartsWith("vfx_")
                            && !v.name.StartsWith("fx_"))
                .ToList();
            if (dChar > slack)
                Failures.Add($"{Label}: {dChar} stray character(s) after dismiss");
            if (leaks.Count > slack)
                Failures.Add($"{Label}: {leaks.Count} stray network object(s) after dismiss: "
                             + string.Join(",", leaks.Select(v => v.name).Take(4)));
        }

        /// <summary>
        /// Never calls Baseline, so every iteration is compared against the caller's single
        /// snapshot, using slack 0 and a 3 s settle.
        /// </summary>
        public IEnumerator Cycle(int times, float watchSeconds)
        {
            for (int i = 0; i < times; i++)
            {
                yield return Spawn();
                AssertNoNestedNetViews();
                yield return WatchVisuals(watchSeconds);
                yield return Dismiss();
                AssertNoLeaks();
            }
        }

        /// <summary>
        /// Returns "ok" when nothing failed, otherwise up to four distinct messages.
        /// </summary>
        public string Summary() => Failures.Count == 0
            ? "ok"
            : string.Join("; ", Failures.Distinct().Take(4));
    }
}
