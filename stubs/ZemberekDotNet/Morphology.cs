// Stand-in for the ZemberekDotNet library (not served here): a short root list and Turkish suffix stripping, only the members this project calls.
using System.Globalization;
using System.Text;
using ZemberekDotNet.Core.Turkish;

namespace ZemberekDotNet.Morphology;

public class DictionaryItem
{
    public string lemma, root;
    public SecondaryPos secondaryPos;
    internal readonly bool IsVerb;
    private readonly HashSet<RootAttribute> _attributes;
    internal DictionaryItem(string lemma, string root, SecondaryPos secondaryPos, bool isVerb, HashSet<RootAttribute> attributes)
    { this.lemma = lemma; this.root = root; this.secondaryPos = secondaryPos; IsVerb = isVerb; _attributes = attributes; }
    public bool HasAttribute(RootAttribute attribute) => _attributes.Contains(attribute);
    public override string ToString() => $"{lemma} [{root}, {secondaryPos}]";
}

public class RootLexicon
{
    private readonly IReadOnlyList<DictionaryItem> _items;
    internal RootLexicon(IReadOnlyList<DictionaryItem> items) => _items = items;
    public IEnumerable<DictionaryItem> GetAllItems() => _items;
}

public class SingleAnalysis
{
    private readonly (DictionaryItem Item, string Stem, string Suffixes) _split;
    internal SingleAnalysis(DictionaryItem item, string stem, string rest) => _split = (item, stem, rest);
    /// <summary>
    /// Returns only the root's lemma. ZemberekDotNet lists one lemma per derivation stem, so a
    /// derived word yields one lemma here and several from the library.
    /// </summary>
    public List<string> GetLemmas() => [_split.Item.lemma];
    public override string ToString() => $"[{_split.Item.lemma}] {_split.Stem}+{_split.Suffixes}";
}

public class WordAnalysis
{
    private readonly List<SingleAnalysis> _results;
    internal WordAnalysis(List<SingleAnalysis> results) => _results = results;
    public int AnalysisCount() => _results.Count;
    public List<SingleAnalysis> GetAnalysisResults() => [.. _results];
}

public class TurkishMorphology
{
    private static readonly CultureInfo Tr = CultureInfo.GetCultureInfo("tr-TR");
    private const string Vowels = "aeıioöuü", Hard = "fstkçşhp";
    // Archiphonemes: A = a/e, I = ı/i/u/ü (vowel harmony), D = d/t, C = c/ç (after a voiceless consonant).
    // A leading "(x)" is a buffer: a vowel buffer appears only after a consonant, a y/n/s buffer only after a vowel.
    private static readonly string[] Noun = ("lAr (I)m (I)n (s)I (I)mIz (I)nIz (y)I (n)I (y)A (n)A DA (n)DA DAn (n)DAn (n)In (y)lA "
        + "ki lI sIz CI lIk lIğ CA (y)Im sIn (y)Iz DIr (y)DI (y)mIş (y)sA (y)ken").Split(' ');
    private static readonly string[] Verb = [.. ("(I)yor DI mIş (y)AcAk (y)AcAğ (A)r (I)r mA mAz mI mAk mAlI (y)Abil (y)Ama (I)l (I)n DIr t "
        + "(y)Ip (y)ArAk (y)IncA (y)An DIk DIğ (y)AlIm (y)In (y)InIz sA (I)m sIn (I)z k n nIz sInIz").Split(' '), .. Noun];
    private static readonly Lazy<List<DictionaryItem>> Defaults = new(() => Parse(typeof(TurkishMorphology).Assembly
        .GetManifestResourceStream("ZemberekDotNet.roots.tsv") ?? throw new InvalidOperationException("Missing embedded root list")));
    private enum Form { Plain, HardBeforeConsonant, Softened, Raised }
    private readonly RootLexicon _lexicon;
    private readonly Dictionary<string, List<(DictionaryItem Item, char Harmony, Form Form)>> _forms = new(StringComparer.Ordinal);

    private TurkishMorphology(List<DictionaryItem> items)
    {
        _lexicon = new RootLexicon(items);
        foreach (var item in items)
        {
            string r = item.root;
            bool voices = "pçtk".Contains(r[^1]) && !item.HasAttribute(RootAttribute.NoVoicing) && (item.HasAttribute(RootAttribute.Voicing)
                || (!item.IsVerb && item.secondaryPos == SecondaryPos.None && r.Count(Vowels.Contains) > 1));
            Add(r, item, voices ? Form.HardBeforeConsonant : Form.Plain);
            if (voices) Add(r[..^1] + (r[^1] switch { 'p' => 'b', 'ç' => 'c', 't' => 'd', _ => r.Length > 1 && r[^2] == 'n' ? 'g' : 'ğ' }), item, Form.Softened);
            if (item.IsVerb && r.Length > 1 && r[^1] is 'a' or 'e') Add(r[..^1], item, Form.Raised); // bekle-r but bekl-iyor
        }
    }

