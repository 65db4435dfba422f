using System;
using System.Collections.Generic;

namespace Retheme.Core
{
    public readonly struct OpeningApplied
    {
        public bool Created { get; }
        public double Until { get; }
        public OpeningApplied(bool created, double until) { Created = created; Until = until; }
    }

    /// <summary>Pure stat formulas for the Necromancer, driven by NecromancerConfig.</summary>
    public sealed class NecromancerMath
    {
        private readonly NecromancerConfig _c;
        /// <summary>
        /// Ranks run 0 to 5, so the ladder has six steps. ThrallStep maps any rank below 0 to step
        /// 0 and any rank above 5 to step 5.
        /// </summary>
        private const int LastThrallRank = 5;

        public NecromancerMath(NecromancerConfig cfg)
        {
            // A null config is rejected here, so every formula can read _c without a check.
            _c = cfg ?? throw new ArgumentNullException(nameof(cfg));
        }

        private enum PassiveEffect
        {
            ThrallHealth,
            ThrallDamage,
            ThrallSpeed,
            HealthRegen,
            CurseDuration,
            LifeCost,
            Siphon
        }

        /// <summary>No legacy abilities count toward a passive line yet.</summary>
        private float CountedLegacyBonus(NecromancerBuild b, PassiveEffect effect) => 0f;

        /// <summary>Sum of the passive and counted legacy bonus, capped at 15 percent.</summary>
        public static float CappedPassiveTotal(float passiveBonus, float countedLegacyBonus)
        {
            // Each input is floored at zero before summing, so a negative value cannot cancel the
            // other. The sum is then capped: 0.10 + 0.08 = 0.18 returns 0.15.
            return Math.Min(0.15f,
                Math.Max(0f, passiveBonus) + Math.Max(0f, countedLegacyBonus));
        }

        /// <summary>The counted legacy bonus and the capped total for a passive line.</summary>
        private (float Legacy, float Total) PassiveBonus(NecromancerBuild b, PassiveStat line, PassiveEffect effect)
        {
            // Callers subtract the legacy part from their own raw multiplier, and the capped total
            // adds it back. A legacy bonus therefore counts once, and under the cap.
            var legacy = CountedLegacyBonus(b, effect);
            // The earned value is divided by 1000, as tenths of a percent: 25 becomes 0.025.
            var passive = Passives.Earned("necromancer",
                line, b.Level) / 1000f;
            return (legacy, CappedPassiveTotal(passive, legacy));
        }

        /// <summary>Grave Flow's health regeneration multiplier.</summary>
        public float HealthRegenMultiplier(NecromancerBuild b)
            => 1f + PassiveBonus(b, PassiveStat.GraveFlow, PassiveEffect.HealthRegen).Total;

        /// <summary>Flat passive damage added to personal hits for Hexers or to minion hits for Summoners.</summary>
        public float RoutedFlatDamage(NecromancerBuild b, NecromancerDamageSource source)
        {
            // These are exact, case-sensitive matches. Any other emphasis, or a source that does
            // not match it, gets no flat damage.
            bool routed = (b.Emphasis == "hexer"
                && source == NecromancerDamageSource.Personal)
                || (b.Emphasis == "summoner"
                && source == NecromancerDamageSource.Minion);
            return routed
                ? Passives.EarnedFlatDamage("necromancer",
                    PassiveStat.RoutedDamage, b.Level)
                : 0f;
        }

        /// <summary>Max Eitr at a level.</summary>
        public float MaxEitr(NecromancerBuild b) => _c.BaseEitr + (_c.EitrPerLevel * (b.Level - 1));

        /// <summary>Flat added Eitr regeneration from Eitr Flow ranks.</summary>
        public float EitrRegenBonus(NecromancerBuild b) => _c.EitrFlowRegenPerRank * MasteryRamp.Units(b.EitrFlowRanks);

        /// <summary>Total Death's Might bonus for a number of ranks.</summary>
        public static double DeathsMightBonus(NecromancerConfig config, int ranks)
            => (double)(decimal)config.DeathsMightStep
                * MasteryRamp.Units(ranks, true);

