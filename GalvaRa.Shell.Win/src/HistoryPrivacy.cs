using System.Runtime.InteropServices;


namespace GalvaRa.Shell.Win;

/// <summary>The Records page's privacy questions, asked one at a time and asked
/// again whenever the answer overturns what they could see. Every string below
/// is shown verbatim in the confirmation card and is part of the contract.</summary>
internal sealed class HistoryPrivacy
{
    private readonly RecentDictationHistory _history;
    private readonly Func<bool, bool> _trySetKeep;
    private readonly Func<HistoryQuestion, HistoryAnswer> _ask;
    private readonly Func<bool> _journalThere;
    private readonly Func<bool> _journalOn;
    private readonly Func<int?> _eraseJournal;
    private readonly Func<bool> _dictating;
    private readonly bool _labAudio;
    private readonly Action<string, object> _log;
    private readonly Action<RecentDictationEntry> _forgetCopies;
    private readonly Func<DateTimeOffset> _now;

    /// <summary>How long a removed dictation stays restorable. Shown to the user so it
    /// is not a mystery, and long enough to undo by feel rather than reflex.</summary>
    internal static readonly TimeSpan UndoRemoveFor = TimeSpan.FromSeconds(10);

    internal const string AlsoJournalText = "Metin günlüğünü de sil (14 günlük şifresiz dosya)";
    internal const string WhileDictatingText = "Dikte bitince yapabilirsin.";
    internal const string LabAudioText = "Lab için saklanan dikte sesleri ayrıdır.";
    internal const string JournalLeftText = "Metin günlüğünün bir dosyası açık olduğu için silinemedi; programı kapatıp yeniden dene.";
    internal const string JournalUnsureText = "Metin günlüğünün silinmesi bitmedi; silindiğinden emin olmak için programı kapatıp yeniden dene.";
    internal const string RemovedText = "Dikte silindi.";
    internal const string GoneText = "Bu dikte artık listede yok.";

    internal HistoryPrivacy(
        RecentDictationHistory history,
        Func<bool, bool> trySetKeep,
        Func<HistoryQuestion, HistoryAnswer> ask,
        /// <param name="journalThere">Whether a text journal exists on disk.</param>
        /// <param name="journalOn">Whether new dictations are appended to it right now - what decides
        /// which sentence the result names.</param>
        /// <param name="eraseJournal">Removes the journal file and rotated copies; returns how many
        /// REMAIN that could not be removed (<c>null</c> if the attempt itself failed).</param>
        Func<bool>? journalThere = null,
        Func<bool>? journalOn = null,
        Func<int?>? eraseJournal = null,
        Action<string, object>? log = null,
        Func<bool>? dictating = null,
        bool labAudio = false,
        Action<RecentDictationEntry>? forgetCopies = null,
        Func<DateTimeOffset>? now = null)
    {
        // history, trySetKeep and ask are required; every other dependency falls back to a no-op,
        // "absent" or the system clock.
        _history = history ?? throw new ArgumentNullException(nameof(history));
        _forgetCopies = forgetCopies ?? (_ => { });
        _now = now ?? (() => DateTimeOffset.Now);
        _trySetKeep = trySetKeep ?? throw new ArgumentNullException(nameof(trySetKeep));
        _ask = ask ?? throw new ArgumentNullException(nameof(ask));
        _journalThere = journalThere ?? (() => false);
        _journalOn = journalOn ?? (() => false);
        // Without an eraser the journal counts as fully erased, with zero files remaining.
        _eraseJournal = eraseJournal ?? (() => 0);
        _dictating = dictating ?? (() => false);
        _labAudio = labAudio;
        _log = log ?? ((_, _) => { });
    }

    /// <summary>What each destructive control actually destroys. These words are the
    /// feature's entire promise, so a regression here is a real loss of trust.</summary>
    internal static HistoryQuestion TurnOffQuestion(int? kept) => new(
        "Saklama kapatılsın mı?",
        $"{(kept is { } n ? $"Saklanan {n} dikte" : "Saklanan önceki dikteler")} bu bilgisayardan silinir. Geri alınamaz.\r\n\r\nBundan sonra dikteler saklanmaz: son 10 dikte yalnız 24 saat ve program açıkken listede durur.",
        "Kapat ve sil");

