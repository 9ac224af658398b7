namespace GalvaRa.Shell.Win;

/// <summary>Per-stage wall clocks of one dictation, with the backend, piece count, tail and budget it ran under.</summary>
internal sealed record DictationStageTimings(double WaitMs, double AsrMs, double TextMs, double NumbersMs, double TermMs)
{
    /// <summary>
    /// Init-only and outside the constructor, so it stays null unless set; Pieces, TailMs and
    /// BudgetMs likewise default to zero.
    /// </summary>
    public string Backend { get; init; }

    public int Pieces { get; init; }

    public long TailMs { get; init; }

    public long BudgetMs { get; init; }
}
