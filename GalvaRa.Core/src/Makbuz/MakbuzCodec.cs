/*
 * Converts receipts (MakbuzR) to and from strict UTF-8 JSON by walking their public properties
 * through reflection, checking every value against fixed rules and a MakbuzManifest of allowed
 * codes. Oku parses a receipt and reports any problem as a MakbuzHatasi carrying a short code such
 * as M_TYPE or M_CODE. Yaz first round-trips the receipt through HamYaz and Oku, so the writer and
 * reader apply the same checks. It then fixes makbuz_bayt to the real output length and drops
 * trailing parts or layers until the bytes fit AzamiBayt. Property, array and dictionary order is
 * fixed, so equal receipts serialize to identical bytes.
 */
namespace GalvaRa.Core.Makbuz;

using System.Buffers;
using System.Collections.Concurrent;
using System.Reflection;
using System.Text.Json;

public static class MakbuzCodec
{
    /// <summary>
    /// Upper bound on the serialized receipt size that Yaz enforces by trimming content.
    /// </summary>
    public const int AzamiBayt = 2048;
    /// <summary>
    /// Per-type property lists, sorted by metadata token so every read and write uses the same
    /// field order; filled lazily and shared across threads.
    /// </summary>
    private static readonly ConcurrentDictionary<Type, PropertyInfo[]> AlanOnbellegi = new();

    private static PropertyInfo[] Alanlar(Type type) => AlanOnbellegi.GetOrAdd(type, static t =>
        t.GetProperties(BindingFlags.Public | BindingFlags.Instance).OrderBy(p => p.MetadataToken).ToArray());

    private static bool Gerekli(PropertyInfo p) => p.IsDefined(typeof(GerekliAttribute));

    private static MakbuzHatasi Hata(string kod) => new(kod);

    /// <summary>
    /// Accepts exactly one top-level JSON value, nested at most 32 levels deep. Number parse
    /// failures inside the reader become M_NUMBER and syntax errors become M_JSON.
    /// </summary>
    public static MakbuzR Oku(ReadOnlySpan<byte> utf8, MakbuzManifest manifest)
    {
        ArgumentNullException.ThrowIfNull(manifest);
        try
        {
            var reader = new Utf8JsonReader(utf8, new JsonReaderOptions { MaxDepth = 32 });
            if (!reader.Read()) { throw Hata("M_JSON"); }
            var sonuc = (MakbuzR)OkuDeger(ref reader, typeof(MakbuzR), null, manifest)!;
            // A successful second Read means tokens follow the root value, so the input is
            // rejected.
            if (reader.Read()) { throw Hata("M_JSON"); }
            return sonuc;
        }
        catch (JsonException) { throw Hata("M_JSON"); }
        catch (FormatException) { throw Hata("M_NUMBER"); }
        catch (OverflowException) { throw Hata("M_NUMBER"); }
    }

