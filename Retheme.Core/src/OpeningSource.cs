namespace Retheme.Core;

/// <summary>What opened a Warrior opening: a parry or a guarded block.</summary>
public enum OpeningSource { Parry, Guarded }
