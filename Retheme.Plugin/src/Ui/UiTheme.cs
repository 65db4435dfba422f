using System;
using System.Linq;
using UnityEngine;

namespace Retheme.Plugin.Ui;

/// <summary>
/// The shared look of the HUD and the spellbook: palette, fonts, scale, and the procedural
/// sprites the painted HudSprites fall back to. Sprites are drawn in code on first use; the
/// icons have no art yet and are blank (transparent) placeholders of their own.
/// </summary>
internal static class UiTheme
{
    /// <summary>HUD cluster scale, set by the UiScale tuning and applied every tick.</summary>
    internal static float Scale { get; set; } = 1f;

    /// <summary>HUD text multiplier, set by the UiTextScale tuning; read when text is built.</summary>
    internal static float TextScale { get; set; } = 1f;

    internal static int FontSize(int size) => Mathf.RoundToInt(size * TextScale);

    private static Font? _font, _body;

    /// <summary>Headings and labels: the loaded Norsebold font once the game has it, else the body font.</summary>
    internal static Font Font => _font != null ? _font
        : (_font = Resources.FindObjectsOfTypeAll<Font>().FirstOrDefault(f => f != null && f.name == "Norsebold")) ?? BodyFont;

    /// <summary>Body text: the engine's built-in font.</summary>
    internal static Font BodyFont => _body ??= Resources.GetBuiltinResource<Font>("LegacyRuntime.ttf");

    internal static readonly Color Gold = new Color32(255, 206, 0, 255);
    internal static readonly Color Parchment = new Color32(205, 191, 159, 255);
    internal static readonly Color Dim = new Color(0.45f, 0.45f, 0.45f, 1f);
    internal static readonly Color Plate = new Color(0.05f, 0.04f, 0.02f, 0.5f);
    internal static readonly Color Shade = new Color(0f, 0f, 0f, 0.7f);
    internal static readonly Color Hp = new Color32(255, 85, 85, 255);
    internal static readonly Color HpHurt = new Color32(255, 161, 60, 255);
    internal static readonly Color HpCritical = new Color(0.6f, 0.05f, 0.05f, 1f);
    internal static readonly Color Xp = Gold;
    internal static readonly Color RestedTint = new Color(0.35f, 0.55f, 1f, 0.6f);

    private static Sprite? _white, _outline, _bevel, _hatch, _pet, _wolf, _revenant, _thrall, _lich, _dagaz;

    internal static Sprite White => _white ??= Make(4, 4, (x, y) => Color.white);

    /// <summary>A dark one-pixel frame, 9-sliced.</summary>
    internal static Sprite Outline => _outline ??= Make(4, 4,
        (x, y) => x == 0 || y == 0 || x == 3 || y == 3 ? new Color(0f, 0f, 0f, 0.8f) : Color.clear, new Vector4(1, 1, 1, 1));

    /// <summary>A light top edge and a dark bottom edge, 9-sliced.</summary>
    internal static Sprite Bevel => _bevel ??= Make(4, 4,
        (x, y) => y == 3 ? new Color(1f, 1f, 1f, 0.35f) : y == 0 ? new Color(0f, 0f, 0f, 0.35f) : Color.clear, new Vector4(0, 1, 0, 1));

    /// <summary>An 8x8 tile of diagonal stripes.</summary>
    internal static Sprite Hatch => _hatch ??= Make(8, 8,
        (x, y) => (x + y) % 4 == 0 ? new Color(1f, 1f, 1f, 0.35f) : Color.clear, default, true);

    internal static Sprite PetIcon => _pet ??= Make(64, 64, (x, y) => Color.clear);
    internal static Sprite WolfIcon => _wolf ??= Make(64, 64, (x, y) => Color.clear);
    internal static Sprite RevenantIcon => _revenant ??= Make(64, 64, (x, y) => Color.clear);
    internal static Sprite ThrallIcon => _thrall ??= Make(64, 64, (x, y) => Color.clear);
    internal static Sprite LichIcon => _lich ??= Make(64, 64, (x, y) => Color.clear);
    internal static Sprite DagazIcon => _dagaz ??= Make(128, 128, (x, y) => Color.clear);

    /// <summary>
    /// A tinted copy of a sprite's pixels. Null for no source, or when its texture can't be read
    /// (the engine throws on a texture not marked readable); callers then keep the original.
    /// </summary>
    internal static Sprite? Recolor(Sprite? source, Color tint)
    {
        if (source == null) return null;
        try
        {
            var r = source.textureRect;
            return Make((int)r.width, (int)r.height, (x, y) => source.texture.GetPixel((int)r.x + x, (int)r.y + y) * tint);
        }
        catch (Exception) { return null; }
    }

    private static Sprite Make(int w, int h, Func<int, int, Color> pixel, Vector4 border = default, bool tiled = false)
    {
        var tex = new Texture2D(w, h, TextureFormat.RGBA32, false)
        {
            wrapMode = tiled ? TextureWrapMode.Repeat : TextureWrapMode.Clamp,
            filterMode = tiled ? FilterMode.Point : FilterMode.Bilinear,
        };
        var pixels = new Color[w * h];
        for (int y = 0; y < h; y++)
            for (int x = 0; x < w; x++)
                pixels[y * w + x] = pixel(x, y);
        tex.SetPixels(pixels);
        tex.Apply();
        return Sprite.Create(tex, new Rect(0, 0, w, h), new Vector2(0.5f, 0.5f), 100f, 0, SpriteMeshType.FullRect, border);
    }
}
