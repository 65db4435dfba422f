using System;

namespace Retheme.Core;

// ===================================================================
// The persistent Revenant Minion's own mini lineage (Berserker/Warrior).
//
// Pure decision owns WHEN/WHAT/HOW MUCH (ability pulse, survival ultimate,
// damage taken behind the Minion); the owner only resolves the chosen
// effect onto a real Minion/target. Every number below is a configured
// default, not a validated balance claim.
// ===================================================================

public sealed class RevenantLineage
{
    private readonly NecromancerConfig _c;
    private RevenantLineageKind _kind;
    private double _abilityReady;
    private double _ultimateReady;
    private double _immuneUntil;
    private double _lastCombat;
    private float _fury;
    private bool _staggerArmed;

    public RevenantLineage(NecromancerConfig cfg)
    {
        _c = cfg ?? throw new ArgumentNullException(nameof(cfg));
        // Every clock starts at negative infinity, so the first pulse and the first ultimate are
        // ready at once.
        Reset();
    }

    internal RevenantLineageKind Select(NecromancerBuild build)
    {
        // A lineage change wipes timers, Fury and the armed stagger, so no state carries over from
        // one lineage to the other. The same lineage keeps its state.
        if (_kind != build.Lineage)
        {
            Reset();
            _kind = build.Lineage;
        }
        return _kind;
    }

    /// <summary>Affected radius of the current lineage's pulse; 0 when off.</summary>
    public float AbilityRadius(NecromancerBuild build)
        => build.Lineage switch
        {
            RevenantLineageKind.Berserker => _c.RevenantSlamRadius,
            RevenantLineageKind.Warrior => _c.RevenantShoutRadius,
            _ => 0f,
        };

    /// <summary>
    /// One Deaths Might factor scales both the pulse and the ultimate cooldowns. For example, a 10
    /// s cooldown at factor 0.8 waits 8 s.
    /// </summary>
    private double CooldownFactor(NecromancerBuild build)
        => NecromancerMath.DeathsMightFactor(_c, build.DeathsMightRanks, build.Capstone, "revenant", true);

    public (float Multiplier, float Stagger, double Seconds) AbilityEffect(
        RevenantMiniAbility ability, bool isBoss)
    {
        // The boss factor scales slam damage, slam stagger and shout duration alike. For example,
        // slam multiplier 2 with boss factor 0.5 gives 1. An unknown ability returns all zeros.
        float f = isBoss ? _c.RevenantBossFactor : 1f;
        switch (ability)
        {
            case RevenantMiniAbility.TitanSlam:
                return (_c.RevenantSlamDamageMultiplier * f, _c.RevenantSlamStagger * f, 0);
            case RevenantMiniAbility.ChallengingShout:
                return (0, 0, _c.RevenantShoutSeconds * f);
            default:
                return default;
        }
    }

    /// <summary>
    /// Periodic decision. <paramref name="enemiesInRange"/> is the owner's
    /// count of living enemies inside the lineage's pulse radius; the pulse
    /// is offered only when something is actually there, so idle Revenants
    /// never spend their cadence into the void. The health-threshold
    /// ultimate check runs every tick.
    /// </summary>
    public (RevenantMiniAbility Ability, RevenantMiniUltimate Ultimate,
            int ShoutTargets, float DamageTakenMultiplier) Tick(
        NecromancerBuild build, double now, float health, float maxHealth,
        int enemiesInRange, float ownerDistance)
    {
        RevenantLineageKind kind = Select(build);
        // With no lineage, a dead Minion or a non-positive max health, nothing fires and damage
        // taken stays at 1.
        if (kind == RevenantLineageKind.None || health <= 0f || maxHealth <= 0f)
            return (RevenantMiniAbility.None, RevenantMiniUltimate.None, 0, 1f);

        RevenantMiniAbility ability = RevenantMiniAbility.None;
        int shoutTargets = 0;
        // The cooldown is spent only when enemies are in range, so the pulse is ready the moment
        // one arrives.
        if (enemiesInRange > 0 && now >= _abilityReady)
        {
            bool berserker = kind == RevenantLineageKind.Berserker;
            ability = berserker ? RevenantMiniAbility.TitanSlam : RevenantMiniAbility.ChallengingShout;
            _abilityReady = now + (berserker ? _c.RevenantSlamCooldown : _c.RevenantShoutCooldown)
                * CooldownFactor(build);
            if (!berserker)
                shoutTargets = Math.Min(enemiesInRange, _c.RevenantShoutMaxTargets);
        }

        // This check runs apart from the pulse. For example, threshold 0.3 at 500 max health
        // triggers below 150 health.
        RevenantMiniUltimate ultimate = health < maxHealth * _c.RevenantUltimateHealthThreshold
            ? TryStartUltimate(build, now) : RevenantMiniUltimate.None;
        return (ability, ultimate, shoutTargets, DamageTakenMultiplier(build, ownerDistance));
    }

    /// <summary>Imminent-hit ultimate check. While the immunity window runs
    /// every hit is reported immune; otherwise a hit above the configured
    /// share of max health may start the survival ultimate.</summary>
    public (RevenantMiniUltimate Ultimate, bool Immune) OnIncomingHit(
        NecromancerBuild build, double now, float damage, float maxHealth)
    {
        if (Select(build) == RevenantLineageKind.None || damage <= 0f || maxHealth <= 0f)
            return default;
        // This is checked before the hit threshold, so hits inside a running window report immune
        // without touching the cooldown.
        if (ImmunityActive(build, now))
            return (RevenantMiniUltimate.None, true);
        bool criticalHit = damage > maxHealth * _c.RevenantUltimateIncomingHitThreshold;
        var u = criticalHit ? TryStartUltimate(build, now) : RevenantMiniUltimate.None;
        // Immune is reported only when this hit itself started the ultimate.
        return (u, u != RevenantMiniUltimate.None);
    }

