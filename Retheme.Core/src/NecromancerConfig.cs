/*
 * Holds the tuning numbers for the necromancer ability set as public settable properties, each
 * with a default. They are grouped into blocks for resource growth, thrall upkeep and skill
 * scaling, per-ability cost, cooldown and effect values, curse damage over time, siphon rates and
 * caps, minion stats, rank-based caps and costs, and lich, final oath and revenant extras. No
 * value is checked or derived from another, so any holder of the instance can change one at run
 * time without the others adjusting.
 */
using System.Collections.Generic;

namespace Retheme.Core
{
/// <summary>
/// Only the implicit parameterless constructor exists, so instances are built with object
/// initializers or by setting properties one by one after construction.
/// </summary>
public sealed class NecromancerConfig
{
public float BaseEitr { get; set; } = 30f;
public float EitrPerLevel { get; set; } = 2f;
public float EitrFlowRegenPerRank { get; set; } = 0.10f;

/// <summary>
/// Stored as a decimal fraction with default 0.26, on the same scale as the rank 3 to 5 variants
/// further down, whose defaults step down to 0.23, 0.20 and 0.18.
/// </summary>
public float ThrallLifeCostPct { get; set; } = 0.26f;
public float ThrallLifeMinHp { get; set; } = 3f;
public float ThrallLifeFloorPct { get; set; } = 0.5f;
/// <summary>
/// Has no initializer, so it is 0 unless configured.
/// </summary>
public float ThrallRaiseSkillGain { get; set; }
public float MinionKillSkillGain { get; set; } = 0.5f;
public float SkillDamagePerFactor { get; set; } = 0.5f;
public float SkillCurseDurationPerFactor { get; set; } = 0.3f;
public float HexerDamageBonus { get; set; } = 0.20f;
public float HexerSiphonBonus { get; set; } = 0.20f;
public float SummonerMinionBonus { get; set; } = 0.20f;
/// <summary>
/// Durations here and elsewhere are double while most amounts are float; a float converts to double
/// implicitly, but assigning a double to a float property needs an explicit cast.
/// </summary>
public double SummonerLifetimeBonus { get; set; } = 15;
public float VirulenceDotBonus { get; set; } = 0.15f;
public double VirulenceExtraSeconds { get; set; } = 3;
/// <summary>
/// Typed int, unlike the float bonuses around it, so it can only hold whole numbers.
/// </summary>
public int EndlessHostCapBonus { get; set; } = 1;
public double EndlessHostLifetimeBonus { get; set; } = 15;

public float HungerSiphonBonus { get; set; } = 0.50f;
public float HungerWindowCapPct { get; set; } = 0.35f;

public float WitherEitr { get; set; } = 6f;
public double WitherCooldown { get; set; } = 1.0;
public float WitherDamage { get; set; } = 8f;
public float WitherPoisonShare { get; set; } = 0.5f;
public float WitherSlow { get; set; } = 0.3f;
public double WitherSlowSeconds { get; set; } = 3;
public float WitherSlowBossFactor { get; set; } = 0.5f;
public float WitherBallScale { get; set; } = 0.5f;
public float WitherSpeedMultiplier { get; set; } = 1.0f;
public float WitherBallGravity { get; set; } = 3f;

public double CurseSeconds { get; set; } = 10;
public double CurseTickSeconds { get; set; } = 1;
public float WitheringDot { get; set; } = 24f;
public float FrailtyDot { get; set; } = 16f;
public float BlightDot { get; set; } = 24f;
public float SoulBrandDot { get; set; } = 16f;
public float FrailtyAmplification { get; set; } = 0.15f;
public float FrailtyBossFactor { get; set; } = 0.5f;
public float BlightHopRange { get; set; } = 6f;
public float SoulBrandSiphonMultiplier { get; set; } = 2f;
public float SoulBrandKillEitr { get; set; } = 3f;
public int MaxCursedTargets { get; set; } = 8;

public float SpellSiphonRate { get; set; } = 0.20f;
public float MinionSiphonRate { get; set; } = 0.10f;
public float TickSiphonRate { get; set; } = 0.10f;
public float HungeringSiphonPerRank { get; set; } = 0.10f;
/// <summary>
/// With the defaults, SiphonWindowCapPct (0.25) is five times this per-hit value (0.05), and the
/// window itself lasts SiphonWindowSeconds, 5 by default.
/// </summary>
public float SiphonHitCapPct { get; set; } = 0.05f;
public double SiphonWindowSeconds { get; set; } = 5;
public float SiphonWindowCapPct { get; set; } = 0.25f;

public float HarvestEitr { get; set; } = 14f;
public double HarvestCooldown { get; set; } = 10;
public float HarvestDamage { get; set; } = 20f;
public float HarvestRadius { get; set; } = 6f;
public int HarvestMaxTargets { get; set; } = 8;
public double HarvestCurseCutSeconds { get; set; } = 3;

public float GraveSurgeEitr { get; set; } = 16f;
public double GraveSurgeCooldown { get; set; } = 25;
public int GraveSurgeThralls { get; set; } = 2;
public double GraveSurgeLifetime { get; set; } = 30;

public float BindSpectreEitr { get; set; } = 18f;
public double BindSpectreCooldown { get; set; } = 15;
public float BindSpectreRange { get; set; } = 20f;
public float SpectreHealthPct { get; set; } = 0.40f;
public float SpectreHealthCap { get; set; } = 200f;
public float SpectreDamageScale { get; set; } = 0.8f;
/// <summary>
/// No initializer, so the default is 0, like ThrallRaiseSkillGain.
/// </summary>
public float SpectreDamageCap { get; set; }
public double SpectreRegenDelaySeconds { get; set; } = 10;
public float SpectreRegenPctPerSecond { get; set; } = 0.01f;
public double FallenWindowSeconds { get; set; } = 40;
public int FallenMaxRecords { get; set; } = 8;
/// <summary>
/// Each instance starts with its own new empty List, so instances share a list only if the same one
/// is assigned; the setter also accepts null, and because the type is IList callers can add or
/// remove entries in place.
/// </summary>
public IList<string> SpectreExcludedPrefabs { get; set; } = new List<string>();

public float PestilenceEitr { get; set; } = 22f;
public double PestilenceCooldown { get; set; } = 18;
public float PestilenceRange { get; set; } = 20f;
public int PestilenceMaxTargets { get; set; } = 8;
public float PestilenceDotMultiplier { get; set; } = 1.5f;
public float PestilenceFlatDamage { get; set; } = 12f;
/// <summary>
/// Shares the 0.05 default of SiphonHitCapPct but is a separate setting.
/// </summary>
public float BossAreaCapPct { get; set; } = 0.05f;

public float RevenantEitr { get; set; } = 24f;
public float RevenantHealthBase { get; set; } = 160f;
public float RevenantHealthPerLevel { get; set; } = 8f;
public float RevenantDamageBase { get; set; } = 14f;
public float RevenantDamagePerLevel { get; set; } = 1f;
public float RevenantAttackInterval { get; set; } = 2f;
public float RevenantPhysicalReduction { get; set; } = 0.5f;
public double RevenantCallCooldown { get; set; } = 6;
public float RevenantLeashRange { get; set; } = 60f;
public float RevenantTripleChance { get; set; } = 0.15f;
public double RevenantDeathCooldown { get; set; } = 45;

/// <summary>
/// Rank caps are split: ranks 0 to 2 sit here and ranks 3 to 5 in a later block, and the defaults
/// climb by one per rank from 2 to 7.
/// </summary>
public int ThrallCapRank0 { get; set; } = 2;
public int ThrallCapRank1 { get; set; } = 3;
public int ThrallCapRank2 { get; set; } = 4;
public double ThrallLifetimeSeconds { get; set; } = 90;
public double ThrallRaiseInterval { get; set; } = 1.0;
public double ThrallHoldSeconds { get; set; } = 0.5;
public float ThrallHealthBase { get; set; } = 30f;
public float ThrallHealthPerLevel { get; set; } = 2.5f;
public float ThrallDamageBase { get; set; } = 5f;
public float ThrallDamagePerLevel { get; set; } = 0.5f;
public float ThrallAttackInterval { get; set; } = 1.5f;
public float ThrallSpeedMultiplier { get; set; } = 1.5f;
public float BoneHealthFactor { get; set; } = 1.4f;
public float BonePhysicalReduction { get; set; } = 0.25f;
public float RotHealthFactor { get; set; } = 1f;
public float RotSpeedFactor { get; set; } = 0.8f;
public float RotBurstRadius { get; set; } = 3f;
public float RotBurstBase { get; set; } = 12f;
public float RotBurstPerLevel { get; set; } = 1f;
public double RotBurstSeconds { get; set; } = 4;
public int RotBurstMaxTargets { get; set; } = 6;
public float WraithHealthFactor { get; set; } = 0.6f;
public float WraithSpeedFactor { get; set; } = 1.2f;

/// <summary>
/// Rank 3 to 5 caps and life cost fractions, continuing the rank 0 to 2 caps and the unsuffixed
/// ThrallLifeCostPct from earlier blocks.
/// </summary>
public int ThrallCapRank3 { get; set; } = 5;
public int ThrallCapRank4 { get; set; } = 6;
public int ThrallCapRank5 { get; set; } = 7;
public float ThrallLifeCostPctRank3 { get; set; } = 0.23f;
public float ThrallLifeCostPctRank4 { get; set; } = 0.20f;
public float ThrallLifeCostPctRank5 { get; set; } = 0.18f;

public double LichSeconds { get; set; } = 20;
/// <summary>
/// Typed int unlike the double cooldowns elsewhere, as is FinalOathCooldownSeconds, so both hold
/// whole seconds only; a fractional value cannot be assigned without a cast.
/// </summary>
public int LichCooldownSeconds { get; set; } = 150;
public float LichDrainMultiplier { get; set; } = 2f;
/// <summary>
/// Default 0.40 is higher than SiphonWindowCapPct (0.25) and HungerWindowCapPct (0.35); the three
/// are separate settings with no link between them.
/// </summary>
public float LichWindowCapPct { get; set; } = 0.40f;
public float LichRunSpeedBonus { get; set; } = 0.25f;
public float LichSmokeScale { get; set; } = 1.4f;
public float LichSmokeLifetime { get; set; } = 0.35f;
public float LichSmokeSeconds { get; set; } = 1.6f;
public float LichMinionShareRadius { get; set; } = 20f;
public float LichShieldMaxPct { get; set; } = 1.0f;
public float LichShieldFillMultiplier { get; set; } = 1.5f;
public float DeathsMightStep { get; set; } = 0.04f;
public double LichShieldLingerSeconds { get; set; } = 20;

public int FinalOathGhostCount { get; set; } = 25;
public float FinalOathGhostDamage { get; set; } = 45f;
/// <summary>
/// Shares its 0.5 default with WitherSlowBossFactor, FrailtyBossFactor and RevenantBossFactor, but
/// each is set independently.
/// </summary>
public float FinalOathBossFactor { get; set; } = 0.5f;
public double FinalOathLifetimeSeconds { get; set; } = 8;
public float FinalOathSpeed { get; set; } = 8f;
public float FinalOathTurnDegreesPerSecond { get; set; } = 240f;
public float FinalOathSeekRadius { get; set; } = 12f;
public float FinalOathFallbackRadius { get; set; } = 40f;
public int FinalOathCooldownSeconds { get; set; } = 150;

public float GraveVigorHealthPerRank { get; set; } = 0.05f;
public double DeepCurseRampSeconds { get; set; } = 5;
public float DeepCurseDamageBonus { get; set; } = 0.50f;
public int SpreadingWitherMaxTargets { get; set; } = 2;
public float SpreadingWitherRadius { get; set; } = 4f;
public float SpreadingWitherDotFactor { get; set; } = 0.5f;
public double DeathCloudSeconds { get; set; } = 4;
public double DeathCloudPulseSeconds { get; set; } = 1;
public float DeathCloudRadius { get; set; } = 4f;
public float ReapingChainRefundFraction { get; set; } = 0.5f;
public double ReapingChainCooldownPerKill { get; set; } = 4;
/// <summary>
/// With defaults, this 12 equals three times ReapingChainCooldownPerKill of 4.
/// </summary>
public double ReapingChainMaxCooldownTrim { get; set; } = 12;
public float ReapingChainHealFraction { get; set; } = 0.03f;
public float RevenantFuryDamagePerHit { get; set; } = 0.05f;
/// <summary>
/// Default 0.40 equals eight steps of RevenantFuryDamagePerHit at 0.05.
/// </summary>
public float RevenantFuryMaxDamageBonus { get; set; } = 0.40f;
public double RevenantFuryDecayDelay { get; set; } = 4;
public float RevenantFuryDecayPerSecond { get; set; } = 0.05f;
public float RevenantSlamRadius { get; set; } = 3f;
public float RevenantSlamDamageMultiplier { get; set; } = 0.5f;
public float RevenantSlamStagger { get; set; } = 2f;
public double RevenantSlamCooldown { get; set; } = 15;
public float RevenantLastStandMaxDamageBonus { get; set; } = 0.25f;
public float RevenantGuardRadius { get; set; } = 10f;
public float RevenantGuardDamageReduction { get; set; } = 0.30f;
public float RevenantShoutRadius { get; set; } = 8f;
public int RevenantShoutMaxTargets { get; set; } = 4;
public double RevenantShoutSeconds { get; set; } = 4;
public double RevenantShoutCooldown { get; set; } = 20;
public float RevenantBossFactor { get; set; } = 0.5f;
public float RevenantBlockChance { get; set; } = 0.35f;
public double RevenantWarCrySeconds { get; set; } = 8;
public float RevenantWarCryRadius { get; set; } = 14f;
public float RevenantWarCryDamageBonus { get; set; } = 0.25f;
public float RevenantWarCryDamageReduction { get; set; } = 0.25f;
public float RevenantShieldWallRadius { get; set; } = 8f;
/// <summary>
/// Thresholds here are decimal fractions like the other Pct and factor values, defaulting to 0.35
/// and 0.5.
/// </summary>
public float RevenantUltimateHealthThreshold { get; set; } = 0.35f;
public float RevenantUltimateIncomingHitThreshold { get; set; } = 0.5f;
public double RevenantUltimateImmunitySeconds { get; set; } = 6;
public double RevenantUltimateCooldown { get; set; } = 60;
public float GreaterRevenantScale { get; set; } = 1.4f;
public float GreaterRevenantHealthBonus { get; set; } = 0.6f;
public float GreaterRevenantDamageBonus { get; set; } = 0.2f;
public double BondedHostLifetimeBonusSeconds { get; set; } = 30;
public float BondedHostSignatureShare { get; set; } = 0.5f;
}
}
