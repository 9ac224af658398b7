namespace GalvaRa.Shell.Win;

/// <summary>
/// Opens the local review (desktop) window and paces its background warming. One window serves the
/// whole run: closing it by hand only hides it, so its pages stay built.
/// </summary>
internal sealed partial class LocalCorrectionReviewLauncher : ICorrectionReviewLauncher, IDesktopReviewLauncher
{
    /// <summary>
    /// How long keyboard and mouse must have been left alone before the shown window warms one more
    /// part, so warming never competes with someone using it.
    /// </summary>
    internal static readonly TimeSpan RestBeforeStep = TimeSpan.FromSeconds(2);

    private readonly IQualityReviewStore _store;
    private readonly Action<string, object?> _log;
    private DesktopActions? _actions;
    private QualityReviewForm? _form;
    private System.Windows.Forms.Timer? _warm;

    internal LocalCorrectionReviewLauncher(IQualityReviewStore store, Action<string, object?> log)
    {
        _store = store;
        _log = log;
        TouchMeter.Sink = log;
        WindowFirstVisibilityMeter.Sink = log;
    }

    public bool CanReview => true;
    public bool SupportsDesktop => true;
    /// <summary>Open means shown (minimized included); a hidden warm window is not open.</summary>
    public bool IsReviewOpen => _form is { IsDisposed: false, Visible: true };
    public bool DesktopShown => IsReviewOpen;
    /// <summary>The window waits for a dictation itself, so neither dictation nor exit wait for it.</summary>
    public bool BlocksDictation => false;

    public bool TryActivateExisting()
    {
        if (!IsReviewOpen) return false;
        Reveal(_form!);
        return true;
    }

    public void Review(IWin32Window? owner)
    {
        var form = Form();
        Reveal(form);
        form.NavigateDesktop("records");
    }

    public void ConfigureDesktop(DesktopActions actions)
    {
        _actions = actions;
        if (_form is { IsDisposed: false } form) form.ConfigureDesktop(actions);
        if (_warm is not null) return;
        _warm = new System.Windows.Forms.Timer { Interval = (int)RestBeforeStep.TotalMilliseconds };
        _warm.Tick += (_, _) => WarmHidden();
        _warm.Start();
    }

    /// <summary>The hidden window opens on home: the hidden warm-up may have left it on any page.</summary>
    public void OpenDesktop(IWin32Window owner)
    {
        var form = Form();
        form.NavigateDesktop("home");
        Reveal(form);
    }

    public bool TryHandleDesktopRequest(DesktopRequest request)
    {
        if (_form is not { IsDisposed: false } form) return false;
        Reveal(form);
        if (request == DesktopRequest.Correction) form.RequestDesktopCorrection();
        else if (request != DesktopRequest.Preserve) form.NavigateDesktop(request.ToString().ToLowerInvariant());
        return true;
    }

    public void StatusChanged()
    {
        if (_form is { IsDisposed: false } form) form.ShowStatusNow();
    }

    private QualityReviewForm Form()
    {
        if (_form is { IsDisposed: false } form) return form;
        form = _form = new QualityReviewForm(_store, new QualityAudioPlayback(), log: (name, detail, data) => _log(name, new { detail, data }));
        if (_actions is not null) form.ConfigureDesktop(_actions);
        return form;
    }

    private static void Reveal(QualityReviewForm form)
    {
        if (!form.Visible) form.ShowLaidOutOnce();
        else if (form.WindowState == FormWindowState.Minimized) form.WindowState = FormWindowState.Normal;
        form.Activate();
    }

    /// <summary>One warm step per tick while the window is hidden, the user rests and no dictation runs.</summary>
    private void WarmHidden()
    {
        try
        {
            if (_form is { IsDisposed: false, Warm: true }) { _warm?.Stop(); return; }
            if (_form?.Visible == true || UserInputClock.SinceLastInput() is { } quiet && quiet < RestBeforeStep
                || _actions?.ReadState().IsDictationBusy != false) return;
            Form().WarmStep();
        }
        catch (Exception error) when (!AudioEndpointExceptionPolicy.IsCritical(error))
        {
            _warm?.Stop();
            _log("desktop_warm_failed", new { kod = error.GetType().Name });
        }
    }
}
