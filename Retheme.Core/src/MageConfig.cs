/*
 * A settable bag of mage tuning values layered on ProgressionConfig. Each property has a default
 * and can be overridden after construction. Among the values read by the code shown: EchoMath
 * reads EchoDamageFactor, FreeCastEffect reads FreeCastDamageBonus, ShieldStack reads
 * PackWardPetFraction, and SpiritVolleyMath reads SpiritCount and SpiritDamageFactor.
 */
namespace Retheme.Core
{
    public sealed class MageConfig : ProgressionConfig
    {
        /// <summary>
        /// These four have no initializer, so they stay 0 or false unless set.
        /// </summary>
        public float BurstKnockback { get; set; }
        public float PotencyDamageBonus { get; set; }
        public float FlowCostReduction { get; set; }
        public bool EchoRollsChill { get; set; }

        /// <summary>
        /// Bolt defaults. FrostShards is an int count, while the damage, cost and timing values are
        /// floats.
        /// </summary>
        public float BoltDamage { get; set; } = 24f;
        public int FrostShards { get; set; } = 3;
        public float FrostShardInterval { get; set; } = 0.12f;
        public float BoltStartFactor { get; set; } = 0.7f;
        public int BoltFullDamageLevel { get; set; } = 10;
        public float BoltEitrCost { get; set; } = 8f;
        public float BoltCooldownSeconds { get; set; } = 0.8f;

        /// <summary>
        /// CataclysmCooldownSeconds is an int, unlike most cooldowns here, which are floats, and
        /// CataclysmWaveDelaySeconds is a double.
        /// </summary>
        public int CataclysmCooldownSeconds { get; set; } = 150;
        public int CataclysmWaves { get; set; } = 3;
        public float CataclysmWaveFraction { get; set; } = 0.4f;
        public double CataclysmWaveDelaySeconds { get; set; } = 0.7;
        public float CataclysmEitrFraction { get; set; } = 0.6f;
        public float CataclysmDamage { get; set; } = 500f;
        public float CataclysmRadius { get; set; } = 12f;
        public int CataclysmMaxTargets { get; set; } = 20;
        public float CataclysmStagger { get; set; } = 4f;
        public float CataclysmKnockback { get; set; } = 8f;

        /// <summary>
        /// AvatarCooldownSeconds is an int and AvatarSeconds a double, so whole-number and
        /// fractional settings use different types.
        /// </summary>
        public int AvatarCooldownSeconds { get; set; } = 120;
        public double AvatarSeconds { get; set; } = 20;
        public float AvatarDamageFactor { get; set; } = 1f;

        public float BurstDamage { get; set; } = 35f;
        public float BurstStaggerMultiplier { get; set; } = 3f;
        public float BurstRadius { get; set; } = 4f;
        public int BurstMaxTargets { get; set; } = 6;
        public float BurstRange { get; set; } = 20f;
        public float BurstEitrCost { get; set; } = 18f;
        public float BurstCooldownSeconds { get; set; } = 12f;

        /// <summary>
        /// WardBase and WardPerLevel feed SpellMath.WardPool, which PackWardPetPool in turn scales
        /// by PackWardPetFraction.
        /// </summary>
        public float WardBase { get; set; } = 35f;
        public float WardPerLevel { get; set; } = 2f;
        public float WardDurationSeconds { get; set; } = 8f;
        public float WardEitrCost { get; set; } = 16f;
        public float WardCooldownSeconds { get; set; } = 20f;
        public float CasterDamageBonus { get; set; } = 0.20f;
        public float ConjurerCompanionBonus { get; set; } = 0.20f;

        /// <summary>
        /// LanceDamage defaults to 108. Passed as the full lance damage to SpiritVolleyMath, it
        /// gives 43.2 per spirit and 129.6 on one target at the defaults below.
        /// </summary>
        public float LanceDamage { get; set; } = 108f;
        public float LanceEitrCost { get; set; } = 30f;
        public float LanceCooldownSeconds { get; set; } = 15f;
        public float LanceRange { get; set; } = 30f;
        public int LanceFullTargets { get; set; } = 3;
        public float LanceFalloff { get; set; } = 0.25f;
        public float LanceFloor { get; set; } = 0.25f;

