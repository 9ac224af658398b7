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
        // Every processed stage is the same trimmed string; only Raw keeps the outer
        // whitespace.
        return new TextPipelineResult(
            Raw: raw,
            Normalized: trimmed,
            Lexicon: trimmed,
            Itn: trimmed,
            Styled: trimmed,
            Output: trimmed,
            Mode: request.Mode,
            TargetKind: request.TargetKind,
            AppliedRules: [],
            FellBackToRaw: false,
            Degraded: false,
            SafetyCode: "SAFE",
            SafetyRiskCodes: []);
    }
}
