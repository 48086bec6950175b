/*
 * Sums progress over a series of child operations numbered by rising generation: finished children
 * build up in _completed, the active child's sample sits in _current, and Measurement adds the
 * two. BeginChild must come before Update for a generation. Once a child is left unfinished or
 * completes with a null sample, the total is null for good.
 */
namespace TypistCore;

internal sealed class FastProgressAccumulator
{
    private int _lastGeneration;
    private int? _currentGeneration;
    private FastProgressMeasurement? _completed = FastProgressMeasurement.Zero;
    private FastProgressMeasurement? _current = FastProgressMeasurement.Zero;

    internal FastProgressMeasurement? Measurement =>
        _currentGeneration.HasValue
            ? FastProgressMeasurement.Add(_completed, _current)
            : _completed;

    internal void BeginChild(int generation)
    {
        // Old or repeated generations are ignored, so a late call from an earlier child cannot
        // restart progress.
        if (generation <= _lastGeneration)
        {
            return;
        }

        if (_currentGeneration.HasValue)
        {
            _completed = null;
        }

        _lastGeneration = generation;
        _currentGeneration = generation;
        _current = FastProgressMeasurement.Zero;
    }

    internal FastProgressMeasurement? Update(FastProgressMeasurement? sample, int generation, bool completed)
    {
        if (_currentGeneration != generation)
        {
            return Measurement;
        }

        _current = sample;
        FastProgressMeasurement? measurement = Measurement;
        if (completed)
        {
            // Example: completed (100, 10 s) plus a final sample (20, 2 s) becomes completed (120,
            // 12 s).
            _completed = measurement;
            _current = FastProgressMeasurement.Zero;
            _currentGeneration = null;
        }

        return measurement;
    }
}
