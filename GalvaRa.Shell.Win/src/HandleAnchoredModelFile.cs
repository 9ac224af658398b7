using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using Microsoft.Win32.SafeHandles;

namespace GalvaRa.Shell.Win;

/// <summary>The exact model file: name, byte size and SHA-256 (hex).</summary>
internal sealed record ModelFileIdentity(string FileName, long SizeBytes, string Sha256);

/// <summary>Timing of one model hash pass, on the Stopwatch tick clock.</summary>
internal sealed record ModelHashObservation(string Scope, long Begin, long End, bool StartupPath)
{
    internal double? Ms => End > Begin ? Stopwatch.GetElapsedTime(Begin, End).TotalMilliseconds : null;

    /// <summary>A full-file hash run after startup (the deferred check).</summary>
    internal static ModelHashObservation Full(long begin, long end) => new("full", begin, end, false);
}

/// <summary>
/// Model files are checked through the handle that is then kept: the handle denies writers, so the
/// bytes that were hashed are the bytes that stay readable (and, for a partial, get published).
/// </summary>
internal static class HandleAnchoredModelFile
{
    const int Buffer = 1024 * 1024;

    /// <summary>
    /// Opens the file and proves it is the identity: by the stamp when its fingerprint still matches
    /// (the full hash is then deferred), otherwise by hashing every byte now. Null when the file is
    /// missing, unreadable, or not the identity.
    /// </summary>
    internal static VerifiedModelLease? TryAcquireReadLease(string path, ModelFileIdentity identity,
        ModelVerificationStamp? stamp = null)
    {
        FileStream stream;
        try { stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read, Buffer, FileOptions.SequentialScan); }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { return null; }
        try
        {
            var begin = Stopwatch.GetTimestamp();
            if (stream.Length != identity.SizeBytes) { stream.Dispose(); return null; }
            var fingerprint = Fingerprint(stream.SafeFileHandle);
            if (stamp is not null && fingerprint is not null && stamp.Matches(path, identity, fingerprint))
                return new VerifiedModelLease(path, stream, new DeferredModelCheck(identity, fingerprint, stamp))
                {
                    IdentityTiming = new("stamp", begin, Stopwatch.GetTimestamp()),
                };
            if (!HashMatches(stream, identity)) { stamp?.Forget(); stream.Dispose(); return null; }
            if (stamp is not null && fingerprint is not null) stamp.Write(path, identity, fingerprint);
            return new VerifiedModelLease(path, stream) { IdentityTiming = new("full", begin, Stopwatch.GetTimestamp()) };
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            stream.Dispose();
            return null;
        }
    }

    /// <summary>The deferred full hash of a lease granted by its stamp; a mismatch forgets the stamp.</summary>
    internal static ModelCheckResult VerifyFully(string path, DeferredModelCheck check)
    {
        try
        {
            using var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read, Buffer, FileOptions.SequentialScan);
            if (Fingerprint(stream.SafeFileHandle) == check.Fingerprint && HashMatches(stream, check.Identity))
                return ModelCheckResult.Verified;
            check.Stamp.Forget();
            return ModelCheckResult.Damaged;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { return ModelCheckResult.Unavailable; }
    }

    /// <summary>
    /// Hashes the partial through a handle that denies writers and, still holding it, renames it
    /// over target. False (and nothing published) when size or hash differ.
    /// </summary>
    internal static bool VerifyAndPublish(string partial, string target, ModelFileIdentity identity,
        Action<string>? beforePublish = null)
    {
        using var stream = new FileStream(partial, FileMode.Open, FileAccess.Read, FileShare.Read | FileShare.Delete,
            Buffer, FileOptions.SequentialScan);
        if (stream.Length != identity.SizeBytes || !HashMatches(stream, identity)) return false;
        beforePublish?.Invoke(partial);
        File.Move(partial, target, overwrite: true);
        return true;
    }

    static bool HashMatches(FileStream stream, ModelFileIdentity identity)
    {
        stream.Position = 0;
        using var sha = SHA256.Create();
        var hash = sha.ComputeHash(stream);
        return stream.Length == identity.SizeBytes
            && CryptographicOperations.FixedTimeEquals(hash, Convert.FromHexString(identity.Sha256));
    }

    /// <summary>Volume, file index, size and times of the open file; null where the call fails.</summary>
    internal static ModelFileFingerprint? Fingerprint(SafeFileHandle handle)
    {
        if (!OperatingSystem.IsWindows() || !GetFileInformationByHandle(handle, out var info)) return null;
        return new(info.VolumeSerialNumber, ((ulong)info.FileIndexHigh << 32) | info.FileIndexLow,
            ((long)info.FileSizeHigh << 32) | info.FileSizeLow,
            ((long)info.LastWriteTimeHigh << 32) | info.LastWriteTimeLow,
            ((long)info.CreationTimeHigh << 32) | info.CreationTimeLow);
    }

    [StructLayout(LayoutKind.Sequential)]
    struct ByHandleFileInformation
    {
        public uint FileAttributes;
        public uint CreationTimeLow, CreationTimeHigh;
        public uint LastAccessTimeLow, LastAccessTimeHigh;
        public uint LastWriteTimeLow, LastWriteTimeHigh;
        public uint VolumeSerialNumber;
        public uint FileSizeHigh, FileSizeLow;
        public uint NumberOfLinks;
        public uint FileIndexHigh, FileIndexLow;
    }

    [DllImport("kernel32.dll", SetLastError = true)]
    static extern bool GetFileInformationByHandle(SafeFileHandle file, out ByHandleFileInformation information);
}
