using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Windows.Forms;
using GalvaRa.Core;
using GalvaRa.Text;

namespace GalvaRa.Shell.Win;

/// <summary>
/// Composes History's explicit correction with the app's existing explicit term learning.
/// The History commit waits until the user confirms the visible per-term toggles.
/// </summary>
internal sealed class HistoryCorrectionWorkflow
{
    private readonly RecentDictationHistory _history;
    private readonly IHistoryCorrectionDialogService _dialog;
    private readonly IPersonalTermSettingsController _controller;
    private readonly Func<string, bool>? _copy;
    private readonly CorrectionLearningMemory? _memory;
    private readonly Action<string, object?>? _log;
    private readonly Func<bool>? _learningEnabled;
    private readonly bool? _restoreEnabled;
    private readonly bool _deletedRelearningEnabled;
    private readonly OkunusKapisi _gate;

    public HistoryCorrectionWorkflow(
        RecentDictationHistory history, IHistoryCorrectionDialogService dialog,
        IPersonalTermSettingsController terms, Func<string, bool>? copy = null,
        CorrectionLearningMemory? memory = null, Action<string, object?>? log = null,
        Func<bool>? learningEnabled = null, OkunusKapisi? gate = null,
        bool? restoreEnabled = null, bool deletedRelearningEnabled = true)
    {
        _history = history;
        _dialog = dialog;
        _controller = terms;
        _copy = copy;
        _memory = memory;
        _log = log;
        _learningEnabled = learningEnabled;
        _restoreEnabled = restoreEnabled;
        _deletedRelearningEnabled = deletedRelearningEnabled;
        // Both shell surfaces must score homophones with one composed catalog. A test or caller may
        // still inject a deterministic gate; otherwise compose the exact store+base the save uses.
        _gate = gate ?? HistoryPronunciationComposition.Create(_controller);
    }

    /// <summary>
    /// A null constructor override defers to the history's own RestoreFirstEnabled, so tests can
    /// pin the flag without touching history state.
    /// </summary>
    private bool RestoreEnabled => _restoreEnabled ?? _history.RestoreFirstEnabled;

    private bool DefaultLearning()
    {
        // A throwing preference callback counts as "learning off": the toggle defaults unchecked
        // rather than failing the proposal.
        try { return _learningEnabled?.Invoke() ?? CorrectionLearningPreference.Enabled; }
        catch (Exception error) when (!AudioEndpointExceptionPolicy.IsCritical(error)) { return false; }
    }

    /// <summary>
    /// Converts only one replacement pair into one pending question. A homophone or a longer
    /// sentence intentionally yields no automatic personal term.
    /// </summary>
    internal HistoryLearningChoice Propose(string before, string after)
    {
        IReadOnlyList<HistoryLearningChoice> all = ProposePairs(before, after);
        // With no pairs the result is a "none" placeholder with no term and an empty message;
        // Choices still carries the full list so the dialog can show every pair, not just the
        // first.
        HistoryLearningChoice first = (all.FirstOrDefault()
            ?? new HistoryLearningChoice(null, "none", false, false, ""))
            with { Choices = all };
        return first;
    }

    internal IReadOnlyList<HistoryLearningChoice> ProposePairs(string before, string after)
        => HistoryCorrectionPairs.Extract(before, after).Select(ProposeTerm).ToArray();

    private HistoryLearningChoice ProposeTerm(PersonalTermDefinition term)
    {
        // Extract yields one variant per definition here; Single throws otherwise, and that throw
        // is not inside the try below, so it reaches the caller.
        string variant = term.Variants.Single();
        // Score is a read-only inspection of the hidden pair representation. It lets the disclosure
        // order repeated/place/number corrections above broad common-word changes without granting
        // any automatic save permission.
        double inspectedScore = _gate.Puan(variant, term.Canonical);
        try
        {
            // An explicit unlearn stays authoritative. A later edit may see and re-offer the pair,
            // but automatic transcript writes and other exact-target edits must not recreate it.
            if (!_deletedRelearningEnabled
                && (_memory?.IsDeleted(variant, term.Canonical) ?? false))
                return new HistoryLearningChoice(null, "deleted", false, false,
                    "Bu silinen eşleme için açık geri getirme şu anda kapalı.") { Score = inspectedScore };

            PersonalTermStoreSnapshot? s = _controller?.Snapshot;
            // Any existing term that already owns this variant, under any canonical, blocks the
            // offer; matching ignores case so "Ankara" and "ankara" collide.
            PersonalTermDefinition? same = s?.Terms.FirstOrDefault(t =>
                t.Variants.Contains(variant, StringComparer.OrdinalIgnoreCase));
            if (same is not null)
                return new HistoryLearningChoice(term, "conflict", false, false,
                    $"Kelimelerim'de zaten var: {variant} → {same.Canonical}") { Score = inspectedScore };

            bool passed = _gate.Gecer(variant, term.Canonical);
            // Cap of 32 variants across all terms sharing this canonical. At 31 one more may be
            // offered; at 32 the toggle is shown disabled. A null snapshot or a disabled store
            // also disables it.
            bool canGrow = s is not null && s.Terms.Where(t => t.Canonical == term.Canonical)
                .Sum(t => t.Variants.Count) < 32 && s.Enabled;
            bool enabled = canGrow && _controller is IAtomicPersonalTermSettingsController
                && !_controller.RequiresStoreRecovery;
            // The toggle starts checked only when the gate passes, the store can take the term and
            // the learning preference is on; a failing pair stays enabled but must be ticked by
            // hand.
            return new HistoryLearningChoice(term, passed ? "passed" : "failed",
                passed && enabled && DefaultLearning(), enabled,
                passed
                    ? $"Kelimelerim'e ekle: {variant} → {term.Canonical}"
                    : $"Anlam değişikliği gibi görünüyor ({variant} → {term.Canonical}). Yine de Kelimelerim'e ekleyeyim mi?") { Score = inspectedScore };
        }
        catch (Exception error) when (!AudioEndpointExceptionPolicy.IsCritical(error))
        {
            // The fallback carries no Score, so it keeps the record's default rather than the
            // inspected value.
            return new HistoryLearningChoice(term, "none", false, false,
                "Kelimelerim şu anda okunamıyor; metni yine kaydedebilirsin.");
        }
    }

