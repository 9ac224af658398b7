/*
 * Drives a dictation overlay view from a state machine. Lifecycle updates, a 25 ms timer tick and
 * direct commands on the owner thread each update the machine and then push its current snapshot
 * into the view. Every entry point holds a callback lease, counted per thread and across threads,
 * so Dispose can refuse reentrant use and wait for in-flight callbacks before tearing down. A
 * non-critical failure while rendering or asking the input-desktop gate opens a shared security
 * fuse, which hides the view and makes later commands return false. Construction subscribes to
 * events and starts the timer, and undoes those steps if one of them throws.
 */
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Drawing.Drawing2D;
using System.Drawing.Text;
using System.Runtime.ExceptionServices;
using System.Runtime.InteropServices;
using System.Runtime.Versioning;
using System.Windows.Forms;
using GalvaRa.Core;

namespace GalvaRa.Shell.Win;

/// <summary>
/// FirstRendered, ShowTarget and Nudge have empty default bodies, so a view that does not override
/// them ignores subscriptions, targets and nudges.
/// </summary>
internal interface IDictationOverlayView : IDisposable
{
    bool Visible { get; }
    void ApplySnapshot(DictationOverlaySnapshot snapshot);
    void ShowOverlay();
    void HideOverlay();

    event Action<OverlayRenderReceipt> FirstRendered
    {
        add { }
        remove { }
    }

    void ShowTarget(OverlayTarget target) { }
    void Nudge() { }
}

/// <summary>
/// State defaults to Hidden when a receipt is built without it.
/// </summary>
internal readonly record struct OverlayRenderReceipt(
    Guid CorrelationId,
    long Revision,
    long RenderedTimestamp,
    DictationOverlayVisualState State = DictationOverlayVisualState.Hidden);

/// <summary>
/// System.Windows.Forms.Timer raises Tick through the message loop of the thread that created it.
/// </summary>
internal sealed class WinFormsOverlayRefreshTimer : IOverlayRefreshTimer
{
    private readonly System.Windows.Forms.Timer _timer = new();

    public event EventHandler? Tick
    {
        add => _timer.Tick += value;
        remove => _timer.Tick -= value;
    }

    public int IntervalMilliseconds
    {
        get => _timer.Interval;
        set => _timer.Interval = value;
    }

    public bool IsRunning => _timer.Enabled;

    public void Start() => _timer.Start();
    public void Stop() => _timer.Stop();
    public void Dispose() => _timer.Dispose();
}

internal sealed class DictationOverlayController : IProductionOverlayOwner
{
    /// <summary>
    /// At 25 ms the timer asks for up to 40 refreshes per second.
    /// </summary>
    internal const int RefreshIntervalMilliseconds = 25;

    private readonly IDictationOverlayLifecycleSource _lifecycle;
    private readonly IOverlayPendingProjectionSource _pending;
    private readonly OverlayMetricMailbox _mailbox;
    private readonly DictationOverlayStateMachine _machine;
    private readonly IOverlayInputDesktopGate _inputDesktopGate;
    private readonly OverlaySecurityFuse _securityFuse;
    private readonly IDictationOverlayView _view;
    private readonly IOverlayRefreshTimer _timer;
    /// <summary>
    /// Reason and callback from the last accepted TryQueueNotice; RenderCurrentNow runs the
    /// callback once when that notice becomes visible.
    /// </summary>
    private DictationOverlayNoticeReason _queuedNoticeReason;
    private Action? _queuedNoticeShown;
    private readonly object _callbackLeaseGate = new();
    /// <summary>
    /// Nesting depth of leases on the current thread; Dispose uses it to detect a call made from
    /// inside a callback.
    /// </summary>
    private readonly ThreadLocal<int> _callbackDepth = new(() => 0);
    /// <summary>
    /// Captured at construction; direct commands and Dispose must run on this thread.
    /// </summary>
    private readonly int _ownerThreadId = Environment.CurrentManagedThreadId;
    /// <summary>
    /// Leases held across all threads, read and written only under _callbackLeaseGate.
    /// </summary>
    private int _inFlightCallbacks;
    private int _disposed;
    /// <summary>
    /// Reset to -1 after a failed show so the next render does not skip on an equal revision.
    /// </summary>
    private long _lastRenderedRevision = -1;
    /// <summary>
    /// A receipt is forwarded only if its revision is strictly greater than this, which drops
    /// duplicates.
    /// </summary>
    private long _lastReceiptRevision = -1;

