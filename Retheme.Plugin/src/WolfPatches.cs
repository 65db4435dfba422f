using System.Collections.Generic;
using HarmonyLib;
using Jotunn.Managers;
using Retheme.Core;
using UnityEngine;

namespace Retheme.Plugin;

/// <summary>
/// A pulsing red glow and light around a wolf while the ranger's pack hunt is active.
/// It removes itself when the hunt ends or the wolf dies.
/// </summary>
internal sealed class WolfAura : MonoBehaviour
{
    private Character _wolf;
    private GameObject _glow;
    private Light _light;
    private Renderer _renderer;
    private float _size;
    private static Texture2D _tex;

    internal static void Ensure(Character wolf)
    {
        // At most one aura per wolf. Repeat calls and null do nothing.
        if (wolf == null || wolf.GetComponent<WolfAura>() != null)
        {
            return;
        }
        wolf.gameObject.AddComponent<WolfAura>().Build(wolf);
    }

    private void Build(Character wolf)
    {
        _wolf = wolf;

        // The bounds start at the wolf's position with zero size, so the origin is always inside
        // them.
        var bounds = new Bounds(wolf.transform.position, Vector3.zero);
        foreach (var collider in wolf.GetComponentsInChildren<Collider>())
        {
            bounds.Encapsulate(collider.bounds);
        }
        // The size is 1.9 times the wider horizontal extent, with a floor of 2.4. A 1.5 m wolf
        // gives 2.85; a 1 m wolf gives 1.9, which is raised to 2.4.
        _size = Mathf.Max(2.4f, Mathf.Max(bounds.size.x, bounds.size.z) * 1.9f);

        _glow = GameObject.CreatePrimitive(PrimitiveType.Quad);
        _glow.name = "RethemeWolfAura";
        // The collider is removed so the quad never blocks or catches hits.
        Destroy(_glow.GetComponent<Collider>());
        var shader = Shader.Find("Sprites/Default");
        _renderer = _glow.GetComponent<Renderer>();
        // Without the shader, the quad keeps its default material and no glow texture.
        if (shader != null)
        {
            _renderer.material = new Material(shader) { name = "RethemeWolfAura", mainTexture = Glow() };
        }
        _renderer.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
        _renderer.receiveShadows = false;
        _glow.transform.localScale = Vector3.one * _size;

        // The light lives on the glow object, so it moves with it and is destroyed with it.
        _light = _glow.AddComponent<Light>();
        _light.type = LightType.Point;
        _light.color = new Color(1f, 0.15f, 0.1f);
        _light.range = 5f;
        _light.shadows = LightShadows.None;

        Place();
    }

    /// <summary>A round falloff, hot near the core and dissolving to nothing at the rim.</summary>
    private static Texture2D Glow()
    {
        // One texture is built once and shared by every aura.
        if (_tex != null)
        {
            return _tex;
        }
        const int n = 64;
        var tex = new Texture2D(n, n, TextureFormat.RGBA32, false)
        {
            wrapMode = TextureWrapMode.Clamp,
            filterMode = FilterMode.Bilinear
        };
        for (var y = 0; y < n; y++)
        {
            for (var x = 0; x < n; x++)
            {
                // Pixel centres are offset to -0.5..0.5. r is 0 at the middle and 1 at the
                // inscribed circle, and the corners clamp to 1, which gives zero alpha.
                var dx = (x + 0.5f) / n - 0.5f;
                var dy = (y + 0.5f) / n - 0.5f;
                var r = Mathf.Clamp01(new Vector2(dx, dy).magnitude * 2f);
                var a = Mathf.SmoothStep(0f, 1f, 1f - r);
                // Squaring sharpens the falloff. At r = 0.5, smoothstep gives 0.5 and the alpha is
                // 0.25.
                a *= a;
                tex.SetPixel(x, y, new Color(0.95f, 0.1f, 0.08f, a));
            }
        }
        tex.Apply();
        return _tex = tex;
    }

    /// <summary>Held in the wolf's framing and turned to face the camera each frame.</summary>
    private void Place()
    {
        var cam = Camera.main;
        var center = _wolf.GetCenterPoint();
        // Pushed forward by 30% of the aura size.
        center += _wolf.transform.forward * _size * 0.3f;
        _glow.transform.position = center;
        if (cam != null)
        {
            _glow.transform.rotation = Quaternion.LookRotation(center - cam.transform.position);
        }
    }

    private void LateUpdate()
    {
        // _wolf == null also catches a destroyed wolf, through Unity's null comparison.
        if (_wolf == null || _wolf.IsDead() || RangerGame.Kit == null ||
            !RangerGame.Kit.PackHuntActive(RangerGame.Now))
        {
            Destroy(this);
            return;
        }
        // beat runs from 0 to 1 with a period of about 1.57 s. Alpha ranges 0.3 to 0.48, light
        // intensity 0.9 to 1.4, and scale 1 to 1.06.
        var beat = 0.5f + 0.5f * Mathf.Sin(Time.time * 4f);
        _renderer.material.color = new Color(1f, 1f, 1f, 0.3f + 0.18f * beat);
        _light.intensity = 0.9f + 0.5f * beat;
        _glow.transform.localScale = Vector3.one * _size * (1f + 0.06f * beat);
        Place();
    }

    private void OnDestroy()
    {
        // The quad is never parented to the wolf, so it has to be destroyed here, or it would
        // outlive the aura.
        if (_glow != null)
        {
            Destroy(_glow);
        }
    }
}

/// <summary>
/// A wolf of this module is never renamed. Two faces: the hover text loses the rename
/// row; and an alt-use finds no name prompt and goes nowhere. Both are gated on the
/// wolf being one this module owns, so any other tameable keeps every row and still
/// opens its prompt untouched.
/// </summary>
[HarmonyPatch(typeof(Tameable), "GetHoverText")]
internal static class WolfHoverTextPatch
{
    private static void Postfix(Tameable __instance, ref string __result)
    {
        // __result is assigned only at the end, so any failure leaves the original hover text in
        // place.
        try
        {
            var wolf = __instance.GetComponent<Character>();
            if (wolf == null || !WolfManager.IsWolf(wolf))
            {
                return;
            }
            // Any row that contains the localized rename word, in any case, is dropped. "Rename"
            // is used when localization is not up.
            var rename = Localization.instance != null ? Localization.instance.Localize("$hud_rename") : "Rename";
            var kept = new List<string>();
            foreach (var line in __result.Split('\n'))
            {
                if (line.IndexOf(rename, System.StringComparison.OrdinalIgnoreCase) < 0)
                {
                    kept.Add(line);
                }
            }
            __result = string.Join("\n", kept);
        }
        catch (System.Exception ex)
        {
            RethemePlugin.Logger.LogWarning("[wolf] hover patch: " + ex.Message);
        }
    }
}

[HarmonyPatch(typeof(Tameable), "Interact")]
internal static class WolfRenamePatch
{
    private static bool Prefix(Tameable __instance, bool alt, ref bool __result)
    {
        // Plain interactions pass through. Only alt-use is blocked.
        if (!alt)
        {
            return true;
        }
        var wolf = __instance.GetComponent<Character>();
        if (wolf == null || !WolfManager.IsWolf(wolf))
        {
            return true;
        }
        // Returning false skips the original Interact, which then reports false.
        __result = false;
        return false;
    }
}