    internal DesktopCommandResult Run(IWin32Window owner, Guid id, Func<bool>? busy = null)
    {
        DailyCorrectionText? before = _history.ReadEntry(id);
        if (before is null)
            return new DesktopCommandResult("Bu dikte artık listede yok.", false);
        CorrectionEditResult? committed = null;
        CorrectionRecoveryOutcome recovery = CorrectionRecoveryOutcome.NotBackedUp;

        CorrectionEditResult? result = _dialog.EditHistory(owner, before.Text,
            after => Propose(before.Text, after),
            edit =>
            {
                // Once committed, re-validating the identical edit is a no-op success; any
                // different payload is refused so the saved text cannot silently change a second
                // time.
                if (committed is not null)
                    return edit == committed ? null : "Kaydedilen metin değişti. Taslağın burada korunuyor.";
                // A new background dictation between View and Save must not make this explicit
                // correction look as if the user approved changing the newer active result.
                if (busy?.Invoke() ?? false)
                    return "Dikte tamamlandıktan sonra kaydedebilirsin. Taslağın burada korunuyor.";
                if (edit.CorrectedText == before.Text || string.IsNullOrWhiteSpace(edit.CorrectedText))
                    return "Kaydetmek için metni değiştir.";
                // A nominal result can mean only "Remembered" for existing listeners. Success here
                // must prove this exact entry now contains the edited text; otherwise the window stays open.
                if (!_history.TrySaveEntry(before, edit.CorrectedText, RestoreEnabled))
                    return "Dikte değişti veya silindi. Taslağın burada korunuyor; başka bir kaydın üzerine yazılmadı.";
                // RecoveryOutcome is read right after the save so the message reflects this
                // commit's backup, not a later operation.
                committed = edit;
                recovery = _history.RecoveryOutcome;
                return null;
            });
        // A null dialog result means the user cancelled; a non-null one without a commit means
        // every save attempt was refused.
        if (committed is null)
            return new DesktopCommandResult(result is null ? "Düzeltmeden vazgeçildi." : "Metin kaydedilemedi.", false);

        // Materialize the exact set the dialog used to suggest the automatic "also journal" state
        // and to preload its toggle rows. Re-extracting on save is input-deterministic; this makes
        // that coupling explicit so a later extractor tweak cannot desynchronize confidence flags.
        IReadOnlyList<HistoryLearningChoice> all = ProposePairs(before.Text, committed.CorrectedText);
        // Older dialog payloads carry only a single TermToRemember; it is honoured only when
        // RememberRequested is set.
        IReadOnlyList<PersonalTermDefinition> disclosed = committed.HistoryTerms
            ?? (committed.RememberRequested && committed.TermToRemember is { } t
                ? [t]
                : Array.Empty<PersonalTermDefinition>());
        int count = 0;
        // Only the visible, still-new axes are publishable. A conflict or passing toggle cannot be
        // saved by a stale/forged dialog payload.
        foreach (var choice in all.Take(5))
            if (choice.Enabled && choice.Term is { } term
                && disclosed.Any(r => r.Canonical == term.Canonical && r.Variants.SequenceEqual(term.Variants))
                && _history.LearnForEntry(id, committed.CorrectedText, () => Learn(term), RestoreEnabled))
                count++;
        // Scores are rounded to two decimals through invariant formatting, e.g. 0.8567 is logged
        // as 0.86, regardless of the user's locale.
        try { _log?.Invoke("history_corrected", new { scores = all.Select(c => decimal.Parse(c.Score.ToString("F2", CultureInfo.InvariantCulture), CultureInfo.InvariantCulture)).ToArray(), onerilerSayisi = all.Count, terimSayisi = count }); }
        catch (Exception error) when (!AudioEndpointExceptionPolicy.IsCritical(error)) { /* Observability never changes the committed correction. */ }
        string message = count > 0 ? "Düzeltildi; kelimeler Kelimelerim'e eklendi." : "Düzeltildi.";
        if (recovery == CorrectionRecoveryOutcome.Failed)
            message += " Kurtarma yedeği yazılamadı.";
        if (committed.CopyRequested)
        {
            bool copied;
            try { copied = _copy?.Invoke(committed.CorrectedText) == true; }
            catch (Exception error) when (!AudioEndpointExceptionPolicy.IsCritical(error)) { copied = false; }
            message += copied ? " Panoya kopyalandı." : " Panoya kopyalanamadı; Önceki dikteler'den yeniden kopyalayabilirsin.";
        }
        return new DesktopCommandResult(message, true);
    }

