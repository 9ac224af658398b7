/*
 * Runs one background MTA thread that owns the focus observation backend and its session. A single
 * loop, guarded by the _lifecycle monitor, handles three kinds of work: selection gestures handed
 * in by ObserveSelection, one validation or insertion-boundary request at a time from
 * ValidateAsync and ReadInsertionBoundaryAsync, and periodic session polling. Callers set a field
 * and pulse the monitor, and the worker waits on that monitor with short timeouts between passes.
 * While the session is locked or the full-screen check reports true, polling pauses and
 * PauseObserver hears each change. Start must run before requests are served; after Dispose or a
 * worker exception, requests yield null or Unknown and Completion finishes.
 */
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Runtime.Versioning;

namespace GalvaRa.Shell.Win;

/// <summary>Owns one native MTA worker thread that observes focus and answers validation requests.</summary>
[SupportedOSPlatform("windows")]
internal sealed class NativeFocusCollector : INativeFocusDeliveryValidator, INativeInsertionBoundaryReader, IDisposable
{
    /// <summary>
    /// This is both how long a full-screen answer is cached and the longest sleep while paused.
    /// With a read at 0 s, calls at 0.4 s reuse it, and the first call at 1.0 s or later queries
    /// again.
    /// </summary>
    internal static readonly TimeSpan FullScreenRecheck = TimeSpan.FromSeconds(1);
    private readonly Func<INativeFocusObservationBackend> _factory;
    private readonly Action<Exception> _reportCritical;
    private readonly object _lifecycle = new();
    /// <summary>
    /// Set once the worker's teardown ends. Start's failure path sets it directly, and so does
    /// Dispose when no worker was ever created. Continuations are queued rather than run inline on
    /// the completing thread.
    /// </summary>
    private readonly TaskCompletionSource _completion = new(TaskCreationOptions.RunContinuationsAsynchronously);
    private Thread? _worker;
    private NativeFocusCollectionSession? _session;
    /// <summary>
    /// Becomes nonzero when shutdown begins and is never reset, so Start does nothing afterwards
    /// and the collector cannot run again.
    /// </summary>
    private int _stopped;
    private Exception? _failure;
    /// <summary>
    /// Holds at most one pending request. Enqueue refuses another while this is set, and the worker
    /// or CompleteValidationOnStop clears it.
    /// </summary>
    private ValidationRequest? _validation;
    /// <summary>
    /// Each ObserveSelection overwrites this, so only the newest gesture is processed. The worker
    /// takes it by swapping in null.
    /// </summary>
    private DeliverySelectionGesture? _selection;
    private Action<DeliverySelectionGesture, NativeFocusCapture>? _selectionSink;
    private int _locked;
    private readonly Func<bool>? _fullScreen;
    private readonly TimeProvider _clock;
    private bool _fullScreenNow;
    /// <summary>
    /// long.MinValue means the full-screen callback has never been read, which forces the first
    /// PauseReason call to query it.
    /// </summary>
    private long _fullScreenReadAt = long.MinValue;
    /// <summary>
    /// The last reason sent to PauseObserver, so passes with the same reason do not notify again.
    /// </summary>
    private string? _reportedPause;

    [DllImport("shell32.dll", EntryPoint = "SHQueryUserNotificationState")]
    private static extern int SHQueryUserNotificationState(out int state);

    internal NativeFocusCollector(Func<INativeFocusObservationBackend> factory, Action<Exception>? reportCritical = null, Func<bool>? fullScreen = null, TimeProvider? clock = null)
    {
        _fullScreen = fullScreen;
        _clock = clock ?? TimeProvider.System;
        _factory = factory;
        _reportCritical = reportCritical ?? new ProcessCriticalFailureRouter().Report;
        Store = new NativeFocusOwnershipStore(TimeSpan.FromMilliseconds(500), _clock);
    }

