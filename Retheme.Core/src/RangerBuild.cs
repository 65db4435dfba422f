using System;
using System.Collections.Generic;

namespace Retheme.Core;

/// <summary>
/// One reading of the Ranger's built state, for the code that needs to ask what the player has
/// taken rather than where the tree is.
/// </summary>
public sealed class RangerBuild
{
    public int Level { get; }
    public int Rank { get; }

    /// <summary>Where the point went at level 1.</summary>
    public string Emphasis { get; }

    /// <summary>
    /// The level-5 pick, empty when not taken or not yet unlocked.
    /// </summary>
    public string Specialization { get; }

    public string Active10 { get; }
    public string Refinement { get; }
    public string Capstone { get; }
    public string Tier30 { get; }
    public string Tier40 { get; }

    public int EitrFlowRanks { get; }
    public int SteadyDrawRanks { get; }
    public int PackStrideRanks { get; }
    public int WolfcraftRanks { get; }

    /// <summary>True when the emphasis is Marksman or has not been taken yet.</summary>
    public bool MarksmanActive => Emphasis == "marksman" || Emphasis == "";

    /// <summary>True when the emphasis is Packmate.</summary>
    public bool Packmate => Emphasis == "packmate";

    public RangerBuild(int level, int rank, IReadOnlyDictionary<int, string> choices,
        IReadOnlyDictionary<string, int> spent)
    {
        // Level is clamped to at least 1 and rank to at least 0 before any tier is tested.
        Level = Math.Max(1, level);
        Rank = Math.Max(0, rank);

        // A stored pick counts only while both the tier's rank requirement and its level are met.
        // Otherwise it reads as empty, such as a choice above the current level.
        string Taken(int l) => Rank >= RangerCatalog.Definition.TierAt(l).RequiredRank && Level >= l
                               && choices.TryGetValue(l, out var pick) ? pick : "";

        Emphasis = Taken(1);
        Specialization = Taken(5);
        Active10 = Taken(10);
        Refinement = Taken(15);
        Capstone = Taken(20);
        Tier30 = Taken(30);
        Tier40 = Taken(40);

        // Spent ranks are clamped to 0..8, the same as MasteryRanksPerUpgrade.
        int Ranks(string id) => spent.TryGetValue(id, out var n) ? Math.Max(0, Math.Min(RangerCatalog.MasteryRanksPerUpgrade, n)) : 0;
        EitrFlowRanks = Ranks("eitr_flow");
        SteadyDrawRanks = Ranks("steady_draw");
        PackStrideRanks = Ranks("pack_stride");
        // Wolfcraft ranks count only from rank 4 upward. Below that, stored ranks read as 0.
        WolfcraftRanks = Rank >= ProgressionConfig.FourthUpgradeClassRank ? Ranks("wolfcraft") : 0;
    }

    public static RangerBuild From(CharacterState s)
    {
        // Returns null for any class but the ranger, so callers must check before reading the
        // build.
        if (s.ActiveClassId != RangerCatalog.Id) return null;
        var state = s.ActiveState;
        return new RangerBuild(s.Level, state.Rank, state.Choices, state.Spent);
    }
}
