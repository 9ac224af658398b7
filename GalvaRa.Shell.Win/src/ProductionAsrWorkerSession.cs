/*
 * Starts a speech-recognition worker process, authenticates it over a current-user named pipe, and
 * exchanges signed, sequence-numbered messages with it. StartAsync runs the handshake (ready, then
 * challenge and proof, then start and started). On any failure it disposes the half-built session,
 * so callers only ever receive a started one. TranscribeAsync sends one audio header and its
 * samples, then hands the gate and its timeout to ReadResultAsync, which reads the matching
 * result. Every exchange advances the shared _out and _in counters in step with the worker, and a
 * pipe-level failure is kept in _broken so later requests fail at once.
 */
using System.ComponentModel;
using System.Diagnostics;
using System.IO.Pipes;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Nodes;
using GalvaRa.AsrProductProtocol;
using GalvaRa.Core;

namespace GalvaRa.Shell.Win;

/// <summary>One transcription and the facts the worker put in its trace.</summary>
internal sealed record ProductionAsrWorkerResult(
    string Transcript,
    string? SpeechGate,
    string? Rescore,
    IReadOnlyList<AlfabeEvent> Alfabe,
    PromptTokenCounts? PromptCounts);

/// <summary>
/// Reads the options delegate on every start, so each worker gets the options current at that
/// moment, with WorkerGeneration replaced by the generation the caller passes.
/// </summary>
internal sealed class ProductionAsrWorkerSessionFactory(Func<ProductionAsrWorkerOptions> options) : IProductionAsrWorkerSessionFactory
{
    public async Task<IProductionAsrWorkerSession> StartAsync(long generation, CancellationToken cancellationToken)
        => await ProductionAsrWorkerSession.StartAsync(options() with { WorkerGeneration = generation }, cancellationToken)
            .ConfigureAwait(false);
}

/// <summary>
/// The shell's end of one worker process: its pipe, the session capability and both sequence
/// counters. Requests run one at a time; a request the caller abandons still finishes on the pipe
/// (within OperationTimeout) before the next one starts, so the exchange never falls out of step.
/// </summary>
internal sealed class ProductionAsrWorkerSession : IProductionAsrWorkerSession
{
    /// <summary>
    /// W is the direction every incoming message is checked against; S is stamped on every message
    /// sent.
    /// </summary>
    private const string W = ProductAsrProtocol.WorkerToSupervisor, S = ProductAsrProtocol.SupervisorToWorker;
    /// <summary>
    /// Serves both as the pipe's in and out buffer size and as the chunk size for audio written
    /// after a request header.
    /// </summary>
    private const int ChunkBytes = 1_048_576;
    private readonly ProductionAsrWorkerOptions _options;
    /// <summary>
    /// Fresh random bytes per session: handed to the worker in its environment, used to sign
    /// outgoing and verify incoming messages, and the source of the session id; DisposeAsync zeroes
    /// them.
    /// </summary>
    private readonly byte[] _capability = RandomNumberGenerator.GetBytes(32);
    private readonly string _session;
    /// <summary>
    /// One slot, held for a whole request from sending its header to reading its result, and for
    /// the stop message during disposal.
    /// </summary>
    private readonly SemaphoreSlim _gate = new(1, 1);
    /// <summary>
    /// Cancelled when the worker process exits, so any pipe operation whose token is linked to it
    /// stops waiting at once.
    /// </summary>
    private readonly CancellationTokenSource _exit = new();
    private readonly TaskCompletionSource _exited = new(TaskCreationOptions.RunContinuationsAsynchronously);
    private readonly List<IDisposable> _holds = [];
    private NamedPipeServerStream? _pipe;
    private Process? _process;
    private ProductStarted? _started;
    /// <summary>
    /// Set by the first pipe or protocol failure during a request; once set, every later
    /// TranscribeAsync rethrows this same exception and disposal skips the stop message.
    /// </summary>
    private ProductionAsrWorkerException? _broken;
    /// <summary>
    /// Next sequence number to send and to expect. Through the handshake: ready is read as 1,
    /// challenge sent as 1, proof read as 2, start sent as 2, started read as 3, so the first
    /// request header goes out as 3 and its result is expected as 4.
    /// </summary>
    private long _out = 1, _in = 1;
    /// <summary>
    /// _disposed is an int so Interlocked.Exchange can flip it exactly once; _pid stays 0 until the
    /// process has started and is the pid reported in failures.
    /// </summary>
    private int _pid, _disposed;

    private ProductionAsrWorkerSession(ProductionAsrWorkerOptions options)
    {
        _options = options;
        _session = ProductAsrAuthentication.SessionId(_capability);
    }