    internal static HistoryQuestion ForgetQuestion(int? listed, bool journal, bool labAudio = false) => new(
        "Önceki dikteler silinsin mi?",
        $"{(listed is { } n ? $"Önceki dikteler sayfasındaki {n} dikte" : "Önceki dikteler sayfasındaki bütün dikteler")} silinir. Geri alınamaz.\r\n\r\nYapıştırılamayan metinler ayrı tutulur (en çok 24 saat); onlar silinmez." +
        (journal ? " Metin günlüğü de ayrı bir dosyadır; onu da silmek istersen kutuyu işaretle." : "") +
        (labAudio ? " Lab için saklanan dikte sesleri ayrıdır." : ""),
        "Sil",
        journal ? AlsoJournalText : null);

    private enum Asked { Yes, No, Dictating, Changed }

    /// <summary>
    /// Asks the question at most twice and reports Changed if the count grew both times, so a
    /// destructive step only follows a question whose number still holds.
    /// </summary>
    private (Asked Asked, bool AlsoJournal) AskFresh(bool keptOnly, int? count,
        Func<int?, HistoryQuestion> question, string name)
    {
        // Asked again after the count moved, because deleting must never destroy more
        // than the number the user was shown.
        for (var attempt = 0; attempt < 2; attempt++)
        {
            var answer = _ask(question(count));
            // The log records only whether a count was shown, never the count or any dictation
            // text.
            _log("history_ask", new { action = name, answer = answer.Yes ? "yes" : "no", shown = count is not null });
            if (!answer.Yes)
                return (Asked.No, false);
            // Checked after the answer because dictation may have started while the card was open.
            if (_dictating())
                return (Asked.Dictating, false);
            var now = _history.CountForQuestion(keptOnly);
            // Proceeds when no count was shown, the store can no longer count, or the number did
            // not grow; a shrink is fine because fewer are destroyed than promised. Example: shown
            // 5, now 7, so the question is asked again with 7.
            if (count is not { } was || now is null || now <= was)
                return (Asked.Yes, answer.AlsoJournal);
            // The re-asked question names the new count; a second growth ends in Changed rather
            // than a third question.
            count = now;
        }

        return (Asked.Changed, false);
    }

    internal string ToggleKeep()
    {
        var wantKeep = !_history.IsKept;
        if (!wantKeep)
        {
            // Turning keeping on never asks, because it destroys nothing; turning it off asks only
            // when something kept exists or the count is unknown (null).
            var kept = _history.CountForQuestion(keptOnly: true);
            if (kept != 0)
            {
                if (_dictating())
                    return WhileDictatingText;
                var decision = AskFresh(true, kept, TurnOffQuestion, "keep_off");
                switch (decision.Asked)
                {
                    case Asked.No:
                        return "Saklama açık kaldı; önceki dikteler yerinde.";
                    case Asked.Dictating:
                        return WhileDictatingText;
                    case Asked.Changed:
                        return "Önceki dikteler bu arada değişti; saklama açık kaldı. Yeniden dene.";
                }
            }
        }

        // The setting is persisted before the store changes, so a failed save leaves both keeping
        // and the kept dictations as they were.
        if (!_trySetKeep(wantKeep))
            return "Ayar kaydedilemedi; değişmedi.";

        // SetKeep(false) runs only after the user confirmed the count that was shown, or after
        // nothing was kept.
        _history.SetKeep(wantKeep);
        _log("history_keep", new { on = wantKeep });
        if (!wantKeep)
            return "Önceki dikteler artık saklanmayacak; kayıtlı olanlar silindi.";
        // The day count comes from LongRetention, so the message follows the retention constant.
        return $"Önceki dikteler {RecentDictationHistory.LongRetention.Days} gün saklanacak.";
    }

