/*
 * Decides whether the keyboard-focused element inside a target window is an acceptable text field
 * and, if so, returns its identity. Read confirms the target is current, gets the root and the
 * focused element, and hands that element to ReadIdentity, which checks its properties and walks
 * parent edges up to the root while recording the nearest document-type owner. The selection must
 * be collapsed; then the focused element is found and read again, and the second identity must
 * match the first. Every provider call is followed by a budget check against one clock, and the
 * stage reached and the outcome are stored in LastObservation.
 */
namespace GalvaRa.Shell.Win;

internal readonly record struct NativeActiveFieldReadObservation(
    NativeActiveFieldReadStage Stage,
    NativeActiveFieldReadOutcome Outcome);

internal sealed class NativeActiveFieldReader
{
    // A native parent edge is an external cycle candidate. Keep the work and
    // duplicate storage linear enough that a toolkit cannot make reading slow.
    private static readonly TimeSpan AcceptanceBudget = TimeSpan.FromMilliseconds(150);
    /// <summary>
    /// Caps the parent steps in one walk, and also the longest runtime id that CopyRuntimeId
    /// accepts.
    /// </summary>
    internal const int MaxParentEdgesPerProof = 64;
    /// <summary>
    /// With a cap of 64 this is 64 * 2 + 3 = 131.
    /// </summary>
    internal const int MaxWrappedElementsPerRead = MaxParentEdgesPerProof * 2 + 3;

    private const int EditControlTypeId = 50004;
    private const int ImageControlTypeId = 50006;
    private const int DocumentControlTypeId = 50030;

    private INativeActiveFieldSource source;
    private readonly TimeProvider _clock;
    /// <summary>
    /// When false, image-type elements are never accepted, even if the source offers the word
    /// capability.
    /// </summary>
    private bool wordProbeAccepted;

    public NativeActiveFieldReader(
        INativeActiveFieldSource source,
        TimeProvider? clock = null,
        bool wordProbeAccepted = false)
    {
        this.source = source;
        this.wordProbeAccepted = wordProbeAccepted;
        _clock = clock ?? TimeProvider.System;
    }

    /// <summary>
    /// Set at the start of each Read and again in its finally block, so it describes the latest
    /// call, including one that threw.
    /// </summary>
    internal NativeActiveFieldReadObservation LastObservation { get; private set; }

