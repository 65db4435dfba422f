// Stands in for Unity's rendering, animation and audio types (renderers, materials, shaders, textures, sprites,
// meshes, lights, camera, Animator, AudioSource, curves, Resources): they hold their values and draw nothing.
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine.Rendering;

namespace UnityEngine.Rendering
{
    public enum ShadowCastingMode { Off, On, TwoSided, ShadowsOnly }

    public enum ShaderPropertyType { Color, Vector, Float, Range, Texture, Int }
}

namespace UnityEngine
{
    public class Shader : Object
    {
        static readonly Dictionary<string, Shader> Known = new();

        // Properties the shader declares; empty unless the host declares some.
        internal readonly List<(string name, ShaderPropertyType type)> _properties = new();

        // Every named shader is taken to exist; the same name gives the same shader.
        public static Shader Find(string name)
        {
            // Unlike Unity, whose Shader.Find returns null for a name no shader has, this stub
            // never returns null: an unknown name gets a new shader, and later calls return that
            // same one.
            if (!Known.TryGetValue(name, out var s)) Known[name] = s = new Shader { name = name };
            return s;
        }

        public int GetPropertyCount() => _properties.Count;
        public string GetPropertyName(int propertyIndex) => _properties[propertyIndex].name;
        public ShaderPropertyType GetPropertyType(int propertyIndex) => _properties[propertyIndex].type;
    }

    public class Material : Object
    {
        readonly Dictionary<string, object> _values;
        readonly HashSet<string> _keywords;

        public Material(Shader shader)
        {
            this.shader = shader;
            _values = new Dictionary<string, object>();
            _keywords = new HashSet<string>();
        }

        public Material(Material source)
        {
            shader = source.shader;
            name = source.name;
            renderQueue = source.renderQueue;
            _values = new Dictionary<string, object>(source._values);
            _keywords = new HashSet<string>(source._keywords);
        }

        public Shader shader { get; }
        public int renderQueue { get; set; }

        public Color color { get => GetColor("_Color"); set => SetColor("_Color", value); }
        public Texture mainTexture { get => GetTexture("_MainTex"); set => SetTexture("_MainTex", value); }

        /// <summary>
        /// This is also true for any name stored through a Set call, which Unity's HasProperty,
        /// answering only for properties the shader declares, would not report.
        /// </summary>
        public bool HasProperty(string name) => _values.ContainsKey(name) || shader is not null && shader._properties.Any(p => p.name == name);

        public Color GetColor(string name) => _values.TryGetValue(name, out var v) && v is Color c ? c : default;
        public float GetFloat(string name) => _values.TryGetValue(name, out var v) && v is float f ? f : 0f;
        public Texture GetTexture(string name) => _values.TryGetValue(name, out var v) ? v as Texture : null;
        public void SetColor(string name, Color value) => _values[name] = value;
        public void SetFloat(string name, float value) => _values[name] = value;
        public void SetTexture(string name, Texture value) => _values[name] = value;
        public void SetOverrideTag(string tag, string val) => _values["tag:" + tag] = val;
        public void EnableKeyword(string keyword) => _keywords.Add(keyword);
        public void DisableKeyword(string keyword) => _keywords.Remove(keyword);
        public bool IsKeywordEnabled(string keyword) => _keywords.Contains(keyword);
    }

    public class Renderer : Component
    {
        Material[] _shared = Array.Empty<Material>();
        bool _instanced;

        public bool enabled { get; set; } = true;
        public bool receiveShadows { get; set; } = true;
        public ShadowCastingMode shadowCastingMode { get; set; } = ShadowCastingMode.On;

        public Material sharedMaterial { get => _shared.FirstOrDefault(); set => _shared = WithFirst(_shared, value); }

        public Material[] sharedMaterials { get => (Material[])_shared.Clone(); set => _shared = (Material[])value.Clone(); }

        // The first read copies the shared materials into ones owned by this renderer.
        public Material[] materials
        {
            get
            {
                if (!_instanced) _shared = _shared.Select(m => m is null ? null : new Material(m) { name = m.name + " (Instance)" }).ToArray();
                _instanced = true;
                return (Material[])_shared.Clone();
            }
            set
            {
                _shared = (Material[])value.Clone();
                _instanced = true;
            }
        }

        public Material material { get => materials.FirstOrDefault(); set => materials = WithFirst(_shared, value); }

        static Material[] WithFirst(Material[] all, Material first) =>
            all.Length == 0 ? new[] { first } : all.Select((m, i) => i == 0 ? first : m).ToArray();

