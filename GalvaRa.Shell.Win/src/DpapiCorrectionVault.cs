/*
 * Stores a speech-correction sample as a protected JSON envelope and reads it back, returning a
 * status code for each failure. A sample holds the raw, final and corrected texts, 16-bit PCM
 * audio, signal diagnostics and an optional pipeline snapshot. Save and SaveUnchanged go through
 * SaveCore: validate the draft, convert the float audio, serialize, protect, check the size, then
 * commit under a fresh record id. SaveReferenceRevision builds a new record from a loaded one and
 * follows the same steps. LoadForVerification reverses this: read, unprotect, scan the JSON
 * structure, parse, then run the same IsValidEnvelope rules the save path relies on. Plaintext
 * buffers are zeroed in finally blocks, and only exceptions the policy classifies as critical
 * escape.
 */
using System.Buffers.Binary;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using GalvaRa.Core;

namespace GalvaRa.Shell.Win;

/// <summary>
/// Encodes and protects the staging envelope. CurrentUser scope cannot decrypt the same
/// ciphertext under another Windows account, including a same-machine account switch.
/// </summary>
internal sealed class DpapiCorrectionVault : ICorrectionVault, IUnchangedSampleVault
{
    /// <summary>
    /// Schema version written when a pipeline snapshot is present. Version 1 marks envelopes
    /// without a snapshot and version 3 marks unchanged-output samples; IsValidEnvelope accepts
    /// only these pairings.
    /// </summary>
    private const int PipelineSchemaVersion = 2;

    /// <summary>
    /// Turns serialized envelope bytes into the stored payload and back. Exceptions thrown in
    /// either direction are reported as ProtectionFailure unless the policy classifies them as
    /// critical.
    /// </summary>
    private readonly ICorrectionDataProtector _protector;
    /// <summary>
    /// Commits and reads protected payloads keyed by record id. A throwing commit or read becomes
    /// IoFailure, and a null read becomes Missing.
    /// </summary>
    private readonly IAtomicCorrectionFileStore _fileStore;
    /// <summary>
    /// Supplies the id of each new record. An empty Guid aborts the save with InvalidData, and a
    /// revision also refuses the source's own id.
    /// </summary>
    private readonly Func<Guid> _recordIdFactory;
    /// <summary>
    /// Optional hook that receives the plaintext PCM byte array itself. That array is zeroed in a
    /// finally block afterwards, so any reference kept past the call will read zeros.
    /// </summary>
    private readonly Action<byte[]>? _observeTemporaryPcm;
    /// <summary>
    /// Upper bounds for audio samples, combined text code units and protected payload size, checked
    /// on both save and load.
    /// </summary>
    private readonly CorrectionVaultLimits _limits;

    /// <summary>
    /// Default wiring uses the current-user protector, an atomic file store rooted at qualityRoot
    /// and the default limits.
    /// </summary>
    internal DpapiCorrectionVault(string qualityRoot)
        : this(
            new CurrentUserCorrectionDataProtector(),
            new AtomicCorrectionFileStore(qualityRoot),
            limits: null)
    {
    }

    internal DpapiCorrectionVault(
        ICorrectionDataProtector protector,
        IAtomicCorrectionFileStore fileStore,
        Func<Guid>? recordIdFactory = null,
        Action<byte[]>? observeTemporaryPcm = null,
        CorrectionVaultLimits? limits = null)
    {
        _protector = protector ?? throw new ArgumentNullException(nameof(protector));
        _fileStore = fileStore ?? throw new ArgumentNullException(nameof(fileStore));
        // Without a factory, each record gets a random id from Guid.NewGuid.
        _recordIdFactory = recordIdFactory ?? Guid.NewGuid;
        _observeTemporaryPcm = observeTemporaryPcm;
        _limits = limits ?? CorrectionVaultLimits.Default;
        // Every limit must be positive. A zero bound would reject every non-empty record, so the
        // constructor throws instead.
        if (_limits.MaxAudioSamples <= 0
            || _limits.MaxTextCodeUnits <= 0
            || _limits.MaxProtectedPayloadBytes <= 0)
            throw new ArgumentOutOfRangeException(nameof(limits));
    }

    /// <summary>
    /// Stores a real correction. correctedText must differ ordinally from draft.FinalText;
    /// otherwise IsValidSave returns false and the result is InvalidData.
    /// </summary>
    public CorrectionVaultSaveResult Save(CorrectionDraft draft, string correctedText, bool rememberRequested)
        => SaveCore(draft, correctedText, rememberRequested, unchanged: false);

    /// <summary>
    /// Stores the output as its own reference. FinalText is reused as the corrected text,
    /// remembering is off, and SaveCore writes schema version 3 with kind unchanged-output. The
    /// audio must be non-empty.
    /// </summary>
    public CorrectionVaultSaveResult SaveUnchanged(CorrectionDraft draft)
        => SaveCore(draft, draft.FinalText, rememberRequested: false, unchanged: true);

