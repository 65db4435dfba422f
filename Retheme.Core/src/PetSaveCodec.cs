using System.Globalization;

namespace Retheme.Core;

/// <summary>The companions' persisted slice as one value with no outer delimiters.</summary>
public static class PetSaveCodec
{
    /// <summary>[I18N-ALLOW] Wire-format literal, not UI text: translation would break
    /// saves. active 0|1, health fraction, ready time in seconds (possibly negative,
    /// which just reads as ready).</summary>
    public static string Encode(bool active, float healthFraction, double readyAt) =>
        string.Format(CultureInfo.InvariantCulture, "pet1|{0}|{1:0.###}|{2:0.###}", active ? 1 : 0, healthFraction, readyAt);

    /// <summary>Anything unreadable decodes to the fresh state: no companion, no cooldown.</summary>
    public static (bool Active, float HealthFraction, double ReadyAt) Decode(string? text)
    {
        // The expected shape is exactly four '|'-separated fields.
        var parts = text?.Split('|');
        var inv = CultureInfo.InvariantCulture;
        // The "pet1" tag must match exactly; any other tag decodes to the fresh state.
        if (parts == null || parts.Length != 4 || parts[0] != "pet1"
            || !float.TryParse(parts[2], NumberStyles.Float, inv, out var hp)
            || !double.TryParse(parts[3], NumberStyles.Float, inv, out var ready))
            return (false, 1f, 0.0);
        // Only "1" means active. The health value is returned unclamped; Restore clamps it.
        return (parts[1] == "1", hp, ready);
    }
}
