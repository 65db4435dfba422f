/*
 * Small result records: AreaHit pairs a target id with the damage dealt, and WitherHit carries
 * per-hit curse details through internal setters, so only this assembly fills them; its Spread
 * list starts empty.
 */
using System;
using System.Collections.Generic;

namespace Retheme.Core
{
public readonly struct AreaHit
{
public long TargetId { get; }
public float Damage { get; }
public AreaHit(long targetId, float damage)
{
TargetId = targetId;
Damage = damage;
}
}

public sealed class WitherHit
{
public bool Cursed { get; internal set; }
public CurseKind Kind { get; internal set; }
public float DotTotal { get; internal set; }
public double Seconds { get; internal set; }
public long? Evicted { get; internal set; }
public float DirectBonus { get; internal set; }
public IReadOnlyList<CurseApplication> Spread { get; internal set; } = Array.Empty<CurseApplication>();
}
}
