/*
 * Learns a personal term from a user's edit to correction text and commits it to the personal-term
 * store through an optimistic compare-exchange, keeping a single undo step. Propose accepts only
 * before/after pairs that differ solely in Text, and turns a one-variant suggestion into a
 * proposal. Save derives that proposal again, checks that the target still shows the edited text,
 * then swaps the snapshot it read for an extended copy. The UndoPair it records holds both
 * snapshots, so CanUndo and Undo act only while the live snapshot still equals the one Save wrote.
 */
namespace GalvaRa.Shell.Win;

using GalvaRa.Core;
using GalvaRa.Text;

/// <summary>
/// Daily-use term learning over the same committed snapshot and conditional
/// comparison as Settings.
/// </summary>
internal sealed class DailyTermLearning
{
    private readonly IAtomicPersonalTermSettingsController _controller;
    private readonly ICorrectionTextTarget _target;
    private UndoPair? _undo;

    public DailyTermLearning(
        IAtomicPersonalTermSettingsController controller,
        ICorrectionTextTarget target)
    {
        _controller = controller;
        _target = target;
    }

    internal static DailyTermProposal? Propose(
        DailyCorrectionText before,
        DailyCorrectionText after)
    {
        // The with-expression copies before with after's Text; if any other record member differs,
        // the edit is not purely textual and nothing is proposed.
        if (before with { Text = after.Text } != after)
        {
            return null;
        }

        PersonalTermDefinition? suggestion = CorrectionTermLearning.Suggest(
            before.Text,
            after.Text);
        // Single requires the suggestion to carry exactly one variant, otherwise it throws; Save
        // turns such an exception into Failed.
        return suggestion is null
            ? null
            : new DailyTermProposal(before, after, suggestion.Variants.Single(), suggestion.Canonical);
    }

    internal bool CanUndo
    {
        get
        {
            try
            {
                // Undo is offered only while the store needs no recovery and still holds exactly
                // the snapshot Save committed, so any later write to the store hides it;
                // non-critical exceptions read as false.
                return _undo is not null
                    && !_controller.RequiresStoreRecovery
                    && PersonalTermSnapshots.Equal(_controller.Snapshot, _undo.After);
            }
            catch (Exception exception) when (!AudioEndpointExceptionPolicy.IsCritical(exception))
            {
                return false;
            }
        }
    }

    internal string? UndoDescription => CanUndo ? _undo!.Description : null;

    internal DailyTermChangeStatus Save(DailyTermProposal proposal)
    {
        try
        {
            // Rebuilding the proposal from its own texts and comparing by record equality rejects
            // any proposal whose variant or canonical does not match what Propose would produce.
            if (proposal is null || Propose(proposal.Before, proposal.After) != proposal)
            {
                return DailyTermChangeStatus.Rejected;
            }
            // If the target no longer shows the edited text, the user has changed it since, so the
            // save is treated as a conflict.
            if (_target.Read() != proposal.After)
            {
                return DailyTermChangeStatus.Conflict;
            }
            PersonalTermStoreSnapshot before = _controller.Snapshot;
            if (!before.Enabled || _controller.RequiresStoreRecovery)
            {
                return DailyTermChangeStatus.Unavailable;
            }
            // Working on a copy leaves the read snapshot intact, which both the compare-exchange
            // and the undo pair need.
            List<PersonalTermDefinition> terms = [.. before.Terms];
            int index = terms.FindIndex(term => string.Equals(
                term.Canonical,
                proposal.Canonical,
                StringComparison.Ordinal));
            if (index >= 0)
            {
                PersonalTermDefinition term = terms[index];
                // Example: with canonical "Ankara" holding variant "ankra", proposing "ankra"
                // gives AlreadyPresent, while "Ankra" differs ordinally and is appended.
                if (term.Variants.Contains(proposal.Variant, StringComparer.Ordinal))
                {
                    return DailyTermChangeStatus.AlreadyPresent;
                }
                terms[index] = term with
                {
                    Variants = term.Variants.Append(proposal.Variant).ToArray()
                };
            }
            else
            {
                // The new term id is "LEARNED-" followed by the 32 upper-case hex digits of a
                // fresh GUID.
                terms.Add(new PersonalTermDefinition(
                    "LEARNED-" + Guid.NewGuid().ToString("N").ToUpperInvariant(),
                    proposal.Canonical,
                    [proposal.Variant],
                    PersonalTermCasePolicy.CaseInsensitive));
            }
            // The result is discarded; any exception it raises ends in Failed before the store is
            // touched.
            PersonalTermDictionary.Create(terms, true);
            PersonalTermStoreSnapshot after = new(true, terms.ToArray());
            // The exchange is made against the snapshot read above; Matched is false when another
            // writer changed the store in between.
            PersonalTermExchangeResult exchange = _controller.CompareExchange(before, after);
            if (!exchange.Matched)
            {
                return DailyTermChangeStatus.Conflict;
            }
            if (exchange.Status != PersonalTermCommitStatus.Committed)
            {
                return DailyTermChangeStatus.Failed;
            }
            // Each successful save replaces the previous undo pair, so only the latest save can be
            // undone.
            _undo = new UndoPair(
                before,
                after,
                proposal.Variant + " → " + proposal.Canonical);
            return DailyTermChangeStatus.Saved;
        }
        catch (Exception exception) when (!AudioEndpointExceptionPolicy.IsCritical(exception))
        {
            return DailyTermChangeStatus.Failed;
        }
    }

    internal DailyTermChangeStatus Undo()
    {
        UndoPair? pair = _undo;
        if (pair is null)
        {
            return DailyTermChangeStatus.Rejected;
        }
        try
        {
            if (_controller.RequiresStoreRecovery)
            {
                return DailyTermChangeStatus.Unavailable;
            }
            // The reverse swap succeeds only if the store still holds the snapshot Save wrote.
            PersonalTermExchangeResult exchange = _controller.CompareExchange(pair.After, pair.Before);
            if (!exchange.Matched)
            {
                // A mismatch drops the pair because it can never apply again, whereas a failed
                // commit keeps it so Undo can be retried.
                _undo = null;
                return DailyTermChangeStatus.Conflict;
            }
            if (exchange.Status != PersonalTermCommitStatus.Committed)
            {
                return DailyTermChangeStatus.Failed;
            }
            _undo = null;
            return DailyTermChangeStatus.Saved;
        }
        catch (Exception exception) when (!AudioEndpointExceptionPolicy.IsCritical(exception))
        {
            return DailyTermChangeStatus.Failed;
        }
    }

    private sealed record UndoPair(
        PersonalTermStoreSnapshot Before,
        PersonalTermStoreSnapshot After,
        string Description);
}

internal static class PersonalTermSnapshots
{
    /// <summary>
    /// Terms are compared pairwise in order, so the same terms in a different order count as
    /// unequal.
    /// </summary>
    internal static bool Equal(
        PersonalTermStoreSnapshot left,
        PersonalTermStoreSnapshot right) =>
        left.Enabled == right.Enabled
        && left.Terms.Count == right.Terms.Count
        && left.Terms.Zip(right.Terms).All(pair =>
            pair.First.Id == pair.Second.Id
            && pair.First.Canonical == pair.Second.Canonical
            && pair.First.CasePolicy == pair.Second.CasePolicy
            && pair.First.Variants.SequenceEqual(
                pair.Second.Variants,
                StringComparer.Ordinal));
}
