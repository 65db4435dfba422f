namespace Retheme.Core;

/// <summary>What a Revenant cast did; None for every other result.</summary>
public enum RevenantAction { None, Summon, Recall }
