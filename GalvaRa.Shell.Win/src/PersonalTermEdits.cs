/*
 * Builds and edits the personal term list as copies. Each Try method copies the incoming list into
 * `result` and checks the input before changing anything. It returns a Turkish message with the
 * copy left equal to the input, or null with the edited copy. Display rows get an id made of the
 * term id, a separator character and one variant; `Removed`, `TryRemove` and `TryRestore` split
 * that id back apart. `Removed` records what `TryRestore` needs to put a variant back where it
 * was. Learned terms are recognised by an id prefix and are kept apart from user-typed terms when
 * merging.
 */
using GalvaRa.Core;

namespace GalvaRa.Shell.Win;

/// <summary>
/// Snapshot of one removed variant row: the whole term as it was, the variant, the term's list
/// position and the variant's position. VariantIndex defaults to int.MaxValue, which `TryRestore`
/// clamps to the end of the variant list.
/// </summary>
internal sealed record RemovedTerm(string RowId, PersonalTermDefinition Term, string Variant, int Index, int VariantIndex = int.MaxValue);

internal static class PersonalTermEdits
{
    internal const int MaximumTermLength = 256;
    internal const int MaximumVariantsPerTerm = 32;
    /// <summary>
    /// Row ids are split at the first occurrence of this character, so everything after it is
    /// treated as the variant.
    /// </summary>
    private const char VariantSeparator = '\u001f';

    /// <summary>
    /// Produces one row per variant, not one per term. A term with three variants gives three rows
    /// sharing its canonical text, and a term with no variants gives none.
    /// </summary>
    internal static IReadOnlyList<DesktopTermRow> Rows(IReadOnlyList<PersonalTermDefinition> terms) =>
        terms.SelectMany(term => term.Variants.Select(variant => new DesktopTermRow(
                term.Id + VariantSeparator + variant,
                variant + "  →  " + term.Canonical + (IsLearned(term) ? "  · öğrenildi" : "")))).ToArray();
    /// <summary>
    /// Either prefix marks a term as learned; `MarkLearned` writes the longer one.
    /// </summary>
    internal static bool IsLearned(PersonalTermDefinition term) =>
        term.Id.StartsWith("SOLBETRO-LEARNED-", StringComparison.Ordinal) ||
        term.Id.StartsWith("LEARNED-", StringComparison.Ordinal);

    /// <summary>
    /// Moves an already-added variant into its own learned term. If the owning term's id is also in
    /// `before`, the variant is taken out of it and a new learned term is appended at the end.
    /// Otherwise the term is new in this edit and is replaced in place by the learned term holding
    /// just that variant.
    /// </summary>
    internal static void MarkLearned(List<PersonalTermDefinition> after, IReadOnlyList<PersonalTermDefinition> before, string variant)
    {
        var index = after.FindIndex(t => t.Variants.Contains(variant, StringComparer.Ordinal));
        // Does nothing if no term holds the variant (ordinal match, first hit wins) or if that
        // term is already learned.
        if (index < 0 || IsLearned(after[index])) return;
        var learned = after[index] with {
            Id = "SOLBETRO-LEARNED-" + Guid.NewGuid().ToString("N").ToUpperInvariant(),
            Variants = [variant]
        };
        if (before.Any(t => t.Id == after[index].Id))
        {
            after[index] = after[index] with { Variants = after[index].Variants.Where(v => v != variant).ToArray() };
            after.Add(learned);
        }
        else after[index] = learned;
    }