    public ProductStarted Started => _started ?? throw new InvalidOperationException();

    public Task Exited => _exited.Task;

    internal static async Task<ProductionAsrWorkerSession> StartAsync(ProductionAsrWorkerOptions options, CancellationToken cancellationToken)
    {
        var session = new ProductionAsrWorkerSession(options);
        try
        {
            // Any exception, caller cancellation included, disposes the session before it
            // propagates, killing a worker that may already be running and releasing its leases.
            await session.HandshakeAsync(cancellationToken).ConfigureAwait(false);
            return session;
        }
        catch
        {
            await session.DisposeAsync().ConfigureAwait(false);
            throw;
        }
    }

    private async Task HandshakeAsync(CancellationToken cancellationToken)
    {
        // Checked before any lease or process exists, hence pid 0 in the failure; with no
        // admission configured nothing is refused.
        if (_options.ResourceAdmission?.Evaluate(_options.ModelPath) is { Allowed: false })
            throw new ProductionAsrWorkerException(ProductionAsrWorkerFailure.ResourceUnavailable, 0, "ASR_RESOURCE_UNAVAILABLE");
        var start = new ProcessStartInfo(_options.WorkerExecutable) { UseShellExecute = false, CreateNoWindow = true };
        try
        {
            // A lease that cannot be taken surfaces as one of the exceptions filtered below and
            // becomes StartFailed; leases already added are released by disposal.
            if (_options.WorkerPackage is { } package) _holds.Add(ProductAsrWorkerPackageLease.Acquire(package));
            // Only the "Cuda12" runtime takes a GPU runtime lease, and only when TryLease returns
            // one; otherwise PATH stays as inherited.
            if (_options.Runtime == "Cuda12" && _options.CudaRuntime?.TryLease() is { } cuda)
            {
                // The worker finds the GPU runtime's libraries on its PATH while the lease holds them.
                _holds.Add(cuda);
                // The lease root goes ahead of the inherited PATH; with no PATH present the result
                // is the root followed by a lone separator.
                start.Environment["PATH"] = cuda.Root + Path.PathSeparator + (start.Environment.TryGetValue("PATH", out var path) ? path : null);
            }
        }
        catch (Exception error) when (error is InvalidDataException or InvalidOperationException or IOException or UnauthorizedAccessException)
        {
            throw new ProductionAsrWorkerException(ProductionAsrWorkerFailure.StartFailed, 0, error.Message);
        }

        // Combines this process id with 32 hex digits of randomness, so concurrent shells and
        // successive workers get distinct pipe names.
        var name = "asr-" + Environment.ProcessId + "-" + Convert.ToHexString(RandomNumberGenerator.GetBytes(16));
        _pipe = CurrentUserLocalNamedPipeFactory.Create(name, ChunkBytes, ChunkBytes);
        // The worker's arguments are positional: pipe name, then generation in the invariant
        // culture, then the runtime name.
        start.ArgumentList.Add(name);
        start.ArgumentList.Add(_options.WorkerGeneration.ToString(System.Globalization.CultureInfo.InvariantCulture));
        start.ArgumentList.Add(_options.Runtime);
        start.Environment[ProductAsrProtocol.CapabilityEnvironmentVariable] = Convert.ToHexString(_capability);
        // Applied last, so these entries override any variable set above, PATH included.
        foreach (var (key, value) in _options.ChildEnvironment ?? new Dictionary<string, string>()) start.Environment[key] = value;
        _process = new Process { StartInfo = start, EnableRaisingEvents = true };
        // Fires only because EnableRaisingEvents is set; it completes Exited and cancels _exit,
        // which aborts pending pipe operations linked to it.
        _process.Exited += (_, _) =>
        {
            _exited.TrySetResult();
            _exit.Cancel();
        };
        try
        {
            _process.Start();
            _pid = _process.Id;
        }
        catch (Exception error) when (error is Win32Exception or InvalidOperationException)
        {
            // A process that never started is disposed and cleared so DisposeAsync does not try to
            // kill it.
            _process.Dispose();
            _process = null;
            throw new ProductionAsrWorkerException(ProductionAsrWorkerFailure.StartFailed, 0, "ASR_WORKER_START_FAILED");
        }

        // One StartupTimeout budget covers the connection and all three exchanges, and the worker
        // exiting cancels it too.
        using var timeout = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken, _exit.Token);
        timeout.CancelAfter(_options.StartupTimeout);
        // The handshake uses the fixed handshake id as both recording and request id, so its
        // replies are bound to no recording.
        var handshake = new ProductAsrIdentity(_session, _options.WorkerGeneration, ProductAsrProtocol.HandshakeId, ProductAsrProtocol.HandshakeId);
        try
        {
            await _pipe.WaitForConnectionAsync(timeout.Token).ConfigureAwait(false);
            var ready = await ProductControlCodec.ReadAsync<ProductWorkerReady>(_pipe, timeout.Token).ConfigureAwait(false);
            // The ready record must equal the expected one in every field except the worker's own
            // creation time, which is copied in; a wrong version, direction, sequence, kind,
            // session, generation or pid rejects the worker.
            if (ready != new ProductWorkerReady(1, W, _in, ProductAsrProtocol.ReadyKind, _session, _options.WorkerGeneration, _pid, ready.WorkerCreationFileTime))
                throw Rejected("ASR_WORKER_READY_INVALID");
            _in++;

            // A fresh lowercase 64-hex-digit challenge that the proof must echo exactly.
            var challenge = Convert.ToHexString(RandomNumberGenerator.GetBytes(32)).ToLowerInvariant();
            await Send(new ProductChallenge(1, S, _out++, ProductAsrProtocol.ChallengeKind, _session, _options.WorkerGeneration,
                handshake.RecordingId, handshake.RequestId, challenge, ""), timeout.Token).ConfigureAwait(false);
            var proof = await ReadAsync<ProductProof>(ProductAsrProtocol.ProofKind, handshake, timeout.Token).ConfigureAwait(false);
            // Besides echoing the challenge, the proof must name the pid this shell started and
            // this shell's own pid as the parent.
            if (proof.Challenge != challenge || proof.WorkerProcessId != _pid || proof.ParentProcessId != Environment.ProcessId)
                throw Rejected("ASR_WORKER_PROOF_INVALID");

            await Send(new ProductStart(1, S, _out++, ProductAsrProtocol.StartKind, _session, _options.WorkerGeneration,
                handshake.RecordingId, handshake.RequestId, "tr", _options.ModelPath, _options.ModelSha256, _options.DevAsrConfig, ""), timeout.Token).ConfigureAwait(false);
            var started = await ReadAsync<ProductStarted>(ProductAsrProtocol.StartedKind, handshake, timeout.Token).ConfigureAwait(false);
            if (started.WorkerProcessId != _pid) throw Rejected("ASR_WORKER_STARTED_INVALID");
            // A worker refusal is not a protocol fault: ASR_BACKEND_UNAVAILABLE maps to
            // ResourceUnavailable, any other code to StartFailed, and the worker's code becomes
            // the message.
            if (!started.IsSuccess)
                throw new ProductionAsrWorkerException(
                    started.Code == "ASR_BACKEND_UNAVAILABLE" ? ProductionAsrWorkerFailure.ResourceUnavailable : ProductionAsrWorkerFailure.StartFailed,
                    _pid, started.Code);
            _started = started;
        }
        catch (Exception error) when (error is not ProductionAsrWorkerException && !cancellationToken.IsCancellationRequested)
        {
            // Worker exceptions pass through unchanged, and caller cancellation propagates as it
            // was thrown; anything else is classified, with timeout.IsCancellationRequested
            // telling a timeout apart from other failures.
            throw await ClassifyAsync(error, timeout.IsCancellationRequested).ConfigureAwait(false);
        }
        // Reached only once _started is set; the timings callback runs outside the try, so an
        // exception from it is not classified but still disposes the session through StartAsync.
        if (_started.StartupTimings is { } timings) _options.StartupReady?.Invoke(_options.WorkerGeneration, timings);
    }

    /// <summary>
    /// Caller cancellation only stops the wait for the gate or for the result; the pipe I/O runs on
    /// a timeout linked to worker exit alone, so an abandoned request still consumes its own
    /// result.
    /// </summary>
    public async Task<ProductionAsrWorkerResult> TranscribeAsync(float[] samples16kMono, string recordingId, string hints,
        bool piece, string[]? termBoostTerms, CancellationToken ct)
    {
        await _gate.WaitAsync(ct).ConfigureAwait(false);
        Task<(ProductResult? Result, ProductionAsrWorkerException? Error)> reading;
        try
        {
            // Checked inside the gate, so a request queued behind disposal's stop message fails
            // here.
            if (Volatile.Read(ref _disposed) != 0) throw new ProductionAsrWorkerException(ProductionAsrWorkerFailure.Disposed, _pid, "ASR_WORKER_DISPOSED");
            if (_broken is { } broken) throw broken;
            // A new request id per call binds the result to this request; the recording id is the
            // caller's.
            var identity = new ProductAsrIdentity(_session, _options.WorkerGeneration, recordingId, Guid.NewGuid().ToString("N"));
            // Built before anything is sent: audio or hints outside policy fail this request only.
            var header = ProductAudioCodec.CreateHeader(_capability, identity, _out, samples16kMono, ChunkBytes, hints, piece, termBoostTerms);
            // The number is consumed only after the header was built, so a header rejected by
            // policy leaves _out unchanged and the session usable.
            _out++;
            var timeout = CancellationTokenSource.CreateLinkedTokenSource(_exit.Token);
            timeout.CancelAfter(_options.OperationTimeout);
            try
            {
                await ProductControlCodec.WriteAsync(_pipe!, header, timeout.Token).ConfigureAwait(false);
                await ProductAudioCodec.WriteAsync(_pipe!, samples16kMono, ChunkBytes, timeout.Token).ConfigureAwait(false);
            }
            catch (Exception error)
            {
                timeout.Dispose();
                // A failed or timed-out write is stored in _broken, so every later request
                // rethrows it.
                throw _broken = await ClassifyAsync(error, timeout.IsCancellationRequested).ConfigureAwait(false);
            }
            // From here the reading task owns both the gate and the timeout source; this method
            // releases neither.
            reading = ReadResultAsync(identity, timeout);
        }
        catch
        {
            // Reached only when no reading task was created, so the gate is released exactly once.
            _gate.Release();
            throw;
        }

        // WaitAsync(ct) lets the caller leave with an OperationCanceledException while the read
        // goes on and later releases the gate itself.
        var (result, failure) = await reading.WaitAsync(ct).ConfigureAwait(false);
        if (failure is not null) throw failure;
        // A result the worker reports as failed ends only this request and does not set _broken.
        if (!result!.IsSuccess) throw new ProductionAsrWorkerException(ProductionAsrWorkerFailure.ManagedFailure, _pid, result.Code);
        return Parse(result);
    }

    /// <summary>Owns the gate and the timeout from here on, so the caller may walk away.</summary>
    private async Task<(ProductResult?, ProductionAsrWorkerException?)> ReadResultAsync(ProductAsrIdentity identity, CancellationTokenSource timeout)
    {
        try
        {
            return (await ReadAsync<ProductResult>(ProductAsrProtocol.ResultKind, identity, timeout.Token).ConfigureAwait(false), null);
        }
        catch (Exception error)
        {
            // Any read failure, timeout included, is stored in _broken and returned as a value, so
            // nothing goes unobserved when the caller has already left.
            return (null, _broken = await ClassifyAsync(error, timeout.IsCancellationRequested).ConfigureAwait(false));
        }
        finally
        {
            timeout.Dispose();
            _gate.Release();
        }
    }

    /// <summary>
    /// The transcript is always returned; trace fields that are missing stay null or empty.
    /// </summary>
    private static ProductionAsrWorkerResult Parse(ProductResult result)
    {
        string? gate = null, rescore = null;
        IReadOnlyList<AlfabeEvent> alfabe = [];
        PromptTokenCounts? counts = null;
        try
        {
            // A trace that is not a JSON object, such as an array, leaves every field at its
            // default.
            if (JsonNode.Parse(result.Trace) is JsonObject trace)
            {
                // GetValue<string> throws for a non-string value, and the catch below keeps only
                // fields read before it: a numeric "rescore" keeps gate but loses alfabe and
                // counts.
                gate = (trace[ProductAsrProtocol.SpeechGateTraceKey] as JsonValue)?.GetValue<string>();
                rescore = (trace["rescore"] as JsonValue)?.GetValue<string>();
                if (trace["alfabe"] is JsonArray events) alfabe = events.Deserialize<AlfabeEvent[]>() ?? [];
                if (trace["promptCounts"] is JsonObject prompt) counts = prompt.Deserialize<PromptTokenCounts>();
            }
        }
        catch (Exception error) when (error is JsonException or InvalidOperationException or FormatException) { }
        return new(result.Transcript, gate, rescore, alfabe, counts);
    }

    private async Task<T> ReadAsync<T>(string kind, ProductAsrIdentity identity, CancellationToken ct)
        where T : IProductAsrAuthenticatedMessage, IProductAsrBoundMessage
    {
        var value = await ProductControlCodec.ReadAsync<T>(_pipe!, ct).ConfigureAwait(false);
        // The validator rejects a message with the wrong direction, identity, sequence number or
        // kind before its MAC is checked.
        new ProductAsrSequenceValidator(W, identity, _in).Accept(value, kind);
        if (!ProductAsrAuthentication.Verify(_capability, value))
            throw new ProductAsrProtocolException(ProductAsrProtocolError.BadMac, "message MAC does not verify");
        // _in advances only for a message that passed both checks.
        _in++;
        return value;
    }

    private Task Send(ProductChallenge value, CancellationToken ct) => ProductControlCodec.WriteAsync(_pipe!, ProductAsrAuthentication.Sign(_capability, value), ct);
    private Task Send(ProductStart value, CancellationToken ct) => ProductControlCodec.WriteAsync(_pipe!, ProductAsrAuthentication.Sign(_capability, value), ct);

    /// <summary>
    /// A broken pipe usually means the worker died: it gets a moment to be seen exiting before the
    /// failure is called a protocol one.
    /// </summary>
    private async Task<ProductionAsrWorkerException> ClassifyAsync(Exception error, bool timedOut)
    {
        if (error is ProductionAsrWorkerException known) return known;
        // Gives a dying worker up to one second to report its exit, so a broken pipe caused by
        // that exit is reported as WorkerExited.
        if (_process is not null && !_exited.Task.IsCompleted)
            await Task.WhenAny(_exited.Task, Task.Delay(TimeSpan.FromSeconds(1))).ConfigureAwait(false);
        // Exit takes precedence over every other cause, including a timeout that fired at the same
        // moment.
        if (_exited.Task.IsCompleted)
            return new(ProductionAsrWorkerFailure.WorkerExited, _pid, "ASR_WORKER_EXITED");
        if (timedOut && error is OperationCanceledException)
            return new(ProductionAsrWorkerFailure.TimedOut, _pid, "ASR_WORKER_TIMEOUT");
        // For example, an IOException from a live worker becomes ASR_PIPE_IOException, and a
        // protocol exception becomes ASR_PROTOCOL_ followed by its code.
        return new(ProductionAsrWorkerFailure.ProtocolRejected, _pid,
            error is ProductAsrProtocolException protocol ? "ASR_PROTOCOL_" + protocol.Code : "ASR_PIPE_" + error.GetType().Name);
    }

    private ProductionAsrWorkerException Rejected(string code) => new(ProductionAsrWorkerFailure.ProtocolRejected, _pid, code);

    /// <summary>Signed stop once the worker is idle, ShutdownTimeout for its exit, then kill.</summary>
    public async ValueTask DisposeAsync()
    {
        // Only the first call does any work; later calls return at once.
        if (Interlocked.Exchange(ref _disposed, 1) != 0) return;
        // Its clock starts here, so time spent waiting for the gate below is taken from the same
        // budget that bounds the stop write and the exit wait.
        using var shutdown = new CancellationTokenSource(_options.ShutdownTimeout);
        if (_process is { } process)
        {
            // The stop goes only to a started, unbroken, still-running worker, and only if an
            // in-flight request ends within ShutdownTimeout; otherwise the worker is killed
            // without one.
            var idle = _started is not null && _broken is null && !_exited.Task.IsCompleted
                && await _gate.WaitAsync(_options.ShutdownTimeout).ConfigureAwait(false);
            try
            {
                if (idle)
                {
                    // Uses the handshake ids because the stop belongs to no recording, and takes a
                    // sequence number like any other message.
                    await ProductControlCodec.WriteAsync(_pipe!, ProductAsrAuthentication.Sign(_capability,
                        new ProductStop(1, S, _out++, ProductAsrProtocol.StopKind, _session, _options.WorkerGeneration,
                            ProductAsrProtocol.HandshakeId, ProductAsrProtocol.HandshakeId, "shutdown", "")), shutdown.Token).ConfigureAwait(false);
                    await _exited.Task.WaitAsync(shutdown.Token).ConfigureAwait(false);
                }
            }
            catch (Exception error) when (error is IOException or OperationCanceledException or ObjectDisposedException or ProductAsrProtocolException) { }
            // A request queued behind the stop now sees the session disposed.
            if (idle) _gate.Release();
            try
            {
                // Kills the whole process tree if the worker is still running, whether or not the
                // stop was sent.
                if (!process.HasExited) process.Kill(entireProcessTree: true);
            }
            catch (Exception error) when (error is InvalidOperationException or Win32Exception) { }
            process.Dispose();
        }
        _pipe?.Dispose();
        // The GPU runtime lease goes before the package lease it was taken under.
        for (var i = _holds.Count - 1; i >= 0; i--) _holds[i].Dispose();
        // Cleared last, after the final signed message has been written.
        CryptographicOperations.ZeroMemory(_capability);
    }
}
