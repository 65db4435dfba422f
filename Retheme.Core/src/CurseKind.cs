namespace Retheme.Core;

/// <summary>The curse Wither lays. Withering is the default for unknown specializations.</summary>
public enum CurseKind { Withering, Frailty, Blight, SoulBrand }
