/*
 * Produces one to three spoken-form candidates for an identifier-like input. It splits the input
 * at camelCase and acronym boundaries and keeps only letter runs and numbers. Each piece is
 * rendered per mode (Turkish letter names, English letter names, or a lowered or English-respelled
 * word), and the pieces are joined without separators. Whether a piece counts as English depends
 * on the optional lexicon and term universe, or, when lexicon detection is off, on a word set read
 * once from an embedded rule package.
 */
using System.Globalization;
using System.Reflection;
using System.Text.Json;
using System.Text.RegularExpressions;

namespace GalvaRa.Shell.Win;

/// <summary>Girdiyi camelCase ve sayı sınırlarında parçalar; her parça için Türkçe, harf harf (TR/EN) ve İngilizce-benzeri okunuş adaylarını üretir.</summary>
internal sealed class KuralliOkunusCevirici : IOkunusCevirici
{
	/// <summary>
	/// Built on first access, and read only by English when LexiconDetectionEnabled is false.
	/// </summary>
	private static readonly Lazy<HashSet<string>> Embedded = new(ReadEmbedded);
	private ITurkishLexicon? _lexicon;
	/// <summary>
	/// Turkish casing lowers "I" to "ı", which is why Piece turns acronym 'I' into 'İ' before
	/// lowering.
	/// </summary>
	private static readonly CultureInfo Tr = CultureInfo.GetCultureInfo("tr-TR");

	public KuralliOkunusCevirici(ITurkishLexicon? sozluk = null, IReadOnlySet<string>? terimEvreni = null)
	{
		_lexicon = sozluk;
		_automaticOfficialTermEvreni = terimEvreni;
		// Defaults to true, but because the property is init-only an object initializer can still
		// switch it off after this constructor runs.
		LexiconDetectionEnabled = true;
	}

	/// <summary>
	/// Walks the "kurallar" subtree recursively and adds every letter run from each string property
	/// named "hedef" to a case-insensitive set.
	/// </summary>
	internal static HashSet<string> ReadEmbedded()
	{
		using Stream stream = typeof(GalvaRa.Core.Text.KuralPaketi).Assembly.GetManifestResourceStream("GalvaRa.Core.Text.kural-paketi.v1.json")!;
		using JsonDocument document = JsonDocument.Parse(stream);
		var terims = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
		Collect(document.RootElement.GetProperty("kurallar"));
		return terims;

		void Collect(JsonElement e)
		{
			if (e.ValueKind == JsonValueKind.Object)
			{
				foreach (JsonProperty p in e.EnumerateObject())
				{
					// A "hedef" value that is not a string is descended into like any other value,
					// so nested objects and arrays at any depth are searched.
					if (p.Name == "hedef" && p.Value.ValueKind == JsonValueKind.String)
						foreach (Match m in Regex.Matches(p.Value.GetString() ?? "", @"\p{L}+"))
							terims.Add(m.Value);
					else
						Collect(p.Value);
				}
			}
			else if (e.ValueKind == JsonValueKind.Array) foreach (JsonElement x in e.EnumerateArray()) Collect(x);
		}
	}

