using System;

namespace Retheme.Core;

/// <summary>
/// Fury: a whole-number meter that fills up to a cap and is spent in one lump.
/// </summary>
public sealed class FuryMeter : IFuryMeter
{
    private int _cap;
    private int _value;

    public int Value => _value;
    public int Cap
    {
        get => _cap;
        set
        {
            _cap = Math.Max(0, value);
            // Lowering the cap trims a fuller meter down to it.
            if (_value > _cap) _value = _cap;
        }
    }

    /// <summary>Adds, stopping at the cap. Returns the amount actually added.</summary>
    public int Add(int amount)
    {
        if (amount <= 0) return 0;
        // The gain stops at the room left, so a full meter adds nothing and returns 0.
        int added = Math.Min(amount, _cap - _value);
        _value += added;
        return added;
    }

    /// <summary>Spends the whole amount or nothing.</summary>
    public bool TrySpend(int amount)
    {
        // Spending zero succeeds and changes nothing; a negative amount is refused.
        if (amount < 0 || amount > _value) return false;
        _value -= amount;
        return true;
    }

    public void Clear() => _value = 0;
}
