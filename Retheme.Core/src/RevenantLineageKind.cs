namespace Retheme.Core;

/// <summary>The Revenant's lineage, from the Tier 30 pick. None when unpicked.</summary>
public enum RevenantLineageKind { None, Berserker, Warrior }
