/*
 * Replaces the Win32 clipboard contents with staged text while keeping an in-memory copy of every
 * original format, and later puts those originals back. Each public operation opens the clipboard
 * and compares its sequence number with the value the caller expects before doing any work. It
 * then closes the clipboard; a failed close is retried once and turns the call into a failure.
 * Capture runs in two passes, inspecting every format against count and byte budgets before
 * copying any, so a rejected format leaves nothing half-copied. Restoring builds fresh native
 * handles from the snapshot for each attempt, tries once more on failure, and falls back to the
 * staged text when no original format reached the clipboard.
 */
namespace GalvaRa.Shell.Win;

internal sealed class Win32ClipboardTransaction
{
    /// <summary>
    /// Per-format cap of 67,108,864 bytes; TryAddSnapshotBytes checks it during inspection, and it
    /// is passed again to TryCopyGlobalBytes as the copy limit, with the copied length verified
    /// against it.
    /// </summary>
    internal const ulong MaxFormatBytes = 64UL * 1024UL * 1024UL; // 64 MB
    /// <summary>
    /// Budget for the sum of all formats in one snapshot: two formats of exactly 64 MB each fit,
    /// and a third of any size does not.
    /// </summary>
    internal const ulong MaxSnapshotBytes = 128UL * 1024UL * 1024UL; // 128 MB
    /// <summary>
    /// Counts only formats accepted into the capture list; the check runs at the top of each loop
    /// turn, so once 128 are accepted the next enumerated format fails the whole capture, even one
    /// that skipUnsupported would have skipped.
    /// </summary>
    private const int MaxFormatCount = 128;

    /// <summary>
    /// Every native clipboard, memory and GDI call in this class goes through this interface.
    /// </summary>
    private readonly IWin32ClipboardApi _api;

    public Win32ClipboardTransaction(IWin32ClipboardApi api) => _api = api;