        // World bounds of the mesh shown, or a point at the transform without one.
        public virtual Bounds bounds
        {
            get
            {
                Mesh mesh = GetComponent<MeshFilter>()?.sharedMesh;
                return mesh is null ? new Bounds(transform.position, Vector3.zero) : World(transform, mesh.bounds);
            }
        }

        internal static Bounds World(Transform t, Bounds local)
        {
            Vector3 s = t.lossyScale;
            return new Bounds(t.TransformPoint(local.center), Vector3.Scale(new Vector3(MathF.Abs(s.x), MathF.Abs(s.y), MathF.Abs(s.z)), local.size));
        }
    }

    public class MeshRenderer : Renderer { }

    public class SkinnedMeshRenderer : Renderer
    {
        public Transform[] bones { get; set; } = Array.Empty<Transform>();
        public Transform rootBone { get; set; }
        public Mesh sharedMesh { get; set; }
        public Bounds localBounds { get; set; }
        public bool updateWhenOffscreen { get; set; }

        public override Bounds bounds => World(transform, localBounds);

        /// <summary>
        /// The arguments and the bones are ignored: the shared mesh's vertices and triangles are
        /// copied unposed, while Unity bakes the current skinned pose, scaled or not as useScale
        /// says.
        /// </summary>
        public void BakeMesh(Mesh mesh, bool useScale)
        {
            mesh.SetVertices(sharedMesh?.vertices.ToList() ?? new List<Vector3>());
            mesh.SetTriangles(sharedMesh?.triangles ?? Array.Empty<int>(), 0);
        }
    }

    public class SpriteRenderer : Renderer
    {
        public Sprite sprite { get; set; }
        public Color color { get; set; } = Color.white;
        public bool flipX { get; set; }
    }

    public class LineRenderer : Renderer
    {
        Vector3[] _positions = Array.Empty<Vector3>();

        public int positionCount { get => _positions.Length; set => Array.Resize(ref _positions, value); }
        public void SetPosition(int index, Vector3 position) => _positions[index] = position;

        public Color startColor { get; set; } = Color.white;
        public Color endColor { get; set; } = Color.white;
        public float startWidth { get; set; } = 1f;
        public float endWidth { get; set; } = 1f;
        public float widthMultiplier { get; set; } = 1f;
        public AnimationCurve widthCurve { get; set; }
        public bool loop { get; set; }
        public bool useWorldSpace { get; set; } = true;
    }

    public class TrailRenderer : Renderer
    {
        public float time { get; set; } = 5f;
        public float minVertexDistance { get; set; } = 0.1f;
        public Color startColor { get; set; } = Color.white;
        public Color endColor { get; set; } = Color.white;
        public float startWidth { get; set; } = 1f;
        public float endWidth { get; set; } = 1f;
    }

    public class Mesh : Object
    {
        Vector3[] _vertices = Array.Empty<Vector3>();

        public Vector3[] vertices => (Vector3[])_vertices.Clone();
        public int vertexCount => _vertices.Length;
        public int[] triangles { get; private set; } = Array.Empty<int>();

        public Bounds bounds
        {
            get
            {
                if (_vertices.Length == 0) return default;
                Vector3 lo = _vertices.Aggregate(Vector3.Min), hi = _vertices.Aggregate(Vector3.Max);
                return new Bounds((lo + hi) * 0.5f, hi - lo);
            }
        }

        public void SetVertices(List<Vector3> inVertices) => _vertices = inVertices.ToArray();
        public void SetTriangles(int[] triangles, int submesh) => this.triangles = (int[])triangles.Clone();
        /// <summary>
        /// Nothing is computed and the mesh keeps no normals, unlike Unity, which recalculates them
        /// from the triangles and vertices.
        /// </summary>
        public void RecalculateNormals() { }
        public void UploadMeshData(bool markNoLongerReadable) { }
    }

    public class MeshFilter : Component
    {
        public Mesh sharedMesh { get; set; }
    }

    public struct LOD
    {
        public Renderer[] renderers;
    }

    public class LODGroup : Component
    {
        LOD[] _lods = Array.Empty<LOD>();

        public LOD[] GetLODs() => (LOD[])_lods.Clone();
        public void SetLODs(LOD[] lods) => _lods = (LOD[])lods.Clone();
        public void RecalculateBounds() { }
    }

    public enum TextureFormat { RGBA32 = 4 }
    public enum FilterMode { Point, Bilinear, Trilinear }
    public enum TextureWrapMode { Repeat, Clamp, Mirror, MirrorOnce }
    public enum RenderTextureFormat { ARGB32 }
    public enum RenderTextureReadWrite { Default, Linear, sRGB }
    public enum SpriteMeshType { FullRect, Tight }

