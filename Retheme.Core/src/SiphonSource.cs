namespace Retheme.Core;

/// <summary>Where Siphoned damage came from. Curse ticks use the tick rate.</summary>
public enum SiphonSource { Spell, Minion, Curse }
