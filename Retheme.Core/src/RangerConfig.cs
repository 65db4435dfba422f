/*
 * Holds the Ranger's tuning values as one mutable object: three compile-time constants plus
 * settable properties whose initializers are the defaults, grouped by ability. Apart from
 * HuntsEndCooldownSeconds, which reads and writes PackAttackCooldownSeconds, every member is a
 * constant or a plain auto-property with no logic. Most durations, windows and cooldowns are
 * double seconds, the two ultimate cooldowns are int whole seconds, and a few timings such as
 * WolfAttackInterval and GreaterWolfEchoDelaySeconds are float. No setter checks its value, so a
 * negative or oversized number set by a caller is stored exactly as given.
 */
namespace Retheme.Core;

/// <summary>
/// The class has only the implicit public parameterless constructor, so every new instance starts
/// from the defaults below, and callers change individual properties after construction.
/// </summary>
public sealed class RangerConfig
{
    /// <summary>
    /// These three are const, unlike the properties, so their values are compiled into any code
    /// that reads them and cannot differ per instance or be changed at runtime. The product of the
    /// first two is 5 × 1.2 = 6.0 seconds.
    /// </summary>
    public const int RainTicks = 5;
    public const double RainTickSeconds = 1.2;
    public const float PinMinimumShare = 0.5f;

    public float EitrBase { get; set; } = 30f;

    public float EitrPerLevel { get; set; } = 1f;
    public float HuntsRewardEitr { get; set; } = 4f;
    public float MarkEitrCost { get; set; } = 4f;
    /// <summary>
    /// MarkCooldown has no initializer, so it starts at 0.0, while every other cooldown here starts
    /// positive.
    /// </summary>
    public double MarkCooldown { get; set; }

    public float SummonEitrCost { get; set; } = 12f;
    public double WolfDeathCooldownSeconds { get; set; } = 45.0;

    // Quick Shot.
    public float QuickShotEitr { get; set; } = 6f;
    public double QuickShotCooldown { get; set; } = 3.2;

    public float QuickShotDamage { get; set; } = 11.25f;
    public float DeadeyeQuickShotDamage { get; set; } = 4.5f;
    public float QuickShotPassiveDamage { get; set; } = 2.25f;
    public float QuickShotBandStepDamage { get; set; } = 4.5f;
    public float QuickShotVariance { get; set; } = 0.1f;
    public float QuickShotSpeed { get; set; } = 45f;

    // Mark-and-pursuit.
    public double MarkSeconds { get; set; } = 15.0;
    public double MarkSecondsPerPassive { get; set; } = 2.0;
    /// <summary>
    /// Each mark bonus has a separate boss value, and the boss defaults are lower: 0.08 against
    /// 0.15, and 0.13 against 0.25 for the Deadeye pair.
    /// </summary>
    public float MarkBonus { get; set; } = 0.15f;
    public float MarkBonusBoss { get; set; } = 0.08f;
    public float DeadeyeMarkBonus { get; set; } = 0.25f;
    public float DeadeyeMarkBonusBoss { get; set; } = 0.13f;
    public float HunterBucketCap { get; set; } = 0.6f;
    public float CrossfireBonus { get; set; } = 0.10f;
    public float PackhunterCrossfireBonus { get; set; } = 0.20f;
    public float PackHuntCrossfireMultiplier { get; set; } = 2f;
    public double CrossfireWindow { get; set; } = 4.0;

    public float MarksmanBonus { get; set; } = 0.15f;
    public float FullDrawThreshold { get; set; } = 0.95f;
    public float SkirmisherBonus { get; set; } = 0.15f;
    public double SkirmisherWindow { get; set; } = 3.0;
    public float SkirmisherRollRefund { get; set; } = 0.3f;

    // Keen Eye.
    public float KeenEyeBonus { get; set; } = 0.1f;

    // Per-rank bow-drawing effects (each × tree rank: 1 / 2 / 3).
    public float BreathStaminaRegenPerStep { get; set; } = 0.0125f;
    /// <summary>
    /// Worked through the rank rule above: at rank 3, each 0.0125 step gives 0.0375,
    /// HandDrawStaminaPerStep gives 0.075, and HandFlatDamagePerStep gives 1.5.
    /// </summary>
    public float BreathEitrRegenPerStep    { get; set; } = 0.0125f;
    public float HandDrawStaminaPerStep    { get; set; } = 0.025f;
    public float HandFlatDamagePerStep     { get; set; } = 0.5f;

    // Per-rank wolf effects (each × tree rank).
    public float FangBitePerStep            { get; set; } = 0.025f;
    /// <summary>
    /// Under the same rank rule, rank 2 gives 0.05 for FangBitePerStep and HideHealthPerStep and
    /// 0.025 for HideDamageTakenPerStep. Rank 3 gives 0.075 and 0.0375.
    /// </summary>
    public float HideHealthPerStep          { get; set; } = 0.025f;
    public float HideDamageTakenPerStep     { get; set; } = 0.0125f;

    public float HuntsRewardIIStamina     { get; set; } = 20f;
    public float HuntsRewardIIWolfHeal    { get; set; } = 0.2f;

