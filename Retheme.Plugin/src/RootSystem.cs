/*
 * Roots characters in place for a number of seconds and draws roots around them. TryRoot asks a
 * RootTracker whether the root may apply, using an immunity window from config and eligibility
 * from ChillSystem, then records the end time and builds a visual from plain copies of stock root
 * meshes. The AI patches call IsRooted and Hold on every AI update. Tick must run regularly to
 * hold and animate rooted characters and to release those that are dead, gone or expired. Reset
 * drops the tracker, every entry and every visual.
 */
using System.Collections.Generic;
using System.Linq;
using Retheme.Core;
using UnityEngine;

namespace Retheme.Plugin
{
    internal static class RootSystem
    {
        /// <summary>
        /// Keyed by ChillSystem.Key; replacing it on Reset also clears all immunity windows.
        /// </summary>
        private static RootTracker _tracker = new RootTracker();
        /// <summary>
        /// The value is the Time.time at which the root ends.
        /// </summary>
        private static readonly Dictionary<Character, double> Rooted = new Dictionary<Character, double>();

        // Stock root meshes - shared from its prefabs, never instantiated.
        private static readonly string[] RootMeshNames =
            { "root07", "root11", "root07", "root11", "root12" };
        private static readonly Dictionary<Character, RootVisual> Visuals =
            new Dictionary<Character, RootVisual>();
        private static readonly HashSet<string> MissingMeshes = new HashSet<string>();

        internal static void Reset()
        {
            _tracker = new RootTracker();
            Rooted.Clear();
            foreach (RootVisual v in Visuals.Values)
                if (v.Go != null) Object.Destroy(v.Go);
            Visuals.Clear();
            LastEntangle = null;
        }
        /// <summary>
        /// Counts from the last entangle cast; Reset sets it back to null.
        /// </summary>
        internal static System.Nullable<(int Rooted, int ImmuneRefused, int Targets)> LastEntangle;

        internal static bool IsRooted(Character c)
        {
            double until;
            // Entries stay until Tick removes them, so the time comparison is what makes an
            // expired entry count as free.
            return c != null && Rooted.TryGetValue(c, out until) && Time.time < until;
        }

        /// <summary>
        /// Counts only live, unexpired entries, which also skips those Tick has not yet removed.
        /// </summary>
        internal static int RootedCount => Rooted.Count(kv =>
            kv.Key != null && Time.time < kv.Value);

        internal static bool TryRoot(Character c, float seconds)
        {
            MageConfig cfg = RethemePlugin.Config;
            bool eligible = ChillSystem.Eligible(c);
            // When the tracker refuses, for example inside the immunity window, nothing is
            // recorded and no effect plays.
            if (!_tracker.TryRoot(ChillSystem.Key(c), Time.time, seconds,
                    cfg.EntangleImmunitySeconds, eligible)) return false;

            // A second root on the same character overwrites its end time.
            Rooted[c] = Time.time + seconds;
            RootVisual made = MakeRoots(c, seconds);
            // If no root mesh was found, the root still holds but has no tracked visual.
            if (made != null) Visuals[c] = made;
            ChillSystem.PlayEffect("fx_RootAshlands", c.transform.position, 0f);
            RethemePlugin.Logger.LogInfo("[entangle] " + c.m_name + " rooted " + seconds.ToString("0.##") + "s");
            return true;
        }

        // Zero planar movement while rooted: the AI update patches call this
        // each tick; the rigidbody is zeroed too so a pushed creature does not
        // keep drifting.
        internal static void Hold(Character c)
        {
            ChillSystem.Hold(c);
            Rigidbody body = c.GetComponent<Rigidbody>();
            if (body != null)
                body.velocity = new Vector3(0f, body.velocity.y, 0f);
        }

        internal static void Tick()
        {
            if (Rooted.Count == 0) return;
            // A copy is iterated because entries are removed inside the loop.
            foreach (var kv in Rooted.ToList())
            {
                Character c = kv.Key;
                // Unity's null check also catches characters that were destroyed.
                if (c == null || c.IsDead() || Time.time >= kv.Value)
                {
                    Rooted.Remove(kv.Key);
                    if (Visuals.TryGetValue(kv.Key, out RootVisual old))
                    {
                        // The short delay lets the break-up effect play over the roots before they
                        // vanish.
                        if (old.Go != null) Object.Destroy(old.Go, 0.4f);
                        Visuals.Remove(kv.Key);
                        if (c != null) ChillSystem.PlayEffect("vfx_greydwarf_root_destroyed",
                            c.transform.position, 0.6f);
                    }
                    if (c != null) RethemePlugin.Logger.LogInfo("[entangle] " + c.m_name + " released");
                    continue;
                }
                Hold(c);
                if (Visuals.TryGetValue(c, out RootVisual v)) Animate(v, c);
            }
        }

        // Plain copies of the root meshes: no components execute, nothing is spawned.
        private static GameObject PlainCopy(string prefabName, Transform parent)
        {
            // Takes the first MeshFilter that has a shared mesh, inactive children included, and
            // copies only its mesh and materials, so no script on the prefab runs.
            GameObject src = ZNetScene.instance != null ? ZNetScene.instance.GetPrefab(prefabName) : null;
            var mf = src != null ? src.GetComponentsInChildren<MeshFilter>(true)
                .FirstOrDefault(f => f.sharedMesh != null) : null;
            MeshRenderer mr = mf != null ? mf.GetComponent<MeshRenderer>() : null;
            if (mf == null || mr == null)
            {
                // Each missing prefab name is warned about once; the caller skips that root.
                if (MissingMeshes.Add(prefabName))
                    RethemePlugin.Logger.LogWarning("[entangle] root mesh " + prefabName + " not found");
                return null;
            }
            var go = new GameObject("retheme_root_" + prefabName);
            go.transform.SetParent(parent, false);
            go.AddComponent<MeshFilter>().sharedMesh = mf.sharedMesh;
            var r = go.AddComponent<MeshRenderer>();
            r.sharedMaterials = mr.sharedMaterials;
            r.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.On;
            return go;
        }

