/*
 * Builds a per-process telemetry identity by hashing the running assembly and checking it against
 * a JSON package manifest, then stamps that identity onto immutable session markers and latency
 * snapshots that serialize to JSON. A DictationLatencyTrace collects one timestamp per stage by
 * lock-free compare-and-swap on an immutable state object, and it rejects repeated and
 * out-of-order marks. Complete freezes the trace once into a DictationLatencySnapshot, which
 * derives intervals, bands and a stage-name dictionary from the frozen ticks. Outcome codes pass
 * DictationLatencyOutcomeCodePolicy in both the trace and the snapshot. Traces share an AsyncLocal
 * slot through which later text-processing code can find the trace whose WhisperCompleted stage
 * was just marked, and a static flag that marks the first dictation of the process.
 */
using System.Diagnostics;
using System.IO;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace GalvaRa.Shell.Win;

/// <summary>
/// Resolves the binary and manifest hashes, plus a status saying whether a valid manifest linked
/// them. The listed I/O, access, format and JSON errors produce the Unavailable status instead of
/// an exception.
/// </summary>
internal static class ProductionDictationTelemetryIdentity
{
    /// <summary>
    /// Evaluated once when the type is first used, so every trace and snapshot that falls back to
    /// it in this process shares one random session id and one set of hashes.
    /// </summary>
    internal static DictationTelemetryIdentity Current { get; } = Create();

    private static DictationTelemetryIdentity Create()
    {
        // The manifest is looked up in the application base directory, not next to the assembly
        // location.
        return Create(
            typeof(ProductionDictationTelemetryIdentity).Assembly.Location,
            Path.Combine(AppContext.BaseDirectory, "offline-package.payload.v1.json"),
            Guid.NewGuid());
    }

    /// <summary>
    /// No readable assembly gives Unavailable with no hashes. A hashed assembly with no manifest
    /// gives Unpackaged and keeps the binary hash. A manifest that lists the binary with matching
    /// length and hash gives Packaged with both hashes. A manifest that exists but does not link
    /// the binary drops the binary hash too and reports Unavailable.
    /// </summary>
    internal static DictationTelemetryIdentity Create(string? assemblyPath, string? packageManifestPath, Guid sessionId)
    {
        try
        {
            if (string.IsNullOrWhiteSpace(assemblyPath) || !File.Exists(assemblyPath))
            {
                return new DictationTelemetryIdentity(
                    null,
                    null,
                    DictationTelemetryPackageStatus.Unavailable,
                    sessionId);
            }

            string binarySha256 = HashFile(assemblyPath);
            // A null manifest path also lands here, because File.Exists returns false for null, so
            // passing null yields Unpackaged.
            if (!File.Exists(packageManifestPath))
            {
                return new DictationTelemetryIdentity(
                    binarySha256,
                    null,
                    DictationTelemetryPackageStatus.Unpackaged,
                    sessionId);
            }

            // The bytes are read once and used for both validation and the manifest hash, so the
            // hashed content is exactly the content that was checked.
            byte[] manifestBytes = File.ReadAllBytes(packageManifestPath);
            // Only the assembly's file name is compared, so the manifest entry must be that bare
            // name; an entry with a directory prefix does not count as the link.
            if (!ManifestLinksBinary(
                    manifestBytes,
                    Path.GetFileName(assemblyPath),
                    new FileInfo(assemblyPath).Length,
                    binarySha256))
            {
                return new DictationTelemetryIdentity(
                    null,
                    null,
                    DictationTelemetryPackageStatus.Unavailable,
                    sessionId);
            }
            return new DictationTelemetryIdentity(
                binarySha256,
                Convert.ToHexString(SHA256.HashData(manifestBytes)).ToLowerInvariant(),
                DictationTelemetryPackageStatus.Packaged,
                sessionId);
        }
        catch (Exception error) when (
            error is IOException
            or UnauthorizedAccessException
            or NotSupportedException
            or JsonException)
        {
            return new DictationTelemetryIdentity(
                null,
                null,
                DictationTelemetryPackageStatus.Unavailable,
                sessionId);
        }
    }

    /// <summary>
    /// Streams the whole file into a lowercase hex SHA-256 string. It is compared ordinally with
    /// the manifest's sha256 strings, so those must also be lowercase to match.
    /// </summary>
    internal static string HashFile(string path)
    {
        using FileStream stream = File.OpenRead(path);
        return Convert.ToHexString(SHA256.HashData(stream)).ToLowerInvariant();
    }

