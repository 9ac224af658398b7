/*
 * Turns public start, stop, cancel, drain and paste-canceled requests into commands on a bounded
 * channel that one pump task, started by the constructor, reads in order. Every admission step
 * runs under _admissionSync, and each queued command raises _commandTailStamp. A request whose
 * earlier task is still running and whose stamp still equals the tail gets that same task back, so
 * repeated presses merge into one. When the channel is full, stop and cancel fall back to an
 * awaited background write and are tracked as guaranteed writers, while other commands fail. The
 * file also runs recognized text through numbers, term and final cleanup stages and times each
 * stage.
 */
using System.Buffers;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Threading.Channels;
using GalvaRa.Core;

namespace GalvaRa.Shell.Win;

internal sealed partial class DictationCoordinator : IAsyncDisposable, IDictationOverlayLifecycleSource
{
    private readonly IAudioCaptureSessionFactory _captureFactory;
    private readonly IAsrEngine _engine;
    private readonly IAudioSpeechGate _speechGate;
    private readonly ITextPipeline _pipeline;
    private readonly PendingPlacementDispatch _placement;
    private readonly DictationCoordinatorOptions _options;
    private readonly ProcessCriticalFailureRouter _criticalFailures;
    private readonly OverlayMetricMailbox? _overlayMetrics;
    /// <summary>
    /// Capacity 64 in Wait mode, so TryWrite returns false when full instead of dropping an item;
    /// many callers write and only the pump reads.
    /// </summary>
    private readonly Channel<Command> _commands = Channel.CreateBounded<Command>(new BoundedChannelOptions(64)
    {
        SingleReader = true,
        SingleWriter = false,
        FullMode = BoundedChannelFullMode.Wait,
    });
    private readonly Task _pump;
    private readonly CancellationTokenSource _lifetime = new();
    /// <summary>
    /// Guards _state and _currentGeneration for the ProcessingState and ProcessingGeneration reads.
    /// </summary>
    private readonly object _snapshotSync = new();
    /// <summary>
    /// Guards the tail stamp, every pending and guaranteed task slot, and channel writes made
    /// during admission.
    /// </summary>
    private readonly object _admissionSync = new();
    private readonly List<TaskCompletionSource<DictationCompletion>> _stopWaiters = [];
    private readonly SemaphoreSlim _asrGate = new(1, 1);
    private readonly SemaphoreSlim _placementGate = new(1, 1);
    private readonly object _backgroundSync = new();
    private readonly HashSet<Task> _backgroundTasks = [];
    private readonly object _disposeSync = new();
    /// <summary>
    /// Used as a set keyed by generation (the byte value is unused), so only one unexpected stop
    /// per generation is posted at a time.
    /// </summary>
    private readonly ConcurrentDictionary<DictationGeneration, byte> _pendingUnexpectedStops = new();
    /// <summary>
    /// -1 is the reset value that ResetProgress writes back.
    /// </summary>
    private long _progressWaitMs = -1;
    private readonly HashSet<DictationGeneration> _keepCanceledGenerations = [];
    private readonly object _keepSync = new();
    private readonly List<PendingRecording> _recordingQueue = [];
    private readonly ILastDictationCorrectionBuffer? _corrections;
    private DictationState _state;
    private DictationGeneration? _currentGeneration;
    private long _sequence;
    private IAudioCaptureSession? _capture;
    private Action? _recordingStoppedHandler;
    private Action? _deviceLostHandler;
    private Action<AudioCaptureMetrics>? _metricsAvailableHandler;
    private bool _recordingConfirmed;
    private IDictationLatencyTrace? _activeLatencyTrace;
    private CancellationTokenSource? _generationCancellation;
    private CancellationTokenSource? _phaseTimeoutCancellation;
    private DictationCommitArbiter? _activeCommitArbiter;
    private DictationCancelGate? _activeCancelGate;
    private PlacementDispatchLease? _activePlacementLease;
    private Exception? _terminalFatalFailure;
    private Task? _disposeTask;
    private Task<DictationGeneration?>? _pendingStartTask;
    private Task<DictationCompletion>? _pendingStopTask;
    private Task? _pendingCancelTask;
    private DictationGeneration? _pendingCancelGeneration;
    private Task? _pendingDrainTask;
    /// <summary>
    /// Raised once for each command accepted into the queue or into a guaranteed write; a pending
    /// stamp equal to it means nothing else was queued after that command.
    /// </summary>
    private long _commandTailStamp;
    private long _pendingStartStamp;
    private long _pendingStopStamp;
    private long _pendingCancelStamp;
    private long _pendingDrainStamp;
    private long _processingStartedTimestamp;
    private long _stopToTranscriptElapsedMilliseconds;
    private long _activePlacementStartedTimestamp;
    private bool _transcriptReady;
    /// <summary>
    /// Set only while a stop could not fit in the full channel and is being written in the
    /// background; ReleaseGuaranteedWriter clears it.
    /// </summary>
    private StopCommand? _guaranteedStopWriter;
    private Task<DictationCompletion>? _guaranteedStopTask;
    private long _guaranteedStopStamp;
    private CancelCommand? _guaranteedCancelWriter;
    private Task? _guaranteedCancelTask;
    private long _guaranteedCancelStamp;
    /// <summary>
    /// Pairs the cancel writer with the Superseded stop task made for it, so repeated stops during
    /// that cancel share one task.
    /// </summary>
    private CancelCommand? _ignoredStopOwner;
    private Task<DictationCompletion>? _ignoredStopAfterCancelTask;
    private int _shutdownStarted;
    private DictationStageTimings _lastStageTimings;
    private ProcessingTimeoutReport _lastTimeout;
    private long _progressAudioMs;
    private long _progressWaitStarted;
    private string? _progressBackend;
    private LongDictationPreTranscriber? _progressPieces;
    private string? _knownBackend;
    private double _stageNumbersMs;
    private double _stageTermMs;
    private LongDictationPreTranscriber? _preTranscriber;
    private DictationAutoStopReason _autoStopReason;