    /// <summary>
    /// Writes a new record derived from a loaded one, keeping its audio, texts, diagnostics and
    /// snapshot but using a new corrected text. The result gets a fresh id and never requests
    /// remembering.
    /// </summary>
    internal CorrectionVaultSaveResult SaveReferenceRevision(
        CorrectionVaultRecord source,
        string correctedText)
    {
        // Rejects blank text, text longer than 8192 code units, text ordinally equal to the
        // source's current correction, and empty or over-limit audio. All of this happens before
        // any buffer is allocated.
        if (string.IsNullOrWhiteSpace(correctedText)
            || correctedText.Length > 8192
            || string.Equals(correctedText, source.CorrectedText, StringComparison.Ordinal)
            || source.AudioPcm16.Length == 0
            || source.AudioPcm16.Length > _limits.MaxAudioSamples)
        {
            return new CorrectionVaultSaveResult(CorrectionVaultSaveStatus.InvalidData, null);
        }
        // The new id must be non-empty and differ from the source record's id.
        var recordId = _recordIdFactory();
        if (recordId == Guid.Empty || recordId == source.RecordId)
            return new CorrectionVaultSaveResult(CorrectionVaultSaveStatus.InvalidData, null);

        // checked makes an overflowing size throw instead of wrapping. The loaded samples are
        // already 16-bit, so they are written directly in little-endian order with no float
        // conversion.
        byte[] pcmBytes = new byte[checked(source.AudioPcm16.Length * sizeof(short))];
        byte[]? schemaBytes = null;
        try
        {
            for (int i = 0; i < source.AudioPcm16.Length; i++)
                BinaryPrimitives.WriteInt16LittleEndian(
                    pcmBytes.AsSpan(i * sizeof(short), sizeof(short)),
                    source.AudioPcm16[i]);
            // Setting the corrected text back to the source's final output turns the revision into
            // an unchanged-output sample with schema 3. Otherwise the version follows whether a
            // snapshot is present: 2 with one, 1 without.
            bool unchangedReference = string.Equals(
                correctedText,
                source.FinalText,
                StringComparison.Ordinal);
            var envelope = new CorrectionVaultEnvelope(
                SchemaVersion: unchangedReference ? 3 : source.PipelineSnapshot is null ? 1 : PipelineSchemaVersion,
                RecordId: recordId,
                GenerationId: source.GenerationId,
                CapturedUtc: source.CapturedUtc,
                RawAsrText: source.RawAsrText,
                FinalText: source.FinalText,
                CorrectedText: correctedText,
                RememberRequested: false,
                AudioPcm16Le: pcmBytes,
                Diagnostics: source.Diagnostics,
                PipelineSnapshot: source.PipelineSnapshot,
                SampleKind: unchangedReference ? "unchanged-output" : null);
            // The loaded record does not pass through IsValidSave, so the full envelope check runs
            // here instead. It is the same check the load path applies, and it includes the text
            // budget with the new corrected text.
            if (!IsValidEnvelope(envelope, recordId))
                return new CorrectionVaultSaveResult(CorrectionVaultSaveStatus.InvalidData, null);
            // System.Text.Json writes the PCM byte array as a base64 string and omits a null
            // snapshot or sample kind.
            schemaBytes = JsonSerializer.SerializeToUtf8Bytes(envelope);
            byte[] protectedPayload;
            try
            {
                protectedPayload = _protector.Protect(schemaBytes);
            }
            catch (Exception exception) when (!AudioEndpointExceptionPolicy.IsCritical(exception))
            {
                return new CorrectionVaultSaveResult(
                    CorrectionVaultSaveStatus.ProtectionFailure,
                    null);
            }
            // A null, empty or oversized payload counts as invalid data rather than a protection
            // failure, and nothing is committed.
            if (protectedPayload is null
                || protectedPayload.Length == 0
                || protectedPayload.Length > _limits.MaxProtectedPayloadBytes)
            {
                return new CorrectionVaultSaveResult(CorrectionVaultSaveStatus.InvalidData, null);
            }
            try
            {
                _fileStore.Commit(recordId, protectedPayload);
            }
            catch (Exception exception) when (!AudioEndpointExceptionPolicy.IsCritical(exception))
            {
                return new CorrectionVaultSaveResult(CorrectionVaultSaveStatus.IoFailure, null);
            }
            // Only a completed commit returns the new id.
            return new CorrectionVaultSaveResult(CorrectionVaultSaveStatus.Success, recordId);
        }
        finally
        {
            // Runs on every exit, including the early InvalidData returns, so the plaintext PCM
            // and the serialized envelope are always cleared.
            CryptographicOperations.ZeroMemory(pcmBytes);
            if (schemaBytes is not null)
                CryptographicOperations.ZeroMemory(schemaBytes);
        }
    }

    private CorrectionVaultSaveResult SaveCore(
        CorrectionDraft draft,
        string correctedText,
        bool rememberRequested,
        bool unchanged)
    {
        // Validation runs first, so no buffers are allocated for a draft that will be rejected.
        if (!IsValidSave(draft, correctedText, unchanged))
            return new CorrectionVaultSaveResult(CorrectionVaultSaveStatus.InvalidData, null);

        var recordId = _recordIdFactory();
        if (recordId == Guid.Empty)
            return new CorrectionVaultSaveResult(CorrectionVaultSaveStatus.InvalidData, null);

        byte[]? pcmBytes = null;
        byte[]? schemaBytes = null;
        byte[]? protectedPayload = null;
        try
        {
            // Float samples become 16-bit little-endian PCM. IsValidSave has already rejected
            // non-finite samples, so the conversion only sees finite values.
            pcmBytes = ConvertToPcm16LittleEndian(draft.Audio16kMono.Span);
            _observeTemporaryPcm?.Invoke(pcmBytes);
            // Schema 3 for unchanged samples, 1 without a pipeline snapshot, 2 with one.
            // IsValidEnvelope accepts exactly these pairings on load.
            var envelope = new CorrectionVaultEnvelope(
                SchemaVersion: unchanged ? 3 : draft.PipelineSnapshot is null ? 1 : PipelineSchemaVersion,
                RecordId: recordId,
                GenerationId: draft.GenerationId,
                CapturedUtc: draft.CapturedUtc,
                RawAsrText: draft.RawAsrText,
                FinalText: draft.FinalText,
                CorrectedText: correctedText,
                RememberRequested: rememberRequested,
                AudioPcm16Le: pcmBytes,
                Diagnostics: draft.Diagnostics,
                PipelineSnapshot: draft.PipelineSnapshot,
                SampleKind: unchanged ? "unchanged-output" : null);
            // Serialization and conversion sit inside the outer try, so a non-critical failure in
            // either is reported as InvalidData.
            schemaBytes = JsonSerializer.SerializeToUtf8Bytes(envelope);
            try
            {
                protectedPayload = _protector.Protect(schemaBytes);
            }
            catch (Exception exception) when (!AudioEndpointExceptionPolicy.IsCritical(exception))
            {
                return new CorrectionVaultSaveResult(
                    CorrectionVaultSaveStatus.ProtectionFailure,
                    null);
            }
            if (protectedPayload is null
                || protectedPayload.Length == 0
                || protectedPayload.Length > _limits.MaxProtectedPayloadBytes)
            {
                return new CorrectionVaultSaveResult(CorrectionVaultSaveStatus.InvalidData, null);
            }
            try
            {
                _fileStore.Commit(recordId, protectedPayload);
            }
            catch (Exception exception) when (!AudioEndpointExceptionPolicy.IsCritical(exception))
            {
                return new CorrectionVaultSaveResult(CorrectionVaultSaveStatus.IoFailure, null);
            }
            return new CorrectionVaultSaveResult(CorrectionVaultSaveStatus.Success, recordId);
        }
        catch (Exception exception) when (!AudioEndpointExceptionPolicy.IsCritical(exception))
        {
            // Any other non-critical exception ends as InvalidData, such as an overflow in the
            // checked size computation; critical ones propagate.
            return new CorrectionVaultSaveResult(CorrectionVaultSaveStatus.InvalidData, null);
        }
        finally
        {
            // Runs after every return above, so plaintext is cleared even when protection or
            // commit fails.
            if (schemaBytes is not null)
                CryptographicOperations.ZeroMemory(schemaBytes);
            if (pcmBytes is not null)
                CryptographicOperations.ZeroMemory(pcmBytes);
        }
    }

