/*
 * Runs one speech-recognition worker over a named pipe, taking its pipe name, generation and
 * backend from the arguments and a 32-byte capability from the environment. The startup exchange
 * runs in a fixed order: ready, challenge, proof, start, started. After that the worker loops,
 * answering each audio header and its audio with one signed result, until a stop arrives or the
 * pipe closes. Link holds the capability and both sequence counters, so every outgoing message
 * takes a number from NextOut and every incoming one must pass Link's order and MAC checks.
 */
using System.Buffers.Binary;
using System.IO.Pipes;
using System.Text.Json;
using GalvaRa.AsrProductProtocol;
using GalvaRa.Core;

namespace GalvaRa.AsrWorker;

/// <summary>
/// The code is also used as the exception message.
/// </summary>
internal sealed class ProductWorkerManagedException(string code) : Exception(code)
{
    /// <summary>
    /// TranscribeAsync sends this code as the result code in place of the generic
    /// ASR_TRANSCRIBE_FAILED.
    /// </summary>
    internal string Code { get; } = code;
}

/// <summary>
/// The ASR worker: connects to the shell's named pipe, proves it holds the session capability,
/// loads Whisper once and transcribes every recording the shell sends until it says stop.
/// Started as <c>GalvaRa.AsrWorker.exe &lt;pipe name&gt; &lt;worker generation&gt; &lt;runtime&gt;</c>; the
/// capability arrives as hex in <see cref="ProductAsrProtocol.CapabilityEnvironmentVariable"/>.
/// </summary>
internal static class Program
{
    /// <summary>
    /// W is the direction stamped on every outgoing message; S is the direction Link's sequence
    /// check expects on incoming ones.
    /// </summary>
    private const string W = ProductAsrProtocol.WorkerToSupervisor, S = ProductAsrProtocol.SupervisorToWorker;
    /// <summary>Recordings shorter than this take the short-dictation prompt unless path.short_ms says otherwise.</summary>
    private const int ShortDictationMs = 10_000;

    private static async Task<int> Main(string[] args)
    {
        // Exit codes: 2 for bad arguments or capability, 1 when the engine cannot load, and 0
        // after a stop or a closed pipe.
        if (args.Length != 3 || !long.TryParse(args[1], out var generation) || !Enum.TryParse<AsrBackend>(args[2], out var runtime)) return 2;
        // A missing variable becomes an empty string, which decodes to an empty array and then
        // fails the length check below.
        var capability = Convert.FromHexString(Environment.GetEnvironmentVariable(ProductAsrProtocol.CapabilityEnvironmentVariable) ?? "");
        // The capability is cleared from this process's environment as soon as it has been read.
        Environment.SetEnvironmentVariable(ProductAsrProtocol.CapabilityEnvironmentVariable, null);
        if (capability.Length != 32) return 2;
        await using var pipe = new NamedPipeClientStream(".", args[0], PipeDirection.InOut, PipeOptions.Asynchronous);
        // The timeout is in milliseconds; if no server accepts within 30 s, ConnectAsync throws
        // and the worker ends.
        await pipe.ConnectAsync(30_000);
        var link = new Link(pipe, capability, generation);
        // The handshake messages carry HandshakeId as both recording id and request id, and the
        // challenge and start replies must match that identity.
        var handshake = new ProductAsrIdentity(link.Session, generation, ProductAsrProtocol.HandshakeId, ProductAsrProtocol.HandshakeId);
        using var self = System.Diagnostics.Process.GetCurrentProcess();
        // The process id together with the start time as UTC file time identifies this exact
        // process instance in the ready and proof messages.
        var created = self.StartTime.ToFileTimeUtc();
        // Ready goes out unsigned through the codec but still takes outgoing number 1, so the
        // proof is sent as number 2.
        await ProductControlCodec.WriteAsync(pipe, new ProductWorkerReady(1, W, link.NextOut(), ProductAsrProtocol.ReadyKind, link.Session, generation, Environment.ProcessId, created), default);

        var challenge = await link.ReadAsync<ProductChallenge>(ProductAsrProtocol.ChallengeKind, handshake);
        var (parentId, parentCreated) = ParentProcess();
        // The proof echoes the challenge value and adds this process's and its parent's
        // identities.
        await link.WriteAsync(new ProductProof(1, W, link.NextOut(), ProductAsrProtocol.ProofKind, link.Session, generation, handshake.RecordingId, handshake.RequestId,
            challenge.Challenge, Environment.ProcessId, created, parentId, parentCreated, ""));

        var start = await link.ReadAsync<ProductStart>(ProductAsrProtocol.StartKind, handshake);
        // Load turns known failures into a code instead of throwing, so Started can always be
        // sent.
        var (engine, code, dev) = Load(start, runtime);
        var timings = engine?.StartupTimings;
        // Started is sent even when loading failed; without an engine it reports the requested
        // runtime and empty device fields.
        await link.WriteAsync(new ProductStarted(1, W, link.NextOut(), ProductAsrProtocol.StartedKind, link.Session, generation, handshake.RecordingId, handshake.RequestId,
            engine is not null, code, (engine?.Probe.Backend ?? runtime).ToString(), Environment.ProcessId, ProductAsrProtocol.WorkerSpeechGate,
            engine?.Probe.Device ?? "", dev?.Canonical() ?? "", "")
        {
            StartupTimings = timings is null ? null : new(timings.Milliseconds(StartupWarmPart.MainProbe), timings.Milliseconds(StartupWarmPart.ShortWarm),
                timings.Milliseconds(StartupWarmPart.CoreWarm), timings.Milliseconds(StartupWarmPart.VadWarm))
        });
        if (engine is null) return 1;

        // The engine is disposed asynchronously on every way out of the loop.
        await using (engine)
        {
            // A shell that ends without a stop closes the pipe: the worker then ends quietly.
            try
            {
                while (true)
                {
                    using var frame = await ProductControlCodec.ReadFrameAsync(pipe, ProductAsrProtocol.MaximumControlFrameBytes, default);
                    // Only stop is handled specially; any other frame kind is decoded as an audio
                    // header.
                    if (frame.Kind == ProductAsrProtocol.StopKind)
                    {
                        // A stop must still pass the order and MAC checks before the worker exits
                        // with 0.
                        link.Accept(frame.Decode<ProductStop>(), ProductAsrProtocol.StopKind);
                        return 0;
                    }
                    var header = frame.Decode<ProductAudioHeader>();
                    // The header is checked before its audio is read, so the incoming counter
                    // advances once per header and never for the audio body.
                    link.Accept(header, ProductAsrProtocol.AudioHeaderKind);
                    using var audio = await ProductAudioCodec.ReadAsync(pipe, header, capability, default);
                    // dev is non-null here because Load returns it whenever it returns an engine.
                    var (ok, resultCode, transcript, trace) = await TranscribeAsync(engine, dev!, header, audio.Samples);
                    await link.WriteAsync(new ProductResult(1, W, link.NextOut(), ProductAsrProtocol.ResultKind, link.Session, generation, header.RecordingId, header.RequestId,
                        ok, resultCode, transcript, trace, ""));
                }
            }
            catch (Exception error) when (error is IOException
                or ProductAsrProtocolException { Code: ProductAsrProtocolError.FrameTruncated })
            {
                // A closed pipe shows up as an IOException or a truncated frame, and both end the
                // worker with 0.
                return 0;
            }
        }
    }

