/*
 * Wires the two production ways of delivering dictated text: plain clipboard writes, or automatic
 * pasting into the foreground window with clipboard keeping and Windows probes. Each factory
 * builds a pending-placement store over the given persistence and gives it a clipboard service as
 * its capacity fallback. It lets an optional history use that store for recovery and returns the
 * placement service and store as one bundle. The auto-paste factory also links its ticket and the
 * placement service both ways, so the order of its steps matters.
 */
using GalvaRa.Core;

namespace GalvaRa.Shell.Win;

internal static class ProductionPlacementComposition
{
    public static ProductionPlacementBundle CreateForClipboardDelivery(
        Func<string, bool> writeToClipboard,
        IPendingPlacementPersistence persistence,
        RecentDictationHistory? history = null)
    {
        ArgumentNullException.ThrowIfNull(writeToClipboard);
        var pending = new PendingPlacementStore(persistence);
        var clipboard = new ClipboardTextPlacementService(writeToClipboard, history);
        // Here the capacity fallback is the very clipboard service that also does normal
        // placement.
        pending.CapacityFallback = clipboard;
        history?.AttachRecovery(pending);
        return new ProductionPlacementBundle(clipboard, pending);
    }

    public static ProductionPlacementBundle CreateForAutoPasteDelivery(
        Func<string, bool> writeToClipboard,
        ForegroundTicket ticket,
        Func<bool> isAutoPasteEnabled,
        uint ownProcessId,
        IPendingPlacementPersistence persistence,
        RecentDictationHistory? history = null,
        Action<AutoPasteReport>? observer = null,
        INativeFocusDeliveryValidator? nativeFocusValidator = null,
        Action<ClipboardKeepReport>? clipboardObserver = null,
        Action<string, ForegroundTarget>? afterPaste = null,
        TargetPickState? picks = null,
        Action<BackgroundWriteReport>? backgroundObserver = null)
    {
        ArgumentNullException.ThrowIfNull(writeToClipboard);
        ArgumentNullException.ThrowIfNull(ticket);
        ArgumentNullException.ThrowIfNull(isAutoPasteEnabled);
        // Construction fails early when the ticket carries no metadata probe, so auto-paste is
        // never built without field safety metadata.
        if (ticket.MetadataProbe is null)
        {
            throw new ArgumentException("Production auto-paste requires field safety metadata.", nameof(ticket));
        }
        var pending = new PendingPlacementStore(persistence);
        // Unlike the clipboard factory, the fallback here is a separate clipboard service, not the
        // auto-paste placement service.
        pending.CapacityFallback = new ClipboardTextPlacementService(
            writeToClipboard,
            history);
        var receipts = new ClipboardContentReceipt(new CsWin32ClipboardApi());
        var readReceipts = new ClipboardReadReceipts();
        // Disposal of the read receipts is tied to both the Windows Forms application exit event
        // and the process exit event, not to the bundle, whose DisposeAsync does nothing.
        System.Windows.Forms.Application.ApplicationExit += (_, _) => readReceipts.Dispose();
        AppDomain.CurrentDomain.ProcessExit += (_, _) => readReceipts.Dispose();
        // The keeper always reports clipboard history as enabled through a static lambda, and it
        // shares the read receipts created above.
        var keeper = new PasteClipboardKeeper(
            new CsWin32ClipboardApi(),
            isClipboardHistoryEnabled: static () => true,
            observer: clipboardObserver,
            receipts: readReceipts);
        ticket.ClipboardPrefetch = keeper.Prefetch;
        history?.AttachRecovery(pending);
        var placement = new AutoPasteTextPlacementService(
            writeToClipboard,
            ticket,
            new WindowsForegroundProbe(),
            new ProcessElevationProbe(),
            new WindowsInputInjector(),
            isAutoPasteEnabled,
            ownProcessId,
            history,
            observer,
            readTarget: null,
            captureSequence: receipts.Capture,
            currentSequence: receipts.CurrentSequence,
            nativeFocusValidator: nativeFocusValidator,
            terminalProbe: new WindowsTerminalTargetProbe(),
            elevationRetarget: new WindowsNativeFocusBoundary(),
            advanceTicket: null,
            true,
            isWordClassTarget: WindowsForegroundProbe.IsWordForegroundWindow,
            isProductionProcessElevated: ProcessElevationProbe.IsCurrentProcessElevated(),
            keeper: keeper,
            afterPaste: afterPaste,
            finalFocusProbe: BoundedFinalFocusProbe.CreateWindows())
        {
            IsWebContentHost = static target => WebContentHost.Of(target),
            Picks = picks,
            BackgroundObserver = backgroundObserver
        };
        // The stop hook can only be set once the placement service exists, because it points at
        // that service's insertion-boundary method; the prefetch hook was set earlier from the
        // keeper.
        ticket.StopPrefetch = placement.PrefetchInsertionBoundary;
        return new ProductionPlacementBundle(placement, pending);
    }
}
