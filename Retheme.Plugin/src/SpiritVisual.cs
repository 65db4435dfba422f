using System.Collections;
using System.IO;
using System.Reflection;
using HarmonyLib;
using UnityEngine;
using UnityEngine.Rendering;

namespace Retheme.Plugin
{
    /// <summary>
    /// Ghost and spirit-orb visuals. Materials and ghost frames are statics created on first use
    /// and shared afterwards.
    /// </summary>
    internal static class SpiritVisual
    {
        private static Material _mat;

        /// <summary>
        /// Raised when an orb is made in Live and lowered when that coroutine finishes.
        /// </summary>
        internal static int LiveCount;

        /// <summary>Name of the oath ghost's game object.</summary>
        internal const string OathGhostName = "retheme_oath_ghost";

        private static Sprite[] _frontFrames;
        private static Sprite[] _sideFrames;

        private static Material _movingMat;

        /// <summary>World width of a ghost frame, in units.</summary>
        internal const float GhostWorldSize = 2.2f;

        /// <summary>The ghost is a billboard: it shows the front view while moving toward or away
        /// from the camera and the side view while crossing.</summary>
        internal static GameObject CreateOathGhost(Vector3 at)
        {
            var go = new GameObject(OathGhostName) { transform = { position = at } };
            var rend = go.AddComponent<SpriteRenderer>();
            // The billboard component owns the frames and the flip.
            rend.sharedMaterial = _movingMat ?? (_movingMat = new Material(Shader.Find("Sprites/Default")));
            rend.shadowCastingMode = ShadowCastingMode.Off;
            rend.receiveShadows = false;

            // Added after the SpriteRenderer because the billboard's Awake looks it up; in the
            // other order its renderer would stay null and it would never draw.
            go.AddComponent<OathGhostBillboard>();

            // Same colour, range and intensity as the spirit orb's light.
            var light = go.AddComponent<Light>();
            light.color = new Color(0.55f, 0.85f, 1f);
            light.range = 5f;
            light.intensity = 1.4f;
            return go;
        }

        /// <summary>Front or side frames, loaded once and cached.</summary>
        internal static Sprite[] GhostFrames(bool front)
        {
            if (front)
            {
                // Frames load on first request. A missing frame stays null in the cached array and
                // is never retried.
                return _frontFrames ?? (_frontFrames = LoadGhost("front", new Vector2(0.5f, 0.6f)));
            }

            return _sideFrames ?? (_sideFrames = LoadGhost("side", new Vector2(0.78f, 0.55f)));
        }

        private static Sprite[] LoadGhost(string kind, Vector2 pivot)
        {
            // Always three frames per view, read from resources named ghost-{kind}-01 to -03.
            var sprites = new Sprite[3];
            Assembly own = typeof(SpiritVisual).Assembly;
            for (int i = 0; i < 3; i++)
            {
                using (Stream s = own.GetManifestResourceStream($"oathghost.ghost-{kind}-0{i + 1}.png"))
                {
                    // A missing resource leaves its slot null, so users of the frames must skip
                    // null entries.
                    if (s == null)
                    {
                        RethemePlugin.Logger.LogWarning($"[oath] ghost frame {kind} {i + 1} missing");
                        continue;
                    }

                    var bytes = new byte[s.Length];
                    int read = 0;
                    // Read may return fewer bytes than asked, so loop until the buffer is full or
                    // the stream ends.
                    while (read < bytes.Length)
                    {
                        int chunk = s.Read(bytes, read, bytes.Length - read);
                        if (chunk <= 0)
                        {
                            break;
                        }

                        read += chunk;
                    }

                    // The 2x2 size is a placeholder; LoadImage resizes the texture to the image's
                    // own dimensions.
                    var tex = new Texture2D(2, 2, TextureFormat.RGBA32, false)
                    {
                        wrapMode = TextureWrapMode.Clamp,
                        filterMode = FilterMode.Bilinear,
                    };
                    tex.LoadImage(bytes);
                    // Pixels per unit is width / GhostWorldSize, so a 440 px frame gets 200 px per
                    // unit and spans 2.2 units at any resolution.
                    sprites[i] = Sprite.Create(tex, new Rect(0, 0, tex.width, tex.height), pivot, tex.width / GhostWorldSize);
                }
            }

            return sprites;
        }

        private static GameObject CreateOrb(string name, Vector3 at, float scale)
        {
            GameObject go = GameObject.CreatePrimitive(PrimitiveType.Sphere);
            go.name = name;
            Collider col = go.GetComponent<Collider>();
            // Destroy only takes effect at the end of the frame, so the collider is disabled first
            // to keep it out of physics until then.
            col.enabled = false;
            Object.Destroy(col);
            go.transform.position = at;
            go.transform.localScale = Vector3.one * scale;
            Renderer r = go.GetComponent<Renderer>();
            r.shadowCastingMode = ShadowCastingMode.Off;
            r.receiveShadows = false;
            return go;
        }

        internal static void Spawn(Vector3 at, float lifetime)
        {
            if (RethemePlugin.Instance == null)
            {
                return;
            }

            // Lifetime is floored at 0.2 s. The coroutine runs on the plugin instance, so without
            // one nothing spawns.
            RethemePlugin.Instance.StartCoroutine(Live(at, Mathf.Max(0.2f, lifetime)));
        }