	public IReadOnlyList<string> Okunuslar(string girdi)
	{
		ArgumentNullException.ThrowIfNull(girdi);
		// Example: "myHTTPServer2.5" becomes "my HTTP Server2.5" after the two boundary rewrites
		// and yields the pieces my, HTTP, Server and 2.5; spaces, underscores and other symbols
		// are dropped.
		string[] pieces = Regex.Matches(
				Regex.Replace(
					Regex.Replace(girdi, @"(\p{Ll})(\p{Lu})", "$1 $2"), @"(\p{Lu})(\p{Lu}\p{Ll})", "$1 $2"),
			@"\p{L}+|\d+(?:[.,]\d+)?").Select(m => m.Value).ToArray();
		// Only letter runs containing a lower-to-upper transition mark their parts as camel, so
		// "HTTPServer" on its own is split but neither part counts as camel.
		HashSet<string> camelPieces = [];
		foreach (Match m in Regex.Matches(girdi, @"\p{L}+"))
			if (Regex.IsMatch(m.Value, @"\p{Ll}\p{Lu}"))
				foreach (string p in Regex.Replace(
							Regex.Replace(m.Value, @"(\p{Ll})(\p{Lu})", "$1 $2"),
							@"(\p{Lu})(\p{Lu}\p{Ll})", "$1 $2").Split(' ', StringSplitOptions.RemoveEmptyEntries))
					camelPieces.Add(p);
		List<string> results = [];
		// Mode 0 spells acronyms with Turkish letter names, mode 1 with English names, and mode 2
		// lowers them; duplicate outputs are kept once, and empty input yields a single empty
		// string.
		for (int mode = 0; mode < 3; mode++)
		{
			string result = string.Concat(pieces.Select(p => Piece(p, mode, camelPieces.Contains(p))));
			if (!results.Contains(result, StringComparer.Ordinal)) results.Add(result);
		}
		return results;
	}

	private static readonly string[] Ones = ["sıfır", "bir", "iki", "üç", "dört", "beş", "altı", "yedi", "sekiz", "dokuz"];
	private static readonly string[] Tens = ["", "on", "yirmi", "otuz", "kırk", "elli", "altmış", "yetmiş", "seksen", "doksan"];
	private const string Alphabet = "ABCÇDEFGĞHIİJKLMNOÖPRSŞTUÜVYZQWX";
	private static readonly string[] TrNames = ["a", "be", "ce", "çe", "de", "e", "fe", "ge", "ğ", "he", "ı", "i", "je", "ke", "le", "me", "ne", "o", "ö", "pe", "re", "se", "şe", "te", "u", "ü", "ve", "ye", "ze", "ku", "ve", "iks"];
	private static readonly string[] EnNames = ["ey", "bi", "si", "çe", "di", "i", "ef", "ci", "ğ", "eyç", "ay", "i", "cey", "key", "el", "em", "en", "o", "ö", "pi", "ar", "es", "şe", "ti", "yu", "ü", "vi", "vay", "zi", "kyu", "dabılyu", "eks"];

	// Sayıları Türkçe okunuşa çevirir; ondalık kısmı tam "5" ise "buçuk" okunur.
	private static string Number(string input)
	{
		string Integer(string digits)
		{
			digits = digits.TrimStart('0');
			if (digits.Length == 0) return Ones[0];
			// Runs over 18 digits are read digit by digit instead of grouped.
			if (digits.Length > 18) return string.Concat(digits.Select(c => Ones[c - '0']));
			ulong value = ulong.Parse(digits, CultureInfo.InvariantCulture);
			string[] groups = ["", "bin", "milyon", "milyar", "trilyon", "katrilyon"];
			string result = "";
			// Example 1234: chunk 234 gives "ikiyüzotuzdört", and chunk 1 in the thousands group
			// gives a bare "bin", producing "binikiyüzotuzdört"; zero chunks are skipped, so
			// 1000000 is "birmilyon".
			for (int group = 0; value > 0; group++, value /= 1_000)
			{
				int chunk = (int)(value % 1_000);
				if (chunk > 0) result = (group == 1 && chunk == 1 ? "" : Small(chunk)) + groups[group] + result;
			}
			return result;
		}
		// Hundreds drop "bir", so 100 is "yüz", and a zero ones digit adds nothing, so 250 is
		// "ikiyüzelli".
		string Small(int v) => (v >= 100 ? (v / 100 == 1 ? "" : Ones[v / 100]) + "yüz" : "") + Tens[(v % 100) / 10] + (v % 10 > 0 ? Ones[v % 10] : "");
		string[] parts = input.Split('.', ',');
		// A fraction of exactly "5" reads "buçuk"; otherwise leading zeros are read as "sıfır"
		// first, e.g. "1,05" gives "birvirgülsıfırbeş" and "2.0" gives "ikivirgülsıfır".
		return Integer(parts[0]) + (parts.Length == 1 ? "" : parts[1] == "5" ? "buçuk" : "virgül"
			+ string.Concat(Enumerable.Repeat(Ones[0], parts[1].Length - parts[1].TrimStart('0').Length))
			+ (parts[1].TrimStart('0').Length == 0 ? "" : Integer(parts[1])));
	}