        /// <summary>
        /// Start and End are Time.time values; Height is how far the holder sits below the
        /// character while rising and sinking.
        /// </summary>
        private sealed class RootVisual
        {
            public GameObject Go;
            public float Start;
            public float End;
            public float Height;
        }

        // ringRadius null = random spread around the target; set = fixed ring offset.
        private static RootVisual MakeRoots(Character c, float seconds, int count = 7,
            float height = 1.35f, float? ringRadius = null)
        {
            var holder = new GameObject("retheme_roots");
            holder.transform.position = c.transform.position;

            for (int i = 0; i < count; i++)
            {
                // Names are used in turn: with five names, root 5 uses name 0 again.
                GameObject root = PlainCopy(RootMeshNames[i % RootMeshNames.Length], holder.transform);
                if (root == null) continue;
                // Roots are spread evenly around the target: with 7 roots they sit about 51.4°
                // apart, each shifted up to ±14°.
                float a = i * 360f / count + Random.Range(-14f, 14f);
                float dist = ringRadius ?? Random.Range(0.45f, 0.78f);
                Mesh mesh = root.GetComponent<MeshFilter>().sharedMesh;
                float meshHeight = Mathf.Max(0.5f, mesh.bounds.size.y);
                // Scales each mesh to about the wanted height: height 1.35, a random factor of 1.0
                // and a 2 m mesh give 0.675, kept between 0.15 and 2.
                float sizeScale = Mathf.Clamp(height * Random.Range(0.8f, 1.25f) / meshHeight,
                    0.15f, 2f);
                root.transform.localScale = Vector3.one * sizeScale;
                // Turned to face outward along its angle, then tilted 18–34° so the roots lean.
                root.transform.localRotation = Quaternion.Euler(0f, a, 0f)
                    * Quaternion.Euler(Random.Range(18f, 34f), 0f, 0f);
                root.transform.localPosition = Quaternion.Euler(0f, a, 0f) * new Vector3(0f, 0f, dist);
            }
            // With no mesh found at all, the empty holder is removed and no visual is returned.
            if (holder.transform.childCount == 0)
            {
                Object.Destroy(holder);
                return null;
            }

            // Destroyed 1.5 s after the root ends, even if Tick never releases it.
            Object.Destroy(holder, seconds + 1.5f);
            return new RootVisual { Go = holder, Start = Time.time,
                End = Time.time + seconds, Height = height };
        }

        // Short floor roots gripping the target's feet; an empty holder when meshes are absent.
        internal const string PinSnareName = "retheme_pin_snare";

        internal static GameObject MakePinSnare(Character c, float seconds)
        {
            // With reduced cast effects the snare has no object, only the hold.
            if (Spells.CastFx < 0.5f) return null; // reduced effects: instant hold, no effect object
            Bounds b = c.GetCollider().bounds;
            // Ring sits just outside the victim's own size.
            float snareRadius = Mathf.Max(0.65f, Mathf.Max(b.extents.x, b.extents.z) + 0.28f);
            // Short floor roots - the feet-hold read the Pin Snare asked for.
            float snareHeight = Mathf.Clamp(b.size.y * 0.32f, 0.7f, 1.8f);
            GameObject go = MakeRoots(c, seconds, count: 4, height: snareHeight,
                ringRadius: snareRadius)?.Go;
            if (go == null)
            {
                go = new GameObject(PinSnareName);
                Object.Destroy(go, seconds + 1.5f);
            }
            // The fallback object and the root holder both carry PinSnareName.
            go.name = PinSnareName;
            // Contact at the feet, not at the chest: the snare lives on the ground.
            go.transform.position = new Vector3(b.center.x, b.min.y + 0.2f, b.center.z);
            // Keeping world position lets the snare follow the victim from where it was placed.
            go.transform.SetParent(c.transform, true);
            return go;
        }

        internal static void Pulse(Vector3 point, float radius)
        {
            ChillSystem.PlayEffect("fx_gdking_rootspawn", point, 0.9f);
            ChillSystem.PlayEffect("sfx_weapons_nature_root", point, 1.2f);
        }

        // Rise out of the ground, hold, sink back.
        private static void Animate(RootVisual v, Character c)
        {
            if (v.Go == null) return;
            float now = Time.time;
            // Rises over the first 0.3 s: with Height 1.35, 0.15 s after the start the offset is
            // about −0.675.
            float rise = Mathf.SmoothStep(-v.Height, 0f, (now - v.Start) / 0.3f);
            float sink = Mathf.SmoothStep(0f, -v.Height, (now - (v.End - 0.3f)) / 0.3f);
            // Min keeps the lower of the two offsets; before the last 0.3 s only the rise counts,
            // and in the last 0.3 s the roots sink back to −Height.
            v.Go.transform.position = c.transform.position + Vector3.up * Mathf.Min(rise,
                now > v.End - 0.3f ? sink : 0f);
        }
    }
}
