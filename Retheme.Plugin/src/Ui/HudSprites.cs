/*
 * Loads optional painted hud textures once from a "hud" folder next to the assembly and builds
 * procedural metal strips on demand. EnsureLoaded calls Read for each expected file. Read keeps a
 * file only if it decodes at exactly the expected size, and records its name in the used or
 * skipped list that EnsureLoaded logs. Any exception during loading clears all four overrides, so
 * the hud draws procedurally. MetalTexture builds a 64x16 gradient strip per look and caches it by
 * look id.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Retheme.Core;
using UnityEngine;

namespace Retheme.Plugin.Ui;

/// <summary>
/// The hud's painted assets, read once from the "hud" folder beside the assembly.
/// Partial sets are normal; anything absent or mis-sized falls back to the
/// procedural drawing.
/// </summary>
internal static class HudSprites
{
    internal const string FullName = "xp-full.png";      // 64x16
    internal const string EmptyName = "xp-empty.png";
    internal const string RestedName = "xp-rested.png";  // same geometry
    internal const string HatchName = "xp-mastery-hatch.png";  // 8x8 tiling mark

    internal const int SegW = 64;
    internal const int SegH = 16;
    internal const int HatchSize = 8;

    internal static Texture2D Full, Rested;
    internal static Sprite Empty, Hatch;

    private static readonly Dictionary<string, Texture2D> MetalCache = new();
    private static bool _loaded;

    internal static void EnsureLoaded()
    {
        if (_loaded)
        {
            return;
        }
        // The flag is set before loading starts, so a load that throws is not retried on later
        // calls.
        _loaded = true;

        var used = new List<string>();
        var skipped = new List<string>();
        try
        {
            // If the assembly directory is null, the path falls back to a relative "hud".
            var dir = Path.Combine(
                Path.GetDirectoryName(typeof(HudSprites).Assembly.Location) ?? "",
                "hud");
            Full = Read(dir, FullName, SegW, SegH, TextureWrapMode.Clamp, FilterMode.Bilinear, used, skipped);
            Rested = Read(dir, RestedName, SegW, SegH, TextureWrapMode.Clamp, FilterMode.Bilinear, used, skipped);
            var emptyTex = Read(dir, EmptyName, SegW, SegH, TextureWrapMode.Clamp, FilterMode.Bilinear, used, skipped);
            if (emptyTex != null)
            {
                // Empty and Hatch are wrapped as whole-texture sprites with a centred pivot, while
                // Full and Rested stay plain textures.
                Empty = Sprite.Create(emptyTex, new Rect(0, 0, SegW, SegH), new Vector2(0.5f, 0.5f), 100f);
            }
            var hatchTex = Read(dir, HatchName, HatchSize, HatchSize,
                TextureWrapMode.Repeat, FilterMode.Point, used, skipped);
            if (hatchTex != null)
            {
                Hatch = Sprite.Create(hatchTex, new Rect(0, 0, HatchSize, HatchSize), new Vector2(0.5f, 0.5f), 100f);
            }
        }
        catch (Exception ex)
        {
            RethemePlugin.Logger.LogWarning("[hud] sprite overrides unavailable, using procedural look: " + ex.Message);
            Rested = Full = null;
            Hatch = Empty = null;
            return;
        }
        RethemePlugin.Logger.LogInfo("[hud] sprites: " +
            (used.Count > 0 ? "override " + string.Join(", ", used) : "all procedural") +
            (skipped.Count > 0 ? "; ignored (wrong size or unreadable): " + string.Join(", ", skipped) : ""));
    }

    /// <summary>White multiplies a painted texture to its own colours; when the
    /// image is absent the procedural colour stands in, keeping the bar
    /// readable without the assets.</summary>
    internal static Color Tint(Texture2D painted, Color procedural)
    {
        return painted != null ? Color.white : procedural;
    }

    /// <summary>A metal look as a small strip: a vertical gradient from shadow
    /// through mid to highlight, a two-row bevel at the top, a darkened bottom
    /// row, and hashed noise in 6-pixel columns. Cached per look id.</summary>
    internal static Texture2D MetalTexture(MetalLook m)
    {
        // The null check also catches a cached texture that Unity has destroyed, which compares
        // equal to null; that look is then rebuilt.
        if (MetalCache.TryGetValue(m.Id, out var cached) && cached != null)
        {
            return cached;
        }
        var tex = new Texture2D(SegW, SegH, TextureFormat.RGBA32, false)
        {
            wrapMode = TextureWrapMode.Clamp,
            filterMode = FilterMode.Bilinear
        };
        var li = FromBytes(m.Highlight);
        var lm = FromBytes(m.Mid);
        var ls = FromBytes(m.Shadow);
        var lb = FromBytes(m.Bevel);
        var pixels = new Color[SegW * SegH];
        for (var y = 0; y < SegH; y++)
        {
            // t runs from 0 on the bottom row to 1 on the top row. Below 0.55 the colour blends
            // shadow to mid, and above it blends mid to highlight. For example, y=12 gives t=0.8,
            // which is (0.8-0.55)/0.45 ≈ 0.56 of the way from mid to highlight.
            var t = y / (float)(SegH - 1);
            var baseC = t > 0.55f
                ? Color.Lerp(lm, li, (t - 0.55f) / 0.45f)
                : Color.Lerp(ls, lm, t / 0.55f);
            for (var x = 0; x < SegW; x++)
            {
                // hash noise at 6 px/cell: the deliberately high noise rate
                var band = x / 6;
                unchecked
                {
                    // The multiplication wraps without throwing. The final mask keeps h in 0..255,
                    // so n spans -Noise (h=0) to +Noise (h=255).
                    var h = (y * 7919 + band * 104729) * -1640531535;
                    h = (h ^ ((int)((uint)h >> 15))) & 0xFF;
                    var n = (h / 255f - 0.5f) * 2f * m.Noise;
                    var c = baseC + new Color(n, n, n, 0f);
                    // The top row drops the noisy colour entirely for the bevel colour, and the
                    // row below it keeps 65% of the noisy colour.
                    if (y == SegH - 1)
                    {
                        c = lb;
                    }
                    else if (y == SegH - 2)
                    {
                        c = Color.Lerp(c, lb, 0.35f);
                    }
                    else if (y == 0)
                    {
                        c = Color.Lerp(c, ls, 0.6f);
                    }
                    c.a = 1f;
                    pixels[y * SegW + x] = c;
                }
            }
        }
        tex.SetPixels(pixels);
        // Uploads without mipmaps, matching a texture created without them.
        tex.Apply(false);
        MetalCache[m.Id] = tex;
        return tex;
    }

    private static Texture2D Read(string dir, string file, int w, int h,
        TextureWrapMode wrap, FilterMode filter, List<string> used, List<string> skipped)
    {
        var p = Path.Combine(dir, file);
        if (!File.Exists(p))
        {
            return null;
        }
        // The 2x2 size is a placeholder; LoadImage resizes the texture to the decoded image, and
        // only then is the exact size checked.
        var tex = new Texture2D(2, 2, TextureFormat.RGBA32, false);
        if (!ImageConversion.LoadImage(tex, File.ReadAllBytes(p)) || tex.width != w || tex.height != h)
        {
            UnityEngine.Object.Destroy(tex);
            // Only unreadable or wrong-sized files land in skipped; a missing file just returns
            // null.
            skipped.Add(file);
            return null;
        }
        tex.wrapMode = wrap;
        tex.filterMode = filter;
        used.Add(file);
        return tex;
    }

    /// <summary>
    /// Each byte maps linearly to 0..1 (for example, 128 gives about 0.502), and alpha is always
    /// opaque.
    /// </summary>
    internal static Color FromBytes((byte, byte, byte) c) => new(c.Item1 / 255f, c.Item2 / 255f, c.Item3 / 255f, 1f);
}
