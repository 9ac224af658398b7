/*
 * Starts the real worker through dotnet with a fresh pipe name, the session number 7 and the Cpu
 * backend, passes the capability key in hex through an environment variable, and plays the
 * supervisor: it serves the pipe, reads ready, sends a signed challenge, checks the proof, then
 * sends start and reads started. Every message the test sends takes the next value of a single
 * sequence counter. Each test gets its own worker, pipe and key from the constructor, and Dispose
 * kills any worker still running.
 */
using System.Diagnostics;
using System.IO.Pipes;
using System.Security.Cryptography;
using GalvaRa.AsrProductProtocol;

namespace GalvaRa.Tests;

/// <summary>Starts the real worker process the way the shell does and plays the shell's side of the exchange.</summary>
public sealed class WorkerTests : IDisposable
{
    private const string S = ProductAsrProtocol.SupervisorToWorker;
    private readonly string _folder = Directory.CreateTempSubdirectory("galvara-worker-").FullName;
    private readonly byte[] _capability = RandomNumberGenerator.GetBytes(32);
    private readonly string _pipeName = "galvara-test-" + Guid.NewGuid().ToString("N");
    private readonly NamedPipeServerStream _pipe;
    private readonly Process _worker;
    private readonly string _session;
    private readonly ProductAsrIdentity _handshake;
    /// <summary>
    /// The next outgoing sequence number; each send consumes one, since a repeated number is
    /// refused.
    /// </summary>
    private long _out = 1;

    public WorkerTests()
    {
        _session = ProductAsrAuthentication.SessionId(_capability);
        // The handshake identity uses HandshakeId for both recording and request, and 7 matches
        // the number passed on the command line.
        _handshake = new(_session, 7, ProductAsrProtocol.HandshakeId, ProductAsrProtocol.HandshakeId);
        _pipe = new NamedPipeServerStream(_pipeName, PipeDirection.InOut, 1, PipeTransmissionMode.Byte, PipeOptions.Asynchronous);
        var start = new ProcessStartInfo("dotnet") { ArgumentList = { Path.Combine(AppContext.BaseDirectory, "GalvaRa.AsrWorker.dll"), _pipeName, "7", "Cpu" }, RedirectStandardError = true };
        start.Environment[ProductAsrProtocol.CapabilityEnvironmentVariable] = Convert.ToHexString(_capability);
        _worker = Process.Start(start)!;
        // Standard error is redirected and read continuously so that output the worker writes
        // there is drained.
        _worker.ErrorDataReceived += (_, _) => { };
        _worker.BeginErrorReadLine();
    }

    private async Task<ProductStarted> StartAsync(string modelPath)
    {
        // The worker connects on its own after starting; 30 seconds bounds the wait.
        await _pipe.WaitForConnectionAsync().WaitAsync(TimeSpan.FromSeconds(30));
        var ready = await ProductControlCodec.ReadAsync<ProductWorkerReady>(_pipe, default);
        // The ready message must name the process this test started, and the proof must name this
        // test process as its parent.
        Assert.Equal(_worker.Id, ready.WorkerProcessId);
        await Send(ProductAsrAuthentication.Sign(_capability, new ProductChallenge(1, S, _out++, ProductAsrProtocol.ChallengeKind, _session, 7, "handshake", "handshake", "c-1", "")));
        var proof = await ProductControlCodec.ReadAsync<ProductProof>(_pipe, default);
        Assert.True(ProductAsrAuthentication.Verify(_capability, proof));
        Assert.Equal(Environment.ProcessId, proof.ParentProcessId);
        // Start asks for Turkish with the given model path; the reply is checked as sequence 3
        // from the worker and must carry a valid MAC.
        await Send(ProductAsrAuthentication.Sign(_capability, new ProductStart(1, S, _out++, ProductAsrProtocol.StartKind, _session, 7, "handshake", "handshake", "tr", modelPath, "", "", "")));
        var started = await ProductControlCodec.ReadAsync<ProductStarted>(_pipe, default);
        new ProductAsrSequenceValidator(ProductAsrProtocol.WorkerToSupervisor, _handshake, 3).Accept(started, ProductAsrProtocol.StartedKind);
        Assert.True(ProductAsrAuthentication.Verify(_capability, started));
        return started;
    }

