namespace Retheme.Core;

/// <summary>
/// Berserker rules. The kit holds the Frenzy and Unchained windows, an armed Crushing Blow and
/// its Titan Slam combo, ability cooldowns and swing timing, and sets the Fury meter's cap; the
/// host applies the results to the world. A new kit drops all of them and keeps the meter's value.
/// </summary>
public sealed class BerserkerKit
{
    private readonly BerserkerConfig _c;
    private readonly BerserkerMath _m;
    private readonly IFuryMeter _meter;
    private readonly Dictionary<string, double> _ready = new();
    private double _frenzyUntil, _rampageExtra, _unchainedUntil, _comboUntil, _nextGain;
    private int _frenzySpent;
    private AbilityResult? _armed;

    public RendTracker Rend { get; }
    public TrinketCharge Trinket { get; }

    public BerserkerKit(BerserkerConfig cfg, IFuryMeter meter, TrinketCharge? trinket = null)
    {
        _c = cfg ?? throw new ArgumentNullException(nameof(cfg));
        _meter = meter ?? throw new ArgumentNullException(nameof(meter));
        _m = new BerserkerMath(_c);
        Rend = new RendTracker(_c);
        Trinket = trinket ?? new TrinketCharge(_c);
    }

    public bool FrenzyActive(double now) => now < _frenzyUntil;
    public double FrenzyRemaining(double now) => Math.Max(0, _frenzyUntil - now);
    private bool Unchained(double now) => now < _unchainedUntil;
    /// <summary>Fury does not drain during Frenzy or Unchained, the two offensive windows.</summary>
    public bool DrainSuspended(double now) => FrenzyActive(now) || Unchained(now);
    public bool CrushingBlowArmed(double now) => _armed != null;
    public bool CrushComboActive(double now) => now < _comboUntil;
    public double CooldownRemaining(string ability, double now)
        => _ready.TryGetValue(ability, out double ready) ? Math.Max(0, ready - now) : 0;

    /// <summary>The meter's cap follows the level, Overcharge and a running Unchained.</summary>
    public void Sync(BerserkerBuild b, double now) => _meter.Cap = _m.FuryCap(b, Unchained(now));

    public void Disarm() => _armed = null;

    /// <summary>
    /// Ends Frenzy, Unchained, an armed blow and its combo, and clears the trinket charge, the Rend
    /// marks and the swing timing. Cooldowns are left running.
    /// </summary>
    public void Reset()
    {
        _frenzyUntil = _unchainedUntil = _comboUntil = _nextGain = 0;
        _armed = null;
        Trinket.Reset();
        Rend.Clear();
    }

    /// <summary>Free during Frenzy; Endurance takes its share off, rounded.</summary>
    public int FuryCost(BerserkerBuild b, int baseSpend, double now)
        => FrenzyActive(now) ? 0
            : b.Refinement == "endurance" ? (int)Math.Round(baseSpend * (1f - _c.EnduranceFuryReduction)) : baseSpend;

    /// <summary>
    /// In Frenzy the points it spent set the bonus and the saving is flat: 30 spent gives +60% and
    /// 50%. Otherwise the meter's Fury counts, doubled in worth while Unchained.
    /// </summary>
    public (float DamageFactor, float StaminaSaving) AttackModifiers(BerserkerBuild b, double now)
    {
        if (FrenzyActive(now)) return (_frenzySpent * _c.FrenzyDamagePerPoint, _c.FrenzyStaminaSaving);
        bool unchained = Unchained(now);
        return (_m.DamageBonus(b, _meter.Value, unchained), _m.StaminaSaving(b, _meter.Value, unchained));
    }

    public float DamageReduction(BerserkerBuild b, double now)
        => _m.DamageReduction(b, _meter.Value, Unchained(now), DrainSuspended(now));

    public bool StaggerImmune(BerserkerBuild b, double now) => b.Tier30 == "unbroken" && DrainSuspended(now);

    // Frenzy freezes the meter, so no gain lands while it runs. Returns the Fury actually added.
    private int Gain(int amount, double now) => FrenzyActive(now) ? 0 : _meter.Add(amount);

