using System;
using System.Collections.Generic;
using System.Linq;

namespace Retheme.Core;

/// <summary>One step of a passive's ladder, described in tenths of a percent.</summary>
public readonly struct PassiveStep
{
    public int Level { get; }
    public int Tenths { get; }
    public float FlatDamage { get; }

    public PassiveStep(int level, int tenths) : this(level, tenths, 0f) { }
    internal PassiveStep(int level, int tenths, float flatDamage)
    {
        Level = level;
        Tenths = tenths;
        FlatDamage = flatDamage;
    }
}

/// <summary>
/// One step of a class's passive ladder, tagged with the stat it improves.
/// </summary>
public readonly struct PassiveGain
{
    public int Level { get; }
    public PassiveStat Stat { get; }
    public int Tenths { get; }
    public float FlatDamage { get; }

    public PassiveGain(int level, PassiveStat stat, int tenths)
        : this(stat, new PassiveStep(level, tenths))
    {
    }

    internal PassiveGain(PassiveStat stat, PassiveStep step)
    {
        Level = step.Level;
        Stat = stat;
        Tenths = step.Tenths;
        FlatDamage = step.FlatDamage;
    }
}

/// <summary>
/// The sheet's passive ladders, kept as data, in tenths of a percent.
/// </summary>
public static class Passives
{
    /// <summary>Global cap: 15% total for any class passive.</summary>
    public const int CapTenths = 150;

    private static PassiveStep[] Steps(int tenths, params int[] levels)
    {
        // Every level in one call gets the same tenths, so each table row is one size of step
        // repeated.
        return levels.Select(l => new PassiveStep(l, tenths)).ToArray();
    }

    private static readonly IReadOnlyList<PassiveStat> MageStats =
        new[] { PassiveStat.EitrRegen, PassiveStat.StaminaRegen, PassiveStat.RunCost };

    /// <summary>
    /// Every mage and berserker ladder sums to exactly the 150 cap at its last step: for example, 6
    /// × 25 and 5 × 30.
    /// </summary>
    private static readonly Dictionary<PassiveStat, PassiveStep[]> MageTable = new Dictionary<PassiveStat, PassiveStep[]>
    {
        [PassiveStat.StaminaRegen] = Steps(25, 3, 9, 16, 27, 38, 48),
        [PassiveStat.EitrRegen] = Steps(30, 7, 12, 18, 31, 43),
        [PassiveStat.RunCost] = Steps(30, 4, 14, 22, 34, 45),
    };

    private static readonly IReadOnlyList<PassiveStat> BerserkerStats =
        new[] { PassiveStat.RunCost, PassiveStat.JumpCost, PassiveStat.HealthRegen, PassiveStat.AbilityRefund };

    private static readonly Dictionary<PassiveStat, PassiveStep[]> BerserkerTable = new Dictionary<PassiveStat, PassiveStep[]>
    {
        [PassiveStat.RunCost] = Steps(25, 3, 11, 17, 24, 35, 46),
        [PassiveStat.JumpCost] = Steps(25, 4, 12, 18, 27, 38, 48),
        [PassiveStat.HealthRegen] = Steps(25, 6, 13, 19, 26, 33, 44),
        [PassiveStat.AbilityRefund] = Steps(25, 8, 14, 22, 28, 36, 45),
    };

    private static readonly IReadOnlyList<PassiveStat> NecromancerStats =
        new[] { PassiveStat.ThrallVigor, PassiveStat.GraveFlow, PassiveStat.BloodThrift, PassiveStat.RoutedDamage };

    private static readonly Dictionary<PassiveStat, PassiveStep[]> NecromancerTable = new Dictionary<PassiveStat, PassiveStep[]>
    {
        [PassiveStat.ThrallVigor] = Steps(15, 21, 26, 31, 36, 41, 46),
        [PassiveStat.GraveFlow] = Steps(15, 22, 27, 32, 37, 42, 47),
        [PassiveStat.BloodThrift] = Steps(10, 23, 28, 33, 38, 43, 48),
        [PassiveStat.RoutedDamage] = new[] { 24, 29, 34, 39, 44, 49 }
            .Select(l => new PassiveStep(l, 0, 0.25f)).ToArray(),
    };

    /// <summary>
    /// The match is exact and case-sensitive. An unknown id gets an empty list, and so an empty
    /// Ladder.
    /// </summary>
    public static IReadOnlyList<PassiveStat> StatsFor(string classId)
    {
        switch (classId)
        {
            case "mage": return MageStats;
            case "berserker": return BerserkerStats;
            case "necromancer": return NecromancerStats;
            default: return Array.Empty<PassiveStat>();
        }
    }

    /// <summary>The ladder for one stat; empty for a stat the class has no passive on.</summary>
    public static IReadOnlyList<PassiveStep> Table(string classId, PassiveStat stat)
    {
        // A stat is found only in its own class's table. Asking for another class's stat returns
        // an empty ladder rather than throwing.
        if (classId == "mage" && MageTable.TryGetValue(stat, out var mage)) return mage;
        if (classId == "berserker" && BerserkerTable.TryGetValue(stat, out var berserker)) return berserker;
        if (classId == "necromancer" && NecromancerTable.TryGetValue(stat, out var necro)) return necro;
        return Array.Empty<PassiveStep>();
    }

