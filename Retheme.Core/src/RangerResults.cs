/*
 * Defines the objects the Ranger logic hands back: one result class per kind of ability use, plus
 * two readonly structs describing kill rewards and a wolf engagement. Most result classes take Ok
 * and a Failure reason through an internal constructor and expose further outcome fields with
 * internal setters, so only this assembly can build and fill them, while outside code can only
 * read them. UltimateResult instead has a public constructor and get-only properties, and
 * WhistleResult carries no reason at all. The Fail helpers produce results whose numeric fields
 * are all zero.
 */
namespace Retheme.Core;

/// <summary>
/// The outcome of using an ultimate. A failed result carries no cooldown and no eitr cost.
/// </summary>
public sealed class UltimateResult
{
    public bool Ok { get; }
    public Failure Reason { get; }
    public string Ability { get; }
    public int CooldownSeconds { get; }
    public float EitrCost { get; }

    /// <summary>
    /// This constructor is public, unlike those of the other result classes, so code outside this
    /// assembly can build successful or failed ultimate results directly.
    /// </summary>
    public UltimateResult(bool ok, Failure reason, string ability, int cooldownSeconds, float eitrCost = 0f)
    {
        Ok = ok;
        Reason = reason;
        Ability = ability;
        CooldownSeconds = cooldownSeconds;
        EitrCost = eitrCost;
    }

    public static UltimateResult Fail(Failure reason, string ability) => new(false, reason, ability, 0, 0f);
}

/// <summary>
/// One result shape is shared by several abilities. The constructor fixes the main outcome, and the
/// four internal-set properties (wolf revival, wolf health fraction and the two target ids) are
/// filled in afterwards within this assembly.
/// </summary>
public sealed class RangerResult
{
    public bool Ok { get; }
    public Failure Reason { get; }
    public string Ability { get; }
    public float EitrCost { get; }
    public int ArrowsConsumed { get; }
    public float DamageFraction { get; }
    public float Radius { get; }
    public float Range { get; }
    public int MaxTargets { get; }
    public bool WolfRevived { get; internal set; }
    public float WolfHealthFraction { get; internal set; }
    /// <summary>
    /// Both id properties are nullable and stay null unless the assembly sets them.
    /// </summary>
    public string? SicTargetId { get; internal set; }
    public string? ReplacedTargetId { get; internal set; }

    internal RangerResult(bool ok, Failure reason, string ability, float eitr = 0f, int arrows = 0, float fraction = 0f,
        float radius = 0f, float range = 0f, int maxTargets = 0)
    {
        Ok = ok;
        Reason = reason;
        Ability = ability;
        EitrCost = eitr;
        ArrowsConsumed = arrows;
        DamageFraction = fraction;
        Radius = radius;
        Range = range;
        MaxTargets = maxTargets;
    }

    /// <summary>
    /// Every optional argument keeps its zero default, so a failure reports no eitr, no arrows, no
    /// fraction and no area. The later-set fields stay false, 0 and null.
    /// </summary>
    internal static RangerResult Fail(Failure why, string ability) => new(false, why, ability);
}

/// <summary>
/// The class has an implicit public constructor but only internal setters, so outside code can
/// create one only with its defaults.
/// </summary>
public sealed class ArrowResult
{
    /// <summary>
    /// Both multipliers start at 1, so an arrow with no bonus applied gives a TotalMultiplier of 1.
    /// For example, a HunterMultiplier of 1.15 and a KillshotMultiplier of 2.0 give 2.3.
    /// </summary>
    public float HunterMultiplier { get; internal set; } = 1f;
    public float KillshotMultiplier { get; internal set; } = 1f;
    public bool Marked { get; internal set; }
    public bool Crossfire { get; internal set; }
    public bool DodgeArmed { get; internal set; }
    public bool Killshot { get; internal set; }
    public float PierceFraction { get; internal set; }

    // Skewer and Pin are independent and can both apply to the same hit, so each carries its own outcome.
    public bool Skewer { get; internal set; }
    public bool Pin { get; internal set; }
    public float PinSlow { get; internal set; }
    public double PinSeconds { get; internal set; }

