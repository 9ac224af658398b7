using System;
using System.Collections.Generic;
using System.Windows.Forms;
using GalvaRa.Core;

namespace GalvaRa.Shell.Win;

/// <summary>
/// One owner for the tray balloon: a notice that cannot appear now (a hold is on,
/// or the show is refused) waits in a small latest-wins queue, and the queue plus
/// the terminal dictation notices drain one at a time after release.
/// </summary>
internal sealed class TrayFeedback {
    /// <summary>
    /// The held queue keeps at most three entries, each with a different reason, oldest first.
    /// _pushedOut remembers reasons that were dropped from it, so Withdraw can still report them.
    /// </summary>
    private readonly List<(TrayNotificationReason Reason, TrayNotice Notice)> _held = [];
    private readonly HashSet<TrayNotificationReason> _pushedOut = [];
    /// <summary>
    /// Terminal notices are kept apart from the held queue, and they drain only after the held
    /// queue is empty.
    /// </summary>
    private readonly Queue<(Guid Generation, TrayNotice Notice)> _terminal = new();
    private readonly HashSet<Guid> _terminalPending = [];
    private readonly HashSet<Guid> _terminalShown = [];
    /// <summary>
    /// Receipts keep the order in which shown generations were recorded, so _terminalShown can be
    /// capped at TerminalReceiptLimit by evicting the oldest first.
    /// </summary>
    private readonly Queue<Guid> _terminalReceipts = new();

    internal const int TerminalReceiptLimit = 256;

    internal TrayFeedback(NotifyIcon tray, NoticeOnce once, Func<Action, bool>? tryShow = null)
        : this(notice => tray.ShowBalloonTip(5000, notice.Title, notice.Body, ToolTipIcon.None), Later, tryShow) {
        ArgumentNullException.ThrowIfNull(tray);
        ArgumentNullException.ThrowIfNull(once);
        NoticeShown = r => { if (NoticeOnce.NameFor(r) is { } name) once.Shown(name); };
    }

    internal TrayFeedback(Action<TrayNotice> show, Action<TimeSpan, Action>? later = null,
        Func<Action, bool>? tryShow = null) {
        _show = show ?? throw new ArgumentNullException(nameof(show));
        _later = later ?? ((_, a) => a());
        // Contract for an injected tryShow: run the delegate AT MOST ONCE and only
        // while its overlap gate holds. If it ever reports true while the show
        // failed, the held notice is silently lost (dequeued, never queued).
        _tryShow = tryShow ?? (action => { action(); return true; });
    }

    /// <summary>The delay before the queue drains after a release or a terminal report.</summary>
    internal static readonly TimeSpan ReleaseDelay = TimeSpan.FromSeconds(1);

    /// <summary>The gap between two queued balloons.</summary>
    internal static readonly TimeSpan NoticeGap = TimeSpan.FromSeconds(6);

    private readonly Action<TrayNotice> _show;
    private readonly Action<TimeSpan, Action> _later;
    private readonly Func<Action, bool> _tryShow;
    private bool _holding;
    private bool _drainScheduled;

    /// <summary>The reason of the balloon last shown, until it is closed.</summary>
    internal TrayNotificationReason? OnScreen { get; private set; }

    /// <summary>The owner forgets its showing without releasing.</summary>
    internal void Closed() { OnScreen = null; }

    /// <summary>Called at the actual show, inside the gate the tryShow delegate itself
    /// evaluates — so overlap and tryShow cannot diverge.</summary>
    internal Action<TrayNotificationReason>? NoticeShown { get; set; }

    internal void Hold() { _holding = true; }

    internal void Release() { _holding = false; ScheduleNext(ReleaseDelay); }


    private void ScheduleNext(TimeSpan delay) {
        // At most one drain is pending at a time. Holding, or having nothing queued, stops the
        // chain until a Release or a new report starts it again.
        if (_holding || _drainScheduled || (_held.Count == 0 && _terminal.Count == 0)) return;
        _drainScheduled = true;
        _later(delay, () => { _drainScheduled = false; ShowNext(); });
    }

    private void ShowNext() {
        if (_holding) return;
        if (_held.Count > 0) {
            var (reason, notice) = _held[0];
            // If the show is refused, the entry stays at the head and no retry is scheduled. Only
            // a later Release or ReportTerminal starts draining again.
            if (!Shown(reason, notice)) return;
            _held.RemoveAt(0);
        } else if (_terminal.TryPeek(out var next)) {
            if (!Shown(TrayNotificationReason.PreviousDictationNeedsAttention, next.Notice)) return;
            _terminal.Dequeue();
            _terminalPending.Remove(next.Generation);
            _terminalShown.Add(next.Generation);
            _terminalReceipts.Enqueue(next.Generation);
            // Once more than 256 receipts are kept, the oldest generation is forgotten, and a late
            // repeat of it could be queued again.
            if (_terminalReceipts.Count > TerminalReceiptLimit)
                _terminalShown.Remove(_terminalReceipts.Dequeue());
        }
        // Each successful show waits NoticeGap before the next one, so queued balloons never
        // overlap.
        ScheduleNext(NoticeGap);
    }

    private static void Later(TimeSpan delay, Action action) {
        // Timer.Interval has to be positive, so a zero or negative delay is raised to 1 ms.
        var timer = new System.Windows.Forms.Timer { Interval = Math.Max(1, (int)delay.TotalMilliseconds) };
        timer.Tick += (_, _) => { timer.Dispose(); action(); };
        timer.Start();
    }

    private bool Shown(TrayNotificationReason reason, TrayNotice notice) =>
        _tryShow(() => {
            _show(notice);
            OnScreen = reason;
            // Exceptions from the shown callback are swallowed so that a show already done still
            // counts. Critical exceptions still pass through.
            try { NoticeShown?.Invoke(reason); }
            catch (Exception ex) when (!AudioEndpointExceptionPolicy.IsCritical(ex)) { }
        });

    /// <summary>Drops a waiting notice whose cause is gone; true if one was waiting or pushed out.</summary>
    internal bool Withdraw(TrayNotificationReason reason) =>
        _held.RemoveAll(held => held.Reason == reason) > 0 | _pushedOut.Remove(reason);

    internal void Report(TrayNotificationReason reason, TrayNotice notice) {
        // Reasons that may not balloon are dropped here, and are never held or pushed out.
        if (!TrayNotificationPolicy.MayShowBalloon(reason)) return;

        // A refused show is queued just like one made during a hold. Report itself schedules no
        // drain, so the notice waits for Release or a terminal report.
        if (_holding || !Shown(reason, notice))
        {
            // The waiting notice enters the latest queue, replacing any earlier copy
            // of the reason; the oldest is pushed out beyond three.
            _held.RemoveAll(held => held.Reason == reason);
            _pushedOut.Remove(reason);
            _held.Add((reason, notice));
            if (_held.Count > 3)
            {
                _pushedOut.Add(_held[0].Reason);
                _held.RemoveAt(0);
            }
            return;
        }

        // A successful show clears any earlier pushed-out mark for this reason.
        _pushedOut.Remove(reason);
    }

    /// <summary>Queues a dictation's terminal notice once per generation.</summary>
    internal void ReportTerminal(Guid generation, TrayNotice notice) {
        // A generation that is already shown or already pending is ignored, so a repeated report
        // queues nothing.
        if (_terminalShown.Contains(generation) || !_terminalPending.Add(generation)) return;
        _terminal.Enqueue((generation, notice));
        ScheduleNext(ReleaseDelay);
    }
}
