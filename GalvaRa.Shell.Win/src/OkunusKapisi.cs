using System.Globalization;

namespace GalvaRa.Shell.Win;

/// <summary>
/// Okunuş kapısı: bir düzeltmenin önceki ve sonraki biçimi aynı kanonik kimliği taşıyorsa ya da
/// okunuşları yeterince benziyorsa (ya da biri diğerini içeriyorsa) değişim geçer. İki farklı kanonik
/// terim arasındaki değişim, paketli takma adlarla eşleşmedikçe geçmez.
/// </summary>
internal sealed class OkunusKapisi
{
	/// <summary>
	/// Puan is 1 minus the edit distance over the longer length; "kod" against "kot" scores 1 − 1/3
	/// ≈ 0.67.
	/// </summary>
	internal const double Esik = 0.5;

	internal const bool TerimDegisimiUyarir = true;

	private readonly IOkunusCevirici _cevirici;
	private Func<IReadOnlySet<string>?>? _terimEvreni;

	public OkunusKapisi(IOkunusCevirici? cevirici = null, Func<IReadOnlySet<string>?>? kanonikTerimler = null)
	{
		_terimEvreni = kanonikTerimler;
		_cevirici = cevirici
			?? HistoryPronunciationComposition.Converter(null);
	}

	/// <summary>Kanonik kimlik: `'`/`’` sonrası atılır, Türkçe küçültülür, şapkalar kaldırılır; yalnız harf, rakam, `#` ve `+` kalır.</summary>
	internal static string? KanonikKimlik(string term)
	{
		string kekleri = term.Trim();
		int q = kekleri.IndexOfAny(['\'', '’']);
		// Cuts only when the apostrophe follows at least one character, so "Ankara'da" keeps
		// "ankara".
		if (q > 0)
			kekleri = kekleri[..q];
		return new string(kekleri.ToLower(Tr).Replace('â', 'a').Replace('î', 'i').Replace('û', 'u').Where(c => char.IsLetterOrDigit(c) || c is '#' or '+').ToArray());
	}

	private bool TerimDegisimi(string a, string b)
	{
		IReadOnlySet<string>? evren = _terimEvreni?.Invoke();
		// With no term set, no change counts as a term swap.
		if (evren is null)
			return false;
		string? kekleri = KanonikKimlik(a), kx = KanonikKimlik(b);
		// Both forms must be known, distinct canonical terms before the change is blocked.
		return kekleri is { Length: > 0 } && kx is { Length: > 0 } && kekleri != kx && evren.Contains(kekleri) && evren.Contains(kx) && !HistoryPronunciationComposition.PackagedAliasesMatch(kekleri, kx);
	}

	/// <summary>Aynı kanonik kimlik her zaman geçer.</summary>
	internal bool Gecer(string before, string after)
		=> AyniKimlik(before, after) || !TerimDegisimi(before, after) && (Puan(before, after) >= Esik || _cevirici.Okunuslar(before).Any(a => a.Length > 0 && _cevirici.Okunuslar(after).Any(b => b.Length > 0 && (a.Contains(b, StringComparison.Ordinal) || b.Contains(a, StringComparison.Ordinal)))));

	private static bool AyniKimlik(string a, string b)
	{
		string? x = KanonikKimlik(a);
		// An empty identity, e.g. punctuation only, never counts as the same term.
		return x is { Length: > 0 } && x == KanonikKimlik(b);
	}

	internal double Puan(string before, string after)
	{
		double max = 0;
		foreach (string a in _cevirici.Okunuslar(before))
			foreach (string b in _cevirici.Okunuslar(after))
				if (a.Length != 0 && b.Length != 0)
				{
					// Two-row Levenshtein; after the row swap the last row sits in previous.
					int[] previous = Enumerable.Range(0, b.Length + 1).ToArray(), current = new int[b.Length + 1];
					for (int i = 1; i <= a.Length; i++)
					{
						current[0] = i;
						for (int j = 1; j <= b.Length; j++)
							current[j] = Math.Min(Math.Min(previous[j] + 1, current[j - 1] + 1), previous[j - 1] + (a[i - 1] == b[j - 1] ? 0 : 1));
						(previous, current) = (current, previous);
					}
					// The best score over all pronunciation pairs is kept; empty pronunciations
					// are skipped, so the score can stay 0.
					max = Math.Max(max, 1 - (double)previous[b.Length] / Math.Max(a.Length, b.Length));
				}
		return max;
	}

	private static readonly CultureInfo Tr = CultureInfo.GetCultureInfo("tr-TR");
}
