namespace Retheme.Core;

/// <summary>Who dealt a Necromancer's damage: the player or a minion.</summary>
public enum NecromancerDamageSource { Personal, Minion }