    /// <summary>
    /// Succeeds only if the sequence still equals expectedSequence, returning a Staged result with
    /// the sequence after the write and the snapshot of the old contents, which the caller then
    /// owns and can pass to Restore. Zero for either argument is rejected before the clipboard is
    /// opened.
    /// </summary>
    public RawClipboardStageResult CaptureAndStageText(nint ownerWindow, uint expectedSequence, string text)
    {
        if (ownerWindow == nint.Zero || expectedSequence == 0)
            return StageFailure(RawClipboardStageStatus.Unavailable, "invalid_owner_or_sequence");

        // These locals are shared with the StageLocked local function, so the catch below can see
        // how far staging got: whether the clipboard is open, a snapshot exists, the clipboard was
        // emptied, and the text handle was handed over.
        var opened = false;
        NativeClipboardSnapshot? snapshot = null;
        nint stageHandle = nint.Zero;
        var mutated = false;
        var stageSucceeded = false;
        RawClipboardStageResult result;
        try
        {
            result = StageLocked();
        }
        catch
        {
            // Once SetClipboardData has accepted the handle the clipboard owns it, so the handle
            // is freed only while stageSucceeded is still false.
            if (stageHandle != nint.Zero && !stageSucceeded)
            {
                try { _api.FreeGlobal(stageHandle); } catch { }
            }
            // Rollback happens only after EmptyClipboard succeeded; before that the original
            // formats are still in place and the snapshot is just discarded.
            if (mutated && snapshot is not null)
            {
                var rollback = RestoreSnapshotLocked(snapshot);
                snapshot.Dispose();
                snapshot = null;
                result = StageFailure(RawClipboardStageStatus.Unavailable, "native_exception",
                    rollbackAttempted: true, rollbackSucceeded: rollback.Success,
                    fallbackAttempted: rollback.FallbackAttempted,
                    fallbackSucceeded: rollback.FallbackSucceeded);
            }
            else
            {
                snapshot?.Dispose();
                result = StageFailure(RawClipboardStageStatus.Unavailable, "native_exception");
            }
        }

        // StageLocked returns with the clipboard still open, so closing happens here after every
        // outcome, including exceptions.
        if (opened && !SafeClose())
        {
            // The error is read right after the failed close, before another native call can
            // overwrite it.
            var firstError = SafeLastError();
            var rollbackAttempted = result.Diagnostic.RollbackAttempted;
            bool? rollbackSucceeded = result.Diagnostic.RollbackSucceeded;
            // Only a Staged result carries a snapshot, because StageFailure always passes null; a
            // staged write is undone here because the close failure turns the whole call into a
            // failure.
            if (result.Status == RawClipboardStageStatus.Staged && result.Snapshot is not null)
            {
                var rollback = RestoreSnapshotLocked(result.Snapshot);
                result.Snapshot.Dispose();
                rollbackAttempted = true;
                rollbackSucceeded = rollback.Success;
            }
            var closeRetried = SafeClose();
            // If the retry succeeds, the first close's error is reported; otherwise the retry's
            // own error is reported. A zero error becomes a null NativeError.
            var replacementError = closeRetried ? firstError : SafeLastError();
            return StageFailure(RawClipboardStageStatus.Unavailable,
                closeRetried ? "close_failed_retry_succeeded" : "close_failed_retry_failed",
                rollbackAttempted, rollbackSucceeded,
                closeFailedHandleMayRemainAcquired: !closeRetried, win32Error: replacementError == 0 ? null : replacementError);
        }
        // The sequence is read again after closing; if it is zero or differs from the value
        // recorded just after the write, the clipboard changed in between. Example: the write gave
        // 42 and the read gives 43, so the result is stage_sequence_changed_on_close. The snapshot
        // is disposed and no restore is attempted.
        if (result.Status == RawClipboardStageStatus.Staged)
        {
            uint afterClose;
            try { afterClose = _api.GetClipboardSequenceNumber(); }
            catch { afterClose = 0; }
            if (afterClose == 0 || afterClose != result.SequenceAfterWrite)
            {
                result.Snapshot?.Dispose();
                return StageFailure(RawClipboardStageStatus.Unavailable,
                    afterClose == 0
                        ? "stage_sequence_unavailable_on_close"
                        : "stage_sequence_changed_on_close");
            }
        }
        return result;

        // Runs with the clipboard open and leaves it open for the outer method to close. A failing
        // path's snapshot is disposed either by TryCaptureSnapshot or here, and the shared
        // reference is cleared so the catch does not dispose it again.
        RawClipboardStageResult StageLocked()
        {
            opened = _api.OpenClipboard(ownerWindow);
            if (!opened)
                return StageFailure(RawClipboardStageStatus.Unavailable, "open_failed");
            var currentSequence = _api.GetClipboardSequenceNumber();
            if (currentSequence == 0)
                return StageFailure(RawClipboardStageStatus.Unavailable, "sequence_zero");
            // A mismatch means the clipboard changed after the caller read expectedSequence, and
            // it is reported as SequenceChanged rather than Unavailable.
            if (currentSequence != expectedSequence)
                return StageFailure(RawClipboardStageStatus.SequenceChanged, "sequence_mismatch");
            var capture = TryCaptureSnapshot(out snapshot);
            if (capture != RawClipboardStageStatus.Staged)
                return StageFailure(capture, capture == RawClipboardStageStatus.Unsupported ? "unsupported_format" : "snapshot_failed");
            // Checked again after capture: if the sequence moved while formats were being read,
            // the snapshot may not match a single clipboard state, so it is discarded.
            var sequenceAfterCapture = _api.GetClipboardSequenceNumber();
            if (sequenceAfterCapture == 0 || sequenceAfterCapture != expectedSequence)
            {
                snapshot!.Dispose();
                snapshot = null;
                return StageFailure(sequenceAfterCapture == 0
                    ? RawClipboardStageStatus.Unavailable
                    : RawClipboardStageStatus.SequenceChanged,
                    "sequence_changed_during_snapshot");
            }
            // UTF-16 bytes with a terminating NUL, so even an empty string yields two bytes and
            // the fallback is never empty.
            var stageBytes = EncodeUnicodeText(text);
            // Keep a plain-text copy before destroying the original formats.
            // If restoring the originals fails before any of them has been
            // handed to the clipboard, this copy is put back as Unicode text.
            snapshot!.SetStagedTextFallback(stageBytes);

            // Allocated before EmptyClipboard, so an allocation failure leaves the clipboard
            // untouched.
            stageHandle = _api.AllocateGlobalBytes(stageBytes);
            if (stageHandle == nint.Zero)
            {
                snapshot.Dispose();
                snapshot = null;
                return StageFailure(RawClipboardStageStatus.Unavailable, "stage_alloc_failed");
            }
            if (!_api.EmptyClipboard())
            {
                _api.FreeGlobal(stageHandle);
                stageHandle = nint.Zero;
                snapshot.Dispose();
                snapshot = null;
                return StageFailure(RawClipboardStageStatus.Unavailable, "stage_empty_failed");
            }
            // From here the original formats are gone, so each later failure path calls
            // RestoreSnapshotLocked.
            mutated = true;
            // If SetClipboardData rejects the handle, it still belongs to this process and is
            // freed before rolling back.
            if (!_api.SetClipboardData(NativeClipboardFormats.UnicodeText, stageHandle))
            {
                _api.FreeGlobal(stageHandle);
                stageHandle = nint.Zero;
                var rollback = RestoreSnapshotLocked(snapshot);
                snapshot.Dispose();
                snapshot = null;
                return StageFailure(RawClipboardStageStatus.Unavailable, "stage_set_failed",
                    rollbackAttempted: true, rollbackSucceeded: rollback.Success,
                    fallbackAttempted: rollback.FallbackAttempted,
                    fallbackSucceeded: rollback.FallbackSucceeded);
            }
            // The clipboard now owns stageHandle, so the catch must not free it.
            stageSucceeded = true;
            var stagedSequence = _api.GetClipboardSequenceNumber();
            // A successful write must produce a new nonzero sequence; a zero or unchanged value
            // means the write cannot be confirmed, so the snapshot is put back.
            if (stagedSequence == 0 || stagedSequence == expectedSequence)
            {
                var rollback = RestoreSnapshotLocked(snapshot);
                snapshot.Dispose();
                snapshot = null;
                return StageFailure(RawClipboardStageStatus.Unavailable, "stage_sequence_unavailable",
                    rollbackAttempted: true, rollbackSucceeded: rollback.Success,
                    fallbackAttempted: rollback.FallbackAttempted,
                    fallbackSucceeded: rollback.FallbackSucceeded);
            }
            // Ownership of the snapshot moves into the result; clearing the local keeps the catch
            // and close-failure paths from disposing it through this variable.
            var staged = new RawClipboardStageResult(RawClipboardStageStatus.Staged, stagedSequence,
                snapshot, new ClipboardTransactionDiagnostic("staged"));
            snapshot = null;
            return staged;
        }
    }

