/*
 * Builds a user-supplied term dictionary into a LiteralDictionaryTransform and applies it to text.
 * Create checks every variant with MeaningPreservationGate and rejects the whole set if a variant
 * could alter a meaning-critical token. The accepted entries are serialized to a schema-1 JSON
 * document, which LiteralDictionaryTransform.FromJson reads back. Apply returns the input
 * unchanged when the dictionary is disabled or was built from no terms.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;

namespace GalvaRa.Core;

public sealed class PersonalTermDictionary
{
    private readonly LiteralDictionaryTransform? _transform;
    private readonly bool _enabled;

    private PersonalTermDictionary(
        LiteralDictionaryTransform? transform,
        bool enabled)
    {
        _transform = transform;
        _enabled = enabled;
    }

    public static PersonalTermDictionary Create(
        IEnumerable<PersonalTermDefinition> terms,
        bool enabled = true)
    {
        ArgumentNullException.ThrowIfNull(terms);
        // The terms are enumerated once, so the empty check and the validation loop see the same
        // records.
        var records = terms.ToArray();
        // With no records there is no transform, so Apply passes text through even when enabled.
        if (records.Length == 0)
            return new PersonalTermDictionary(null, enabled);

        var entries = new List<DictionaryEntryDocument>(records.Length);
        foreach (var record in records)
        {
            // A single null record or null variant list fails the whole dictionary rather than
            // being skipped.
            if (record is null || record.Variants is null)
                throw new InvalidDataException("Personal term metadata is invalid.");
            var variants = record.Variants.ToArray();
            foreach (var variant in variants)
            {
                if (variant is null)
                    throw new InvalidDataException("Personal term metadata is invalid.");
                var outcome = MeaningPreservationGate.Evaluate(variant, record.Canonical);
                var changedToken = outcome.RiskCodes.Contains(
                    "PROTECTED_TERM_CHANGED",
                    StringComparer.Ordinal);
                var otherRisk = outcome.RiskCodes.Any(
                    code => !string.Equals(
                        code,
                        "PROTECTED_TERM_CHANGED",
                        StringComparison.Ordinal));
                var variantHasProtectedToken = changedToken &&
                    MeaningPreservationGate.ContainsProtectedTerm(variant);
                var canonicalLacksProtectedToken = changedToken &&
                    !MeaningPreservationGate.ContainsProtectedTerm(record.Canonical);
                // A variant passes when the gate reports no risk at all. It also passes when the
                // only risk is PROTECTED_TERM_CHANGED, the variant holds no protected term and the
                // canonical does.
                if (otherRisk || variantHasProtectedToken || canonicalLacksProtectedToken)
                    throw new InvalidDataException("Personal term changes a meaning-critical token.");
            }
            // CasePolicy is stored by its enum name, and ProperNounGuard is set to true for every
            // entry.
            entries.Add(new DictionaryEntryDocument(
                record.Id,
                record.Canonical,
                variants,
                record.CasePolicy.ToString(),
                true));
        }

        var document = new DictionaryDocument(1, entries);
        var json = JsonSerializer.Serialize(document);
        return new PersonalTermDictionary(
            LiteralDictionaryTransform.FromJson(json),
            enabled);
    }

    public PersonalTermDictionaryResult Apply(string input)
    {
        ArgumentNullException.ThrowIfNull(input);
        if (!_enabled || _transform is null)
            return new PersonalTermDictionaryResult(input, Array.Empty<string>());
        var result = _transform.Apply(input);
        return new PersonalTermDictionaryResult(result.Text, result.AppliedRuleIds);
    }

    private sealed record DictionaryDocument(
        int SchemaVersion,
        IReadOnlyList<DictionaryEntryDocument> Entries);

    private sealed record DictionaryEntryDocument(
        string Id,
        string Canonical,
        IReadOnlyList<string> Variants,
        string CasePolicy,
        bool ProperNounGuard);
}