    private static bool ManifestLinksBinary(
        byte[] manifestBytes,
        string binaryFileName,
        long binaryLength,
        string binarySha256)
    {
        // A leading UTF-8 byte order mark (EF BB BF) is sliced off before parsing, so a manifest
        // saved with one is read as plain JSON.
        int offset = manifestBytes.Length >= 3
            && manifestBytes[0] == 0xEF
            && manifestBytes[1] == 0xBB
            && manifestBytes[2] == 0xBF
                ? 3
                : 0;
        using JsonDocument document = JsonDocument.Parse(manifestBytes.AsMemory(offset));
        JsonElement root = document.RootElement;
        // The root needs exactly the three properties, schemaVersion equal to 1 as an Int32, a
        // fileCount of at least 1, and a files array whose length equals fileCount. For example,
        // fileCount 2 with three entries fails here.
        if (root.ValueKind != JsonValueKind.Object
            || !HasExactProperties(root, ["schemaVersion", "fileCount", "files"])
            || !root.TryGetProperty("schemaVersion", out JsonElement schemaVersion)
            || schemaVersion.ValueKind != JsonValueKind.Number
            || !schemaVersion.TryGetInt32(out int schemaVersionValue)
            || schemaVersionValue != 1
            || !root.TryGetProperty("fileCount", out JsonElement fileCount)
            || fileCount.ValueKind != JsonValueKind.Number
            || !fileCount.TryGetInt32(out int fileCountValue)
            || fileCountValue < 1
            || !root.TryGetProperty("files", out JsonElement files)
            || files.ValueKind != JsonValueKind.Array
            || files.GetArrayLength() != fileCountValue)
        {
            return false;
        }

        // Paths compare ordinally, so "App.dll" and "app.dll" are distinct entries, and only the
        // exact-case name matches the binary.
        HashSet<string> seenPaths = new(StringComparer.Ordinal);
        bool linked = false;
        foreach (JsonElement entry in files.EnumerateArray())
        {
            // Each entry must be an object with exactly relativePath, length and sha256, plus a
            // non-blank path, a non-negative Int64 length and a hash accepted by IsSha256. One bad
            // entry rejects the whole manifest, even if another entry links the binary.
            if (entry.ValueKind != JsonValueKind.Object
                || !HasExactProperties(entry, ["relativePath", "length", "sha256"])
                || !entry.TryGetProperty("relativePath", out JsonElement relativePath)
                || relativePath.ValueKind != JsonValueKind.String
                || string.IsNullOrWhiteSpace(relativePath.GetString())
                || !entry.TryGetProperty("length", out JsonElement length)
                || length.ValueKind != JsonValueKind.Number
                || !length.TryGetInt64(out long lengthValue)
                || lengthValue < 0
                || !entry.TryGetProperty("sha256", out JsonElement hash)
                || hash.ValueKind != JsonValueKind.String
                || !DictationTelemetryIdentity.IsSha256(hash.GetString()))
            {
                return false;
            }

            string path = relativePath.GetString()!;
            // A repeated path rejects the manifest.
            if (!seenPaths.Add(path))
            {
                return false;
            }

            // The entry naming the binary must match both its on-disk length and its hash. A
            // mismatch rejects the manifest rather than skipping the entry.
            if (string.Equals(path, binaryFileName, StringComparison.Ordinal))
            {
                if (linked
                    || lengthValue != binaryLength
                    || !string.Equals(hash.GetString(), binarySha256, StringComparison.Ordinal))
                {
                    return false;
                }
                linked = true;
            }
        }

        // False when no entry names the binary, even if every entry is well formed.
        return linked;
    }

    /// <summary>
    /// True only when the object has each expected name exactly once and nothing else. An unknown
    /// or repeated name fails at once, and the count check catches missing names: an object with
    /// only schemaVersion and files ends with 2 against 3 expected.
    /// </summary>
    private static bool HasExactProperties(JsonElement element, IReadOnlyCollection<string> expected)
    {
        HashSet<string> actual = new(StringComparer.Ordinal);
        foreach (JsonProperty property in element.EnumerateObject())
        {
            if (!expected.Contains(property.Name) || !actual.Add(property.Name))
            {
                return false;
            }
        }
        return actual.Count == expected.Count;
    }
}