    /// <summary>
    /// Puts a snapshot back only if the clipboard still has expectedSequence. onRestoredSequence
    /// receives the new sequence only after a successful restore, a successful close and a nonzero
    /// sequence read.
    /// </summary>
    public (ClipboardRestoreResult Result, ClipboardTransactionDiagnostic Diagnostic) Restore(
        nint ownerWindow, uint expectedSequence, NativeClipboardSnapshot snapshot,
        Action<uint>? onRestoredSequence = null)
    {
        // TryBeginRestore stops one snapshot from being used in two restores; a snapshot that is
        // already claimed is returned untouched, not disposed.
        if (!snapshot.TryBeginRestore())
            return (ClipboardRestoreResult.Failed,
                new ClipboardTransactionDiagnostic("snapshot_already_consumed"));

        // Invalid arguments still consume the snapshot, which is disposed.
        if (ownerWindow == nint.Zero || expectedSequence == 0)
        {
            snapshot.Dispose();
            return (ClipboardRestoreResult.Failed,
                new ClipboardTransactionDiagnostic("invalid_owner_or_sequence"));
        }

        var opened = false;
        // Records that ReleaseRestore has already been called, so the catch does not call it a
        // second time.
        var mustDispose = false;
        uint afterSequence = 0;
        (ClipboardRestoreResult Result, ClipboardTransactionDiagnostic Diagnostic) result;
        try
        {
            result = RestoreLocked();
        }
        catch
        {
            if (!mustDispose)
            {
                snapshot.ReleaseRestore();
                mustDispose = true;
            }

            result = (ClipboardRestoreResult.Failed,
                new ClipboardTransactionDiagnostic(
                    "native_exception",
                    SnapshotDisposed: true));

        }

        // A close failure overrides even a successful restore: the snapshot is disposed, the
        // callback is skipped, and the rollback flags from the inner result are carried over.
        if (opened && !SafeClose())
        {

            var firstError = SafeLastError();
            var closeRetried = SafeClose();
            var replacementError = closeRetried ? firstError : SafeLastError();

            snapshot.Dispose();

            return (
                ClipboardRestoreResult.Failed,
                new ClipboardTransactionDiagnostic(
                    closeRetried
                        ? "close_failed_retry_succeeded"
                        : "close_failed_retry_failed",
                    RollbackAttempted: result.Diagnostic.RollbackAttempted,
                    RollbackSucceeded: result.Diagnostic.RollbackSucceeded,
                    CloseFailedHandleMayRemainAcquired: !closeRetried,
                    NativeError: replacementError == 0 ? null : replacementError)
            );
        }

        // The callback runs only after the clipboard has been closed.
        if (result.Result == ClipboardRestoreResult.Restored &&
            afterSequence != 0 &&
            onRestoredSequence is not null)
        {
            onRestoredSequence(afterSequence);
        }
        return result;

        (ClipboardRestoreResult Result, ClipboardTransactionDiagnostic Diagnostic) RestoreLocked()
        {
            opened = _api.OpenClipboard(ownerWindow);
            if (!opened)
            {
                // When the clipboard cannot be opened or read, ReleaseRestore is called instead of
                // Dispose, as it is later whenever the clipboard was not emptied.
                snapshot.ReleaseRestore();
                mustDispose = true;
                return (ClipboardRestoreResult.Failed,
                    new ClipboardTransactionDiagnostic("open_failed", SnapshotDisposed: true));
            }
            var currentSequence = _api.GetClipboardSequenceNumber();
            if (currentSequence == 0)
            {
                snapshot.ReleaseRestore();
                mustDispose = true;
                return (ClipboardRestoreResult.Failed,
                    new ClipboardTransactionDiagnostic("sequence_zero", SnapshotDisposed: true));
            }
            // Another write happened after staging; restoring would overwrite it, so the snapshot
            // is discarded and PreconditionMismatch is returned.
            if (currentSequence != expectedSequence)
            {
                snapshot.Dispose();
                return (ClipboardRestoreResult.PreconditionMismatch,
                    new ClipboardTransactionDiagnostic("sequence_mismatch"));
            }

            var attempt = RestoreSnapshotLocked(snapshot);
            // Once the clipboard has been emptied the snapshot is disposed whatever the outcome;
            // otherwise ReleaseRestore is called and mustDispose set.
            if (attempt.MutationStarted) snapshot.Dispose();
            else { snapshot.ReleaseRestore(); mustDispose = true; }

            if (attempt.Success)
            {
                if (onRestoredSequence is not null)
                {
                    // The sequence is read only when a callback will use it; an exception counts
                    // as zero, which suppresses the callback.
                    try { afterSequence = _api.GetClipboardSequenceNumber(); }
                    catch { afterSequence = 0; }
                }

                return (ClipboardRestoreResult.Restored,
                    new ClipboardTransactionDiagnostic(
                        attempt.RetryAttempted ? "restored_after_retry" : "restored",
                        RollbackAttempted: attempt.RetryAttempted,
                        RollbackSucceeded: attempt.RetryAttempted ? true : null));
            }

            // restore_failed_staged_fallback means no original format could be set, but the staged
            // text was put back in their place.
            return (ClipboardRestoreResult.Failed,
                new ClipboardTransactionDiagnostic(
                    attempt.FallbackSucceeded == true ? "restore_failed_staged_fallback" : "restore_failed",
                    RollbackAttempted: attempt.RetryAttempted,
                    RollbackSucceeded: attempt.RetryAttempted ? false : null,
                    SnapshotDisposed: !attempt.MutationStarted,
                    FallbackAttempted: attempt.FallbackAttempted,
                    FallbackSucceeded: attempt.FallbackSucceeded));
        }
    }

