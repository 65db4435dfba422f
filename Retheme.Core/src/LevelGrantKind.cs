namespace Retheme.Core;

/// <summary>What a level grants: a talent tier or a passive step.</summary>
public enum LevelGrantKind { Tier, Passive }
