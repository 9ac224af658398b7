/*
 * Keeps encrypted review records as GUID-named .wkc files under one root folder. It lists them,
 * decrypts one through DpapiCorrectionVault, saves revised text as a new record, and on approval
 * writes a JSON selection file of SHA-256 hashes. Load stores the hash of the ciphertext it read
 * in the selection. Revise and Approve read the file again and refuse to continue if that hash has
 * changed. Ciphertext, PCM and text buffers are zeroed once used, and Dispose clears the
 * selection's audio. Every path is checked so that none of its existing ancestors is a reparse
 * point.
 */
using System;
using System.Buffers.Binary;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using GalvaRa.Core;

namespace GalvaRa.Shell.Win;

/// <summary>
/// Limited is true when the listing was cut short, by the file cap or by the 100-entry cap.
/// </summary>
sealed record QualityReviewListing(IReadOnlyList<QualityReviewEntry> Entries, bool Limited);

/// <summary>
/// Pairs a decrypted record with the hash of the ciphertext it came from. Disposing clears the
/// audio samples in place, and the store rejects disposed selections.
/// </summary>
sealed class QualityReviewSelection : IDisposable
{
    public QualityReviewSelection(CorrectionVaultRecord record, string cipherHash)
    {
        Record = record;
        CipherHash = cipherHash;
    }

    internal CorrectionVaultRecord Record { get; }
    internal string CipherHash { get; }
    internal bool IsDisposed { get; private set; }

    public void Dispose()
    {
        IsDisposed = true;
        Array.Clear(Record.AudioPcm16);
    }
}

interface IQualityReviewStore
{
    QualityReviewListing List();
    QualityReviewSelection Load(Guid id);
    string Approve(QualityReviewSelection selection, bool playedFully, bool reviewedOwnVoice, bool consent);

    /// <summary>
    /// Stores that do not supply their own Revise throw NotSupportedException.
    /// </summary>
    QualityReviewSelection Revise(QualityReviewSelection selection, string correctedText)
        => throw new NotSupportedException();
}

sealed class LocalQualityReviewStore : IQualityReviewStore
{
    private readonly string _root;
    internal LocalQualityReviewStore(string qualityRoot)
    {
        _root = AppPaths.ValidateAbsoluteLocalPath(qualityRoot);
    }

    public QualityReviewListing List()
    {
        ValidateAncestors(_root);
        if (!Directory.Exists(_root))
        {
            return new QualityReviewListing(Array.Empty<QualityReviewEntry>(), false);
        }

        var entries = new List<QualityReviewEntry>();
        var count = 0;
        // count includes files that are later skipped, and enumeration stops once it passes 1000.
        foreach (var file in Directory.EnumerateFiles(_root, "*.wkc", SearchOption.TopDirectoryOnly))
        {
            count++;
            if (count > 1000)
            {
                break;
            }

            // Only names that parse as a non-empty GUID in 32-hex-digit form are kept, and only if
            // the file is not a reparse point.
            if (!Guid.TryParseExact(Path.GetFileNameWithoutExtension(file), "N", out var id) || id == Guid.Empty
                || (File.GetAttributes(file) & FileAttributes.ReparsePoint) != 0)
            {
                continue;
            }

            entries.Add(new QualityReviewEntry(id, File.GetLastWriteTimeUtc(file)));
        }
        // For example, 250 valid files yield the newest 100 with Limited set. A folder of 1001
        // files is examined only to its first 1000.
        return new QualityReviewListing(
            entries.OrderByDescending(x => x.SavedUtc).Take(100).ToArray(),
            count > 1000 || entries.Count > 100);
    }

    public QualityReviewSelection Load(Guid id)
    {
        using var file = OpenRecord(id);
        var cipher = ReadBounded(file);
        try
        {
            // The vault reads from an in-memory copy instead of the disk, so it decrypts exactly
            // the bytes whose hash is stored.
            var vault = new DpapiCorrectionVault(
                new CurrentUserCorrectionDataProtector(), new SelectedBytes(id, cipher));
            var load = vault.LoadForVerification(id);
            if (load.Status != CorrectionVaultLoadStatus.Found || load.Record is null)
            {
                throw new InvalidDataException("QUALITY_RECORD_INVALID");
            }

            var record = load.Record;
            // A record with no audio or with text over 8192 characters is rejected. Its audio is
            // cleared first, because the record is never handed back.
            if (record.AudioPcm16.Length == 0 || record.CorrectedText.Length > 8_192)
            {
                Array.Clear(record.AudioPcm16);
                throw new InvalidDataException("QUALITY_RECORD_LIMIT");
            }

            return new QualityReviewSelection(record, Hash(cipher));
        }
        finally
        {
            // Hash(cipher) has already been taken when the selection was built, so the ciphertext
            // can be zeroed here.
            CryptographicOperations.ZeroMemory(cipher);
        }
    }

