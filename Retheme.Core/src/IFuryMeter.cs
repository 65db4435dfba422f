namespace Retheme.Core;

/// <summary>A whole-number Fury meter that fills up to a cap and is spent in one lump.</summary>
public interface IFuryMeter
{
    int Value { get; }
    int Cap { get; set; }
    int Add(int amount);
    bool TrySpend(int amount);
    void Clear();
}