    /// <summary>
    /// Order of checks: trim both sides, reject empty, reject over 256 characters, and reject
    /// identical spellings. Then reject a variant that any term already holds, and merge or create
    /// the term. Next come the 32-variant cap and a dictionary build of the single proposed term.
    /// When `learning` is true, learned terms may also receive the new variant.
    /// </summary>
    internal static string? TryAdd(IReadOnlyList<PersonalTermDefinition> terms, string heard, string correct,
                                   out List<PersonalTermDefinition> result, bool learning = false)
    {
        result = terms.ToList();
        var variant = heard.Trim();
        var canonical = correct.Trim();
        if (variant.Length == 0 || canonical.Length == 0)
            return "İki kutuyu da doldur: solda programın yazdığı, sağda doğrusu.";
        if (variant.Length > MaximumTermLength || canonical.Length > MaximumTermLength)
            return "Kelime 256 karakterden kısa olmalı.";
        if (string.Equals(variant, canonical, StringComparison.Ordinal))
            return "İki yazım aynı. Solda programın yanlış yazdığı biçim olmalı.";
        foreach (var existing in terms)
        {
            // The presence check ignores case, so an existing "Foo" blocks adding "foo", whichever
            // canonical it would map to.
            if (!existing.Variants.Contains(variant, StringComparer.OrdinalIgnoreCase)) continue;
            return string.Equals(existing.Canonical, canonical, StringComparison.Ordinal)
                ? "Bu kelime zaten listende."
                : $"“{variant}” zaten “{existing.Canonical}” olarak düzeltiliyor. Önce o satırı sil.";
        }
        // Use the same case-sensitive cap key as `TryUpdateAsync`; an OrdinalIgnoreCase
        // match can mutate an unrelated all-caps acronym.
        var index = result.FindIndex(term => (learning || !IsLearned(term)) &&
                                             string.Equals(term.Canonical, canonical, StringComparison.Ordinal));
        // Example: a user term "GalvaRa" with [galvara] plus "galva ra" → "GalvaRa" gives one term
        // with two variants. If the only "GalvaRa" term is learned and `learning` is false, a new
        // Flexible user term is created instead.
        PersonalTermDefinition proposed = index >= 0
            ? result[index] with
            {
                Variants = result[index].Variants.Append(variant).ToArray()
            }
            : new($"SOLBETRO-USER-{Guid.NewGuid():N}".ToUpperInvariant(), canonical, [variant], PersonalTermCasePolicy.Flexible);
        // Checked after the append, so a term already at 32 rejects the 33rd variant.
        if (proposed.Variants.Count > MaximumVariantsPerTerm)
            return "Bu kelimeye en çok 32 yanlış yazım eklenebilir.";
        // Only the proposed term is built, not the whole list. Any non-critical exception becomes
        // the refusal message, while critical ones propagate.
        try { PersonalTermDictionary.Create([proposed]); }
        catch (Exception exception) when (!AudioEndpointExceptionPolicy.IsCritical(exception))
        {
            return "Bu düzeltme sayı, olumsuzluk ya da korunan bir kelimeyi riskli biçimde değiştiriyor; eklenmedi.";
        }
        // The list is changed only after every check has passed.
        if (index >= 0) result[index] = proposed;
        else result.Add(proposed);
        return null;
    }

    // Keep the row/term/variant snapshot together so remove and restore cannot drift.
    internal static RemovedTerm? Removed(IReadOnlyList<PersonalTermDefinition> terms, string id)
    {
        // Ids without the separator, which name a whole term, give null, so only variant rows can
        // be snapshotted.
        var separator = id.IndexOf(VariantSeparator);
        if (separator < 0) return null;
        var termId = id[..separator];
        var variant = id[(separator + 1)..];
        // Returns the first term with a matching id that holds the variant exactly. Its list
        // position `i` is what `TryRestore` later reinserts at.
        for (var i = 0; i < terms.Count; i++)
        {
            if (!string.Equals(terms[i].Id, termId, StringComparison.Ordinal)) continue;
            var variantIndex = terms[i].Variants.ToList().FindIndex(v => string.Equals(v, variant, StringComparison.Ordinal));
            if (variantIndex >= 0) return new(id, terms[i], variant, i, variantIndex);
        }
        return null;
    }