    public class Texture : Object
    {
        public virtual int width { get; set; }
        public virtual int height { get; set; }
        public FilterMode filterMode { get; set; } = FilterMode.Bilinear;
        public TextureWrapMode wrapMode { get; set; }
    }

    public class Texture2D : Texture
    {
        Color[] _pixels;

        public Texture2D(int width, int height, TextureFormat textureFormat, bool mipChain)
        {
            this.width = width;
            this.height = height;
            _pixels = new Color[width * height];
        }

        internal byte[] _encoded;

        /// <summary>
        /// Out-of-range coordinates are always clamped to the edge here, whatever wrapMode says;
        /// Unity clamps or repeats them by the texture's wrap mode.
        /// </summary>
        public Color GetPixel(int x, int y) => _pixels[Mathf.Clamp(y, 0, height - 1) * width + Mathf.Clamp(x, 0, width - 1)];
        public void SetPixel(int x, int y, Color color)
        {
            if (x >= 0 && y >= 0 && x < width && y < height) _pixels[y * width + x] = color;
        }

        public void SetPixels(Color[] colors) => _pixels = (Color[])colors.Clone();
        public void SetPixels32(Color32[] colors) => _pixels = colors.Select(c => (Color)c).ToArray();
        public Color32[] GetPixels32() => _pixels.Select(c => (Color32)c).ToArray();

        // The bytes are kept as given; nothing decodes them.
        public bool LoadImage(byte[] data)
        {
            _encoded = data;
            return true;
        }

        /// <summary>
        /// Both overloads do nothing, so the pixels stay as they were; Unity copies the given
        /// region of the active render target into the texture.
        /// </summary>
        public void ReadPixels(Rect source, int destX, int destY) { }
        public void ReadPixels(Rect source, int destX, int destY, bool recalculateMipMaps) { }
        public void Apply() { }
        public void Apply(bool updateMipmaps) { }
        public void Apply(bool updateMipmaps, bool makeNoLongerReadable) { }
    }

    public static class ImageConversion
    {
        public static bool LoadImage(Texture2D tex, byte[] data) => tex.LoadImage(data);
    }

    public class RenderTexture : Texture
    {
        public static RenderTexture active { get; set; }

        public static RenderTexture GetTemporary(int width, int height, int depthBuffer, RenderTextureFormat format) =>
            new() { width = width, height = height };

        public static RenderTexture GetTemporary(int width, int height, int depthBuffer, RenderTextureFormat format, RenderTextureReadWrite readWrite) =>
            GetTemporary(width, height, depthBuffer, format);

        public static void ReleaseTemporary(RenderTexture temp) => HostLoop.DestroyNow(temp);
    }

    public static class Graphics
    {
        /// <summary>
        /// No copy is made here, while Unity renders the source into dest.
        /// </summary>
        public static void Blit(Texture source, RenderTexture dest) { }
    }

    public static class ScreenCapture
    {
        /// <summary>
        /// Unity writes a screenshot image to the file; this stub writes nothing.
        /// </summary>
        public static void CaptureScreenshot(string filename) { }
    }