    internal const string TailLostCode = "TAIL_LOST";
    internal const string PipelineFailedCode = "PIPELINE_FAILED";
    /// <summary>
    /// 128 × 1024 × 1024 = 134,217,728 bytes.
    /// </summary>
    internal const long QueuedAudioLimitBytes = 128L * 1024 * 1024;
    internal const int QueuedRecordingLimit = 16;

    private RecordingContext? _nextRecording;
    private long _queuedAudioBytes;
    private int _queuedRecoveries;
    private DictationState _visibleState;
    private DictationGeneration? _visibleGeneration;
    private DictationCancelGate? _visibleCancelGate;

    public DictationCoordinator(
        IAudioCaptureSessionFactory captureFactory,
        IAsrEngine engine,
        ITextPipeline pipeline,
        ITextPlacementService placement,
        IPendingPlacementStore pending,
        DictationCoordinatorOptions? options = null,
        ProcessCriticalFailureRouter? criticalFailures = null,
        ILastDictationCorrectionBuffer? corrections = null)
        : this(captureFactory, engine, pipeline, placement, pending, options, criticalFailures,
            overlayMetrics: null, GalvaRa.Core.PassThroughAudioSpeechGate.Instance, corrections)
    {
    }

    internal DictationCoordinator(
        IAudioCaptureSessionFactory captureFactory,
        IAsrEngine engine,
        ITextPipeline pipeline,
        ITextPlacementService placement,
        IPendingPlacementStore pending,
        DictationCoordinatorOptions? options,
        ProcessCriticalFailureRouter? criticalFailures,
        OverlayMetricMailbox? overlayMetrics,
        IAudioSpeechGate? speechGate = null,
        ILastDictationCorrectionBuffer? corrections = null)
    {
        // The speech gate is optional and falls back to the pass-through instance, but the
        // factory, engine and pipeline are required.
        _captureFactory = captureFactory ?? throw new ArgumentNullException(nameof(captureFactory));
        _engine = engine ?? throw new ArgumentNullException(nameof(engine));
        _speechGate = speechGate ?? GalvaRa.Core.PassThroughAudioSpeechGate.Instance;
        _pipeline = pipeline ?? throw new ArgumentNullException(nameof(pipeline));
        ArgumentNullException.ThrowIfNull(placement);
        ArgumentNullException.ThrowIfNull(pending);
        // Placement and pending store are both checked for null and then wrapped together in one
        // dispatch object.
        _placement = new(placement, pending);
        _options = options ?? DictationCoordinatorOptions.Production;
        _criticalFailures = criticalFailures ?? new();
        _overlayMetrics = overlayMetrics;
        _corrections = corrections;
        // The pump starts last, after every readonly field it may read has been assigned.
        _pump = Task.Run(PumpAsync);
    }

