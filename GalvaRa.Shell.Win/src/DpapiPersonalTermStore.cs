/*
 * Stores the personal term list and its enabled flag as a DPAPI-protected JSON envelope, with one
 * backup file beside it. Load reads the main file and falls back to the backup, and it records
 * whether the main file was readable. Save serializes and protects the data outside the lock.
 * Then, under the same lock, it writes a temporary file and swaps it in, keeping the old file as
 * the backup only when that flag says the old file was readable. Until a successful Load or Save,
 * therefore, no save turns the main file into a backup.
 */
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using GalvaRa.Core;
using GalvaRa.Text;

namespace GalvaRa.Shell.Win;

/// <summary>
/// The personal word list as one DPAPI (CurrentUser) protected file. Each save keeps the previous
/// readable file as the ".bak" backup, which loads when the file itself cannot be read.
/// </summary>
internal sealed class DpapiPersonalTermStore : IPersonalTermSnapshotStore
{
    const int SchemaVersion = 1;
    /// <summary>
    /// The limits work in both directions. Save refuses more than 512 terms or more than 1 MiB of
    /// JSON, and Read treats files or lists over the same limits as damaged.
    /// </summary>
    const int MaximumBytes = 1024 * 1024;
    const int MaximumTerms = 512;

    readonly string _path;
    readonly string _backup;
    readonly IPersonalTermDataProtector _protector;
    readonly object _sync = new();
    /// <summary>
    /// Set by Load and by each successful Save, and read only under _sync.
    /// </summary>
    bool _primaryReadable;
    /// <summary>
    /// Volatile, so LastBackupFailed can be read without taking _sync.
    /// </summary>
    volatile bool _lastBackupFailed;

    internal DpapiPersonalTermStore(string path, IPersonalTermDataProtector? protector = null)
    {
        _path = path;
        _backup = path + ".bak";
        _protector = protector ?? new CurrentUserProtector();
    }

    /// <summary>True when the last save could not keep the previous file as the backup.</summary>
    internal bool LastBackupFailed => _lastBackupFailed;

    public PersonalTermStoreLoadResult Load()
    {
        lock (_sync)
        {
            var (status, snapshot) = Read(_path);
            // When the main file is missing, damaged, locked or unreadable, this flag is false.
            // The next save then moves its new file over the main file instead of making the old
            // one the backup.
            _primaryReadable = status == PersonalTermStoreStatus.Success;
            if (status == PersonalTermStoreStatus.Success) return new(status, snapshot!);
            var (backupStatus, backup) = Read(_backup);
            // Only a backup that passes every check in Read is offered; any other backup status
            // counts as no backup.
            var usable = backupStatus == PersonalTermStoreStatus.Success ? backup : null;
            return status switch
            {
                // Missing file: a backup left by an earlier save still holds the list.
                PersonalTermStoreStatus.Missing => usable is null ? new(status) : new(PersonalTermStoreStatus.RestoredFromBackup, usable),
                // A damaged file is replaced by the backup at the next save.
                PersonalTermStoreStatus.InvalidData => usable is not null ? new(PersonalTermStoreStatus.RestoredFromBackup, usable)
                    : new(backupStatus == PersonalTermStoreStatus.Missing
                        ? PersonalTermStoreStatus.BackupUnavailable : PersonalTermStoreStatus.UnreadableRetained),
                // Locked, protected by another account or written by a newer version: the backup is
                // used, but nothing is written.
                _ => new(status, usable!),
            };
        }
    }

