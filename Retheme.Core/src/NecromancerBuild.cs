using System;
using System.Collections.Generic;

namespace Retheme.Core;

/// <summary>
/// A Necromancer's standing, named for the rules that read it: the one place the chosen
/// talents and spent mastery ranks are looked up.
/// </summary>
public sealed class NecromancerBuild
{
    public int Level { get; }
    public int Rank { get; }

    // This table is Necromancer-only.
    public string? Emphasis { get; }
    public string? Specialization { get; }  // level 5
    public string? Active10 { get; }
    public string? Refinement { get; }   // 15 plus rank 3
    public string? Capstone { get; }   // 20 plus rank 3
    public string? Tier30 { get; }   // 30, open by the level-20 choice
    public string? Tier40 { get; }   // 40, open by the level-20 choice
    /// <summary>
    /// Derived from Tier30, so it is None whenever that tier is closed or unpicked.
    /// </summary>
    public RevenantLineageKind Lineage => Tier30 switch
    {
        "revenant_berserker" => RevenantLineageKind.Berserker,
        "revenant_warrior" => RevenantLineageKind.Warrior,
        _ => RevenantLineageKind.None
    };
    public string? Ultimate { get; }   // 50

    public int EitrFlowRanks { get; }
    public int GraveVigorRanks { get; }
    public int HungeringSiphonRanks { get; }
    public int DeathsMightRanks { get; }

    public NecromancerBuild(int level, int rank,
        IReadOnlyDictionary<int, string> choices, IReadOnlyDictionary<string, int> spent)
    {
        // Levels below 1 read as 1 and negative ranks as 0.
        Level = Math.Max(1, level);
        Rank = Math.Max(0, rank);
        Emphasis = Choice(1);
        // Specialization opens at level 5; it does not wait for the level-10 choice.
        Specialization = Choice(5);
        Active10 = Choice(10);
        Refinement = Choice(15, needRank: 3);
        Capstone = Choice(20, needRank: 3);
        Ultimate = Choice(50);
        Tier30 = Choice30();
        Tier40 = Choice40();
        (EitrFlowRanks, GraveVigorRanks, HungeringSiphonRanks) =
            (Spent("eitr_flow"), Spent("grave_vigor"), Spent("hungering_siphon"));
        // Death's Might ranks count only from class rank 4; below that they read 0 whatever was
        // spent.
        DeathsMightRanks = Rank >= ProgressionConfig.FourthUpgradeClassRank ? Spent("deaths_might") : 0;

        // A stored pick counts only while level and rank reach its tier, so it drops out below
        // that level and counts again once the level is back.
        string? Choice(int tier, int needRank = 0) => Rank >= needRank && Level >= tier
            && choices.TryGetValue(tier, out string option) ? option : null;

        string? Choice30()
        {
            string? option = Choice(30);
            // The branches follow the level-20 choice; a missing level-20 choice closes them.
            string? capstone = Choice(20, needRank: 3);
            // A missing option matches no branch, so the tier stays null.
            return NecromancerCatalog.UpgradeAvailable(capstone, 30, option) ? option : null;
        }

        string? Choice40()
        {
            string? option = Choice(40);
            string? capstone = Choice(20, needRank: 3);
            return NecromancerCatalog.UpgradeAvailable(capstone, 40, option) ? option : null;
        }

        // Spent ranks are clamped into 0..7, and an id never spent reads 0.
        int Spent(string id) => spent.TryGetValue(id, out int n) ? Math.Max(0, Math.Min(ProgressionConfig.RanksPerUpgrade, n)) : 0;
    }

    /// <summary>Null for every other class.</summary>
    public static NecromancerBuild? From(CharacterState? state)
        => state is not { ActiveClassId: "necromancer" } s
           ? null
           : new NecromancerBuild(s.Level, s.ActiveState!.Rank, s.ActiveState.Choices, s.ActiveState.Spent);
}
