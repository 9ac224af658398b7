namespace GalvaRa.Shell.Win;

/// <summary>
/// An entry taken off the recent-dictation list, together with the monotonic stamp the removal
/// handed back.
/// </summary>
internal sealed record RemovedDictation(RecentDictationEntry Entry, long Era);

/// <summary>
/// One finished dictation, as the recent-dictation list keeps it.
/// </summary>
/// <param name="Id">A new id per capture — the menu's handle for remove.</param>
/// <param name="Text">The delivered text: what was typed, and what a copy sends.</param>
/// <param name="CapturedAt">When it was delivered. Shown as relative time.</param>
/// <param name="WordCount">Words in <paramref name="Text"/>, measured once at capture.</param>
/// <param name="GenerationId">The correction generation that produced <paramref name="Text"/>, if one ran; otherwise <see langword="null"/>.</param>
/// <param name="OriginalText">The dictation exactly as the engine produced it; null when the formatter left it untouched.</param>
/// <param name="Placement">What the destination was last observed to hold, and when that was observed.</param>
/// <param name="DeliveryText">What was actually written, when that differs from <paramref name="Text"/>; null otherwise.</param>
/// <param name="AutoStop">Why an Auto recording stopped itself, or <c>None</c>.</param>
/// <param name="Canceled">Captured by cancel, not by ending normally. Nothing was delivered.</param>
/// <param name="Unrecognized">A recording that ended with nothing recognized. Nothing was delivered.</param>
/// <param name="FirstText">The text the capture first delivered, when a later correction followed it; null otherwise.</param>
/// <param name="CorrectionPairs">The variant → canonical word pairs the correction held; null when no correction held.</param>
internal sealed record RecentDictationEntry(
    Guid Id,
    string Text,
    DateTimeOffset CapturedAt,
    int WordCount,
    Guid? GenerationId = null,
    string? OriginalText = null,
    PlacementOutcomeSummary? Placement = null,
    string? DeliveryText = null,
    DictationAutoStopReason AutoStop = DictationAutoStopReason.None,
    bool Canceled = false,
    bool Unrecognized = false,
    string? FirstText = null,
    IReadOnlyList<HistoryLearnedPair>? CorrectionPairs = null);

/// <summary>
/// One variant → canonical word pair a correction held, as the recent-dictation entry records it.
/// </summary>
internal sealed record HistoryLearnedPair(string Id, string Variant, string Canonical);
