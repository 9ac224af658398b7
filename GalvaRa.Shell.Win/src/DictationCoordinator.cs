/*
 * Defines the data that starts a dictation and the validated options that govern its timeouts,
 * minimum audio length, silence stop and cancel handling.
 */
namespace GalvaRa.Shell.Win;

internal readonly record struct DictationStartRequest(
    Guid CorrelationId,
    long PhysicalHookTimestamp,
    long UiAcceptedTimestamp,
    IDictationLatencyTrace Trace);

internal sealed class DictationCoordinatorOptions
{
    internal TimeProvider Clock { get; init; } = TimeProvider.System;

    /// <summary>
    /// Non-positive timeouts throw, and so does a minimum that is negative, NaN or infinite. A null
    /// recording timeout becomes the product recording limit.
    /// </summary>
    public DictationCoordinatorOptions(
        TimeSpan processingTimeout,
        double minimumAudioSeconds = 0.3,
        TimeSpan? recordingTimeout = null)
    {
        if (processingTimeout <= TimeSpan.Zero)
        {
            throw new ArgumentOutOfRangeException(nameof(processingTimeout));
        }
        var recording = recordingTimeout ?? DictationLimits.Recording;
        if (recording <= TimeSpan.Zero)
        {
            throw new ArgumentOutOfRangeException(nameof(recordingTimeout));
        }
        if (!double.IsFinite(minimumAudioSeconds) || minimumAudioSeconds < 0) {
            throw new ArgumentOutOfRangeException(nameof(minimumAudioSeconds));
        }
        ProcessingTimeout = processingTimeout;
        RecordingTimeout = recording;
        MinimumAudioSeconds = minimumAudioSeconds;
    }

    public TimeSpan ProcessingTimeout { get; }
    public TimeSpan RecordingTimeout { get; }
    public double MinimumAudioSeconds { get; }
    public TimeSpan? PreTranscriptionPoll { get; init; }

    /// <summary>
    /// Each read builds a new instance with a two-minute processing timeout. With a 0.2 s
    /// post-roll, for example, the minimum audio is 0.5 s.
    /// </summary>
    public static DictationCoordinatorOptions Production =>
        CreateProduction(MicCaptureTiming.EffectivePostRoll);

    // The minimum audio includes the post-roll the capture path appends.
    internal static DictationCoordinatorOptions CreateProduction(
        TimeSpan postRoll) =>
        new(
            TimeSpan.FromMinutes(2),
            0.3 + postRoll.TotalSeconds,
            DictationLimits.Recording)
        {
            SilenceAutoStop = DictationLimits.Silence,
            KeepCanceledText = true
        };

    /// <summary>
    /// Null unless it is set; the production options set it to the 60-second silence limit.
    /// </summary>
    public TimeSpan? SilenceAutoStop { get; init; }
    public bool KeepCanceledText { get; init; }
}
