namespace Retheme.Core;

/// <summary>
/// The Berserker's tuning. Fractions are shares (0.2 = 20%), times are seconds, and the ultimate
/// cooldowns are whole seconds, where a negative value locks the pick.
/// </summary>
public sealed class BerserkerConfig
{
    // Fury cap by level; the highest threshold reached wins.
    public int FuryCapLow { get; set; } = 30;
    public int FuryCapMidLevel { get; set; } = 10;
    public int FuryCapMid { get; set; } = 40;
    public int FuryCapHighLevel { get; set; } = 20;
    public int FuryCapHigh { get; set; } = 50;
    public int UnchainedCapBonus { get; set; } = 30;
    public int OverchargeCapBonus { get; set; } = 10;
    public int StaminaPerLevel { get; set; } = 2;

    // Fury gains: native melee gain times the multiplier, at most once per interval.
    public int MeleeGainMultiplier { get; set; } = 4;
    public int RavagerGainMultiplier { get; set; } = 5;
    public int GiantbreakerGainMultiplier { get; set; } = 6;
    public double MinGainInterval { get; set; } = 0.3;
    public double RavagerMinGainInterval { get; set; } = 0.2;
    /// <summary>Native gain of a tree or rock hit: half the 2 a creature hit gives.</summary>
    public int StructureNativeGain { get; set; } = 1;
    /// <summary>Fury per percent of max health lost to a hit: 5% gives 5.</summary>
    public float FuryPerHealthPercentTaken { get; set; } = 1f;
    public int MeadFury { get; set; } = 20;
    public int BloodfuryKillFury { get; set; } = 20;
    public float BloodfuryKillHeal { get; set; } = 0.03f;
    public float BloodiedKillHeal { get; set; } = 0.03f;
    public float BloodiedHealthThreshold { get; set; } = 0.35f;

    // What each point of Fury is worth.
    public float DamagePerPoint { get; set; } = 0.004f;
    public float CrushingDamagePerPoint { get; set; } = 0.006f;
    public float StaminaSavingPerPoint { get; set; } = 0.004f;
    public float RelentlessStaminaSavingPerPoint { get; set; } = 0.008f;
    public float HardenedReductionPerPoint { get; set; } = 0.003f;
    public float UnchainedPointMultiplier { get; set; } = 2f;
    public float ClassDamageReductionCap { get; set; } = 0.30f;
    public float UnbrokenDamageReduction { get; set; } = 0.15f;
    public float BloodtitheHealPerPoint { get; set; } = 0.0015f;

    // Drain delays; negative values start the drain sooner.
    public float RelentlessDrainDelay { get; set; } = 3f;
    public float CrushingDrainDelay { get; set; } = -2f;
    public float OverchargeDrainDelay { get; set; } = -2f;

    // Frenzy spends all Fury (at least the minimum) for a window priced by the points spent.
    public int FrenzyMinFury { get; set; } = 20;
    public double FrenzySeconds { get; set; } = 10;
    public double FrenzyCooldown { get; set; } = 30;
    public float FrenzyDamagePerPoint { get; set; } = 0.02f;
    public float FrenzyStaminaSaving { get; set; } = 0.5f;

    public float WhirlwindDamage { get; set; } = 1.3f;
    public float WhirlwindRadius { get; set; } = 4f;
    public int WhirlwindMaxTargets { get; set; } = 6;
    public float WhirlwindStagger { get; set; } = 1.5f;
    public int WhirlwindFurySpend { get; set; } = 15;
    /// <summary>Fury back for every two targets in reach.</summary>
    public int WhirlwindFuryPerTwoTargets { get; set; } = 5;
    public double WhirlwindCooldown { get; set; } = 8;
    public float CrushingBlowDamage { get; set; } = 2.2f;
    public float CrushingBlowStagger { get; set; } = 2f;
    public int CrushingBlowFurySpend { get; set; } = 30;
    public double CrushingBlowCooldown { get; set; } = 10;

    public float WrathAbilityDamage { get; set; } = 0.15f;
    public float EnduranceFuryReduction { get; set; } = 0.2f;
    public double EnduranceFrenzyCooldownReduction { get; set; } = 5;
    public float BloodiedAbilityDamage { get; set; } = 0.2f;

    public float TitanSlamDamage { get; set; } = 2.5f;
    public float TitanSlamRadius { get; set; } = 5f;
    public int TitanSlamMaxTargets { get; set; } = 8;
    public float TitanSlamStagger { get; set; } = 3f;
    public int TitanSlamFurySpend { get; set; } = 20;
    public double TitanSlamCooldown { get; set; } = 15;
    public double CrushComboSeconds { get; set; } = 4;
    public float CrushComboDamage { get; set; } = 0.3f;
    public double UnchainedSeconds { get; set; } = 10;
    public double UnchainedCooldown { get; set; } = 45;

    public double RampageSecondsPerKill { get; set; } = 1;
    public double RampageMaxExtraSeconds { get; set; } = 5;
    public int SunderingMaxStacks { get; set; } = 5;
    public int SunderingMaxTracked { get; set; } = 32;
    public float SunderingDamagePerStack { get; set; } = 0.04f;
    public double SunderingSeconds { get; set; } = 8;
    public double MomentumCooldownCut { get; set; } = 2;

    public float BloodbathStrikeDamage { get; set; } = 2f;
    public float BloodbathStrikeRadius { get; set; } = 5f;
    public int BloodbathStrikeMaxTargets { get; set; } = 8;
    public float BloodbathHealFraction { get; set; } = 0.2f;
    public double BloodbathEnrageSeconds { get; set; } = 10;
    public float BloodbathEnrageDamage { get; set; } = 0.3f;
    public float BloodbathEnrageScale { get; set; } = 1.2f;
    public int BloodbathCooldownSeconds { get; set; } = 15;
    public float LastStandMaxDamageBonus { get; set; } = 0.5f;
    public double LastStandImmunitySeconds { get; set; } = 10;
    public int LastStandCooldownSeconds { get; set; } = 120;

    // Mastery, per rank (through MasteryRamp.Units) or per raw rank for Brutality.
    public float SecondWindRegenPerRank { get; set; } = 0.03f;
    public float BloodlustDrainDelayPerRank { get; set; } = 0.5f;
    public float ThickHideReductionPerRank { get; set; } = 0.01f;
    public float BrutalityFlatPerRank { get; set; } = 2f;

    /// <summary>Share of the trinket's cost that spent Fury must bank to fire it.</summary>
    public float TrinketCostFactor { get; set; } = 0.5f;
    public double TrinketMinLockoutSeconds { get; set; } = 5;
}
