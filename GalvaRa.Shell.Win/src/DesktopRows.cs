namespace GalvaRa.Shell.Win;

/// <summary>The one daily correction that can be undone: the text before it and the text it saved.</summary>
internal sealed record DailyUndo(DailyCorrectionText Before, DailyCorrectionText After);

/// <summary>A home-page row of the recent list; the owner-drawn list paints the entry itself.</summary>
internal sealed record RecentListItem(RecentDictationEntry Entry)
{
    public override string ToString() => RecentDictationLabel.For(Entry);
}

/// <summary>A row of the saved-records list; its text is what the plain list paints.</summary>
internal abstract record RecordRow;

/// <summary>One saved voice sample with a correction, named by its record id.</summary>
internal sealed record QualityReviewEntry(Guid Id, DateTimeOffset SavedUtc) : RecordRow
{
    public override string ToString() =>
        SavedUtc.ToLocalTime().ToString("dd MMMM · HH:mm:ss") + "   " + Id.ToString("N")[..6];
}

/// <summary>
/// A kept dictation as the history file holds it: no placement, no delivery details, only what the
/// list needs after a restart. Order keeps the user's order among equal times, highest first.
/// </summary>
internal sealed record StoredDictation(
    Guid Id,
    string Text,
    DateTimeOffset At,
    bool Unrecognized = false,
    string? FirstText = null,
    IReadOnlyList<HistoryLearnedPair>? CorrectionPairs = null)
{
    public long Order { get; init; }
}
