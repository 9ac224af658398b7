/*
 * Persists the pending placement items as one DPAPI-protected JSON envelope in a single file and
 * rebuilds the items from it on load. Save maps each item to a flat envelope record, checks
 * limits, serializes, protects and commits through an atomic file that writes a sibling temporary
 * file first. Load reads, unprotects, deserializes and validates. On non-critical failures both
 * return a status instead of throwing, and Load also returns an empty item list. Schema 1 is
 * written unless some item carries corrected text, and decrypted buffers are zeroed after each
 * load or save.
 */
namespace GalvaRa.Shell.Win;

using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

internal sealed class DpapiPendingPlacementPersistence : IPendingPlacementPersistence
{
    // Schema 1 carries no corrected text; schema 2 may carry it. Future or
    // structurally invalid records are refused rather than guessed or migrated.
    internal const int CurrentSchemaVersion = 2;
    /// <summary>
    /// Bounds the file read on load, and both the serialized plaintext and the protected output on
    /// save, at 8 MiB each.
    /// </summary>
    private const int MaxProtectedBytes = 8 * 1024 * 1024;
    private const int MaxItems = 32;
    /// <summary>
    /// Limit for the corrected text alone; the sum of all text fields of one item may reach twice
    /// this, 2,000,000 UTF-16 code units.
    /// </summary>
    private const int MaxTextCodeUnits = 1_000_000;
    /// <summary>
    /// An item may stay reviewable for at most this span between its creation and expiry times.
    /// </summary>
    private static readonly TimeSpan MaxReviewAge = TimeSpan.FromHours(24);
    private readonly IAtomicPendingFile _file;
    private readonly IPendingDataProtector _protector;
    /// <summary>
    /// Replaceable deserializer; the constructor falls back to the JSON one when none is given.
    /// </summary>
    private readonly Func<byte[], PendingPlacementEnvelope> _deserializeEnvelope;

    public DpapiPendingPlacementPersistence(string path)
        : this(new AtomicPendingFile(path), new CurrentUserDpapiProtector())
    {
    }

    internal DpapiPendingPlacementPersistence(
        IAtomicPendingFile file,
        IPendingDataProtector protector,
        Func<byte[], PendingPlacementEnvelope> deserializeEnvelope = null)
    {
        ArgumentNullException.ThrowIfNull(file);
        ArgumentNullException.ThrowIfNull(protector);
        _file = file;
        _protector = protector;
        _deserializeEnvelope = deserializeEnvelope ?? DeserializeEnvelope;
    }

    /// <summary>
    /// Returns IoFailure when reading fails, Missing when no file exists, ProtectionFailure when
    /// unprotecting fails, and InvalidData for bad size, shape or any single bad item. One invalid
    /// item discards the whole file rather than loading the rest.
    /// </summary>
    public PendingPersistenceLoadResult Load(DateTimeOffset utcNow)
    {
        byte[] protectedBytes;
        try
        {
            protectedBytes = _file.Read();
        }
        catch (Exception error) when (!AudioEndpointExceptionPolicy.IsCritical(error))
        {
            return Empty(PendingPersistenceStatus.IoFailure);
        }

        if (protectedBytes == null)
        {
            return Empty(PendingPersistenceStatus.Missing);
        }

        // Empty or oversized input is rejected before decryption, so an over-limit file never
        // reaches the protector.
        if (protectedBytes.Length == 0 || protectedBytes.Length > MaxProtectedBytes)
        {
            return Empty(PendingPersistenceStatus.InvalidData);
        }

        byte[] plaintext;
        try
        {
            plaintext = _protector.Unprotect(protectedBytes);
        }
        catch (CryptographicException error) when (!AudioEndpointExceptionPolicy.IsCritical(error))
        {
            return Empty(PendingPersistenceStatus.ProtectionFailure);
        }
        catch (PlatformNotSupportedException error) when (!AudioEndpointExceptionPolicy.IsCritical(error))
        {
            return Empty(PendingPersistenceStatus.ProtectionFailure);
        }
        catch (Exception error) when (!AudioEndpointExceptionPolicy.IsCritical(error))
        {
            return Empty(PendingPersistenceStatus.ProtectionFailure);
        }

        try
        {
            var envelope = _deserializeEnvelope(plaintext);
            if (!IsValidEnvelope(envelope))
            {
                return Empty(PendingPersistenceStatus.InvalidData);
            }

            var items = new List<PendingPlacementItem>(envelope.Items.Length);
            foreach (var persisted in envelope.Items)
            {
                // Creation times are checked against utcNow with a five-minute margin, but expiry
                // is not compared with utcNow, so items past ExpiresUtc still load.
                if (!IsValidItem(persisted, utcNow))
                {
                    return Empty(PendingPersistenceStatus.InvalidData);
                }

                // The flat record is rebuilt into request, progress and outcome; progress is
                // always attached because Save writes a progress for every item.
                var request = new PlacementRequest(
                    persisted.OriginalText,
                    persisted.TargetPolicy,
                    persisted.CorrelationId);
                var progress = new PlacementProgress(
                    persisted.FullyAcceptedPrefix,
                    persisted.AmbiguousSegment,
                    persisted.DefinitelyNotAttemptedSuffix,
                    persisted.Certainty);
                var outcome = new PlacementOutcome(
                    persisted.Status,
                    persisted.NativeError,
                    persisted.TargetKind,
                    Progress: progress);
                items.Add(new PendingPlacementItem(
                    request,
                    outcome,
                    persisted.CreatedUtc,
                    persisted.ExpiresUtc,
                    persisted.CorrectedText));
            }

            return new PendingPersistenceLoadResult(
                PendingPersistenceStatus.Success,
                items);
        }
        catch (JsonException error) when (!AudioEndpointExceptionPolicy.IsCritical(error))
        {
            return Empty(PendingPersistenceStatus.InvalidData);
        }
        catch (Exception error) when (!AudioEndpointExceptionPolicy.IsCritical(error))
        {
            return Empty(PendingPersistenceStatus.InvalidData);
        }
        finally
        {
            // Runs on every path after decryption, including invalid data, so the decrypted bytes
            // do not stay in the buffer; strings already built from them are not affected.
            CryptographicOperations.ZeroMemory(plaintext);
        }
    }