    internal NativeFocusIdentity? Read(NativeActiveFieldTarget target)
    {
        var stage = NativeActiveFieldReadStage.Target;
        var outcome = NativeActiveFieldReadOutcome.Rejected;
        long started = 0;
        long previous = 0;
        LastObservation = new(stage, outcome);

        // Fails if the clock goes backwards or reports a non-positive frequency; otherwise
        // compares the time elapsed since started with the budget, strictly, so 149 ms passes and
        // 150 ms fails. Each failure sets outcome to BudgetExceeded, which the finally block
        // records.
        bool WithinBudget()
        {
            long observed = _clock.GetTimestamp();
            if (observed < previous || _clock.TimestampFrequency <= 0)
            {
                outcome = NativeActiveFieldReadOutcome.BudgetExceeded;
                return false;
            }

            previous = observed;
            bool within = _clock.GetElapsedTime(started, observed)
                < AcceptanceBudget;
            if (!within)
            {
                outcome = NativeActiveFieldReadOutcome.BudgetExceeded;
            }

            return within;
        }

        // An invalid target returns before the clock starts, leaving LastObservation at Target and
        // Rejected from above.
        if (target.WindowHandle == 0 || target.ProcessId <= 0
            || target.ProcessCreationTicks <= 0)
        {
            return null;
        }

        NativeFocusIdentity? identity = null;
        try
        {
            // started and previous are set together so the first check sees zero elapsed time and
            // no backwards step.
            started = _clock.GetTimestamp();
            previous = started;
            if (!WithinBudget()
                || !source.IsCurrentTarget(target)
                || !WithinBudget())
            {
                return null;
            }

            stage = NativeActiveFieldReadStage.Root;
            INativeActiveFieldElement? root = source.GetRoot(target);
            // The root must be in the target process and carry the target window handle itself.
            if (!WithinBudget()
                || root is null
                || root.ProcessId != target.ProcessId
                || root.NativeWindowHandle != target.WindowHandle)
            {
                return null;
            }

            // Copied once, then used in every parent walk to recognise the point where the walk
            // reaches this root.
            int[]? rootId = CopyRuntimeId(root);
            if (rootId is null || !WithinBudget())
            {
                return null;
            }

            stage = NativeActiveFieldReadStage.FocusedEdit;
            INativeActiveFieldElement? first = source.FindFocusedEdit(root);
            if (!WithinBudget())
            {
                return null;
            }

            // ReadIdentity may move stage forward to FieldProperties and then AncestorDocument.
            NativeFocusIdentity? candidate = ReadIdentity(
                first, target, rootId, WithinBudget, ref stage);
            if (candidate is null || !WithinBudget())
            {
                return null;
            }

            // Only a collapsed selection is accepted; any other state rejects.
            stage = NativeActiveFieldReadStage.Selection;
            if (source.ReadSelection(first) != NativeSelectionState.Collapsed
                || !WithinBudget())
            {
                return null;
            }

            // The search is repeated so that a focus change between the two reads rejects;
            // ReadIdentity leaves stage at Recheck, so a second-pass failure reports Recheck.
            stage = NativeActiveFieldReadStage.Recheck;
            INativeActiveFieldElement? second = source.FindFocusedEdit(root);
            if (!WithinBudget())
            {
                return null;
            }

            NativeFocusIdentity? second_identity = ReadIdentity(
                second, target, rootId, WithinBudget, ref stage);
            // Both passes must yield matching identities before the first one can be accepted.
            if (!candidate.Matches(second_identity) || !WithinBudget())
            {
                return null;
            }

            if (source.ReadSelection(second) != NativeSelectionState.Collapsed
                || !WithinBudget())
            {
                return null;
            }

            // A final target check rejects if the target is no longer current after the elements
            // were read.
            if (!source.IsCurrentTarget(target) || !WithinBudget())
            {
                return null;
            }

            stage = NativeActiveFieldReadStage.Complete;
            outcome = NativeActiveFieldReadOutcome.Accepted;
            identity = candidate;
        }
        catch (Exception exception) when (!IsCritical(exception))
        {
            outcome = NativeActiveFieldReadOutcome.ProviderException;
        }
        catch
        {
            outcome = NativeActiveFieldReadOutcome.CriticalProviderException;
            throw;
        }
        finally
        {
            LastObservation = new(stage, outcome);
        }

        return identity;
    }