    public event Action<DictationCoordinatorUpdate>? Updated;
    internal event Action<Guid>? CaptureStarting;
    internal LabAudioCapture? LabCapture { get; init; }
    internal Func<bool>? SpokenNumbers { get; init; }

    private string FormatNumbers(string text)
    {
        // "!= true" treats a missing SpokenNumbers delegate the same as one that returns false, so
        // the text comes back unchanged.
        if (string.IsNullOrWhiteSpace(text) || SpokenNumbers?.Invoke() != true) return text;
        // Non-critical exceptions return the input text. Critical ones fail the filter and
        // propagate.
        try { return GalvaRa.Text.MetinZinciri.Sayilar(text, true); }
        catch (Exception ex) when (!AudioEndpointExceptionPolicy.IsCritical(ex)) { return text; }
    }

    internal Func<string, string>? CorrectTerms { get; init; }
    internal Func<string, GalvaRa.Core.Text.TermRulesV4Result>? FinishTerms { get; init; }
    internal Action<GalvaRa.Core.AlfabeEvent>? AlfabeLog { get; init; }
    internal Action<string, Guid>? KeepUnrecognized { get; init; }
    private string FinishText(string text) => FinishText(text, out _);

    private string FinishText(string text, out System.Collections.Generic.IReadOnlyList<string> termRules)
    {
        // Set to an empty list first, so every return path, including the blank-text one, hands
        // back a non-null list.
        termRules = [];
        var nStart = System.Diagnostics.Stopwatch.GetTimestamp();
        text = FormatNumbers(text);
        var nEnd = System.Diagnostics.Stopwatch.GetTimestamp();
        // The numbers stage is timed on its own, with the result stored in _stageNumbersMs.
        _stageNumbersMs = Ms(nStart, nEnd);

        // Blank text skips term correction and final cleanup entirely.
        if (string.IsNullOrWhiteSpace(text)) return text;

        try
        {
            // FinishTerms wins over CorrectTerms and is the only source of applied term rules;
            // with neither delegate set, only CleanFinal runs.
            if (FinishTerms != null)
            {
                var result = FinishTerms(text);
                termRules = result.Rules;
                return CleanFinal(result.Text);
            }

            return CleanFinal(CorrectTerms?.Invoke(text) ?? text);
        }
        catch (Exception ex) when (!AudioEndpointExceptionPolicy.IsCritical(ex))
        {
            // On a non-critical failure the numbers-formatted text still gets the final cleanup,
            // and term correction is skipped.
            return CleanFinal(text);
        }
        finally { _stageTermMs = Ms(nEnd, System.Diagnostics.Stopwatch.GetTimestamp()); }
    }

    private string CleanFinal(string text)
        => GalvaRa.Text.MetinZinciri.Final(text, AlfabeLog);

    internal DictationStageTimings LastStageTimings => Volatile.Read(ref _lastStageTimings);
    internal ProcessingTimeoutReport LastTimeout => Volatile.Read(ref _lastTimeout);
    /// <summary>
    /// True from the moment progress pieces are stored until ResetProgress clears them.
    /// </summary>
    internal bool HoldsPieces => Volatile.Read(ref _progressPieces) is not null;

    /// <summary>
    /// Clears the progress fields one by one with volatile writes; the wait time goes back to -1,
    /// not 0.
    /// </summary>
    private void ResetProgress()
    {
        Volatile.Write(ref _progressAudioMs, 0);
        Volatile.Write(ref _progressWaitStarted, 0);
        Volatile.Write(ref _progressWaitMs, -1);
        Volatile.Write(ref _progressBackend, null);
        Volatile.Write(ref _progressPieces, null);
    }

    private void RememberBackend()
    {
        var b = BackendName();
        // Null and "Unknown" never overwrite a backend name that was recorded earlier.
        if (b != null && b != "Unknown") Volatile.Write(ref _knownBackend, b);
    }

