/*
 * Runs the undo offer shown after a dictation is canceled. Canceled opens an offer as a Keep, and
 * TextReady supplies the canceled text through a completion source for each generation. Undo, or a
 * later TextReady, runs Finish, which pastes the text, parks it as a queued notice or puts it on
 * the clipboard. If a new dictation is armed while the offer shows, the offer becomes a Resumed
 * whose words LeadFor can place first. Finished then drops the joined records from history or
 * parks them.
 */
using System.Collections.Concurrent;
using GalvaRa.Core;

namespace GalvaRa.Shell.Win;

/// <summary>
/// İptal edilen dikte kurtarma akışı: geri alma teklifini gösterir, istenirse metni yapıştırır
/// ya da panoya veya geçmişe bırakır. Pencere durumu ICanceledUndoHost'ta kalır.
/// </summary>
internal sealed class CanceledUndoFlow
{
    private ICanceledUndoHost Host;
    /// <summary>
    /// Recovery carried into the next dictation, keyed by that dictation's generation. It uses
    /// Volatile because LeadFor continues past ConfigureAwait(false).
    /// </summary>
    private Resumed? _resumed;
    /// <summary>
    /// Completion sources by generation, removed and completed when that generation's text arrives.
    /// </summary>
    private readonly Dictionary<Guid, TaskCompletionSource<string?>> _words = new();
    private Keep? _keep;
    /// <summary>
    /// Overtaken keeps still waiting for text; TextReady parks them.
    /// </summary>
    private readonly List<Keep> _waiting = [];
    /// <summary>
    /// Stopwatch timestamp of the visible undo offer, 0 when none is showing.
    /// </summary>
    private long _offerAt;

    public CanceledUndoFlow(ICanceledUndoHost host) => Host = host;

    internal long OfferAt => Interlocked.Read(ref _offerAt);
    internal double StoppedSeconds { get; private set; }
    internal static readonly TimeSpan ResumeWait = TimeSpan.FromSeconds(3);

    internal void Stopped(double seconds) => StoppedSeconds = seconds;

    internal bool Keeps(Guid generation) =>
        _keep?.Id == generation || _waiting.Exists(keep => keep.Id == generation);

    internal void Canceled(DictationCoordinatorUpdate update)
    {
        // Sürdürülen kurtarma yalnız aynı dikteye aittir; başka dikteninse bağ kopar.
        var resumed = Volatile.Read(ref _resumed);
        // Only a recovery for the same generation counts. A match is cleared from the field so
        // that it is handled once.
        if (resumed is not null && resumed.Generation != update.Generation?.Id) resumed = null;
        if (resumed is not null) Volatile.Write(ref _resumed, null);
        // With no offer to make, a matched recovery is parked instead of chained.
        if (!CanceledOffer.Offers(update, StoppedSeconds) || update.Generation is null)
        {
            if (resumed is not null) ParkResumed(resumed, "Canceled");
            return;
        }

        var generation = update.Generation.Value;
        // An overtaken keep has undo asked and would be lost when _keep is replaced.
        if (_keep is { Overtaken: true } previous)
        {
            // Metni gelmişse park edilir; gelmemişse bekleme listesine girer.
            DismissGesture(previous);
            if (previous.Ready) Park(previous);
            else _waiting.Add(previous);
        }
        _keep = new Keep(generation.Id);
        // TextReady completes this source for the generation.
        _words[generation.Id] = _keep.Words;
        // Arka arkaya iki iptal tek kurtarmada birleşir.
        if (resumed is not null)
        {
            // The earlier words become Before and the earlier ids join Chain, so Finish can paste
            // both and remove both records.
            _keep.Before = resumed.Words;
            _keep.Chain.AddRange(resumed.Kept);
        }
        var offeredAt = System.Diagnostics.Stopwatch.GetTimestamp();
        // _offerAt is set only when the notice was actually shown.
        if (Host.ShowNotice(DictationOverlayNoticeReason.CanceledUndo, offeredAt))
            Interlocked.Exchange(ref _offerAt, offeredAt);
    }