        public float ConvergenceDamage { get; set; } = 36f;
        public float ConvergenceRadius { get; set; } = 4f;
        public int ConvergenceMaxTargets { get; set; } = 6;
        public float ConvergenceRange { get; set; } = 20f;
        public float ConvergenceEitrCost { get; set; } = 24f;
        public float ConvergenceCooldownSeconds { get; set; } = 18f;

        public float EntangleRadius { get; set; } = 6f;
        public float EntangleSeconds { get; set; } = 3f;
        public float EntangleCooldownSeconds { get; set; } = 18f;
        public float EntangleEitrCost { get; set; } = 18f;
        public float EntangleRange { get; set; } = 20f;
        public int EntangleMaxTargets { get; set; } = 8;
        /// <summary>
        /// EntangleImmunitySeconds is a double, like the immunity argument of RootTracker.TryRoot,
        /// while the other entangle timings are floats.
        /// </summary>
        public double EntangleImmunitySeconds { get; set; } = 8;

        /// <summary>
        /// ShieldStack.PackWardPetPool multiplies the ward pool by this, so at the default 1 the
        /// pet pool equals WardPool for the same level.
        /// </summary>
        public float PackWardPetFraction { get; set; } = 1f;
        /// <summary>
        /// SpiritVolleyMath multiplies the full lance damage by SpiritDamageFactor per spirit and
        /// then by SpiritCount for one target.
        /// </summary>
        public int SpiritCount { get; set; } = 3;
        public float SpiritDamageFactor { get; set; } = 0.4f;
        public float SpiritLifetimeSeconds { get; set; } = 1.5f;
        public float SpiritVolleyCooldownSeconds { get; set; } = 20f;
        public float SpiritVolleyEitrCost { get; set; } = 40f;
        public float SpiritFireDelaySeconds { get; set; } = 0.25f;

        public float SwiftBoltSpeedFactor { get; set; } = 1.6f;
        public float SwiftBoltRangeFactor { get; set; } = 1.3f;

        public float SplashRadius { get; set; } = 2.5f;
        public float SplashDamageFactor { get; set; } = 0.4f;

        public float BoltSiphonFraction { get; set; } = 0.1f;
        public float SiphonRecoverySeconds { get; set; } = 4f;

        public float RallySpeedBonus { get; set; } = 0.2f;
        public float RallySeconds { get; set; } = 4f;

        public float ProliferationRadius { get; set; } = 5f;
        public int ProliferationMaxTargets { get; set; } = 5;
        public float ProliferationDamageFactor { get; set; } = 0.5f;
        /// <summary>
        /// ProliferationMaxGenerations is an int count next to float radius, factor and falloff
        /// values.
        /// </summary>
        public int ProliferationMaxGenerations { get; set; } = 3;
        public float ProliferationFalloff { get; set; } = 0.8f;
        public float ProliferationMarkSeconds { get; set; } = 6f;

        public float ZoneSeconds { get; set; } = 3f;
        public float ZoneRadius { get; set; } = 3f;
        public float ZoneDamagePerSecond { get; set; } = 0.15f;
        public float ZoneTickSeconds { get; set; } = 1f;
        /// <summary>
        /// ZoneMaxCount is an int; the other zone values are floats.
        /// </summary>
        public int ZoneMaxCount { get; set; } = 3;

        public float SharedBondFraction { get; set; } = 0.25f;
        public float GreaterCompanionScale { get; set; } = 1.4f;
        public float GreaterCompanionHealthBonus { get; set; } = 0.6f;
        public float GreaterCompanionDamageBonus { get; set; } = 0.2f;
        public float GreaterSiphonFraction { get; set; } = 0.18f;
        public float GreaterSiphonRecoverySeconds { get; set; } = 6f;

        public float TripleHitChance { get; set; } = 0.10f;
        public float ShockSeconds { get; set; } = 4f;
        public float ShockStaggerBonus { get; set; } = 0.5f;

