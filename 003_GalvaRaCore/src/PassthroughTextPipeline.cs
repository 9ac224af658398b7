namespace GalvaRa.Core;

// Emits `raw_transcript` verbatim except for outer-whitespace trimming.
public sealed class PassthroughTextPipeline : ITextPipeline
{
    public TextPipelineResult Process(TextPipelineRequest request)
    {
        // Both checks come before any use; a null transcript throws instead of producing an empty
        // result.
        ArgumentNullException.ThrowIfNull(request);
        ArgumentNullException.ThrowIfNull(request.RawTranscript);

        var raw = request.RawTranscript;
        var trimmed = raw.Trim();
        // Every processed stage is the same trimmed string; only RawTranscript keeps the outer
        // whitespace.
        return new TextPipelineResult(
            RawTranscript: raw,
            NfcNormalized: trimmed,
            BlindFixed: trimmed,
            PreTrim: trimmed,
            Trimmed: trimmed,
            Final: trimmed,
            Mode: request.Mode,
            TargetKind: request.TargetKind,
            TriggeredRules: [],
            LlmProposedEdit: false,
            LlmEditRejected: false,
            ProtectedTokenSetStatus: "SAFE",
            RejectedPhrases: []);
    }
}