    /// <summary>
    /// Dispatches on the declared type, with Nullable&lt;T&gt; unwrapped. The reader is positioned
    /// on the value's first token and left on its last token. alan is the owning property, or null
    /// for array elements and dictionary values.
    /// </summary>
    private static object? OkuDeger(ref Utf8JsonReader r, Type declared, PropertyInfo? alan, MakbuzManifest m)
    {
        var tur = Nullable.GetUnderlyingType(declared) ?? declared;
        if (r.TokenType == JsonTokenType.Null)
        {
            // Null is rejected for array elements and dictionary values, for required properties
            // other than toplam_ms, and for non-nullable value types; for example, null for an
            // int? optional property is accepted.
            if (alan is null || (Gerekli(alan) && alan.Name != "toplam_ms") || (declared.IsValueType && Nullable.GetUnderlyingType(declared) is null)) { throw Hata("M_REQUIRED"); }
            return null;
        }
        if (tur == typeof(string))
        {
            if (r.TokenType != JsonTokenType.String) { throw Hata("M_TYPE"); }
            var s = r.GetString()!;
            DogrulaMetin(s, alan, m);
            return s;
        }
        if (tur.IsEnum)
        {
            if (r.TokenType != JsonTokenType.String) { throw Hata("M_ENUM"); }
            var adi = r.GetString();
            foreach (var value in Enum.GetValues(tur))
            {
                if (EnumTel(tur, value!) == adi) { return value; }
            }
            throw Hata("M_ENUM");
        }
        if (tur == typeof(bool))
        {
            if (r.TokenType is not (JsonTokenType.True or JsonTokenType.False)) { throw Hata("M_TYPE"); }
            return r.GetBoolean();
        }
        if (tur == typeof(int))
        {
            // Non-integers, values outside int range and negatives all fail here before any
            // per-field range check.
            if (r.TokenType != JsonTokenType.Number || !r.TryGetInt32(out var value) || value < 0) { throw Hata("M_NUMBER"); }
            DogrulaSayi(value, alan);
            return value;
        }
        if (tur == typeof(long))
        {
            if (r.TokenType != JsonTokenType.Number || !r.TryGetInt64(out var value) || value < 0) { throw Hata("M_NUMBER"); }
            return value;
        }
        if (tur == typeof(double))
        {
            if (r.TokenType != JsonTokenType.Number || !r.TryGetDouble(out var value) || !double.IsFinite(value) || value < 0) { throw Hata("M_NUMBER"); }
            return value;
        }
        if (tur.IsArray)
        {
            if (r.TokenType != JsonTokenType.StartArray) { throw Hata("M_TYPE"); }
            var seen = new List<object?>();
            var eleman = tur.GetElementType()!;
            while (r.Read() && r.TokenType != JsonTokenType.EndArray)
            {
                // Null elements are rejected outright; elements are then buffered in a list
                // because the final length is only known at EndArray.
                if (r.TokenType == JsonTokenType.Null) { throw Hata("M_TYPE"); }
                seen.Add(OkuDeger(ref r, eleman, null, m));
            }
            // A false Read on truncated input leaves the token short of EndArray, which is
            // reported as M_JSON.
            if (r.TokenType != JsonTokenType.EndArray) { throw Hata("M_JSON"); }
            var dizi = Array.CreateInstance(eleman, seen.Count);
            for (var i = 0; i < seen.Count; i++) { dizi.SetValue(seen[i], i); }
            return dizi;
        }
        if (tur == typeof(Dictionary<string, int>))
        {
            if (r.TokenType != JsonTokenType.StartObject) { throw Hata("M_TYPE"); }
            var harita = new Dictionary<string, int>(StringComparer.Ordinal);
            while (r.Read() && r.TokenType != JsonTokenType.EndObject)
            {
                if (r.TokenType != JsonTokenType.PropertyName) { throw Hata("M_TYPE"); }
                var anahtar = r.GetString()!;
                if (harita.ContainsKey(anahtar)) { throw Hata("M_DUPLICATE"); }
                // Keys must be unique, ordinal-compared rule codes allowed by the manifest. Values
                // go through the int path with no property, so they must be non-negative and
                // non-null.
                if (!m.Izinli(MakbuzKodKategorisi.KuralKodu, anahtar)) { throw Hata("M_CODE"); }
                if (!r.Read()) { throw Hata("M_JSON"); }
                harita.Add(anahtar, (int)OkuDeger(ref r, typeof(int), null, m)!);
            }
            if (r.TokenType != JsonTokenType.EndObject) { throw Hata("M_JSON"); }
            return harita;
        }
        if (r.TokenType != JsonTokenType.StartObject) { throw Hata("M_TYPE"); }
        // Any other type is treated as an object built through its parameterless constructor and
        // filled one property at a time.
        var nesne = Activator.CreateInstance(tur)!;
        var seenAlan = new HashSet<string>(StringComparer.Ordinal);
        var alanlar = Alanlar(tur);
        while (r.Read() && r.TokenType != JsonTokenType.EndObject)
        {
            if (r.TokenType != JsonTokenType.PropertyName) { throw Hata("M_TYPE"); }
            var name = r.GetString()!;
            if (!seenAlan.Add(name)) { throw Hata("M_DUPLICATE"); }
            // Names must match a public property exactly, with case counting; unmatched names fail
            // with M_UNKNOWN.
            var p = alanlar.FirstOrDefault(p2 => p2.Name == name) ?? throw Hata("M_UNKNOWN");
            if (!r.Read()) { throw Hata("M_JSON"); }
            p.SetValue(nesne, OkuDeger(ref r, p.PropertyType, p, m));
        }
        if (r.TokenType != JsonTokenType.EndObject) { throw Hata("M_JSON"); }
        // Required properties are checked only after the whole object has been read; cross-field
        // rules come last.
        if (alanlar.Any(p => Gerekli(p) && !seenAlan.Contains(p.Name))) { throw Hata("M_REQUIRED"); }
        DogrulaNesne(nesne);
        return nesne;
    }