        /// <summary>Multiplier for the selected ability; cooldowns shrink by the bonus instead.</summary>
        internal static double DeathsMightFactor(NecromancerConfig config, int ranks,
            string selected, string ability, bool cooldown = false)
        {
            // Any ability other than the selected one keeps a neutral factor of 1, including when
            // nothing is selected.
            if (selected != ability) return 1.0;
            // The bonus is built from the float step through decimal, which keeps about seven
            // significant digits. A step of 0.05 therefore stays 0.05 instead of picking up float
            // widening noise.
            var bonus = DeathsMightBonus(config, ranks);
            // Cooldowns shrink and other values grow by the same bonus: 0.15 gives 0.85 and 1.15.
            // The floor at zero stops a bonus above 1 from producing a negative cooldown.
            return cooldown ? Math.Max(0.0, 1.0 - bonus) : 1.0 + bonus;
        }

        private double CapstoneFactor(NecromancerBuild b, string ability,
            bool cooldown = false)
        {
            // Capstone abilities read b.Capstone and ultimates read b.Ultimate. Both share the
            // same Death's Might rank count.
            return DeathsMightFactor(_c, b.DeathsMightRanks, b.Capstone, ability, cooldown);
        }

        private double UltimateFactor(NecromancerBuild b, string ability)
            => DeathsMightFactor(_c, b.DeathsMightRanks, b.Ultimate, ability);

        /// <summary>Pestilence cooldown with Death's Might ranks applied.</summary>
        public double PestilenceCooldown(NecromancerBuild b)
            => _c.PestilenceCooldown
                * CapstoneFactor(b, "pestilence", cooldown: true);

        /// <summary>
        /// The caller supplies the base. It comes back unchanged unless Pestilence is the selected
        /// capstone.
        /// </summary>
        public float PestilenceDamage(NecromancerBuild b, float baseDamage)
            => (float)(baseDamage * CapstoneFactor(b, "pestilence"));

        public double LichDuration(NecromancerBuild b)
            => _c.LichSeconds * UltimateFactor(b, "lich_form");

        public float LichDrainMultiplier(NecromancerBuild b)
            => (float)(_c.LichDrainMultiplier * UltimateFactor(b, "lich_form"));

        public float LichShieldFillMultiplier(NecromancerBuild b)
            => (float)(_c.LichShieldFillMultiplier
                * UltimateFactor(b, "lich_form"));

        /// <summary>Floored after Death's Might scales the base count.</summary>
        public int FinalOathGhostCount(NecromancerBuild b)
            => (int)Math.Floor((decimal)_c.FinalOathGhostCount
                * (decimal)UltimateFactor(b, "final_oath"));

        public float FinalOathGhostDamage(NecromancerBuild b)
            => (float)(_c.FinalOathGhostDamage
                * UltimateFactor(b, "final_oath"));

        // ---------------- spells ----------------

        /// <summary>Which curse the build's Wither applies.</summary>
        public CurseKind CurseFor(NecromancerBuild b) => b.Specialization switch
        {
            "bonecaller" => CurseKind.Frailty,
            "plagueweaver" => CurseKind.Blight,
            "soulreaper" => CurseKind.SoulBrand,
            _ => CurseKind.Withering
        };

        /// <summary>
        /// Any unlisted kind falls back to the Withering rate, matching the default in CurseFor.
        /// </summary>
        private float CurseBase(CurseKind k) => k switch
        {
            CurseKind.Frailty => _c.FrailtyDot,
            CurseKind.Blight => _c.BlightDot,
            CurseKind.SoulBrand => _c.SoulBrandDot,
            _ => _c.WitheringDot
        };

        /// <summary>
        /// Keeps a skill outside 0..1 from pushing damage or duration past the full-skill value or
        /// below the base.
        /// </summary>
        private static float Clamp01(float f) => Math.Max(0f, Math.Min(1f, f));

        /// <summary>Shared personal-damage factor: emphasis bonus times the player's skill fraction.</summary>
        private float Personal(NecromancerBuild b, float skill)
        {
            var emphasis = b.Emphasis == "hexer"
                ? _c.HexerDamageBonus : 0f;
            // Emphasis and skill multiply: a hexer bonus of 0.2 and a skill term of 0.5 at full
            // skill give 1.2 × 1.5 = 1.8.
            return (1f + emphasis) * (1f + (_c.SkillDamagePerFactor * Clamp01(skill)));
        }