    /// <summary>
    /// Uses the process-wide fuse, so a fuse opened by this controller is visible to every other
    /// user of OverlaySecurityFuse.ProcessWide.
    /// </summary>
    internal DictationOverlayController(
        IDictationOverlayLifecycleSource lifecycle,
        IOverlayPendingProjectionSource pending,
        OverlayMetricMailbox mailbox,
        DictationOverlayStateMachine machine,
        IOverlayInputDesktopGate inputDesktopGate,
        IDictationOverlayView view,
        IOverlayRefreshTimer timer)
        : this(
            lifecycle,
            pending,
            mailbox,
            machine,
            inputDesktopGate,
            OverlaySecurityFuse.ProcessWide,
            view,
            timer)
    {
    }

    internal DictationOverlayController(
        IDictationOverlayLifecycleSource lifecycle,
        IOverlayPendingProjectionSource pending,
        OverlayMetricMailbox mailbox,
        DictationOverlayStateMachine machine,
        IOverlayInputDesktopGate inputDesktopGate,
        OverlaySecurityFuse securityFuse,
        IDictationOverlayView view,
        IOverlayRefreshTimer timer)
    {
        _lifecycle = lifecycle ?? throw new ArgumentNullException(nameof(lifecycle));
        _pending = pending ?? throw new ArgumentNullException(nameof(pending));
        _mailbox = mailbox ?? throw new ArgumentNullException(nameof(mailbox));
        _machine = machine ?? throw new ArgumentNullException(nameof(machine));
        _inputDesktopGate = inputDesktopGate
            ?? throw new ArgumentNullException(nameof(inputDesktopGate));
        _securityFuse = securityFuse
            ?? throw new ArgumentNullException(nameof(securityFuse));
        _view = view ?? throw new ArgumentNullException(nameof(view));
        _timer = timer ?? throw new ArgumentNullException(nameof(timer));

        // These flags record which subscriptions succeeded so the catch block removes only those.
        var lifecycleSubscribed = false;
        var timerSubscribed = false;
        var renderSubscribed = false;
        try
        {
            _lifecycle.Updated += OnLifecycleUpdated;
            lifecycleSubscribed = true;
            _view.FirstRendered += OnFirstRendered;
            renderSubscribed = true;
            // Primes the recovered pending baseline before the timer starts, so the first tick
            // already sees it.
            ApplyRecoveredPendingBaseline();
            _timer.IntervalMilliseconds = RefreshIntervalMilliseconds;
            _timer.Tick += OnTick;
            timerSubscribed = true;
            _timer.Start();
        }
        catch (Exception exception)
        {
            // Marking disposed first makes TryEnterCallback refuse any callback raised while
            // cleanup runs.
            Volatile.Write(ref _disposed, 1);
            var failures = new List<Exception> { exception };
            if (lifecycleSubscribed)
            {
                CaptureCleanup(
                    failures,
                    () => _lifecycle.Updated -= OnLifecycleUpdated);
            }

            if (timerSubscribed)
            {
                CaptureCleanup(failures, () => _timer.Tick -= OnTick);
            }

            if (renderSubscribed)
            {
                CaptureCleanup(
                    failures,
                    () => _view.FirstRendered -= OnFirstRendered);
            }

            // Stop the timer, wait for leases still held, then dispose; each step is captured
            // separately so one failure does not skip the rest.
            CaptureCleanup(failures, _timer.Stop);
            CaptureCleanup(failures, DrainCallbacks);
            CaptureCleanup(failures, _mailbox.Dispose);
            CaptureCleanup(failures, _timer.Dispose);
            CaptureCleanup(failures, _view.Dispose);
            CaptureCleanup(failures, _callbackDepth.Dispose);
            // With no cleanup failures the original exception is rethrown alone; otherwise it is
            // wrapped together with them.
            ThrowFailures(failures);
        }
    }

