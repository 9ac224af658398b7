using System.Text.Json.Nodes;

namespace GalvaRa.Core;

// The speech recognition port: plain transcription plus optional hooks whose
// defaults do nothing.
public interface IAsrEngine : IAsyncDisposable
{
    AsrProbeResult Probe { get; }

    /// <summary>
    /// Samples are expected as 16 kHz mono floats, as the parameter name says.
    /// </summary>
    Task<string> TranscribeAsync(float[] samples16kMono, CancellationToken ct = default);

    void UseTermBoostTerms(IReadOnlyList<string> terms) { }

    bool TamLatinDisi => false;

    void UseSinglePiece(bool singlePiece) { }

    IReadOnlyList<AlfabeEvent> DrainAlfabeEvents() => [];

    PromptTokenCounts? DrainPromptCounts() => null;

    // Short dictation; by default the plain transcription.
    Task<string> TranscribeShortAsync(float[] samples16kMono, CancellationToken ct = default)
        => TranscribeAsync(samples16kMono, ct);

    /// <summary>
    /// The default ignores hints and only routes between short and plain transcription.
    /// </summary>
    Task<string> TranscribeHintedAsync(
        float[] samples16kMono, string? hints, bool shortDictation,
        CancellationToken ct = default)
        => shortDictation ? TranscribeShortAsync(samples16kMono, ct)
                          : TranscribeAsync(samples16kMono, ct);

    // outcome says why text came back unchanged.
    string RescoreWithUserWords(float[] samples16kMono, string text, string? hints, out RescoreOutcome outcome)
    {
        // The default reports no candidates and leaves the text unchanged.
        outcome = RescoreOutcome.NoCandidates;
        return text;
    }

    string RescoreExperimental(float[] samples16kMono, string text, string? hints,
                               AsrTuning tuning, bool includeHintTerms, out RescoreOutcome outcome)
    {
        // Unavailable tells callers that this engine has no experimental rescoring, as opposed to
        // having found nothing.
        outcome = RescoreOutcome.Unavailable;
        return text;
    }

    void UseTrace(AsrTrace? trace) { }

    // The effective engine and decode settings; null on engines that do not own them.
    JsonObject? DescribeSettings() => null;
}