    private NativeFocusIdentity? ReadIdentity(
        INativeActiveFieldElement? field,
        NativeActiveFieldTarget target,
        int[] rootId,
        Func<bool> withinBudget,
        ref NativeActiveFieldReadStage stage)
    {
        if (field is null)
        {
            return null;
        }

        // During Recheck the stage is left unchanged.
        if (stage != NativeActiveFieldReadStage.Recheck)
        {
            stage = NativeActiveFieldReadStage.FieldProperties;
        }
        if (field.ProcessId != target.ProcessId)
        {
            return null;
        }

        int? controlType = field.ControlType;
        bool document_control = controlType == DocumentControlTypeId;
        // Image-type elements count only when the probe flag is set and the source implements the
        // word capability interface.
        bool word_text_image = controlType == ImageControlTypeId
            && wordProbeAccepted
            && source is INativeWordTextImageCapabilitySource;
        if (controlType != EditControlTypeId && !document_control
            && !word_text_image)
        {
            return null;
        }

        // Each nullable flag must be definitely true or false, so an unknown value rejects.
        // Read-only is checked here only for edit-type fields; for document and image fields it is
        // checked once the walk reaches the root.
        if (field.HasKeyboardFocus is not true
            || field.IsPassword != false
            || field.IsEnabled is not true
            || (!document_control && !word_text_image
                && field.IsReadOnly != false))
        {
            return null;
        }

        int[]? runtimeId = CopyRuntimeId(field);
        long? window = field.NativeWindowHandle;
        if (runtimeId is null || !IsOwnedWindow(window, target, withinBudget))
        {
            return null;
        }

        // path holds every runtime id seen so far. ownerId starts as the field itself when the
        // field is a document; otherwise it becomes the first document-type ancestor met below the
        // root.
        var path = new List<int[]> { runtimeId };
        int[]? ownerId = document_control ? runtimeId : null;
        INativeActiveFieldElement? current = field;
        if (stage != NativeActiveFieldReadStage.Recheck)
        {
            stage = NativeActiveFieldReadStage.AncestorDocument;
        }
        // Each iteration follows one parent edge; after 64 edges without reaching the root, the
        // walk returns null.
        for (int parentEdgeCount = 1;
            parentEdgeCount <= MaxParentEdgesPerProof;
            parentEdgeCount++)
        {
            if (!withinBudget())
            {
                return null;
            }
            current = source.GetParent(current);
            if (!withinBudget() || current is null
                || current.ProcessId != target.ProcessId)
            {
                return null;
            }

            int[]? parentId = CopyRuntimeId(current);
            long? parentWindow = current.NativeWindowHandle;
            if (parentId is null || !IsOwnedWindow(
                parentWindow, target, withinBudget))
            {
                return null;
            }

            // A repeated runtime id means the parent chain loops back; this linear scan stays
            // bounded by the edge cap.
            if (path.Any(id => id.AsSpan().SequenceEqual(parentId)))
            {
                return null;
            }

            path.Add(parentId);
            int? parentType = current.ControlType;
            if (parentType is null || !withinBudget())
            {
                return null;
            }

            if (parentType == DocumentControlTypeId && ownerId is null)
            {
                ownerId = parentId;
            }

            // Accepts only when the root is reached, the root element reports the target window
            // handle, and an owner document was found. For example, edit, then document, then root
            // gives the document as owner.
            bool at_root = parentId.AsSpan().SequenceEqual(rootId);
            if (at_root
                && parentWindow == target.WindowHandle
                && ownerId is not null)
            {
                // For document and image fields, read-only is read only at this point.
                if ((document_control || word_text_image)
                    && (!withinBudget() || field.IsReadOnly != false
                        || !withinBudget()))
                {
                    return null;
                }

                if (word_text_image && (!withinBudget()
                    || ((INativeWordTextImageCapabilitySource)source)
                        .WordSelectionEnclosesField(field) is not true
                    || !withinBudget()))
                {
                    return null;
                }

                return new(
                    target.WindowHandle,
                    target.ProcessId,
                    target.ProcessCreationTicks,
                    rootId,
                    ownerId,
                    runtimeId,
                    word_text_image
                        ? NativeFocusKind.WordTextImage
                        : NativeFocusKind.SafeEdit);
            }

            // Reaching the root without an owner, or reaching the target window at an element that
            // is not the root, rejects instead of walking further.
            if (at_root || parentWindow == target.WindowHandle)
            {
                return null;
            }
        }

        return null;
    }

    /// <summary>
    /// Returns a cloned array; a null or empty id, or one longer than 64 entries, gives null.
    /// </summary>
    private static int[]? CopyRuntimeId(INativeActiveFieldElement element)
    {
        int[]? value = element.RuntimeId;
        return value is null || value.Length is <= 0
            or > MaxParentEdgesPerProof
            ? null
            : (int[])value.Clone();
    }

    /// <summary>
    /// A null or zero handle counts as owned, as does the target handle; any other handle is
    /// checked with the source, and a budget check follows that call.
    /// </summary>
    private bool IsOwnedWindow(
        long? windowHandle,
        NativeActiveFieldTarget target,
        Func<bool> withinBudget)
    {
        if (!withinBudget())
        {
            return false;
        }

        return windowHandle is null or 0
            || windowHandle == target.WindowHandle
            || (source.IsWindowWithinTarget(windowHandle.Value, target)
                && withinBudget());
    }

    /// <summary>
    /// Checks inner exceptions and aggregate members recursively, so a critical exception wrapped
    /// in another one is still rethrown.
    /// </summary>
    private static bool IsCritical(Exception exception) =>
        exception is OutOfMemoryException or StackOverflowException
        or AccessViolationException or AppDomainUnloadedException
        or BadImageFormatException or CannotUnloadAppDomainException
        || exception is AggregateException aggregate
            && aggregate.InnerExceptions.Any(IsCritical)
        || exception.InnerException is not null
        && IsCritical(exception.InnerException);
}
