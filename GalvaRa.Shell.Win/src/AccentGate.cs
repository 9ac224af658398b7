namespace GalvaRa.Shell.Win;

// Aksan olayını yalnız kesin bir başlangıçta ve kurulmuş kapıda bir kez geçirir.
internal sealed class AccentGate
{
    /// <summary>
    /// Both accent checks use the same time base: with a gap of one third, events at 0.0 and 0.30
    /// give a gap of 0.30, so the second is refused.
    /// </summary>
    internal const double MinimumGapSeconds = 1.0 / 3.0;

    internal const double Threshold = 0.30;

    private double _lastAt = double.NegativeInfinity;
    // Bir aksan olayı kapıyı BİR KEZ açar; başlangıç düşünce yeniden kurulur.
    private bool _armed = true;

    internal void Reset()
    {
        _lastAt = double.NegativeInfinity;
        _armed = true;
    }

    internal bool Fire(double onset, double now)
    {
        // An onset below 0.15 counts as a release and rearms the gate. An onset between 0.15 and
        // the 0.30 threshold leaves the armed state unchanged.
        if (onset < 0.15)
        {
            _armed = true;
        }

        if (!_armed || onset < Threshold
            || now - _lastAt < MinimumGapSeconds)
        {
            return false;
        }

        _armed = false;
        _lastAt = now;
        return true;
    }
}