    internal void DictationArmed(Guid? generation = null, bool offerShowing = false)
    {
        StoppedSeconds = 0;
        if (_keep is { UndoAsked: true } penultimate)
        {
            // Geri alma istenmişken yeni dikte başladı; tutulan sonradan park edilir.
            penultimate.Overtaken = true;
        }
        else
        {
            // Teklif ekrandayken başlatılan dikte iptalin kurtarmasını sürdürür.
            var offering = _keep;
            if (offering is not null && offerShowing && generation is Guid owner)
            {
                // Kept lists every chained id plus this keep's own, so a keep chained to one
                // earlier cancel yields two ids.
                Volatile.Write(ref _resumed, new Resumed(owner, KeptWords(offering), [.. offering.Chain, offering.Id]));
                Host.Log("cancel_resume", new { Ready = offering.Ready, Chain = offering.Chain.Count + 1 });
            }
            _keep = null;
        }
        // Arming always closes the offer window.
        Interlocked.Exchange(ref _offerAt, 0);
    }

    internal bool Resumes(Guid generation) => Volatile.Read(ref _resumed)?.Generation == generation;

    internal async Task<string?> LeadFor(Guid generation, CancellationToken cancellationToken)
    {
        // Önceki iptalin kelimeleri en çok ResumeWait kadar beklenir.
        var resumed = Volatile.Read(ref _resumed);
        if (resumed is null || resumed.Generation != generation) return null;
        Task<string?> words = resumed.Words;
        if (!words.IsCompleted)
        {
            // The linked source is cancelled once either task wins, which stops the pending delay
            // rather than letting it run its full three seconds.
            using var stop = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
            var first = await Task.WhenAny(words, Task.Delay(ResumeWait, stop.Token)).ConfigureAwait(false);
            stop.Cancel();
            if (!ReferenceEquals(first, words)) return null;
        }

        var earlier = await words.ConfigureAwait(false);
        // A timeout or blank words give null. Only non-blank words mark the recovery as joined,
        // which Finished checks.
        if (string.IsNullOrWhiteSpace(earlier)) return null;
        resumed.MarkJoined();
        return earlier;
    }

    internal void Finished(DictationCoordinatorUpdate update)
    {
        switch (update.Kind)
        {
            // Non-terminal updates leave the recovery in place.
            case DictationUpdateKind.RecordingArmed or DictationUpdateKind.RecordingStarted
                or DictationUpdateKind.ProcessingStarted or DictationUpdateKind.Canceled
                or DictationUpdateKind.IgnoredBusy:
                return;
        }
        var resumed = Volatile.Read(ref _resumed);
        if (resumed is null || resumed.Generation != update.Generation?.Id) return;
        Volatile.Write(ref _resumed, null);

        // Önceki kelimeler yeni diktenin önüne katıldıysa iptal kayıtları geçmişten düşer.
        if (resumed.Joined && update.Kind is DictationUpdateKind.Completed or DictationUpdateKind.CompletedDegraded)
        {
            foreach (var kept in resumed.Kept) Host.RemoveCanceled(kept);
            Host.Log("cancel_resume_done", new { Outcome = "Joined" });
            return;
        }
        ParkResumed(resumed, update.Kind.ToString());
    }

    private void ParkResumed(Resumed resumed, string end)
    {
        // Kelimeler varsa park bildirimi kuyruğa girer; geçmişte kopyalanmaya hazır durur.
        if (resumed.Words.IsCompletedSuccessfully && !string.IsNullOrWhiteSpace(resumed.Words.Result))
            Host.QueueNotice(DictationOverlayNoticeReason.CanceledParked, System.Diagnostics.Stopwatch.GetTimestamp());
        Host.Log("cancel_resume_done", new { Outcome = "Parked", End = end, Joined = resumed.Joined });
    }

    private static Task<string?> KeptWords(Keep keep) =>
        keep.Before is null ? keep.Words.Task : JoinAsync(keep.Before, keep.Words.Task);