    internal bool SecurityFuseOpen => _securityFuse.IsOpen;

    public event Action<OverlayRenderReceipt>? FirstRendered;

    /// <summary>
    /// Every direct command follows the same pattern: check disposal, fuse and owner thread, take a
    /// lease, ask the machine, and render only if the machine accepted. Any refusal returns false.
    /// </summary>
    public bool TryAcknowledgeStart(OverlayStartAcknowledgement acknowledgement)
    {
        if (!MayRunDirectCommand())
        {
            return false;
        }

        if (!TryEnterCallback())
        {
            return false;
        }

        try
        {
            if (!_machine.AcknowledgeStart(acknowledgement))
            {
                return false;
            }

            RenderCurrentNow();
            return true;
        }
        finally
        {
            ExitCallback();
        }
    }

    public bool TryShowTarget(OverlayTarget target)
    {
        if (!MayRunDirectCommand())
        {
            return false;
        }

        if (!TryEnterCallback())
        {
            return false;
        }

        try
        {
            // Returns true even when the view keeps the interface's empty default ShowTarget.
            _view.ShowTarget(target);
            return true;
        }
        finally
        {
            ExitCallback();
        }
    }

    public bool TryNudge()
    {
        if (!MayRunDirectCommand())
        {
            return false;
        }

        if (!TryEnterCallback())
        {
            return false;
        }

        try
        {
            _view.Nudge();
            return true;
        }
        finally
        {
            ExitCallback();
        }
    }

    public bool TryShowNotice(DictationOverlayNoticeReason reason, long acceptedTimestamp)
    {
        if (!MayRunDirectCommand())
        {
            return false;
        }

        if (!TryEnterCallback())
        {
            return false;
        }

        try
        {
            // Refreshes the pending projection first so the machine judges the notice against
            // current data.
            ApplyFreshPending();
            if (!_machine.ShowNotice(reason, acceptedTimestamp))
            {
                return false;
            }

            RenderCurrentNow();
            return true;
        }
        finally
        {
            ExitCallback();
        }
    }

    /// <summary>
    /// None never counts as shown, even when the machine reports None as its shown notice.
    /// </summary>
    public bool ShowsNotice(DictationOverlayNoticeReason reason)
        => reason != DictationOverlayNoticeReason.None && _machine.ShownNotice == reason;

    public bool TryEndNotice(DictationOverlayNoticeReason reason)
    {
        if (!MayRunDirectCommand())
        {
            return false;
        }

        if (!TryEnterCallback())
        {
            return false;
        }

        try
        {
            if (!_machine.EndNotice(reason))
            {
                return false;
            }

            RenderCurrentNow();
            return true;
        }
        finally
        {
            ExitCallback();
        }
    }

    public bool TryAcknowledgeStop(
        DictationGeneration generation,
        long acceptedTimestamp)
    {
        if (!MayRunDirectCommand())
        {
            return false;
        }

        if (!TryEnterCallback())
        {
            return false;
        }

        try
        {
            if (!_machine.AcknowledgeStop(generation, acceptedTimestamp))
            {
                return false;
            }

            RenderCurrentNow();
            return true;
        }
        finally
        {
            ExitCallback();
        }
    }

    public bool TryAcknowledgeCancel(
        DictationGeneration generation,
        long acceptedTimestamp)
    {
        if (!MayRunDirectCommand())
        {
            return false;
        }

        if (!TryEnterCallback())
        {
            return false;
        }

        try
        {
            if (!_machine.AcknowledgeCancel(generation, acceptedTimestamp))
            {
                return false;
            }

            RenderCurrentNow();
            return true;
        }
        finally
        {
            ExitCallback();
        }
    }

    public bool TryWithdrawCancel(
        DictationGeneration generation,
        long nowTimestamp)
    {
        if (!MayRunDirectCommand())
        {
            return false;
        }

        if (!TryEnterCallback())
        {
            return false;
        }

        try
        {
            if (!_machine.WithdrawCancel(generation, nowTimestamp))
            {
                return false;
            }

            RenderCurrentNow();
            return true;
        }
        finally
        {
            ExitCallback();
        }
    }