    private void Add(string surface, DictionaryItem item, Form form)
    {
        char h = LastVowel(surface) ?? LastVowel(item.root) ?? 'e';
        if (item.HasAttribute(RootAttribute.InverseHarmony)) h = h switch { 'a' => 'e', 'ı' => 'i', 'o' => 'ö', 'u' => 'ü', _ => h };
        if (!_forms.TryGetValue(surface, out var list)) _forms[surface] = list = [];
        list.Add((item, h, form));
    }
    public static TurkishMorphology CreateWithDefaults() => new(Defaults.Value);
    public RootLexicon GetLexicon() => _lexicon;

    /// <summary>
    /// Unlike ZemberekDotNet, which walks its morphotactic graph, this stub tries every prefix that
    /// is a stored root form. It accepts the rest as any chain drawn from the flat suffix lists, in
    /// any order, so its analyses and their count can differ from the library's.
    /// </summary>
    public WordAnalysis Analyze(string word)
    {
        string w = word.Normalize(NormalizationForm.FormC).ToLower(Tr).Replace("'", "").Replace("’", "");
        var results = new List<SingleAnalysis>();
        for (int i = 1; i <= w.Length; i++)
        {
            if (!_forms.TryGetValue(w[..i], out var list)) continue;
            string rest = w[i..]; bool vowelNext = rest.Length > 0 && Vowels.Contains(rest[0]);
            foreach (var (item, h, form) in list)
            {
                bool ok = form switch // kitap-lar, kitab-ı, bekl-iyor
                {
                    Form.HardBeforeConsonant => !vowelNext, Form.Softened => vowelNext,
                    Form.Raised => rest.Length >= 4 && "ıiuü".Contains(rest[0]) && rest[1..].StartsWith("yor", StringComparison.Ordinal), _ => true,
                };
                if (ok && Accepts(w, i, h, item.IsVerb ? Verb : Noun)) results.Add(new SingleAnalysis(item, w[..i], rest));
            }
        }
        return new WordAnalysis(results);
    }

    // True when w[pos..] splits into a chain of suffixes, each realized after what precedes it.
    private static bool Accepts(string w, int pos, char harmony, string[] suffixes)
    {
        if (pos == w.Length) return true;
        foreach (var pattern in suffixes)
        {
            var (s, h) = Realize(pattern, w[pos - 1], harmony);
            if (w.AsSpan(pos).StartsWith(s, StringComparison.Ordinal) && Accepts(w, pos + s.Length, h, suffixes)) return true;
        }
        return false;
    }

    private static (string Surface, char Harmony) Realize(string pattern, char prev, char h)
    {
        if (pattern[0] == '(') pattern = (pattern[1] is 'A' or 'I') != Vowels.Contains(prev) ? pattern[1] + pattern[3..] : pattern[3..];
        var sb = new StringBuilder();
        foreach (char p in pattern)
        {
            bool back = "aıou".Contains(h), round = "oöuü".Contains(h), hard = Hard.Contains(sb.Length > 0 ? sb[^1] : prev);
            char c = p switch { 'A' => back ? 'a' : 'e', 'I' => back ? (round ? 'u' : 'ı') : (round ? 'ü' : 'i'), 'D' => hard ? 't' : 'd', 'C' => hard ? 'ç' : 'c', _ => p };
            sb.Append(c);
            if (Vowels.Contains(c)) h = c;
        }
        return (sb.ToString(), h);
    }
    private static char? LastVowel(string s) { int i = s.LastIndexOfAny(Vowels.ToCharArray()); return i < 0 ? null : s[i]; }

    private static List<DictionaryItem> Parse(Stream stream)
    {
        using var reader = new StreamReader(stream, Encoding.UTF8);
        var items = new List<DictionaryItem>();
        while (reader.ReadLine() is { } line)
        {
            if (line.Length == 0 || line[0] == '#') continue;
            var cols = line.Split('\t');
            bool verb = false; var pos = SecondaryPos.None; var attributes = new HashSet<RootAttribute>();
            foreach (var tag in cols.Skip(1).SelectMany(c => c.Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)))
                if (tag == "Verb") verb = true;
                else if (Enum.TryParse<SecondaryPos>(tag, out var p)) pos = p;
                else attributes.Add(Enum.Parse<RootAttribute>(tag));
            string lemma = cols[0].Trim();
            items.Add(new DictionaryItem(lemma, verb ? lemma[..^3] : lemma, pos, verb, attributes));
        }
        return items;
    }
}
