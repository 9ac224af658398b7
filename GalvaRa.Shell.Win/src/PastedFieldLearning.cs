/*
 * After text is pasted into the foreground control, watches that control for a fixed window to see
 * whether the user edits the pasted region, and turns a one-term correction into a learned
 * variant-to-canonical pair. Watch runs one background watch at a time under _gate. WatchAsync
 * first locates the pasted text in the field with a few retries, then polls the field and tracks
 * whatever lies between the unchanged prefix and suffix. At the end it checks the switch, the
 * memory and the pronunciation gate before calling Save. Every path ends in a PastedFieldResult
 * handed to the report callback.
 */
using System.Threading;

namespace GalvaRa.Shell.Win;

internal sealed class PastedFieldLearning : IDisposable
{
    /// <summary>
    /// With the 500 ms Poll this allows at most 60 polls after the paste is found.
    /// </summary>
    internal static readonly TimeSpan Window = TimeSpan.FromSeconds(30);
    internal static readonly TimeSpan Poll = TimeSpan.FromMilliseconds(500);
    /// <summary>
    /// During the initial search, a longer field is reported as NotField. During polling, a longer
    /// text cannot be used as the region.
    /// </summary>
    private const int MaximumFieldLength = 100_000;
    private readonly IPastedFieldReader _reader;
    private readonly Func<bool> _enabled;
    private readonly Action<PastedFieldResult> _report;
    private readonly Func<TimeSpan, CancellationToken, Task> _delay;
    private readonly Func<ForegroundTarget, LearningTargetClass> _targetClass;
    private readonly TimeProvider _time;
    private readonly object _gate = new();
    private CancellationTokenSource? _current;
    private Task _running = Task.CompletedTask;
    private readonly CorrectionLearningMemory _memory;
    private readonly Func<ForegroundTarget, PastedFieldOutcome?> _safety;
    private readonly bool _terminalLearning;

    internal PastedFieldLearning(
        IPastedFieldReader reader,
        Func<bool> enabled,
        Action<PastedFieldResult> report,
        Func<TimeSpan, CancellationToken, Task>? delay = null,
        Func<ForegroundTarget, LearningTargetClass>? targetClass = null,
        TimeProvider? timeProvider = null,
        CorrectionLearningMemory? memory = null,
        Func<ForegroundTarget, PastedFieldOutcome?>? safety = null,
        bool? terminalLearning = null,
        bool bKapisi = true)
    {
        _reader = reader;
        _enabled = enabled;
        _report = report;
        _delay = delay ?? Task.Delay;
        _targetClass = targetClass ?? LearningTargetClassifier.Read;
        _time = timeProvider ?? TimeProvider.System;
        _memory = memory ?? new(time: _time);
        // By default the safety check refuses no target.
        _safety = safety ?? (_ => null);
        _terminalLearning = terminalLearning ?? UiaPastedFieldReader.TerminalLearning;
        _bKapisi = bKapisi;
        // Starts with no personal terms; SetPersonalTerms replaces this gate later.
        _pronunciationGate = HistoryPronunciationComposition.Create(null);
    }

    private readonly bool _bKapisi;
    private OkunusKapisi _pronunciationGate;
    internal void SetPersonalTerms(IPersonalTermSettingsController terms)
        => _pronunciationGate = HistoryPronunciationComposition.Create(terms);

    /// <summary>
    /// While this is null, every watch ends as Off.
    /// </summary>
    internal Func<string, string, bool>? Save { get; set; }
    /// <summary>
    /// Returns true when memory removed the pair. Otherwise it reports learningPaused if memory is
    /// paused, so a pause is reported rather than passing silently.
    /// </summary>
    internal bool Deleted(string variant, string canonical)
    {
        if (_memory.Delete(variant, canonical))
            return true;
        if (_memory.LearningPaused)
            Report(new(PastedFieldOutcome.learningPaused, LearningTargetClass.other, EndReason: LearningEndReason.refused));
        return false;
    }
    /// <summary>
    /// While learning is paused, every pair counts as deleted.
    /// </summary>
    internal bool IsDeleted(string variant, string canonical)
        => _memory.LearningPaused || _memory.IsDeleted(variant, canonical);