/// <summary>
/// Immutable, JSON-serializable record of a latency session's state and counts, stamped with the
/// same schema string and identity fields as DictationLatencySnapshot.
/// </summary>
internal sealed class DictationLatencySessionMarker
{
    internal DictationLatencySessionMarker(
        DictationTelemetryIdentity identity,
        DictationLatencySessionState state,
        long sampleCount,
        long droppedCount)
    {
        // Negative counts are rejected here, and the properties are get-only, so a marker's
        // sampleCount and droppedCount are zero or more.
        ArgumentNullException.ThrowIfNull(identity);
        if (sampleCount < 0) throw new ArgumentOutOfRangeException(nameof(sampleCount));
        if (droppedCount < 0) throw new ArgumentOutOfRangeException(nameof(droppedCount));

        SchemaVersion = "wisper-dictation-latency-v2";
        BinarySha256 = identity.BinarySha256;
        PackageManifestSha256 = identity.PackageManifestSha256;
        PackageStatus = identity.PackageStatus;
        SessionId = identity.SessionId;
        State = state;
        SampleCount = sampleCount;
        DroppedCount = droppedCount;
    }

    [JsonPropertyName("schemaVersion")] public string SchemaVersion { get; }
    [JsonPropertyName("binarySha256")] public string? BinarySha256 { get; }
    [JsonPropertyName("packageManifestSha256")] public string? PackageManifestSha256 { get; }
    /// <summary>
    /// Enums serialize by name through JsonStringEnumConverter rather than as numbers.
    /// </summary>
    [JsonPropertyName("packageStatus")]
    [JsonConverter(typeof(JsonStringEnumConverter))]
    public DictationTelemetryPackageStatus PackageStatus { get; }
    [JsonPropertyName("sessionId")] public Guid SessionId { get; }
    [JsonPropertyName("state")]
    [JsonConverter(typeof(JsonStringEnumConverter))]
    public DictationLatencySessionState State { get; }
    [JsonPropertyName("sampleCount")] public long SampleCount { get; }
    [JsonPropertyName("droppedCount")] public long DroppedCount { get; }
}

/// <summary>
/// Validation only: the argument itself is returned, so callers can check and assign in one
/// expression.
/// </summary>
internal static class DictationLatencyOutcomeCodePolicy
{
    private static readonly string[] AllowedOutcomeCodes =
    [
        "Verified",
        "Pending",
        "NoText",
        "Cancelled",
        "Error"
    ];

    internal static string RequireAllowed(string outcomeCode)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(outcomeCode);
        // Array.IndexOf uses ordinal, case-sensitive string equality, so "verified" or " Verified"
        // is rejected. Null or whitespace is rejected earlier by ThrowIfNullOrWhiteSpace.
        if (Array.IndexOf(AllowedOutcomeCodes, outcomeCode) < 0)
        {
            throw new ArgumentException(
                "Outcome code is not a machine-defined value.",
                nameof(outcomeCode));
        }
        return outcomeCode;
    }
}

/// <summary>
/// Immutable result of one completed trace. Stage values are raw ticks at TimestampFrequency per
/// second, and the millisecond values and bands are computed on each read from those ticks and the
/// optional CaptureFacts.
/// </summary>
internal sealed class DictationLatencySnapshot
{
    private readonly long?[] _stageTimestamps;
    private readonly DictationTelemetryIdentity _identity;
    /// <summary>
    /// Init-only and not a constructor parameter, so creators set it in an object initializer, as
    /// Complete and WithDroppedCount do. When it is null, the three capture properties read as null
    /// and AudioDurationBand reads as "unknown".
    /// </summary>
    internal DictationCaptureFacts? CaptureFacts { get; init; }

    [JsonPropertyName("audioDurationMs")]
    public double? AudioDurationMs => CaptureFacts?.AudioDurationMs;

    [JsonPropertyName("effectivePostrollMs")]
    public double? EffectivePostrollMs => CaptureFacts?.EffectivePostrollMs;

    [JsonPropertyName("postrollForced")]
    public bool? PostrollForced => CaptureFacts?.Forced;