    public bool TryQueueNotice(
        DictationOverlayNoticeReason reason,
        long nowTimestamp)
        => TryQueueNotice(reason, nowTimestamp, null);

    public bool TryQueueNotice(
        DictationOverlayNoticeReason reason,
        long nowTimestamp,
        Action? shown)
    {
        if (!MayRunDirectCommand())
        {
            return false;
        }

        if (!TryEnterCallback())
        {
            return false;
        }

        try
        {
            if (!_machine.QueueNotice(reason, nowTimestamp))
            {
                return false;
            }

            // Stored only after the machine accepts. A later queue overwrites a callback that has
            // not fired yet.
            _queuedNoticeReason = reason;
            _queuedNoticeShown = shown;
            RenderCurrentNow();
            return true;
        }
        finally
        {
            ExitCallback();
        }
    }

    public void Dispose()
    {
        if (Volatile.Read(ref _disposed) != 0)
        {
            return;
        }

        // Events are torn down only from the owner thread; a call from any other thread throws.
        if (Environment.CurrentManagedThreadId != _ownerThreadId)
        {
            throw new InvalidOperationException(
                "OVERLAY_DISPOSE_REQUIRES_OWNER_THREAD");
        }

        // From inside a callback on this thread, DrainCallbacks would wait forever on this
        // thread's own lease, so it throws instead.
        if (_callbackDepth.Value != 0)
        {
            throw new InvalidOperationException("OVERLAY_DISPOSE_REENTRANT_CALLBACK");
        }

        // Only the caller that flips the flag from 0 to 1 runs the teardown.
        if (Interlocked.Exchange(ref _disposed, 1) != 0)
        {
            return;
        }

        // Unsubscribing first stops new callbacks before draining; the order otherwise matches the
        // constructor's unwind.
        var failures = new List<Exception>();
        CaptureCleanup(
            failures,
            () => _lifecycle.Updated -= OnLifecycleUpdated);
        CaptureCleanup(
            failures,
            () => _view.FirstRendered -= OnFirstRendered);
        CaptureCleanup(failures, () => _timer.Tick -= OnTick);
        CaptureCleanup(failures, _timer.Stop);
        CaptureCleanup(failures, DrainCallbacks);
        CaptureCleanup(failures, _mailbox.Dispose);
        CaptureCleanup(failures, _timer.Dispose);
        CaptureCleanup(failures, _view.Dispose);
        CaptureCleanup(failures, _callbackDepth.Dispose);
        ThrowFailures(failures);
    }

    /// <summary>
    /// Updates the machine without rendering; the next tick or direct command renders the result.
    /// </summary>
    private void OnLifecycleUpdated(DictationCoordinatorUpdate update)
    {
        if (!TryEnterCallback())
        {
            return;
        }

        try
        {
            var capturedPending = _pending.CaptureOverlayProjection();
            _machine.Apply(update, capturedPending);
        }
        catch (Exception exception)
        when (!AudioEndpointExceptionPolicy.IsCritical(exception))
        {
            // If capturing or applying the projection fails non-critically, the update is applied
            // on its own.
            _machine.Apply(update);
        }
        finally
        {
            ExitCallback();
        }
    }

    /// <summary>
    /// Each tick refreshes pending data, advances the machine's clock, applies at most one metric
    /// sample and renders.
    /// </summary>
    private void OnTick(object? sender, EventArgs args)
    {
        if (!TryEnterCallback())
        {
            return;
        }

        try
        {
            ApplyFreshPending();
            _machine.Advance(Stopwatch.GetTimestamp());
            if (_mailbox.TryTake(out var sample))
            {
                _machine.TryApplyMetric(sample);
            }

            RenderCurrentNow();
        }
        finally
        {
            ExitCallback();
        }
    }

