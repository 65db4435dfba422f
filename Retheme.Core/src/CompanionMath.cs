/*
 * Pure formulas that turn a companion's kind, level and flags, together with MageConfig values,
 * into health, damage, attack timing, scale, siphon values and echo counts. Callers get the kind
 * from an element id with KindFor and pass it to the other functions.
 */
namespace Retheme.Core;

// Companion (elemental pet) stat curves. Pure functions: unit-testable without the game.
public static class CompanionMath
{
    /// <summary>
    /// Lightning maps to Earth, and any id other than frost or lightning gives Fire.
    /// </summary>
    public static PetKind KindFor(string element) => element switch { "frost" => PetKind.Frost, "lightning" => PetKind.Earth, _ => PetKind.Fire };

    /// <summary>
    /// Linear in level from a level-1 base: a level-10 Frost companion has 100 + 5*9 = 145 health.
    /// </summary>
    public static float BaseHealth(PetKind k, int level) => k switch
    {
        PetKind.Fire => 80f + 4f * (level - 1),
        PetKind.Frost => 100f + 5f * (level - 1),
        _ => 140f + 6f * (level - 1),
    };

    /// <summary>Attack damage per hit.</summary>
    public static float BaseDamage(PetKind k, int level) => k switch
    {
        PetKind.Fire => 10f + (level - 1),
        PetKind.Frost => 10f + (level - 1),
        _ => 10f + (level - 1),
    };

    /// <summary>Seconds between attacks. Earth swings slowly and heavily.</summary>
    public static float AttackInterval(PetKind k) => k == PetKind.Earth ? 2.5f : 2.0f;

    /// <summary>
    /// Bonuses are summed before multiplying, and the caster factor applies last: base 100 with
    /// conjurer 0.2, greater 0.3 and caster factor 0.5 gives 100*1.5*0.5 = 75.
    /// </summary>
    public static float Health(MageConfig cfg, PetKind k, int level, bool conjurer, bool caster = false, bool greater = false) =>
        BaseHealth(k, level) * (1f + (conjurer ? cfg.ConjurerCompanionBonus : 0f) + (greater ? cfg.GreaterCompanionHealthBonus : 0f)) * (caster ? cfg.CasterPetFactor : 1f);

    /// <summary>
    /// Same shape as Health, with the potency bonus added to the sum.
    /// </summary>
    public static float Damage(MageConfig cfg, PetKind k, int level, bool conjurer, bool potency, bool caster = false, bool greater = false) =>
        BaseDamage(k, level) * (1f + (conjurer ? cfg.ConjurerCompanionBonus : 0f) + (potency ? cfg.PotencyDamageBonus : 0f) + (greater ? cfg.GreaterCompanionDamageBonus : 0f)) * (caster ? cfg.CasterPetFactor : 1f);

    /// <summary>Visual scale multiplier: Earth golems read larger than the ethereal wisps.</summary>
    public static float Scale(MageConfig cfg, PetKind k, bool caster, bool greater = false) =>
        (k == PetKind.Earth ? cfg.PetGolemScale : 1f) * (caster ? cfg.CasterPetScale : 1f) * (greater ? cfg.GreaterCompanionScale : 1f);

    public static float SiphonFraction(MageConfig cfg, bool greater) => greater ? cfg.GreaterSiphonFraction : cfg.BoltSiphonFraction;
    public static float SiphonRecoverySeconds(MageConfig cfg, bool greater) => greater ? cfg.GreaterSiphonRecoverySeconds : cfg.SiphonRecoverySeconds;

    /// <summary>
    /// Only a greater companion can triple-hit, and only when the roll is below TripleHitChance.
    /// </summary>
    public static bool TripleHit(MageConfig cfg, bool greater, double roll) => greater && roll < cfg.TripleHitChance;

    /// <summary>
    /// A triple hit gives two echoes whatever packEcho is; otherwise packEcho gives one.
    /// </summary>
    public static int EchoCount(bool packEcho, bool tripleHit) => tripleHit ? 2 : (packEcho ? 1 : 0);

    /// <summary>Stride movement multiplier from unified companion stride ranks.</summary>
    public static float SpeedMultiplier(MageConfig cfg, int strideRanks) => 1f + cfg.PetStrideSpeedPerRank * MasteryRamp.Units(strideRanks, false);
}