    /// <summary>
    /// Upper bounds are inclusive: exactly 5000 ms is "up_to_5s", 5000.5 ms is "5_to_20s", 30000 ms
    /// is "20_to_30s", and anything above is "over_30s".
    /// </summary>
    [JsonPropertyName("audioDurationBand")]
    public string AudioDurationBand => AudioDurationMs is null
        ? "unknown"
        : AudioDurationMs.Value <= 5_000 ? "up_to_5s"
        : AudioDurationMs.Value <= 20_000 ? "5_to_20s"
        : AudioDurationMs.Value <= 30_000 ? "20_to_30s"
        : "over_30s";

    internal DictationLatencySnapshot(
        Guid correlationId,
        long generationSequence,
        long?[] stageTimestamps,
        bool warmCapture,
        string outcomeCode,
        DictationAudioDurationClass audioDurationClass,
        long droppedCount = 0,
        long? timestampFrequency = null,
        DictationTelemetryIdentity? identity = null,
        bool processFirst = false)
    {
        // Defaults to the Stopwatch tick rate. Zero or negative is rejected because
        // CaptureIntervalMs divides by it.
        long frequency = timestampFrequency ?? Stopwatch.Frequency;
        if (frequency <= 0) throw new ArgumentOutOfRangeException(nameof(timestampFrequency));
        CorrelationId = correlationId;
        GenerationSequence = generationSequence;
        // Falling back to the production identity triggers its one-time file hashing on first use.
        _identity = identity ?? ProductionDictationTelemetryIdentity.Current;
        SchemaVersion = "wisper-dictation-latency-v2";
        BinarySha256 = _identity.BinarySha256;
        PackageManifestSha256 = _identity.PackageManifestSha256;
        PackageStatus = _identity.PackageStatus;
        SessionId = _identity.SessionId;
        // Cloning keeps the snapshot unchanged if the caller reuses the array. The array needs a
        // slot at the index of every DictationLatencyStage value, or the projection below throws.
        _stageTimestamps = (long?[])stageTimestamps.Clone();
        StageTimestamps = CreateStageProjection(_stageTimestamps);
        WarmCapture = warmCapture;
        // Validates again even after Complete has checked, so a snapshot built directly cannot
        // carry an unknown outcome code either.
        OutcomeCode = DictationLatencyOutcomeCodePolicy.RequireAllowed(outcomeCode);
        AudioDurationClass = audioDurationClass;
        DroppedCount = droppedCount;
        TimestampFrequency = frequency;
        ProcessFirst = processFirst;
    }

    [JsonPropertyName("correlationId")] public Guid CorrelationId { get; }
    [JsonPropertyName("generationSequence")] public long GenerationSequence { get; }
    [JsonPropertyName("schemaVersion")] public string SchemaVersion { get; }
    [JsonPropertyName("binarySha256")] public string? BinarySha256 { get; }
    [JsonPropertyName("packageManifestSha256")] public string? PackageManifestSha256 { get; }
    [JsonPropertyName("packageStatus")]
    [JsonConverter(typeof(JsonStringEnumConverter))]
    public DictationTelemetryPackageStatus PackageStatus { get; }
    [JsonPropertyName("sessionId")] public Guid SessionId { get; }
    /// <summary>
    /// Keyed by stage name, with null for stages never marked, so the JSON lists every stage
    /// whether recorded or not.
    /// </summary>
    [JsonPropertyName("stageTimestamps")] public IReadOnlyDictionary<string, long?> StageTimestamps { get; }
    [JsonPropertyName("warmCapture")] public bool WarmCapture { get; }
    [JsonPropertyName("outcomeCode")] public string OutcomeCode { get; }
    [JsonPropertyName("audioDurationClass")]
    [JsonConverter(typeof(JsonStringEnumConverter))]
    public DictationAudioDurationClass AudioDurationClass { get; }
    [JsonPropertyName("droppedCount")] public long DroppedCount { get; }
    [JsonPropertyName("timestampFrequency")] public long TimestampFrequency { get; }
    [JsonPropertyName("process_first")] public bool ProcessFirst { get; }
    [JsonPropertyName("isitma_hazir")] public bool? IsitmaHazir { get; init; }

    /// <summary>
    /// Example at 10,000,000 ticks per second: a first packet at tick 10,000,000 and a stop at
    /// 35,000,000 give 25,000,000 × 1000 / 10,000,000 = 2500 ms, banded "up_to_5s". The value is
    /// null when either stage is missing or the stop precedes the first packet.
    /// </summary>
    [JsonPropertyName("captureIntervalMs")]
    public double? CaptureIntervalMs
    {
        get
        {
            if (Timestamp(DictationLatencyStage.FirstCurrentAudioPacket) is not { } first
                || Timestamp(DictationLatencyStage.StopRequested) is not { } stop
                || stop < first)
            {
                return null;
            }
            return (stop - first) * 1000.0 / TimestampFrequency;
        }
    }

