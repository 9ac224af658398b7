/*
 * Defines value types for dictation sessions: voice-activity settings that describe themselves as
 * JSON, a generation identity pairing a random id with a sequence number, and a completion record.
 */
namespace GalvaRa.Core;

public sealed record VadOptions(
    float Threshold,
    int Threads,
    int SpeechPadMs,
    int SamplesOverlapMs,
    int? MinSpeechMs = null,
    int? MinSilenceMs = null,
    int? MaxSpeechMs = null)
{
    /// <summary>
    /// Threshold is rounded to four decimals, and each optional duration becomes a key only when
    /// set.
    /// </summary>
    public System.Text.Json.Nodes.JsonObject Describe()
    {
        var json = new System.Text.Json.Nodes.JsonObject
        {
            ["threshold"] = Math.Round(Threshold, 4),
            ["threads"] = Threads,
            ["speech_pad_ms"] = SpeechPadMs,
            ["samples_overlap_ms"] = SamplesOverlapMs
        };
        if (MinSpeechMs is { } minSpeech) json["min_speech_ms"] = minSpeech;
        if (MinSilenceMs is { } minSilence) json["min_silence_ms"] = minSilence;
        if (MaxSpeechMs is { } maxSpeech) json["max_speech_ms"] = maxSpeech;
        return json;
    }
}

public readonly record struct DictationGeneration(Guid Id, long Sequence)
{
    /// <summary>
    /// Each call draws a new Guid, so two generations with equal sequence numbers still differ.
    /// </summary>
    public static DictationGeneration Create(long sequence) => new(Guid.NewGuid(), sequence);
}

public sealed record DictationCompletion(
    DictationCompletionKind Kind,
    DictationGeneration? Generation,
    string? ErrorCode = null)
{
    /// <summary>A stop that a cancel queued ahead of it made pointless; it names no generation.</summary>
    public static DictationCompletion Superseded() => new(DictationCompletionKind.Ignored, null);
}