    /// <summary>
    /// Reads a record back and proves it can be unprotected, parsed and validated. Each stage has
    /// its own status: an empty id or bad content gives InvalidData, a throwing read gives
    /// IoFailure, a null read gives Missing, and a throwing unprotect gives ProtectionFailure.
    /// </summary>
    internal CorrectionVaultLoadResult LoadForVerification(Guid recordId)
    {
        if (recordId == Guid.Empty)
            return new CorrectionVaultLoadResult(CorrectionVaultLoadStatus.InvalidData, null);

        byte[]? protectedPayload;
        try
        {
            protectedPayload = _fileStore.Read(recordId);
        }
        catch (Exception exception) when (!AudioEndpointExceptionPolicy.IsCritical(exception))
        {
            return new CorrectionVaultLoadResult(CorrectionVaultLoadStatus.IoFailure, null);
        }
        // A null read is reported as Missing, separate from the IoFailure of a read that throws.
        if (protectedPayload is null)
            return new CorrectionVaultLoadResult(CorrectionVaultLoadStatus.Missing, null);
        // The size bound is checked before unprotecting, so an empty or oversized file never
        // reaches the protector.
        if (protectedPayload.Length == 0
            || protectedPayload.Length > _limits.MaxProtectedPayloadBytes)
        {
            return new CorrectionVaultLoadResult(CorrectionVaultLoadStatus.InvalidData, null);
        }

        byte[]? schemaBytes = null;
        byte[]? pcmBytes = null;
        try
        {
            try
            {
                schemaBytes = _protector.Unprotect(protectedPayload);
            }
            catch (Exception exception) when (!AudioEndpointExceptionPolicy.IsCritical(exception))
            {
                return new CorrectionVaultLoadResult(
                    CorrectionVaultLoadStatus.ProtectionFailure,
                    null);
            }
            if (schemaBytes is null || schemaBytes.Length == 0)
                return new CorrectionVaultLoadResult(CorrectionVaultLoadStatus.InvalidData, null);
            // The structural scan runs before any value is built. It requires each required field
            // once, forbids unknown or repeated keys and checks token kinds. A reader exception
            // from malformed JSON is caught below and becomes InvalidData.
            if (!HasCompleteEnvelopeStructure(schemaBytes))
                return new CorrectionVaultLoadResult(CorrectionVaultLoadStatus.InvalidData, null);

            // pcmBytes is passed by ref so the decoded audio array belongs to this method. The
            // finally block zeroes it even if parsing throws after the audio was decoded.
            var envelope = ParseCompleteEnvelope(schemaBytes, ref pcmBytes);
            // The embedded RecordId must equal the requested id, so a payload whose contents name
            // a different id is rejected.
            if (!IsValidEnvelope(envelope, recordId))
                return new CorrectionVaultLoadResult(CorrectionVaultLoadStatus.InvalidData, null);

            // IsValidEnvelope has confirmed the audio bytes are present and of even length, so the
            // conversion drops nothing.
            var audio = ConvertFromPcm16LittleEndian(pcmBytes!);
            // Envelopes without a sample kind, which covers schema 1 and 2, are reported with the
            // kind correction.
            var record = new CorrectionVaultRecord(
                envelope.SchemaVersion,
                envelope.RecordId,
                envelope.GenerationId,
                envelope.CapturedUtc,
                envelope.RawAsrText,
                envelope.FinalText,
                envelope.CorrectedText,
                envelope.RememberRequested,
                audio,
                envelope.Diagnostics,
                envelope.PipelineSnapshot,
                envelope.SampleKind ?? "correction");
            return new CorrectionVaultLoadResult(CorrectionVaultLoadStatus.Success, record);
        }
        catch (Exception exception) when (!AudioEndpointExceptionPolicy.IsCritical(exception))
        {
            // Catches parse-time format errors, such as audio that is not valid base64 or a
            // snapshot the serializer cannot read.
            return new CorrectionVaultLoadResult(CorrectionVaultLoadStatus.InvalidData, null);
        }
        finally
        {
            if (schemaBytes is not null)
                CryptographicOperations.ZeroMemory(schemaBytes);
            if (pcmBytes is not null)
                CryptographicOperations.ZeroMemory(pcmBytes);
        }
    }

