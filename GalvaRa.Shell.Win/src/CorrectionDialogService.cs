/*
 * Opens a modal correction form set up for plain, daily or history editing. It returns the form's
 * edit result only when the dialog closes with OK, and null otherwise. Each call creates its own
 * form, shows it through the injected modal host and disposes it on return; the result is read
 * while the form still exists.
 */
namespace GalvaRa.Shell.Win;

internal sealed class CorrectionDialogService : ICommittingDailyCorrectionDialogService, IDailyCorrectionDialogService, ICorrectionDialogService, IHistoryCorrectionDialogService
{
    private readonly ICorrectionDialogModalHost _modalHost;
    /// <summary>
    /// These flags are fixed at construction. The daily path ignores _enableUnchangedSamples, and
    /// the history path ignores both flags.
    /// </summary>
    private readonly bool _enableTermLearning;
    private readonly bool _enableUnchangedSamples;

    internal CorrectionDialogService()
        : this(new WinFormsCorrectionDialogModalHost())
    {
    }

    internal CorrectionDialogService(
        ICorrectionDialogModalHost modalHost,
        bool enableTermLearning = false,
        bool enableUnchangedSamples = false)
    {
        _modalHost = modalHost ?? throw new ArgumentNullException(nameof(modalHost));
        _enableTermLearning = enableTermLearning;
        _enableUnchangedSamples = enableUnchangedSamples;
    }

    public CorrectionEditResult? Edit(IWin32Window owner, string initialText)
    {
        ArgumentNullException.ThrowIfNull(owner);
        ArgumentNullException.ThrowIfNull(initialText);

        using var form = new CorrectionDialogForm(
            initialText,
            _enableTermLearning,
            _enableUnchangedSamples);
        return _modalHost.Show(form, owner) == DialogResult.OK
            ? form.EditResult
            : null;
    }

    /// <summary>
    /// This overload runs daily editing with a null commit callback passed to the form.
    /// </summary>
    public CorrectionEditResult? EditDaily(
        IWin32Window owner,
        string initialText,
        bool qualitySampleAvailable) =>
        EditDaily(owner, initialText, qualitySampleAvailable, null);

    public CorrectionEditResult? EditDaily(
        IWin32Window owner,
        string initialText,
        bool qualitySampleAvailable,
        Func<CorrectionEditResult, string?>? tryCommit)
    {
        ArgumentNullException.ThrowIfNull(owner);
        ArgumentNullException.ThrowIfNull(initialText);

        // Unchanged samples are always off here, whatever the service was built with. tryCommit,
        // which may be null, is passed straight to the form.
        using var form = new CorrectionDialogForm(
            initialText,
            _enableTermLearning,
            enableUnchangedSamples: false,
            dailyCorrection: true,
            qualitySampleAvailable,
            tryCommit);
        return _modalHost.Show(form, owner) == DialogResult.OK
            ? form.EditResult
            : null;
    }

    public CorrectionEditResult? EditHistory(
        IWin32Window owner,
        string initialText,
        Func<string, HistoryLearningChoice> propose,
        Func<CorrectionEditResult, string?> commit)
    {
        // Term learning is forced on and quality sampling is off. commit is passed as the form's
        // daily commit callback and propose as its history proposal.
        using var form = new CorrectionDialogForm(
            initialText,
            enableTermLearning: true,
            enableUnchangedSamples: false,
            dailyCorrection: true,
            qualitySampleAvailable: false,
            tryDailyCommit: commit,
            historyProposal: propose);

        return _modalHost.Show(form, owner) == DialogResult.OK
            ? form.EditResult
            : null;
    }
}
