/*
 * Delivers finished dictation text to its target window and reports how sure the delivery is.
 * PlaceAsync records history and always releases the per-request insertion-boundary prefetch and
 * advances the foreground ticket. PlaceCoreAsync consumes the ticket for the request's
 * CorrelationId and walks a fixed series of checks, each refusal copying the text to the clipboard
 * and reporting a skip reason. Passing every check ends in a staged clipboard and a paste chord,
 * judged by the keeper's read lease or a sequence comparison, while a picked window that is not in
 * front gets a background write instead.
 */
using System.Collections.Concurrent;
using System.Diagnostics;

namespace GalvaRa.Shell.Win;

/// <summary>
/// Puts a dictation into the window it was dictated for: a picked background window is written to
/// directly, the ticketed foreground target gets the text through the clipboard and a paste chord
/// after the safety checks (same window, not elevated, not a password or read-only field, native
/// focus unchanged). Anything refused is left on the clipboard for the user.
/// </summary>
internal sealed class AutoPasteTextPlacementService(
    Func<string, bool> writeToClipboard,
    ForegroundTicket ticket,
    IForegroundProbe foreground,
    IProcessElevationProbe elevation,
    IInputInjector injector,
    Func<bool> isAutoPasteEnabled,
    uint ownProcessId,
    RecentDictationHistory? history,
    Action<AutoPasteReport>? observer,
    Func<ForegroundTarget>? readTarget,
    Func<uint> captureSequence,
    Func<uint> currentSequence,
    INativeFocusDeliveryValidator? nativeFocusValidator,
    ITerminalTargetProbe terminalProbe,
    INativeFocusBoundary elevationRetarget,
    Action? advanceTicket,
    bool requireFieldMetadata,
    Func<bool> isWordClassTarget,
    bool isProductionProcessElevated,
    PasteClipboardKeeper? keeper = null,
    Action<string, ForegroundTarget>? afterPaste = null,
    IFinalFocusProbe? finalFocusProbe = null) : ITextPlacementService
{
    /// <summary>
    /// Longest wait for focus metadata and for the insertion-boundary prefetch; a task still
    /// running by then is treated as absent.
    /// </summary>
    private static readonly TimeSpan MetadataWait = TimeSpan.FromMilliseconds(300);
    /// <summary>
    /// How long paste modifiers may stay held before the text falls back to the clipboard.
    /// </summary>
    private static readonly TimeSpan ModifierWait = TimeSpan.FromSeconds(1);
    /// <summary>
    /// How long the target has to read the staged clipboard for the paste to count as verified.
    /// </summary>
    private static readonly TimeSpan ReadReceiptWait = TimeSpan.FromSeconds(1);
    /// <summary>
    /// Prefetched boundary reads keyed by request id; PlaceAsync removes the entry whether
    /// placement succeeds, refuses or throws.
    /// </summary>
    private readonly ConcurrentDictionary<Guid, Task<NativeInsertionBoundary>> _boundaries = new();

    internal Func<ForegroundTarget, bool>? IsWebContentHost { get; init; }
    internal TargetPickState? Picks { get; init; }
    internal Action<BackgroundWriteReport>? BackgroundObserver { get; init; }

    /// <summary>Starts reading what precedes the caret when the recording stops, so spacing is known at paste time.</summary>
    internal void PrefetchInsertionBoundary(Guid owner)
    {
        // Runs only when the focus validator can also read boundaries and the ticket holds a
        // native focus capture for owner; owner must equal the later request's CorrelationId for
        // the result to be used.
        if (nativeFocusValidator is INativeInsertionBoundaryReader reader && ticket.PeekNativeFocusCapture(owner) is { } capture)
            _boundaries[owner] = reader.ReadInsertionBoundaryAsync(capture);
    }

    public ValueTask<PlacementOutcome> PlaceAsync(PlacementRequest request, CancellationToken cancellationToken = default) =>
        PlaceAsync(request, static _ => { }, cancellationToken);

    public async ValueTask<PlacementOutcome> PlaceAsync(PlacementRequest request, Action<PlacementOutcome> reportProgress,
        CancellationToken cancellationToken = default)
    {
        var started = Stopwatch.GetTimestamp();
        var id = request.CorrelationId;
        var text = request.Text;
        // Empty text returns before history, the boundary cleanup and the ticket advance.
        if (string.IsNullOrEmpty(text)) return new PlacementOutcome(PlacementStatus.Empty, null, "none");
        history?.Add(text, id);
        try
        {
            return await PlaceCoreAsync(request, reportProgress, started, cancellationToken).ConfigureAwait(false);
        }
        finally
        {
            // Runs even on cancellation or an exception, so a stale prefetch cannot be reused and
            // the ticket always moves on.
            _boundaries.TryRemove(id, out _);
            advanceTicket?.Invoke();
        }
    }

    private async Task<PlacementOutcome> PlaceCoreAsync(PlacementRequest request, Action<PlacementOutcome> reportProgress,
        long started, CancellationToken cancellationToken)
    {
        var id = request.CorrelationId;
        var text = request.Text;
        // Consuming the ticket yields the target, a pending metadata task, a native focus capture
        // and the capture reason for this id; a non-empty readTarget result replaces the ticket's
        // target.
        var (target, metadata, capture, _, captureReason, _) = ticket.ConsumeWithMetadata(id);
        if (readTarget?.Invoke() is { IsEmpty: false } read) target = read;
        var report = new AutoPasteReport(false, AutoPasteSkipReason.None, 0, 0, null, 0, id, captureReason,
            AutoStop: request.AutoStop);

        // Every refusal goes through here: the text is copied, the report gets the reason, and the
        // status is the given refusal or, if none, DeferredToUser when copying worked and
        // ClipboardUnavailable when it did not. It reads text when called, so a refusal after the
        // leading space is added copies the spaced text.
        PlacementOutcome Clipboard(AutoPasteSkipReason reason, PlacementStatus? refused = null,
            AutoPasteFieldSafetyStage stage = AutoPasteFieldSafetyStage.None, bool elevated = false)
        {
            var copied = writeToClipboard(text);
            Report(report with { Reason = reason, FieldSafetyStage = stage, TargetElevated = elevated }, started);
            return new PlacementOutcome(
                refused ?? (copied ? PlacementStatus.DeferredToUser : PlacementStatus.ClipboardUnavailable), null, "clipboard");
        }

        if (!isAutoPasteEnabled()) return Clipboard(AutoPasteSkipReason.Disabled, PlacementStatus.ActivationDisabled);
        // A recorded pick wins over the ticket: clipboard-only ends here, and a picked window that
        // is not in front gets a background write.
        if (Picks?.DecisionOf(id) is { } decision)
        {
            if (decision.ClipboardOnly) return Clipboard(AutoPasteSkipReason.TargetChanged);
            if (decision.Window is { } picked && !StickyRoute.IsFront(picked, foreground.Current()))
                return Background(picked, text);
        }
        if (target.IsEmpty) return Clipboard(AutoPasteSkipReason.NoTarget);
        if (target.ProcessId == ownProcessId) return Clipboard(AutoPasteSkipReason.OwnWindow);
        var now = foreground.Current();
        // A different foreground window is tolerated only when TryReturnFromOwnHiddenWindow brings
        // the target back.
        if ((now.WindowHandle != target.WindowHandle || now.ProcessId != target.ProcessId)
            && !foreground.TryReturnFromOwnHiddenWindow(target))
            return Clipboard(AutoPasteSkipReason.TargetChanged);
        report = report with { TargetDiff = StopTargetPolicy.Diff(target, foreground.Current()) };

        // Elevated targets are refused only when this process is not itself elevated; a failed
        // elevation lookup lets placement continue.
        if (!isProductionProcessElevated && elevation.TryGetElevation(target.ProcessId, out var elevated) && elevated)
            return Clipboard(AutoPasteSkipReason.Elevated, PlacementStatus.UnsafeElevated, AutoPasteFieldSafetyStage.Elevated, true);

        var terminal = terminalProbe.IsSupported(target);
        if (terminalProbe is ITerminalTargetDiagnosticProbe diagnostic)
            report = report with { TerminalVerdict = diagnostic.Evaluate(target) };
        FocusMetadataSnapshot? field = null;
        // Metadata that arrives after MetadataWait, or a cancelled wait, leaves field null, which
        // the later checks treat as unknown.
        if (metadata is not null
            && await Task.WhenAny(metadata, Task.Delay(MetadataWait, cancellationToken)).ConfigureAwait(false) == metadata)
            field = await metadata.ConfigureAwait(false);
        report = report with { FieldMetadata = field?.Describe() };
        if (field?.IsPassword == true)
            return Clipboard(AutoPasteSkipReason.UnsafeField, PlacementStatus.UnsafePassword, AutoPasteFieldSafetyStage.Password);
        if (field?.IsReadOnly == true)
            return Clipboard(AutoPasteSkipReason.UnsafeField, PlacementStatus.ReadOnly, AutoPasteFieldSafetyStage.ReadOnly);
        // Missing metadata blocks the paste only when required and nothing else vouches for the
        // field: no supported terminal, no native text control and no native capture.
        if (requireFieldMetadata && field is null && !terminal && !target.IsNativeTextControl && capture is null)
            return Clipboard(AutoPasteSkipReason.UnsafeField, null, AutoPasteFieldSafetyStage.Metadata);

        if (nativeFocusValidator is not null && capture is not null)
        {
            var current = await nativeFocusValidator.ValidateAsync(capture, cancellationToken).ConfigureAwait(false);
            // The focus must still match the capture, the capture must be consumed, and the window
            // must match the elevation retarget boundary; any failure counts as a target change.
            if (current is null || !nativeFocusValidator.Consume(capture, current)
                || !elevationRetarget.Matches(new NativeActiveFieldTarget(current.WindowHandle, current.ProcessId,
                    current.ProcessCreationTicks)))
                return Clipboard(AutoPasteSkipReason.TargetChanged, null, AutoPasteFieldSafetyStage.NativeFocus);
        }

        var boundary = NativeInsertionBoundary.Unknown;
        if (_boundaries.TryGetValue(id, out var pending)
            && await Task.WhenAny(pending, Task.Delay(MetadataWait, cancellationToken)).ConfigureAwait(false) == pending)
            boundary = await pending.ConfigureAwait(false);
        var word = isWordClassTarget();
        // After a word the dictation needs a separating space; Word adds its own smart spacing.
        if (boundary == NativeInsertionBoundary.WordEnd && !word && !char.IsWhiteSpace(text[0])) text = " " + text;
        report = report with { InsertionBoundary = boundary, WordLeadingFallback = word && boundary == NativeInsertionBoundary.Unknown };

        var waited = Stopwatch.GetTimestamp();
        // Polls every 25 ms; after one second of held modifiers the text goes to the clipboard
        // instead.
        while (!injector.ArePasteModifiersReleased())
        {
            if (Stopwatch.GetElapsedTime(waited) > ModifierWait) return Clipboard(AutoPasteSkipReason.ModifiersHeld);
            await Task.Delay(25, cancellationToken).ConfigureAwait(false);
        }
        report = report with { WaitMilliseconds = (int)Stopwatch.GetElapsedTime(waited).TotalMilliseconds };

        // With a keeper the text is staged through a read lease; without one it is written to the
        // clipboard directly, and the sequence value is captured right after for the later
        // comparison.
        var lease = keeper?.Stage(text) ?? ClipboardReadLease.None;
        if (!(keeper is null ? writeToClipboard(text) : lease.Staged))
        {
            Report(report with { Reason = AutoPasteSkipReason.ClipboardFailed }, started);
            return new PlacementOutcome(PlacementStatus.ClipboardUnavailable, null, "clipboard");
        }
        var staged = captureSequence();
        // Web content hosts get a 60 ms pause before the chord.
        if (IsWebContentHost?.Invoke(target) == true) await Task.Delay(60, cancellationToken).ConfigureAwait(false);
        cancellationToken.ThrowIfCancellationRequested();

        var injection = injector.SendPasteChord();
        report = report with
        {
            Dispatched = injection.Accepted > 0, Requested = injection.Requested, Accepted = injection.Accepted,
            NativeError = injection.NativeError,
        };
        // The clipboard restore is started without waiting for it.
        if (keeper is not null) _ = keeper.RestoreAfterPasteAsync(lease);
        // Fewer accepted inputs than requested, or a guard block, is reported as InputRejected;
        // the status is InputRejected only when nothing was accepted, otherwise
        // DispatchedUnverified with the cleanup details.
        if (injection.Accepted < injection.Requested || injection.BlockedByGuard)
        {
            Report(report with { Reason = AutoPasteSkipReason.InputRejected }, started);
            var kind = injection.Accepted == 0 ? PlacementStatus.InputRejected : PlacementStatus.DispatchedUnverified;
            var outcome = new PlacementOutcome(kind, injection.NativeError, "paste",
                new InputCleanupDiagnostic(injection.CleanupWasAttempted, injection.CleanupRequested,
                    injection.CleanupAccepted, injection.CleanupNativeError));
            reportProgress(outcome);
            return outcome;
        }
        // Progress is reported as dispatched before the verification waits begin.
        reportProgress(new PlacementOutcome(PlacementStatus.DispatchedUnverified, null, "paste"));

        // The target asking for the staged text right after the chord is the paste being taken.
        var verified = lease.Staged
            && await Task.WhenAny(lease.Read, Task.Delay(ReadReceiptWait, cancellationToken)).ConfigureAwait(false) == lease.Read
            && await lease.Read.ConfigureAwait(false) >= 0;
        // Without a keeper, any change of the sequence value since staging leaves the result
        // unverified.
        if (keeper is null && currentSequence() != staged) verified = false;
        // The final focus read only adds diagnostics to the report; it does not change the
        // outcome.
        if (finalFocusProbe is not null)
        {
            var focus = await finalFocusProbe.ReadAsync(target, cancellationToken).ConfigureAwait(false);
            report = report with
            {
                FinalFocus = focus.Outcome, FinalFocusMs = focus.Milliseconds, FocusChanged = focus.FocusChanged,
                FinalFocusType = focus.ControlType,
            };
        }
        Report(report, started);
        // afterPaste failures are swallowed unless AudioEndpointExceptionPolicy calls them
        // critical, so they cannot turn a delivered paste into an error.
        try { afterPaste?.Invoke(text, target); }
        catch (Exception error) when (!AudioEndpointExceptionPolicy.IsCritical(error)) { }
        return new PlacementOutcome(verified ? PlacementStatus.Verified : PlacementStatus.DispatchedUnverified, null,
            terminal ? "terminal" : "paste");
    }

    /// <summary>
    /// Writes the text straight to a picked window and always copies it to the clipboard as well;
    /// the clipboard result decides the delivery note or the fallback status.
    /// </summary>
    private PlacementOutcome Background(PickedWindow picked, string text)
    {
        var write = BackgroundTextWriter.Write(picked, text);
        try { BackgroundObserver?.Invoke(write); }
        catch (Exception error) when (!AudioEndpointExceptionPolicy.IsCritical(error)) { }
        var terminal = picked.Engine is TargetEngine.Terminal or TargetEngine.Console;
        var copied = writeToClipboard(text);
        var kind = picked.Engine.ToString().ToLowerInvariant();
        // A written result is Verified only with MessageAcknowledged evidence or stronger;
        // QueuedOnly evidence asks for a later check.
        if (write.Result == BackgroundWriteResult.Written)
            return new PlacementOutcome(write.Evidence >= DeliveryEvidence.MessageAcknowledged
                    ? PlacementStatus.Verified : PlacementStatus.DispatchedUnverified, null, kind)
            {
                Background = copied ? BackgroundDeliveryNote.SentAlsoClipboard : BackgroundDeliveryNote.SentNoClipboard,
                Evidence = write.Evidence,
                CheckQueuedBackgroundWrite = write.Evidence == DeliveryEvidence.QueuedOnly,
            };
        // A partial write counts as dispatched but unverified, a refused write falls back to the
        // clipboard, and only terminal or console engines get a terminal note.
        return new PlacementOutcome(
            write.Result == BackgroundWriteResult.Partial ? PlacementStatus.DispatchedUnverified
                : copied ? PlacementStatus.DeferredToUser : PlacementStatus.ClipboardUnavailable, null, "clipboard")
        {
            Background = !terminal ? BackgroundDeliveryNote.None
                : write.Result == BackgroundWriteResult.Partial ? BackgroundDeliveryNote.TerminalPartial
                : BackgroundDeliveryNote.TerminalRefused,
            Evidence = write.Evidence,
        };
    }

    private void Report(AutoPasteReport report, long started)
    {
        // When no modifier wait was measured, WaitMilliseconds is filled with the total time since
        // start; observer exceptions other than critical ones are ignored.
        try { observer?.Invoke(report.WaitMilliseconds == 0 ? report with { WaitMilliseconds = (int)Stopwatch.GetElapsedTime(started).TotalMilliseconds } : report); }
        catch (Exception error) when (!AudioEndpointExceptionPolicy.IsCritical(error)) { }
    }
}