    /// <summary>Berserker: Last Stand. Others: Shield Wall. Both share one
    /// cooldown; whichever package is already running keeps its remaining
    /// window.</summary>
    private RevenantMiniUltimate TryStartUltimate(NecromancerBuild build, double now)
    {
        // It is blocked while a window still runs, so a window is never extended or restarted
        // early.
        if (now < _ultimateReady || now < _immuneUntil)
            return RevenantMiniUltimate.None;
        // The Revenant clock owns both surviving identities.
        _ultimateReady = now + _c.RevenantUltimateCooldown * CooldownFactor(build);
        _immuneUntil = now + _c.RevenantUltimateImmunitySeconds;
        return _kind == RevenantLineageKind.Berserker
            ? RevenantMiniUltimate.LastStand
            : RevenantMiniUltimate.ShieldWall;
    }

    public bool ImmunityActive(NecromancerBuild build, double now)
        => ImmunityRemaining(build, now) > 0d;

    public double ImmunityRemaining(NecromancerBuild build, double now)
    {
        // This is also 0 when the build's lineage no longer matches the last selected one, until
        // Select resets state.
        if (build.Lineage == RevenantLineageKind.None || build.Lineage != _kind)
            return 0d;
        return Math.Max(0d, _immuneUntil - now);
    }

    /// <summary>Damage behind the Minion: Warrior cuts it (a guard, not a
    /// wall, so the Minion still fights), Berserker and none pass through.</summary>
    public float DamageTakenMultiplier(NecromancerBuild build, float ownerDistance)
    {
        if (build.Lineage != RevenantLineageKind.Warrior)
            return 1f;
        // The negated comparisons make a NaN or negative distance count as outside the guard. For
        // example, a reduction of 0.3 inside the radius gives 0.7.
        if (!(ownerDistance >= 0f) || !(ownerDistance <= _c.RevenantGuardRadius))
            return 1f;
        return 1f - _c.RevenantGuardDamageReduction;
    }

    /// <summary>The Minion got hurt: Berserker gains Fury, Warrior arms
    /// its stagger.</summary>
    public void OnDamageTaken(NecromancerBuild build, double now)
    {
        switch (Select(build))
        {
            case RevenantLineageKind.Berserker:
                // This adds one hit's Fury to the decayed value, up to the cap. For example, 0.1
                // plus 0.05 under a cap of 0.5 gives 0.15.
                _fury = Math.Min(_c.RevenantFuryMaxDamageBonus,
                    FuryDamageBonus(build, now) + _c.RevenantFuryDamagePerHit);
                _lastCombat = now;
                break;
            case RevenantLineageKind.Warrior:
                _staggerArmed = true;
                break;
        }
    }
    /// <summary>Warrior: a carrier blocked; charge the opening stagger.
    /// Berserker never blocks.</summary>
    public void OnBlock(NecromancerBuild build)
    {
        if (Select(build) == RevenantLineageKind.Warrior)
            _staggerArmed = true;
    }

    /// <summary>Per attack the Minion lands this tick.</summary>
    public bool OnAttackLanded(NecromancerBuild build, double now)
    {
        RevenantLineageKind k = Select(build);
        if (k == RevenantLineageKind.Berserker)
        {
            // Decay refresh only, no fresh stack: hits are the attack rate.
            _fury = FuryDamageBonus(build, now);
            // Restarting the linger clock holds Fury at its decayed value while attacks keep
            // landing.
            _lastCombat = now;
        }
        bool stagger = k == RevenantLineageKind.Warrior && _staggerArmed;
        // Any landed attack consumes the charge, so there is one stagger per block or hit taken.
        _staggerArmed = false;
        return stagger;
    }

    /// <summary>The Fury damage bonus for the next attack (>= 0), after the
    /// linger delay and per-second decay. Berserker only.</summary>
    public float FuryDamageBonus(NecromancerBuild build, double now)
    {
        if (build.Lineage != RevenantLineageKind.Berserker
            || _kind != build.Lineage || _fury <= 0f) return 0f;
        // Decay counts only past the linger delay. For example, with a 3 s delay, 0.05 per second
        // and 5 s idle, 0.1 is removed.
        double idle = Math.Max(0, now - _lastCombat - _c.RevenantFuryDecayDelay);
        return Math.Max(0f, _fury - (float)(idle * _c.RevenantFuryDecayPerSecond));
    }

    /// <summary>Last Stand's extra outgoing damage at the Minion's current
    /// health fraction. Berserker only.</summary>
    public float LastStandDamageBonus(NecromancerBuild build, float healthFraction)
    {
        if (build.Lineage != RevenantLineageKind.Berserker) return 0f;
        // The health fraction is clamped to 0..1. For example, 0.25 with a max bonus of 0.4 gives
        // 0.3.
        return (1f - Math.Max(0f, Math.Min(1f, healthFraction)))
            * _c.RevenantLastStandMaxDamageBonus;
    }

    internal void Reset()
    {
        _kind = RevenantLineageKind.None;
        _abilityReady = _ultimateReady = _immuneUntil = _lastCombat = double.NegativeInfinity;
        _fury = 0f;
        _staggerArmed = false;
    }
}