    // Restore only the removed variant. If the user repeated the same presentation,
    // the current active term remains the higher-precedence target.
    internal static string? TryRestore(IReadOnlyList<PersonalTermDefinition> terms, RemovedTerm removed,
                                       out List<PersonalTermDefinition> result)
    {
        result = terms.ToList();
        // If any term already holds the variant, ignoring case, nothing is restored. The same term
        // id means the row never left; a different id means it was added again in the meantime.
        foreach (var active in terms)
        {
            if (!active.Variants.Contains(removed.Variant, StringComparer.OrdinalIgnoreCase)) continue;
            return string.Equals(active.Id, removed.Term.Id, StringComparison.Ordinal)
                ? "Bu satır zaten listende."
                : "“" + removed.Variant + "” bu arada yeniden eklendi; geri alınmadı.";
        }
        // If a user's own fresh entry already uses the canonical word, merge the
        // restored variant into that live term instead of leaving two enabled rules
        // where either could win depending on list position.
        var index = result.FindIndex(term => string.Equals(term.Id, removed.Term.Id, StringComparison.Ordinal));
        // The fallback merge by canonical applies only when the removed term was a user term, and
        // it only targets user terms. A removed learned term whose id is gone gets recreated
        // instead.
        if (index < 0 && !IsLearned(removed.Term))
        {
            index = result.FindIndex(term => !IsLearned(term) &&
                string.Equals(term.Canonical, removed.Term.Canonical, StringComparison.Ordinal));
        }
        // With no merge target, the term is recreated holding only the removed variant, at its old
        // position clamped to the current length. For example, Index 5 in a 3-term list inserts at
        // 3.
        if (index >= 0)
        {
            // Uses >= because one variant is about to be inserted.
            if (result[index].Variants.Count >= MaximumVariantsPerTerm) return "Bu kelimeye en çok 32 yanlış yazım eklenebilir.";
            var variants = result[index].Variants.ToList();
            var sameTerm = string.Equals(result[index].Id, removed.Term.Id, StringComparison.Ordinal);
            // Back in the same term, the variant returns to its old slot. For example,
            // VariantIndex 2 removed from [a,b,c] leaves [a,b], and inserting at 2 gives [a,b,c]
            // again. Merged into another term, it goes last.
            variants.Insert(sameTerm ? Math.Clamp(removed.VariantIndex, 0, variants.Count) : variants.Count,
                removed.Variant);
            result[index] = result[index] with { Variants = variants.ToArray() };
        }
        else result.Insert(
            Math.Clamp(removed.Index, 0, result.Count),
            removed.Term with { Variants = [removed.Variant] });
        return null;
    }

    /// <summary>
    /// An id without the separator removes the whole term. An id with it removes just that variant.
    /// </summary>
    internal static string? TryRemove(IReadOnlyList<PersonalTermDefinition> terms, string id,
                                      out List<PersonalTermDefinition> result)
    {
        result = terms.ToList();
        var separator = id.IndexOf(VariantSeparator);
        var termId = separator < 0 ? id : id[..separator];
        var index = result.FindIndex(term => string.Equals(term.Id, termId, StringComparison.Ordinal));
        if (index < 0) return "Bu satır listede artık yok.";
        if (separator < 0)
        {
            result.RemoveAt(index);
            return null;
        }
        var variant = id[(separator + 1)..];
        // Preserve a legitimately empty legacy term: only remove a currently present
        // variant and remove the whole term when this was its last presentation.
        var variants = result[index].Variants.Where(v => !string.Equals(v, variant, StringComparison.Ordinal)).ToArray();
        // Nothing was filtered out, so the variant is no longer in this term and the row counts as
        // gone.
        if (variants.Length == result[index].Variants.Count) return "Bu satır listede artık yok.";
        if (variants.Length == 0) result.RemoveAt(index);
        else result[index] = result[index] with { Variants = variants };
        return null;
    }
}
