/*
 * Defines a correction entry's text snapshot, the contract for reading it and trying to save a
 * corrected version, and a record pairing before/after snapshots with a variant and its canonical
 * term.
 */
namespace GalvaRa.Shell.Win;

/// <summary>
/// GenerationId and OriginalText are optional and default to null when not supplied.
/// </summary>
internal sealed record DailyCorrectionText(
    Guid EntryId,
    string Text,
    Guid? GenerationId = null,
    string? OriginalText = null);

internal interface ICorrectionTextTarget
{
    DailyCorrectionText Read();
    bool TrySave(DailyCorrectionText expected, string correctedText);

    CorrectionRecoveryOutcome RecoveryOutcome => CorrectionRecoveryOutcome.NotBackedUp;
}

internal sealed record DailyTermProposal(
    DailyCorrectionText Before,
    DailyCorrectionText After,
    string Variant,
    string Canonical);