    // One gain per swing: a gain inside the weapon's interval after the last one gives nothing.
    private int SwingGain(BerserkerBuild b, WeaponClass w, int nativeGain, double now)
    {
        if (now < _nextGain) return 0;
        _nextGain = now + _m.MinGainInterval(b, w);
        return Gain(_m.MeleeGain(b, w, nativeGain), now);
    }

    public void OnMeleeHit(BerserkerBuild b, WeaponClass w, int nativeGain, double now) => SwingGain(b, w, nativeGain, now);

    /// <summary>A tree or rock: half a creature hit's native gain, so Ravager one-handed gives 5.</summary>
    public int OnStructureHit(BerserkerBuild b, WeaponClass w, double now) => SwingGain(b, w, _c.StructureNativeGain, now);

    /// <summary>A hit for 5% of max health gives 5 Fury.</summary>
    public int OnDamageTaken(BerserkerBuild b, float damage, float maxHealth, double now)
        => Gain((int)Math.Round(damage / maxHealth * 100f * _c.FuryPerHealthPercentTaken), now);

    /// <summary>Returns the share of max health the kill heals; Rampage lengthens a running Frenzy.</summary>
    public float OnKill(BerserkerBuild b, float healthFraction, double now, out int gained)
    {
        if (b.Tier30 == "rampage" && FrenzyActive(now))
        {
            // Each kill adds its seconds until the Frenzy has gained the most it may.
            double extra = Math.Min(_c.RampageSecondsPerKill, _c.RampageMaxExtraSeconds - _rampageExtra);
            if (extra > 0) { _frenzyUntil += extra; _rampageExtra += extra; }
        }
        gained = Gain(_m.KillFury(b), now);
        return _m.KillHeal(b, healthFraction);
    }

    public float RendFactor(BerserkerBuild b, int targetId, double now)
        => b.Tier30 == "sundering" ? Rend.Factor(targetId, now) : 1f;

    /// <summary>An ability hit marks the target with Rend; returns its stacks (0 without Sundering).</summary>
    public int OnAbilityHit(BerserkerBuild b, int targetId, double now)
        => b.Tier30 == "sundering" ? Rend.Add(targetId, now) : 0;

    /// <summary>
    /// Spends all Fury, at least FrenzyMinFury; a refusal spends nothing. A running Frenzy reports
    /// AlreadyActive before its cooldown is checked.
    /// </summary>
    public AbilityResult TryFrenzy(BerserkerBuild b, double now)
    {
        const string id = "frenzy";
        if (FrenzyActive(now)) return AbilityResult.Fail(Failure.AlreadyActive, id);
        if (CooldownRemaining(id, now) > 0) return AbilityResult.Fail(Failure.OnCooldown, id);
        int fury = _meter.Value;
        if (fury < _c.FrenzyMinFury || !_meter.TrySpend(fury)) return AbilityResult.Fail(Failure.NotEnoughFury, id);
        _frenzySpent = fury;
        _frenzyUntil = now + _c.FrenzySeconds;
        _rampageExtra = 0;
        Used(b, id, now, _c.FrenzyCooldown - (b.Refinement == "endurance" ? _c.EnduranceFrenzyCooldownReduction : 0));
        return Done(b, id, fury, now);
    }

    /// <summary>
    /// Whirlwind strikes at once and gives Fury back for every two targets; Crushing Blow arms the
    /// next secondary attack until it lands or the weapon is holstered.
    /// </summary>
    public AbilityResult TryActive10(BerserkerBuild b, double now, float stamina, int hostiles, float healthFraction)
    {
        string id = b.Active10;
        bool whirl = id == "whirlwind";
        // The bonus reads the Fury held before the spend: 40 Fury gives +16%.
        float bonus = AbilityBonus(b, now, healthFraction);
        int cost = FuryCost(b, whirl ? _c.WhirlwindFurySpend : _c.CrushingBlowFurySpend, now);
        var refused = Refusal(id, now, hostiles, cost);
        if (refused != null) return refused;
        if (whirl)
        {
            Used(b, id, now, _c.WhirlwindCooldown);
            int back = Gain(Math.Min(hostiles, _c.WhirlwindMaxTargets) / 2 * _c.WhirlwindFuryPerTwoTargets, now);
            return Done(b, id, cost, now, _c.WhirlwindDamage, bonus, _c.WhirlwindStagger,
                _c.WhirlwindRadius, _c.WhirlwindMaxTargets, back);
        }
        Used(b, id, now, _c.CrushingBlowCooldown);
        return _armed = Done(b, id, cost, now, _c.CrushingBlowDamage, bonus, _c.CrushingBlowStagger);
    }