    /// <summary>
    /// Gate for new saves. Ordinal equality of FinalText and correctedText must match the unchanged
    /// flag: for Save, equal texts give true != false and the draft is rejected. It also checks the
    /// snapshot binding, the text budget, diagnostics ranges and sample finiteness, and that the
    /// diagnostics agree with the audio.
    /// </summary>
    private bool IsValidSave(CorrectionDraft draft, string correctedText, bool unchanged)
    {
        if (draft is null
            || draft.GenerationId == Guid.Empty
            || string.IsNullOrWhiteSpace(correctedText)
            || string.Equals(draft.FinalText, correctedText, StringComparison.Ordinal) != unchanged
            || unchanged && draft.Audio16kMono.IsEmpty
            || draft.RawAsrText is null
            || draft.FinalText is null
            || draft.Diagnostics is null
            || draft.Audio16kMono.Length > _limits.MaxAudioSamples
            || !IsValidSnapshot(
                draft.PipelineSnapshot,
                draft.GenerationId,
                draft.RawAsrText,
                draft.FinalText)
            || !FitsTextLimit(
                draft.RawAsrText,
                draft.FinalText,
                correctedText,
                draft.PipelineSnapshot)
            || !IsValidDiagnostics(draft.Diagnostics))
        {
            return false;
        }

        // A NaN sample fails both range tests in ConvertSampleToPcm16 and would reach the cast, so
        // any non-finite sample refuses the draft here.
        var samples = draft.Audio16kMono.Span;
        for (int index = 0; index < samples.Length; index++)
        {
            if (!float.IsFinite(samples[index])) return false;
        }

        // The stored diagnostics must describe these exact samples: count, zero invalid samples,
        // ratio, and the recomputed near-rail count and longest run.
        return IsDiagnosticsConsistentWithAudio(draft.Diagnostics, draft.Audio16kMono.Span);
    }

    private bool IsValidEnvelope(
        CorrectionVaultEnvelope envelope,
        Guid expectedRecordId)
    {
        // The first pairing admits schema 1 without a snapshot or schema 2 with one, both without
        // a sample kind. Anything else must be schema 3 with kind unchanged-output, remembering
        // off and non-empty audio. Example: version 2 with no snapshot fails the first pairing,
        // then fails the version 3 test, and the method returns false.
        if (((envelope.SchemaVersion != 1 || envelope.PipelineSnapshot is not null)
                && (envelope.SchemaVersion != PipelineSchemaVersion || envelope.PipelineSnapshot is null))
            || envelope.SampleKind is not null)
        {
            if (envelope.SchemaVersion != 3
                || envelope.SampleKind != "unchanged-output"
                || envelope.RememberRequested
                || envelope.AudioPcm16Le is not { Length: > 0 })
            {
                return false;
            }
        }

        // Schema 3 requires CorrectedText equal to FinalText, and every other schema requires them
        // to differ, matching the save rule. The audio must be whole 16-bit samples within the
        // sample limit.
        if (envelope.RecordId != expectedRecordId
            || envelope.GenerationId == Guid.Empty
            || envelope.RawAsrText is null
            || envelope.FinalText is null
            || string.IsNullOrWhiteSpace(envelope.CorrectedText)
            || string.Equals(envelope.FinalText, envelope.CorrectedText, StringComparison.Ordinal)
                != (envelope.SchemaVersion == 3)
            || envelope.AudioPcm16Le is null
            || envelope.AudioPcm16Le.Length % sizeof(short) != 0
            || envelope.AudioPcm16Le.Length / sizeof(short) > _limits.MaxAudioSamples
            || !IsValidSnapshot(
                envelope.PipelineSnapshot,
                envelope.GenerationId,
                envelope.RawAsrText,
                envelope.FinalText)
            || !FitsTextLimit(
                envelope.RawAsrText,
                envelope.FinalText,
                envelope.CorrectedText,
                envelope.PipelineSnapshot)
            || envelope.Diagnostics is null
            || !IsValidDiagnostics(envelope.Diagnostics))
        {
            return false;
        }

        // On this path only the sample count, invalid count and ratio are checked against the
        // stored audio. The near-rail values are not recomputed from PCM.
        return IsDiagnosticsConsistentWithPcm(
            envelope.Diagnostics,
            envelope.AudioPcm16Le);
    }

    /// <summary>
    /// Proves the staging body contains every schema field exactly once and has
    /// no trailing content before the existing envelope validator runs. This
    /// structural scan does not enumerate or materialize the bounded PCM array.
    /// </summary>
    private static bool HasCompleteEnvelopeStructure(ReadOnlySpan<byte> json)
    {
        // isFinalBlock true makes truncated JSON fail instead of waiting for more input.
        var reader = new Utf8JsonReader(json, isFinalBlock: true, state: default);
        if (!reader.Read() || reader.TokenType != JsonTokenType.StartObject)
            return false;

        // Snapshot and sample kind are left out of the mask because the serializer omits them when
        // null. Every other envelope field must appear.
        const int requiredMask =
            (1 << (int)EnvelopeField.SchemaVersion)
            | (1 << (int)EnvelopeField.RecordId)
            | (1 << (int)EnvelopeField.GenerationId)
            | (1 << (int)EnvelopeField.CapturedUtc)
            | (1 << (int)EnvelopeField.RawAsrText)
            | (1 << (int)EnvelopeField.FinalText)
            | (1 << (int)EnvelopeField.CorrectedText)
            | (1 << (int)EnvelopeField.RememberRequested)
            | (1 << (int)EnvelopeField.AudioPcm16Le)
            | (1 << (int)EnvelopeField.Diagnostics);

        int seen = 0;
        while (reader.Read())
        {
            if (reader.TokenType == JsonTokenType.EndObject)
                return (seen & requiredMask) == requiredMask && !reader.Read();
            if (reader.TokenType != JsonTokenType.PropertyName)
                return false;

            // Unknown keys are rejected before the shift, so the Unknown value of -1 never becomes
            // a bit position. The known fields occupy bits 0 to 11.
            var field = IdentifyEnvelopeField(ref reader);
            if (field == EnvelopeField.Unknown)
                return false;
            int bit = 1 << (int)field;
            // A repeated key fails here, so a later duplicate cannot replace a value that was
            // already checked.
            if ((seen & bit) != 0)
                return false;
            seen |= bit;

            // Moves to the property's value. Diagnostics and snapshot values are walked to their
            // end token by their own scanners, so the next Read lands on the following key.
            if (!reader.Read())
                return false;
            if (field == EnvelopeField.Diagnostics)
            {
                if (reader.TokenType != JsonTokenType.StartObject
                    || !HasCompleteDiagnosticsStructure(ref reader))
                {
                    return false;
                }
            }
            else if (field == EnvelopeField.PipelineSnapshot)
            {
                // The snapshot type checks its own structure and leaves the reader on its last
                // token.
                if (!CorrectionPipelineSnapshot.HasCompleteJsonStructure(ref reader))
                    return false;
            }
            else if (!HasValidEnvelopeToken(field, ref reader))
            {
                return false;
            }
        }
        // Running out of tokens before the closing brace means the object was cut short.
        return false;
    }

