using System.Text.Json;
using GalvaRa.Core;

namespace GalvaRa.Shell.Win;

// Each pipeline text field (raw ASR / normalized / lexicon / itn / styled /
// output) is a separate immutable String that the CLR already owns. This
// snapshot holds references to those existing immutable instances instead of
// copying them.
//
// The record is immutable so consumers can read a final pipeline result
// without racing producer mutation.
internal sealed record CorrectionPipelineSnapshot(
    Guid GenerationId,
    string RawAsrText,
    string NormalizedText,
    string LexiconText,
    string ItnText,
    string StyledText,
    string OutputText,
    TextPipelineMode Mode,
    TextPipelineTargetKind TargetKind,
    bool FellBackToRaw,
    bool Degraded,
    string SafetyCode)
{
    internal static CorrectionPipelineSnapshot Capture(
        Guid generationId,
        string raw,
        TextPipelineResult result)
    {
        ArgumentNullException.ThrowIfNull(result);

        var snapshot = new CorrectionPipelineSnapshot(
            GenerationId: generationId,
            RawAsrText: result.Raw,
            NormalizedText: result.Normalized,
            LexiconText: result.Lexicon,
            ItnText: result.Itn,
            StyledText: result.Styled,
            OutputText: result.Output,
            Mode: result.Mode,
            TargetKind: result.TargetKind,
            FellBackToRaw: result.FellBackToRaw,
            Degraded: result.Degraded,
            SafetyCode: result.SafetyCode);

        // Output must equal result.Output, so in practice this binds the caller's raw text and
        // generation id to the result.
        if (!snapshot.IsBoundTo(generationId, raw, result.Output))
        {
            throw new ArgumentException("Correction pipeline identity is inconsistent.");
        }

        return snapshot;
    }

    /// <summary>
    /// An empty generation id never binds, even when both sides are empty, so a default Guid cannot
    /// match a default snapshot.
    /// </summary>
    internal bool IsBoundTo(Guid generationId, string raw, string final) =>
        generationId != Guid.Empty &&
        GenerationId == generationId &&
        RawAsrText is not null &&
        NormalizedText is not null &&
        LexiconText is not null &&
        ItnText is not null &&
        StyledText is not null &&
        OutputText is not null &&
        SafetyCode is not null &&
        string.Equals(RawAsrText, raw, StringComparison.Ordinal) &&
        string.Equals(OutputText, final, StringComparison.Ordinal) &&
        Enum.IsDefined(Mode) &&
        Enum.IsDefined(TargetKind);

    /// <summary>
    /// Summed as long so seven lengths near int.MaxValue cannot overflow; SafetyCode counts too,
    /// and every field must be non-null, which IsBoundTo checks.
    /// </summary>
    internal long TextCodeUnits =>
        (long)RawAsrText.Length +
        NormalizedText.Length +
        LexiconText.Length +
        ItnText.Length +
        StyledText.Length +
        OutputText.Length +
        SafetyCode.Length;

    // Structural validation of a snapshot object: every member must be known,
    // appear once and carry the expected value kind, and all twelve members
    // must be present.
    internal static bool HasCompleteJsonStructure(
        ref Utf8JsonReader reader)
    {
        if (reader.TokenType != JsonTokenType.StartObject)
            return false;
        // ParseValue consumes the whole object, leaving the reader on its EndObject token even
        // when validation later fails.
        using var doc = JsonDocument.ParseValue(ref reader);
        var seen = new HashSet<string>(StringComparer.Ordinal);
        foreach (var property in doc.RootElement.EnumerateObject())
        {
            // A repeated member name fails here, so the last duplicate cannot silently override an
            // earlier value.
            if (!seen.Add(property.Name)) return false;
            bool ok = property.Name switch
            {
                "GenerationId" => property.Value.ValueKind == JsonValueKind.String &&
                                  property.Value.TryGetGuid(out _),
                "RawAsrText" or "NormalizedText" or "LexiconText" or
                "ItnText" or "StyledText" or "OutputText" or "SafetyCode" =>
                    property.Value.ValueKind == JsonValueKind.String,
                "Mode" or "TargetKind" => property.Value.ValueKind == JsonValueKind.Number &&
                                          property.Value.TryGetInt32(out _),
                "FellBackToRaw" or "Degraded" =>
                    property.Value.ValueKind is JsonValueKind.True or JsonValueKind.False,
                _ => false,
            };
            if (!ok) return false;
        }
        // Duplicates and unknown names were already rejected, so a count of twelve means every
        // expected member appeared exactly once.
        return seen.Count == 12;
    }
}