    internal NativeFocusOwnershipStore Store { get; }
    internal Task Completion => _completion.Task;
    internal Action<bool, string?>? PauseObserver { get; set; }
    internal bool IsLocked => Volatile.Read(ref _locked) != 0;
    internal void SetLocked(bool locked)
    {
        // Because == binds tighter than |, this returns when the value is unchanged or when
        // locking. Only a change from locked to unlocked pulses the monitor, which wakes a worker
        // sleeping in the lock pause at once instead of after up to a second.
        if (Interlocked.Exchange(ref _locked, locked ? 1 : 0) == (locked ? 1 : 0) | locked)
            return;
        lock (_lifecycle)
            Monitor.PulseAll(_lifecycle);
    }

    /// <summary>
    /// Lock takes precedence, so the full-screen callback is not queried while locked. If the
    /// callback throws an exception the policy does not deem critical, the state counts as not full
    /// screen.
    /// </summary>
    private string? PauseReason()
    {
        if (Volatile.Read(ref _locked) != 0)
            return "lock";
        if (_fullScreen is null)
            return null;
        var now = _clock.GetTimestamp();
        if (_fullScreenReadAt == long.MinValue || _clock.GetElapsedTime(_fullScreenReadAt, now) >= FullScreenRecheck)
        {
            _fullScreenReadAt = now;
            try { _fullScreenNow = _fullScreen(); }
            catch (Exception exception) when (!AudioEndpointExceptionPolicy.IsCritical(exception)) { _fullScreenNow = false; }
        }
        return _fullScreenNow ? "fullscreen" : null;
    }

    /// <summary>
    /// Notifies only when the reason changes. When resuming, reason is null and detail carries the
    /// reason that just ended, so going from "fullscreen" to null invokes the observer with (false,
    /// "fullscreen"). Non-critical observer exceptions are swallowed so they cannot end the worker
    /// loop.
    /// </summary>
    private void ReportPause(string? reason)
    {
        if (reason == _reportedPause)
            return;
        var detail = reason ?? _reportedPause;
        _reportedPause = reason;
        try { PauseObserver?.Invoke(reason is not null, detail); }
        catch (Exception exception) when (!AudioEndpointExceptionPolicy.IsCritical(exception)) { }
    }

    /// <summary>First recorded worker exception, if startup/teardown did not complete cleanly.</summary>
    internal Exception? Failure => Volatile.Read(ref _failure);

    internal void SetSelectionSink(Action<DeliverySelectionGesture, NativeFocusCapture> sink)
    {
        ArgumentNullException.ThrowIfNull(sink);
        // Only the first sink is accepted, and the compare-exchange keeps two concurrent callers
        // from both installing one. A second call throws even when it passes the same delegate.
        if (Interlocked.CompareExchange(ref _selectionSink, sink, null) is not null)
            throw new InvalidOperationException("Selection sink already configured.");
    }

    internal void ObserveSelection(DeliverySelectionGesture gesture)
    {
        if (Volatile.Read(ref _stopped) != 0 || gesture is null)
            return;
        Interlocked.Exchange(ref _selection, gesture);
        // TryEnter keeps the caller from blocking. If the monitor is busy the pulse is skipped,
        // and the worker still finds the gesture when its current timed wait ends.
        if (Monitor.TryEnter(_lifecycle))
        {
            try { Monitor.PulseAll(_lifecycle); }
            finally { Monitor.Exit(_lifecycle); }
        }
    }

    /// <summary>
    /// Resolves to the worker's fresh read of the current identity for the capture. It resolves to
    /// null when the collector is stopped or not started, another request is pending, the capture
    /// is null, or the worker does not answer within 150 ms. Cancellation throws instead of
    /// returning null.
    /// </summary>
    public async Task<NativeFocusIdentity?> ValidateAsync(NativeFocusCapture capture, CancellationToken cancellationToken = default)
    {
        cancellationToken.ThrowIfCancellationRequested();
        var request = Enqueue(capture, readBoundary: false);
        if (request is null)
            return null;

        try
        {
            // A timed-out request stays queued until the worker completes it, so a call made in
            // that interval gets null from Enqueue.
            return await request.Completion.Task.WaitAsync(TimeSpan.FromMilliseconds(150), cancellationToken).ConfigureAwait(false);
        }
        catch (TimeoutException) { return null; }
    }

