/*
 * Wraps and unwraps a term list's penalty table so that lookups ignore letter case, and swaps
 * suspicious single-vowel suffix edits for alternatives. HarfDuyarsiz and Bugunku undo each other
 * on the Penalty field and share Terms and LetterReadings with the input. TekUnluEki calls its
 * alternative-edit function at most once, and only when a candidate edit exists.
 */
using System.Collections;
using GalvaRa.Core;

namespace GalvaRa.Text.YeniHat;

public static class YeniU8Ceza
{
    /// <summary>
    /// The penalty dictionary is wrapped rather than copied, and Terms and LetterReadings keep the
    /// input's references.
    /// </summary>
    public static TermList HarfDuyarsiz(TermList list) => new()
    {
        Terms = list.Terms,
        Penalty = new Tablo(list.Penalty),
        LetterReadings = list.LetterReadings,
    };

    /// <summary>
    /// When the penalty table is not a Tablo, the input list itself is returned, so calling this on
    /// an unwrapped list changes nothing.
    /// </summary>
    public static TermList Bugunku(TermList list) => list.Penalty is not Tablo tablo
        ? list
        : new TermList
        {
            Terms = list.Terms,
            Penalty = tablo.Asil,
            LetterReadings = list.LetterReadings,
        };

    public static IReadOnlyList<U8PlanDuzenleme> TekUnluEki(string text,
        IReadOnlyList<U8PlanDuzenleme> edits,
        Func<IReadOnlyList<U8PlanDuzenleme>> bugunku)
    {
        // The list is created only for the first candidate, so when there are no candidates
        // nothing is allocated and the input list is returned unchanged.
        List<int>? sahte = null;
        for (var index = 0; index < edits.Count; index++)
        {
            if (!SahteEkAdayi(text, edits[index])) continue;
            (sahte ??= []).Add(index);
        }

        if (sahte is null) return edits;

        var kilitli = bugunku();
        var sonuc = edits.ToArray();
        foreach (var index in sahte)
        {
            var adaylik = edits[index];
            // A replacement must cover the same span and contain no straight or curly apostrophe.
            // If none matches, the candidate edit is kept as it is.
            var kilitsiz = kilitli.FirstOrDefault(o =>
                o.Baslangic == adaylik.Baslangic
                && o.Uzunluk == adaylik.Uzunluk
                && o.Hedef.IndexOfAny(['\'', '’']) < 0);
            if (kilitsiz is not null) sonuc[index] = kilitsiz;
        }

        return sonuc;
    }

    private static bool SahteEkAdayi(string text, U8PlanDuzenleme adaylik)
    {
        var hedef = adaylik.Hedef;
        // Example: for text "Ankara", an edit at 0 with length 6 and target "Ankara'a" qualifies.
        // The second-to-last target character is an apostrophe, the suffix 'a' is a vowel, and the
        // replaced span also ends in 'a'.
        if (hedef.Length < 3 || hedef[^2] != '\'' && hedef[^2] != '’'
            || adaylik.Uzunluk <= 0 || adaylik.Baslangic + adaylik.Uzunluk > text.Length) return false;

        // The length check rejects suffixes whose lowercase form grows to more than one character.
        var ek = TermCorrector.TurkishLower(hedef[^1].ToString());
        if (ek.Length != 1 || ek[0] is not ('a' or 'e' or 'i' or 'o' or 'u' or 'ö' or 'ü' or 'ı')) return false;
        return TermCorrector.TurkishLower(text[adaylik.Baslangic + adaylik.Uzunluk - 1].ToString()) == ek;
    }

    /// <summary>
    /// Lookup tries the exact key, then its Turkish lowercase, then its invariant lowercase. Keys,
    /// Count and enumeration show only the original entries, so ContainsKey can be true for a key
    /// that is absent from Keys.
    /// </summary>
    private sealed class Tablo(IReadOnlyDictionary<string, double> asil)
        : IReadOnlyDictionary<string, double>
    {
        internal IReadOnlyDictionary<string, double> Asil => asil;

        public bool TryGetValue(string key, out double value) =>
            asil.TryGetValue(key, out value) || asil.TryGetValue(TermCorrector.TurkishLower(key), out value) || asil.TryGetValue(key.ToLowerInvariant(), out value);

        public double this[string key]
        {
            get => TryGetValue(key, out var value) ? value : throw new KeyNotFoundException();
        }

        public bool ContainsKey(string key) => TryGetValue(key, out _);
        public IEnumerable<string> Keys => asil.Keys;
        public IEnumerable<double> Values => asil.Values;
        public int Count => asil.Count;
        public IEnumerator<KeyValuePair<string, double>> GetEnumerator() => asil.GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }
}