	internal bool LexiconDetectionEnabled { get; init; }

	internal bool IsEnglish(string piece) => English(piece, false);

	/// <summary>
	/// Always false without a lexicon; "feshi" and "tashihi" also pass when their base forms are
	/// dictionary words.
	/// </summary>
	private bool Turkish(string s)
		=> _lexicon is not null && (_lexicon.IsDictionaryWord(s)
			|| s == "feshi" && _lexicon.IsDictionaryWord("fesih")
			|| s == "tashihi" && _lexicon.IsDictionaryWord("tashih"));

	/// <summary>
	/// A dictionary word is never English, while camel parts, q, w, x or a listed digraph make a
	/// word English. Without such clues, the embedded set decides when detection is off; when
	/// detection is on, the word must be in the term universe and absent from the lexicon.
	/// </summary>
	private bool English(string p, bool camel)
	{
		string s = p.ToLower(Tr);
		if (LexiconDetectionEnabled && Turkish(s)) return false;
		if (!(camel || s.IndexOfAny(['q', 'w', 'x']) >= 0
			|| new[] { "th", "ph", "sh", "ch", "ee", "oo", "ou", "ck" }.Any(c => s.Contains(c, StringComparison.Ordinal))))
			return !LexiconDetectionEnabled
				? Embedded.Value.Contains(p)
				: _lexicon is not null && _automaticOfficialTermEvreni is not null
					&& _automaticOfficialTermEvreni.Contains(s) && !_lexicon.IsDictionaryWord(s);
		return true;
	}

	// Sözlükte bulunan Türkçe kelimeler yalnız küçültülür; kısaltmalar harf harf okunur.
	private string Piece(string p, int mode, bool camel)
	{
		if (char.IsDigit(p[0])) return Number(p);
		string low = p.ToLower(Tr);
		if (LexiconDetectionEnabled && Turkish(low)) return low;
		// Example: "TDK" gives "tedeke" in mode 0 and "tidikey" in mode 1.
		bool acronym = p.Length is >= 2 and <= 5 && p.All(c => char.IsUpper(c) && Alphabet.Contains(c));
		if (acronym && mode < 2)
			return string.Concat(p.Select(c => (mode == 0 ? TrNames : EnNames)[Alphabet.IndexOf(c)]));
		string output = acronym
			? p.Replace('I', 'İ').ToLower(Tr)
			: p.ToLower(Tr);
		// Acronyms in mode 2 and non-English words stop here, lowered only, so "IT" becomes "it".
		if (!English(p, camel) || acronym) return output;
		// Digraphs are rewritten before the single-letter c and g rules, so "ch" and "ck" never
		// reach them.
		output = output.Replace("ph", "f").Replace("ee", "i").Replace("ea", "i").Replace("oo", "u").Replace("au", "o").Replace("aw", "o")
			.Replace("sh", "ş").Replace("ch", "ç").Replace("th", "t").Replace("ck", "k").Replace("w", "v").Replace("x", "ks").Replace("q", "k");
		// g before e, i or y is parked as a placeholder so the c-to-k pass skips it, then restored
		// as 'c'; for example "page" ends up as "pac".
		output = Regex.Replace(output, "g(?=[eiy])", "§");
		output = Regex.Replace(output, @"c(?=[eiy])", "s").Replace('c', 'k').Replace('§', 'c');
		// A trailing e is dropped and repeated letters collapse, e.g. "office" becomes "offise",
		// then "offis", then "ofis".
		if (output.EndsWith('e')) output = output[..^1];
		return Regex.Replace(output, @"(.)\1+", "$1");
	}

	private readonly IReadOnlySet<string>? _automaticOfficialTermEvreni;
}