        public float AttunementPerRank { get; set; } = 0.02f;
        public float ChillThreshold { get; set; } = 100f;
        public float ChillLowMin { get; set; } = 20f;
        public float ChillLowMax { get; set; } = 40f;
        public float ChillHighMin { get; set; } = 60f;
        public float ChillHighMax { get; set; } = 100f;
        public float ChillHighChance { get; set; } = 0.10f;
        public float ChillHoldSeconds { get; set; } = 3f;
        public float ChillDecayPerSecond { get; set; } = 20f;
        /// <summary>
        /// A get-only array: the property cannot be reassigned, but its three elements can still be
        /// changed in place.
        /// </summary>
        public double[] FreezeDurations { get; } = { 2.0, 1.0, 0.5 };
        public float FreezeCrackVolume { get; set; } = 1.5f;
        public double FreezeImmunitySeconds { get; set; } = 8;
        /// <summary>
        /// FreezeImmunitySeconds and FreezeSequenceResetSeconds are doubles, unlike the float chill
        /// values above them.
        /// </summary>
        public double FreezeSequenceResetSeconds { get; set; } = 12;

        public float PetSummonEitrCost { get; set; } = 16f;
        public double PetDeathCooldownSeconds { get; set; } = 45;
        public float PetStrideSpeedPerRank { get; set; } = 0.05f;
        public float PetPhysicalReduction { get; set; } = 0.5f;
        public float CasterPetFactor { get; set; } = 0.65f;
        public float CasterPetScale { get; set; } = 0.8f;
        public float PetStowedRegenPerSecond { get; set; } = 0.01f;
        public float PetGolemScale { get; set; } = 0.45f;
        /// <summary>
        /// PetGolemStyled is the only bool here with a true default; EchoRollsChill defaults to
        /// false.
        /// </summary>
        public bool PetGolemStyled { get; set; } = true;
        public float PetGolemAura { get; set; } = 0.2f;
        public float PetGolemAuraVolume { get; set; } = 0.1f;
        public float PetGolemAuraBrightness { get; set; } = 0.35f;
        public float PetGolemTint { get; set; } = 0.06f;
        public float PetSpeedMultiplier { get; set; } = 2f;
        public float PetDamageMultiplier { get; set; } = 1f;
        public float PetHealthMultiplier { get; set; } = 1f;
        public float PetRunDistance { get; set; } = 10f;
        public float PetStopDistance { get; set; } = 3f;
        public float PetRecallDistance { get; set; } = 60f;
        public float PetAttackIntervalMultiplier { get; set; } = 1f;

        /// <summary>
        /// These defaults are 1 except KillXpMultiplier, which starts at 1.3.
        /// </summary>
        public float BoltSpeedMultiplier { get; set; } = 1f;
        public float EitrRegenMultiplier { get; set; } = 1f;
        public float KillXpMultiplier { get; set; } = 1.3f;
        public float CooldownMultiplier { get; set; } = 1f;

        /// <summary>
        /// EchoMath.Damage multiplies by this and clamps at zero; for example, 40 becomes 20 at
        /// 0.5.
        /// </summary>
        public float EchoDamageFactor { get; set; } = 0.5f;
        public float EchoDelaySeconds { get; set; } = 0.4f;
        public float EchoHitGain { get; set; } = 2.5f;

        // Free cast
        public float FreeCastDamageBonus { get; set; } = 0.30f;
        // Bulwark
        public float BulwarkFractionAtSkill0 { get; set; } = 0.15f;
        /// <summary>
        /// With the other Skill0 value, the default rises from 0.15 to 0.30.
        /// </summary>
        public float BulwarkFractionAtSkill100 { get; set; } = 0.30f;
        public float BulwarkRefreshSeconds { get; set; } = 20f;
        /// <summary>
        /// A double, the same type as the chance argument of FreeCastProc.RollAfterPaidCast.
        /// </summary>
        public double FreeCastChance { get; set; } = 0.15;
        public double EitrFlowFreeCastChancePerRank { get; set; } = 0.03;
    }
}
