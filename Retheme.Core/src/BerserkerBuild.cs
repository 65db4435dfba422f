/*
 * Turns a character's level, class rank, tier picks and upgrade spending into a fixed record of
 * the Berserker picks and mastery ranks that currently apply. The kit reads these fields, and an
 * empty string stands for no usable pick; its Refusal reports that as AbilityLocked.
 */
namespace Retheme.Core;

/// <summary>One adventurer's Berserker commitments.</summary>
public sealed class BerserkerBuild
{
    public int Level { get; }
    public int Rank { get; }
    public string Emphasis { get; }
    public string Specialization { get; }
    public string Active10 { get; }
    public string Refinement { get; }
    public string Capstone { get; }
    public string Tier30 { get; }
    public string Tier40 { get; }
    public string Ultimate { get; }
    public int SecondWindRanks { get; }
    public int BloodlustRanks { get; }
    public int ThickHideRanks { get; }
    public int BrutalityRanks { get; }

    public BerserkerBuild(int level, int rank,
                          IReadOnlyDictionary<int, string> choices,
                          IReadOnlyDictionary<string, int> spent)
    {
        // Level is raised to at least 1 and rank to at least 0, and the tier gates below read
        // these adjusted values.
        Level = Math.Max(1, level);
        Rank = Math.Max(0, rank);
        // Gives "" unless the level reaches the tier, the rank reaches needRank, and a pick is
        // stored; at level 20 and rank 1, Capstone stays "" because it needs rank 2.
        string Choice(int tier, int needRank = 0)
            => Rank >= needRank && Level >= tier && choices.TryGetValue(tier, out var c) ? c : "";
        Emphasis = Choice(1);
        Specialization = Choice(5);
        Active10 = Choice(10, 1);
        Refinement = Choice(15, 1);
        Capstone = Choice(20, 2);
        Tier30 = Choice(30);
        Tier40 = Choice(40);
        Ultimate = Choice(50);
        // A missing id gives 0, and a stored count is clamped to 0 through RanksPerUpgrade.
        int Ranks(string id) => spent.TryGetValue(id, out int v) ? Math.Max(0, Math.Min(ProgressionConfig.RanksPerUpgrade, v)) : 0;
        SecondWindRanks = Ranks("second_wind");
        BloodlustRanks = Ranks("bloodlust");
        ThickHideRanks = Ranks("thick_hide");
        // The fourth upgrade counts only from class rank 4, as it can only be bought there.
        BrutalityRanks = Rank >= ProgressionConfig.FourthUpgradeClassRank ? Ranks("brutality") : 0;
    }

    /// <summary>
    /// Null for any other active class.
    /// </summary>
    public static BerserkerBuild? From(CharacterState s) =>
        s.ActiveClassId != BerserkerCatalog.Id
            ? null
            : new BerserkerBuild(s.Level, s.ActiveState!.Rank, s.ActiveState.Choices, s.ActiveState.Spent);
}