    /// <summary>
    /// A non-empty seen value other than "Unknown" wins; otherwise lastKnown, then seen. Example:
    /// ("Unknown", "A") gives "A"; ("", null) gives ""; (null, null) gives null.
    /// </summary>
    internal static string? KnownBackend(string? seen, string? lastKnown)
        => seen is { Length: > 0 } && seen != "Unknown" ? seen : lastKnown ?? seen;

    /// <summary>
    /// Rounds to one decimal place, e.g. 12.345 ms becomes 12.3.
    /// </summary>
    private static double Ms(long from, long to)
        => Math.Round(Stopwatch.GetElapsedTime(from, to).TotalMilliseconds, 1);

    public bool TryReservePhysicalCancel()
        => TryReservePhysicalCancel(out _);

    public bool TryReservePhysicalCancel(out DictationCancelSignal signal)
    {
        // The visible gate is preferred over the active one. The reservation succeeds only if that
        // gate's arbiter grants it.
        var gate = Volatile.Read(ref _visibleCancelGate) ?? Volatile.Read(ref _activeCancelGate);
        if (gate is not null && gate.Arbiter.TryReservePhysicalCancel())
        {
            // The signal carries the gate's generation, and CancelAsync(signal) passes it on as
            // the expected generation of the cancel command.
            signal = new DictationCancelSignal(gate.Generation);
            return true;
        }

        signal = default;
        return false;
    }

    private DictationState ProcessingState
    {
        get { lock (_snapshotSync) return _state; }
    }

    private DictationGeneration? ProcessingGeneration
    {
        get { lock (_snapshotSync) return _currentGeneration; }
    }

    internal int PendingUnexpectedStopCount => _pendingUnexpectedStops.Count;
    internal int PendingGuaranteedControlWriteCount
    {
        get
        {
            lock (_admissionSync)
                return (_guaranteedStopWriter is null ? 0 : 1) + (_guaranteedCancelWriter is null ? 0 : 1);
        }
    }

    public Task<DictationGeneration?> StartAsync()
    {
        var correlation = Guid.NewGuid();
        // One timestamp serves as both hook and UI-accepted time, which passes the check that UI
        // time is not earlier than hook time.
        var now = Stopwatch.GetTimestamp();
        return StartAsync(new DictationStartRequest(
            correlation,
            now,
            now,
            new DictationLatencyTrace(correlation)));
    }

    internal Task<DictationGeneration?> StartAsync(DictationStartRequest request)
    {
        ValidateStartRequest(request);
        lock (_admissionSync)
        {
            var existing = _pendingStartTask;
            // A second start returns the running one only if no command was queued after it. A
            // stop queued in between makes the next start queue a new command.
            if (existing is { IsCompleted: false } && _pendingStartStamp == _commandTailStamp)
                return existing;

            // Latency marks are recorded before the command is queued.
            request.Trace.TryMark(DictationLatencyStage.PhysicalHook, request.PhysicalHookTimestamp);
            request.Trace.TryMark(DictationLatencyStage.UiAccepted, request.UiAcceptedTimestamp);
            var completion = CompletionSource<DictationGeneration?>();
            var awaiter = completion.Task;
            // Stored before Enqueue because Enqueue may run or fail the command while this lock is
            // still held.
            _pendingStartTask = awaiter;
            try
            {
                _pendingStartStamp = Enqueue(new StartCommand(request, completion));
            }
            catch
            {
                // Clears the slot on a throw, such as after disposal, so later calls don't get a
                // task that never completes.
                _pendingStartTask = null;
                throw;
            }

            // Clears the slot only if it still holds this task, so a newer start is left alone; it
            // runs synchronously on the completing thread.
            _ = awaiter.ContinueWith(
                completed =>
                {
                    lock (_admissionSync)
                        if (ReferenceEquals(_pendingStartTask, completed))
                            _pendingStartTask = null;
                },
                CancellationToken.None,
                TaskContinuationOptions.ExecuteSynchronously,
                TaskScheduler.Default);
            return awaiter;
        }
    }