    // Inspect and snapshot only with native Win32 operations. The clipboard
    // is opened without an owner window for this read-only capture, so no
    // format is added or removed.
    public RawClipboardStageStatus TryCapture(bool skipUnsupported, out NativeClipboardSnapshot? snapshot, out uint sequence)
    {
        snapshot = null;
        sequence = 0;
        if (!_api.OpenClipboard(nint.Zero))
            return RawClipboardStageStatus.Unavailable; // not available if clipboard is unavailable
        RawClipboardStageStatus status;
        try
        {
            // A zero sequence is treated as an unreadable clipboard.
            var seq = _api.GetClipboardSequenceNumber(); if (seq == 0) return RawClipboardStageStatus.Unavailable;
            status = TryCaptureSnapshot(out var captured, skipUnsupported);
            if (status != RawClipboardStageStatus.Staged) return status;
            // A sequence change means another writer touched the clipboard.
            // Report it as a change rather than Unavailable and drop the stale read.
            if (_api.GetClipboardSequenceNumber() != seq)
            { captured!.Dispose(); return RawClipboardStageStatus.SequenceChanged; }
            snapshot = captured; sequence = seq;
        }
        catch { snapshot?.Dispose(); snapshot = null; return RawClipboardStageStatus.Unavailable; }
        finally { if (!SafeClose()) { snapshot?.Dispose(); snapshot = null; status = RawClipboardStageStatus.Unavailable; } }
        return status;
    }

