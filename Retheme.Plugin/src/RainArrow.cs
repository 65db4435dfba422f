/*
 * Spawns a falling arrow that copies only the renderable meshes of a source arrow, sets it high
 * above a ground point and aims it there. It stays inactive until the delay passes, then eases
 * down, plays a hit sound once on landing and removes itself after a short stay.
 */
using UnityEngine;

namespace Retheme.Plugin
{
    // Arrow-rain arrow-fall: an arrow falling down onto its waypoint, built
    // from copies of a source arrow's meshes under a fresh GameObject (nothing
    // game-owned is spawned or parented onto).
    internal sealed class RainArrow : MonoBehaviour
    {
        private Vector3 _from;
        private Vector3 _to;
        private float _start;
        private float _fall;
        private float _stay;
        private bool _landed;

        // Copy the arrow's meshes onto one root GameObject.
        internal static void Spawn(GameObject source, Vector3 ground, float delay)
        {
            GameObject root = new GameObject("RethemeRainArrow");
            foreach (MeshFilter f in source.GetComponentsInChildren<MeshFilter>(true))
            {
                MeshRenderer r = f.GetComponent<MeshRenderer>();
                if (r == null || f.sharedMesh == null)
                {
                    continue;
                }
                GameObject g = new GameObject(f.name);
                g.transform.SetParent(root.transform, false);
                // Positions and rotations are taken relative to the source root, so the copied
                // parts keep the arrow's shape whatever its world pose.
                g.transform.localPosition = source.transform.InverseTransformPoint(f.transform.position);
                g.transform.localRotation = Quaternion.Inverse(source.transform.rotation) * f.transform.rotation;
                // World scale becomes local scale because the new root keeps unit scale.
                g.transform.localScale = f.transform.lossyScale;
                g.AddComponent<MeshFilter>().sharedMesh = f.sharedMesh;
                Renderer mr = g.AddComponent<MeshRenderer>();
                mr.sharedMaterials = r.sharedMaterials;
                mr.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            }
            RainArrow c = root.AddComponent<RainArrow>();
            c._to = ground;
            // Start point is 13 m up, shifted up to 2.5 m sideways on each axis, so the arrows
            // come down at slight angles.
            c._from = ground + new Vector3(Random.Range(-2.5f, 2.5f), 13f, Random.Range(-2.5f, 2.5f));
            c._start = Time.time + delay;
            // Fall time ~0.33 s from 13 m.
            c._fall = Random.Range(0.28f, 0.4f);
            c._stay = 1.3f;
            root.transform.position = c._from;
            root.transform.rotation = Quaternion.LookRotation((c._to - c._from).normalized);
            root.SetActive(false);
            c.Invoke(nameof(Show), delay);
        }

        private void Show() { gameObject.SetActive(true); }

        private void Update()
        {
            // _start already includes the delay, so elapsed is negative until the arrow is due.
            float elapsed = Time.time - _start;
            if (elapsed < 0f)
            {
                return;
            }
            if (!_landed)
            {
                float k = Mathf.Clamp01(elapsed / _fall);
                // Squaring k makes the fall speed up; halfway through the fall time (k = 0.5) the
                // arrow has covered only 25% of the path.
                transform.position = Vector3.Lerp(_from, _to, k * k);
                if (k >= 1f)
                {
                    _landed = true;
                    // Resetting _start makes the stay countdown run from the landing.
                    _start = Time.time;
                    ChillSystem.PlayEffect("sfx_arrow_hit", _to, 0.25f);
                }
                return;
            }
            if (Time.time - _start > _stay)
            {
                Destroy(gameObject);
            }
        }
    }
}