    public class Sprite : Object
    {
        public Texture2D texture { get; private set; }
        public Rect rect { get; private set; }
        public Rect textureRect => rect;

        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot, float pixelsPerUnit) =>
            new() { texture = texture, rect = rect };

        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot, float pixelsPerUnit, uint extrude, SpriteMeshType meshType,
            Vector4 border) => Create(texture, rect, pivot, pixelsPerUnit);
    }

    public class Font : Object { }

    public enum FontStyle { Normal, Bold, Italic, BoldAndItalic }
    public enum TextAnchor { UpperLeft, UpperCenter, UpperRight, MiddleLeft, MiddleCenter, MiddleRight, LowerLeft, LowerCenter, LowerRight }
    public enum HorizontalWrapMode { Wrap, Overflow }
    public enum VerticalWrapMode { Truncate, Overflow }

    public enum LightType { Spot, Directional, Point }
    public enum LightShadows { None, Hard, Soft }

    public class Light : Behaviour
    {
        public LightType type { get; set; } = LightType.Point;
        public Color color { get; set; } = Color.white;
        public float intensity { get; set; } = 1f;
        public float range { get; set; } = 10f;
        public LightShadows shadows { get; set; }
    }

    public class Camera : Behaviour
    {
        // The first enabled camera on an active object.
        public static Camera main => Object.FindObjectsOfType<Camera>().FirstOrDefault(c => c.enabled);
    }

    public static class Resources
    {
        static readonly Dictionary<string, Object> Builtin = new();

        public static T[] FindObjectsOfTypeAll<T>() where T : Object => Object.AllLive().OfType<T>().ToArray();

        // The engine's built-in resources always exist: one object per path, named after the file.
        public static T GetBuiltinResource<T>(string path) where T : Object
        {
            if (!Builtin.TryGetValue(path, out var o))
                Builtin[path] = o = (T)Activator.CreateInstance(typeof(T), true);
            o.name = System.IO.Path.GetFileNameWithoutExtension(path);
            return (T)o;
        }
    }

    public struct Keyframe
    {
        public float time, value;

        public Keyframe(float time, float value) { this.time = time; this.value = value; }
    }

    public class AnimationCurve
    {
        readonly Keyframe[] _keys;

        public AnimationCurve(params Keyframe[] keys) => _keys = keys.OrderBy(k => k.time).ToArray();

        // Straight lines between the keys, held flat beyond the ends.
        public float Evaluate(float time)
        {
            // Unlike Unity, which interpolates between keys along their tangents, this stub blends
            // linearly: keys (0,0) and (2,10) evaluated at 0.5 give 2.5.
            if (_keys.Length == 0) return 0f;
            if (time <= _keys[0].time) return _keys[0].value;
            for (int i = 1; i < _keys.Length; i++)
                if (time <= _keys[i].time)
                    return Mathf.Lerp(_keys[i - 1].value, _keys[i].value, Mathf.InverseLerp(_keys[i - 1].time, _keys[i].time, time));
            return _keys[^1].value;
        }
    }

    public struct GradientColorKey
    {
        public Color color;
        public float time;

        public GradientColorKey(Color col, float time) { color = col; this.time = time; }
    }

    public struct GradientAlphaKey
    {
        public float alpha, time;

        public GradientAlphaKey(float alpha, float time) { this.alpha = alpha; this.time = time; }
    }

    public class Gradient
    {
        internal GradientColorKey[] _colorKeys = Array.Empty<GradientColorKey>();
        internal GradientAlphaKey[] _alphaKeys = Array.Empty<GradientAlphaKey>();

        public void SetKeys(GradientColorKey[] colorKeys, GradientAlphaKey[] alphaKeys)
        {
            _colorKeys = (GradientColorKey[])colorKeys.Clone();
            _alphaKeys = (GradientAlphaKey[])alphaKeys.Clone();
        }
    }

    public class Avatar : Object { }
    public class AnimationClip : Object { }
    public class RuntimeAnimatorController : Object { }

    public class AnimatorControllerParameter
    {
        public string name { get; set; }
    }

    public struct AnimatorClipInfo
    {
        public AnimationClip clip { get; internal set; }
    }

    public struct AnimatorStateInfo
    {
        public float normalizedTime { get; internal set; }
        public int shortNameHash { get; internal set; }
    }

    public class Animator : Behaviour
    {
        internal readonly Dictionary<string, bool> _bools = new();
        // Trigger parameters its controller declares; empty unless the host declares some.
        internal readonly List<string> _triggers = new();

        public float speed { get; set; } = 1f;
        public bool applyRootMotion { get; set; }
        public Avatar avatar { get; set; }
        public bool isHuman => avatar is not null;
        public RuntimeAnimatorController runtimeAnimatorController { get; set; }
        /// <summary>
        /// Unity lists the parameters its controller declares; here the list is the names passed to
        /// SetBool, plus the declared triggers.
        /// </summary>
        public AnimatorControllerParameter[] parameters => _bools.Keys.Concat(_triggers).Select(n => new AnimatorControllerParameter { name = n }).ToArray();

        /// <summary>
        /// Any name is accepted and stored, whereas Unity only warns that a parameter its
        /// controller does not declare does not exist.
        /// </summary>
        public void SetBool(string name, bool value) => _bools[name] = value;
        /// <summary>
        /// Both queries return empty values, whereas Unity reports the state and clips being played
        /// on the layer.
        /// </summary>
        public AnimatorStateInfo GetCurrentAnimatorStateInfo(int layerIndex) => default;
        public AnimatorClipInfo[] GetCurrentAnimatorClipInfo(int layerIndex) => Array.Empty<AnimatorClipInfo>();
    }

    public class AudioClip : Object
    {
        public float length { get; set; }
    }

    public class AudioBehaviour : Behaviour { }

    public class AudioSource : AudioBehaviour
    {
        public AudioClip clip { get; set; }
        public bool loop { get; set; }
        public bool mute { get; set; }
        public float volume { get; set; } = 1f;
        public float spatialBlend { get; set; }
    }
}