    /// <summary>
    /// Returns InvalidData for exceeded limits or bad items, ProtectionFailure for DPAPI errors,
    /// IoFailure for other non-critical errors, and CleanupPending when an empty list was committed
    /// but its file could not be deleted.
    /// </summary>
    public PendingPersistenceStatus Save(IReadOnlyList<PendingPlacementItem> items)
    {
        ArgumentNullException.ThrowIfNull(items);
        try
        {
            if (items.Count > MaxItems)
            {
                return PendingPersistenceStatus.InvalidData;
            }

            var persistedItems = items.Select(ToEnvelopeItem).ToArray();
            // Each item is validated with its own CreatedUtc as the reference time, so the
            // future-creation check always passes on save, and only structure, enums, lengths and
            // review span are checked.
            if (persistedItems.Any(item => !IsValidItem(item, item.CreatedUtc)))
            {
                return PendingPersistenceStatus.InvalidData;
            }

            // For example, three items of which one has CorrectedText give schema 2, while three
            // items without any give schema 1.
            var correctedStayEnvelope = new PendingPlacementEnvelope(
                persistedItems.Any(item => item.CorrectedText != null) ? CurrentSchemaVersion : 1,
                persistedItems);
            var plaintext = JsonSerializer.SerializeToUtf8Bytes(correctedStayEnvelope);
            try
            {
                // The plaintext size is checked before protection and the protected size again
                // afterwards, since protection adds overhead to the input.
                if (plaintext.Length > MaxProtectedBytes)
                {
                    return PendingPersistenceStatus.InvalidData;
                }

                var protectedBytes = _protector.Protect(plaintext);
                if (protectedBytes.Length == 0 || protectedBytes.Length > MaxProtectedBytes)
                {
                    return PendingPersistenceStatus.InvalidData;
                }

                _file.Commit(protectedBytes);
                // An empty list is first committed as a protected empty envelope and only then
                // deleted, so a failed delete leaves a file that loads as zero items instead of
                // the previous ones. A successful delete removes both files, so a later Load
                // reports Missing.
                if (items.Count == 0)
                {
                    try
                    {
                        _file.Delete();
                    }
                    catch (Exception error) when (!AudioEndpointExceptionPolicy.IsCritical(error))
                    {
                        // The committed empty state is the source of truth and cannot resurrect items.
                        return PendingPersistenceStatus.CleanupPending;
                    }
                }

                return PendingPersistenceStatus.Success;
            }
            finally
            {
                CryptographicOperations.ZeroMemory(plaintext);
            }
        }
        catch (CryptographicException error) when (!AudioEndpointExceptionPolicy.IsCritical(error))
        {
            return PendingPersistenceStatus.ProtectionFailure;
        }
        catch (PlatformNotSupportedException error) when (!AudioEndpointExceptionPolicy.IsCritical(error))
        {
            return PendingPersistenceStatus.ProtectionFailure;
        }
        catch (Exception error) when (!AudioEndpointExceptionPolicy.IsCritical(error))
        {
            return PendingPersistenceStatus.IoFailure;
        }
    }

