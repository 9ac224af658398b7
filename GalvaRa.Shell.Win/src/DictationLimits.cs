namespace GalvaRa.Shell.Win;

// The product's dictation limits.
// Recording: 1200 seconds hard. Silence: 60 seconds.
// Warning announces when 60 seconds remain.
internal static class DictationLimits
{
    internal static readonly TimeSpan Recording = TimeSpan.FromSeconds(1200);
    internal static readonly TimeSpan Silence = TimeSpan.FromSeconds(60);
    /// <summary>
    /// Given the 1200 s limit, the warning comes at 1140 s.
    /// </summary>
    internal static readonly TimeSpan Warning = TimeSpan.FromMinutes(1);

    // The loudest deliberate whisper a calm room produces, on the −1..1
    // per-sample peak scale. A crossing that small is breath, fan, or
    // keyboard noise — below it a dictation is considered unspoken.
    internal const float SilencePeak = 0.01f;
}

// Judges silence from peaks alone, so every audio path shares one rule:
// anything that could have been speech resets the counting, anything that
// cannot is silence.
//
// The threshold adapts to the room. A quiet microphone may idle far below
// SilencePeak, so while nothing at or above LoudPeak has been heard, a
// crossing clearly above the room's own noise floor also counts as speech.
// Once something that loud has been heard, only SilencePeak counts.
internal sealed class SilenceTracker
{
    internal const float LoudPeak = 0.04f;
    internal const float NoiseFloorMin = 0.0003f;

    private float _loudest;
    private float _quietest = float.MaxValue;

    /// <summary>
    /// Must be called for every peak in order, because the loudest and quietest peaks so far change
    /// how later peaks are judged.
    /// </summary>
    internal bool IsSound(float peak)
    {
        if (peak > _loudest)
        {
            _loudest = peak;
        }
        if (peak < _quietest)
        {
            _quietest = peak;
        }

        if (peak >= DictationLimits.SilencePeak)
        {
            return true;
        }

        // For example, with a quietest peak of 0.001 and nothing loud heard yet, a peak of 0.004
        // counts as sound; the floor is never taken below 0.0003, so the smallest such threshold
        // is 0.0012.
        return _loudest < LoudPeak &&
            peak >= Math.Max(_quietest, NoiseFloorMin) * 4f;
    }
}
