namespace Retheme.Core
{
    /// <summary>A minion's final Necromancy-owned stats.</summary>
    public sealed class MinionStats
    {
        public float Health { get; internal set; }
        public float Damage { get; internal set; }
        public float AttackInterval { get; internal set; }
        public float PhysicalReduction { get; internal set; }
        public float SpeedMultiplier { get; internal set; }
        /// <summary>The attack damage's type.</summary>
        public string DamageType { get; internal set; } = "slash";
        public float Scale { get; internal set; } = 1;
        public bool BurstsOnEnd { get; internal set; }
        /// <summary>
        /// Minion is the default Siphon source; a stat block can set another.
        /// </summary>
        public SiphonSource Siphon { get; internal set; } = SiphonSource.Minion;
        /// <summary>Bonded Host values, set on thralls while the Revenant lives; other stats keep the defaults.</summary>
        public float BondedDamageBonus { get; internal set; }
        /// <summary>
        /// Defaults to 1, meaning damage taken is left unchanged.
        /// </summary>
        public float BondedDamageTakenMultiplier { get; internal set; } = 1;
    }

    /// <summary>One rank of the Thrall ladder: its base cap and per-Thrall life cost.</summary>
    public readonly struct ThrallLadderStep
    {
        public int Rank { get; }
        public int BaseCap { get; }
        public float LifeCostPct { get; }
        /// <summary>
        /// The life cost of a full roster at this rank. For example, BaseCap 4 × LifeCostPct 0.05 =
        /// 0.2.
        /// </summary>
        public float FullRosterLifeCostPct => BaseCap * LifeCostPct;

        internal ThrallLadderStep(int rank, int baseCap, float lifeCostPct)
        {
            Rank = rank;
            BaseCap = baseCap;
            LifeCostPct = lifeCostPct;
        }
    }
}