        /// <summary>Withering's direct hit. Skill is a fraction, clamped 0..1.</summary>
        public float WitherDirect(NecromancerBuild b, float skill)
            => (_c.WitherDamage + RoutedFlatDamage(b, NecromancerDamageSource.Personal))
                * Personal(b, skill);

        /// <summary>Splits a hit into its poison and spirit parts.</summary>
        public (float Poison, float Spirit) WitherSplit(float damage)
        {
            // Clamping the share keeps both parts non-negative and their sum equal to the hit.
            var poison = Clamp01(_c.WitherPoisonShare);
            return (damage * poison, damage * (1 - poison));
        }

        /// <summary>Harvest's instant burst.</summary>
        public float HarvestDamage(NecromancerBuild b, float skill)
            => (_c.HarvestDamage + RoutedFlatDamage(b, NecromancerDamageSource.Personal))
                * Personal(b, skill);

        /// <summary>Pestilence's own flat damage, added to the consumed curses.</summary>
        public float PestilenceFlat(NecromancerBuild b, float skill)
            => (_c.PestilenceFlatDamage + RoutedFlatDamage(b, NecromancerDamageSource.Personal))
                * Personal(b, skill);

        /// <summary>Total curse damage for a curse kind.</summary>
        public float CurseDotTotal(NecromancerBuild b, CurseKind kind, float skill)
            => ScaleCurseDamage(b, skill, CurseBase(kind));

        private float ScaleCurseDamage(NecromancerBuild b, float skill, float baseDamage)
        {
            float emphasis = b.Emphasis == "hexer"
                ? _c.HexerDamageBonus : 0f;
            float refinement = b.Refinement == "virulence"
                ? _c.VirulenceDotBonus : 0f;
            // Unlike Personal, the emphasis and Virulence bonuses add in one bucket before the
            // skill term: 0.2 + 0.25 gives 1.45, not 1.2 × 1.25 = 1.5.
            return baseDamage * (1f + emphasis + refinement)
                * (1f + (_c.SkillDamagePerFactor * Clamp01(skill)));
        }

        /// <summary>Routed flat damage scaled like a curse tick.</summary>
        public float RoutedCurseTickDamage(NecromancerBuild b, float skill)
            => ScaleCurseDamage(b, skill,
                RoutedFlatDamage(b, NecromancerDamageSource.Personal));

        /// <summary>Curse length, skill extended, Virulence added.</summary>
        public double CurseDuration(NecromancerBuild b, float skill)
        {
            var scaled = _c.CurseSeconds * (1d + (_c.SkillCurseDurationPerFactor * Clamp01(skill)));
            double legacy = b.Refinement == "virulence"
                ? _c.VirulenceExtraSeconds : 0.0;
            var passive = PassiveBonus(b, PassiveStat.GraveFlow, PassiveEffect.CurseDuration);
            // Virulence seconds are added before the passive multiplier, so they are extended too.
            // Example: 10 s with a full-skill term of 0.5 gives 15 s; plus 2 s is 17 s; times 1.05
            // is 17.85 s.
            return (scaled * (1.0 - passive.Legacy) + legacy) * (1.0 + passive.Total);
        }

        /// <summary>Hex of Frailty's damage amplification, scaled down for bosses.</summary>
        public float FrailtyBonus(bool isBoss) => _c.FrailtyAmplification * (isBoss ? _c.FrailtyBossFactor : 1f);

        // ---------------- siphon ----------------

        /// <summary>The fraction of damage dealt that is healed, by source. Hexer, Hunger and ranks raise it;
        /// Soul Brand multiplies it.</summary>
        public float SiphonRate(NecromancerBuild b, SiphonSource src, bool branded)
        {
            // Any source other than Spell or Minion uses the tick rate.
            float rate = src == SiphonSource.Spell ? _c.SpellSiphonRate
                : src == SiphonSource.Minion ? _c.MinionSiphonRate
                : _c.TickSiphonRate;
            // Hexer, Hunger and Hungering Siphon ranks add together in one bucket before they
            // touch the base rate.
            float bonus = (b.Emphasis == "hexer" ? _c.HexerSiphonBonus : 0f)
                + (b.Refinement == "hunger" ? _c.HungerSiphonBonus : 0f)
                + (_c.HungeringSiphonPerRank * MasteryRamp.Units(b.HungeringSiphonRanks));
            var siphon = PassiveBonus(b, PassiveStat.BloodThrift, PassiveEffect.Siphon);
            // Example: a base of 0.1 with a 0.2 bonus and a 0.05 passive total gives 0.1 × 1.25 =
            // 0.125.
            rate *= 1f + bonus - siphon.Legacy + siphon.Total;
            // The Soul Brand multiplier comes last, so it also scales every bonus: 0.125 at ×2
            // becomes 0.25.
            return branded ? rate * _c.SoulBrandSiphonMultiplier : rate;
        }

