/*
 * Holds a personal term's spellings and case policy, and a dictionary pass's output text with the
 * applied term ids.
 */
namespace GalvaRa.Core;

public sealed record PersonalTermDefinition(
    string Id,
    string Canonical,
    IReadOnlyList<string> Variants,
    PersonalTermCasePolicy CasePolicy);

public sealed record PersonalTermDictionaryResult(string Text, IReadOnlyList<string> AppliedTermIds);
