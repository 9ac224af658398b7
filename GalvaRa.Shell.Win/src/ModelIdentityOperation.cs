/*
 * Decides from the ASR engine's probe whether the tray may start, and models an open, verified
 * model file plus an on-disk stamp that caches its hash and filesystem fingerprint.
 * ProductionGpuStartupGate reads the engine's probe once and applies a policy, which defaults to
 * GpuStartupPolicy. VerifiedModelLease owns the open FileStream, replays it through CopyTo, and
 * hands full verification to HandleAnchoredModelFile.VerifyFully only when it holds a
 * DeferredModelCheck. ModelVerificationStamp treats any unreadable or mismatched stamp as a miss
 * and writes new stamps through a temporary file.
 */
using System.Buffers;
using System.Diagnostics;
using System;
using System.IO;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Threading;
using GalvaRa.Core;

namespace GalvaRa.Shell.Win;

/// <summary>ASR startup may begin only after the accepted resident engine is fully GPU-active.</summary>
internal static class GpuStartupPolicy
{
    /// <summary>
    /// Gpu and DirectML pass only when the probe reports GpuActive, any other backend passes only
    /// if it is Npu, and a failed probe never passes. For example, Backend Cpu with ProbeSucceeded
    /// true yields false.
    /// </summary>
    public static bool CanStartTray(AsrProbeResult probe) =>
        probe.ProbeSucceeded && (probe.Backend is AsrBackend.Gpu or AsrBackend.DirectML ? probe.GpuActive : probe.Backend == AsrBackend.Npu);
}

internal sealed record GpuStartupDecision(AsrProbeResult Probe, bool CanStartTray);

internal static class ProductionGpuStartupGate
{
    /// <summary>
    /// A null policy falls back to CanStartTray. The probe is read once, so the returned decision
    /// and the recorded probe describe the same snapshot.
    /// </summary>
    public static GpuStartupDecision Evaluate(IAsrEngine engine, Func<AsrProbeResult, bool>? policy = null)
    {
        ArgumentNullException.ThrowIfNull(engine);
        policy ??= GpuStartupPolicy.CanStartTray;
        AsrProbeResult probe = engine.Probe;
        return new(probe, policy(probe));
    }
}

/// <summary>Timing-only description of a verification branch's completed interval.</summary>
internal sealed record ModelIdentityTiming(string Branch, long Begin, long End)
{
    /// <summary>
    /// Begin and End are Stopwatch timestamps, and the result is null whenever End is not later
    /// than Begin.
    /// </summary>
    internal double? Ms => End > Begin ? Stopwatch.GetElapsedTime(Begin, End).TotalMilliseconds : null;
}

/// <summary>Open model bytes verified as one atomically granted capability.</summary>
internal sealed class VerifiedModelLease : IDisposable
{
    /// <summary>
    /// Nullable so Dispose can swap in null, after which CopyTo throws ObjectDisposedException.
    /// </summary>
    FileStream? _stream;
    readonly DeferredModelCheck? _deferred;

    internal VerifiedModelLease(string path, FileStream stream, DeferredModelCheck? deferred = null)
    {
        Path = path;
        _stream = stream ?? throw new ArgumentNullException(nameof(stream));
        _deferred = deferred;
    }

    public string Path { get; }

    internal ModelIdentityTiming? IdentityTiming { get; init; }

    internal bool CheckDeferred => _deferred is not null;

    internal void CopyTo(Stream destination)
    {
        ArgumentNullException.ThrowIfNull(destination);
        FileStream stream = _stream ?? throw new ObjectDisposedException(nameof(VerifiedModelLease));
        // Rewinds so every copy starts at byte zero, whatever earlier reads did.
        stream.Position = 0;
        stream.CopyTo(destination, 1024 * 1024);
    }

    internal ModelCheckResult VerifyDeferred()
    {
        DeferredModelCheck? deferred = _deferred;
        // A lease built without a deferred check counts as already verified.
        return deferred is null ? ModelCheckResult.Verified : HandleAnchoredModelFile.VerifyFully(Path, deferred);
    }

    /// <summary>
    /// Interlocked.Exchange disposes the stream at most once, even under repeated or concurrent
    /// calls.
    /// </summary>
    public void Dispose() => Interlocked.Exchange(ref _stream, null)?.Dispose();
}

/// <summary>Filesystem identity bound to the exact bytes proven by one content hash.</summary>
internal sealed record DeferredModelCheck(
    ModelFileIdentity Identity,
    ModelFileFingerprint Fingerprint,
    ModelVerificationStamp Stamp);

internal sealed record ModelFileFingerprint(
    uint Volume,
    ulong Index,
    long Size,
    long LastWriteUtc,
    long CreationUtc);

/// <summary>Local-only cache of Path, Sha256, Fingerprint; deleting it recomputes and rewrites safely.</summary>
internal sealed class ModelVerificationStamp
{
    const int Schema = 1;
    readonly string _stampPath;
    public ModelVerificationStamp(string stampPath) => _stampPath = stampPath;

    internal bool Matches(string modelPath, ModelFileIdentity identity, ModelFileFingerprint fingerprint)
    {
        try
        {
            if (!File.Exists(_stampPath)) return false;
            FileInfo stampInfo = new(_stampPath);
            // Stamps larger than 4096 bytes are rejected without being parsed.
            if (stampInfo.Length > 4096) return false;
            Record? stamp = JsonSerializer.Deserialize<Record>(File.ReadAllBytes(_stampPath));
            // Path and hash compare case-insensitively, while the fingerprint uses record equality
            // over all five fields, so any change in size or timestamps invalidates the stamp.
            return stamp != null && stamp.Schema == Schema
                && string.Equals(stamp.Path, Path.GetFullPath(modelPath), StringComparison.OrdinalIgnoreCase)
                && string.Equals(stamp.Sha256, identity.Sha256, StringComparison.OrdinalIgnoreCase)
                && stamp.Fingerprint == fingerprint;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or JsonException
            or NotSupportedException or ArgumentException)
        {
            // A missing, corrupt or inaccessible stamp counts as a miss, and the caller recomputes
            // the hash.
            return false;
        }
    }

    internal void Write(string modelPath, ModelFileIdentity identity, ModelFileFingerprint fingerprint)
    {
        // Failures are swallowed, because a missing stamp only costs a later recomputation.
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(_stampPath)!);
            // Writing a sibling file and then moving it over the stamp avoids leaving a
            // half-written stamp at _stampPath.
            string tmp = _stampPath + ".tmp";
            File.WriteAllBytes(tmp, JsonSerializer.SerializeToUtf8Bytes(
                new Record(Schema, Path.GetFullPath(modelPath), identity.Sha256, fingerprint)));
            File.Move(tmp, _stampPath, overwrite: true);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException
            or NotSupportedException or ArgumentException)
        {
        }
    }

    internal void Forget()
    {
        try { File.Delete(_stampPath); }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { }
    }

    /// <summary>
    /// Private serialized shape; Schema lets Matches reject stamps written in another layout.
    /// </summary>
    sealed record Record(int Schema, string Path, string Sha256, ModelFileFingerprint Fingerprint);
}