    private static void ValidateStartRequest(DictationStartRequest request)
    {
        ArgumentNullException.ThrowIfNull(request.Trace);
        // The correlation must be non-empty and equal to the trace's own id.
        if (request.CorrelationId == Guid.Empty || request.Trace.CorrelationId != request.CorrelationId)
            throw new ArgumentException("Start correlation must match the latency trace.", nameof(request));
        // Timestamps must not go backwards: hook 100 with UI 90 throws, while hook 100 with UI 100
        // passes.
        if (request.PhysicalHookTimestamp < 0 || request.UiAcceptedTimestamp < request.PhysicalHookTimestamp)
            throw new ArgumentOutOfRangeException(nameof(request), "Start timestamps must be monotonic.");
    }

    public Task<DictationCompletion> StopAsync()
    {
        lock (_admissionSync)
        {
            // Both guaranteed writers pending and the cancel stamped later means this stop comes
            // after a cancel that is still waiting for room. It waits for that cancel and reports
            // Superseded, without queuing.
            if (_guaranteedStopWriter is not null
                && _guaranteedCancelWriter is not null
                && _guaranteedCancelStamp > _guaranteedStopStamp)
            {
                return StopIgnoredAfterGuaranteedCancel();
            }

            // A stop still waiting for channel room is reused even if other commands were queued
            // after it.
            if (_guaranteedStopWriter is not null
                && _guaranteedStopTask is { IsCompleted: false })
                return _guaranteedStopTask;

            var existing = _pendingStopTask;
            if (existing is { IsCompleted: false } && _pendingStopStamp == _commandTailStamp)
                return existing;

            var completion = CompletionSource<DictationCompletion>();
            var awaiter = completion.Task;
            _pendingStopTask = awaiter;
            // The stop timestamp is taken when the request arrives, not when the pump reads it.
            try { _pendingStopStamp = Enqueue(new StopCommand(completion, Stopwatch.GetTimestamp())); }
            catch { _pendingStopTask = null; throw; }
            _ = awaiter.ContinueWith(
                completed =>
                {
                    lock (_admissionSync)
                        if (ReferenceEquals(_pendingStopTask, completed))
                            _pendingStopTask = null;
                },
                CancellationToken.None,
                TaskContinuationOptions.ExecuteSynchronously,
                TaskScheduler.Default);
            return awaiter;
        }
    }

    /// <summary>
    /// A null expected generation is passed on to the cancel command.
    /// </summary>
    public Task CancelAsync() => CancelAsync(null);

    public Task CancelAsync(DictationCancelSignal signal)
        => CancelAsync((DictationGeneration?)signal.Generation);

    private Task CancelAsync(DictationGeneration? expectedGeneration)
    {
        lock (_admissionSync)
        {
            // A guaranteed cancel is reused only if it targets the same expected generation.
            if (_guaranteedCancelWriter is not null
                && _guaranteedCancelTask is { IsCompleted: false }
                && _guaranteedCancelWriter.ExpectedGeneration == expectedGeneration)
                return _guaranteedCancelTask;

            var existing = _pendingCancelTask;
            // A cancel aimed at another generation always queues its own command.
            if (existing is { IsCompleted: false }
                && _pendingCancelStamp == _commandTailStamp
                && _pendingCancelGeneration == expectedGeneration)
                return existing;

            var completion = CompletionSource<bool>();
            // The plain Task wrapper is what is stored, returned and compared in the clean-up
            // continuation.
            var awaiter = AwaitBoolean(completion.Task);
            _pendingCancelTask = awaiter;
            // Stored with the task so the reuse check above can compare targets.
            _pendingCancelGeneration = expectedGeneration;
            try
            {
                _pendingCancelStamp = Enqueue(new CancelCommand(completion, expectedGeneration));
            }
            catch
            {
                _pendingCancelTask = null;
                throw;
            }

            _ = awaiter.ContinueWith(
                completed =>
                {
                    lock (_admissionSync)
                    {
                        if (!ReferenceEquals(_pendingCancelTask, completed))
                            return;
                        _pendingCancelTask = null;
                        _pendingCancelGeneration = null;
                    }
                },
                CancellationToken.None,
                TaskContinuationOptions.ExecuteSynchronously,
                TaskScheduler.Default);
            return awaiter;
        }
    }

