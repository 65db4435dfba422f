namespace Retheme.Core;

/// <summary>A bone thrall's combat role; other thralls are Balanced.</summary>
public enum ThrallRole { Balanced, SwordShield, Archer, Poison }
