namespace GalvaRa.Shell.Win;

/// <summary>
/// Console fields stay null for non-console engines; Evidence treats null ConsolePath or DrainMs as
/// unconfirmed.
/// </summary>
internal sealed record BackgroundWriteReport(
    TargetEngine Engine,
    BackgroundWriteResult Result,
    int Characters,
    int Milliseconds,
    bool SameProgram,
    string? ConsoleMode = null,
    ConsolePath? ConsolePath = null,
    long? DrainMs = null,
    bool? Flushed = null)
{
    internal string? TargetSource { get; init; }

    internal string? Unwritable { get; init; }

    internal TerminalShellResolution? Terminal { get; init; }

    /// <summary>Failed console-read cause; `Unwritable` remains the outcome's stable name.</summary>
    internal ConsoleFailure? ConsoleFailure { get; init; }

    /// <summary>
    /// Highest contract-safe observable level. Engine paths may remain unknown even when a public
    /// raw-input attempt was made, so this never upgrades a missing engine path to input delivery.
    /// </summary>
    internal DeliveryEvidence Evidence =>
        Result == BackgroundWriteResult.Written
            ? Engine switch
            {
                TargetEngine.Word or TargetEngine.Excel => DeliveryEvidence.ObjectAcknowledged,
                TargetEngine.Edit => DeliveryEvidence.MessageAcknowledged,
                TargetEngine.Console or TargetEngine.Terminal => ConsolePath switch
                {
                    Shell.Win.ConsolePath.Line when DrainMs is >= 0 && Flushed == false => DeliveryEvidence.InputConsumed,
                    Shell.Win.ConsolePath.Line or Shell.Win.ConsolePath.Paste => DeliveryEvidence.QueuedOnly,
                    _ => DeliveryEvidence.NotEstablished
                },
                TargetEngine.Scintilla or TargetEngine.Chromium or TargetEngine.WebView2 or
                TargetEngine.Java or TargetEngine.Qt or TargetEngine.CharWindow => DeliveryEvidence.QueuedOnly,
                _ => DeliveryEvidence.NotEstablished
            }
            : Result == BackgroundWriteResult.Partial && Engine is TargetEngine.Chromium or TargetEngine.WebView2
                ? DeliveryEvidence.InputAccepted
                : DeliveryEvidence.NotEstablished;
}
