/*
 * Builds an immutable snapshot of a text together with its word spans. Olustur makes a version-0
 * view with no lock ranges. Liste walks the text rune by rune and tracks where the current word
 * starts. KelimeEkle numbers each finished word and locks it when it overlaps a given lock range.
 */
using System.Collections.Immutable;
using System.Linq;
using System.Text;
using GalvaRa.Core;

namespace GalvaRa.Text.YeniHat;

public sealed record Kelime(long Id, Aralik Guncel, KilitTuru Kilit);

public sealed record MetinGorunumu(
    long Surum,
    string Metin,
    ImmutableArray<Kelime> Kelimeler,
    ImmutableArray<Aralik> Kilitler)
{
    /// <summary>
    /// Defaults to the Metin given at construction unless set with an initializer.
    /// </summary>
    public string BaslangicMetni { get; init; } = Metin;

    public ImmutableArray<Aralik> SonKatmanKorumalari { get; init; } = ImmutableArray<Aralik>.Empty;

    public DuzenlemePlani NormallemePlani { get; init; } = null!;

    public static MetinGorunumu Olustur(string metin) =>
        new(
            Surum: 0,
            Metin: metin,
            Kelimeler: Liste(metin, ImmutableArray<Aralik>.Empty),
            Kilitler: ImmutableArray<Aralik>.Empty);

    internal static ImmutableArray<Kelime> Liste(string metin, ImmutableArray<Aralik> kilitler)
    {
        var result = ImmutableArray.CreateBuilder<Kelime>();
        int start = -1;
        int utf16 = 0;

        // Offsets are counted in UTF-16 units so spans index the string directly, and a rune
        // outside the basic plane advances the counter by two.
        foreach (Rune rune in metin.EnumerateRunes())
        {
            var kategori = Rune.GetUnicodeCategory(rune);
            // Combining marks count as word parts, so an accent stays with its base letter.
            bool kelimeParcasi = Rune.IsLetterOrDigit(rune) ||
                                 rune.Value == '_' ||
                                 kategori is
                                     System.Globalization.UnicodeCategory.NonSpacingMark or
                                     System.Globalization.UnicodeCategory.SpacingCombiningMark or
                                     System.Globalization.UnicodeCategory.EnclosingMark;

            if (kelimeParcasi && start < 0)
                start = utf16;

            if (!kelimeParcasi && start >= 0)
            {
                KelimeEkle(start, utf16, ref result, kilitler);
                start = -1;
            }

            utf16 += rune.Utf16SequenceLength;
        }

        // A word that runs to the end of the text is closed here: for "ab cd" the loop yields
        // (0,2) and this line yields (3,2).
        if (start >= 0)
            KelimeEkle(start, metin.Length, ref result, kilitler);

        return result.ToImmutable();
    }

    private static void KelimeEkle(
        int a,
        int b,
        ref ImmutableArray<Kelime>.Builder result,
        ImmutableArray<Aralik> kilitler)
    {
        // Ids follow word order from zero.
        result.Add(new Kelime(
            Id: result.Count,
            Guncel: new Aralik(a, b - a),
            Kilit: kilitler.Any(k => k.Baslangic < b && k.Son > a)
                ? KilitTuru.KelimeDegistirilemez
                : KilitTuru.Serbest));
    }
}
