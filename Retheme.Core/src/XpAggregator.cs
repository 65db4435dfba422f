namespace Retheme.Core;

/// <summary>
/// Folds the steady stream of small XP awards into one line so the stream does not scroll
/// the conversation away. Pure: <c>now</c> is passed in by the caller, which keeps it
/// testable and free of Unity's real-time API.
/// </summary>
public sealed class XpAggregator
{
    private readonly double _window;
    private int _cls;
    private int _mastery;
    private int _count;
    private double _first;

    public XpAggregator(double windowSeconds = 3.0) => _window = windowSeconds;

    /// <summary>
    /// Records one award; an award with nothing positive in it is ignored, so no "+0" line is
    /// ever printed.
    /// </summary>
    public void Add(int toClass, int toMastery, double now)
    {
        if (toClass <= 0 && toMastery <= 0) return;
        // The window runs from the first award in a batch, so a steady stream still flushes once
        // per window rather than waiting for a pause.
        if (_count == 0) _first = now;
        _cls += toClass;
        _mastery += toMastery;
        _count++;
    }

    /// <summary>Returns the line to print once the window has elapsed, else null.</summary>
    public string? Flush(double now, bool force = false)
    {
        // Force flushes early, but an empty batch returns null even then.
        if (_count == 0 || (!force && now - _first < _window)) return null;
        string s = (_cls > 0 ? $"+{_cls} XP" : "")
                   + (_cls > 0 && _mastery > 0 ? ", " : "")
                   + (_mastery > 0 ? $"+{_mastery} mastery XP" : "");
        // _first is left as is; the next Add sets it because the count is back to zero.
        _cls = _mastery = _count = 0;
        return s;
    }

    /// <summary>
    /// Drops the batch without producing a line.
    /// </summary>
    public void Clear() => _cls = _mastery = _count = 0;
}