    /// <summary>Every passive step for a class, lowest level first, in a stable order.</summary>
    public static IReadOnlyList<PassiveGain> Ladder(string classId)
    {
        // Steps sharing a level come out in enum order of their stat, so the menu order does not
        // depend on the table layout.
        return StatsFor(classId)
            .SelectMany(st => Table(classId, st).Select(x => new PassiveGain(st, x)))
            .OrderBy(g => g.Level)
            .ThenBy(g => (int)g.Stat)
            .ToArray();
    }

    /// <summary>Short stat name the menu uses for the player.</summary>
    public static string ShortName(PassiveStat stat)
    {
        switch (stat)
        {
            case PassiveStat.StaminaRegen: return "stamina regen";
            case PassiveStat.EitrRegen: return "Eitr regen";
            case PassiveStat.JumpCost: return "jump cost";
            case PassiveStat.HealthRegen: return "health regen";
            case PassiveStat.AbilityRefund: return "stamina refund";
            case PassiveStat.ThrallVigor:
            case PassiveStat.GraveFlow:
            case PassiveStat.BloodThrift:
            case PassiveStat.RoutedDamage:
                return Name(stat);
            // RunCost, and any stat not listed here, falls to the run-cost text. Name does the
            // same.
            default: return "run cost";
        }
    }

    /// <summary>Display name of a passive stat.</summary>
    public static string Name(PassiveStat stat)
    {
        switch (stat)
        {
            case PassiveStat.StaminaRegen: return "Stamina regeneration";
            case PassiveStat.EitrRegen: return "Eitr regeneration";
            case PassiveStat.JumpCost: return "Jump stamina cost";
            case PassiveStat.HealthRegen: return "Health regeneration";
            case PassiveStat.AbilityRefund: return "Stamina refund per ability";
            case PassiveStat.ThrallVigor: return "Thrall Vigor";
            case PassiveStat.GraveFlow: return "Grave Flow";
            case PassiveStat.BloodThrift: return "Blood Thrift";
            case PassiveStat.RoutedDamage: return "Routed Damage";
            default: return "Run stamina cost";
        }
    }

    /// <summary>Tenths earned purely by level on one stat.</summary>
    public static int Earned(string classId, PassiveStat stat, int level)
    {
        // The level is inclusive. Mage stamina regen at level 16 has passed the steps at 3, 9 and
        // 16, so it earns 75.
        return Table(classId, stat).Where(s => s.Level <= level).Sum(s => s.Tenths);
    }

    public static float EarnedFlatDamage(string classId, PassiveStat stat, int level)
    {
        return Table(classId, stat).Where(s => s.Level <= level).Sum(s => s.FlatDamage);
    }

    /// <summary>
    /// Tenths earned by level plus any other tenths, clamped to the cap.
    /// </summary>
    public static int Total(string classId, PassiveStat stat, int level, int otherTenths = 0)
    {
        // A negative otherTenths counts as 0, so it can never lower the level bonus. The result
        // always lies in 0..150.
        return Math.Min(CapTenths, Math.Max(0, Earned(classId, stat, level) + Math.Max(0, otherTenths)));
    }

    /// <summary>The level of the next step, or null once the ladder is spent.</summary>
    public static int? NextLevel(string classId, PassiveStat stat, int level)
    {
        // This relies on each ladder being written in ascending level order, which every table
        // here is.
        return Table(classId, stat).Where(s => s.Level > level).Select(s => (int?)s.Level).FirstOrDefault();
    }

    /// <summary>Whether level has reached a step on this stat for this class.</summary>
    public static bool Reached(string classId, PassiveStat stat, int level)
    {
        return Table(classId, stat).Any(s => s.Level <= level);
    }

    /// <summary>
    /// The multiplier to hand vanilla: 1.0 is untouched, above 1 raises the stat, below
    /// lowers it. A cost is reduced, so its scale is inverted relative to the percentage.
    /// </summary>
    public static float Multiplier(string classId, PassiveStat stat, int level, int otherTenths = 0)
    {
        var tenths = Total(classId, stat, level, otherTenths);
        // At the cap of 150 tenths, a growing stat gets 1.15 and a cost gets 0.85.
        return (Grows(stat) ? 1000 + tenths : 1000 - tenths) / 1000f;
    }

    /// <summary>
    /// Whether the stat grows as it improves; a cost shrinks instead. Declared per stat rather
    /// than read off the sign on the modifier.
    /// </summary>
    public static bool Grows(PassiveStat stat)
    {
        // Costs such as RunCost, JumpCost and BloodThrift fall to the default and shrink. A new
        // stat that should grow must be added to this list.
        switch (stat)
        {
            case PassiveStat.StaminaRegen:
            case PassiveStat.EitrRegen:
            case PassiveStat.HealthRegen:
            case PassiveStat.AbilityRefund:
            case PassiveStat.ThrallVigor:
            case PassiveStat.GraveFlow:
            case PassiveStat.RoutedDamage:
                return true;
            default:
                return false;
        }
    }

    /// <summary>Tenths rendered as the player reads them: 25 is 2.5%, 30 is 3%.</summary>
    public static string Percent(int tenths)
    {
        // 150 renders as "15%" and 7 as "0.7%".
        return tenths % 10 == 0 ? $"{tenths / 10}%" : $"{tenths / 10}.{tenths % 10}%";
    }

    /// <summary>
    /// A ladder step with its sign: a step on a stat that shrinks reads -2%, every other step
    /// reads +2%.
    /// </summary>
    public static string Signed(PassiveStat stat, int tenths)
    {
        return (Grows(stat) ? "+" : "-") + Percent(tenths);
    }
}
