/*
 * Holds one Ghost Ancestor's identity and health between sessions and turns it into, and back
 * from, a five-field colon-separated string. The constructor checks the prefab name and clamps the
 * health fraction. Tick regenerates health only after a quiet period since the last OnCombat call.
 * Decode validates each field before building through the same constructor, so a decoded state
 * obeys the same rules as a new one. LastCombat is not encoded, so a decoded spectre starts with
 * no combat time and can regenerate at once.
 */
using System;
using System.Globalization;
using System.Text.RegularExpressions;

namespace Retheme.Core;

// Ghost Ancestor identity: the victim prefab it remembers, the victim's real max health, the
// max health it spawned with, the fixed damage scale, the health fraction, and rest timing.
// Purely numeric/text (no Unity type) so it round-trips the local spectre encoding.

public sealed class SpectreState
{
    public string Prefab { get; }
    public float VictimMaxHealth { get; }
    public float MaxHealth { get; }
    public float DamageScale { get; }
    public float HealthFraction { get; private set; }
    /// <summary>
    /// Starts at negative infinity, so Tick regenerates from the first call until OnCombat is
    /// recorded.
    /// </summary>
    public double LastCombat { get; private set; } = double.NegativeInfinity;

    public SpectreState(string prefab, float victimMaxHealth, float maxHealth, float damageScale, float healthFraction = 1f)
    {
        // The pattern allows no colon, so a valid prefab can never add an extra field to Encode's
        // output.
        if (prefab == null || !PrefabPattern.IsMatch(prefab))
            throw new ArgumentException("Invalid prefab name.", nameof(prefab));
        Prefab = prefab; VictimMaxHealth = victimMaxHealth; MaxHealth = maxHealth;
        DamageScale = damageScale;
        // The 0.01 floor keeps a stored spectre from ever reaching zero health; for example 0
        // becomes 0.01 and 1.7 becomes 1.
        HealthFraction = Math.Max(0.01f, Math.Min(1f, healthFraction));
    }

    public void OnCombat(double now) => LastCombat = now;

    public void Tick(NecromancerConfig cfg, double now, double dt)
    {
        // Example: with a regen of 0.05 per second and dt of 0.5, the fraction rises by 0.025,
        // capped at 1.
        if (now - LastCombat >= cfg.SpectreRegenDelaySeconds)
            HealthFraction = Math.Min(1f, HealthFraction + (float)(cfg.SpectreRegenPctPerSecond * dt));
    }

    public void SetHealthFraction(float f) => HealthFraction = Math.Max(0.01f, Math.Min(1f, f));

    public string Encode()
    {
        // The "R" format with the invariant culture writes a float that parses back to the same
        // value.
        static string F(float v) => v.ToString("R", CultureInfo.InvariantCulture);
        return string.Join(":", Prefab, F(VictimMaxHealth), F(MaxHealth), F(DamageScale), F(HealthFraction));
    }

    public static SpectreState Decode(string s)
    {
        static float F(string v)
        {
            // Rejects NaN, infinity and negatives, whatever field they are in.
            if (!float.TryParse(v, NumberStyles.Float, CultureInfo.InvariantCulture, out float f) || float.IsNaN(f) || float.IsInfinity(f) || f < 0f)
                throw new FormatException("Bad number in spec1.");
            return f;
        }
        var p = (s ?? "").Split(':');
        if (p.Length != 5) throw new FormatException("spec1 needs five fields.");
        float victimMax = F(p[1]), maxh = F(p[2]), dmg = F(p[3]), frac = F(p[4]);
        // Damage scale may be zero; the other three fields must be positive, and the fraction at
        // most 1.
        if (victimMax <= 0f || maxh <= 0f || frac <= 0f || frac > 1f) throw new FormatException("spec1 out of range.");
        // Constructor errors are rethrown as FormatException, so callers catch one exception type
        // for any bad input.
        try { return new SpectreState(p[0], victimMax, maxh, dmg, frac); }
        catch (ArgumentException e) { throw new FormatException(e.Message); }
    }

    private static readonly Regex PrefabPattern = new("^[A-Za-z][A-Za-z0-9_]*$", RegexOptions.Compiled);
}
