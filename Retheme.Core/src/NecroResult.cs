/*
 * Carries the outcome of one ability attempt: Fail sets Ok false with a reason, Success sets Ok
 * true with reason None and the eitr cost, and code in the same assembly fills the other
 * internal-set details afterward.
 */
using System;
using System.Collections.Generic;

namespace Retheme.Core
{
public sealed class NecroResult
{
public bool Ok { get; }
public NecromancerFailure Reason { get; }
public string Ability { get; }
public float EitrCost { get; internal set; }
/// <summary>
/// Starts as a cached empty array, like Raised, so readers can enumerate it without a null check
/// unless assembly code assigns null.
/// </summary>
public IReadOnlyList<AreaHit> Hits { get; internal set; } = Array.Empty<AreaHit>();
public float Damage { get; internal set; }
public CurseCloud Cloud { get; internal set; }
public IReadOnlyList<Thrall> Raised { get; internal set; } = Array.Empty<Thrall>();
public MinionStats Stats { get; internal set; }
public RevenantAction Revenant { get; internal set; }
public SpectreState Spectre { get; internal set; }
public bool ReplacedSpectre { get; internal set; }
public double WaitSeconds { get; internal set; }

internal NecroResult(bool ok, NecromancerFailure reason, string ability)
{
Ok = ok; Reason = reason; Ability = ability;
}

internal static NecroResult Fail(NecromancerFailure why, string ability)
=> new NecroResult(false, why, ability);

internal static NecroResult Success(string ability, float eitr)
=> new NecroResult(true, NecromancerFailure.None, ability) { EitrCost = eitr };
}
}
