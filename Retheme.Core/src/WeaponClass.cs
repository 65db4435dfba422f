namespace Retheme.Core;

/// <summary>The melee weapon class of a hit. None is anything that is not one of the others.</summary>
public enum WeaponClass { None, OneHanded, TwoHanded, Unarmed }