    /// <summary>
    /// Both tasks are awaited, so the result waits for the slower one.
    /// </summary>
    private static async Task<string?> JoinAsync(Task<string?> before, Task<string?> after) =>
        Join(await before.ConfigureAwait(false), await after.ConfigureAwait(false));

    internal static string? Join(string? before, string? after)
    {
        var head = !string.IsNullOrWhiteSpace(before);
        var tail = !string.IsNullOrWhiteSpace(after);
        // Blank on both sides gives null, and one blank side returns the other unchanged.
        // Otherwise the inner whitespace is trimmed and one space is inserted, so "hello " and "
        // world" give "hello world".
        return !head && !tail ? null : !tail ? before : !head ? after : $"{before!.TrimEnd()} {after!.TrimStart()}";
    }

    internal void Dismiss()
    {
        Interlocked.Exchange(ref _offerAt, 0);
        // A keep whose undo is already asked stays, so TextReady can still finish it.
        if (_keep is { UndoAsked: false })
            _keep = null;
        var dismissed = Host.EndNotice(DictationOverlayNoticeReason.CanceledUndo);
        Host.Log("cancel_undo_dismissed", new { Ended = dismissed });
    }

    internal void TextReady(CanceledDictationText value)
    {
        // Null text is not recorded, but the source still completes with null so that waiters end.
        if (value.Text is not null)
            Host.AddCanceled(value.Text, value.GenerationId);
        if (_words.Remove(value.GenerationId, out var words))
            words.TrySetResult(value.Text);
        Host.Log("canceled_text", new { HasText = value.Text is not null, Failed = value.Failed });

        // Bekleme listesindeki kurtarmanın metni gelince park edilir.
        var parked = _waiting.FindIndex(keep => keep.Id == value.GenerationId);
        if (parked >= 0)
        {
            var kept = _waiting[parked];
            _waiting.RemoveAt(parked);
            // Filling first lets Park choose its reason from the text and the Failed flag.
            Fill(kept, value);
            Park(kept);
            return;
        }
        if (_keep is null || _keep.Id != value.GenerationId) return;
        Fill(_keep, value);
        // Undo was asked before the text arrived, so it completes now.
        if (_keep.UndoAsked) { Finish(_keep); return; }

        if (CanceledOffer.Withdraws(value))
        {
            _keep = null;
            Interlocked.Exchange(ref _offerAt, 0);
            var withdrawn = Host.EndNotice(DictationOverlayNoticeReason.CanceledUndo);
            Host.Log("cancel_undo_withdrawn", new { Ended = withdrawn });
        }
    }

    internal void Undo()
    {
        var keep = _keep;
        // A second Undo on the same keep is ignored.
        if (keep is null || keep.UndoAsked) return;
        Interlocked.Exchange(ref _offerAt, 0);
        keep.UndoAsked = true;
        // Finish uses this gesture for the paste.
        keep.Gesture = Host.CaptureGesture();
        // "Yazıyor" bildirimi gösterilemezse teklif kapatılır.
        if (!Host.ShowNotice(DictationOverlayNoticeReason.CanceledWriting, System.Diagnostics.Stopwatch.GetTimestamp()))
            Host.EndNotice(DictationOverlayNoticeReason.CanceledUndo);
        Host.Log("cancel_undo", new { Ready = keep.Ready });
        // Without text yet, TextReady calls Finish when the text arrives.
        if (keep.Ready) Finish(keep);
    }

    private static void Fill(Keep keep, CanceledDictationText value)
    {
        keep.Ready = true;
        keep.Text = value.Text;
        keep.Failed = value.Failed;
    }

