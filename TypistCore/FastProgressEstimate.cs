/*
 * Holds a progress sample of posted units and active seconds, adds samples with checks, and turns
 * a sample into a rate and an estimated time to finish.
 */
namespace TypistCore;

public sealed record FastProgressMeasurement(long PostedUnits, double ActiveSeconds)
{
    internal static readonly FastProgressMeasurement Zero = new(0L, 0d);

    internal bool IsValid => PostedUnits >= 0L && double.IsFinite(ActiveSeconds) && ActiveSeconds >= 0d;

    internal static FastProgressMeasurement? Add(FastProgressMeasurement? left, FastProgressMeasurement? right)
    {
        // Null or invalid inputs and unit overflow give null, so one unknown sample makes every
        // sum that contains it unknown.
        if (left is null || right is null || !left.IsValid || !right.IsValid ||
            left.PostedUnits > long.MaxValue - right.PostedUnits)
        {
            return null;
        }

        double activeSeconds = left.ActiveSeconds + right.ActiveSeconds;
        return double.IsFinite(activeSeconds)
            ? new FastProgressMeasurement(left.PostedUnits + right.PostedUnits, activeSeconds)
            : null;
    }
}

internal readonly record struct FastProgressEstimate
{
    internal FastProgressEstimate(FastProgressMeasurement? sample, int remaining)
    {
        double? unitsPerSecond = null;
        if (sample is not null && sample.IsValid && sample.PostedUnits > 0L && sample.ActiveSeconds >= 1d)
        {
            double rate = sample.PostedUnits / sample.ActiveSeconds;
            if (double.IsFinite(rate) && rate > 0d)
            {
                unitsPerSecond = rate;
            }
        }

        UnitsPerSecond = unitsPerSecond;

        // Without a rate, the lifted division gives null, while nothing remaining gives 0.
        // Example: 120 units in 12 s is 10 units/s, so 50 remaining gives an ETA of 5 s.
        double? etaSeconds = remaining > 0 ? remaining / unitsPerSecond : 0d;
        EtaSeconds = etaSeconds is double eta && double.IsFinite(eta) ? eta : null;
    }

    internal double? UnitsPerSecond { get; }

    internal double? EtaSeconds { get; }
}