        private static IEnumerator Live(Vector3 at, float lifetime)
        {
            if (_mat == null)
            {
                _mat = new Material(Shader.Find("Sprites/Default"));
            }

            GameObject go = CreateOrb("retheme_spirit", at, 0.05f);
            var r = go.GetComponent<Renderer>();
            // Each orb gets its own copy of the material so fading its alpha leaves other orbs
            // alone.
            r.material = new Material(_mat) { color = new Color(0.65f, 0.92f, 1f, 0.95f) };
            var light = go.AddComponent<Light>();
            light.color = new Color(0.55f, 0.85f, 1f);
            light.range = 5f;
            light.intensity = 1.4f;
            LiveCount++;

            // A random phase keeps orbs spawned together from wobbling in step.
            float seed = Random.value * 10f;
            for (float t = 0f; t < lifetime; t += Time.deltaTime)
            {
                // Stops early if something else destroyed the orb.
                if (go == null)
                {
                    break;
                }

                // Fade-in covers the first 0.2 s and fade-out the last 0.35 s. At the minimum
                // lifetime of 0.2 s, fade-out starts at 0.2 / 0.35 ≈ 0.57, so the orb never
                // reaches full alpha.
                float fadeIn = Mathf.Clamp01(t / 0.2f);
                float fadeOut = Mathf.Clamp01((lifetime - t) / 0.35f);
                // Wobbles about the spawn point by up to 0.08 units on x and z and 0.12 on y.
                go.transform.position = at + new Vector3(
                    Mathf.Sin((t * 5f) + seed) * 0.08f,
                    Mathf.Sin((t * 3f) + seed) * 0.12f,
                    Mathf.Cos((t * 4f) + seed) * 0.08f);
                // Scale grows from 0 to 0.34 over the fade-in, replacing the 0.05 set in CreateOrb
                // on the first frame.
                go.transform.localScale = Vector3.one * (0.34f * fadeIn);
                Color c = r.material.color;
                c.a = 0.95f * fadeOut;
                r.material.color = c;
                light.intensity = 1.4f * fadeOut;
                yield return null;
            }

            if (go != null)
            {
                Object.Destroy(go);
            }

            LiveCount--;
        }
    }

    /// <summary>
    /// Faces the oath ghost the way the camera faces and swaps between its two views: the front view
    /// while it moves toward or away from the camera, the side view while it crosses.
    /// </summary>
    internal sealed class OathGhostBillboard : MonoBehaviour
    {
        /// <summary>
        /// Frame indices played in a loop; frame 0 shows on every other step.
        /// </summary>
        private static readonly int[] Sequence = { 0, 1, 0, 2 };
        private SpriteRenderer _renderer;
        private Vector3 _direction = Vector3.forward; // the way it is moving, world space

        private Vector3 _last;
        private float _phase;

        private void Awake()
        {
            _renderer = GetComponent<SpriteRenderer>();
            // Seeding the last position makes the first LateUpdate see no movement and keep the
            // forward heading.
            _last = transform.position;
            // A random offset in 0 to 4, one full pass of Sequence, keeps several ghosts out of
            // lockstep.
            _phase = Random.value * 4f;
        }

        private void LateUpdate()
        {
            Camera cam = Camera.main;
            if (cam == null || _renderer == null)
            {
                return;
            }

            Vector3 pos = transform.position;
            Vector3 moved = pos - _last;
            _last = pos;
            // Only trust real movement; standing still keeps the last heading.
            if (moved.sqrMagnitude > 0.000001f)
            {
                _direction = moved.normalized;
            }

            Transform cam_t = cam.transform;
            transform.rotation = cam_t.rotation; // matching the camera keeps every frame's own horizon

            // Front view when the ghost moves toward or away from the camera; side view when crossing.
            float towardCam = Vector3.Dot(_direction, cam_t.forward); // <0 approaching, >0 receding
            float across = Vector3.Dot(_direction, cam_t.right);      // +screen right, -screen left
            // The front view is used when the heading is within about 57° of the camera axis,
            // since acos 0.55 ≈ 56.6°.
            bool front = Mathf.Abs(towardCam) > 0.55f;

            Sprite[] frames = SpiritVisual.GhostFrames(front);
            // Ten steps a second, so one pass of Sequence takes 0.4 s. At time 1.23 with phase 0,
            // 12.3 % 4 = 0.3, which gives step 0 and frame 0.
            Sprite frame = frames[Sequence[(int)((Time.time * 10f + _phase) % Sequence.Length)]];
            // A missing frame keeps the sprite already shown.
            if (frame != null)
            {
                _renderer.sprite = frame;
            }

            // Side frames face right in the source art; keep them facing the way they are moving.
            _renderer.flipX = !front && across < 0f;
            // Only the front view while moving away from the camera is tinted; every other case
            // draws white.
            _renderer.color = (front && towardCam > 0f)
                ? new Color(0.72f, 0.78f, 0.82f, 1f)
                : Color.white;
        }
    }
}