    /// <summary>
    /// The result is either at most AzamiBayt bytes long or an M_SIZE error.
    /// </summary>
    public static byte[] Yaz(MakbuzR makbuz, MakbuzManifest manifest)
    {
        ArgumentNullException.ThrowIfNull(makbuz);
        ArgumentNullException.ThrowIfNull(manifest);
        // Round-tripping validates the input and yields a fresh copy, so the trimming below never
        // changes the caller's record.
        var temiz = Oku(HamYaz(makbuz, manifest), manifest);
        while (true)
        {
            (temiz, var tu8) = BoyutSabitle(temiz, manifest);
            if (tu8.Length <= AzamiBayt) { return tu8; }
            // Trimming removes the last part first and counts it as one part plus its layers.
            // Layers are only removed once no parts remain.
            if (temiz.parcalar.Length > 0)
            {
                var son = temiz.parcalar[^1];
                temiz = temiz with
                {
                    parcalar = temiz.parcalar[..^1],
                    kesilen_p = KesimEkle(temiz.kesilen_p, 1),
                    kesilen_l = KesimEkle(temiz.kesilen_l, son.katmanlar.Length),
                    eksik_kayit_sayisi = KesimEkle(temiz.eksik_kayit_sayisi, 1 + son.katmanlar.Length)
                };
            }
            else if (temiz.katmanlar.Length > 0)
            {
                temiz = temiz with
                {
                    katmanlar = temiz.katmanlar[..^1],
                    kesilen_l = KesimEkle(temiz.kesilen_l, 1),
                    eksik_kayit_sayisi = KesimEkle(temiz.eksik_kayit_sayisi, 1)
                };
            }
            else { throw Hata("M_SIZE"); }
            // The flag is set before the next size pass, so its bytes are included in the length
            // that gets measured.
            temiz = temiz with { makbuz_kesildi = true };
        }
    }

    /// <summary>
    /// Adds in long arithmetic so overflow is caught; a zero total comes back as null, for example
    /// null plus 3 gives 3 and null plus 0 gives null.
    /// </summary>
    private static int? KesimEkle(int? onceki, long ek)
    {
        var sonuc = (onceki ?? 0) + ek;
        return sonuc > int.MaxValue ? throw Hata("M_NUMBER") : sonuc == 0 ? (int?)null : (int)sonuc;
    }

    /// <summary>
    /// makbuz_bayt is part of its own output, so this iterates to a fixed point. For example, 0
    /// writes 1998 bytes, 1998 then writes 2001 because three digits were added, and 2001 then
    /// writes 2001 and stops. The method gives up after 16 attempts.
    /// </summary>
    private static (MakbuzR Makbuz, byte[] Bayt) BoyutSabitle(MakbuzR r, MakbuzManifest m)
    {
        r = r with { makbuz_bayt = 0 };
        for (var i = 0; i < 16; i++)
        {
            var tu8 = HamYaz(r, m);
            if (r.makbuz_bayt == tu8.Length) { return (r, tu8); }
            r = r with { makbuz_bayt = tu8.Length };
        }
        throw Hata("M_SIZE");
    }

