namespace Retheme.Core;

/// <summary>The ability a lineage Revenant fires on its own.</summary>
public enum RevenantMiniAbility { None, TitanSlam, ChallengingShout }