    public Task DrainAsync()
    {
        lock (_admissionSync)
        {
            var existing = _pendingDrainTask;
            if (existing is { IsCompleted: false } && _pendingDrainStamp == _commandTailStamp)
                return existing;

            var completion = CompletionSource<bool>();
            var awaiter = AwaitBoolean(completion.Task);
            _pendingDrainTask = awaiter;
            // DrainAsync's task completes when this barrier command's completion source completes.
            try { _pendingDrainStamp = Enqueue(new BarrierCommand(completion)); }
            catch { _pendingDrainTask = null; throw; }
            _ = awaiter.ContinueWith(
                completed =>
                {
                    lock (_admissionSync)
                        if (ReferenceEquals(_pendingDrainTask, completed))
                            _pendingDrainTask = null;
                },
                CancellationToken.None,
                TaskContinuationOptions.ExecuteSynchronously,
                TaskScheduler.Default);
            return awaiter;
        }
    }

    private static async Task AwaitBoolean(Task<bool> task)
        => await task.ConfigureAwait(false);

    /// <summary>
    /// Unlike the other requests, nothing is merged or stamp-tracked here; every call queues a new
    /// command.
    /// </summary>
    internal Task<DictationGeneration?> PasteCanceledAsync(DictationStartRequest request, string text)
    {
        ValidateStartRequest(request);
        ArgumentException.ThrowIfNullOrWhiteSpace(text);
        var completion = CompletionSource<DictationGeneration?>();
        Enqueue(new PasteCanceledCommand(request, text, completion));
        return completion.Task;
    }

    private long Enqueue(Command command)
    {
        lock (_admissionSync)
        {
            // An existing process failure fails the command and returns stamp 0 instead of
            // throwing.
            var failure = CurrentProcessFailure();
            if (failure is not null)
            {
                FailCommand(command, failure);
                return 0;
            }
            // After shutdown has begun, callers get ObjectDisposedException, and their catch
            // blocks clear the pending slot.
            if (Volatile.Read(ref _shutdownStarted) != 0)
                throw new ObjectDisposedException(nameof(DictationCoordinator));
            // The stamp goes up only when the command actually entered the channel.
            if (_commands.Writer.TryWrite(command))
                return ++_commandTailStamp;

            // The failure is checked again because it may have been set between the first check
            // and the full-channel result.
            failure = CurrentProcessFailure();
            if (failure is not null)
            {
                FailCommand(command, failure);
                return 0;
            }
            // A full channel never drops stop or cancel. They get a stamp and are recorded with
            // the task their caller stored just before, and a tracked background write waits for
            // room.
            if (command is StopCommand or CancelCommand)
            {
                var stamp = ++_commandTailStamp;
                if (command is StopCommand stop)
                {
                    _guaranteedStopWriter = stop;
                    _guaranteedStopTask = _pendingStopTask;
                    _guaranteedStopStamp = stamp;
                }
                else
                {
                    _guaranteedCancelWriter = (CancelCommand)command;
                    _guaranteedCancelTask = _pendingCancelTask;
                    _guaranteedCancelStamp = stamp;
                }

                TrackBackground(WritePostedCommandAsync(command));
                return stamp;
            }

            // Start, drain and paste-canceled commands fail when the queue is full.
            FailCommand(command, new InvalidOperationException("DICTATION_COMMAND_QUEUE_SATURATED"));
            return 0;
        }
    }

    /// <summary>
    /// Queues commands without a caller-facing pending slot; a full channel falls back to the
    /// background write.
    /// </summary>
    private void Post(Command command)
    {
        lock (_admissionSync)
        {
            // The stamp is raised even when the write must wait, so any pending start, stop,
            // cancel or drain no longer matches the tail and won't be reused.
            _commandTailStamp++;
            if (_commands.Writer.TryWrite(command))
                return;
            TrackBackground(WritePostedCommandAsync(command));
        }
    }

    /// <summary>
    /// Waits for channel room until the coordinator's lifetime is canceled, and fails the command
    /// if the write can't finish.
    /// </summary>
    private async Task WritePostedCommandAsync(Command command)
    {
        try
        {
            await _commands.Writer.WriteAsync(command, _lifetime.Token).ConfigureAwait(false);
        }
        catch (OperationCanceledException) when (_lifetime.IsCancellationRequested)
        {
            // A process failure is reported ahead of the disposal error.
            FailCommand(command, CurrentProcessFailure() ?? new ObjectDisposedException(nameof(DictationCoordinator)));
        }
        catch (ChannelClosedException closed)
        {
            // A closed channel's inner exception is used when there is no process failure.
            FailCommand(command, CurrentProcessFailure() ?? closed.InnerException ?? new ObjectDisposedException(nameof(DictationCoordinator)));
        }
        catch (Exception e)
        {
            FailCommand(command, e);
            // Other exceptions fail the command and are rethrown, which faults the tracked
            // background task.
            throw;
        }
        finally
        {
            // Runs whether or not the write worked, so later stops and cancels stop reusing a
            // finished guaranteed writer.
            ReleaseGuaranteedWriter(command);
        }
    }

