/*
 * Raw transcript input for the text pipeline; mode defaults to Raw and target kind to Unknown.
 */
namespace GalvaRa.Core;

public sealed record TextPipelineRequest(
    string RawTranscript,
    TextPipelineMode Mode = TextPipelineMode.Raw,
    TextPipelineTargetKind TargetKind = TextPipelineTargetKind.Unknown);
