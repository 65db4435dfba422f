namespace Retheme.Core;

/// <summary>
/// Typed outcome of a branch switch: a blocker when the player cannot switch
/// right now, otherwise the pair switched.
/// </summary>
public readonly struct SwitchResult
{
    public bool Ok { get; }
    public Failure Reason { get; }
    public string From { get; }
    public string To { get; }

    /// <summary>
    /// All four values are stored as given. Nothing here ties Ok to Reason or clears From and To
    /// when the switch fails.
    /// </summary>
    public SwitchResult(bool ok, Failure reason, string from, string to)
    {
        Ok = ok;
        Reason = reason;
        From = from;
        To = to;
    }
}
