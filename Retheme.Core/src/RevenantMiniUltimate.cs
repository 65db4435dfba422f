namespace Retheme.Core;

/// <summary>The Revenant's ultimate. None (0) is what a hit without a lineage reports.</summary>
public enum RevenantMiniUltimate { None = 0, LastStand, ShieldWall }
