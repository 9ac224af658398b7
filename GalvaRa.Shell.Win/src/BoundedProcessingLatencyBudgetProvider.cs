/*
 * Learns a processing-time budget for each audio length. ObserveVerified records stop-to-verified
 * times into a rolling queue for each length class, and TakingLongerAfter returns the 95th
 * percentile of that queue. Both methods share the dictionary under a single lock. The 5 s
 * pre-calibration budget is returned until a class holds 20 samples, and also for lengths that
 * fall outside every class.
 */
namespace GalvaRa.Shell.Win;

/// <summary>Boyut sınıfı (2/5/15/40 s) başına ses bitimi→doğrulama arası örnekler (en çok 64);
/// alt sınır (20 örnek) altında 5 s bütçeye düşer.</summary>
internal sealed class BoundedProcessingLatencyBudgetProvider : IProcessingLatencyBudgetProvider
{
    private const int MinimumSamples = 20;
    private const int MaximumSamples = 64;
    private readonly object _sync = new();
    private readonly Dictionary<int, Queue<TimeSpan>> _samples = new();

    public TimeSpan TakingLongerAfter(double audioSeconds)
    {
        var bucket = DurationClass(audioSeconds);
        if (bucket is null)
            return OverlayTimePolicy.TakingLongerBeforeCalibration;
        lock (_sync)
        {
            if (!_samples.TryGetValue(bucket.Value, out var values) || values.Count < MinimumSamples)
                return OverlayTimePolicy.TakingLongerBeforeCalibration;
            var ordered = values.Order().ToArray();
            // Nearest-rank 95th percentile: with 20 samples, ceil(19) - 1 = 18, the 19th smallest;
            // with 64, ceil(60.8) - 1 = 60, the 61st smallest.
            var index = Math.Clamp((int)Math.Ceiling(ordered.Length * 0.95) - 1, 0, ordered.Length - 1);
            return ordered[index];
        }
    }

    public void ObserveVerified(double audioSeconds, TimeSpan stopToVerified)
    {
        var bucket = DurationClass(audioSeconds);
        // Zero or negative durations are discarded, so they never pull the percentile down.
        if (bucket is null || stopToVerified <= TimeSpan.Zero) return;
        lock (_sync)
        {
            if (!_samples.TryGetValue(bucket.Value, out var values))
                _samples[bucket.Value] = values = new Queue<TimeSpan>(MaximumSamples);
            // Drops the oldest sample first, so each queue keeps at most the latest 64.
            if (values.Count == MaximumSamples) values.Dequeue();
            values.Enqueue(stopToVerified);
        }
    }

    private static int? DurationClass(double audioSeconds)
    {
        // NaN, infinities, negatives and lengths over 40 s get no class, so they are neither
        // recorded nor calibrated.
        if (!double.IsFinite(audioSeconds) || audioSeconds < 0) return null;
        if (audioSeconds <= 2) return 2;
        if (audioSeconds <= 5) return 5;
        if (audioSeconds <= 15) return 15;
        if (audioSeconds <= 40) return 40;
        return null;
    }
}