    public async Task<NativeInsertionBoundary> ReadInsertionBoundaryAsync(
        NativeFocusCapture capture, CancellationToken cancellationToken = default)
    {
        cancellationToken.ThrowIfCancellationRequested();
        var request = Enqueue(capture, readBoundary: true);
        if (request is null)
            return NativeInsertionBoundary.Unknown;
        try
        {
            var identity = await request.Completion.Task.WaitAsync(
                TimeSpan.FromMilliseconds(150), cancellationToken).ConfigureAwait(false);
            // The worker sets Boundary before completing the task, so it is visible here after the
            // await. It is returned only if the identity that was read still matches the capture.
            return identity is not null && capture.Identity.Matches(identity)
                ? request.Boundary : NativeInsertionBoundary.Unknown;
        }
        catch (TimeoutException) { return NativeInsertionBoundary.Unknown; }
    }

    private ValidationRequest? Enqueue(NativeFocusCapture capture, bool readBoundary)
    {
        lock (_lifecycle)
        {
            if (_worker is null || Volatile.Read(ref _stopped) != 0 || _validation is not null || capture is null)
                return null;
            var request = new ValidationRequest(capture, readBoundary);
            _validation = request;
            // Wakes the worker from its idle or pause wait so the request is handled at once.
            Monitor.PulseAll(_lifecycle);
            return request;
        }
    }

    private sealed class ValidationRequest(NativeFocusCapture capture, bool readBoundary = false)
    {
        internal NativeFocusCapture Capture { get; } = capture;
        internal bool ReadBoundary { get; } = readBoundary;
        /// <summary>
        /// Written by the worker before Completion is set, and left unset when no boundary was
        /// read.
        /// </summary>
        internal NativeInsertionBoundary Boundary;
        internal TaskCompletionSource<NativeFocusIdentity?> Completion { get; } = new(TaskCreationOptions.RunContinuationsAsynchronously);
    }

    public bool Consume(NativeFocusCapture capture, NativeFocusIdentity? currentIdentity) =>
        Store.Consume(capture, currentIdentity);
    public bool IsCurrentAfterConsume(NativeFocusCapture capture, NativeFocusIdentity? currentIdentity) =>
        Store.IsCurrentAfterConsume(capture, currentIdentity);

    internal void Start()
    {
        lock (_lifecycle)
        {
            if (_worker is not null || Volatile.Read(ref _stopped) != 0)
                return;
            // A background thread does not keep the process alive. The apartment must be set
            // before the thread starts.
            _worker = new(Run) { IsBackground = true, Name = "Wisper native focus" };
            _worker.SetApartmentState(ApartmentState.MTA);
            // If the thread cannot start, the collector shuts down as the worker's finally block
            // would, so Completion still finishes, and then the exception is rethrown.
            try { _worker.Start(); }
            catch
            {
                Interlocked.Exchange(ref _stopped, 1);
                Store.Dispose();
                _completion.TrySetResult();
                throw;
            }
        }
    }