    /// <summary>
    /// The out snapshot is assigned even on failure, where it has already been disposed, so callers
    /// use it only when Staged is returned.
    /// </summary>
    private RawClipboardStageStatus TryCaptureSnapshot(out NativeClipboardSnapshot? snapshot, bool skipUnsupported = false)
    {
        var items = new List<NativeClipboardItem>();
        var result = new NativeClipboardSnapshot(_api, items);
        snapshot = result;
        ulong totalBytes = 0;
        var captures = new List<(uint Id, nint Handle, bool Supported, nuint Size)>();
        // First pass: only inspects handles and sizes, copying nothing.
        foreach (var id in _api.EnumerateFormats())
        {
            if (captures.Count >= MaxFormatCount)
            { result.Dispose(); return RawClipboardStageStatus.Unsupported; }
            if (skipUnsupported &&
                id != NativeClipboardFormats.Bitmap &&
                id != NativeClipboardFormats.EnhMetafile &&
                !NativeClipboardFormats.IsGlobalMemory(id)) continue;

            var handle = _api.GetClipboardData(id);
            // A missing handle is skipped in skip mode and otherwise makes the clipboard count as
            // unavailable.
            if (handle == 0 && skipUnsupported) continue;
            if (handle == 0) { result.Dispose(); return RawClipboardStageStatus.Unavailable; }
            // An unreadable or oversized bitmap fails the capture even in skip mode.
            if (id == NativeClipboardFormats.Bitmap)
            {
                // Check the bitmap's byte size before it is copied.
                if (!_api.TryGetBitmapSizeBytes(handle, out var size) ||
                    !TryAddSnapshotBytes(ref totalBytes, size))
                { result.Dispose(); return RawClipboardStageStatus.Unsupported; }
                captures.Add((id, handle, true, (nuint)size));
                continue;
            }
            // In skip mode an enhanced metafile whose size is unreadable or over budget is
            // silently left out; outside skip mode it gets no special case and goes through the
            // global-memory check below.
            if (id == NativeClipboardFormats.EnhMetafile && skipUnsupported)
            {
                if (!_api.TryGetEnhMetafileSizeBytes(handle, out var size) ||
                    !TryAddSnapshotBytes(ref totalBytes, size)) continue;
                captures.Add((id, handle, true, (nuint)size));
                continue;
            }
            // The name lookup's result is discarded; any other format that is not global memory
            // fails the capture as Unsupported.
            if (!NativeClipboardFormats.IsGlobalMemory(id))
            {
                _ = _api.GetClipboardFormatName(id);
                result.Dispose();
                return RawClipboardStageStatus.Unsupported;
            }
            // A zero global size counts as unsupported, just like an oversized one.
            var size2 = _api.GetGlobalSize(handle);
            if (size2 == nuint.Zero || !TryAddSnapshotBytes(ref totalBytes, size2))
            { result.Dispose(); return RawClipboardStageStatus.Unsupported; }
            captures.Add((id, handle, false, size2));
        }

        // Copy only after every format has been inspected, so an unsupported
        // format makes the whole capture a no-op rather than losing or
        // mutating data.
        foreach (var (id, handle, supported, size) in captures)
        {
            // A metafile that cannot be copied is dropped without failing, unlike a bitmap.
            if (supported && id == NativeClipboardFormats.EnhMetafile)
            {
                var duplicate = _api.CopyEnhMetafile(handle);
                if (duplicate != nint.Zero)
                    result.Items.Add(new NativeClipboardItem(id, globalBytes: null, bitmapHandle: duplicate));
                continue;
            }
            if (supported)
            {
                var duplicate = _api.CopyBitmap(handle);
                if (duplicate == nint.Zero)
                { result.Dispose(); return RawClipboardStageStatus.Unsupported; }
                result.Items.Add(new NativeClipboardItem(id, globalBytes: null, bitmapHandle: duplicate));
                continue;
            }
            // The copy must match the size measured in the first pass exactly; the checked cast
            // cannot overflow because that size is already capped at 64 MB.
            if (!_api.TryCopyGlobalBytes(handle, size, MaxFormatBytes, out var bytes) ||
                bytes.Length != checked((int)size) || (ulong)bytes.LongLength > MaxFormatBytes)
            { result.Dispose(); return RawClipboardStageStatus.Unsupported; }
            result.Items.Add(new NativeClipboardItem(id, bytes, bitmapHandle: nint.Zero));
        }
        return RawClipboardStageStatus.Staged;
    }

