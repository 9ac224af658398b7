namespace GalvaRa.Shell.Win;

/// When the display is told about new audio: inside the display clock's
/// frames, paced by the level stream's own time, never more than a fixed
/// number of samples per frame. Asking "is a sample ready?" on every frame
/// instead misses some frames and doubles up on others, which reads as a
/// stutter.
internal sealed class OverlayFlowSteps
{
    internal const double Step = 1.0 / 60.0;
    internal const int MostPerFrame = 8;
    private double _pushed;
    private float _last;

    internal void Reset()
    {
        _pushed = 0d;
        _last = 0f;
    }

    /// Pushes every sample due by `flow`, spreading the level evenly across
    /// them. Returns how many were pushed; a large backlog is capped rather
    /// than pushed all at once.
    internal int Push(List<float> history, double flow, float level,
        bool still = false, List<float>? presence = null)
    {
        if (!double.IsFinite(flow)) return 0;
        if (still)
        {
            // Still mode pushes exactly one sample and moves the mark to flow, so no backlog
            // builds up while still.
            _pushed = flow;
            Add(history, level, presence);
            return 1;
        }
        var owed = flow - _pushed;
        // The 1e-9 absorbs rounding, so owed 0.05 s counts as 3 steps, not 2.
        var count = (int)Math.Floor((owed + 1e-9) / Step);
        if (count <= 0) return 0;
        if (count > MostPerFrame)
        {
            // A capped backlog is dropped, keeping only the leftover part of a step: owed 0.2 s is
            // 12 steps, of which 8 are pushed and 4 discarded.
            _pushed = flow - Math.Max(0d, owed - count * Step);
            count = MostPerFrame;
        }
        else _pushed += count * Step;
        var previous = _last;
        for (var index = 1; index <= count; index++)
            Add(history, previous + (level - previous) * index / count, presence);
        return count;
    }

    /// How far through the next sample the clock has got, from 0 to 1.
    internal double Fraction(double flow)
        => double.IsFinite(flow) ? Math.Clamp((flow - _pushed) / Step, 0d, 1d) : 0d;

    private void Add(List<float> history, float value, List<float>? presence)
    {
        _last = value;
        // History is a fixed-length window. When it is empty nothing shifts, but _last still
        // moves.
        if (history.Count == 0) return;
        history.RemoveAt(0);
        history.Add(value);
        if (presence is not { Count: > 0 }) return;
        presence.RemoveAt(0);
        presence.Add(1f);
    }
}