    public float LightDrawEitrReduction { get; set; } = 0.15f;
    public float LightDrawStaminaReduction { get; set; } = 0.15f;
    public float DrawStaminaReductionCap { get; set; } = 0.5f;

    public float EitrFlowRegenPerRank { get; set; } = 0.1f;

    public float SteadyDrawPerRank { get; set; } = 0.03f;

    public float PackStrideSpeedPerRank { get; set; } = 0.05f;

    public float WolfcraftBitePerRank { get; set; } = 1f;
    public float WolfcraftCooldownPerRank { get; set; } = 0.02f;

    public float WolfBaseHealth { get; set; } = 90f;

    public float WolfHealthPerLevel { get; set; } = 5f;
    public float WolfBaseBite { get; set; } = 9f;

    public float WolfBitePerLevel { get; set; } = 0.8f;
    public float WolfAttackInterval { get; set; } = 1.4f;
    public float WolfSpeedMultiplier { get; set; } = 2f;

    /// <summary>
    /// The property has no setter, but it always returns the same array instance, so a caller can
    /// still overwrite its entries and every later reader sees the change. It holds exactly three
    /// values, so any index outside 0..2 throws IndexOutOfRangeException.
    /// </summary>
    public float[] WolfScaleByRank { get; } = { 1.15f, 1.3f, 1.45f };

    // Alpha and the Pack.
    public float PackmateHealth { get; set; } = 0.2f;

    public float PackmateBite { get; set; } = 0.2f;
    public float PackmateRecallDistance { get; set; } = 15f;
    public double PackmateIdleSeconds { get; set; } = 10.0;
    public float AlphaHealth { get; set; } = 0.3f;

    public float AlphaPhysicalResistance { get; set; } = 0.5f;
    public int AlphaExtraPounceCharges { get; set; } = 1;
    public float RunnerSpeed { get; set; } = 0.15f;

    public float AlphasBondBite { get; set; } = 0.15f;

    public float AlphasBondRescueReduction { get; set; } = 20f;

    public float AlphasBondKillHeal { get; set; } = 0.15f;

    public float FlankBonus { get; set; } = 0.25f;

    // Active abilities.
    public float PounceRange { get; set; } = 6f;

    public float StalkerPounceRange { get; set; } = 4f;
    public double PounceBurstSeconds { get; set; } = 1.2;

    public float PounceBurstSpeed { get; set; } = 1.8f;

    public float PounceBiteBonus { get; set; } = 0.5f;

    public float PounceStagger { get; set; } = 2f;

    public double PounceCooldown { get; set; } = 10.0;

    // Without this a defensive ability that works whenever the player is hurt can be farmed to full heal by
    // bringing low-HP trash inside a generous range.
    public float RescueHealthFraction { get; set; } = 0.35f;

    public float RescueEnemyRange { get; set; } = 8f;
    public float RescueWolfRange { get; set; } = 25f;

    public float RescueStagger { get; set; } = 2f;
    public double RescueTauntSeconds { get; set; } = 4.0;

    public float RescueWolfDamageReduction { get; set; } = 0.30f;
    public double RescueReductionSeconds { get; set; } = 3.0;

    public double RescueCooldown { get; set; } = 45.0;
    /// <summary>
    /// Two rescue cooldowns are kept side by side, 45 and 35 seconds, and nothing here chooses
    /// between them.
    /// </summary>
    public double RunnerRescueCooldown { get; set; } = 35.0;

    public double QuickShotWolfRecoverySeconds { get; set; } = 4.0;

    public double WhistleIgnoreSeconds { get; set; } = 4.0;

    public double WhistleCooldownSeconds { get; set; } = 6.0;

    public float WhistleContactMeters { get; set; } = 6f;

    public float WhistleSpeed { get; set; } = 1.8f;

    public float WhistleTeleportDistance { get; set; } = 30f;

    public float GuardEngageRange { get; set; } = 6f;

    public float GuardLeashRange { get; set; } = 8f;

    // The wolf's opener.
    public double OpenerMinInterval { get; set; } = 3.0;

    public int OpenerMemory { get; set; } = 64;

    // Nature's Call.
    public float RainDamageFraction { get; set; } = 0.80f;

    public int RainArrows { get; set; } = 2;

    public float RainRange { get; set; } = 30f;

    public float RainRadius { get; set; } = 5f;

    public int RainMaxTargets { get; set; } = 6;

    public float RainEitr { get; set; } = 14f;

    public double RainCooldown { get; set; } = 14.0;

    public double PinWindow { get; set; } = 6.0;

    public float PinSlow { get; set; } = 0.5f;
    public float PinBleedPerSecond { get; set; } = 1f;
    public double PinSeconds { get; set; } = 3.0;

    /// <summary>
    /// The boss pin values are set apart from the normal ones and are smaller: a 0.15 slow for 2
    /// seconds, against a 0.5 slow for 3 seconds.
    /// </summary>
    public float PinBossSlow { get; set; } = 0.15f;