    /// <summary>
    /// The method is async void, so callers continue before the paste ends. Its awaits resume on
    /// the captured context.
    /// </summary>
    private async void Finish(Keep keep)
    {
        // Cleared first, so Dismiss and Undo no longer reach a keep that is being finished.
        if (ReferenceEquals(_keep, keep)) _keep = null;
        if (keep.Overtaken || Host.DictationBusy || Host.ExitPromptOpen)
        {
            // Yeni eylem sürerken yapıştırılmaz; kurtarma park edilir.
            DismissGesture(keep);
            Park(keep);
            return;
        }

        // Önceki iptalin kelimeleri en çok ResumeWait kadar beklenir.
        string? before = null;
        if (keep.Before is { } earlier)
        {
            // A timeout or a faulted task gives null, and the paste goes on with this keep's own
            // text.
            var first = await Task.WhenAny(earlier, Task.Delay(ResumeWait));
            before = ReferenceEquals(first, earlier) && earlier.IsCompletedSuccessfully ? earlier.Result : null;
        }

        var text = Join(before, keep.Text);
        if (text is not null && keep.Gesture is { } signal)
        {
            keep.Gesture = null;
            if (await Host.PasteAsync(signal, text))
            {
                Host.RemoveCanceled(keep.Id);
                // Chained records are removed only when the earlier words were actually pasted.
                if (before is not null) foreach (var kept in keep.Chain) Host.RemoveCanceled(kept);
                Host.Log("cancel_undo_done", new { Outcome = "Paste" });
                return;
            }
            // A failed paste during a running dictation is parked instead of going to the
            // clipboard.
            if (Host.DictationBusy) { Park(keep); return; }
        }

        DismissGesture(keep);
        // Text that reaches the clipboard gives Retargeted, and a failed write gives Failed; with
        // no text, Unwritten picks Failed or Empty.
        var outcome = keep.Text is not null
            ? Host.WriteClipboard(keep.Text) ? DictationOverlayNoticeReason.CanceledRetargeted : DictationOverlayNoticeReason.CanceledFailed
            : Unwritten(keep);
        Host.Log("cancel_undo_done", new { Outcome = outcome.ToString() });
        Host.ShowNotice(outcome, System.Diagnostics.Stopwatch.GetTimestamp());
    }

    private static DictationOverlayNoticeReason Unwritten(Keep keep) =>
        keep.Failed ? DictationOverlayNoticeReason.CanceledFailed : DictationOverlayNoticeReason.CanceledEmpty;

    private void DismissGesture(Keep keep)
    {
        if (keep.Gesture is { } signal) Host.DismissGesture(signal.CorrelationId);
        keep.Gesture = null;
        Host.EndNotice(DictationOverlayNoticeReason.CanceledWriting);
    }

    private void Park(Keep keep)
    {
        Host.EndNotice(DictationOverlayNoticeReason.CanceledWriting);
        var reason = keep.Text is not null ? DictationOverlayNoticeReason.CanceledParked : Unwritten(keep);
        Host.QueueNotice(reason, System.Diagnostics.Stopwatch.GetTimestamp());
        Host.Log("cancel_undo_done", new { Outcome = "Parked", Reason = reason.ToString() });
    }

    private sealed class Keep(Guid id)
    {
        public Guid Id { get; } = id;
        public bool Ready { get; set; }
        public string? Text { get; set; }
        public bool Failed { get; set; }
        public bool UndoAsked { get; set; }
        public HotkeyToggleSignal? Gesture { get; set; }
        public bool Overtaken { get; set; }
        /// <summary>
        /// Continuations run asynchronously, so TrySetResult in TextReady does not run awaiting
        /// code inline.
        /// </summary>
        public TaskCompletionSource<string?> Words { get; } = new(TaskCreationOptions.RunContinuationsAsynchronously);
        /// <summary>Bağlanmış önceki iptalin kelimesi; kendi metniyle kurulduğunda eklenir.</summary>
        public Task<string?>? Before { get; set; }
        /// <summary>
        /// Ids of earlier cancels merged into this one.
        /// </summary>
        public List<Guid> Chain { get; } = [];
    }

    private sealed class Resumed(Guid generation, Task<string?> words, Guid[] kept)
    {
        /// <summary>
        /// An int flag, so Volatile can publish MarkJoined from LeadFor's thread to Finished.
        /// </summary>
        private int _joined;
        public Guid Generation { get; } = generation;
        public Task<string?> Words { get; } = words;
        public Guid[] Kept { get; } = kept;
        public bool Joined => Volatile.Read(ref _joined) != 0;
        public void MarkJoined() => Volatile.Write(ref _joined, 1);
    }
}