    private HistoryLearnedPair? Learn(PersonalTermDefinition term)
    {
        try
        {
            // Learning needs compare-exchange; a plain controller or one awaiting store recovery
            // never writes.
            if (_controller is not IAtomicPersonalTermSettingsController atomic
                || atomic.RequiresStoreRecovery)
                return null;
            PersonalTermStoreSnapshot snap = atomic.Snapshot;
            // The popup's count was advisory. Re-apply the whole capped transaction at confirm time,
            // including a recovery from a conflict shown when the dialog was opened.
            if (!snap.Enabled || snap.Terms.Where(t => t.Canonical == term.Canonical).Sum(t => t.Variants.Count) >= 32)
                return null;
            string variant = term.Variants.Single();
            if (PersonalTermEdits.TryAdd(snap.Terms, variant, term.Canonical, out var all, true) is not null)
                return null;
            PersonalTermEdits.MarkLearned(all, snap.Terms, variant);
            // Building the dictionary validates the new term set; if it throws, nothing is
            // exchanged and the outer catch returns null.
            PersonalTermDictionary.Create(all, true);
            // The swap succeeds only if the store still equals the snapshot read above; a
            // concurrent edit makes this learn fail instead of overwriting it.
            PersonalTermExchangeResult exchange = atomic.CompareExchange(snap, snap with { Terms = all.ToArray() });
            if (!exchange.Matched || exchange.Status != PersonalTermSaveStatus.Saved)
                return null;
            // A successful explicit learn clears any earlier explicit-unlearn record for the pair;
            // failure to clear does not undo the saved term.
            try { _memory?.ForgetExplicit(variant, term.Canonical); } catch (Exception error) when (!AudioEndpointExceptionPolicy.IsCritical(error)) { }
            return new HistoryLearnedPair(all.Single(t => t.Variants.Contains(variant, StringComparer.Ordinal)).Id, variant, term.Canonical);
        }
        catch (Exception error) when (!AudioEndpointExceptionPolicy.IsCritical(error)) { return null; }
    }

    internal DesktopCommandResult Restore(Guid id)
    {
        if (!RestoreEnabled)
            return new DesktopCommandResult("İlk hâline dön şu anda kapalı.", false);
        try
        {
        return _history.RestoreFirst(id, pairs =>
        {
            // An entry that learned nothing restores its text without touching the store.
            if (pairs.Count == 0) return true;
            if (_controller is not IAtomicPersonalTermSettingsController atomic || atomic.RequiresStoreRecovery)
                return false;
            var snap = atomic.Snapshot;
            // RecentDictationHistory persists the restored raw text first. This compensation must
            // then reverse only still-untouched current variants; a freshly typed correction wins.
            var terms = snap.Terms.Select(t => t with { Variants = t.Variants
                .Where(v => !pairs.Any(p => p.Id == t.Id && p.Canonical == t.Canonical
                    && p.Variant == v && PersonalTermEdits.IsLearned(t))).ToArray() })
                .Where(t => t.Variants.Count > 0).ToArray();
            var exchange = atomic.CompareExchange(snap, snap with { Terms = terms });
            if (!exchange.Matched || exchange.Status != PersonalTermSaveStatus.Saved)
                return false;
            // Recording each pair as deleted runs only after the store swap is saved, which keeps
            // ProposeTerm from re-offering an unlearned pair while deleted relearning is off.
            foreach (var p in pairs) try { _memory?.Delete(p.Variant, p.Canonical); }
                catch (Exception error) when (!AudioEndpointExceptionPolicy.IsCritical(error)) { }
            return true;
        }) ? new DesktopCommandResult("İlk hâline döndü.", true) : new DesktopCommandResult("İlk hâline dönülemedi; kayıt korunuyor.", false);
        }
        catch (Exception error) when (!AudioEndpointExceptionPolicy.IsCritical(error))
        { return new DesktopCommandResult("İlk hâline dönülemedi; kayıt korunuyor.", false); }
    }
}

/// <summary>Visible-only question. No hidden text or history reclassification is included.</summary>
internal sealed record HistoryQuestion(string Caption, string Message, string Accept, string? AlsoJournal = null);

/// <summary>Explicit button answer; an absent safe term always resolves to false.</summary>
internal readonly record struct HistoryAnswer(bool Yes, bool AlsoJournal = false);

/// <summary>Only the visible removed text and the global failure/count command message.</summary>
internal sealed record HistoryRemoval(string Message, RemovedDictation Removed);
