namespace GalvaRa.Core;

public enum SpeechGateDecision
{
    SpeechDetected = 0,
    NoSpeech = 1
}

/// <summary>
/// Implementations own native resources and must be disposed asynchronously; callers pass 16 kHz
/// mono float samples.
/// </summary>
public interface IAudioSpeechGate : IAsyncDisposable
{
    ValueTask<SpeechGateObservation> InspectAsync(ReadOnlyMemory<float> samples16kMono, CancellationToken cancellationToken = default);
}
