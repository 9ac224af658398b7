namespace GalvaRa.Shell.Win;

/// <summary>What was known about a dictation when its processing timed out.</summary>
internal sealed record ProcessingTimeoutReport(long AudioMs, int Pieces, bool PieceFailed, string Backend, long? GateWaitMs, long BudgetMs, bool TranscriptReady = false);
