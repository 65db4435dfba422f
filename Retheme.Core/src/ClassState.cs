namespace Retheme.Core;

// Per-save class progress layered on character XP: class-XP rank, talent choices keyed
// by tier level, and spent ranks per upgrade. Character level is not stored here.
// Pure state; sized from the given upgrade ids.
public sealed class ClassState
{
    public int ClassXp { get; internal set; }
    public int Rank { get; internal set; }
    /// <summary>Total mastery-point XP earned.</summary>
    public long MasteryXp { get; internal set; }
    /// <summary>Mastery XP still owed after deaths.</summary>
    public long MasteryDebt { get; internal set; }
    /// <summary>Consecutive deaths that contributed to the current debt.</summary>
    public int MasteryDebtDeaths { get; internal set; }
    /// <summary>Whether the capstone choice has been lost.</summary>
    public bool CapstoneLost { get; internal set; }
    public Dictionary<int, string> Choices { get; } = new();
    public Dictionary<string, int> Spent { get; }

    /// <summary>
    /// The parameterless form sizes Spent from the Mage upgrade ids.
    /// </summary>
    public ClassState() : this(MageCatalog.Upgrades) { }
    /// <summary>
    /// One entry per upgrade id, each starting at 0 ranks. A repeated id makes ToDictionary throw.
    /// </summary>
    public ClassState(IEnumerable<string> upgradeIds) => Spent = upgradeIds.ToDictionary(u => u, _ => 0);

    /// <summary>
    /// Ranks spent across all upgrades; 0 when no ranks are spent.
    /// </summary>
    public int SpentTotal => Spent.Values.Sum();
}