    private static byte[] HamYaz(MakbuzR root, MakbuzManifest m)
    {
        var buffer = new ArrayBufferWriter<byte>();
        using var w = new Utf8JsonWriter(buffer);
        YazDeger(w, root, typeof(MakbuzR), null, m);
        // The writer buffers internally, so it must be flushed before WrittenSpan holds the full
        // output.
        w.Flush();
        return buffer.WrittenSpan.ToArray();
    }

    private static void YazDeger(Utf8JsonWriter w, object? value, Type declared, PropertyInfo? alan, MakbuzManifest m)
    {
        var tur = Nullable.GetUnderlyingType(declared) ?? declared;
        // Writing repeats the reader's null rule, apart from its value-type clause, so anything
        // written can be read back.
        if (value is null) { if (alan is null || (Gerekli(alan) && alan.Name != "toplam_ms")) { throw Hata("M_REQUIRED"); } w.WriteNullValue(); return; }
        if (tur == typeof(string)) { DogrulaMetin((string)value, alan, m); w.WriteStringValue((string)value); return; }
        if (tur.IsEnum) { if (!Enum.IsDefined(tur, value)) { throw Hata("M_ENUM"); } w.WriteStringValue(EnumTel(tur, value)); return; }
        if (value is bool b) { w.WriteBooleanValue(b); return; }
        if (value is int i) { if (i < 0) { throw Hata("M_NUMBER"); } DogrulaSayi(i, alan); w.WriteNumberValue(i); return; }
        if (value is long l) { if (l < 0) { throw Hata("M_NUMBER"); } w.WriteNumberValue(l); return; }
        if (value is double d) { if (!double.IsFinite(d) || d < 0) { throw Hata("M_NUMBER"); } w.WriteNumberValue(d); return; }
        if (value is Array dizi)
        {
            w.WriteStartArray();
            var eleman = tur.GetElementType()!;
            // String arrays are emitted in ordinal order, and dictionary keys below likewise;
            // other arrays keep their element order.
            if (value is string[] metinler)
            {
                foreach (var metin in metinler.Order(StringComparer.Ordinal)) { YazDeger(w, metin, eleman, null, m); }
            }
            else
            {
                foreach (var item in dizi) { YazDeger(w, item, eleman, null, m); }
            }
            w.WriteEndArray();
            return;
        }
        if (value is Dictionary<string, int> harita)
        {
            w.WriteStartObject();
            foreach (var (anahtar, sayi) in harita.OrderBy(static k => k.Key, StringComparer.Ordinal))
            {
                if (!m.Izinli(MakbuzKodKategorisi.KuralKodu, anahtar)) { throw Hata("M_CODE"); }
                w.WritePropertyName(anahtar);
                YazDeger(w, sayi, typeof(int), null, m);
            }
            w.WriteEndObject();
            return;
        }
        DogrulaNesne(value);
        w.WriteStartObject();
        foreach (var p in Alanlar(tur))
        {
            var v = p.GetValue(value);
            // Zero truncation counters on the root receipt are omitted entirely.
            if (value is MakbuzR && p.Name is "kesilen_p" or "kesilen_l" && v is int kesilen && kesilen == 0) { continue; }
            // Null optional properties are skipped, except that dusen_duzenleme is written as an
            // explicit null when the layer's n is SN_NS_CANCEL_YOK or SN_NS_ABORT_YOK.
            if (v is null && !Gerekli(p) && !(value is MakbuzL kl && p.Name == "dusen_duzenleme" && kl.n is MakbuzN.SN_NS_CANCEL_YOK or MakbuzN.SN_NS_ABORT_YOK)) { continue; }
            w.WritePropertyName(p.Name);
            YazDeger(w, v, p.PropertyType, p, m);
        }
        w.WriteEndObject();
    }

