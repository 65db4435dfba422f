using System;

namespace Retheme.Core;

/// <summary>
/// The shared seven-rank Mastery ladder: what each rank pays in units and what it costs in
/// mastery points. Pure data and arithmetic.
/// </summary>
public static class MasteryRamp
{
    /// <summary>Per-rank payout units, index 0 = rank 1; all seven ranks sum to 7.</summary>
    public static readonly float[] Steps =
    {
        0.4375f, 0.4375f, 0.4375f, 0.4375f,   // ranks 1-4
        1.5f,                                 // rank 5
        1.75f,                                // rank 6
        2f                                    // rank 7
    };

    /// <summary>Price multiplier per rank, index 0 = rank 1.</summary>
    public static readonly float[] PriceMultipliers = { 1f, 1f, 1f, 1f, 1.5f, 2f, 2.5f };

    /// <summary>Summed payout units through rank <paramref name="ranks"/>, clamped to the
    /// ladder's length. With <paramref name="equalSteps"/>, every rank pays one unit.</summary>
    public static float Units(int ranks, bool equalSteps = false)
    {
        // Negative ranks count as none and anything past seven counts as seven; Units(5) is 4 x
        // 0.4375 + 1.5 = 3.25.
        int r = Math.Min(Math.Max(0, ranks), Steps.Length);
        // Equal steps pay the clamped rank count itself, so seven ranks still total 7.
        if (equalSteps) return r;
        float sum = 0f;
        for (int i = 0; i < r; i++) sum += Steps[i];
        return sum;
    }

    /// <summary>The Ranger's units: 0.875 per rank, capped at rank 8.</summary>
    public static float RangerUnits(int ranks)
        => Math.Max(0, Math.Min(RangerCatalog.MasteryRanksPerUpgrade, ranks)) * 0.875f;
}