    private static (WhisperAsrEngine? Engine, string Code, AsrDevConfig? Dev) Load(ProductStart start, AsrBackend runtime)
    {
        try
        {
            // The dev config is parsed first, so an invalid one is reported as
            // ASR_DEV_CONFIG_INVALID before any model load is attempted.
            var dev = AsrDevConfig.FromCanonical(start.DevConfig);
            var options = TermBoostPreference.Apply(new WhisperEngineOptions
            {
                ModelPath = start.ModelPath,
                Language = start.Language,
                Runtime = runtime,
                UseGpu = runtime != AsrBackend.Cpu,
                Tuning = AsrTuning.From(dev),
            });
            return (new WhisperAsrEngine(options, Console.Error.WriteLine), "OK", dev);
        }
        catch (AsrBackendUnavailableException) { return (null, "ASR_BACKEND_UNAVAILABLE", null); }
        catch (AsrDevConfigException) { return (null, "ASR_DEV_CONFIG_INVALID", null); }
        catch (FileNotFoundException) { return (null, "ASR_MODEL_MISSING", null); }
        catch (Exception error) when (error is not OutOfMemoryException)
        {
            // Only the exception type name is written to stderr.
            Console.Error.WriteLine("asr_start_failed:" + error.GetType().Name);
            return (null, "ASR_START_FAILED", null);
        }
    }