    [JsonPropertyName("captureIntervalBand")]
    public string CaptureIntervalBand => CaptureIntervalMs is null
        ? "unknown"
        : CaptureIntervalMs.Value <= 5_000 ? "up_to_5s"
        : CaptureIntervalMs.Value <= 20_000 ? "5_to_20s"
        : CaptureIntervalMs.Value <= 30_000 ? "20_to_30s"
        : "over_30s";

    /// <summary>
    /// The unsigned cast turns a negative index into a large value, so one comparison rejects both
    /// ends of the range.
    /// </summary>
    internal long? Timestamp(DictationLatencyStage stage)
    {
        int index = (int)stage;
        if ((uint)index >= (uint)_stageTimestamps.Length) throw new ArgumentOutOfRangeException(nameof(stage));
        return _stageTimestamps[index];
    }

    /// <summary>
    /// Goes through the constructor, so the outcome code is validated and the timestamps are cloned
    /// again. CaptureFacts and IsitmaHazir are not constructor parameters and must be copied here
    /// or they would be lost.
    /// </summary>
    internal DictationLatencySnapshot WithDroppedCount(long droppedCount)
    {
        return new DictationLatencySnapshot(
            CorrelationId,
            GenerationSequence,
            _stageTimestamps,
            WarmCapture,
            OutcomeCode,
            AudioDurationClass,
            droppedCount,
            TimestampFrequency,
            _identity,
            ProcessFirst)
        {
            CaptureFacts = CaptureFacts,
            IsitmaHazir = IsitmaHazir
        };
    }

    /// <summary>
    /// Keys come from ToString. Two enum names sharing one value would produce the same key twice
    /// and make Add throw. The result is wrapped read-only so nothing can change it after
    /// construction.
    /// </summary>
    private static IReadOnlyDictionary<string, long?> CreateStageProjection(IReadOnlyList<long?> timestamps)
    {
        DictationLatencyStage[] stages = Enum.GetValues<DictationLatencyStage>();
        Dictionary<string, long?> projection = new(stages.Length, StringComparer.Ordinal);
        foreach (DictationLatencyStage stage in stages)
        {
            projection.Add(stage.ToString(), timestamps[(int)stage]);
        }
        return new System.Collections.ObjectModel.ReadOnlyDictionary<string, long?>(projection);
    }
}

/// <summary>
/// Records stage timestamps for one dictation. All stage data lives in one immutable TraceState
/// that is swapped wholesale by compare-and-swap, so concurrent TryMark and Complete calls never
/// see a half-written array. The remaining flags are plain or volatile fields set by the Mark
/// methods and read by Complete.
/// </summary>
internal sealed class DictationLatencyTrace : IDictationLatencyTrace
{
    /// <summary>
    /// Flows with the execution context, so code later in the same async flow can pick up the trace
    /// stored by TryMark without being handed it.
    /// </summary>
    private static readonly System.Threading.AsyncLocal<DictationLatencyTrace?> TextProcessTrace = new();
    private static readonly int StageCount = Enum.GetValues<DictationLatencyStage>().Length;
    private int _textProcessEntered;
    private YeniHatIzleme? _textObservation;
    private bool _spellingProcessBinding;
    private bool? _isitmaHazir;
    private bool _candidateProcessBinding;
    DictationCaptureFacts? _captureFacts;
    /// <summary>
    /// Static and shared by every trace in the process, unlike the instance fields around it.
    /// </summary>
    private static int _processDictationStarted;
    private bool _processFirst;
    private long _generationSequence;
    private readonly DictationTelemetryIdentity _identity;
    private TraceState _state;
    /// <summary>A trace is made before its generation; the sequence is set once the generation is known.</summary>
    internal long GenerationSequence { set => _generationSequence = value; }
    internal bool TextProcessEntered => Volatile.Read(ref _textProcessEntered) != 0;
    internal YeniHatIzleme? TextObservation
    {
        get => Volatile.Read(ref _textObservation);
        set => Volatile.Write(ref _textObservation, value);
    }

