using System;

// Berserker's modifier math in plain C#; the constants all come from BerserkerConfig.
namespace Retheme.Core
{
    public sealed class BerserkerMath
    {
        private readonly BerserkerConfig _c;

        public BerserkerMath(BerserkerConfig cfg) { _c = cfg ?? throw new ArgumentNullException(nameof(cfg)); }

        public int BaseFuryCap(int level)
        {
            // The highest threshold is checked first, so a level past both thresholds gets the
            // high cap. If FuryCapHighLevel were below FuryCapMidLevel, the mid cap could never be
            // returned.
            if (level >= _c.FuryCapHighLevel) { return _c.FuryCapHigh; }
            if (level >= _c.FuryCapMidLevel) { return _c.FuryCapMid; }
            return _c.FuryCapLow;
        }

        public int FuryCap(int level, bool unchained) => BaseFuryCap(level) + (unchained ? _c.UnchainedCapBonus : 0);

        /// <summary>
        /// Only this overload adds the Overcharge bonus; the level-only overload leaves it out.
        /// </summary>
        public int FuryCap(BerserkerBuild b, bool unchained) => FuryCap(b.Level, unchained)
            + (b.Tier40 == "overcharge" ? _c.OverchargeCapBonus : 0);

        /// <summary>
        /// Level 1 and below give no bonus. For example, level 10 with StaminaPerLevel 2 gives 9 *
        /// 2 = 18.
        /// </summary>
        public int MaxStaminaBonus(int level) => Math.Max(0, level - 1) * _c.StaminaPerLevel;

        // Ravager: 1H and unarmed. Giantbreaker: 2H.
        public int GainMultiplier(BerserkerBuild b, WeaponClass w) => b.Specialization == "ravager"
            && (w == WeaponClass.OneHanded || w == WeaponClass.Unarmed)
            ? _c.RavagerGainMultiplier
            : b.Specialization == "giantbreaker" && w == WeaponClass.TwoHanded
                ? _c.GiantbreakerGainMultiplier
                : _c.MeleeGainMultiplier;

        // The melee gain interval, lowered by the Ravager specialization.
        public double MinGainInterval(BerserkerBuild b, WeaponClass w) => b.Specialization == "ravager"
            && (w == WeaponClass.OneHanded || w == WeaponClass.Unarmed)
            ? _c.RavagerMinGainInterval
            : _c.MinGainInterval;

        /// <summary>
        /// Negative native gain is treated as zero before the multiplier.
        /// </summary>
        public int MeleeGain(BerserkerBuild b, WeaponClass w, int nativeGain)
            => Math.Max(0, nativeGain) * GainMultiplier(b, w);

        // Last Stand adds damage linearly as health falls, reaching the full bonus at zero health.
        public float LastStandDamageBonus(BerserkerBuild b, float healthFraction)
            => b.Ultimate == "last_stand"
                ? (1f - Math.Clamp(healthFraction, 0f, 1f)) * Math.Max(0f, _c.LastStandMaxDamageBonus)
                : 0f;

        // After a kill: Bloodfury pays Fury and restores a share of max health; Bloodied Refinement also heals
        // while low health.
        public int KillFury(BerserkerBuild b) => b.Specialization == "bloodfury" ? _c.BloodfuryKillFury : 0;
        public float KillHeal(BerserkerBuild b, float healthFraction)
        {
            var heal = b.Specialization == "bloodfury" ? _c.BloodfuryKillHeal : 0f;
            // This heal adds to the Bloodfury heal. The comparison is strict, so health exactly at
            // the threshold gets nothing.
            if (b.Refinement == "bloodied" && healthFraction < _c.BloodiedHealthThreshold) { heal += _c.BloodiedKillHeal; }
            return heal;
        }

        /// <summary>
        /// Negative Fury counts as 0, and Fury above the build's full cap is ignored, so bonuses
        /// never count points beyond the cap. That cap includes Overcharge and, while Unchained,
        /// its bonus.
        /// </summary>
        private int Clamp(BerserkerBuild b, int fury, bool unchained) => Math.Max(0, Math.Min(fury, FuryCap(b, unchained)));

        public float DamageBonus(BerserkerBuild b, int fury, bool unchained = false)
        {
            var per = b.Emphasis == "crushing" ? _c.CrushingDamagePerPoint : _c.DamagePerPoint;
            // The Unchained multiplier applies after clamping, so Unchained raises both how many
            // points count and what each point is worth.
            return Clamp(b, fury, unchained) * per * (unchained ? _c.UnchainedPointMultiplier : 1f);
        }

        // Stamina spent per attack is multiplied by (1 - saving).
        public float StaminaSaving(BerserkerBuild b, int fury, bool unchained = false)
        {
            var per = b.Emphasis == "relentless" ? _c.RelentlessStaminaSavingPerPoint : _c.StaminaSavingPerPoint;
            return Clamp(b, fury, unchained) * per * (unchained ? _c.UnchainedPointMultiplier : 1f);
        }

        // Damage taken is multiplied by (1 - reduction); Tier 30 Unbroken adds a share during an offensive window.
        public float DamageReduction(BerserkerBuild b, int fury, bool unchained = false, bool inWindow = false)
        {
            var total = MasteryRamp.Units(b.ThickHideRanks) * _c.ThickHideReductionPerRank;
            if (b.Tier30 == "unbroken" && inWindow) { total += _c.UnbrokenDamageReduction; }
            // All sources are summed first and then capped, so the class cap bounds the total, not
            // each part.
            if (b.Emphasis == "hardened") { total += Clamp(b, fury, unchained) * _c.HardenedReductionPerPoint; }
            return Math.Min(total, _c.ClassDamageReductionCap);
        }

        // Brutality's flat damage, added on every hit before the Fury bonus.
        public float FlatDamage(BerserkerBuild b) => b.BrutalityRanks * _c.BrutalityFlatPerRank;

        /// <summary>
        /// A negative bonus counts as 0, and a rendFactor below 1 counts as 1, so Rend can only
        /// raise damage. For example, weapon 20, ability 1.5 and flat 5 give 35; with bonus 0.4
        /// that becomes 49.
        /// </summary>
        public float HitDamage(BerserkerBuild b, float weaponDamage, float bonus, float abilityMultiplier = 1f, float rendFactor = 1f)
            => (Math.Max(0f, weaponDamage) * abilityMultiplier + FlatDamage(b)) * (1f + Math.Max(0f, bonus)) * Math.Max(1f, rendFactor);

        // Bloodtithe: spending Fury on an ability heals you a little. Zero for any other option.
        public float SpendHeal(BerserkerBuild b, int furySpent)
        {
            if (b.Tier40 != "bloodtithe") { return 0f; }
            return Math.Max(0, furySpent) * _c.BloodtitheHealPerPoint;
        }

        // Mastery bonuses, for callers wiring them in.
        public float StaminaRegenBonus(BerserkerBuild b) => MasteryRamp.Units(b.SecondWindRanks) * _c.SecondWindRegenPerRank;
        public float DrainDelayBonus(BerserkerBuild b)
        {
            var total = MasteryRamp.Units(b.BloodlustRanks) * _c.BloodlustDrainDelayPerRank;
            // The text describes Overcharge and Crushing as "sooner" by negating these values, so
            // a negative value shortens the delay here.
            if (b.Tier40 == "overcharge") { total += _c.OverchargeDrainDelay; }
            if (b.Emphasis == "relentless") { total += _c.RelentlessDrainDelay; }
            else if (b.Emphasis == "crushing") { total += _c.CrushingDrainDelay; }
            return total;
        }
    }
}
