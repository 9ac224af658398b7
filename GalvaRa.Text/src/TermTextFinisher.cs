/*
 * Finishes a term text block in a fixed order: build a keep set from the user words, repair
 * spelling, apply the TermRulesV4 rules, add the words those rules wrote to the keep set, then run
 * term correction. MetinZinciri.Bitir also calls the internal step methods one at a time and
 * passes one shared keep set through all of them. ProtectAndLog changes that set, so the later
 * Correct step treats rule-written words as protected. A null delegate passes the text through
 * unchanged, and ApplyRules does nothing when _enabled returns false.
 */
using GalvaRa.Core;
using GalvaRa.Core.Text;

namespace GalvaRa.Text;

/// <summary>Term metin bloğunu sonlandırır: yazım düzeltme → V4 kuralları → term düzeltme. Her adım isteğe bağlı
/// temsilcilerle bağlanır; eksik temsilci metni olduğu gibi bırakır.</summary>
public sealed class TermTextFinisher
{
    private readonly Func<bool> _enabled;
    private readonly Func<IEnumerable<string>> _userWords;
    /// <summary>
    /// Both delegates take the text and the keep set; when either is null, Repair or Correct
    /// returns the text unchanged.
    /// </summary>
    private readonly Func<string, IReadOnlySet<string>, string>? _correct, _repairSpelling;
    private readonly Action<string, object?>? _log;
    public TermTextFinisher(Func<bool> enabled, Func<IEnumerable<string>> userWords, Func<string, IReadOnlySet<string>, string>? correctTerms = null, Action<string, object?>? log = null, Func<string, IReadOnlySet<string>, string>? repairSpelling = null)
    { _enabled = enabled; _userWords = userWords; _correct = correctTerms; _log = log; _repairSpelling = repairSpelling; }

    internal HashSet<string> BuildKeep()
        => TermCorrectionService.BuildKeep(_userWords());
    internal string Repair(string text, IReadOnlySet<string> keep)
        => _repairSpelling?.Invoke(text, keep) ?? text;
    internal TermRulesV4Result ApplyRules(string text, IReadOnlySet<string> keep)
        => _enabled() ? TermRulesV4.Apply(text, keep) : new TermRulesV4Result(text, Array.Empty<string>());
    internal string Correct(string text, IReadOnlySet<string> keep)
        => _correct is null ? text : _correct(text, keep);
    internal void ProtectAndLog(IReadOnlyList<string> rules, HashSet<string> keep)
    {
        // Each rule id maps to its written words through WrittenWords, and unknown ids add
        // nothing. Words are lowered with TurkishLower, the same way BuildKeep stores them, so for
        // example E3 protects the lowered forms of Claude and Code.
        foreach (var id in rules) foreach (var w in WrittenWords(id)) keep.Add(TermCorrector.TurkishLower(w));
        if (rules.Count is 0) return;
        // The payload counts each rule id, for example C1, C1, E2 gives C1: 2 and E2: 1. A logger
        // that throws is ignored, so the text and keep set are unaffected.
        try { _log?.Invoke("term_rule_v4", rules.GroupBy(static id => id, StringComparer.Ordinal).ToDictionary(static group => group.Key, static group => group.Count(), StringComparer.Ordinal)); }
        catch (Exception e) when (!TextFailure.IsCritical(e)) { }
    }

    /// <summary>Terim metin bloğunun TAM hâli: (1) kullanıcı kelimeleriyle koruma kümesi, (2) yazım düzeltme,
    /// (3) V4 kuralları (uygulanan kuralların yazdığı kelimeler korunur ve sayılarıyla log edilir), (4) term düzeltme.
    /// Adımlardan biri çökerse o ana kadarki metin döner.</summary>
    public TermRulesV4Result Apply(string text) => Apply(text, null);
    public TermRulesV4Result Apply(string text, MetinIzi? iz)
    {
        // The trace is filled with the input first, so a blank input or an early failure still
        // leaves every stage recorded.
        if (iz is not null) { iz.Yazim = text; iz.V4 = text; iz.V4Kurallar = Array.Empty<string>(); iz.U8 = text; }
        if (string.IsNullOrWhiteSpace(text)) return new(text, Array.Empty<string>());
        HashSet<string> keep; TermRulesV4Result result;
        // If building keep, repairing or applying rules fails, the text repaired so far is
        // returned with no rules.
        try
        {
            keep = BuildKeep();
            text = Repair(text, keep); if (iz is not null) iz.Yazim = text;
            result = ApplyRules(text, keep);
        }
        catch (Exception e) when (!TextFailure.IsCritical(e))
        { if (iz is not null) { iz.V4 = text; iz.U8 = text; } return new(text, Array.Empty<string>()); }
        if (iz is not null) { iz.V4 = result.Text; iz.V4Kurallar = result.Rules; }
        // This must run before Correct so the words written by the rules stay protected from
        // correction.
        ProtectAndLog(result.Rules, keep);
        // Using with replaces only Text, so the rule list is kept. If correction throws, the
        // uncorrected rule result is returned.
        try { var corrected = result with { Text = Correct(result.Text, keep) }; if (iz is not null) iz.U8 = corrected.Text; return corrected; }
        catch (Exception e) when (!TextFailure.IsCritical(e)) { if (iz is not null) iz.U8 = result.Text; return result; }
    }

    /// <summary>V4 kuralının metne yazdığı kelimeler; sonraki düzeltmelerden korunurlar.</summary>
    private static string[] WrittenWords(string id) => id switch
    {
        "C1" or "C2" or "E7" => new[] { "Claude" },
        "C3" => new[] { "Claude", "md" },
        "E3" or "C4" or "UCC" => new[] { "Claude", "Code" },
        "L1" or "E1" => new[] { "LLM" },
        "M1" or "E5" => new[] { "Midjourney" },
        "E2" => new[] { "Codex" },
        "E4" or "E6" => new[] { "RAG" },
        "E8" => new[] { "vibe", "coding" },
        _ => Array.Empty<string>(),
    };
}
