namespace Retheme.Core;

/// <summary>
/// Read-only preview of the next promotion: the exact trophy and level of the
/// next pick, the player's current trophy count, the ceiling after the
/// trophy, and any tier unlocked at that trophy's level.
/// </summary>
public sealed class PromotionPreview
{
    public string Trophy { get; }
    public int TrophiesHeld { get; }
    /// <summary>
    /// This is fixed at one. Compare it with TrophiesHeld.
    /// </summary>
    public int TrophiesRequired => 1;
    public int FromRank { get; }
    public int ToRank { get; }
    public string FromRankName { get; }
    public string ToRankName { get; }
    public int RequiredLevel { get; }
    public int NewCeiling { get; }
    /// <summary>Tier unlocked at the new ceiling, or null if none.</summary>
    public int? UnlocksTierLevel { get; }
    /// <summary>Failure the player would hit right now, or None if the
    /// trophy is held and the gates pass.</summary>
    public Failure Blocker { get; }

    /// <summary>
    /// Parameter names differ from the properties they fill (held, fromName, toName). Everything is
    /// stored as given, and a null unlocksTierLevel means no tier unlocks.
    /// </summary>
    public PromotionPreview(string trophy, int held, int fromRank, int toRank,
        string fromName, string toName, int requiredLevel, int newCeiling,
        int? unlocksTierLevel, Failure blocker)
    {
        Trophy = trophy;
        TrophiesHeld = held;
        FromRank = fromRank;
        ToRank = toRank;
        FromRankName = fromName;
        ToRankName = toName;
        RequiredLevel = requiredLevel;
        NewCeiling = newCeiling;
        UnlocksTierLevel = unlocksTierLevel;
        Blocker = blocker;
    }
}