    /// <summary>
    /// Requires all thirteen diagnostics fields exactly once. Unlike the envelope, none are
    /// optional, so seen must equal the full mask.
    /// </summary>
    private static bool HasCompleteDiagnosticsStructure(ref Utf8JsonReader reader)
    {
        const int requiredMask =
            (1 << (int)DiagnosticsField.OutputRms)
            | (1 << (int)DiagnosticsField.OutputPeak)
            | (1 << (int)DiagnosticsField.OutputRmsDbFs)
            | (1 << (int)DiagnosticsField.OutputPeakDbFs)
            | (1 << (int)DiagnosticsField.AnalyzedSampleCount)
            | (1 << (int)DiagnosticsField.InvalidSampleCount)
            | (1 << (int)DiagnosticsField.NearRailSampleCount)
            | (1 << (int)DiagnosticsField.NearRailRatio)
            | (1 << (int)DiagnosticsField.LongestNearRailRun)
            | (1 << (int)DiagnosticsField.NoiseFloorDbFs)
            | (1 << (int)DiagnosticsField.SpeechRmsDbFs)
            | (1 << (int)DiagnosticsField.EstimatedSnrDb)
            | (1 << (int)DiagnosticsField.RegionSource);

        int seen = 0;
        while (reader.Read())
        {
            if (reader.TokenType == JsonTokenType.EndObject)
                return seen == requiredMask;
            if (reader.TokenType != JsonTokenType.PropertyName)
                return false;

            var field = IdentifyDiagnosticsField(ref reader);
            if (field == DiagnosticsField.Unknown)
                return false;
            int bit = 1 << (int)field;
            if ((seen & bit) != 0)
                return false;
            seen |= bit;

            // Every diagnostics value is a scalar, so after this check the next Read lands on the
            // next key or the closing brace.
            if (!reader.Read() || !HasValidDiagnosticsToken(field, ref reader))
                return false;
        }
        return false;
    }

    /// <summary>
    /// Checks only the token kind and, for numbers, Guids and dates, that the text parses into the
    /// target type; a SchemaVersion of 2.5, for example, fails TryGetInt32. Audio only has to be a
    /// string here, since base64 decoding waits for the parse.
    /// </summary>
    private static bool HasValidEnvelopeToken(
        EnvelopeField field,
        ref Utf8JsonReader reader)
        => field switch
        {
            EnvelopeField.SchemaVersion => reader.TokenType == JsonTokenType.Number
                && reader.TryGetInt32(out _),
            EnvelopeField.RecordId or EnvelopeField.GenerationId => reader.TokenType == JsonTokenType.String
                && reader.TryGetGuid(out _),
            EnvelopeField.CapturedUtc => reader.TokenType == JsonTokenType.String
                && reader.TryGetDateTimeOffset(out _),
            EnvelopeField.RawAsrText or EnvelopeField.FinalText or EnvelopeField.CorrectedText
                or EnvelopeField.AudioPcm16Le or EnvelopeField.SampleKind
                => reader.TokenType == JsonTokenType.String,
            EnvelopeField.RememberRequested => reader.TokenType is JsonTokenType.False or JsonTokenType.True,
            _ => false,
        };

    /// <summary>
    /// Amplitudes and the ratio must be numbers, and the five dB-style values may also be null.
    /// Counts and the region source must fit in an Int32.
    /// </summary>
    private static bool HasValidDiagnosticsToken(
        DiagnosticsField field,
        ref Utf8JsonReader reader)
        => field switch
        {
            DiagnosticsField.OutputRms or DiagnosticsField.OutputPeak or DiagnosticsField.NearRailRatio
                => reader.TokenType == JsonTokenType.Number && reader.TryGetDouble(out _),
            DiagnosticsField.OutputRmsDbFs or DiagnosticsField.OutputPeakDbFs
                or DiagnosticsField.NoiseFloorDbFs or DiagnosticsField.SpeechRmsDbFs
                or DiagnosticsField.EstimatedSnrDb
                => reader.TokenType == JsonTokenType.Null
                    || reader.TokenType == JsonTokenType.Number && reader.TryGetDouble(out _),
            DiagnosticsField.AnalyzedSampleCount or DiagnosticsField.InvalidSampleCount
                or DiagnosticsField.NearRailSampleCount or DiagnosticsField.LongestNearRailRun
                or DiagnosticsField.RegionSource
                => reader.TokenType == JsonTokenType.Number && reader.TryGetInt32(out _),
            _ => false,
        };