    public double PinBossSeconds { get; set; } = 2.0;

    public double PinBossInterval { get; set; } = 8.0;

    public float PinEitr { get; set; } = 10f;

    public double PinCooldown { get; set; } = 10.0;

    // Killshot.
    public double KillshotWindow { get; set; } = 8.0;

    /// <summary>
    /// There are two separate multipliers, 3.0 for the marked case and 2.0 otherwise. The pierce
    /// fraction and the eitr values are separate settings again.
    /// </summary>
    public float KillshotMarkedMultiplier { get; set; } = 3.0f;

    public float KillshotMultiplier { get; set; } = 2.0f;
    public float KillshotPierceFraction { get; set; } = 0.5f;
    public float KillshotKillEitr { get; set; } = 8f;
    public float KillshotEitr { get; set; } = 28f;

    public double KillshotCooldown { get; set; } = 25.0;

    // Pack Hunt.
    public double PackHuntSeconds { get; set; } = 12.0;
    public float PackHuntScale { get; set; } = 1.3f;

    public float PackHuntBite { get; set; } = 0.4f;

    public double PackHuntPounceCooldown { get; set; } = 3.0;
    public float PackHuntMoveSpeed { get; set; } = 0.15f;
    public float PackHuntReviveHealth { get; set; } = 0.5f;

    public float PackHuntHealFraction { get; set; } = 1f;
    public float PackHuntEitr { get; set; } = 24f;
    public double PackHuntCooldown { get; set; } = 45.0;

    // Prestige-only nodes.
    public float BowUpgradeKillshotDamage { get; set; } = 0.2f;

    public double ReapersMarkLockoutSeconds { get; set; } = 15.0;
    public double SkewerMarkSeconds { get; set; } = 5.0;
    public float SkewerRange { get; set; } = 14f;
    public float SkewerWidth { get; set; } = 1.5f;

    public double RoutStaggerIntervalSeconds { get; set; } = 3.0;

    // The greater wolf (Path of the Many).
    public float SecondFangScale { get; set; } = 0.75f;
    public float SecondFangBite { get; set; } = 0.75f;

    public float GreaterWolfScale { get; set; } = 1.1f;
    public float GreaterWolfHealth { get; set; } = 0.6f;

    public float GreaterWolfFlatBite { get; set; } = 3f;
    public float GreaterWolfTripleChance { get; set; } = 0.15f;

    // The triple chance climbs from the base toward Max over player levels From..To.
    public float GreaterWolfTripleChanceMax { get; set; } = 0.26f;
    public int GreaterWolfTripleRampFrom { get; set; } = 1;
    /// <summary>
    /// The ramp bounds are int levels while the chances are floats. With the defaults the span
    /// covers 79 levels (1 to 80) and 0.11 of chance (0.15 to 0.26).
    /// </summary>
    public int GreaterWolfTripleRampTo { get; set; } = 80;

    public float GreaterWolfEchoFactor { get; set; } = 0.5f;
    public float GreaterWolfEchoDelaySeconds { get; set; } = 0.4f;

    /// <summary>
    /// Has no initializer, so it is false unless a caller sets it.
    /// </summary>
    public bool WolfCirclesTarget { get; set; }

    public float BloodbondHeal { get; set; } = 0.25f;

    public float BloodbondKillshotHeal { get; set; } = 0.25f;

    public float BloodbondMaxPerSecond { get; set; } = 10f;
    // Hunt's End.
    public int HuntsEndShotCount { get; set; } = 5;

    public double HuntsEndVolleySeconds { get; set; } = 2.0;

    public float HuntsEndShotDamageFraction { get; set; } = 0.4f;

    public int HuntsEndArrowCost { get; set; } = 1;

    public int HuntsEndPackSize { get; set; } = 3;

    public double HuntsEndPackLifetimeSeconds { get; set; } = 20.0;

    public float HuntsEndEitrFraction { get; set; } = 0.25f;

    public float HuntsEndRangeMeters { get; set; } = 40f;

    public double HuntsEndPackLingerSeconds { get; set; } = 2.0;

    // Ultimate cooldowns.
    public int PackAttackCooldownSeconds { get; set; } = 180;
    public int LoneKillCooldownSeconds { get; set; } = 180;

    /// <summary>
    /// This is an alias and has no storage of its own. Reading it returns PackAttackCooldownSeconds
    /// and writing it changes that property, so setting either name changes both. If a
    /// configuration source writes both names, the last write wins.
    /// </summary>
    public int HuntsEndCooldownSeconds
    {
        get => PackAttackCooldownSeconds;
        set => PackAttackCooldownSeconds = value;
    }

    // Loner's Kill.
    public int LoneKillShotCount { get; set; } = 5;
    public float LoneKillShotDamageFraction { get; set; } = 0.4f;

    public int LoneKillArrowCost { get; set; } = 1;

    public float LoneKillEitrFraction { get; set; } = 0.25f;

    // Killing shot.
    public float LoneKillFinisherHealthFraction { get; set; } = 0.2f;

    public float LoneKillFinisherMaxBonus { get; set; } = 1f;
}
