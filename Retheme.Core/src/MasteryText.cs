using System;

namespace Retheme.Core;

/// <summary>
/// Player-facing text for the talent panel's Mastery strip and the row tooltips, so every
/// string a player reads there comes from one tested place.
/// </summary>
public static class MasteryText
{
    /// <summary>The mastery point cap at a class rank: three times two ranks per class rank
    /// (counting rank 0), at most seven.</summary>
    public static int PointCap(int classRank)
        => ClassDefinition.UpgradeCount * Math.Min(ProgressionConfig.RanksPerUpgrade, 2 * (Math.Max(0, classRank) + 1));

    /// <summary>The strip's text: "Mastery 42/120" plus a "  +N" suffix while points are
    /// unspent, or "  complete" once the tree is complete.</summary>
    public static string Strip(int pointsEarned, int pointCap, int pointsAvailable, bool complete)
    {
        // Earned points are clamped into 0..cap, so 25 earned under a cap of 21 reads "Mastery
        // 21/21".
        int earned = Math.Min(Math.Max(0, pointsEarned), pointCap);
        // Unspent points take precedence over "complete".
        string unspent = pointsAvailable > 0 ? $"  +{pointsAvailable}"
                       : complete ? "  complete" : "";
        return $"Mastery {earned}/{pointCap}{unspent}";
    }

    /// <summary>
    /// One Mastery row's player-facing label; an unknown id is shown with its underscores
    /// replaced by spaces.
    /// </summary>
    public static string Name(string id) => id switch
    {
        "eitr_flow"        => "Eitr Flow",
        "elemental_stride" => "Elemental Stride",
        "deep_reserve"     => "Deep Reserve",
        "attunement"       => "Attunement",
        _                  => id.Replace('_', ' '),
    };

    /// <summary>
    /// What rank <paramref name="rank"/> of Mastery row <paramref name="id"/> pays out in total.
    /// For a <paramref name="flowCaster"/>, Eitr Flow also shows its Free Cast chance.
    /// </summary>
    public static string Effect(string id, int rank, MageConfig cfg, bool flowCaster)
    {
        switch (id)
        {
            case "eitr_flow":
            {
                string regen = $"+{Derived.EitrRegenBonus(rank) * 100f:0}% Eitr regeneration";
                // Only a Flow-Caster sees the Free Cast figure, computed for this rank.
                return flowCaster
                    ? $"{regen}; Free Cast chance {FreeCastMath.Chance(cfg, true, rank) * 100.0:0.#}%"
                    : regen;
            }
            case "elemental_stride":
                return $"+{Derived.PetSpeedBonus(rank) * 100f:0}% companion speed";
            case "deep_reserve":
                // Two max Eitr per unit: rank 5 shows +6.5, rank 7 shows +14.
                return $"+{2f * MasteryRamp.Units(rank):0.#} max Eitr";
            case "attunement":
                // The factor's excess over 1 as a percent: a factor of 1.25 shows +25%.
                return $"+{(AttunementMath.Factor(cfg, rank) - 1f) * 100f:0}% to your element's effect: burn damage, Chill build-up or Shock stagger";
            default:
                // An unknown id has no effect text.
                return "";
        }
    }

    /// <summary>
    /// A Mastery row's tooltip: the name and rank, "Now:" what the current rank pays, "Next:"
    /// what the next rank buys, "Cost:" its single point, then whichever gate still stands in
    /// front of buying it -- the required class rank or a point shortage.
    /// </summary>
    public static string Tooltip(string id, int rank, int classRank, int pointsAvailable, MageConfig cfg, bool flowCaster)
    {
        var b = new System.Text.StringBuilder();
        // The rank is shown out of the ladder length, as in "Eitr Flow  3/7".
        b.Append(Name(id)).Append("  ").Append(rank).Append('/').Append(MasteryRamp.Steps.Length).Append('\n');
        // Rank 0 shows "none" instead of calling Effect.
        b.Append("Now: ").Append(rank == 0 ? "none" : Effect(id, rank, cfg, flowCaster)).Append('\n');
        // A maxed row stops here, with no Next, Cost or lock line.
        if (rank >= MasteryRamp.Steps.Length) { b.Append("Maxed."); return b.ToString(); }
        int next = rank + 1;
        b.Append("Next: ").Append(Effect(id, next, cfg, flowCaster)).Append('\n');
        b.Append("Cost: 1 mastery point");
        // The rank gate is looked up in the Mage definition and checked before points, so a row
        // blocked by both names the rank.
        int gate = ClassDefinition.RequiredClassRank(MageCatalog.Definition.UpgradeIndex(id), next);
        if (gate > classRank) b.Append("\nLocked: needs class rank ").Append(gate);
        else if (pointsAvailable < 1) b.Append("\nLocked: no mastery point available");
        return b.ToString();
    }
}
