/*
 * Carries the outcome of saving a correction sample with an optional record id, plus the stored
 * sample itself: recognized, final and corrected text alongside PCM16 audio and diagnostics.
 */
namespace GalvaRa.Shell.Win;

internal sealed record CorrectionVaultSaveResult(CorrectionVaultSaveStatus Status, Guid? RecordId = null);

internal sealed record CorrectionVaultRecord(
    int SchemaVersion,
    Guid RecordId,
    Guid GenerationId,
    DateTimeOffset CapturedUtc,
    string RawAsrText,
    string FinalText,
    string CorrectedText,
    bool RememberRequested,
    short[] AudioPcm16,
    AudioSignalDiagnostics Diagnostics,
    CorrectionPipelineSnapshot? PipelineSnapshot = null,
    string SampleKind = "correction");