        /// <summary>Hunger Rite widens the Siphon healing window; otherwise the standard cap applies.</summary>
        public float SiphonWindowCapPct(NecromancerBuild b) => b.Refinement == "hunger"
            ? _c.HungerWindowCapPct : _c.SiphonWindowCapPct;

        // ---------------- thralls ----------------

        private ThrallLadderStep ThrallStep(int rank) => (rank switch
        {
            _ when rank <= 0 => new ThrallLadderStep(0, _c.ThrallCapRank0, _c.ThrallLifeCostPct),
            1 => new ThrallLadderStep(1, _c.ThrallCapRank1, _c.ThrallLifeCostPct),
            2 => new ThrallLadderStep(2, _c.ThrallCapRank2, _c.ThrallLifeCostPct),
            3 => new ThrallLadderStep(3, _c.ThrallCapRank3, _c.ThrallLifeCostPctRank3),
            4 => new ThrallLadderStep(4, _c.ThrallCapRank4, _c.ThrallLifeCostPctRank4),
            _ => new ThrallLadderStep(5, _c.ThrallCapRank5, _c.ThrallLifeCostPctRank5),
        });

        /// <summary>The complete current thrall ladder from unraised rank 0 through rank 5.</summary>
        public IReadOnlyList<ThrallLadderStep> ThrallLadder()
        {
            // There is one slot per rank from 0 through LastThrallRank, so rank 0 is included.
            var steps = new ThrallLadderStep[LastThrallRank + 1];
            for (var i = 0; i < steps.Length; i++) steps[i] = ThrallStep(i);
            return steps;
        }

        /// <summary>The next ladder step after the supplied rank; the last rank has none beyond it.</summary>
        public ThrallLadderStep? NextThrallStep(int rank)
        {
            // Negative ranks are treated as 0, so their next step is rank 1. Rank 5 and above have
            // no next step.
            return rank >= LastThrallRank ? null
                : ThrallStep(Math.Max(0, rank) + 1);
        }

        /// <summary>The rank's base cap plus the Endless Host refinement's bonus.</summary>
        public int ThrallCap(NecromancerBuild b)
        {
            // The Endless Host bonus sits on top of whatever cap the rank gives, including rank 0.
            return ThrallStep(b.Rank).BaseCap
                + (b.Refinement == "endless_host"
                    ? _c.EndlessHostCapBonus : 0);
        }

        /// <summary>Base lifetime plus the Summoner and Endless Host bonuses.</summary>
        public double ThrallLifetime(NecromancerBuild b)
        {
            return _c.ThrallLifetimeSeconds
                + (b.Emphasis == "summoner"
                    ? _c.SummonerLifetimeBonus : 0.0)
                + (b.Refinement == "endless_host"
                    ? _c.EndlessHostLifetimeBonus : 0.0);
        }

        /// <summary>Bonded Host matters only while Revenant itself is spawned and alive.</summary>
        public bool BondedHostActive(NecromancerBuild build, bool revenantAlive)
            => revenantAlive
                && build.Tier40 == "bonded_host";

        /// <summary>
        /// Unknown specializations raise Bone thralls like bonecaller, but CurseFor gives them
        /// Withering rather than Frailty.
        /// </summary>
        public ThrallType ThrallFor(NecromancerBuild b) => b.Specialization switch
        {
            "plagueweaver" => ThrallType.Rot,
            "soulreaper" => ThrallType.Wraith,
            _ => ThrallType.Bone
        };

        /// <summary>Health cost of summoning one thrall: the greater of the percentage rule and the absolute minimum.</summary>
        public float LifeCost(float maxHealth)
            => Math.Max(_c.ThrallLifeMinHp, maxHealth * _c.ThrallLifeCostPct);