    private static PendingPlacementEnvelope DeserializeEnvelope(byte[] plaintext)
        => JsonSerializer.Deserialize<PendingPlacementEnvelope>(plaintext);

    private static PendingPlacementEnvelopeItem ToEnvelopeItem(PendingPlacementItem item)
    {
        // Items without recorded progress are saved as entirely ambiguous: an empty accepted
        // prefix, the whole request text as the ambiguous segment, and an empty suffix, with
        // certainty derived from the outcome.
        var progress = item.Outcome.Progress ?? new PlacementProgress(
            string.Empty,
            item.Request.Text,
            string.Empty,
            PlacementOutcomeSemantics.Certainty(item.Outcome));
        return new PendingPlacementEnvelopeItem(
            item.Request.CorrelationId,
            item.Request.Text,
            item.Request.TargetPolicy,
            item.CreatedUtc,
            item.ExpiresUtc,
            item.Outcome.Status,
            item.Outcome.NativeError,
            item.Outcome.TargetKind,
            progress.FullyAcceptedPrefix,
            progress.AmbiguousSegment,
            progress.DefinitelyNotAttemptedSuffix,
            progress.Certainty,
            item.CorrectedText);
    }

    /// <summary>
    /// Accepts schema 1 or 2 with a non-null item array, at most 32 items and distinct correlation
    /// ids, and schema-1 envelopes may not carry corrected text. For example, two items sharing one
    /// id fail here even if each is valid alone.
    /// </summary>
    private static bool IsValidEnvelope(PendingPlacementEnvelope envelope)
        => envelope is { SchemaVersion: 1 or CurrentSchemaVersion, Items: not null }
            && (envelope.SchemaVersion == CurrentSchemaVersion
                || envelope.Items.All(item => item?.CorrectedText == null))
            && envelope.Items.Length <= MaxItems
            && envelope.Items.Select(item => item.CorrelationId).Distinct().Count() == envelope.Items.Length;

    /// <summary>
    /// Creation may lie at most five minutes after referenceUtc, and expiry must be after creation
    /// and at most 24 hours later. For example, created 10:00 with expiry 10:00 the next day
    /// passes, while an expiry one second later fails.
    /// </summary>
    private static bool IsValidItem(PendingPlacementEnvelopeItem item, DateTimeOffset referenceUtc)
    {
        if (item.CorrelationId == Guid.Empty ||
            item.OriginalText == null ||
            item.FullyAcceptedPrefix == null ||
            item.AmbiguousSegment == null ||
            item.DefinitelyNotAttemptedSuffix == null ||
            !Enum.IsDefined(item.TargetPolicy) ||
            !Enum.IsDefined(item.Status) ||
            !Enum.IsDefined(item.Certainty) ||
            item.CreatedUtc > referenceUtc.AddMinutes(5) ||
            item.ExpiresUtc <= item.CreatedUtc ||
            item.ExpiresUtc - item.CreatedUtc > MaxReviewAge)
        {
            return false;
        }

        // Summed as long so that five long strings cannot overflow int; the total must stay within
        // 2,000,000 code units.
        var total = (long)item.OriginalText.Length +
            item.FullyAcceptedPrefix.Length +
            item.AmbiguousSegment.Length +
            item.DefinitelyNotAttemptedSuffix.Length +
            (item.CorrectedText?.Length ?? 0);
        // Corrected text is allowed only when it is not blank, stays within the single-string
        // limit, and the outcome rebuilt with its progress counts as a clipboard-only backup
        // outcome.
        if (item.CorrectedText != null)
        {
            var outcome = new PlacementOutcome(
                item.Status,
                item.NativeError,
                item.TargetKind,
                Progress: new PlacementProgress(
                    item.FullyAcceptedPrefix,
                    item.AmbiguousSegment,
                    item.DefinitelyNotAttemptedSuffix,
                    item.Certainty));
            if (string.IsNullOrWhiteSpace(item.CorrectedText) ||
                item.CorrectedText.Length > MaxTextCodeUnits ||
                !PendingPlacementItem.IsClipboardOnlyBackupOutcome(outcome))
            {
                return false;
            }
        }

        return total <= MaxTextCodeUnits * 2L;
    }

