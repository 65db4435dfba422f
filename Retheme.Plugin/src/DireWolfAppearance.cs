using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace Retheme.Plugin
{
    /// <summary>
    /// The greater-wolf appearance: a prepared charcoal coat, gold emissive eyes taken from the
    /// texture's own blue eye mask, and fitted brow and dorsal mane meshes. A missing helper
    /// degrades to the plain coat and painted eyes.
    /// </summary>
    internal sealed class DireWolfAppearance : MonoBehaviour
    {
        internal const string BrowName = "DireWolfBrow";
        internal const string ManeName = "DireWolfMane";

        /// The finished appearance per body texture and per body mesh. Every instance on a machine
        /// reuses these, so the readback that decides which texels are eyes happens at most once
        /// per texture and the fur fitting once per mesh.
        private static readonly Dictionary<Texture, Coat> Coats = new Dictionary<Texture, Coat>();
        /// <summary>
        /// Nothing here removes entries, so cached coats and fur meshes last the whole session and
        /// are shared by every wolf with the same texture or mesh.
        /// </summary>
        private static readonly Dictionary<Mesh, Fur> Meshes = new Dictionary<Mesh, Fur>();

        /// <summary>The prepared greater-wolf coat: the stock markings over a near-black base.</summary>
        private sealed class Coat
        {
            internal readonly Texture2D Albedo;
            internal readonly Texture2D Emission;
            internal readonly int EyePixels;

            internal Coat(Texture2D albedo, Texture2D emission, int eyePixels)
            {
                Albedo = albedo;
                Emission = emission;
                EyePixels = eyePixels;
            }
        }

        /// <summary>The brow and dorsal mane socketed to a greater wolf's own head and neck.</summary>
        private sealed class Fur
        {
            internal readonly Mesh Brow;
            internal readonly string Head;
            internal readonly Mesh Mane;
            internal readonly string Neck;

            internal Fur(Mesh brow, string head, Mesh mane, string neck)
            {
                Brow = brow;
                Head = head;
                Mane = mane;
                Neck = neck;
            }
        }

        /// <summary>Triangles gathered per bone, expressed in that bone's local space.</summary>
        private sealed class FurMesh
        {
            /// <summary>
            /// Root-local to bone-local: first out to world space, then into the bone.
            /// </summary>
            private readonly Matrix4x4 _toBone;
            private readonly List<Vector3> _vertices = new List<Vector3>();

            internal bool IsEmpty => _vertices.Count == 0;

            /// <param name="root">The creature's root — the frame the shape is given in.</param>
            /// <param name="bone">The bone the mesh will be parented to; triangles are added in its
            /// local space so the parenting is exact rather than approximate.</param>
            internal FurMesh(Transform root, Transform bone)
                => _toBone = bone.worldToLocalMatrix * root.localToWorldMatrix;

            /// <summary>A tapered tuft: a base seated around the root and a free tip swept out from
            /// it. Faces always wind outward so the normals read as fur rather than as folded
            /// skin.</summary>
            internal void Tuft(Vector3 root, Vector3 sweep, float halfWidth, float depth)
            {
                // The base is a cross around the root point: left and right across x, back raised
                // along y, front along z. A halfWidth of 0.1 puts left and right 0.2 apart.
                var left = root - Vector3.right * halfWidth;
                var right = root + Vector3.right * halfWidth;
                var back = root + Vector3.up * depth;
                var front = root + Vector3.forward * depth;
                var tip = root + sweep;
                // The average of the five corners lies inside the solid and only serves to orient
                // each face.
                var centre = (left + right + back + front + tip) / 5f;
                // Three sides meet at the tip and three faces close the base, so each tuft is 18
                // vertices.
                Face(left, tip, back, centre);
                Face(back, tip, right, centre);
                Face(right, tip, left, centre);
                Face(left, back, front, centre);
                Face(back, right, front, centre);
                Face(right, left, front, centre);
            }

            private void Face(Vector3 a, Vector3 b, Vector3 c, Vector3 centre)
            {
                // A normal pointing toward the centre means the face looks inward; swapping b and
                // c reverses its winding.
                if (Vector3.Dot(Vector3.Cross(b - a, c - a), centre - a) > 0f)
                {
                    var swap = c;
                    c = b;
                    b = swap;
                }
                // Vertices are stored already in bone space, so the built mesh needs no offset
                // once parented.
                _vertices.Add(_toBone.MultiplyPoint3x4(a));
                _vertices.Add(_toBone.MultiplyPoint3x4(b));
                _vertices.Add(_toBone.MultiplyPoint3x4(c));
            }

            internal Mesh Build(string name)
            {
                var mesh = new Mesh { name = name };
                mesh.SetVertices(_vertices);
                // No vertex is shared, so indices simply run 0..n-1 and RecalculateNormals gives
                // each face a flat normal.
                mesh.SetTriangles(Enumerable.Range(0, _vertices.Count).ToArray(), 0);
                mesh.RecalculateNormals();
                // The CPU copy is released; the mesh cannot be read back afterwards.
                mesh.UploadMeshData(true);
                return mesh;
            }
        }

        private static Shader _shader;
        private Material _coatMaterial;
        private Material _furMaterial;
        private Fur _fur;
        private Coat _coat;
        private int _rank;
        private bool _greater;
        /// <summary>Darkened with each evolution so a Greater wolf reads as one animal changing, not
        /// a new species.</summary>
        private float RankShade => _rank > 0 ? (_rank == 1 ? 0.86f : 0.72f) : 1f;

        /// <summary>True once the eye mask was actually found and its emission map is assigned —
        /// the one appearance element that can be verified without the game running.</summary>
        internal bool HasEmissiveEyes =>
            _coat != null && _coat.EyePixels > 0 && _coatMaterial != null &&
            _coatMaterial.IsKeywordEnabled("_EMISSION") &&
            _coatMaterial.GetTexture("_EmissionMap") == _coat.Emission;

        /// <summary>Whether the renderer is one of the brow or mane fur meshes AttachFur adds.</summary>
        internal static bool IsFur(MeshRenderer renderer) => renderer.name == BrowName || renderer.name == ManeName;

        /// <summary>
        /// Replaces the wolf's fur with the greater-wolf coat — Valheim's own wolf markings over a
        /// near-black fur — adds charcoal brow fur and a dorsal mane, and lights the eyes gold where
        /// the wolf's own blue eye mask paints them. The coat and the eye mask come out of one
        /// readback of the source texture.
        /// </summary>
        internal static void Apply(GameObject wolf, int rank)
        {
            // A wolf dressed once keeps its appearance; repeat calls change nothing.
            if (wolf.GetComponent<DireWolfAppearance>() != null) return;
            var body = FindBody(wolf);
            // StandardShader also fills the static shader that ApplyCoat and AttachFur build their
            // materials from, so it must run first.
            if (body == null || StandardShader() == null)
            {
                RethemePlugin.Logger.LogWarning(
                    "[wolf] no skinned wolf body or Standard shader; keeping the stock appearance");
                return;
            }
            var source = BodyTexture(body);
            if (source == null)
            {
                RethemePlugin.Logger.LogWarning("[wolf] body has no coat texture; keeping the stock appearance");
                return;
            }
            if (!Coats.TryGetValue(source, out var coat))
            {
                // The cache entry is written only when PaintCoat returns.
                try { Coats[source] = coat = PaintCoat(source); }
                catch (UnityException e)
                {
                    RethemePlugin.Logger.LogWarning(
                        $"[wolf] could not read the coat texture: {e.Message}");
                    // Cached nothing: the next wolf retries.
                    return;
                }
            }
            // The component is added only once a coat exists, so any earlier return leaves the
            // wolf undressed and free to be retried.
            var appearance = wolf.AddComponent<DireWolfAppearance>();
            appearance._rank = rank;
            appearance._coat = coat;
            appearance.ApplyCoat(body, source);

            var mesh = body.sharedMesh;
            if (!Meshes.TryGetValue(mesh, out var fur))
            {
                // A failed or empty fitting caches nothing, so every new wolf with this mesh tries
                // again.
                try { fur = FitFur(wolf.transform, body); }
                catch (UnityException e)
                {
                    RethemePlugin.Logger.LogWarning($"[wolf] could not sample the body mesh: {e.Message}");
                }
                if (fur != null) Meshes.Add(mesh, fur);
            }
            appearance._fur = fur;
            // With no fur this returns false and the wolf keeps only the coat.
            if (!appearance.AttachFur(body))
                RethemePlugin.Logger.LogWarning(
                    "[wolf] could not fit the brow and mane; using the dark coat and painted eyes");
        }

        /// <summary>Tints a wolf that already has its appearance to match its greater status and
        /// brightens its eyes. Idempotent: nothing to change when there is no wolf, no appearance,
        /// or the status already matches it.</summary>
        internal static void SyncGreater(GameObject wolf, bool greater)
        {
            var appearance = wolf != null ? wolf.GetComponent<DireWolfAppearance>() : null;
            if (appearance == null || appearance._coatMaterial == null) return;
            // A matching status returns here, so repeated calls cost nothing.
            if (appearance._greater == greater) return;
            appearance._greater = greater;
            var shade = appearance.RankShade;
            // For a greater rank-1 wolf, 0.86 becomes about (0.96, 0.86, 0.74), a warm tint;
            // otherwise neutral grey. Eye glow goes from the base 1.6 to 2.8.
            appearance._coatMaterial.SetColor("_Color",
                greater ? new Color(shade * 1.12f, shade * 1.00f, shade * 0.86f) : new Color(shade, shade, shade));
            appearance._coatMaterial.SetColor("_EmissionColor",
                new Color(1.0f, 0.9f, 0.2f) * (greater ? 2.8f : 1.6f));
        }

        internal bool Greater => _greater;

        /// <summary>The body to dress: the skinned renderer with the most vertices, however the
        /// model names and numbers it.</summary>
        private static SkinnedMeshRenderer FindBody(GameObject wolf) =>
            wolf.GetComponentsInChildren<SkinnedMeshRenderer>(true)
                .Where(renderer => renderer.sharedMesh != null)
                .OrderByDescending(renderer => renderer.sharedMesh.vertexCount)
                .FirstOrDefault();

        /// <summary>
        /// The first coat-drawing slot with a texture wins; null when no slot has one.
        /// </summary>
        private static Texture BodyTexture(Renderer body) => body.sharedMaterials
            .Where(material => material != null && material.HasProperty("_MainTex"))
            .Select(material => material.mainTexture)
            .FirstOrDefault(texture => texture != null);

        private static Shader StandardShader()
        {
            // A null result is not remembered, so the search repeats on the next call.
            if (_shader == null)
                _shader = Resources.FindObjectsOfTypeAll<Shader>()
                              .FirstOrDefault(shader => shader.name == "Standard") ??
                          Shader.Find("Standard");
            return _shader;
        }

        private void ApplyCoat(SkinnedMeshRenderer body, Texture source)
        {
            var shade = RankShade;
            // Each wolf gets its own material, so SyncGreater tints only that wolf; OnDestroy
            // frees it.
            _coatMaterial = new Material(_shader) { name = "RethemeWolfBlack", mainTexture = _coat.Albedo };
            _coatMaterial.SetColor("_Color", new Color(shade, shade, shade));
            _coatMaterial.SetFloat("_Glossiness", 0.12f);
            _coatMaterial.EnableKeyword("_EMISSION");
            _coatMaterial.SetTexture("_EmissionMap", _coat.Emission);
            _coatMaterial.SetColor("_EmissionColor", new Color(1.0f, 0.9f, 0.2f) * 1.6f);
            // The getter hands back a copy, so the edited array must be assigned back below.
            var materials = body.sharedMaterials;
            for (var i = 0; i < materials.Length; i++)
            {
                // Only the slots that draw the coat texture are swapped.
                if (materials[i] != null && materials[i].HasProperty("_MainTex") &&
                    materials[i].mainTexture == source) materials[i] = _coatMaterial;
            }
            body.sharedMaterials = materials;
        }

        /// <summary>One readback, two derived images. The eye mask is exactly the texture's own
        /// blue pixels — what the stock wolf draws its own eyes with — so a retuned model keeps its
        /// eyes without this file knowing their colour; in the emission map they turn gold and
        /// everything else black. The coat is everything else, darkened from its own luminance
        /// with a low-frequency pattern and grain so markings keep their depth.</summary>
        private static Coat PaintCoat(Texture source)
        {
            // A 2048x2048 source is blitted down to 1024x1024, and every later index uses these
            // sizes.
            var width = Mathf.Min(1024, source.width);
            var height = Mathf.Min(1024, source.height);
            var target = RenderTexture.GetTemporary(width, height, 0,
                RenderTextureFormat.ARGB32, RenderTextureReadWrite.sRGB);
            // Restored in finally, so a failing read never leaves the render target swapped.
            var previous = RenderTexture.active;
            // Made before the try so the catch can free it; on success it becomes the emission
            // map.
            var readable = new Texture2D(width, height, TextureFormat.RGBA32, true)
                { name = "Dire Wolf eye mask" };
            try
            {
                // Textures may be marked unreadable in this build; the blit detour reads
                // through the GPU copy the engine keeps regardless.
                Graphics.Blit(source, target);
                RenderTexture.active = target;
                // ReadPixels copies from the active render texture, which is why target is made
                // active first.
                readable.ReadPixels(new Rect(0, 0, width, height), 0, 0, false);
            }
            catch
            {
                UnityEngine.Object.Destroy(readable);
                throw;
            }
            finally
            {
                RenderTexture.active = previous;
                RenderTexture.ReleaseTemporary(target);
            }
            // Row-major from the bottom row, matching index = v * width + u below.
            var source32 = readable.GetPixels32();
            var coat32 = new Color32[source32.Length];
            // This holds the gold eye colour, written into both the coat and the emission image.
            var eyeGold = new Color32(255, 225, 40, 255);
            var nothing = new Color32(0, 0, 0, 255);
            var eyePixels = 0;
            for (var v = 0; v < height; v++)
            {
                var vFraction = (float)v / height;
                for (var u = 0; u < width; u++)
                {
                    var index = v * width + u;
                    var pixel = source32[index];
                    // The mask test must match the texture, not this writer's palette: a retuned
                    // model keeps its eyes because its own blue is what we look for.
                    var isEye = pixel.b > 90 && pixel.b > pixel.r + 30 && pixel.b > pixel.g + 15;
                    if (isEye)
                    {
                        eyePixels++;
                        coat32[index] = eyeGold;
                        // The eye pixel is also what the emission map lights.
                        source32[index] = eyeGold;
                        continue;
                    }
                    var uFraction = (float)u / width;
                    // Valheim's stock wolf over a charcoal base: the texture's own luminance,
                    // a low-frequency pattern with lighter patches, and fine grain so the coat
                    // does not read as a flat diffuse.
                    var luminance = (0.299f * pixel.r + 0.587f * pixel.g + 0.114f * pixel.b) / 255f;
                    var pattern = Mathf.PerlinNoise(17f + uFraction * 18f + vFraction * 6f,
                        vFraction * 7f);
                    // 0 while the pattern is at or below 0.48, 1 from 0.80 up, eased in between.
                    var gold = Mathf.SmoothStep(0f, 1f, Mathf.InverseLerp(0.48f, 0.80f, pattern));
                    var grain = Mathf.PerlinNoise(
                        uFraction * 113f + vFraction * 27f, 9f + vFraction * 24f) - 0.5f;
                    // Luminance 0.5 with a neutral pattern, no gold and no grain gives 0.045 +
                    // 0.48 * 0.555 ≈ 0.311, which the next step settles to about 0.265. Values at
                    // or below 0.18 pass unchanged.
                    var merged = 0.045f + 0.480f * Mathf.Pow(luminance, 0.85f) +
                                 0.180f * (pattern - 0.5f) + 0.080f * gold + 0.045f * grain;
                    // Settle the pale markings without re-blackening the darker ones.
                    merged -= 0.35f * Mathf.Max(0f, merged - 0.18f);
                    // Red is lowered 4% and blue raised 6% for a cool charcoal; Channel clamps
                    // each channel to 0..255.
                    coat32[index] = new Color32(
                        Channel(merged * 0.96f), Channel(merged),
                        Channel(merged * 1.06f), 255);
                    // source32 doubles as the emission buffer: each texel is read before it is
                    // overwritten, and everything but the eyes turns black.
                    source32[index] = nothing;
                }
            }
            var albedo = new Texture2D(width, height, TextureFormat.RGBA32, true)
                { name = "Dire Wolf charcoal coat" };
            albedo.SetPixels32(coat32);
            // Builds mipmaps and drops the CPU copy, so the texture is no longer readable.
            albedo.Apply(true, true);
            // The eye mask becomes the emission map, so the eyes read gold at night as well
            // as by day.
            readable.SetPixels32(source32);
            readable.Apply(true, true);
            RethemePlugin.Logger.LogInfo(
                $"[wolf] eye mask {width}x{height}: {eyePixels} blue px");
            return new Coat(albedo, readable, eyePixels);
        }

        /// <summary>
        /// 0.5 maps to 127, since the cast truncates 127.5.
        /// </summary>
        private static byte Channel(float value) =>
            (byte)(255f * Mathf.Clamp01(value));

        /// <summary>Sockets a brow over each eye to the head bone (the eyes' shared parent) and a
        /// mane down the back of the neck to the first ancestor bone behind the head. The brow is
        /// placed from the eye positions; the mane tufts are seated on the body's upper surface,
        /// sampled straight off the baked body mesh, so no new mesh asset is needed.</summary>
        private static Fur FitFur(Transform root, SkinnedMeshRenderer body)
        {
            var all = root.GetComponentsInChildren<Transform>(true);
            // The eye bones must be named exactly "Eye L" and "Eye R" and share one parent, which
            // is taken as the head.
            var eyeLeft = all.FirstOrDefault(bone => bone.name == "Eye L");
            var eyeRight = all.FirstOrDefault(bone => bone.name == "Eye R");
            if (eyeLeft == null || eyeRight == null || eyeLeft.parent == null ||
                eyeLeft.parent != eyeRight.parent) return null;
            var head = eyeLeft.parent;
            var face = (root.InverseTransformPoint(eyeLeft.position) +
                        root.InverseTransformPoint(eyeRight.position)) * 0.5f;
            var headPoint = root.InverseTransformPoint(head.position);
            // Eye spacing is the unit for every fur size and offset below, so the fur scales with
            // the model.
            var scale = Vector3.Distance(root.InverseTransformPoint(eyeLeft.position),
                root.InverseTransformPoint(eyeRight.position));
            if (scale < 0.01f) return null;
            // The first ancestor that sits clearly behind the head marks the neck. Clearing
            // 0.9 * scale rejects a bone that still sits within the head itself.
            var neck = head.parent;
            // Treats the root's +z as forward. With scale 0.2 a neck bone must sit at least 0.18
            // behind the head; reaching the root means no neck.
            while (neck != null && neck != root && root.InverseTransformPoint(neck.position).z >
                   headPoint.z - scale * 0.9f) neck = neck.parent;
            if (neck == null || neck == root) return null;
            var mesh = new Mesh();
            try
            {
                // The baked pose is in the renderer's space, so each vertex is moved into root
                // space to match the bone positions.
                body.BakeMesh(mesh, true);
                var vertices = mesh.vertices;
                var triangles = mesh.triangles;
                if (triangles.Length == 0) return null;
                for (var i = 0; i < vertices.Length; i++)
                    vertices[i] = root.InverseTransformPoint(
                        body.transform.TransformPoint(vertices[i]));
                // Brow: a short tuft above each eye, swept back over the skull.
                var brow = new FurMesh(root, head);
                foreach (var eye in new[] { eyeLeft, eyeRight })
                {
                    var anchor = root.InverseTransformPoint(eye.position);
                    // +1 for the eye on the positive-x side of the midpoint, -1 otherwise;
                    // Mathf.Sign(0) gives +1.
                    var side = Mathf.Sign(anchor.x - face.x);
                    anchor += new Vector3(side * scale * 0.09f, scale * 0.21f, scale * 0.02f);
                    brow.Tuft(anchor, new Vector3(side * scale * 0.11f,
                               scale * 0.12f, -scale * 0.47f), scale * 0.16f, scale * 0.09f);
                }
                // Mane: rings of tapered dorsal tufts behind the head, each ring a little
                // shorter than the one before it.
                var mane = new FurMesh(root, neck);
                // The mane starts at whichever of the two points lies further back.
                var start = Mathf.Min(headPoint.z - 0.4f * scale, face.z - scale);
                for (var ring = 0; ring < 4; ring++)
                {
                    // With scale 0.2 the rings step back 0.128 each, and lift runs 1, 0.86, 0.72,
                    // 0.58.
                    var back = start - ring * scale * 0.64f;
                    var lift = 1f - ring * 0.14f;
                    for (var side = -1; side <= 1; side++)
                    {
                        var x = headPoint.x + side * scale * (0.43f + ring * 0.07f);
                        // A spot off the body's outline is skipped; if all twelve are, the mane is
                        // empty and fitting fails.
                        if (!UpperSurface(vertices, triangles, x, back, out var top)) continue;
                        var tuft = side == 0 ? 0.49f : 0.28f;
                        // Sunk 0.09 * scale below the surface so the base sits inside the body.
                        var anchor = new Vector3(x, top - scale * 0.09f, back);
                        var sweep = new Vector3(side * scale * 0.23f, scale * tuft * lift,
                            -scale * 0.75f * lift);
                        mane.Tuft(anchor, sweep, scale * 0.31f, scale * 0.22f);
                    }
                }
                if (mane.IsEmpty) return null;
                // Stores bone names, not transforms, so a cloned body can find its own matching
                // bones.
                return new Fur(brow.Build(BrowName), head.name, mane.Build(ManeName), neck.name);
            }
            finally { UnityEngine.Object.Destroy(mesh); }
        }

        /// <summary>The highest point of the body's shell above a spot, found by projecting every
        /// triangle onto the ground plane and interpolating the height where the spot falls
        /// inside it.</summary>
        private static bool UpperSurface(
            Vector3[] vertices, int[] triangles, float x, float z, out float y)
        {
            y = float.NegativeInfinity;
            for (var i = 0; i < triangles.Length; i += 3)
            {
                var a = vertices[triangles[i]];
                var edge1 = vertices[triangles[i + 1]] - a;
                var edge2 = vertices[triangles[i + 2]] - a;
                var det = edge1.x * edge2.z - edge1.z * edge2.x;
                // A triangle seen edge-on from above has no area in the xz plane and is skipped.
                if (Mathf.Abs(det) < 1e-5f) continue;
                var u = (x - a.x) * edge2.z - (z - a.z) * edge2.x;
                var v = (edge1.x * (z - a.z) - edge1.z * (x - a.x));
                u /= det;
                v /= det;
                // u and v are the spot's barycentric weights; both in range with a sum of at most
                // 1 means the spot lies over this triangle.
                if (u < 0f || v < 0f || u + v > 1f) continue;
                y = Mathf.Max(y, a.y + edge1.y * u + edge2.y * v);
            }
            // False when no triangle covers the spot. Each call scans the whole mesh, but fitting
            // runs once per mesh.
            return !float.IsNegativeInfinity(y);
        }

        private bool AttachFur(SkinnedMeshRenderer body)
        {
            if (_fur == null) return false;
            var all = GetComponentsInChildren<Transform>(true);
            // Bones are looked up by name under this object; the first match is used.
            var boneHead = all.FirstOrDefault(bone => bone.name == _fur.Head);
            var boneNeck = all.FirstOrDefault(bone => bone.name == _fur.Neck);
            if (boneHead == null || boneNeck == null) return false;
            var shade = RankShade;
            // Plain charcoal without emission, about (0.22, 0.23, 0.25) at full shade.
            _furMaterial = new Material(_shader) { name = "Dire Wolf charcoal fur" };
            _furMaterial.SetColor("_Color", new Color(0.22f * shade, 0.23f * shade, 0.25f * shade));
            _furMaterial.SetFloat("_Glossiness", 0.12f);
            var brow = Attach(_fur.Brow, boneHead, body);
            var mane = Attach(_fur.Mane, boneNeck, body);
            // The fur joins every LOD level that holds the body, so it is culled (or kept)
            // together with the body.
            foreach (var group in GetComponentsInChildren<LODGroup>(true))
            {
                // GetLODs returns a copy, so SetLODs must follow any edit.
                var lods = group.GetLODs();
                var touched = false;
                for (var i = 0; i < lods.Length; i++)
                {
                    if (!lods[i].renderers.Contains(body)) continue;
                    lods[i].renderers = lods[i].renderers.Concat(new[] { brow, mane }).ToArray();
                    touched = true;
                }
                if (!touched) continue;
                group.SetLODs(lods);
                // The group's bounds are recomputed to include the added fur.
                group.RecalculateBounds();
            }
            return true;
        }

        private MeshRenderer Attach(Mesh mesh, Transform bone, Renderer body)
        {
            // Same layer as the body, so camera culling masks treat both alike.
            var child = new GameObject(mesh.name) { layer = body.gameObject.layer };
            // Identity local transform: the mesh is already in bone space, so keeping the world
            // position would offset it.
            child.transform.SetParent(bone, false);
            child.AddComponent<MeshFilter>().sharedMesh = mesh;
            var renderer = child.AddComponent<MeshRenderer>();
            renderer.sharedMaterial = _furMaterial;
            // Copies the body's visibility and shadow settings as they are when attached; later
            // changes are not followed.
            renderer.enabled = body.enabled;
            renderer.shadowCastingMode = body.shadowCastingMode;
            renderer.receiveShadows = body.receiveShadows;
            return renderer;
        }

        private void OnDestroy()
        {
            // Only the per-wolf materials are freed; the shared textures and fur meshes stay
            // cached for other wolves.
            if (_coatMaterial != null) Destroy(_coatMaterial);
            if (_furMaterial != null) Destroy(_furMaterial);
        }

        /// <summary>
        /// The on-death ragdoll is a second, cloned body that inherits the stock texture, so a dead
        /// greater wolf would suddenly look like the plain one. This dresses the ragdoll with the
        /// living wolf's coat and fur.
        /// </summary>
        internal void DressRagdoll(Ragdoll ragdoll)
        {
            var gameObject = ragdoll.gameObject;
            var body = FindBody(gameObject);
            // Skipped when the corpse has no body, the living wolf never got a coat, or the corpse
            // is already dressed.
            if (body == null || _coat == null || gameObject.GetComponent<DireWolfAppearance>() != null) return;
            var source = BodyTexture(body);
            if (source == null) return;
            var corpse = gameObject.AddComponent<DireWolfAppearance>();
            corpse._rank = _rank;
            // Coat textures and fur meshes are shared with the living wolf; the corpse gets fresh
            // materials of its own.
            corpse._coat = _coat;
            corpse._fur = _fur;
            corpse.ApplyCoat(body, source);
            if (_fur != null && !corpse.AttachFur(body))
                RethemePlugin.Logger.LogWarning(
                    "[wolf] ragdoll bones did not match the living wolf; kept the coat and eyes");
        }
    }

    [HarmonyLib.HarmonyPatch(typeof(Ragdoll), "Setup")]
    internal static class DireWolfRagdollPatch
    {
        /// <summary>
        /// The wolf whose ragdoll is expected; while it is null every ragdoll passes by untouched.
        /// </summary>
        internal static DireWolfAppearance DyingWolf;

        /// <summary>
        /// Runs after Setup, so the ragdoll body exists by the time it is dressed.
        /// </summary>
        private static void Postfix(Ragdoll __instance) => DyingWolf?.DressRagdoll(__instance);
    }

    /// <summary>
    /// Adds the mage's deep-reserve Eitr bonus to the local player's maximum Eitr.
    /// </summary>
    [HarmonyLib.HarmonyPatch(typeof(Player), "SetMaxEitr")]
    internal static class MaxEitrPatch
    {
        private static void Prefix(Player __instance, ref float eitr)
        {
            // A prefix changes the value before SetMaxEitr uses it; other players and non-mages
            // pass through unchanged.
            if (__instance != Player.m_localPlayer || !ClassGate.IsMage) return;
            var state = RethemePlugin.State;
            eitr += Retheme.Core.Derived.MaxEitr(state.Level, state.Mage.Spent["deep_reserve"]);
        }
    }

    [HarmonyLib.HarmonyPatch(typeof(Player), "OnDeath")]
    internal static class DeathPenaltyPatch
    {
        /// <summary>No Skill Drain: the soft-death status that spares the player the
        /// penalty.</summary>
        internal static bool Merciful(Player p) => p.GetSEMan().HaveStatusEffect(SEMan.s_statusEffectSoftDeath);

        private static void Prefix(Player __instance)
        {
            // Only the local player's death is handled, and before the game's own death handling
            // runs.
            if (__instance != Player.m_localPlayer) return;
            // Class state is reset on any real death, before the merciful early-out.
            BerserkerGame.OnDeath();
            WarriorGame.OnDeath();
            var before = RethemePlugin.State.Level;
            if (Merciful(__instance))
            {
                RethemePlugin.PendingNotice = "Death: no XP lost (No Skill Drain).";
                RethemePlugin.Logger.LogInfo("[death] No Skill Drain active: no XP lost");
                return;
            }
            var lost = RethemePlugin.State.ApplyDeathPenalty(RethemePlugin.Config.DeathPenaltyFraction);
            var after = RethemePlugin.State.Level;
            // The capstone message also needs a level drop; otherwise the text is chosen by zero
            // loss first, then a level drop, then a plain loss.
            RethemePlugin.PendingNotice = RethemePlugin.State.CapstoneLost && after < before
                ? $"Death at the cap: lost {lost} XP and fell to level {after}. Your capstone is locked until you reach level {before} again."
                : lost == 0 ? "Death: no XP lost." : after < before
                    ? $"Death: lost {lost} XP and fell to level {after}."
                    : $"Death: lost {lost} XP.";
            RethemePlugin.Logger.LogInfo(
                $"[death] lost {lost} XP; now level {RethemePlugin.State.Level}, XP {RethemePlugin.State.ActiveState?.ClassXp ?? 0}");
        }
    }
}