        /// <summary>Rank-aware cost reduced by Blood Thrift, never below the absolute minimum.</summary>
        public float LifeCost(NecromancerBuild b, float maxHealth)
        {
            // Unlike the one-argument overload, this reads the rank's own percentage and applies
            // Blood Thrift. The passive cap holds that reduction to at most 15 percent.
            var blood = PassiveBonus(b, PassiveStat.BloodThrift, PassiveEffect.LifeCost);
            // The minimum is applied after the reduction: 200 health × 0.1 × 0.9 = 18, which is
            // raised to a minimum of 25.
            return Math.Max(_c.ThrallLifeMinHp,
                maxHealth * ThrallStep(b.Rank).LifeCostPct * (1f - blood.Total));
        }

        /// <summary>The lowest health the player's own thrall costs may leave.</summary>
        public float LifeFloor(float maxHealth) => maxHealth * _c.ThrallLifeFloorPct;

        private float MinionHealthBucket(NecromancerBuild b)
        {
            float emphasis = b.Emphasis == "summoner"
                ? _c.SummonerMinionBonus : 0f;
            return 1f + emphasis
                + (_c.GraveVigorHealthPerRank * MasteryRamp.Units(b.GraveVigorRanks));
        }

        /// <summary>
        /// Grave Vigor adds only to health, so the damage bucket carries just the Summoner bonus.
        /// </summary>
        private float MinionDamageBucket(NecromancerBuild b)
        {
            float emphasis = b.Emphasis == "summoner"
                ? _c.SummonerMinionBonus : 0f;
            return 1f + emphasis;
        }

        /// <summary>Stats for one thrall at this build's level, in its emphasis, with its specialization bonus.</summary>
        public MinionStats Thrall(NecromancerBuild b, ThrallType type)
            => Thrall(b, type, false, 0f);

        /// <summary>Stats for one thrall, with the Bonded Host share of the living Revenant's lineage bonus.</summary>
        public MinionStats Thrall(NecromancerBuild b, ThrallType type, bool revenantAlive,
            float revenantFuryDamageBonus)
        {
            // Per-level growth starts after level 1, so level 1 gives the base values.
            int level = b.Level - 1;
            var minionHealth = MinionHealthBucket(b);
            var minionDamage = MinionDamageBucket(b);
            var health = PassiveBonus(b, PassiveStat.ThrallVigor,
                PassiveEffect.ThrallHealth);
            var damage = PassiveBonus(b, PassiveStat.ThrallVigor,
                PassiveEffect.ThrallDamage);
            var speed = PassiveBonus(b, PassiveStat.ThrallVigor,
                PassiveEffect.ThrallSpeed);
            // Example: a base of 100 plus 10 per level is 140 at level 5. A 1.3 bucket and a 0.05
            // passive total then give 140 × 1.3 × 1.05 = 191.1.
            var hp = (_c.ThrallHealthBase + _c.ThrallHealthPerLevel * level)
                * (minionHealth - health.Legacy) * (1f + health.Total);
            // The routed flat damage is added before the multipliers, so the Summoner bonus and
            // the passive scale it too.
            var dmg = (_c.ThrallDamageBase + _c.ThrallDamagePerLevel * level
                + RoutedFlatDamage(b, NecromancerDamageSource.Minion))
                * (minionDamage - damage.Legacy) * (1f + damage.Total);
            // Speed takes only the capped passive total; the emphasis buckets do not affect it.
            var baseSpeed = _c.ThrallSpeedMultiplier
                * (1f + speed.Total);
            var s = new MinionStats
            {
                AttackInterval = _c.ThrallAttackInterval,
                SpeedMultiplier = baseSpeed,
                Health = hp,
                Damage = dmg
            };
            // Type factors change health and, for Rot and Wraith, speed. Damage stays as computed
            // above.
            switch (type)
            {
                case ThrallType.Bone:
                    s.Health = hp * _c.BoneHealthFactor;
                    s.PhysicalReduction = _c.BonePhysicalReduction;
                    break;
                case ThrallType.Rot:
                    s.Health = hp * _c.RotHealthFactor;
                    s.SpeedMultiplier = baseSpeed * _c.RotSpeedFactor;
                    s.BurstsOnEnd = true;
                    break;
                // Any type other than Bone or Rot gets the Wraith profile.
                default:
                    s.Health = hp * _c.WraithHealthFactor;
                    s.SpeedMultiplier = baseSpeed * _c.WraithSpeedFactor;
                    s.DamageType = "spirit";
                    s.Siphon = SiphonSource.Spell;
                    break;
            }
            if (BondedHostActive(b, revenantAlive))
            {
                if (b.Lineage == RevenantLineageKind.Berserker)
                {
                    // The fury bonus is clamped to 0..max before the share is taken: max 0.5,
                    // share 0.4 and fury 0.8 give 0.2.
                    s.BondedDamageBonus = Math.Clamp(revenantFuryDamageBonus, 0f,
                        _c.RevenantFuryMaxDamageBonus)
                        * _c.BondedHostSignatureShare;
                }
                // Example: a guard reduction of 0.3 with a share of 0.5 leaves hits at 0.85. Other
                // lineages set neither bonded field.
                if (b.Lineage == RevenantLineageKind.Warrior)
                    s.BondedDamageTakenMultiplier = 1f - (_c.RevenantGuardDamageReduction * _c.BondedHostSignatureShare);
            }
            return s;
        }

