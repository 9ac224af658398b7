/*
 * Keeps, for each category, the set of allowed code strings, and rejects the whole manifest with
 * MakbuzHatasi("M_MANIFEST") if any category is undefined, any code list is null or any code is
 * malformed. Izinli then allows a code only if it is well formed and listed under the given
 * category. The attribute classes are markers for properties and fields, and MakbuzHatasi carries
 * its code in Kod.
 */
using System.Buffers.Binary;
using System.Text.Json;

namespace GalvaRa.Core.Makbuz;

/// <summary>
/// Manifest: kategori -> geçerli kod kümesi. Bilinmeyen kod bu sınırda reddedilir.
/// </summary>
public sealed class MakbuzManifest
{
    private readonly Dictionary<MakbuzKodKategorisi, HashSet<string>> _kodlar;

    public MakbuzManifest(IReadOnlyDictionary<MakbuzKodKategorisi, IEnumerable<string>> kodlar)
    {
        ArgumentNullException.ThrowIfNull(kodlar);
        _kodlar = new Dictionary<MakbuzKodKategorisi, HashSet<string>>();
        foreach (var (kategori, ad) in kodlar)
        {
            // A single bad entry aborts the constructor, so no partly built manifest is ever kept.
            if (!Enum.IsDefined(kategori) || ad == null) throw new MakbuzHatasi("M_MANIFEST");
            // Ordinal comparison makes "abc" and "ABC" two different codes.
            var set = new HashSet<string>(StringComparer.Ordinal);
            foreach (var k in ad)
            {
                if (!GecerliKod(k)) throw new MakbuzHatasi("M_MANIFEST");
                // A repeated code in one list is absorbed silently, because HashSet.Add just
                // returns false.
                set.Add(k);
            }
            _kodlar.Add(kategori, set);
        }
    }

    /// <summary>
    /// An unknown category gives false instead of throwing, and a null or malformed code is
    /// rejected before any lookup.
    /// </summary>
    internal bool Izinli(MakbuzKodKategorisi kategori, string kod) =>
        GecerliKod(kod) && _kodlar.TryGetValue(kategori, out var s) && s.Contains(kod);

    /// <summary>
    /// A code must have 1 to 64 characters, each an ASCII letter, a digit, '-', '.' or '_'; for
    /// example "a-1.b_2" passes, while "é", "" or a 65-character string fails.
    /// </summary>
    internal static bool GecerliKod(string kod) =>
        kod != null && kod.Length is > 0 and <= 64 &&
        kod.All(c => c is >= 'A' and <= 'Z' or >= 'a' and <= 'z' or >= '0' and <= '9' or '-' or '.' or '_');
}

[AttributeUsage(AttributeTargets.Property)]
internal sealed class GerekliAttribute : Attribute { }

/// <summary>Manifest kategorisi.</summary>
[AttributeUsage(AttributeTargets.Property)]
internal sealed class KodAttribute(MakbuzKodKategorisi kategori) : Attribute
{
    public MakbuzKodKategorisi Kategori { get; } = kategori;
}

[AttributeUsage(AttributeTargets.Field)]
internal sealed class TelAttribute(string deger) : Attribute
{
    public string Deger { get; } = deger;
}

public sealed class MakbuzHatasi(string kod) : Exception(kod)
{
    /// <summary>Kesin kod.</summary>
    public string Kod { get; } = kod;
}