    public QualityReviewSelection Revise(
        QualityReviewSelection selection,
        string correctedText)
    {
        ObjectDisposedException.ThrowIf(selection.IsDisposed, selection);
        // The new text must be non-blank, at most 8192 characters long, and different from the
        // current text.
        if (string.IsNullOrWhiteSpace(correctedText) || correctedText.Length > 8_192
            || string.Equals(correctedText, selection.Record.CorrectedText, StringComparison.Ordinal))
        {
            throw new InvalidDataException("QUALITY_REFERENCE_INVALID");
        }

        using var file = OpenRecord(selection.Record.RecordId);
        var cipher = ReadBounded(file);
        CorrectionVaultRecord? freshRecord = null;
        try
        {
            // If the file changed after Load, its hash no longer matches and the revision is
            // refused.
            if (!string.Equals(Hash(cipher), selection.CipherHash, StringComparison.Ordinal))
            {
                throw new InvalidDataException("QUALITY_RECORD_CHANGED");
            }

            var readStore = new SelectedBytes(selection.Record.RecordId, cipher);
            var readVault = new DpapiCorrectionVault(
                new CurrentUserCorrectionDataProtector(),
                readStore);
            var load = readVault.LoadForVerification(selection.Record.RecordId);
            freshRecord = load.Record;
            if (load.Status != CorrectionVaultLoadStatus.Found || freshRecord is null)
            {
                throw new InvalidDataException("QUALITY_RECORD_INVALID");
            }

            // The root is checked again right before the write vault uses it.
            ValidateAncestors(_root);
            var writeVault = new DpapiCorrectionVault(_root);
            var save = writeVault.SaveReferenceRevision(freshRecord, correctedText);
            if (save.Status != CorrectionVaultSaveStatus.Saved || save.RecordId is not { } newId)
            {
                throw new IOException("QUALITY_REVISION_NOT_SAVED");
            }
            // The new record is loaded so the returned selection holds that record's own
            // ciphertext hash. The caller's old selection is not disposed here.
            return Load(newId);
        }
        finally
        {
            CryptographicOperations.ZeroMemory(cipher);
            if (freshRecord is not null)
            {
                // Only the audio of the temporary fresh record is cleared. The returned selection
                // comes from a separate Load.
                Array.Clear(freshRecord.AudioPcm16);
            }
        }
    }