    internal Task Running { get { lock (_gate) return _running; } }

    internal void Watch(string pasted, ForegroundTarget target)
    {
        CancellationTokenSource stop;
        lock (_gate)
        {
            // A new watch always cancels the current one. If that run has not finished, the new
            // paste is refused as busy rather than queued.
            _current?.Cancel();
            if (!_running.IsCompleted)
            {
                Report(new(PastedFieldOutcome.busy, LearningTargetClass.other, EndReason: LearningEndReason.refused));
                return;
            }
            stop = new();
            _current = stop;
            _running = Task.Run(async () =>
            {
                try
                {
                    var result = await WatchAsync(pasted, target, stop.Token).ConfigureAwait(false);
                    Report(result);
                }
                finally
                {
                    // Clears _current only if it still holds this run's source, then disposes that
                    // source; Watch and Finish cancel under the same lock.
                    lock (_gate)
                    {
                        if (ReferenceEquals(_current, stop))
                            _current = null;
                        stop.Dispose();
                    }
                }
            });
        }
    }

    /// <summary>
    /// Cancels the running watch without waiting for it to end; Running can be awaited for that.
    /// </summary>
    internal void Finish()
    {
        lock (_gate)
            _current?.Cancel();
    }

    public void Dispose() => Finish();

    private void Report(PastedFieldResult result)
    {
        // A throwing report callback cannot fault the background task unless the exception is
        // critical.
        try { _report(result); }
        catch (Exception exception) when (!AudioEndpointExceptionPolicy.IsCritical(exception)) { }
    }