    private static PendingPersistenceLoadResult Empty(PendingPersistenceStatus status)
        => new(status, Array.Empty<PendingPlacementItem>());
}

/// <summary>
/// Protects pending-placement data with DPAPI for the current user, using a different entropy value
/// from the correction protector, so data protected by one cannot be unprotected by the other.
/// </summary>
internal sealed class CurrentUserDpapiProtector : IPendingDataProtector
{
    private static readonly byte[] Entropy = Encoding.UTF8.GetBytes("GalvaRa.PendingPlacement.v1");

    public byte[] Protect(byte[] plaintext)
        => ProtectedData.Protect(plaintext, Entropy, DataProtectionScope.CurrentUser);

    public byte[] Unprotect(byte[] ciphertext)
        => ProtectedData.Unprotect(ciphertext, Entropy, DataProtectionScope.CurrentUser);
}

/// <summary>
/// Keeps one committed file at the given path plus a fixed sibling with a ".tmp" suffix. Commit
/// writes and flushes the sibling, then replaces or moves it onto the path, and Read recovers a
/// leftover sibling when the committed file is absent.
/// </summary>
internal sealed class AtomicPendingFile : IAtomicPendingFile
{
    private readonly string _path;
    private readonly string _temporaryPath;
    /// <summary>
    /// The file-system calls used by Read can be injected, while Commit and Delete call System.IO
    /// directly.
    /// </summary>
    private readonly Func<string, bool> _readFileExists;
    private readonly Func<string, byte[]> _readAllBytes;
    private readonly Action<string, string> _moveRecoveredFile;

    public AtomicPendingFile(string path)
        : this(path, File.Exists, File.ReadAllBytes, File.Move)
    {
    }

    internal AtomicPendingFile(
        string path,
        Func<string, bool> readFileExists,
        Func<string, byte[]> readAllBytes,
        Action<string, string> moveRecoveredFile)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(path);
        ArgumentNullException.ThrowIfNull(readFileExists);
        ArgumentNullException.ThrowIfNull(readAllBytes);
        ArgumentNullException.ThrowIfNull(moveRecoveredFile);
        // The path is made absolute once, so the temporary name and every later call refer to the
        // same location even if the working directory changes.
        _path = Path.GetFullPath(path);
        _temporaryPath = _path + ".tmp";
        _readFileExists = readFileExists;
        _readAllBytes = readAllBytes;
        _moveRecoveredFile = moveRecoveredFile;
    }

    public byte[] Read()
    {
        if (_readFileExists(_path))
        {
            return _readAllBytes(_path);
        }

        // Only a temporary file left means a commit stopped before its final move; recover it.
        if (!_readFileExists(_temporaryPath))
        {
            return null;
        }

        try
        {
            // If the move throws IOException while the committed file now exists, the error is
            // swallowed and that file is read; other failures propagate to the caller.
            _moveRecoveredFile(_temporaryPath, _path);
        }
        catch (IOException error) when (!AudioEndpointExceptionPolicy.IsCritical(error) && _readFileExists(_path))
        {
            // Another process won the recovery move and now owns the committed file.
        }

        return _readAllBytes(_path);
    }

    public void Commit(byte[] payload)
    {
        ArgumentNullException.ThrowIfNull(payload);
        var directory = Path.GetDirectoryName(_path);
        if (!string.IsNullOrEmpty(directory))
        {
            Directory.CreateDirectory(directory);
        }

        // Keep the old committed file untouched until the replacement is complete and flushed.
        using (var stream = new FileStream(
                   _temporaryPath,
                   FileMode.Create,
                   FileAccess.Write,
                   FileShare.None,
                   bufferSize: 4096,
                   FileOptions.WriteThrough))
        {
            // FileMode.Create truncates any stale temporary left by an interrupted commit, and
            // WriteThrough plus the disk flush make the bytes durable before the rename.
            stream.Write(payload);
            stream.Flush(flushToDisk: true);
        }

        if (File.Exists(_path))
        {
            // Replace swaps the new content over the existing file without keeping a backup, while
            // Move handles the first commit, when there is nothing to replace.
            File.Replace(_temporaryPath, _path, null);
        }
        else
        {
            File.Move(_temporaryPath, _path);
        }
    }

    public void Delete()
    {
        // File.Delete does not throw for a missing file, so deleting when either file is absent
        // still succeeds.
        File.Delete(_path);
        File.Delete(_temporaryPath);
    }
}