    private void ReleaseGuaranteedWriter(Command command)
    {
        lock (_admissionSync)
        {
            // Compared by reference, so finishing an older writer never clears a newer one.
            if (command is StopCommand stop && ReferenceEquals(_guaranteedStopWriter, stop))
            {
                _guaranteedStopWriter = null;
                _guaranteedStopTask = null;
                _guaranteedStopStamp = 0;
                return;
            }

            if (command is CancelCommand cancel && ReferenceEquals(_guaranteedCancelWriter, cancel))
            {
                _guaranteedCancelWriter = null;
                _guaranteedCancelTask = null;
                _guaranteedCancelStamp = 0;
            }
        }
    }

    /// <summary>
    /// Called from StopAsync while _admissionSync is held.
    /// </summary>
    private Task<DictationCompletion> StopIgnoredAfterGuaranteedCancel()
    {
        var cancelWriter = _guaranteedCancelWriter!;
        if (ReferenceEquals(_ignoredStopOwner, cancelWriter)
            && _ignoredStopAfterCancelTask is { IsCompleted: false })
            return _ignoredStopAfterCancelTask;

        var completion = CompleteIgnoredStopAfterCancelAsync(
            _guaranteedCancelTask ?? cancelWriter.Completion.Task);
        _ignoredStopOwner = cancelWriter;
        _ignoredStopAfterCancelTask = completion;
        _ = completion.ContinueWith(
            ignored =>
            {
                lock (_admissionSync)
                {
                    if (!ReferenceEquals(_ignoredStopAfterCancelTask, ignored))
                        return;
                    _ignoredStopAfterCancelTask = null;
                    _ignoredStopOwner = null;
                }
            },
            CancellationToken.None,
            TaskContinuationOptions.ExecuteSynchronously,
            TaskScheduler.Default);
        return completion;
    }

    private static async Task<DictationCompletion> CompleteIgnoredStopAfterCancelAsync(Task cancelTask)
    {
        await cancelTask.ConfigureAwait(false);
        // If the cancel faults, the await rethrows and this stop task faults too, instead of
        // reporting Superseded.
        return DictationCompletion.Superseded();
    }

    private void PostUnexpectedStop(
        DictationGeneration generation,
        DictationAutoStopReason reason = DictationAutoStopReason.CaptureEnded)
    {
        // Ignored unless the coordinator reports Recording for this same generation.
        if (State != DictationState.Recording || CurrentGeneration != generation)
            return;
        // A second request for a generation whose stop is still pending is dropped.
        if (!_pendingUnexpectedStops.TryAdd(generation, 0))
            return;

        var command = new UnexpectedStopCommand(generation, Stopwatch.GetTimestamp(), reason);
        lock (_admissionSync)
        {
            // The stamp is raised as in Post, which ends merging of any pending request.
            _commandTailStamp++;
            if (_commands.Writer.TryWrite(command))
                return;
            TrackBackground(WriteUnexpectedStopCommandAsync(command));
        }
    }

    private async Task WriteUnexpectedStopCommandAsync(UnexpectedStopCommand command)
    {
        // The generation's entry is removed only when the write failed, so a later unexpected stop
        // for it can be posted again.
        var written = false;
        try
        {
            await _commands.Writer.WriteAsync(command, _lifetime.Token).ConfigureAwait(false);
            written = true;
        }
        catch (OperationCanceledException) when (_lifetime.IsCancellationRequested)
        {
        }
        catch (ChannelClosedException)
        {
        }
        finally
        {
            // Cancellation and a closed channel are swallowed above, but any other exception still
            // reaches this finally and is rethrown to the tracked task.
            if (!written)
                _pendingUnexpectedStops.TryRemove(command.Generation, out _);
        }
    }
}