    private void Run()
    {
        INativeFocusObservationBackend? backend = null;
        NativeFocusCollectionSession? session = null;
        try
        {
            if (Volatile.Read(ref _stopped) != 0)
                return;
            backend = _factory();
            session = new NativeFocusCollectionSession(backend, Store, _clock, LabUiaPollPreference.Value == 1);
            Volatile.Write(ref _session, session);
            // Checked again after _session is published, so a Dispose that arrived while the
            // backend was being built can stop the session before any callbacks start.
            if (Volatile.Read(ref _stopped) != 0)
                return;
            // From here on, the backend reports changes through session.Invalidate.
            backend.Start(session.Invalidate);

            while (Volatile.Read(ref _stopped) == 0)
            {
                // Selections come first. Each pass handles a pending gesture before looking at
                // validation or pause, then loops straight back.
                var selection = Interlocked.Exchange(ref _selection, null);
                if (selection is not null)
                {
                    var capture = session.PollSelection(selection, null, out var retryPin, null);
                    // When the first poll gives no capture but returns a retry pin, the worker
                    // waits up to 150 ms, or less if the gesture's 500 ms window ends sooner. It
                    // then polls once more with that pin and passes CanRetrySelectionNow as a
                    // callback.
                    if (capture is null && retryPin is { } staleRetryPin &&
                        WaitForSelectionRetry(selection) && CanRetrySelectionNow(selection))
                        capture = session.PollSelection(selection, staleRetryPin, out _, () => CanRetrySelectionNow(selection));
                    // The sink is called only for a gesture that is still newest in its session
                    // while the collector runs. Its exceptions are recorded but do not end the
                    // loop.
                    if (capture is not null && selection.Session.IsLatest(selection) && Volatile.Read(ref _stopped) == 0)
                    {
                        try { Volatile.Read(ref _selectionSink)?.Invoke(selection, capture); }
                        catch (Exception exception) { RecordFailure(exception); }
                    }
                    continue;
                }
                ValidationRequest? request;
                lock (_lifecycle)
                    request = _validation;
                var reason = PauseReason();
                ReportPause(reason);
                // A pending request is served even while paused. With no request and a pause
                // reason, the worker sleeps up to one second. The recheck under the lock skips the
                // wait if a request, selection or stop arrived meanwhile. For the lock reason it
                // also skips the wait if the lock was already lifted, because SetLocked's pulse
                // would otherwise be missed.
                if (request is null && reason is not null)
                {
                    lock (_lifecycle)
                    {
                        if (Volatile.Read(ref _stopped) == 0 && _validation is null && Volatile.Read(ref _selection) is null &&
                            (reason != "lock" || Volatile.Read(ref _locked) != 0))
                            Monitor.Wait(_lifecycle, FullScreenRecheck);
                    }
                    continue;
                }

                session.Poll(request is not null);
                var identity = request is null ? null : Store.ReadCurrentIdentity(request.Capture);
                // The boundary is read only when the current identity matches the capture and the
                // collector is still running.
                if (request is not null && request.ReadBoundary && identity is not null &&
                    request.Capture.Identity.Matches(identity) && Volatile.Read(ref _stopped) == 0)
                    request.Boundary = ReadBoundary(backend, identity);
                lock (_lifecycle)
                {
                    if (request is not null)
                    {
                        // Once shutdown has begun, the request gets null even if an identity was
                        // read.
                        request.Completion.TrySetResult(Volatile.Read(ref _stopped) == 0 ? identity : null);
                        // The slot is cleared only if it still holds this request, because
                        // CompleteValidationOnStop may have cleared or replaced it.
                        if (ReferenceEquals(_validation, request))
                            _validation = null;
                    }
                    // Idle wait of 150 ms between polls, skipped when a new request is already
                    // queued.
                    if (Volatile.Read(ref _stopped) == 0 && _validation is null)
                        Monitor.Wait(_lifecycle, 150);
                }
            }
        }
        catch (Exception exception) { RecordFailure(exception); }
        finally
        {
            // Teardown first marks the collector stopped, releases the store, stops the session
            // and fails any pending request with null. It then closes backend callbacks before
            // disposing the session and backend. Those last three steps each record their own
            // failure so the rest still run, and Completion is set last.
            Interlocked.Exchange(ref _stopped, 1);
            Store.Dispose();
            session?.Stop();
            CompleteValidationOnStop();
            try { if (backend is not null) backend.CloseCallbacks(); }
            catch (Exception exception) { RecordFailure(exception); }
            try { session?.Dispose(); }
            catch (Exception exception) { RecordFailure(exception); }
            try { if (backend is not null) backend.Dispose(); }
            catch (Exception exception) { RecordFailure(exception); }
            _completion.TrySetResult();
        }
    }

    /// <summary>
    /// Returns Unknown for backends without the boundary interface and for read failures that are
    /// not critical.
    /// </summary>
    private static NativeInsertionBoundary ReadBoundary(
        INativeFocusObservationBackend backend, NativeFocusIdentity identity)
    {
        if (backend is not INativeInsertionBoundaryBackend interactive)
            return NativeInsertionBoundary.Unknown;
        try { return interactive.ReadInsertionBoundary(identity); }
        catch (Exception exception) when (!AudioEndpointExceptionPolicy.IsCritical(exception))
        { return NativeInsertionBoundary.Unknown; }
    }