    /// <summary>
    /// Returns the trace without clearing the slot; a completed trace reads as null even while
    /// still stored.
    /// </summary>
    internal static DictationLatencyTrace? PeekTextProcessTrace()
    {
        DictationLatencyTrace? trace = TextProcessTrace.Value;
        return trace is null || Volatile.Read(in trace._state).Completed ? null : trace;
    }

    /// <summary>
    /// Three states: -1 means not yet recorded, 1 means cold, and 0 means ready or already taken.
    /// </summary>
    int _startupSpellingCold = -1;

    /// <summary>
    /// Only the first call takes effect, because the exchange happens only while the value is still
    /// -1.
    /// </summary>
    internal void MarkStartupSpelling(bool ready) => Interlocked.CompareExchange(
        ref _startupSpellingCold, ready ? 0 : 1, -1);

    /// <summary>
    /// Returns true at most once. It resets the value to 0, so a second call returns false and
    /// later MarkStartupSpelling calls no longer apply.
    /// </summary>
    internal bool TakeStartupSpellingCold() =>
        Interlocked.Exchange(ref _startupSpellingCold, 0) == 1;

    /// <summary>
    /// Like PeekTextProcessTrace, but it clears the slot, so each stored trace is handed out once
    /// in this flow.
    /// </summary>
    internal static DictationLatencyTrace? TakeTextProcessTrace()
    {
        DictationLatencyTrace? trace = TextProcessTrace.Value;
        TextProcessTrace.Value = null;
        return trace is null || Volatile.Read(in trace._state).Completed ? null : trace;
    }

    internal void MarkCandidateDictationStarted() => _candidateProcessBinding = true;

    /// <summary>
    /// Overwrites _processFirst, so whichever of this and MarkDictationStarted runs last decides
    /// the snapshot's process_first value.
    /// </summary>
    internal void MarkTextProcess(bool first, bool warm)
    {
        Volatile.Write(ref _textProcessEntered, 1);
        _processFirst = first;
        _isitmaHazir = warm;
    }

    internal void SetCaptureFacts(DictationCaptureFacts facts) =>
        Volatile.Write(ref _captureFacts, facts);

    // Only the first dictation of the process sees the 0→1 transition.
    internal void MarkDictationStarted()
    {
        _processFirst = Interlocked.Exchange(ref _processDictationStarted, 1) == 0;
        // Enables TryMark to store this trace in TextProcessTrace when WhisperCompleted is marked.
        _spellingProcessBinding = true;
    }

    /// <summary>
    /// Never changed after construction: TryMark publishes a new instance with a cloned array, so a
    /// reader holding an older state keeps a consistent view.
    /// </summary>
    private sealed class TraceState
    {
        internal TraceState(long[] timestamps, bool completed)
        {
            Timestamps = timestamps;
            Completed = completed;
        }

        internal long[] Timestamps { get; }

        internal bool Completed { get; }
    }

    /// <summary>
    /// TryMark rejects negative timestamps, so this sentinel cannot collide with a real mark.
    /// </summary>
    private const long MissingTimestamp = long.MinValue;

    internal DictationLatencyTrace(
        Guid correlationId,
        long generationSequence = 0,
        DictationTelemetryIdentity? identity = null)
    {
        // The generation sequence may be zero here and supplied later through the
        // GenerationSequence setter.
        if (correlationId == Guid.Empty)
            throw new ArgumentException("Correlation ID must not be empty.", nameof(correlationId));
        if (generationSequence < 0)
            throw new ArgumentOutOfRangeException(nameof(generationSequence));
        CorrelationId = correlationId;
        _generationSequence = generationSequence;
        _identity = identity ?? ProductionDictationTelemetryIdentity.Current;
        // Every stage starts as missing, with one slot per enum value.
        long[] initialTimestamps = new long[StageCount];
        Array.Fill(initialTimestamps, MissingTimestamp);
        _state = new TraceState(initialTimestamps, false);
    }

    public Guid CorrelationId { get; }

