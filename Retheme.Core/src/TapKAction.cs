namespace Retheme.Core;

/// <summary>What a tap of the raise key does: raise below the cap, recall at it.</summary>
public enum TapKAction { Raise, Recall }