    /// <summary>
    /// Relies on HasCompleteEnvelopeStructure having passed, so it reads without token checks. The
    /// first Read consumes the opening brace.
    /// </summary>
    private CorrectionVaultEnvelope ParseCompleteEnvelope(
        ReadOnlySpan<byte> json,
        ref byte[]? ownedPcmBytes)
    {
        var reader = new Utf8JsonReader(json, isFinalBlock: true, state: default);
        reader.Read();
        int schemaVersion = 0;
        Guid recordId = default;
        Guid generationId = default;
        DateTimeOffset capturedUtc = default;
        string? rawAsrText = null;
        string? finalText = null;
        string? correctedText = null;
        bool rememberRequested = false;
        AudioSignalDiagnostics? diagnostics = null;
        CorrectionPipelineSnapshot? pipelineSnapshot = null;
        string? sampleKind = null;

        // Each pass lands on a property name, reads its value and stores it. The loop ends at the
        // envelope's closing brace.
        while (reader.Read() && reader.TokenType != JsonTokenType.EndObject)
        {
            var field = IdentifyEnvelopeField(ref reader);
            reader.Read();
            switch (field)
            {
                case EnvelopeField.SchemaVersion: schemaVersion = reader.GetInt32(); break;
                case EnvelopeField.RecordId: recordId = reader.GetGuid(); break;
                case EnvelopeField.GenerationId: generationId = reader.GetGuid(); break;
                case EnvelopeField.CapturedUtc: capturedUtc = reader.GetDateTimeOffset(); break;
                case EnvelopeField.RawAsrText: rawAsrText = reader.GetString(); break;
                case EnvelopeField.FinalText: finalText = reader.GetString(); break;
                case EnvelopeField.CorrectedText: correctedText = reader.GetString(); break;
                case EnvelopeField.RememberRequested: rememberRequested = reader.GetBoolean(); break;
                case EnvelopeField.AudioPcm16Le:
                    // The decoded array is stored in the caller's ref before the observer runs, so
                    // the caller's finally block owns and zeroes it.
                    ownedPcmBytes = reader.GetBytesFromBase64();
                    _observeTemporaryPcm?.Invoke(ownedPcmBytes);
                    break;
                case EnvelopeField.Diagnostics:
                    // Leaves the reader on the diagnostics object's closing brace, ready for the
                    // next key.
                    diagnostics = ParseCompleteDiagnostics(ref reader);
                    break;
                case EnvelopeField.PipelineSnapshot:
                    // Deserialize with a ref reader consumes the whole value and leaves the reader
                    // on its last token.
                    pipelineSnapshot = JsonSerializer.Deserialize<CorrectionPipelineSnapshot>(ref reader);
                    break;
                case EnvelopeField.SampleKind: sampleKind = reader.GetString(); break;
            }
        }

        // The null-forgiving values rely on the structure check having required each of these
        // fields.
        return new CorrectionVaultEnvelope(
            SchemaVersion: schemaVersion,
            RecordId: recordId,
            GenerationId: generationId,
            CapturedUtc: capturedUtc,
            RawAsrText: rawAsrText!,
            FinalText: finalText!,
            CorrectedText: correctedText!,
            RememberRequested: rememberRequested,
            AudioPcm16Le: ownedPcmBytes!,
            Diagnostics: diagnostics!,
            PipelineSnapshot: pipelineSnapshot,
            SampleKind: sampleKind);
    }

    /// <summary>
    /// Called with the reader on the diagnostics StartObject. The initial defaults are always
    /// overwritten, because the structure check required every field.
    /// </summary>
    private static AudioSignalDiagnostics ParseCompleteDiagnostics(ref Utf8JsonReader reader)
    {
        double outputRms = 0d;
        double outputPeak = 0d;
        double? outputRmsDbFs = null;
        double? outputPeakDbFs = null;
        int analyzedSampleCount = 0;
        int invalidSampleCount = 0;
        int nearRailSampleCount = 0;
        double nearRailRatio = 0d;
        int longestNearRailRun = 0;
        double? noiseFloorDbFs = null;
        double? speechRmsDbFs = null;
        double? estimatedSnrDb = null;
        var regionSource = AudioSignalRegionSource.RequestedRange;

        while (reader.Read() && reader.TokenType != JsonTokenType.EndObject)
        {
            var field = IdentifyDiagnosticsField(ref reader);
            reader.Read();
            switch (field)
            {
                case DiagnosticsField.OutputRms: outputRms = reader.GetDouble(); break;
                case DiagnosticsField.OutputPeak: outputPeak = reader.GetDouble(); break;
                case DiagnosticsField.OutputRmsDbFs: outputRmsDbFs = ReadOptionalDouble(ref reader); break;
                case DiagnosticsField.OutputPeakDbFs: outputPeakDbFs = ReadOptionalDouble(ref reader); break;
                case DiagnosticsField.AnalyzedSampleCount: analyzedSampleCount = reader.GetInt32(); break;
                case DiagnosticsField.InvalidSampleCount: invalidSampleCount = reader.GetInt32(); break;
                case DiagnosticsField.NearRailSampleCount: nearRailSampleCount = reader.GetInt32(); break;
                case DiagnosticsField.NearRailRatio: nearRailRatio = reader.GetDouble(); break;
                case DiagnosticsField.LongestNearRailRun: longestNearRailRun = reader.GetInt32(); break;
                case DiagnosticsField.NoiseFloorDbFs: noiseFloorDbFs = ReadOptionalDouble(ref reader); break;
                case DiagnosticsField.SpeechRmsDbFs: speechRmsDbFs = ReadOptionalDouble(ref reader); break;
                case DiagnosticsField.EstimatedSnrDb: estimatedSnrDb = ReadOptionalDouble(ref reader); break;
                case DiagnosticsField.RegionSource:
                    // The integer is cast without a range check; IsValidDiagnostics later rejects
                    // values that are not defined members.
                    regionSource = (AudioSignalRegionSource)reader.GetInt32();
                    break;
            }
        }

        return new AudioSignalDiagnostics(
            outputRms,
            outputPeak,
            outputRmsDbFs,
            outputPeakDbFs,
            analyzedSampleCount,
            invalidSampleCount,
            nearRailSampleCount,
            nearRailRatio,
            longestNearRailRun,
            noiseFloorDbFs,
            speechRmsDbFs,
            estimatedSnrDb,
            regionSource);
    }

    /// <summary>
    /// A null token maps to null, so a missing dB measurement round-trips as null rather than zero.
    /// </summary>
    private static double? ReadOptionalDouble(ref Utf8JsonReader reader)
        => reader.TokenType == JsonTokenType.Null ? null : reader.GetDouble();