    internal string Forget()
    {
        var kept = _history.CountForQuestion(keptOnly: false);
        var journal = _journalThere();
        // The default journal is a secret-bearing file; an empty page must not silence
        // that fact in the one control whose meaning is "remove".
        if (kept == 0 && !journal)
        {
            _history.Forget();
            _log("history_forget", new { journal = false, journalKept = 0 });
            return "Önceki dikteler zaten boş.";
        }
        if (_dictating())
            return WhileDictatingText;

        var decision = AskFresh(false, kept,
            count => ForgetQuestion(count, journal, _labAudio), "forget");
        switch (decision.Asked)
        {
            case Asked.No:
                return "Önceki dikteler silinmedi.";
            case Asked.Dictating:
                return WhileDictatingText;
            case Asked.Changed:
                return "Önceki dikteler bu arada değişti; silinmedi. Yeniden dene.";
        }

        _history.Forget();
        // The journal is erased only when it existed when asked and the user ticked the box; the
        // box is offered only in that case.
        var journalDone = journal && decision.AlsoJournal;
        // Zero stands for "nothing left" when no journal erase was requested; null from the erase
        // means the attempt itself failed.
        var remaining = journalDone ? _eraseJournal() : 0;
        // A failed erase is logged as -1 so it cannot be mistaken for zero remaining files.
        _log("history_forget", new { journal = journalDone, journalKept = remaining ?? -1 });
        if (!journalDone)
            return "Önceki dikteler silindi.";
        // A journal the user asked to forget must not be answered with either a broken
        // promise or a silent change of mode.
        if (remaining is null)
            return "Önceki dikteler silindi. Metin günlüğünün silinmesi bitmedi; silindiğinden emin olmak için programı kapatıp yeniden dene.";
        if (remaining > 0)
            return "Önceki dikteler silindi. Metin günlüğünün bir dosyası açık olduğu için silinemedi; programı kapatıp yeniden dene.";
        // Whether the journal is still on is read after erasing, since new dictations may still be
        // appended to it.
        return _journalOn()
            ? "Önceki dikteler ve metin günlüğü silindi. Metin günlüğü açık; yeni dikteler yine ona yazılır."
            : "Önceki dikteler ve metin günlüğü silindi.";
    }

    /// <summary>One dictation, named by its text and moment; the journal sentence is
    /// appended only when a journal exists and THIS one was written (<paramref
    /// name="journal"/> is false for cancel entries, exactly as they were written), so
    /// the confirmation never promises a copy that was not made.</summary>
    internal static HistoryQuestion RemoveQuestion(RecentDictationEntry entry,
        DateTimeOffset now, bool journal) => new(
        "Bu dikte silinsin mi?",
        $"{RecentDictationLabel.When(entry.CapturedAt, now, true)} · {entry.WordCount} kelime{(entry.Canceled ? " · vazgeçildi" : "")}\r\n“{RecentDictationLabel.Preview(entry.Text, 42)}”" +
        "\r\n\r\nÖnceki dikteler sayfasından ve bu bilgisayardaki kayıttan silinir; yapıştırılamayan metinler arasında kopyası varsa o da gider." +
        $" Silince {UndoRemoveFor.Seconds} saniye içinde Geri al ile Önceki diktelere geri koyabilirsin." +
        (journal ? " Metin günlüğü ayrı bir dosyadır; oradaki kopyası silinmez." : ""),
        "Sil");

    /// <summary>The per-row Delete: asked every time (the question names the exact
    /// dictation), then removed from the store only - other dictations are untouched -
    /// with the pending copy returned for the shell's undo window.</summary>
    internal HistoryRemoval RemoveOne(Guid id)
    {
        // Looked up in a snapshot so the question can name the dictation; a missing id means it
        // already left the list.
        var entry = _history.Snapshot().FirstOrDefault(item => item.Id == id);
        if (entry is null)
            return new HistoryRemoval(GoneText, null);
        if (_dictating())
            return new HistoryRemoval(WhileDictatingText, null);

        // The journal sentence is passed as false for canceled entries, matching what was written
        // to the journal.
        var answer = _ask(RemoveQuestion(entry, _now(), journal: _journalThere() && !entry.Canceled));
        _log("history_ask", new { action = "remove", answer = answer.Yes ? "yes" : "no", shown = true });
        if (!answer.Yes)
            return new HistoryRemoval("Dikte silinmedi.", null);
        // The user may still be reading while they dictate; removing from under a live
        // recording would splice a deletion into an insertion at a remembered offset.
        if (_dictating())
            return new HistoryRemoval(WhileDictatingText, null);

        // Remove can still return null if the entry vanished while the question was open.
        var removed = _history.Remove(id);
        if (removed is null)
            return new HistoryRemoval(GoneText, null);
        // Other copies of this entry are dropped only after the store removal succeeded.
        _forgetCopies(removed.Entry);
        _log("history_remove", new { restored = false, remaining = _history.Count });
        return new HistoryRemoval(RemovedText, removed);
    }

    /// <summary>Undo of <see cref="RemoveOne"/>, within the shell's grace window.</summary>
    internal string Restore(RemovedDictation removed)
    {
        // Restore may refuse if the history changed meanwhile; the message then says so instead of
        // claiming success.
        var restored = _history.Restore(removed);
        _log("history_remove", new { restored, remaining = _history.Count });
        return restored
            ? "Dikte geri geldi."
            : "Dikte geri getirilemedi; önceki dikteler bu arada değişti.";
    }
}
