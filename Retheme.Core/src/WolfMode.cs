namespace Retheme.Core;

/// <summary>The Dire Wolf's behaviour. WolfModes.Next cycles by value, so these are 0 to 3.</summary>
public enum WolfMode { Assist = 0, Opener = 1, Guard = 2, Heel = 3 }
