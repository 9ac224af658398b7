/*
 * Defines an asynchronous contract that inspects float samples and returns an observation wrapping
 * a decision, plus a shared singleton gate that always reports speech.
 */
namespace GalvaRa.Core;

public enum SpeechGateDecision
{
    SpeechDetected = 0,
    NoSpeech = 1,
    /// <summary>
    /// NotSpeech and Skip are aliases of NoSpeech, so only two distinct values exist;
    /// default(SpeechGateDecision) is SpeechDetected.
    /// </summary>
    NotSpeech = NoSpeech,
    Skip = NoSpeech
}

public interface IAudioSpeechGate : IAsyncDisposable
{
    ValueTask<SpeechGateObservation> InspectAsync(ReadOnlyMemory<float> samples16kMono, CancellationToken cancellationToken = default);
}

public sealed record SpeechGateObservation(SpeechGateDecision Decision);

/// <summary>The gate used when no detector is configured: every recording counts as speech.</summary>
public sealed class PassThroughAudioSpeechGate : IAudioSpeechGate
{
    public static PassThroughAudioSpeechGate Instance { get; } = new();

    private PassThroughAudioSpeechGate() { }

    public ValueTask<SpeechGateObservation> InspectAsync(ReadOnlyMemory<float> samples16kMono, CancellationToken cancellationToken = default) =>
        ValueTask.FromResult(new SpeechGateObservation(SpeechGateDecision.SpeechDetected));

    public ValueTask DisposeAsync() => ValueTask.CompletedTask;
}
