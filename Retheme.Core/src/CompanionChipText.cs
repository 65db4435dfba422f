using System.Globalization;

namespace Retheme.Core;

/// <summary>The text shown on a companion's combat chip.</summary>
public static class CompanionChipText
{
    /// <summary>The appended name marker while a companion is dead.</summary>
    public const string DeadSuffix = "(dead)";

    /// <summary>The exact rendered nameplate string.</summary>
    public static string Title(string name, ChipState state) =>
        state == ChipState.Fallen ? name + " (dead)" : name;

    /// <summary>Whole seconds: ceiling when above zero, 0 otherwise (which also folds
    /// away NaN and negatives).</summary>
    public static int WholeSeconds(double seconds) =>
        double.IsNaN(seconds) || seconds <= 0 ? 0
        : (int)Math.Min(int.MaxValue, Math.Ceiling(seconds));

    /// <summary>The body while the companion is dead.</summary>
    public static string Respawning(double secondsLeft) =>
        "Respawning in: " + WholeSeconds(secondsLeft).ToString(CultureInfo.InvariantCulture) + "s";

    /// <summary>HP as a percentage; the clamp guards a bad fraction, and a NaN reads as 0.</summary>
    public static string Following(float hpFraction)
    {
        // NaN reads as 0, and values above 1 cap at 100%.
        var f = float.IsNaN(hpFraction) ? 0f : Math.Min(1f, hpFraction);
        // Math.Min does not floor, so negatives are clamped here.
        if (f < 0f) f = 0f;
        // The "0" format rounds, so 0.456 shows as 46. Invariant culture keeps the digits stable
        // across locales.
        return "HP " + (f * 100f).ToString("0", CultureInfo.InvariantCulture) + "%  Following";
    }

    /// <summary>The summon cost, rendered as a plain number.</summary>
    public static string NotSummoned(string keyLabel, float eitrCost) =>
        keyLabel + " to summon (" + eitrCost.ToString("0", CultureInfo.InvariantCulture) + " Eitr)";

    /// <summary>The body for the given state: Fallen, Active, otherwise NotSummoned.</summary>
    public static string Status(ChipState state, float hpFraction, double secondsLeft, string keyLabel, float eitrCost) =>
        state switch
        {
            ChipState.Fallen => Respawning(secondsLeft),
            ChipState.Active => Following(hpFraction),
            _ => NotSummoned(keyLabel, eitrCost),
        };
}
