namespace Retheme.Core;

/// <summary>The kind of thrall a build raises (see NecromancerMath.ThrallFor).</summary>
public enum ThrallType { Bone, Rot, Wraith }