        /// <summary>Rot burst damage, scaled by level.</summary>
        public float RotBurstDamage(NecromancerBuild b)
            => _c.RotBurstBase + (_c.RotBurstPerLevel * (b.Level - 1));

        /// <summary>The persistent Revenant champion. Greater Revenant and the Death's Might capstone factor scale it;
        /// Siphon counts it at the minion rate.</summary>
        public MinionStats Revenant(NecromancerBuild b)
        {
            int level = b.Level - 1;
            var minionHealth = MinionHealthBucket(b);
            var minionDamage = MinionDamageBucket(b);
            // The Revenant uses the emphasis buckets but not the Thrall Vigor passive.
            var s = new MinionStats
            {
                Health = (_c.RevenantHealthBase + _c.RevenantHealthPerLevel * level)
                    * minionHealth,
                Damage = (_c.RevenantDamageBase + _c.RevenantDamagePerLevel * level
                    + RoutedFlatDamage(b, NecromancerDamageSource.Minion))
                    * minionDamage,
                AttackInterval = _c.RevenantAttackInterval,
                PhysicalReduction = _c.RevenantPhysicalReduction,
                SpeedMultiplier = 1f,
                Siphon = SiphonSource.Minion
            };
            if (b.Tier40 == "greater_revenant")
            {
                s.Health *= 1f + _c.GreaterRevenantHealthBonus;
                s.Damage *= 1f + _c.GreaterRevenantDamageBonus;
                s.Scale = _c.GreaterRevenantScale;
            }
            // The capstone factor is applied after Greater Revenant, so it scales that bonus too:
            // 500 health × 1.25 × 1.15 = 718.75. The factor is 1 unless Revenant is the selected
            // capstone.
            var finalFactor = (float)CapstoneFactor(b, "revenant");
            s.Health *= finalFactor;
            s.Damage *= finalFactor;
            return s;
        }

        // ---------------- spectre ----------------

        /// <summary>A bound Spectre's health: SpectreHealthPct of the source kill's maximum health, capped at SpectreHealthCap.</summary>
        public float SpectreHealth(float victimMaxHealth)
            => Math.Min(Math.Max(0f, victimMaxHealth) * _c.SpectreHealthPct, _c.SpectreHealthCap);

        /// <summary>A bound Spectre's damage scale: SpectreDamageScale of monster damage, limited so a hit cannot exceed SpectreDamageCap.</summary>
        public float SpectreDamageScale(float victimDamage)
        {
            float scale = _c.SpectreDamageScale;
            // A cap of zero or less means no cap, and victim damage of zero or less skips the
            // division. Example: scale 0.5, cap 30 and victim damage 100 give min(0.5, 0.3) = 0.3,
            // so a hit lands at 30.
            if (_c.SpectreDamageCap > 0f && victimDamage > 0f)
                scale = Math.Min(scale, _c.SpectreDamageCap / victimDamage);
            return scale;
        }

        // ---------------- boss area caps ----------------

        /// <summary>Area cap as the configured fraction of the boss's maximum health.</summary>
        public float BossAreaCap(float bossMaxHealth) => bossMaxHealth * _c.BossAreaCapPct;
    }
}