    /// <summary>
    /// Must be called with the clipboard open. MutationStarted is false only on paths that return
    /// before or at a failed EmptyClipboard, and Restore uses it to choose between Dispose and
    /// ReleaseRestore.
    /// </summary>
    private RestoreAttempt RestoreSnapshotLocked(NativeClipboardSnapshot snapshot)
    {
        if (!TryPrepare(snapshot, out var prepared))
            return new RestoreAttempt(false);
        var fallbackHandle = nint.Zero;
        var fallback = snapshot.StagedTextFallback;
        // The fallback handle is allocated before emptying, so a failed allocation aborts with the
        // clipboard untouched.
        if (fallback is { Length: > 0 })
        {
            try
            {
                fallbackHandle = _api.AllocateGlobalBytes(fallback);
            }
            catch
            {
                fallbackHandle = nint.Zero;
            }
            if (fallbackHandle == nint.Zero)
            {
                FreeApplicationOwned(prepared);
                return new RestoreAttempt(false);
            }
        }
        try
        {
            var emptied = false;
            try { emptied = _api.EmptyClipboard(); } catch { }
            if (!emptied)
            { FreeApplicationOwned(prepared); FreeFallback(fallbackHandle); return new RestoreAttempt(false); }
            var first = SetPrepared(prepared);
            if (first.Success)
            {
                FreeFallback(fallbackHandle);
                return new RestoreAttempt(true, MutationStarted: true);
            }
            // The retry needs fresh handles, because the first attempt's handles were either taken
            // by the clipboard or freed by SetPrepared; the clipboard is not emptied again.
            if (!TryPrepare(snapshot, out var retry))
                return FinishFailedMutation(first.AnyTransferred, fallbackHandle, retryAttempted: true);
            var second = SetPrepared(retry);
            if (second.Success)
            {
                FreeFallback(fallbackHandle);
                return new RestoreAttempt(true, RetryAttempted: true, MutationStarted: true);
            }
            return FinishFailedMutation(first.AnyTransferred || second.AnyTransferred, fallbackHandle, retryAttempted: true);
        }
        catch
        {
            // FreeApplicationOwned skips prepared handles the clipboard accepted and any already
            // released.
            FreeApplicationOwned(prepared); FreeFallback(fallbackHandle); return new RestoreAttempt(false, MutationStarted: true);
        }
    }