    private Task Send<T>(T message) => ProductControlCodec.WriteAsync(_pipe, message, default);

    [Fact]
    public async Task Transcribes_a_recording_and_stops()
    {
        var model = Path.Combine(_folder, "tiny.bin");
        TinyWhisperModel.Write(model);
        var started = await StartAsync(model);
        Assert.True(started.IsSuccess, started.Code);
        Assert.Equal("Cpu", started.Backend);

        var samples = Enumerable.Range(0, 32_000).Select(i => 0.3f * MathF.Sin(i * 0.05f)).ToArray();
        var identity = new ProductAsrIdentity(_session, 7, "rec-1", "req-1");
        // The audio header takes the next sequence number and is followed directly by the samples.
        await Send(ProductAudioCodec.CreateHeader(_capability, identity, _out++, samples, hints: "GitHub"));
        await ProductAudioCodec.WriteAsync(_pipe, samples, 1_048_576, default);
        var result = await ProductControlCodec.ReadAsync<ProductResult>(_pipe, default);
        Assert.True(ProductAsrAuthentication.Verify(_capability, result));
        Assert.True(result.IsSuccess, result.Code);
        Assert.Equal(("rec-1", "req-1"), (result.RecordingId, result.RequestId));
        // The result trace must show that the speech gate passed.
        Assert.Contains("\"speechGate\":\"passed\"", result.Trace);

        // A signed stop with the reason exit must end the worker with code 0.
        await Send(ProductAsrAuthentication.Sign(_capability, new ProductStop(1, S, _out++, ProductAsrProtocol.StopKind, _session, 7, "rec-1", "req-1", "exit", "")));
        await _worker.WaitForExitAsync().WaitAsync(TimeSpan.FromSeconds(30));
        Assert.Equal(0, _worker.ExitCode);
    }

    [Fact]
    public async Task Ends_quietly_when_the_shell_closes_its_pipe_without_a_stop()
    {
        var model = Path.Combine(_folder, "tiny.bin");
        TinyWhisperModel.Write(model);
        Assert.True((await StartAsync(model)).IsSuccess);
        // Closing the pipe without a stop must also end the worker with code 0.
        _pipe.Dispose();
        await _worker.WaitForExitAsync().WaitAsync(TimeSpan.FromSeconds(30));
        Assert.Equal(0, _worker.ExitCode);
    }

    [Fact]
    public async Task Refuses_a_challenge_with_a_forged_mac()
    {
        await _pipe.WaitForConnectionAsync().WaitAsync(TimeSpan.FromSeconds(30));
        await ProductControlCodec.ReadAsync<ProductWorkerReady>(_pipe, default);
        // A challenge signed with a different random key makes the worker exit with a non-zero
        // code.
        var forged = ProductAsrAuthentication.Sign(RandomNumberGenerator.GetBytes(32),
            new ProductChallenge(1, S, 1, ProductAsrProtocol.ChallengeKind, _session, 7, "handshake", "handshake", "c-1", ""));
        await Send(forged);
        await _worker.WaitForExitAsync().WaitAsync(TimeSpan.FromSeconds(30));
        Assert.NotEqual(0, _worker.ExitCode);
    }

    [Fact]
    public async Task Reports_a_missing_model_in_started()
    {
        // A missing model is reported as a failed started reply with the code ASR_MODEL_MISSING.
        var started = await StartAsync(Path.Combine(_folder, "missing.bin"));
        Assert.False(started.IsSuccess);
        Assert.Equal("ASR_MODEL_MISSING", started.Code);
    }

    public void Dispose()
    {
        if (!_worker.HasExited) _worker.Kill();
        _worker.Dispose();
        _pipe.Dispose();
        Directory.Delete(_folder, true);
    }
}