    /// <summary>
    /// Silently ignores out-of-range stages, negative timestamps, marks after completion, a second
    /// mark for an already set stage, and marks that would break causal order. The first accepted
    /// value for a stage wins.
    /// </summary>
    public void TryMark(DictationLatencyStage stage, long timestamp)
    {
        int index = (int)stage;
        if ((uint)index >= (uint)StageCount || timestamp < 0)
        {
            return;
        }

        while (true)
        {
            TraceState current = Volatile.Read(ref _state);
            if (current.Completed
                || current.Timestamps[index] != MissingTimestamp
                || !PreservesStageOrder(current.Timestamps, index, timestamp))
            {
                return;
            }

            // Copy-on-write: the published array is never written in place. If another thread
            // swapped first, the loop rereads and rechecks, so a racing second mark for the same
            // stage is dropped.
            long[] next = (long[])current.Timestamps.Clone();
            next[index] = timestamp;
            TraceState replacement = new(next, false);
            if (ReferenceEquals(
                    Interlocked.CompareExchange(ref _state, replacement, current),
                    current))
            {
                // Runs only after a successful swap, and only for WhisperCompleted on a trace with
                // a binding set by MarkDictationStarted or MarkCandidateDictationStarted.
                if (_candidateProcessBinding || _spellingProcessBinding)
                    if (stage == DictationLatencyStage.WhisperCompleted)
                        TextProcessTrace.Value = this;
                return;
            }
        }
    }

    /// <summary>
    /// The outcome code is checked before the swap, so an invalid code leaves the trace open. The
    /// loop then marks the state completed, or throws if another call already did, after which
    /// TryMark ignores every mark.
    /// </summary>
    public DictationLatencySnapshot Complete(string outcomeCode, bool warmCapture)
    {
        DictationLatencyOutcomeCodePolicy.RequireAllowed(outcomeCode);
        TraceState current;
        TraceState completed;
        do
        {
            current = Volatile.Read(ref _state);
            if (current.Completed)
            {
                throw new InvalidOperationException("A dictation latency trace can only be completed once.");
            }
            // The completed state shares the timestamp array instead of cloning it, which holds up
            // because no published array is ever written.
            completed = new TraceState(current.Timestamps, true);
        }
        while (!ReferenceEquals(
            Interlocked.CompareExchange(ref _state, completed, current),
            current));

        long?[] stageTimestamps = new long?[StageCount];
        // Clears the slot only in the caller's flow and only if it still holds this trace, so a
        // newer trace stored there is left alone.
        if (ReferenceEquals(TextProcessTrace.Value, this))
        {
            TextProcessTrace.Value = null;
        }
        for (int index = 0; index < stageTimestamps.Length; index++)
        {
            long timestamp = current.Timestamps[index];
            // The sentinel becomes null, so missing stages serialize as null.
            stageTimestamps[index] = timestamp == MissingTimestamp ? null : timestamp;
        }
        // DroppedCount starts at 0 and the frequency at Stopwatch.Frequency; the snapshot's
        // WithDroppedCount sets the count later.
        return new DictationLatencySnapshot(
            CorrelationId,
            _generationSequence,
            stageTimestamps,
            warmCapture,
            outcomeCode,
            ClassifyAudioDuration(stageTimestamps),
            identity: _identity,
            processFirst: _processFirst)
        { CaptureFacts = Volatile.Read(ref _captureFacts), IsitmaHazir = _isitmaHazir };
    }

    /// <summary>
    /// Checks only stages already recorded and paired by SharesCausalSequence. A lower-ranked stage
    /// must not be later and a higher-ranked one must not be earlier; equal timestamps pass.
    /// Example with default ranks: stage 2 (rank 20) is recorded at 500, and marking stage 5 (rank
    /// 50) at 400 then fails because 500 &gt; 400.
    /// </summary>
    private static bool PreservesStageOrder(
        IReadOnlyList<long> timestamps,
        int stageIndex,
        long timestamp)
    {
        for (int otherIndex = 0; otherIndex < timestamps.Count; otherIndex++)
        {
            long otherTimestamp = timestamps[otherIndex];
            if (otherTimestamp == MissingTimestamp
                || !SharesCausalSequence(stageIndex, otherIndex))
            {
                continue;
            }
            if (CausalRank(otherIndex) < CausalRank(stageIndex) && otherTimestamp > timestamp)
            {
                return false;
            }
            if (CausalRank(otherIndex) > CausalRank(stageIndex) && otherTimestamp < timestamp)
            {
                return false;
            }
        }
        return true;
    }

