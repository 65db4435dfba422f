namespace Retheme.Core
{
    /// <summary>
    /// A default LevelGrant has a null Id.
    /// </summary>
    public readonly struct LevelGrant
    {
        public LevelGrantKind Kind { get; }
        public string Id { get; }
        public LevelGrant(LevelGrantKind kind, string id) { Kind = kind; Id = id; }
    }

    /// <summary>
    /// The resolved passive pool in display terms: summed percentages for the
    /// stat bonuses, summed hit points for the flat arrow damage. A value type,
    /// never null — an unbuilt Ranger is all zeros.
    /// </summary>
    public readonly struct PassiveTotals
    {
        public float StaminaRegen { get; }
        public float EitrRegen { get; }
        public float DrawStamina { get; }
        public float FlatArrowDamage { get; }
        public float WolfHealth { get; }
        public float WolfDamageTaken { get; }
        /// <summary>
        /// Wolf bite-damage bonus.
        /// </summary>
        public float WolfBite { get; }

        /// <summary>
        /// Arguments are positional: draw and flat fill DrawStamina and FlatArrowDamage.
        /// </summary>
        public PassiveTotals(float staminaRegen, float eitrRegen, float draw, float flat,
                             float health, float damageTaken, float bite)
        {
            StaminaRegen = staminaRegen;
            EitrRegen = eitrRegen;
            DrawStamina = draw;
            FlatArrowDamage = flat;
            WolfHealth = health;
            WolfDamageTaken = damageTaken;
            WolfBite = bite;
        }
    }

    /// <summary>
    /// What a simulated arrow hit needs to know.
    /// </summary>
    public readonly struct ArrowContext
    {
        public bool Marked { get; }
        public bool Boss { get; }
        public float DrawFraction { get; }
        public bool Crossfire { get; }
        public bool DodgeArmed { get; }
        /// <summary>
        /// Whether Pack Hunt is running.
        /// </summary>
        public bool PackHunt { get; }

        /// <summary>
        /// RangerKit builds one per arrow, reading DodgeArmed before the ambush is spent.
        /// </summary>
        public ArrowContext(bool marked, bool boss, float drawFraction,
                            bool crossfire, bool dodgeArmed, bool packHunt)
        {
            Marked = marked;
            Boss = boss;
            DrawFraction = drawFraction;
            Crossfire = crossfire;
            DodgeArmed = dodgeArmed;
            PackHunt = packHunt;
        }
    }
}
