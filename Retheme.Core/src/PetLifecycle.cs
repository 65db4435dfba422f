namespace Retheme.Core;

/// <summary>Companion summon/dismiss/death cooldown state machine, one instance per player.
/// The death cooldown is read at each death so a configured change lands on the next death.</summary>
public sealed class PetLifecycle
{
    private readonly Func<double> _deathCooldown;
    /// <summary>
    /// The config is read through the lambda at each death, not captured as a number here.
    /// </summary>
    public PetLifecycle(MageConfig cfg) : this(() => cfg.PetDeathCooldownSeconds) { }
    public PetLifecycle(Func<double> deathCooldownSeconds) => _deathCooldown = deathCooldownSeconds;

    public bool Active { get; private set; }
    public float HealthFraction { get; private set; } = 1f;
    /// <summary>
    /// Defaults to 0, so a fresh instance can summon at once for any now &gt;= 0.
    /// </summary>
    public double ReadyAt { get; private set; }

    /// <summary>
    /// An active companion never counts as fallen, whatever ReadyAt holds.
    /// </summary>
    public bool Fallen(double now) => !Active && now < ReadyAt;
    public double SecondsUntilReady(double now) => Math.Max(0.0, ReadyAt - now);
    public bool CanSummon(double now) => !Active && now >= ReadyAt;

    /// <summary>
    /// No CanSummon check is made here; callers gate on it.
    /// </summary>
    public void Summoned() => Active = true;

    public void Dismissed(float healthFraction)
    {
        Active = false;
        // Health is floored at 0.01 so a dismissed companion never stores zero health.
        HealthFraction = Math.Max(0.01f, Math.Min(1f, healthFraction));
    }

    public void FullHeal() => HealthFraction = 1f;

    public void RegenStowed(float fractionPerSecond, float dt)
    {
        // At most 2s per call so a hitch cannot heal a large amount in one pulse.
        if (Active || dt <= 0f || fractionPerSecond <= 0f) return;
        HealthFraction = Math.Min(1f, HealthFraction + fractionPerSecond * Math.Min(dt, 2f));
    }

    /// <summary>The owner died: the companions are gone, the cooldown starts, and the next
    /// summon is at full health.</summary>
    public void Died(double now)
    {
        Active = false;
        HealthFraction = 1f;
        // The cooldown is read now; a later config change does not move an existing ReadyAt.
        ReadyAt = now + _deathCooldown();
    }

    /// <summary>Shorten any startup/death recovery, never extending and never creating one.
    /// Returns the elapsed recovery removed by this command.</summary>
    public double ShortenRecovery(double now, double seconds)
    {
        // Only an existing recovery can be shortened. Active or already-ready companions return 0.
        if (!Fallen(now) || seconds <= 0) return 0;
        var before = ReadyAt;
        // Never recover into the past.
        ReadyAt = Math.Max(now, ReadyAt - seconds);
        // Example: ReadyAt 30, now 20 and seconds 15 give ReadyAt 20 and a return of 10.
        return before - ReadyAt;
    }

    /// <summary>Restore a persisted state. The fraction clamps exactly as Dismissed clamps
    /// so a saved value cannot create an instantly dead companion, and a future readyAt
    /// means Fallen.</summary>
    public void Restore(bool active, float healthFraction, double readyAt)
    {
        Active = active;
        HealthFraction = Math.Max(0.01f, Math.Min(1f, healthFraction));
        // ReadyAt is taken as given; a value at or before now means summonable.
        ReadyAt = readyAt;
    }
}