    /// <summary>
    /// Titan Slam strikes around the caster, harder inside the combo window; Unchained is free and
    /// opens its window at once.
    /// </summary>
    public AbilityResult TryCapstone(BerserkerBuild b, double now, float stamina, int hostiles, float healthFraction)
    {
        string id = b.Capstone;
        bool slam = id == "titan_slam";
        float bonus = AbilityBonus(b, now, healthFraction) + (CrushComboActive(now) ? _c.CrushComboDamage : 0f);
        int cost = slam ? FuryCost(b, _c.TitanSlamFurySpend, now) : 0;
        var refused = Refusal(id, now, hostiles, cost);
        if (refused != null) return refused;
        if (slam)
        {
            Used(b, id, now, _c.TitanSlamCooldown);
            return Done(b, id, cost, now, _c.TitanSlamDamage, bonus, _c.TitanSlamStagger,
                _c.TitanSlamRadius, _c.TitanSlamMaxTargets);
        }
        Used(b, id, now, _c.UnchainedCooldown);
        _unchainedUntil = now + _c.UnchainedSeconds;
        Sync(b, now);
        return Done(b, id, 0, now);
    }

    /// <summary>The ultimate's strike; its cooldown, heal and enrage are the caller's.</summary>
    public AbilityResult BloodbathStrike(BerserkerBuild b, double now, float healthFraction)
        => Done(b, "bloodbath", 0, now, _c.BloodbathStrikeDamage, AbilityBonus(b, now, healthFraction), 1f,
            _c.BloodbathStrikeRadius, _c.BloodbathStrikeMaxTargets);

    public AbilityResult? PeekArmedSecondary(double now) => _armed;

    /// <summary>A landed secondary uses up the armed blow and primes Titan Slam's combo.</summary>
    public AbilityResult? ConsumeArmedSecondary(double now)
    {
        var blow = _armed;
        _armed = null;
        if (blow != null) _comboUntil = now + _c.CrushComboSeconds;
        return blow;
    }

    // The Fury (or Frenzy) bonus at the cast, plus Wrath, plus Bloodied while health is low.
    private float AbilityBonus(BerserkerBuild b, double now, float healthFraction)
        => AttackModifiers(b, now).DamageFactor
            + (b.Refinement == "wrath" ? _c.WrathAbilityDamage : 0f)
            + (b.Refinement == "bloodied" && healthFraction < _c.BloodiedHealthThreshold ? _c.BloodiedAbilityDamage : 0f);

    // Null when the ability may go, in which case its cost is already spent; a refusal spends nothing.
    private AbilityResult? Refusal(string id, double now, int hostiles, int cost)
    {
        if (id == "") return AbilityResult.Fail(Failure.AbilityLocked, "");
        if (CooldownRemaining(id, now) > 0) return AbilityResult.Fail(Failure.OnCooldown, id);
        if (hostiles < 1) return AbilityResult.Fail(Failure.NoTarget, id);
        return _meter.TrySpend(cost) ? null : AbilityResult.Fail(Failure.NotEnoughFury, id);
    }

    // Starts the ability's cooldown; Momentum first takes its cut off every other one.
    private void Used(BerserkerBuild b, string id, double now, double cooldown)
    {
        if (b.Tier40 == "momentum")
            foreach (var other in _ready.Keys.ToList()) _ready[other] -= _c.MomentumCooldownCut;
        _ready[id] = now + cooldown;
    }

    // Spent Fury heals with Bloodtithe and banks toward the trinket.
    private AbilityResult Done(BerserkerBuild b, string id, int spent, double now, float weapon = 0f, float bonus = 0f,
        float stagger = 0f, float radius = 0f, int maxTargets = 0, int gained = 0)
        => new(true, Failure.None, id)
        {
            FurySpent = spent, FuryGained = gained, WeaponDamage = weapon, DamageBonus = bonus, Stagger = stagger,
            Radius = radius, MaxTargets = maxTargets, HealFraction = _m.SpendHeal(b, spent),
            TrinketProc = Trinket.Spend(spent, now),
        };
}