    /// <summary>
    /// Each snapshot item yields one new native handle; the snapshot's own copies are never handed
    /// over, so the snapshot can serve several attempts.
    /// </summary>
    private bool TryPrepare(NativeClipboardSnapshot snapshot, out List<PreparedClipboardItem> prepared)
    {
        // Prepare fresh handles for every attempt. If one cannot be
        // duplicated or allocated, the handles this attempt already created
        // are freed again.
        prepared = new List<PreparedClipboardItem>(snapshot.Items.Count);
        try
        {
            foreach (var item in snapshot.Items)
            {
                // Metafile items also keep their handle in BitmapHandle, so IsEnhMetafile must be
                // tested first; FreeApplicationOwned uses the same order.
                var handle = item.IsEnhMetafile ? _api.CopyEnhMetafile(item.BitmapHandle)
                    : item.BitmapHandle != nint.Zero ? _api.CopyBitmap(item.BitmapHandle)
                    : _api.AllocateGlobalBytes(item.GlobalBytes);
                if (handle == nint.Zero)
                {
                    FreeApplicationOwned(prepared);
                    return false;
                }
                prepared.Add(new PreparedClipboardItem(item, handle));
            }
            return true;
        }
        catch
        {
            FreeApplicationOwned(prepared);
            return false;
        }
    }

    /// <summary>
    /// Hands items over in order and stops at the first rejection; AnyTransferred reports whether
    /// at least one item reached the clipboard before that.
    /// </summary>
    private SetAttempt SetPrepared(IReadOnlyList<PreparedClipboardItem> prepared)
    {
        var anyTransferred = false;
        for (var i = 0; i < prepared.Count; i++)
        {
            var current = prepared[i];
            bool success;
            try { success = _api.SetClipboardData(current.Item.Format, current.Handle); }
            catch { success = false; }
            if (!success)
            {
                // A rejected handle stays with this process, so it is freed along with the untried
                // ones; accepted items are skipped.
                FreeApplicationOwned(prepared);
                return new SetAttempt(false, anyTransferred);
            }
            // current refers to the list element, so the flag is visible to later
            // FreeApplicationOwned calls on the same list.
            current.Transferred = true;
            anyTransferred = true;
        }
        return new SetAttempt(true, anyTransferred);
    }

    /// <summary>
    /// The staged text is used only when the clipboard holds none of the original formats. Example:
    /// if the first attempt set 2 of 3 formats, anyOriginalTransferred is true, the fallback is
    /// freed unused, and the clipboard keeps those two.
    /// </summary>
    private RestoreAttempt FinishFailedMutation(bool anyOriginalTransferred, nint fallbackHandle, bool retryAttempted)
    {
        if (anyOriginalTransferred || fallbackHandle == nint.Zero)
        {
            FreeFallback(fallbackHandle);
            return new RestoreAttempt(false, retryAttempted, MutationStarted: true);
        }

        bool success;
        try { success = _api.SetClipboardData(NativeClipboardFormats.UnicodeText, fallbackHandle); }
        catch { success = false; }
        // On success the clipboard owns the fallback handle, so only a rejected handle is freed.
        if (!success) FreeFallback(fallbackHandle);
        return new RestoreAttempt(false, retryAttempted, MutationStarted: true,
            FallbackAttempted: true, FallbackSucceeded: success);
    }