    /// <summary>
    /// LastPacket pairs only with PcmSealed. CaptureStartCalled is unordered against
    /// CaptureEnumerationStarted and CaptureStartCompleted. Visual stages order only against index
    /// 0, and index 3 orders only against indices below 4. Every remaining pair is ordered.
    /// </summary>
    private static bool SharesCausalSequence(int firstStageIndex, int secondStageIndex)
    {
        DictationLatencyStage firstStage = (DictationLatencyStage)firstStageIndex;
        DictationLatencyStage secondStage = (DictationLatencyStage)secondStageIndex;
        if (firstStage == DictationLatencyStage.LastPacket)
        {
            return secondStage == DictationLatencyStage.PcmSealed;
        }
        if (secondStage == DictationLatencyStage.LastPacket)
        {
            return firstStage == DictationLatencyStage.PcmSealed;
        }

        // Start may legitimately join an already-running or immediate completion. Every
        // other pairwise local order needs a causal edge and is therefore enforced.
        bool startBoundary = firstStage == DictationLatencyStage.CaptureStartCalled
            ? secondStage is DictationLatencyStage.CaptureEnumerationStarted
                or DictationLatencyStage.CaptureStartCompleted
            : secondStage == DictationLatencyStage.CaptureStartCalled
                && firstStage is DictationLatencyStage.CaptureEnumerationStarted
                    or DictationLatencyStage.CaptureStartCompleted;
        if (startBoundary)
        {
            return false;
        }
        // Example: index 22 paired with index 5 returns false, and 22 paired with 0 returns true.
        if (IsVisualStage(firstStageIndex) || IsVisualStage(secondStageIndex))
        {
            const int baseStage = 0;
            return firstStageIndex == baseStage || secondStageIndex == baseStage;
        }
        // Example: (3, 10) gives false because the first index is 3 and 10 is not below 4, while
        // (3, 2) and (10, 2) give true.
        const int begin = 3;
        const int end = 4;
        return (firstStageIndex != begin || secondStageIndex < end)
            && (secondStageIndex != begin || firstStageIndex < end);
    }

    /// <summary>
    /// The unsigned subtraction matches 22 and 23 in one comparison, because indices below 22 wrap
    /// to large values.
    /// </summary>
    private static bool IsVisualStage(int stageIndex) =>
        (uint)(stageIndex - 22) <= 1u
        || stageIndex == 29;

    /// <summary>
    /// Ranks replace indices for ordering, and unlisted stages rank at index × 10. The overrides
    /// place the listed stages between those steps: 101, 103 and 104 fall between the ranks 100 and
    /// 110 of indices 10 and 11. Stages with equal ranks impose no order on each other.
    /// </summary>
    private static int CausalRank(int index) => (DictationLatencyStage)index switch
    {
        DictationLatencyStage.PlacementGateBegin => 175,
        DictationLatencyStage.PlacementGateEnd => 181,
        DictationLatencyStage.NativeDispatchBegin => 182,
        DictationLatencyStage.NativeDispatchEnd => 183,
        DictationLatencyStage.TargetVisible => 184,
        DictationLatencyStage.StopCallBegin => 101,
        DictationLatencyStage.StopCallEnd => 103,
        DictationLatencyStage.LastPacket => 104,
        DictationLatencyStage.CaptureReleased => 115,
        _ => index * 10
    };

    /// <summary>
    /// Uses the same two stages as CaptureIntervalMs but divides by Stopwatch.Frequency. Bounds are
    /// inclusive: exactly 2.0 s is UpTo2Seconds and 3 s is UpTo5Seconds. A missing stage, or a stop
    /// before the first packet, gives Unknown.
    /// </summary>
    private static DictationAudioDurationClass ClassifyAudioDuration(
        IReadOnlyList<long?> timestamps)
    {
        long? capturedStart = timestamps[(int)DictationLatencyStage.FirstCurrentAudioPacket];
        long? stopRequested = timestamps[(int)DictationLatencyStage.StopRequested];
        if (capturedStart is null || stopRequested is null || stopRequested < capturedStart)
        {
            return DictationAudioDurationClass.Unknown;
        }
        double durationSeconds = (stopRequested.Value - capturedStart.Value)
            / (double)Stopwatch.Frequency;
        return durationSeconds <= 2 ? DictationAudioDurationClass.UpTo2Seconds
            : durationSeconds <= 5 ? DictationAudioDurationClass.UpTo5Seconds
            : durationSeconds <= 15 ? DictationAudioDurationClass.UpTo15Seconds
            : durationSeconds <= 40 ? DictationAudioDurationClass.UpTo40Seconds
            : DictationAudioDurationClass.Over40Seconds;
    }
}
