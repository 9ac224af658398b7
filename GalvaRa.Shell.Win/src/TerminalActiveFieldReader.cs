/*
 * Reads the identity of the focused terminal text field for a target window and process through
 * INativeTerminalFieldSource. The identity is accepted only if every step finishes within 150 ms.
 * Read first checks that the target is current, reads the candidate and requires a collapsed
 * selection. It then reads the candidate and selection again and checks the target once more, so a
 * field that changes during the read is rejected. LastObservation records the last stage reached
 * and the outcome, which stays Rejected unless the budget, an exception or acceptance sets it.
 */
namespace GalvaRa.Shell.Win;

internal sealed class TerminalActiveFieldReader
{
    private static readonly TimeSpan AcceptanceBudget = TimeSpan.FromMilliseconds(150);
    private INativeTerminalFieldSource source;
    private readonly TimeProvider _clock;

    public TerminalActiveFieldReader(INativeTerminalFieldSource source, TimeProvider? clock = null)
    {
        this.source = source;
        _clock = clock ?? TimeProvider.System;
    }

    /// <summary>
    /// Reflects the most recent Read call. It is written at the start, and again in finally for
    /// calls that pass the initial target check.
    /// </summary>
    internal NativeActiveFieldReadObservation LastObservation { get; private set; }

    internal NativeFocusIdentity? Read(NativeActiveFieldTarget target)
    {
        // stage advances as steps pass, so a failure reports where it stopped.
        var stage = NativeActiveFieldReadStage.Target;
        var outcome = NativeActiveFieldReadOutcome.Rejected;
        LastObservation = new NativeActiveFieldReadObservation(stage, outcome);
        if (target.WindowHandle == 0 || target.ProcessId <= 0 || target.ProcessCreationTicks <= 0)
        {
            return null;
        }
        try
        {
            // Elapsed provider time is the same bounded budget that acceptance
            // enforces. Timestamp discontinuity and frequency zero fail closed.
            var started = _clock.GetTimestamp();
            var previous = started;
            // Called after every source call. A timestamp lower than the previous one, or a
            // non-positive frequency, counts as exceeding the budget instead of trusting the
            // elapsed time.
            bool WithinBudget()
            {
                var current = _clock.GetTimestamp();
                if (current < previous || _clock.TimestampFrequency <= 0)
                {
                    outcome = NativeActiveFieldReadOutcome.BudgetExceeded;
                    return false;
                }
                previous = current;
                if (_clock.GetElapsedTime(started, current) < AcceptanceBudget)
                {
                    return true;
                }
                outcome = NativeActiveFieldReadOutcome.BudgetExceeded;
                return false;
            }
            if (!WithinBudget() || !source.IsCurrentTarget(target) || !WithinBudget())
            {
                return null;
            }
            stage = NativeActiveFieldReadStage.FieldProperties;
            var candidate = source.ReadCandidate(target);
            if (!WithinBudget() || !MatchesTarget(candidate, target))
            {
                return null;
            }
            stage = NativeActiveFieldReadStage.Selection;
            if (source.ReadSelection(candidate) != NativeSelectionState.Collapsed ||
                !WithinBudget())
            {
                return null;
            }
            stage = NativeActiveFieldReadStage.Recheck;
            // The second read must equal the first in every identity field, including copies of
            // the root, anchor and field runtime ids.
            var rechecked = source.ReadCandidate(target);
            if (!WithinBudget() || !MatchesTarget(rechecked, target) || !Same(candidate, rechecked))
            {
                return null;
            }
            if (source.ReadSelection(rechecked) != NativeSelectionState.Collapsed || !WithinBudget())
            {
                return null;
            }
            if (!source.IsCurrentTarget(target) || !WithinBudget())
            {
                return null;
            }
            // The identity uses the first candidate's copied ids, which Same has just shown equal
            // to the recheck's.
            var identity = new NativeFocusIdentity(target.WindowHandle, target.ProcessId,
                target.ProcessCreationTicks, candidate.CopyRootRuntimeId(), candidate.CopyAnchorRuntimeId(),
                candidate.CopyFieldRuntimeId(), NativeFocusKind.TerminalText);
            if (!identity.IsValid)
            {
                return null;
            }
            stage = NativeActiveFieldReadStage.Complete;
            outcome = NativeActiveFieldReadOutcome.Accepted;
            return identity;
        }
        catch (Exception exception) when (!IsCritical(exception))
        {
            // A non-critical provider failure ends the attempt with null; a critical one is
            // recorded below and rethrown.
            outcome = NativeActiveFieldReadOutcome.ProviderException;
            return null;
        }
        catch
        {
            outcome = NativeActiveFieldReadOutcome.CriticalProviderException;
            throw;
        }
        finally
        {
            LastObservation = new NativeActiveFieldReadObservation(stage, outcome);
        }
    }

    /// <summary>
    /// A candidate must be flagged CandidateOnly, be of kind TerminalText, and carry the target's
    /// window, process and creation ticks.
    /// </summary>
    private static bool MatchesTarget(TerminalFieldCandidate? candidate, NativeActiveFieldTarget target) =>
        candidate is not null && candidate.CandidateOnly && candidate.Kind == NativeFocusKind.TerminalText &&
        candidate.RootWindowHandle == target.WindowHandle &&
        candidate.ProcessId == target.ProcessId &&
        candidate.ProcessCreationTicks == target.ProcessCreationTicks;

    private static bool Same(TerminalFieldCandidate left, TerminalFieldCandidate right) =>
        left.RootWindowHandle == right.RootWindowHandle && left.ProcessId == right.ProcessId &&
        left.ProcessCreationTicks == right.ProcessCreationTicks &&
        left.CopyRootRuntimeId().AsSpan().SequenceEqual(right.CopyRootRuntimeId()) &&
        left.CopyAnchorRuntimeId().AsSpan().SequenceEqual(right.CopyAnchorRuntimeId()) &&
        left.CopyFieldRuntimeId().AsSpan().SequenceEqual(right.CopyFieldRuntimeId());

    /// <summary>
    /// Walks InnerException chains and every inner exception of an AggregateException, so a
    /// critical exception wrapped anywhere below also counts as critical.
    /// </summary>
    private static bool IsCritical(Exception exception) =>
        exception is OutOfMemoryException or StackOverflowException or AccessViolationException
            or AppDomainUnloadedException or BadImageFormatException or CannotUnloadAppDomainException ||
        (exception is AggregateException aggregate && aggregate.InnerExceptions.Any(IsCritical)) ||
        exception.InnerException is not null && IsCritical(exception.InnerException);
}