    private void FreeFallback(nint fallbackHandle)
    {
        if (fallbackHandle != nint.Zero)
        {
            try { _api.FreeGlobal(fallbackHandle); } catch { }
        }
    }

    /// <summary>
    /// Deletes metafiles and bitmaps with their GDI calls and frees global memory, then marks each
    /// item Released, so a second call on the same list frees nothing twice.
    /// </summary>
    private void FreeApplicationOwned(IEnumerable<PreparedClipboardItem> prepared)
    {
        foreach (var item in prepared)
        {
            if (item.Transferred || item.Released || item.Handle == nint.Zero) continue;
            if (item.Item.IsEnhMetafile) _api.DeleteEnhMetafile(item.Handle);
            else if (item.Item.BitmapHandle != nint.Zero) _api.DeleteBitmap(item.Handle);
            else _api.FreeGlobal(item.Handle);
            item.Released = true;
        }
    }

    /// <summary>
    /// An exception counts as a failed close.
    /// </summary>
    private bool SafeClose()
    {
        try { return _api.CloseClipboard(); }
        catch { return false; }
    }

    /// <summary>
    /// An exception yields 0, which callers turn into a null NativeError.
    /// </summary>
    private int SafeLastError()
    {
        try { return _api.GetLastError(); }
        catch { return 0; }
    }

    /// <summary>
    /// Written as a subtraction so the sum cannot overflow; formatBytes is already at most
    /// MaxFormatBytes, so the subtraction cannot underflow. Example: a 100 MB total plus a 30 MB
    /// format is rejected because 100 &gt; 98, while 64 MB plus 64 MB passes at exactly 128 MB. A
    /// rejection leaves the total unchanged.
    /// </summary>
    private static bool TryAddSnapshotBytes(ref ulong totalBytes, ulong formatBytes)
    {
        if (formatBytes == 0 || formatBytes > MaxFormatBytes ||
            totalBytes > MaxSnapshotBytes - formatBytes)
            return false;
        totalBytes += formatBytes;
        return true;
    }

    /// <summary>
    /// Unicode clipboard text must end with a NUL character; appending it adds two bytes, so "ab"
    /// becomes six bytes.
    /// </summary>
    internal static byte[] EncodeUnicodeText(string text) =>
        System.Text.Encoding.Unicode.GetBytes(text + "\0");

    /// <summary>
    /// Failure results always carry sequence 0 and no snapshot.
    /// </summary>
    private static RawClipboardStageResult StageFailure(
        RawClipboardStageStatus status, string step,
        bool rollbackAttempted = false, bool? rollbackSucceeded = null,
        bool fallbackAttempted = false, bool? fallbackSucceeded = null,
        bool closeFailedHandleMayRemainAcquired = false, int? win32Error = null)
        => new(status, 0, null, new ClipboardTransactionDiagnostic(step,
            RollbackAttempted: rollbackAttempted, RollbackSucceeded: rollbackSucceeded,
            FallbackAttempted: fallbackAttempted, FallbackSucceeded: fallbackSucceeded,
            CloseFailedHandleMayRemainAcquired: closeFailedHandleMayRemainAcquired,
            NativeError: win32Error));

    /// <summary>
    /// Transferred means the clipboard owns Handle and Released means this class already freed it;
    /// either one makes FreeApplicationOwned skip the item.
    /// </summary>
    private sealed class PreparedClipboardItem(NativeClipboardItem item, nint handle)
    {
        internal NativeClipboardItem Item { get; } = item;
        internal nint Handle { get; } = handle;
        internal bool Transferred { get; set; }
        internal bool Released { get; set; }
    }

    private readonly record struct SetAttempt(bool Success, bool AnyTransferred);
    /// <summary>
    /// The default values describe a failure that happened before any change to the clipboard.
    /// </summary>
    private readonly record struct RestoreAttempt(bool Success, bool RetryAttempted = false,
        bool MutationStarted = false, bool FallbackAttempted = false, bool? FallbackSucceeded = null);
}