    private void RenderCurrentNow()
    {
        var snapshot = _machine.Current;
        var visible = snapshot.State != DictationOverlayVisualState.Hidden;
        // An open fuse hides the view and stops rendering, whatever the snapshot's state.
        if (SecurityFuseOpen)
        {
            TryHideAfterFuse();
            return;
        }

        // The gate is asked only for snapshots that should be visible; a hidden snapshot still
        // reaches ApplySnapshot.
        if (visible && !MayShowOnCurrentInputDesktop())
        {
            return;
        }

        // Skips a revision already applied unless it should be visible and the view is not.
        // Example: revision 7 was rendered, then the gate hid the view; once the gate allows
        // again, revision 7 is applied and shown once more.
        if (snapshot.Revision == _lastRenderedRevision && (!visible || _view.Visible))
        {
            return;
        }

        try
        {
            _view.ApplySnapshot(snapshot);
            // Recorded before the show attempt; the branch below undoes it if the view stays
            // hidden.
            _lastRenderedRevision = snapshot.Revision;
            if (visible && !_view.Visible)
            {
                _view.ShowOverlay();
                if (!_view.Visible)
                {
                    // Let a later lifecycle or tick revision retry the show.
                    _lastRenderedRevision = -1;
                    return;
                }
            }

            // The queued callback fires only once its notice is actually on screen.
            if (_view.Visible &&
                snapshot.State == DictationOverlayVisualState.Notice &&
                snapshot.Notice == _queuedNoticeReason &&
                _queuedNoticeShown is { } shown)
            {
                // Cleared before the call so a nested render cannot run it twice. If it throws
                // non-critically, the catch below opens the fuse.
                _queuedNoticeShown = null;
                shown();
            }
        }
        catch (Exception exception)
        when (!AudioEndpointExceptionPolicy.IsCritical(exception))
        {
            OpenSecurityFuse(exception);
        }
    }

    /// <summary>
    /// Any call from a thread other than the owner opens the fuse, so from then on every command
    /// returns false and renders only hide the view.
    /// </summary>
    private bool MayRunDirectCommand()
    {
        if (Volatile.Read(ref _disposed) != 0 || SecurityFuseOpen)
        {
            return false;
        }

        if (Environment.CurrentManagedThreadId == _ownerThreadId)
        {
            return true;
        }

        _securityFuse.Open(null, nameof(MayRunDirectCommand));
        return false;
    }

    /// <summary>
    /// Forwards a receipt only if it has a non-empty id and a non-negative timestamp, and names the
    /// current snapshot's correlation and the revision this controller last rendered, newer than
    /// any receipt already forwarded.
    /// </summary>
    private void OnFirstRendered(OverlayRenderReceipt receipt)
    {
        if (!TryEnterCallback())
        {
            return;
        }

        try
        {
            var snapshot = _machine.Current;
            if (receipt.CorrelationId == Guid.Empty ||
                receipt.RenderedTimestamp < 0 ||
                snapshot.CorrelationId != receipt.CorrelationId ||
                snapshot.Revision != receipt.Revision ||
                _lastRenderedRevision != receipt.Revision ||
                receipt.Revision <= _lastReceiptRevision)
            {
                return;
            }

            // Recorded before subscribers run, so a failing subscriber cannot cause the same
            // receipt to be forwarded again.
            _lastReceiptRevision = receipt.Revision;
            var subscribers = FirstRendered;
            if (subscribers is null)
            {
                return;
            }

            // Each subscriber is invoked on its own so that a non-critical exception from one is
            // discarded and the rest still run.
            foreach (var subscriber in subscribers.GetInvocationList())
            {
                try
                {
                    ((Action<OverlayRenderReceipt>)subscriber)(receipt);
                }
                catch (Exception exception)
                when (!AudioEndpointExceptionPolicy.IsCritical(exception))
                {
                }
            }
        }
        finally
        {
            ExitCallback();
        }
    }

    /// <summary>
    /// If the gate throws, the fuse opens. If it forbids showing, an already visible view is
    /// hidden. In both cases the result is false.
    /// </summary>
    private bool MayShowOnCurrentInputDesktop()
    {
        OverlayInputDesktopDecision decision;
        try
        {
            decision = _inputDesktopGate.EvaluateNow();
        }
        catch (Exception exception)
        when (!AudioEndpointExceptionPolicy.IsCritical(exception))
        {
            OpenSecurityFuse(exception);
            return false;
        }

        if (decision.MayShow)
        {
            return true;
        }

        if (!_view.Visible)
        {
            return false;
        }

        try
        {
            _view.HideOverlay();
        }
        catch (Exception exception)
        when (!AudioEndpointExceptionPolicy.IsCritical(exception))
        {
            OpenSecurityFuse(exception);
        }

        return false;
    }