    public PersonalTermStoreStatus Save(PersonalTermStoreSnapshot snapshot)
    {
        ArgumentNullException.ThrowIfNull(snapshot);
        byte[] data;
        byte[]? plain = null;
        try
        {
            // Every early return and every protection failure still reaches the finally, so the
            // plaintext buffer is always zeroed once it exists.
            if (snapshot.Terms.Count > MaximumTerms) return PersonalTermStoreStatus.InvalidData;
            plain = JsonSerializer.SerializeToUtf8Bytes(new Envelope(SchemaVersion, snapshot.Enabled, [.. snapshot.Terms]));
            if (plain.Length > MaximumBytes) return PersonalTermStoreStatus.InvalidData;
            try { data = _protector.Protect(plain); }
            catch (CryptographicException) { return PersonalTermStoreStatus.ProtectionFailure; }
        }
        finally { if (plain is not null) CryptographicOperations.ZeroMemory(plain); }
        lock (_sync)
        {
            // A fresh name for each save, combined with CreateNew, means the temp file is never
            // one left behind by another save.
            var temp = _path + "." + Guid.NewGuid().ToString("N") + ".tmp";
            try
            {
                Directory.CreateDirectory(Path.GetDirectoryName(_path)!);
                using (var stream = new FileStream(temp, FileMode.CreateNew, FileAccess.Write, FileShare.None))
                {
                    stream.Write(data);
                    // The data is forced to disk before the file takes the main name.
                    stream.Flush(flushToDisk: true);
                }
                var backedUp = false;
                // Only a readable file becomes the backup, so a damaged one never replaces a good backup.
                if (_primaryReadable && File.Exists(_path))
                {
                    // File.Replace moves the temp file into place and the previous main file to
                    // .bak in one call. If it throws, the plain move below still saves the list.
                    try { File.Replace(temp, _path, _backup); backedUp = true; }
                    catch (IOException) { }
                    catch (UnauthorizedAccessException) { }
                }
                if (!backedUp) File.Move(temp, _path, overwrite: true);
                // This is reported only when a backup was due and did not happen. A save with no
                // readable previous file is not a backup failure.
                _lastBackupFailed = _primaryReadable && !backedUp;
                _primaryReadable = true;
                return PersonalTermStoreStatus.Success;
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
                return PersonalTermStoreStatus.IoFailure;
            }
            finally
            {
                // After a successful replace or move the temp file no longer exists, so this
                // delete only removes it when a step has failed.
                try { File.Delete(temp); }
                catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { }
            }
        }
    }

    (PersonalTermStoreStatus, PersonalTermStoreSnapshot?) Read(string path)
    {
        byte[] data;
        try
        {
            if (!File.Exists(path)) return (PersonalTermStoreStatus.Missing, null);
            data = File.ReadAllBytes(path);
        }
        catch (FileNotFoundException) { return (PersonalTermStoreStatus.Missing, null); }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { return (PersonalTermStoreStatus.IoFailure, null); }
        // Empty or oversized files count as damage, checked before any decryption is tried.
        if (data.Length is 0 or > MaximumBytes) return (PersonalTermStoreStatus.InvalidData, null);
        byte[] plain;
        try { plain = _protector.Unprotect(data); }
        catch (CryptographicException) { return (PersonalTermStoreStatus.ProtectionFailure, null); }
        try
        {
            using var document = JsonDocument.Parse(plain);
            // The schema number is read from the raw JSON first. A newer file is therefore
            // reported as NewerVersion even if its shape would not deserialize.
            if (!document.RootElement.TryGetProperty(nameof(Envelope.SchemaVersion), out var version)
                || !version.TryGetInt32(out var schema)) return (PersonalTermStoreStatus.InvalidData, null);
            if (schema > SchemaVersion) return (PersonalTermStoreStatus.NewerVersion, null);
            var envelope = document.Deserialize<Envelope>();
            // An older schema, a missing Terms array or more than 512 terms all count as damaged.
            if (schema != SchemaVersion || envelope?.Terms is not { Length: <= MaximumTerms } terms)
                return (PersonalTermStoreStatus.InvalidData, null);
            // A list the dictionary refuses counts as damaged.
            PersonalTermDictionary.Create(terms, envelope.Enabled);
            return (PersonalTermStoreStatus.Success, new PersonalTermStoreSnapshot(envelope.Enabled, terms));
        }
        catch (Exception ex) when (!AudioEndpointExceptionPolicy.IsCritical(ex))
        {
            // Any non-critical failure while parsing or validating becomes InvalidData, and the
            // finally still zeroes the decrypted bytes.
            return (PersonalTermStoreStatus.InvalidData, null);
        }
        finally { CryptographicOperations.ZeroMemory(plain); }
    }

    sealed record Envelope(int SchemaVersion, bool Enabled, PersonalTermDefinition[] Terms);

    sealed class CurrentUserProtector : IPersonalTermDataProtector
    {
        /// <summary>
        /// The entropy must stay byte-for-byte identical, or files protected earlier can no longer
        /// be unprotected.
        /// </summary>
        static readonly byte[] Entropy = Encoding.UTF8.GetBytes("GalvaRa.PersonalTerms.v1");
        public byte[] Protect(byte[] plaintext) => ProtectedData.Protect(plaintext, Entropy, DataProtectionScope.CurrentUser);
        public byte[] Unprotect(byte[] ciphertext) => ProtectedData.Unprotect(ciphertext, Entropy, DataProtectionScope.CurrentUser);
    }
}