    /// <summary>
    /// Compares each key ordinally with the property names the serializer writes for the envelope
    /// record. Any other spelling or casing is Unknown, which fails the structure check.
    /// </summary>
    private static EnvelopeField IdentifyEnvelopeField(ref Utf8JsonReader reader)
    {
        if (reader.ValueTextEquals("SchemaVersion")) return EnvelopeField.SchemaVersion;
        if (reader.ValueTextEquals("RecordId")) return EnvelopeField.RecordId;
        if (reader.ValueTextEquals("GenerationId")) return EnvelopeField.GenerationId;
        if (reader.ValueTextEquals("CapturedUtc")) return EnvelopeField.CapturedUtc;
        if (reader.ValueTextEquals("RawAsrText")) return EnvelopeField.RawAsrText;
        if (reader.ValueTextEquals("FinalText")) return EnvelopeField.FinalText;
        if (reader.ValueTextEquals("CorrectedText")) return EnvelopeField.CorrectedText;
        if (reader.ValueTextEquals("RememberRequested")) return EnvelopeField.RememberRequested;
        if (reader.ValueTextEquals("AudioPcm16Le")) return EnvelopeField.AudioPcm16Le;
        if (reader.ValueTextEquals("Diagnostics")) return EnvelopeField.Diagnostics;
        if (reader.ValueTextEquals("PipelineSnapshot")) return EnvelopeField.PipelineSnapshot;
        if (reader.ValueTextEquals("SampleKind")) return EnvelopeField.SampleKind;
        return EnvelopeField.Unknown;
    }

    /// <summary>
    /// Names expected inside the diagnostics object; any other key makes
    /// HasCompleteDiagnosticsStructure return false.
    /// </summary>
    private static DiagnosticsField IdentifyDiagnosticsField(ref Utf8JsonReader reader)
    {
        if (reader.ValueTextEquals("OutputRms")) return DiagnosticsField.OutputRms;
        if (reader.ValueTextEquals("OutputPeak")) return DiagnosticsField.OutputPeak;
        if (reader.ValueTextEquals("OutputRmsDbFs")) return DiagnosticsField.OutputRmsDbFs;
        if (reader.ValueTextEquals("OutputPeakDbFs")) return DiagnosticsField.OutputPeakDbFs;
        if (reader.ValueTextEquals("AnalyzedSampleCount")) return DiagnosticsField.AnalyzedSampleCount;
        if (reader.ValueTextEquals("InvalidSampleCount")) return DiagnosticsField.InvalidSampleCount;
        if (reader.ValueTextEquals("NearRailSampleCount")) return DiagnosticsField.NearRailSampleCount;
        if (reader.ValueTextEquals("NearRailRatio")) return DiagnosticsField.NearRailRatio;
        if (reader.ValueTextEquals("LongestNearRailRun")) return DiagnosticsField.LongestNearRailRun;
        if (reader.ValueTextEquals("NoiseFloorDbFs")) return DiagnosticsField.NoiseFloorDbFs;
        if (reader.ValueTextEquals("SpeechRmsDbFs")) return DiagnosticsField.SpeechRmsDbFs;
        if (reader.ValueTextEquals("EstimatedSnrDb")) return DiagnosticsField.EstimatedSnrDb;
        if (reader.ValueTextEquals("RegionSource")) return DiagnosticsField.RegionSource;
        return DiagnosticsField.Unknown;
    }

    /// <summary>
    /// Member values are the bit positions used in the seen masks. Unknown is -1 and is never
    /// shifted.
    /// </summary>
    private enum EnvelopeField
    {
        Unknown = -1,
        SchemaVersion,
        RecordId,
        GenerationId,
        CapturedUtc,
        RawAsrText,
        FinalText,
        CorrectedText,
        RememberRequested,
        AudioPcm16Le,
        Diagnostics,
        PipelineSnapshot,
        SampleKind,
        Count
    }

    /// <summary>
    /// Same bit-position scheme for the diagnostics fields, numbered 0 through 12.
    /// </summary>
    private enum DiagnosticsField
    {
        Unknown = -1,
        OutputRms,
        OutputPeak,
        OutputRmsDbFs,
        OutputPeakDbFs,
        AnalyzedSampleCount,
        InvalidSampleCount,
        NearRailSampleCount,
        NearRailRatio,
        LongestNearRailRun,
        NoiseFloorDbFs,
        SpeechRmsDbFs,
        EstimatedSnrDb,
        RegionSource,
        Count
    }

    /// <summary>
    /// A null snapshot passes. Otherwise the snapshot must report itself bound to this generation
    /// id and these raw and final texts.
    /// </summary>
    private static bool IsValidSnapshot(
        CorrectionPipelineSnapshot? snapshot,
        Guid generationId,
        string raw,
        string final)
        => snapshot is null || snapshot.IsBoundTo(generationId, raw, final);

    /// <summary>
    /// Enforces the local per-file budget without introducing persisted quotas
    /// or cleanup freshness state. Snapshot text joins the text budget.
    /// </summary>
    private bool FitsTextLimit(
        string raw,
        string final,
        string corrected,
        CorrectionPipelineSnapshot? snapshot = null)
        => (long)raw.Length + final.Length + corrected.Length
            + (snapshot?.TextCodeUnits ?? 0L) <= _limits.MaxTextCodeUnits;

    /// <summary>
    /// Range rules for stored diagnostics: amplitudes finite and non-negative, and optional dB
    /// values finite when present. Counts must be non-negative, near-rail count at most the
    /// analyzed count, ratio within 0 to 1, longest run at most the near-rail count, and region
    /// source a defined member.
    /// </summary>
    private static bool IsValidDiagnostics(AudioSignalDiagnostics diagnostics)
    {
        return IsFiniteNonnegative(diagnostics.OutputRms)
            && IsFiniteNonnegative(diagnostics.OutputPeak)
            && IsFiniteOptional(diagnostics.OutputRmsDbFs)
            && IsFiniteOptional(diagnostics.OutputPeakDbFs)
            && diagnostics.AnalyzedSampleCount >= 0
            && diagnostics.InvalidSampleCount >= 0
            && diagnostics.NearRailSampleCount >= 0
            && diagnostics.NearRailSampleCount <= diagnostics.AnalyzedSampleCount
            && double.IsFinite(diagnostics.NearRailRatio)
            && diagnostics.NearRailRatio >= 0.0
            && diagnostics.NearRailRatio <= 1.0
            && diagnostics.LongestNearRailRun >= 0
            && diagnostics.LongestNearRailRun <= diagnostics.NearRailSampleCount
            && IsFiniteOptional(diagnostics.NoiseFloorDbFs)
            && IsFiniteOptional(diagnostics.SpeechRmsDbFs)
            && IsFiniteOptional(diagnostics.EstimatedSnrDb)
            && Enum.IsDefined(diagnostics.RegionSource);
    }