    private async Task<PastedFieldResult> WatchAsync(
        string pasted,
        ForegroundTarget target,
        CancellationToken stop)
    {
        // Starts as a refused NotField result, so a failure before classification still reports
        // something; every return refines this value.
        var result = new PastedFieldResult(
            PastedFieldOutcome.NotField,
            LearningTargetClass.other,
            EndReason: LearningEndReason.refused);
        IPastedField? field = null;
        try
        {
            result = result with { TargetClass = _targetClass(target) };
            // The checks run in order: switch and Save, console without terminal learning, paused
            // memory, then an already cancelled watch.
            if (!_enabled() || Save is null)
                return result with { Outcome = PastedFieldOutcome.Off };
            if (result.TargetClass == LearningTargetClass.console && !_terminalLearning)
                return result with { Outcome = PastedFieldOutcome.Off };
            if (_memory.LearningPaused)
                return result with { Outcome = PastedFieldOutcome.learningPaused };
            if (stop.IsCancellationRequested)
                return result with { Outcome = PastedFieldOutcome.NoChange, EndReason = LearningEndReason.newDictation };
            pasted = pasted.Trim();
            if (pasted.Length == 0)
                return result with { Outcome = PastedFieldOutcome.NotFound, Matches = LearningMatches.Zero };
            if (_safety(target) is { } preOpenRefusal)
                return result with { Outcome = preOpenRefusal };
            // Readers that accept the pasted text receive it so they can locate it themselves.
            var localReader = _reader as IPastedTextFieldReader;
            field = localReader is not null
                ? localReader.Open(target, pasted, out var openRefusal)
                : _reader.Open(target, out openRefusal);
            if (field is null)
                return result with { Outcome = openRefusal };
            var text = string.Empty;
            var first = -1;
            // These are offsets from the first attempt, not gaps, because the wait is the offset
            // minus the elapsed time. For example, if 200 ms have passed, the 150 ms attempt does
            // not wait and the 400 ms attempt waits about 200 ms.
            var delays = new[] { 0, 150, 400, 1000 };
            var start = _time.GetTimestamp();
            for (var attempt = 0; attempt < delays.Length; attempt++)
            {
                var wait = TimeSpan.FromMilliseconds(delays[attempt]) - _time.GetElapsedTime(start);
                try
                {
                    stop.ThrowIfCancellationRequested();
                    if (wait > TimeSpan.Zero)
                        await _delay(wait, stop).ConfigureAwait(false);
                    stop.ThrowIfCancellationRequested();
                }
                catch (OperationCanceledException) when (stop.IsCancellationRequested)
                {
                    return result with
                    {
                        Outcome = PastedFieldOutcome.NoChange,
                        Matches = null,
                        EndReason = LearningEndReason.newDictation
                    };
                }
                if (!_enabled())
                    return result with { Outcome = PastedFieldOutcome.Off };
                if (_safety(target) is { } refusal)
                    return result with { Outcome = refusal };
                var snapshot = field.Read();
                if (snapshot is null || snapshot.Length > MaximumFieldLength)
                    return result with { Outcome = PastedFieldOutcome.NotField, Matches = null };
                // The paste must appear exactly once. Two occurrences make the region ambiguous,
                // so the search goes on.
                first = snapshot.IndexOf(pasted, StringComparison.Ordinal);
                // The search restarts at first + 1, so overlaps count: "aa" in "aaa" matches at 0
                // and 1.
                var second = first >= 0 && snapshot.IndexOf(pasted, first + 1, StringComparison.Ordinal) >= 0;
                if (first >= 0 && !second)
                {
                    text = snapshot;
                    result = result with { FoundAt = attempt, Matches = null };
                    break;
                }
                result = result with { Matches = second ? LearningMatches.Multiple : LearningMatches.Zero };
            }
            // FoundAt stays null when no attempt found a single occurrence.
            if (result.FoundAt is null)
                return result with { Outcome = PastedFieldOutcome.NotFound, EndReason = LearningEndReason.notFound };

            var observedAt = _time.GetTimestamp();
            // The text around the paste is kept, so later reads can cut out whatever now sits
            // between the two parts.
            var prefix = text[..first];
            var suffix = text[(first + pasted.Length)..];
            var candidate = pasted;
            var changed = false;
            var end = LearningEndReason.timeout;
            // The loop is bounded both by count and by elapsed time since the paste was found,
            // because a delay can run longer than asked.
            for (var tick = 0; tick < (int)(Window / Poll) && !stop.IsCancellationRequested; tick++)
            {
                var remaining = Window - _time.GetElapsedTime(observedAt);
                if (remaining <= TimeSpan.Zero)
                    break;
                try
                {
                    // The last wait is shortened to whatever remains of the window.
                    await _delay(remaining < Poll ? remaining : Poll, stop).ConfigureAwait(false);
                }
                catch (OperationCanceledException) when (stop.IsCancellationRequested) { break; }
                if (stop.IsCancellationRequested || _time.GetElapsedTime(observedAt) > Window)
                    break;
                if (!_enabled())
                    return result with { Outcome = PastedFieldOutcome.Off };
                if (_safety(target) is { } refusal)
                    return result with { Outcome = refusal };
                string? now;
                // Losing the caret ends polling with regionLost but keeps any edit seen so far.
                try { now = field.Read(); }
                catch (LearningReadRefused refused) when (refused.Outcome == PastedFieldOutcome.NoCaret)
                {
                    end = LearningEndReason.regionLost;
                    break;
                }
                if (now is null)
                {
                    end = field is TerminalLearningField
                        ? LearningEndReason.startupTimeout : LearningEndReason.controlLost;
                    break;
                }
                // An emptied field is taken as submitted, and the last candidate is kept.
                if (string.IsNullOrWhiteSpace(now))
                {
                    end = LearningEndReason.submitted;
                    break;
                }
                string edited;
                // This is the fast path, used when the prefix and suffix still frame the text. The
                // length check stops them from overlapping. For example, prefix "Hi ", suffix "!"
                // and now "Hi Jon!" give "Jon".
                if (now.Length <= MaximumFieldLength && now.Length >= prefix.Length + suffix.Length &&
                    now.StartsWith(prefix, StringComparison.Ordinal) &&
                    now.EndsWith(suffix, StringComparison.Ordinal))
                    edited = now[prefix.Length..(now.Length - suffix.Length)].Trim();
                else if (now.Length <= MaximumFieldLength && LearningRegionAlignment.TryFind(now, candidate, first, out var at, out var moved, out var ambiguous) &&
                    LearningRegionAlignment.Similar(pasted, moved))
                {
                    // The region was found again near its last start and is similar to the paste,
                    // so prefix, suffix and start move to the new spot for later polls.
                    edited = moved.Trim();
                    first = at;
                    prefix = now[..at];
                    suffix = now[(at + moved.Length)..];
                    if (ambiguous)
                        result = result with { Matches = LearningMatches.Multiple, Pick = LearningPick.nearest };
                }
                else
                {
                    end = LearningEndReason.regionLost;
                    // Losing the region after an edit keeps that edit for learning; losing it
                    // before any edit ends as RegionLost.
                    if (changed)
                        break;
                    return result with { Outcome = PastedFieldOutcome.RegionLost, EndReason = end };
                }
                if (edited.Length == 0) { end = LearningEndReason.submitted; break; }
                candidate = edited;
                // changed follows only the latest read, so editing back to the pasted text clears
                // it.
                changed = candidate != pasted;
            }
            // Cancellation overrides whatever end reason the loop set.
            if (stop.IsCancellationRequested)
                end = LearningEndReason.newDictation;
            result = result with { EndReason = end };
            // Only the final candidate counts, so edits that returned to the pasted text learn
            // nothing.
            if (candidate == pasted)
                return result with { Outcome = PastedFieldOutcome.NoChange, EndReason = end };
            result = result with
            {
                ChangedWords = CorrectionTermLearning.ChangedWordCount(pasted, candidate)
            };
            var term = CorrectionTermLearning.Suggest(pasted, candidate, out var rejected);
            if (term is null)
                return result with { Outcome = PastedFieldOutcome.NotTerm, Rejected = rejected };
            // Single requires the suggested term to carry exactly one variant.
            var variant = term.Variants.Single();
            var canonical = term.Canonical;
            // A pair that differs only in letter case skips the seen check and is not consumed.
            var pairExists = string.Equals(variant, canonical, StringComparison.OrdinalIgnoreCase);
            // The switch and the pause are checked again, because the watch may have lasted the
            // whole window since the first check.
            if (!_enabled())
                return result with { Outcome = PastedFieldOutcome.Off };
            if (_memory.LearningPaused)
                return result with { Outcome = PastedFieldOutcome.learningPaused };
            if (_memory.IsDeleted(variant, canonical))
                return result with { Outcome = PastedFieldOutcome.Deleted };
            // A pair the memory has not seen reports SeenOnce. A seen pair is consumed here,
            // before the gate or Save can still fail.
            if (!pairExists && !_memory.Seen(variant, canonical))
                return result with { Outcome = PastedFieldOutcome.SeenOnce };
            if (!pairExists) _memory.Consume(variant, canonical);
            // When _bKapisi is set, the pair must also pass _pronunciationGate.Gecer.
            if (_bKapisi && !_pronunciationGate.Gecer(variant, canonical))
                return result with { Outcome = PastedFieldOutcome.GateFailed };
            return result with
            {
                Outcome = Save?.Invoke(variant, canonical) == true ? PastedFieldOutcome.Learned : PastedFieldOutcome.Failed
            };
        }
        catch (LearningReadRefused refused)
        {
            // Refusals thrown by the reader report its own outcome with the refused end reason.
            return result with
            {
                Outcome = refused.Outcome,
                Matches = null,
                EndReason = LearningEndReason.refused
            };
        }
        catch (Exception exception) when (!AudioEndpointExceptionPolicy.IsCritical(exception))
        {
            return result with
            {
                Outcome = PastedFieldOutcome.Failed,
                Matches = null,
                EndReason = LearningEndReason.failed
            };
        }
        finally
        {
            // The field is always disposed, and a failing dispose never replaces the result.
            try { field?.Dispose(); }
            catch (Exception exception) when (!AudioEndpointExceptionPolicy.IsCritical(exception)) { }
        }
    }

}