    /// <summary>
    /// A retry is allowed only while the collector runs, with no newer selection or request
    /// waiting, and while the gesture is still latest in its session. The gesture's physical
    /// timestamp must also be positive, not in the future, and less than 500 ms old. These checks
    /// use Stopwatch timestamps rather than the injected clock.
    /// </summary>
    private bool CanRetrySelectionNow(DeliverySelectionGesture selection)
    {
        if (Volatile.Read(ref _stopped) != 0 || Volatile.Read(ref _selection) is not null ||
            Volatile.Read(ref _validation) is not null || !selection.Session.IsLatest(selection) ||
            selection.PhysicalTimestamp <= 0)
            return false;
        var now = Stopwatch.GetTimestamp();
        return now >= selection.PhysicalTimestamp &&
            Stopwatch.GetElapsedTime(selection.PhysicalTimestamp, now) < TimeSpan.FromMilliseconds(500);
    }

    /// <summary>
    /// Returns true after about 150 ms if a retry is still allowed, and false as soon as it is not.
    /// Each wait is capped by the gesture's remaining window. For a gesture 420 ms old, the first
    /// wait lasts 80 ms, after which the gesture is 500 ms old and the check fails. A pulse from a
    /// new selection or request cuts the wait short.
    /// </summary>
    private bool WaitForSelectionRetry(DeliverySelectionGesture selection)
    {
        var start = Stopwatch.GetTimestamp();
        lock (_lifecycle)
        {
            while (true)
            {
                if (!CanRetrySelectionNow(selection))
                    return false;
                var now = Stopwatch.GetTimestamp();
                var spent = Stopwatch.GetElapsedTime(start, now);
                if (spent >= TimeSpan.FromMilliseconds(150))
                    return true;
                var elapsed = Stopwatch.GetElapsedTime(selection.PhysicalTimestamp, now);
                var remainingPoll = TimeSpan.FromMilliseconds(150) - spent;
                var remainingCapturable = TimeSpan.FromMilliseconds(500) - elapsed;
                if (remainingCapturable <= TimeSpan.Zero)
                    return false;
                if (remainingCapturable < remainingPoll)
                    remainingPoll = remainingCapturable;
                // Rounding up with a 1 ms floor avoids a zero timeout and waking just before the
                // limit.
                Monitor.Wait(_lifecycle, Math.Max(1, (int)Math.Ceiling(remainingPoll.TotalMilliseconds)));
            }
        }
    }

    /// <summary>
    /// Failure keeps only the first exception. Critical exceptions also go to the reporter every
    /// time.
    /// </summary>
    private void RecordFailure(Exception exception)
    {
        Interlocked.CompareExchange(ref _failure, exception, null);
        if (AudioEndpointExceptionPolicy.IsCritical(exception))
            _reportCritical(exception);
    }

    /// <summary>
    /// May be called from any thread, including the worker. It stops the store and session and
    /// drops any pending selection and request. If a worker is alive, it waits at most 150 ms for
    /// it and leaves Completion for the worker's finally block to set.
    /// </summary>
    public void Dispose()
    {
        Interlocked.Exchange(ref _stopped, 1);
        Store.Dispose();
        Volatile.Read(ref _session)?.Stop();
        Interlocked.Exchange(ref _selection, null);
        CompleteValidationOnStop();
        Thread? worker;
        lock (_lifecycle)
            worker = _worker;
        if (worker is null)
        {
            _completion.TrySetResult();
            return;
        }
        // Joining the current thread would never return.
        if (!ReferenceEquals(worker, Thread.CurrentThread) && worker.IsAlive)
            worker.Join(150);
    }

    /// <summary>
    /// Called by both Dispose and the worker's teardown, so a second call finds no request and only
    /// pulses. The pulse wakes a worker in any monitor wait so it sees the stopped flag.
    /// </summary>
    private void CompleteValidationOnStop()
    {
        lock (_lifecycle)
        {
            _validation?.Completion.TrySetResult(null);
            _validation = null;
            Monitor.PulseAll(_lifecycle);
        }
    }
}