    private static bool IsFiniteNonnegative(double value)
        => double.IsFinite(value) && value >= 0.0;

    private static bool IsFiniteOptional(double? value)
        => value is null || double.IsFinite(value.Value);

    /// <summary>
    /// Recounts near-rail samples, those with magnitude at least 0.999, and the longest consecutive
    /// run of them. The diagnostics must match both values exactly.
    /// </summary>
    private static bool IsDiagnosticsConsistentWithAudio(
        AudioSignalDiagnostics diagnostics,
        ReadOnlySpan<float> samples)
    {
        int nearRail = 0;
        int currentRun = 0;
        int longest = 0;
        foreach (var sample in samples)
            AccumulateNearRail(Math.Abs(sample) >= 0.999f, ref nearRail, ref currentRun, ref longest);

        return DiagnosticsMatchPersistedCounts(diagnostics, samples.Length)
            && diagnostics.NearRailSampleCount == nearRail
            && diagnostics.LongestNearRailRun == longest;
    }

    private static bool IsDiagnosticsConsistentWithPcm(
        AudioSignalDiagnostics diagnostics,
        ReadOnlySpan<byte> pcmBytes)
    {
        if (pcmBytes.Length % sizeof(short) != 0)
            return false;
        return DiagnosticsMatchPersistedCounts(diagnostics, pcmBytes.Length / sizeof(short));
    }

    /// <summary>
    /// The ratio must equal NearRailSampleCount divided by AnalyzedSampleCount within 1e-12, and
    /// zero analyzed samples expect a ratio of 0. Example: 16000 samples with 40 near rail expect
    /// 0.0025.
    /// </summary>
    private static bool DiagnosticsMatchPersistedCounts(
        AudioSignalDiagnostics diagnostics,
        int sampleCount)
    {
        double expectedRatio = diagnostics.AnalyzedSampleCount == 0
            ? 0.0
            : (double)diagnostics.NearRailSampleCount / diagnostics.AnalyzedSampleCount;
        return diagnostics.AnalyzedSampleCount == sampleCount
            && diagnostics.InvalidSampleCount == 0
            && Math.Abs(diagnostics.NearRailRatio - expectedRatio) <= 1e-12;
    }

    /// <summary>
    /// Example: near, near, not, near gives a count of 3 and a longest run of 2, because the
    /// non-near sample resets the current run to 0.
    /// </summary>
    private static void AccumulateNearRail(
        bool isNearRail,
        ref int nearRailCount,
        ref int currentNearRailRun,
        ref int longestNearRailRun)
    {
        if (isNearRail)
        {
            nearRailCount++;
            currentNearRailRun++;
            longestNearRailRun = Math.Max(longestNearRailRun, currentNearRailRun);
        }
        else
        {
            currentNearRailRun = 0;
        }
    }

    /// <summary>
    /// Writes two bytes per sample, low byte first; checked makes a too-large length throw instead
    /// of wrapping.
    /// </summary>
    private static byte[] ConvertToPcm16LittleEndian(ReadOnlySpan<float> samples)
    {
        byte[] bytes = new byte[checked(samples.Length * sizeof(short))];
        for (int index = 0; index < samples.Length; index++)
        {
            short pcm = ConvertSampleToPcm16(samples[index]);
            BinaryPrimitives.WriteInt16LittleEndian(
                bytes.AsSpan(index * sizeof(short), sizeof(short)),
                pcm);
        }
        return bytes;
    }

    /// <summary>
    /// Scales by 32768, rounds away from zero, then clamps. Example: 0.5 gives 16384, -0.5 gives
    /// -16384, and 0.99999 rounds to 32768 and clamps to 32767. Inputs at or beyond ±1.0 map
    /// straight to the extremes.
    /// </summary>
    private static short ConvertSampleToPcm16(float sample)
    {
        if (sample >= 1.0f) return short.MaxValue;
        if (sample <= -1.0f) return short.MinValue;
        return (short)Math.Clamp(
            Math.Round(sample * 32768.0, MidpointRounding.AwayFromZero),
            short.MinValue,
            short.MaxValue);
    }

    /// <summary>
    /// Reads pairs in the same low-byte-first order the writer uses. Integer division would drop an
    /// odd trailing byte, but IsValidEnvelope has already required an even length.
    /// </summary>
    private static short[] ConvertFromPcm16LittleEndian(byte[] bytes)
    {
        short[] samples = new short[bytes.Length / sizeof(short)];
        for (int index = 0; index < samples.Length; index++)
        {
            samples[index] = BinaryPrimitives.ReadInt16LittleEndian(
                bytes.AsSpan(index * sizeof(short), sizeof(short)));
        }
        return samples;
    }

    /// <summary>
    /// Serialized shape of a record. PipelineSnapshot and SampleKind are omitted when null, which
    /// is why the structure check treats them as optional and why schema 1 and 2 payloads carry no
    /// SampleKind key.
    /// </summary>
    private sealed record CorrectionVaultEnvelope(
        int SchemaVersion,
        Guid RecordId,
        Guid GenerationId,
        DateTimeOffset CapturedUtc,
        string RawAsrText,
        string FinalText,
        string CorrectedText,
        bool RememberRequested,
        byte[] AudioPcm16Le,
        AudioSignalDiagnostics Diagnostics,
        [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
        CorrectionPipelineSnapshot? PipelineSnapshot,
        [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
        string? SampleKind = null);
}