    public string Approve(QualityReviewSelection selection, bool playedFully, bool reviewedOwnVoice, bool consent)
    {
        ObjectDisposedException.ThrowIf(selection.IsDisposed, selection);
        // Approval needs all three flags to be true.
        if (!playedFully || !reviewedOwnVoice || !consent)
        {
            throw new InvalidOperationException("QUALITY_APPROVAL_REQUIRED");
        }
        var record = selection.Record;
        using var file = OpenRecord(record.RecordId);
        var cipher = ReadBounded(file);
        try
        {
            if (!string.Equals(Hash(cipher), selection.CipherHash, StringComparison.Ordinal))
            {
                throw new InvalidDataException("QUALITY_RECORD_CHANGED");
            }
        }
        finally
        {
            CryptographicOperations.ZeroMemory(cipher);
        }
        // Audio is hashed as little-endian 16-bit PCM. For example, the sample 0x0102 becomes the
        // bytes 02 01. The doubled length is checked for overflow.
        var pcm = new byte[checked(record.AudioPcm16.Length * 2)];
        var textBytes = Encoding.UTF8.GetBytes(record.CorrectedText);
        string audioHash;
        string textHash;
        try
        {
            for (var i = 0; i < record.AudioPcm16.Length; i++)
            {
                BinaryPrimitives.WriteInt16LittleEndian(pcm.AsSpan(i * 2, 2), record.AudioPcm16[i]);
            }
            audioHash = Hash(pcm);
            textHash = Hash(textBytes);
        }
        finally
        {
            CryptographicOperations.ZeroMemory(pcm);
            CryptographicOperations.ZeroMemory(textBytes);
        }
        // The same random subject is used in AssignmentId and in the file name.
        var localSubject = Guid.NewGuid().ToString("N");
        // When the pipeline target is direct insertion or clipboard paste, the reference mode is
        // literal. Any other target, or no snapshot at all, gives natural.
        var review = record.PipelineSnapshot?.TargetKind is TextPipelineTargetKind.DirectInsertion
                or TextPipelineTargetKind.ClipboardPaste;
        // Records of kind "correction" get SchemaVersion 1, and every other kind gets 2.
        var surface = record.SampleKind == "correction" ? 1 : 2;
        var payload = new
        {
            SchemaVersion = surface,
            AssignmentId = "local-review-" + localSubject,
            StyleId = "natural-speech",
            Corpus = record.SampleKind == "correction"
                ? "selected-corrections-development"
                : "selected-dictations-development",
            Submitted = false,
            Samples = new[]
            {
                new
                {
                    RecordingId = record.RecordId.ToString("N"),
                    ExampleId = record.GenerationId.ToString("N"),
                    SpeakerId = "speaker-local-01",
                    CaptureId = "record-" + record.GenerationId.ToString("N"),
                    Partition = "development",
                    ReferenceMode = review ? "literal" : "natural",
                    Consent = "local-evaluation-granted",
                    Quality = "reviewed-against-audio",
                    CipherSha256 = selection.CipherHash,
                    AudioSha256 = audioHash,
                    TextSha256 = textHash
                }
            }
        };
        var json = JsonSerializer.SerializeToUtf8Bytes(payload, new JsonSerializerOptions { WriteIndented = true });
        var directory = Path.Combine(_root, "Selections");
        // The path is checked before CreateDirectory and again after it, since that call may
        // create new parts of the path.
        ValidateAncestors(directory);
        Directory.CreateDirectory(directory);
        ValidateAncestors(directory);
        var local = Path.Combine(directory, localSubject + ".json");
        var temporary = local + ".tmp";
        var complete = false;
        try
        {
            // CreateNew fails if the temporary file already exists. complete is set only after
            // this call has created the file, so the finally block never deletes someone else's
            // file. The data is flushed to disk before the move.
            using (var stream = new FileStream(temporary, FileMode.CreateNew, FileAccess.Write, FileShare.None))
            {
                complete = true;
                stream.Write(json);
                stream.Flush(flushToDisk: true);
            }
            // The move never overwrites. If it fails, the finally block deletes the temporary
            // file.
            File.Move(temporary, local, overwrite: false);
            return local;
        }
        finally
        {
            if (complete && File.Exists(temporary))
            {
                File.Delete(temporary);
            }
        }
    }

    /// <summary>
    /// An empty GUID is refused. Ancestors are checked, and FileShare.Read blocks writers while the
    /// record is open.
    /// </summary>
    private FileStream OpenRecord(Guid id)
    {
        if (id == Guid.Empty)
        {
            throw new InvalidDataException("QUALITY_RECORD_ID");
        }
        var path = Path.Combine(_root, id.ToString("N") + ".wkc");
        ValidateAncestors(path);
        return new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read);
    }

    private static byte[] ReadBounded(FileStream file)
    {
        // File size must be between 1 byte and 33,554,432 bytes (32 MiB).
        if (file.Length <= 0 || file.Length > 33_554_432)
            throw new InvalidDataException("QUALITY_RECORD_LIMIT");
        var buffer = new byte[(int)file.Length];
        // If the read fails, the partly filled buffer is zeroed before the exception is rethrown.
        try { file.ReadExactly(buffer); return buffer; }
        catch { CryptographicOperations.ZeroMemory(buffer); throw; }
    }

    private static void ValidateAncestors(string path)
    {
        // Walks from the path up to its root and checks each component that exists. Components
        // that do not exist are skipped.
        for (var cursor = path; cursor is not null; cursor = Path.GetDirectoryName(cursor))
        {
            if ((File.Exists(cursor) || Directory.Exists(cursor))
                && (File.GetAttributes(cursor) & FileAttributes.ReparsePoint) != 0)
            {
                throw new InvalidDataException("QUALITY_REPARSE_PATH");
            }
        }
    }

    /// <summary>
    /// Returns SHA-256 as 64 lowercase hex characters.
    /// </summary>
    private static string Hash(byte[] bytes) => Convert.ToHexString(SHA256.HashData(bytes)).ToLowerInvariant();

    /// <summary>
    /// A read-only store for a single record. Read returns a copy, so the vault cannot change the
    /// caller's ciphertext buffer, and Commit is not supported.
    /// </summary>
    private sealed class SelectedBytes : IAtomicCorrectionFileStore
    {
        private readonly Guid id;
        private readonly byte[] bytes;
        public SelectedBytes(Guid id, byte[] bytes) { this.id = id; this.bytes = bytes; }
        public void Commit(Guid recordId, byte[] ciphertext) => throw new NotSupportedException();
        public byte[]? Read(Guid recordId) => recordId == id ? bytes.ToArray() : null;
    }
}
