using UnityEngine;

namespace Retheme.Plugin;

/// <summary>
/// The Prismatic Lance tracer. This draws the streak: three faint lines offset round the
/// actual ray, fading over a quarter second. Visual only; nothing here simulates the projectile.
/// </summary>
internal static class LanceBeam
{
    private const float Life = 0.25f;
    private const int MaxLive = 6;

    private static BepInEx.Configuration.ConfigEntry<bool> _enabled;

    internal static void Bind(BepInEx.Configuration.ConfigFile cfg)
    {
        _enabled = cfg.Bind("Effects", "LanceBeam", true,
            "Draws the coloured streak when Prismatic Lance fires. Turn off for reduced visual effects.");
    }

    internal static int LiveCount
    {
        get { Live.RemoveAll(g => g == null); return Live.Count; }
    }

    internal static bool ShaderFound => StreakMaterial() != null;

    private static readonly System.Collections.Generic.List<GameObject> Live = new();

    private static Material _mat;
    private static bool _matSearched;

    /// <summary>
    /// A shader that draws a flat colour, found in the running game. We look rather than bundle
    /// one: an asset built for one Unity build will not load under another, and every shader the
    /// game carries is there already.
    /// </summary>
    internal static Material StreakMaterial()
    {
        // The search runs once. A failed search is remembered too, so the warning is logged once
        // and every later call returns null.
        if (_matSearched) return _mat;
        _matSearched = true;
        foreach (var name in new[] { "Sprites/Default", "Legacy Shaders/Particles/Additive",
                                     "Particles/Standard Unlit", "Hidden/Internal-Colored" })
        {
            var sh = Shader.Find(name);
            if (sh == null) continue;
            _mat = new Material(sh);
            return _mat;
        }
        RethemePlugin.Logger.LogWarning("[fx] no shader for the Lance beam; beam disabled");
        return null;
    }

    internal static bool Spawn(Vector3 start, Vector3 end)
    {
        // Before Bind has run, the beam counts as enabled.
        if (_enabled != null && !_enabled.Value) return false;
        var mat = StreakMaterial();
        // Rays shorter than 0.1 units (squared length below 0.01) draw nothing, since they give no
        // usable direction.
        if (mat == null || (end - start).sqrMagnitude < 0.01f) return false;
        // Holders the Fader has destroyed compare equal to null under Unity's equality, so this
        // prunes them.
        Live.RemoveAll(g => g == null);
        // At most six beams live at once. Beams are appended, so index 0 is the oldest and is
        // destroyed first.
        while (Live.Count >= MaxLive) { Object.Destroy(Live[0]); Live.RemoveAt(0); }

        var holder = new GameObject("RethemeLanceBeam");
        var dir = (end - start).normalized;
        // Anything at all at right angles to the ray, to spread the three lines around it.
        var across = Vector3.Cross(dir, Vector3.up);
        // The cross product with up shrinks to nothing when the ray is within about 6 degrees of
        // vertical (length under 0.1), so any horizontal axis serves instead.
        if (across.sqrMagnitude < 0.01f) across = Vector3.right;
        across.Normalize();
        var up = Vector3.Cross(across, dir).normalized;

        Color[] colours =
        {
            new(1f, 0.55f, 0.15f),   // amber
            new(0.45f, 0.85f, 1f),
            new(1f, 1f, 0.7f)
        };
        const float Offset = 0.07f;
        var lines = new LineRenderer[3];
        for (var i = 0; i < 3; i++)
        {
            var go = new GameObject($"Line{i}");
            go.transform.SetParent(holder.transform, false);
            var lr = go.AddComponent<LineRenderer>();
            lr.sharedMaterial = mat;
            lr.useWorldSpace = true;
            lr.positionCount = 2;
            // Full width at the start, narrowing to a quarter at the end.
            var angle = i * 2.0944f;
            // 2.0944 radians is 120 degrees, so the three start points sit evenly on a 0.07-radius
            // circle round the ray start, and all three meet at the end point.
            var o = (across * Mathf.Cos(angle) + up * Mathf.Sin(angle)) * Offset;
            lr.SetPosition(0, start + o);
            lr.SetPosition(1, end);
            var curve = new AnimationCurve(new Keyframe(0f, 1f), new Keyframe(1f, Life));
            lr.widthCurve = curve;
            lr.widthMultiplier = 0.1f;
            lr.startColor = lr.endColor = colours[i];
            lr.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            lr.receiveShadows = false;
            lines[i] = lr;
        }

        var fader = holder.AddComponent<Fader>();
        fader.Init(lines);
        Live.Add(holder);
        return true;
    }

    /// <summary>Fades the beam out and removes it. Lives on the holder, so dying destroys it too.</summary>
    private sealed class Fader : MonoBehaviour
    {
        private LineRenderer[] _lines = new LineRenderer[0];
        private float _t;

        internal void Init(LineRenderer[] lines) => _lines = lines;

        private void Update()
        {
            _t += Time.deltaTime;
            var p = Player.m_localPlayer;
            // The beam also goes at once when the local player is gone or dead.
            if (_t >= Life || p == null || p.IsDead())
            {
                Destroy(gameObject);
                return;
            }
            // k falls linearly from 1 to 0. At _t = 0.125, alpha is 0.5 and the width multiplier
            // is 0.1 × 0.7 = 0.07; it ends at 0.04.
            var k = 1f - _t / Life;
            foreach (var lr in _lines)
            {
                if (lr == null) continue;
                var c = lr.startColor;
                c.a = k;
                lr.startColor = lr.endColor = c;
                lr.widthMultiplier = 0.1f * (0.4f + 0.6f * k);
            }
        }
    }
}
