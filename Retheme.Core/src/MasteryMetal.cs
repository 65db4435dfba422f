/*
 * Defines a mastery metal's look: an immutable record of four RGB colour tuples, a noise
 * magnitude, a ceiling level and an id. MasteryMetal's catalogue holds only tin, and ForCeiling
 * hands back tin for any level.
 */
namespace Retheme.Core;

/// <summary>A mastery metal's colours and noise, tied to a ceiling level.</summary>
public sealed class MetalLook
{
    public string Id { get; }
    public int CeilingLevel { get; }
    public (byte R, byte G, byte B) Highlight { get; }
    public (byte R, byte G, byte B) Mid { get; }
    public (byte R, byte G, byte B) Shadow { get; }
    public (byte R, byte G, byte B) Bevel { get; }
    /// <summary>Noise magnitude.</summary>
    public float Noise { get; }
    /// <summary>
    /// Every value is stored as given; nothing is clamped or checked.
    /// </summary>
    public MetalLook(string id, int ceilingLevel, (byte, byte, byte) highlight, (byte, byte, byte) mid, (byte, byte, byte) shadow, (byte, byte, byte) bevel, float noise)
    {
        Id = id;
        CeilingLevel = ceilingLevel;
        Highlight = highlight;
        Mid = mid;
        Shadow = shadow;
        Bevel = bevel;
        Noise = noise;
    }
}

public static class MasteryMetal
{
    /// <summary>Level 0: tin.</summary>
    public static readonly MetalLook Tin = new(
        "tin", 0,
        (0xB0, 0xAA, 0x98),
        (0x80, 0x7A, 0x6A),
        (0x46, 0x42, 0x38),
        (0xD0, 0xCA, 0xB8),
        0.06f);

    public static readonly MetalLook[] All = { Tin };

    /// <summary>
    /// The argument is ignored, so every ceiling level, negative or huge, yields Tin.
    /// </summary>
    public static MetalLook ForCeiling(int ceilingLevel) => Tin;
}