    /// <summary>
    /// Digital silence is refused before Whisper runs ("rejected"); everything else is transcribed
    /// with the header's hints and re-scored with the user's words. The speech-gate and rescore
    /// facts ride in the trace JSON (<see cref="ProductAsrProtocol.SpeechGateTraceKey"/>, "rescore").
    /// </summary>
    private static async Task<(bool Ok, string Code, string Transcript, string Trace)> TranscribeAsync(
        WhisperAsrEngine engine, AsrDevConfig dev, ProductAudioHeader header, float[] samples)
    {
        // The engine writes into the trace only when dev.Trace is set, but the speech-gate and
        // rescore keys are filled in either way.
        var trace = new AsrTrace();
        if (dev.Trace) engine.UseTrace(trace);
        try
        {
            // Silence still succeeds with an empty transcript, so the shell sees a normal result.
            if (SpeechActivityEstimate.IsDigitalSilence(samples, AsrTuning.From(dev)))
            {
                trace.Set(ProductAsrProtocol.SpeechGateTraceKey, "rejected");
                return (true, "OK", "", trace.ToJson());
            }
            trace.Set(ProductAsrProtocol.SpeechGateTraceKey, "passed");
            engine.UseTermBoostTerms(header.TermBoostTerms ?? []);
            engine.UseSinglePiece(header.Piece);
            // At 16 samples per millisecond the default threshold is 160,000 samples; for example,
            // a 9.5 s clip of 152,000 samples takes the short prompt, and path.short_ms = 5000
            // lowers the threshold to 80,000.
            var text = await engine.TranscribeHintedAsync(samples, header.Hints, shortDictation: samples.Length < 16 * (dev.Integer("path.short_ms") ?? ShortDictationMs));
            text = engine.RescoreWithUserWords(samples, text, header.Hints, out var outcome);
            trace.Set("rescore", outcome.ToString());
            trace.Set("alfabe", JsonSerializer.SerializeToNode(engine.DrainAlfabeEvents()));
            if (engine.DrainPromptCounts() is { } counts) trace.Set("promptCounts", JsonSerializer.SerializeToNode(counts));
            var json = trace.ToJson();
            // If the full trace does not fit alongside the text, the truncated trace is sent and
            // the transcript is kept.
            return (true, "OK", text, ProductAsrProtocol.TraceFits(json, text) ? json : trace.Truncated());
        }
        catch (ProductWorkerManagedException managed) { return (false, managed.Code, "", trace.ToJson()); }
        catch (Exception error) when (error is not OutOfMemoryException)
        {
            Console.Error.WriteLine("asr_transcribe_failed:" + error.GetType().Name);
            return (false, "ASR_TRANSCRIBE_FAILED", "", trace.ToJson());
        }
    }

    /// <summary>The shell that started this worker, by id and creation time, for the proof.</summary>
    private static (int Id, long CreationFileTime) ParentProcess()
    {
        int id;
        // On Windows, information class 0 is read as six 64-bit values, the sixth being the parent
        // id. Elsewhere /proc/self/stat is split after ") " so the process name is skipped: "1234
        // (w) S 987 …" leaves "S 987 …", and field 1 gives 987.
        if (OperatingSystem.IsWindows())
        {
            var info = new long[6];
            NtQueryInformationProcess(System.Diagnostics.Process.GetCurrentProcess().Handle, 0, info, info.Length * sizeof(long), out _);
            id = (int)info[5];
        }
        else id = int.Parse(File.ReadAllText("/proc/self/stat").Split(") ")[1].Split(' ')[1]);
        // GetProcessById throws if the parent has already exited.
        using var parent = System.Diagnostics.Process.GetProcessById(id);
        return (id, parent.StartTime.ToFileTimeUtc());
    }

    [System.Runtime.InteropServices.DllImport("ntdll.dll")]
    private static extern int NtQueryInformationProcess(IntPtr process, int informationClass, long[] information, int length, out int returned);

    /// <summary>One pipe to the shell: signs what it writes, checks the MAC and order of what it reads.</summary>
    private sealed class Link(Stream pipe, byte[] capability, long generation)
    {
        /// <summary>
        /// Both counters start at 1; _in advances only after a message passes both checks.
        /// </summary>
        private long _out = 1, _in = 1;
        internal string Session { get; } = ProductAsrAuthentication.SessionId(capability);

        /// <summary>
        /// Post-increment: the first call returns 1.
        /// </summary>
        internal long NextOut() => _out++;

        internal Task WriteAsync(ProductProof value) => ProductControlCodec.WriteAsync(pipe, ProductAsrAuthentication.Sign(capability, value), default);
        internal Task WriteAsync(ProductStarted value) => ProductControlCodec.WriteAsync(pipe, ProductAsrAuthentication.Sign(capability, value), default);
        internal Task WriteAsync(ProductResult value) => ProductControlCodec.WriteAsync(pipe, ProductAsrAuthentication.Sign(capability, value), default);

        internal async Task<T> ReadAsync<T>(string kind, ProductAsrIdentity identity) where T : IProductAsrAuthenticatedMessage, IProductAsrBoundMessage
        {
            // Each read is checked before it is returned, so a message out of order or with a bad
            // MAC throws to the caller.
            var value = await ProductControlCodec.ReadAsync<T>(pipe, default);
            Check(value, identity, kind);
            return value;
        }

        /// <summary>A request names its own recording and request ids; session and generation must be this worker's.</summary>
        internal void Accept(IProductAsrAuthenticatedMessage value, string kind) =>
            Check(value, new ProductAsrIdentity(Session, generation, value.RecordingId, value.RequestId), kind);

        /// <summary>
        /// The sequence check runs before the MAC check, and a rejected message leaves _in
        /// unchanged.
        /// </summary>
        private void Check(IProductAsrAuthenticatedMessage value, ProductAsrIdentity identity, string kind)
        {
            new ProductAsrSequenceValidator(S, identity, _in).Accept(value, kind);
            if (!ProductAsrAuthentication.Verify(capability, value))
                throw new ProductAsrProtocolException(ProductAsrProtocolError.BadMac, "message MAC does not verify");
            _in++;
        }
    }
}