    // Arrow damage has one definition rather than the product being inlined by each reader.
    public float TotalMultiplier => HunterMultiplier * KillshotMultiplier;
}

public sealed class PounceResult
{
    public bool Ok { get; }
    public Failure Reason { get; }
    public double BurstSeconds { get; internal set; }
    public float BurstSpeed { get; internal set; }
    /// <summary>
    /// Stagger alone starts at 1; BurstSeconds, BurstSpeed and FirstBiteDamage start at 0, and the
    /// two flags start false.
    /// </summary>
    public float Stagger { get; internal set; } = 1f;
    public float FirstBiteDamage { get; internal set; }
    public bool CooldownWaived { get; internal set; }
    public bool MarkApplied { get; internal set; }

    internal PounceResult(bool ok, Failure reason)
    {
        Ok = ok;
        Reason = reason;
    }
}

public sealed class RescueResult
{
    public bool Ok { get; }
    public Failure Reason { get; }
    /// <summary>
    /// All four outcome values start at 0 until the assembly sets them.
    /// </summary>
    public float Stagger { get; internal set; }
    public double TauntSeconds { get; internal set; }
    public float WolfDamageReduction { get; internal set; }
    public double WolfReductionSeconds { get; internal set; }

    internal RescueResult(bool ok, Failure reason)
    {
        Ok = ok;
        Reason = reason;
    }
}

/// <summary>
/// There is no reason field, so a refused whistle shows only through Ok being false and whatever
/// CooldownRemaining was set to.
/// </summary>
public sealed class WhistleResult
{
    public bool Ok { get; }
    public double IgnoreTargetsSeconds { get; internal set; }
    public float Speed { get; internal set; }
    public bool Teleport { get; internal set; }
    public double CooldownRemaining { get; internal set; }

    internal WhistleResult(bool ok)
    {
        Ok = ok;
    }
}

/// <summary>
/// As a readonly struct, default(KillRewards) is a usable value: not marked, no refunds, no wolf
/// heal and no capstone reset.
/// </summary>
public readonly struct KillRewards
{
    public bool MarkedKill { get; }
    public float EitrRefund { get; }
    public float StaminaRefund { get; }
    public float WolfHealFraction { get; }
    public bool CapstoneReset { get; }

    /// <summary>
    /// capstoneReset is optional, so a call with four arguments reports false for it.
    /// </summary>
    public KillRewards(bool marked, float eitr, float stamina, float wolfHeal, bool capstoneReset = false)
    {
        MarkedKill = marked;
        EitrRefund = eitr;
        StaminaRefund = stamina;
        WolfHealFraction = wolfHeal;
        CapstoneReset = capstoneReset;
    }
}

/// <summary>
/// What was known about a monster when the wolf engaged it.
/// </summary>
public readonly struct WolfEngage
{
    /// <summary>The wolf was sent at the monster by the player.</summary>
    public bool Ordered { get; }

    /// <summary>The monster was marked.</summary>
    public bool Marked { get; }

    /// <summary>The monster had already targeted the player.</summary>
    public bool TargetsPlayer { get; }

    /// <summary>The monster was within the stock engage range.</summary>
    public bool WithinStockAggro { get; }

    /// <summary>
    /// Has no initializer beyond the constructor argument, which defaults to 0f.
    /// </summary>
    public float DistanceToPlayer { get; }

    /// <summary>This engage also fired the wolf's opener.</summary>
    public bool OpenerTriggered { get; }

    /// <summary>
    /// Every parameter is optional, so a caller names only the facts it knows, and the rest default
    /// to false and 0. For a struct, new WolfEngage() with no arguments uses the implicit
    /// parameterless constructor rather than this one, which here gives the same all-false, zero
    /// value.
    /// </summary>
    public WolfEngage(bool ordered = false, bool marked = false, bool targetsPlayer = false,
        bool withinStockAggro = false, float distanceToPlayer = 0f, bool openerTriggered = false)
    {
        Ordered = ordered;
        Marked = marked;
        TargetsPlayer = targetsPlayer;
        WithinStockAggro = withinStockAggro;
        DistanceToPlayer = distanceToPlayer;
        OpenerTriggered = openerTriggered;
    }
}
