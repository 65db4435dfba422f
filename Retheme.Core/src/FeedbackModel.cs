using System.Linq;

namespace Retheme.Core;

/// <summary>
/// The Mage's feedback copy, kept apart from the adapter so tests pin the exact words a player
/// reads. Every string lives here; the adapter only decides when a line shows.
/// </summary>
public static class FeedbackModel
{
    /// <summary>The ladder steps the character has earned but not yet chosen, in level order.</summary>
    public static System.Collections.Generic.IReadOnlyList<int> UnpickedTiers(CharacterState state)
    {
        var cls = state.ActiveState;
        var def = state.ActiveDefinition;
        // Without an active class or definition there is nothing to pick.
        if (cls == null || def == null) return System.Array.Empty<int>();
        // A tier counts only when both its level and its required rank are met and no choice is
        // stored for its level.
        return def.Tiers
            .Where(t => state.Level >= t.Level && cls.Rank >= t.RequiredRank
                     && !cls.Choices.ContainsKey(t.Level))
            .Select(t => t.Level).ToList();
    }

    /// <summary>
    /// The chat reminder's text, or an empty string when there is nothing to choose. One tier
    /// names its level; two or more get the spellbook pointer instead.
    /// </summary>
    public static string Reminder(CharacterState state, string? spellbookKey = null)
    {
        var tiers = FeedbackModel.UnpickedTiers(state);
        // No unpicked tier gives the empty string, never null.
        if (tiers.Count == 0) return "";
        if (tiers.Count == 1) return $"Level {tiers[0]} talent unlocked, use the spellbook while resting.";
        // The key appears in parentheses only when one is given, as in "open the spellbook (K)
        // while resting".
        string key = string.IsNullOrEmpty(spellbookKey) ? "" : $" ({spellbookKey})";
        return $"Talents available, open the spellbook{key} while resting.";
    }

    /// <summary>The chat line a character reads when it gets back to <paramref name="capLevel"/>
    /// and the talent earned there is in effect again; level 20 names the capstone.</summary>
    public static string CapstoneRestored(int capLevel)
        => capLevel == ClassDefinition.CapstoneLevel
            ? $"Level {capLevel} again: your capstone is back."
            : $"Level {capLevel} again: your level {capLevel} talent is back.";

    /// <summary>
    /// The chat line for one level-up: the Eitr gain and class total, the companion's health
    /// and damage gains when there is one, and any new talent choices. <paramref name="to"/> is
    /// the level just reached; <paramref name="from"/> is the level before it.
    /// </summary>
    public static string LevelUp(MageConfig cfg, int from, int to, PetKind? pet, bool conjurer,
        bool potency, bool caster, System.Collections.Generic.IEnumerable<int> newTierLevels)
    {
        // Taken across the whole jump, so a gain of several levels reports the summed Eitr.
        float eitrGain = Derived.MaxEitr(to) - Derived.MaxEitr(from);

        // Several levels gained at once are named as such.
        var lines = new System.Collections.Generic.List<string>
        {
            to == from + 1 ? $"Level {to}" : $"Level {to} (+{to - from} levels)"
        };
        lines.Add($"+{eitrGain:0.#} Eitr (class total {Derived.MaxEitr(to):0.#})");
        if (pet != null)
        {
            // Both ends use the same flags, so the gain reflects only the change of level.
            float hpGain = CompanionMath.Health(cfg, pet.Value, to, conjurer, caster) - CompanionMath.Health(cfg, pet.Value, from, conjurer, caster);
            float dmgGain = CompanionMath.Damage(cfg, pet.Value, to, conjurer, potency, caster) - CompanionMath.Damage(cfg, pet.Value, from, conjurer, potency, caster);
            lines.Add($"companion +{hpGain:0.#} health, +{dmgGain:0.#} damage, healed to full");
        }
        var tiers = newTierLevels.ToList();
        // Several tiers read as "(level 15, 20)".
        if (tiers.Count > 0) lines.Add("new talent choice (level " + string.Join(", ", tiers) + ")");
        // The Eitr line is always present, so the heading is never followed by an empty list.
        return lines[0] + ": " + string.Join(", ", lines.Skip(1));
    }

    /// <summary>The chat line one promotion reads.</summary>
    public static string Promotion(string rankName, int newCeiling,
        System.Collections.Generic.IEnumerable<int> newTierLevels)
    {
        var tiers = newTierLevels.ToList();
        // The talent sentence is appended only when the promotion opens a tier.
        return $"Promoted to {rankName}. Level cap is now {newCeiling}."
            + (tiers.Count > 0 ? " New talent choice at level " + string.Join(", ", tiers) + "." : "");
    }

    /// <summary>The chat line a mastery-point reward reads.</summary>
    public static string MasteryPoint(int earned, int available)
        => earned == 1 ? $"Mastery point earned ({available} to spend)"
                       : $"{earned} mastery points earned ({available} to spend)";
}
