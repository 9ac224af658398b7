/*
 * Holds the pipeline's string at each named stage through to Output, with the applied rule names,
 * fallback and degraded flags, and safety codes.
 */
using System.Collections.Generic;

namespace GalvaRa.Core;

public sealed record TextPipelineResult(
    string Raw,
    string Normalized,
    string Lexicon,
    string Itn,
    string Styled,
    string Output,
    TextPipelineMode Mode,
    TextPipelineTargetKind TargetKind,
    IReadOnlyList<string> AppliedRules,
    bool FellBackToRaw,
    bool Degraded,
    string SafetyCode,
    IReadOnlyList<string> SafetyRiskCodes);