    /// <summary>
    /// CallerMemberName records the calling method as the fuse site.
    /// </summary>
    private void OpenSecurityFuse(
        Exception? exception,
        [System.Runtime.CompilerServices.CallerMemberName] string site = "")
    {
        _securityFuse.Open(exception, site);
        TryHideAfterFuse();
    }

    /// <summary>
    /// Hide failures are discarded because the fuse is already open and nothing more is attempted.
    /// </summary>
    private void TryHideAfterFuse()
    {
        if (!_view.Visible)
        {
            return;
        }

        try
        {
            _view.HideOverlay();
        }
        catch (Exception exception)
            when (!AudioEndpointExceptionPolicy.IsCritical(exception))
        {
        }
    }

    /// <summary>
    /// On a non-critical failure the machine keeps whatever pending projection it already had.
    /// </summary>
    private void ApplyFreshPending()
    {
        try
        {
            _machine.ApplyPending(_pending.CaptureOverlayProjection());
        }
        catch (Exception exception)
        when (!AudioEndpointExceptionPolicy.IsCritical(exception))
        {
        }
    }

    private void ApplyRecoveredPendingBaseline()
    {
        try
        {
            _machine.PrimeRecoveredPending(_pending.CaptureOverlayProjection());
        }
        catch (Exception exception)
        when (!AudioEndpointExceptionPolicy.IsCritical(exception))
        {
        }
    }

    /// <summary>
    /// Collects every exception, critical ones included, so teardown always continues to the next
    /// step.
    /// </summary>
    private static void CaptureCleanup(
        List<Exception> failures,
        Action cleanup)
    {
        try
        {
            cleanup();
        }
        catch (Exception exception)
        {
            failures.Add(exception);
        }
    }

    /// <summary>
    /// Runs after _disposed is set. TryEnterCallback checks that flag under the same lock, so once
    /// the count reaches zero no new lease can start.
    /// </summary>
    private void DrainCallbacks()
    {
        lock (_callbackLeaseGate)
        {
            while (_inFlightCallbacks != 0)
            {
                Monitor.Wait(_callbackLeaseGate);
            }
        }
    }

    private bool TryEnterCallback()
    {
        lock (_callbackLeaseGate)
        {
            if (Volatile.Read(ref _disposed) != 0)
            {
                return false;
            }

            // Checked arithmetic throws on overflow instead of wrapping the counts.
            var localDepth = checked(_callbackDepth.Value + 1);
            var globalDepth = checked(_inFlightCallbacks + 1);
            _callbackDepth.Value = localDepth;
            _inFlightCallbacks = globalDepth;
            return true;
        }
    }

    private void ExitCallback()
    {
        lock (_callbackLeaseGate)
        {
            _callbackDepth.Value = checked(_callbackDepth.Value - 1);
            _inFlightCallbacks = checked(_inFlightCallbacks - 1);
            if (_inFlightCallbacks == 0)
            {
                // Wakes DrainCallbacks once the last lease is released.
                Monitor.PulseAll(_callbackLeaseGate);
            }
        }
    }

    private static void ThrowFailures(IReadOnlyList<Exception> failures)
    {
        if (failures.Count == 0)
        {
            return;
        }

        if (failures.Count == 1)
        {
            // A single failure is rethrown with its original stack trace preserved.
            ExceptionDispatchInfo.Capture(failures[0]).Throw();
        }

        throw new AggregateException("OVERLAY_CLEANUP_FAILED", failures);
    }
}

/// <summary>
/// Optional fields default to no live microphone, zero level, no transient UI and zero display
/// duration.
/// </summary>
internal readonly record struct OverlayStartAcknowledgement(
    Guid CorrelationId,
    long AcceptedTimestamp,
    bool MicrophoneLive = false,
    float LiveLevel = 0,
    bool TransientUiPresented = false,
    long DisplayPresentDurationMs = 0);
