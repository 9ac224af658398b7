/*
 * Defines the overlay owner contract and the factory that builds the production owner. Every owner
 * member has a default that returns false or ignores event handlers, so an implementation
 * overrides only what it supports. The factory holds four creation delegates; its parameterless
 * constructor wires in the Windows implementations and a state machine that reads the user-input
 * clock. Create builds the input-desktop gate, then the view, timer and state machine, and passes
 * them to a DictationOverlayController. If part of that sequence fails, whatever was already built
 * is disposed before the failure is rethrown.
 */
namespace GalvaRa.Shell.Win;

internal interface IProductionOverlayOwner : IDisposable
{
    /// <summary>
    /// The default add and remove discard handlers, so an owner that does not override this event
    /// never raises first-render notifications.
    /// </summary>
    event Action<OverlayRenderReceipt>? FirstRendered
    {
        add { }
        remove { }
    }

    bool TryAcknowledgeStart(OverlayStartAcknowledgement acknowledgement) => false;
    bool TryAcknowledgeStop(GalvaRa.Core.DictationGeneration generation, long acceptedTimestamp) => false;
    bool TryAcknowledgeCancel(GalvaRa.Core.DictationGeneration generation, long acceptedTimestamp) => false;
    bool TryWithdrawCancel(GalvaRa.Core.DictationGeneration generation, long nowTimestamp) => false;
    bool TryQueueNotice(DictationOverlayNoticeReason reason, long nowTimestamp) => false;
    bool TryQueueNotice(DictationOverlayNoticeReason reason, long nowTimestamp, Action shown) => false;
    bool TryShowNotice(DictationOverlayNoticeReason reason, long acceptedTimestamp) => false;
    bool TryEndNotice(DictationOverlayNoticeReason reason) => false;
    bool ShowsNotice(DictationOverlayNoticeReason reason) => false;
    bool TryShowTarget(OverlayTarget target) => false;
    bool TryNudge() => false;
}

internal sealed class DefaultProductionOverlayControllerFactory : IProductionOverlayControllerFactory
{
    private readonly Func<IOverlayInputDesktopGate> _inputDesktopGateFactory;
    private readonly Func<IDictationOverlayView> _viewFactory;
    private readonly Func<IOverlayRefreshTimer> _timerFactory;
    private readonly Func<DictationOverlayStateMachine> _stateMachineFactory;
    /// <summary>
    /// Each delegate creates a new instance per call, so each owner gets its own gate, view, timer
    /// and state machine.
    /// </summary>
    internal DefaultProductionOverlayControllerFactory()
        : this(
            () => new WindowsOverlayInputDesktopGate(),
            () => new NoActivateOverlayForm(),
            () => new WinFormsOverlayRefreshTimer(),
            () => new DictationOverlayStateMachine(
                sinceLastInput: UserInputClock.SinceLastInput))
    {
    }

    internal DefaultProductionOverlayControllerFactory(
        Func<IOverlayInputDesktopGate> inputDesktopGateFactory,
        Func<IDictationOverlayView> viewFactory,
        Func<IOverlayRefreshTimer> timerFactory,
        Func<DictationOverlayStateMachine> stateMachineFactory)
    {
        _inputDesktopGateFactory = inputDesktopGateFactory
            ?? throw new ArgumentNullException(nameof(inputDesktopGateFactory));
        _viewFactory = viewFactory
            ?? throw new ArgumentNullException(nameof(viewFactory));
        _timerFactory = timerFactory
            ?? throw new ArgumentNullException(nameof(timerFactory));
        _stateMachineFactory = stateMachineFactory
            ?? throw new ArgumentNullException(nameof(stateMachineFactory));
    }
    public IProductionOverlayOwner Create(
        IDictationOverlayLifecycleSource lifecycle,
        IOverlayPendingProjectionSource pending,
        OverlayMetricMailbox mailbox,
        OverlaySecurityFuse securityFuse)
    {
        ArgumentNullException.ThrowIfNull(lifecycle);
        ArgumentNullException.ThrowIfNull(pending);
        ArgumentNullException.ThrowIfNull(mailbox);
        ArgumentNullException.ThrowIfNull(securityFuse);

        // The gate is created outside the try block, so a null result throws before any view or
        // timer exists and there is nothing to roll back.
        IOverlayInputDesktopGate inputDesktopGate = _inputDesktopGateFactory()
            ?? throw new InvalidOperationException("OVERLAY_GATE_FACTORY_RETURNED_NULL");
        IDictationOverlayView? view = null;
        IOverlayRefreshTimer? timer = null;
        var committed = false;
        try
        {
            view = _viewFactory() ?? throw new InvalidOperationException("OVERLAY_VIEW_FACTORY_RETURNED_NULL");
            timer = _timerFactory() ?? throw new InvalidOperationException("OVERLAY_TIMER_FACTORY_RETURNED_NULL");
            DictationOverlayStateMachine stateMachine = _stateMachineFactory()
                ?? throw new InvalidOperationException("OVERLAY_STATE_MACHINE_FACTORY_RETURNED_NULL");
            // Set only once every part exists. A failure from the controller constructor after
            // this point is rethrown unchanged, without rollback.
            committed = true;
            return new DictationOverlayController(
                lifecycle,
                pending,
                mailbox,
                stateMachine,
                inputDesktopGate,
                securityFuse,
                view,
                timer);
        }
        catch (Exception exception)
        {
            if (committed)
                throw;
            // Example: the view factory throws, so timer and view are both null, the list holds
            // one failure, and the original exception is rethrown. Example: the timer factory
            // returns null and view.Dispose then throws, so two failures produce an
            // AggregateException.
            List<Exception> failures = [exception];
            // Disposes in reverse creation order, timer before view, and skips any part that was
            // never created.
            CaptureCleanup(failures, timer is null ? null : timer.Dispose);
            CaptureCleanup(failures, view is null ? null : view.Dispose);
            ThrowFailures(failures);
            throw;
        }
    }

    /// <summary>
    /// Runs one cleanup step and records its exception rather than letting it stop the remaining
    /// cleanup.
    /// </summary>
    private static void CaptureCleanup(List<Exception> failures, Action? cleanup)
    {
        if (cleanup is null)
            return;
        try
        {
            cleanup();
        }
        catch (Exception exception)
        {
            failures.Add(exception);
        }
    }

    private static void ThrowFailures(IReadOnlyList<Exception> failures)
    {
        if (failures.Count == 1)
            System.Runtime.ExceptionServices.ExceptionDispatchInfo.Capture(failures[0]).Throw();
        throw new AggregateException("OVERLAY_FACTORY_ROLLBACK_FAILED", failures);
    }
}