    /// <summary>
    /// The wire name is the member's TelAttribute value when present, otherwise the member name;
    /// reading compares it case-sensitively against every member.
    /// </summary>
    private static string EnumTel(Type t, object value) => t.GetField(Enum.GetName(t, value)!)!.GetCustomAttribute<TelAttribute>()?.Deger ?? Enum.GetName(t, value)!;
    /// <summary>
    /// Range rules apply only to MakbuzL properties: sira must be 1 to 12 and protokol_surum 1 or
    /// 2.
    /// </summary>
    private static void DogrulaSayi(int value, PropertyInfo? alan)
    {
        if (alan?.DeclaringType != typeof(MakbuzL)) { return; }
        if ((alan.Name == "sira" && value is < 1 or > 12) || (alan.Name == "protokol_surum" && value is not (1 or 2))) { throw Hata("M_VALUE"); }
    }

    /// <summary>
    /// Twenty-five layer codes: K01 through K22 zero-padded, plus E, S and U.
    /// </summary>
    private static readonly HashSet<string> KatmanKodlari = new([.. Enumerable.Range(1, 22).Select(static i => $"K{i:00}"), "E", "S", "U"], StringComparer.Ordinal);
    /// <summary>
    /// Checks run in order: a KodAttribute manifest category, then the schema tag, the id, and the
    /// hash fields. Any other string, including array elements, must be a layer code, so "K07"
    /// passes while "K7" fails.
    /// </summary>
    private static void DogrulaMetin(string value, PropertyInfo? alan, MakbuzManifest m)
    {
        if (alan?.GetCustomAttribute<KodAttribute>() is { } kod) { if (!m.Izinli(kod.Kategori, value)) { throw Hata("M_CODE"); } return; }
        if (alan?.Name == "sema") { if (value != "makbuz/2") { throw Hata("M_VALUE"); } return; }
        if (alan?.Name == "id")
        {
            // Requires the 36-character hyphenated GUID layout.
            if (value.Length != 36 || !Guid.TryParseExact(value, "D", out _)) { throw Hata("M_VALUE"); }
            return;
        }
        // Exactly twelve lowercase hexadecimal characters; uppercase fails.
        if (alan?.Name is "sha12" or "hash12") { if (value.Length != 12 || !value.All(static c => c is >= '0' and <= '9' or >= 'a' and <= 'f')) { throw Hata("M_VALUE"); } return; }
        if (!KatmanKodlari.Contains(value)) { throw Hata("M_CODE"); }
    }

    private static void DogrulaNesne(object? value)
    {
        if (value is MakbuzL katman)
        {
            // kilit_genisleme and its rule map must both be present or both absent. Every count
            // must be positive and the counts must sum to the total, so {a:2,b:3} requires 5.
            if (katman.kilit_genisleme.HasValue != (katman.kilit_genisleme_kurallar is not null)) { throw Hata("M_VALUE"); }
            if (katman.kilit_genisleme_kurallar is { } kurallar && (kurallar.Values.Any(static n => n <= 0) || kurallar.Values.Sum(static n => (long)n) != katman.kilit_genisleme)) { throw Hata("M_VALUE"); }
        }
        if (value is MakbuzR r && r.parcalar is not null)
        {
            var siralar = new HashSet<int>();
            // Part sequence numbers must be unique, and null parts are rejected.
            foreach (var parca in r.parcalar) { if (parca is null || !siralar.Add(parca.sira)) { throw Hata("M_VALUE"); } }
        }
        if (value is MakbuzG g && g.ayrisan_k is not null)
        {
            var gorulen = new HashSet<string>(StringComparer.Ordinal);
            // Each diverging code must be a known layer code and appear at most once.
            foreach (var kod in g.ayrisan_k) { if (kod is null || !KatmanKodlari.Contains(kod) || !gorulen.Add(kod)) { throw Hata("M_CODE"); } }
        }
    }
}
