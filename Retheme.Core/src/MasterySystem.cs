namespace Retheme.Core;

/// <summary>
/// Routing decision for one Mastery Trophy payout: XP that goes to the class,
/// to Mastery, into Mastery point debt, and the overflow that was discarded,
/// plus the points earned and whether a level was gained.
/// </summary>
public readonly struct XpRouting
{
    public int ToClass { get; }
    public int ToMastery { get; }
    public int ToMasteryDebt { get; }
    public int Discarded { get; }
    public int PointsEarned { get; }
    public bool LevelGained { get; }

    /// <summary>
    /// This shorter overload is for payouts without debt and sets ToMasteryDebt to 0.
    /// </summary>
    public XpRouting(int toClass, int toMastery, int discarded, int pointsEarned, bool levelGained)
        : this(toClass, toMastery, discarded, pointsEarned, levelGained, 0) { }

    /// <summary>
    /// Debt comes last in the parameter list although it is the third property. Values are stored
    /// as given, with no check that they add up to the payout.
    /// </summary>
    public XpRouting(int toClass, int toMastery, int discarded,
        int pointsEarned, bool levelGained, int toMasteryDebt)
    {
        ToClass = toClass;
        ToMastery = toMastery;
        ToMasteryDebt = toMasteryDebt;
        Discarded = discarded;
        PointsEarned = pointsEarned;
        LevelGained = levelGained;
    }
}

/// <summary>
/// Outcome of one kill's XP: its routing plus any rested bonus.
/// </summary>
public readonly struct KillXpResult
{
    public XpRouting Routing { get; }
    public int RestedBonus { get; }
    public KillXpResult(XpRouting routing, int restedBonus)
    {
        Routing = routing;
        RestedBonus = restedBonus;
    }
}
