/*
 * Builds text-to-KesinGovde lookup functions, either from the developer-ai lexicon file under the
 * base directory or from personal terms serialized as version-1 JSON; both paths go through
 * LiteralDictionaryTransform and return its Govdeler.
 */
using System.IO;
using System.Text.Json;

namespace GalvaRa.Core;

public sealed record KesinGovde(int Baslangic, int Uzunluk, string Hedef, string KuralId);
public static class YeniKesinEslemeKoprusu
{
    public static Func<string, IReadOnlyList<KesinGovde>> Paket(string baseDirectory)
    {
        string path = Path.Combine(baseDirectory, "Rules", "lexicon", "developer-ai.v1.json");
        return LiteralDictionaryTransform.Load(path).Govdeler;
    }
    public static Func<string, IReadOnlyList<KesinGovde>> Kelimelerim(IEnumerable<PersonalTermDefinition> terms, bool enabled)
    {
        var normalized = terms.ToArray();
        PersonalTermDictionary.Create(normalized, enabled);
        // When disabled or given no terms, the returned function yields an empty list for any
        // text, and no JSON is built.
        if (!enabled || normalized.Length == 0)
        {
            return _ => [];
        }

        // Each entry is forced to boundaryOnly and stores its case policy by enum name.
        var json = JsonSerializer.Serialize(new
        {
            schemaVersion = 1,
            entries = normalized.Select(t => new
            {
                id = t.Id,
                canonical = t.Canonical,
                variants = t.Variants,
                casePolicy = t.CasePolicy.ToString(),
                boundaryOnly = true
            })
        });
        return LiteralDictionaryTransform.FromJson(json).Govdeler;
    }
}
