namespace GalvaRa.Shell.Win;

/// <summary>
/// What keeping the clipboard did: its outcome, the format count, the bytes, the timings and a receipt.
/// </summary>
internal sealed record ClipboardKeepReport(
    ClipboardKeepOutcome Outcome,
    int Formats,
    long Bytes,
    int CaptureMilliseconds,
    int RestoreDelayMilliseconds,
    string Receipt = "",
    int ReadMilliseconds = -1);
