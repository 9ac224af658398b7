/*
 * Loads a personal term list and a user rule pack from size-limited UTF-8 files, and builds the
 * text pipeline from the loaded terms. Both loaders read through ReadBounded, which caps the byte
 * count, hashes the raw bytes and strips a UTF-8 byte order mark before strict decoding. The term
 * loader builds a dictionary once to check the terms, then returns a snapshot from which Pipeline
 * builds it again. A rule pack is activated only when its "surum" version parses and is strictly
 * newer than the embedded one; otherwise the default package switches back to embedded rules.
 */
using System.Buffers;
using System.Globalization;
using System.IO;
using System.Numerics;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Text.RegularExpressions;
using GalvaRa.Core;
using GalvaRa.Core.Text;
namespace GalvaRa.Text;
public sealed record PersonalTermStoreSnapshot(bool Enabled, IReadOnlyList<PersonalTermDefinition> Terms)
{
    public string? SourceSha256 { get; init; }
}

public static class MetinGirdileri
{
    public static PersonalTermStoreSnapshot LoadWords(string file)
    {
        // The literal "bos" yields an enabled, empty snapshot without opening any file.
        if (file == "bos") return new PersonalTermStoreSnapshot(true, Array.Empty<PersonalTermDefinition>());
        var envelope = JsonSerializer.Deserialize<Envelope>(ReadBounded(file, 1024 * 1024, out var sha),
            new JsonSerializerOptions { UnmappedMemberHandling = JsonUnmappedMemberHandling.Disallow, PropertyNameCaseInsensitive = true });
        // Rejects a schema other than 1, a missing term list, or more than 512 terms.
        if (envelope == null || envelope.SchemaVersion != 1 || envelope.Terms == null || envelope.Terms.Count > 512) throw new InvalidDataException("kelimelerim_gecersiz");
        // The built dictionary is discarded; any exception Create throws leaves LoadWords before a
        // snapshot exists.
        PersonalTermDictionary.Create(envelope.Terms, envelope.Enabled);
        return new PersonalTermStoreSnapshot(envelope.Enabled, envelope.Terms.ToArray()) { SourceSha256 = sha };
    }

    public static ITextPipeline Pipeline(string baseDirectory, PersonalTermStoreSnapshot words) =>
        FaithfulTurkishTextPipeline.LoadDefaultRules(baseDirectory, PersonalTermDictionary.Create(words.Terms, words.Enabled));

    public static bool TryVersion(string? text, out (DateOnly Date, BigInteger Build) value)
    {
        value = default;
        // Accepts only four year digits, two month and two day digits separated by dots, a dash,
        // then build digits; the 64-character cap bounds the build number.
        if (text is null || text.Length > 64 || !Regex.IsMatch(text,@"\A[0-9]{4}\.[0-9]{2}\.[0-9]{2}-[0-9]+\z",RegexOptions.CultureInvariant)) return false;
        if (!DateOnly.TryParseExact(text[..10],"yyyy.MM.dd",CultureInfo.InvariantCulture,DateTimeStyles.None,out var date))return false;
        // Index 11 skips the 10-character date and the dash; BigInteger keeps long build numbers
        // from overflowing.
        value = (date, BigInteger.Parse(text[11..],CultureInfo.InvariantCulture)); return true;
    }
    public static bool PrepareUserRulePack(string json, KuralPaketi package, out KuralPaketi.PreparedPackage? ready, out string? reason)
    {
        ready = null; reason = null;
        using var document = JsonDocument.Parse(json, new JsonDocumentOptions { MaxDepth = 16 });
        // GetProperty throws KeyNotFoundException when "surum" is absent, which LoadUserRulePack
        // catches.
        if (!TryVersion(document.RootElement.GetProperty("surum").GetString(), out var incoming)) { reason = "paket: surum"; return false; }
        if (!TryVersion(package.GomuluSurum, out var current)) { reason = "paket: gomulu_surumu"; return false; }
        if (!package.TryPrepare(json, out ready, out reason)) return false;
        // Tuples compare the date first, then the build, so an equal version is refused as well;
        // ready is cleared because TryPrepare already filled it.
        if (incoming.CompareTo(current) <= 0) { ready = null; reason = "paket: eski"; return false; }
        return true;
    }

    public static bool LoadUserRulePack(string file, out string? reason)
    {
        // Failed preparation or any listed read, parse or decode exception restores the embedded
        // rules; other exceptions propagate.
        try
        {
            if (!PrepareUserRulePack(ReadBounded(file, 256*1024, out _), KuralPaketi.Default, out var ready, out reason))
            {KuralPaketi.Default.UseEmbedded();return false;}
            KuralPaketi.Default.Activate(ready!);
            return true;
        }
        catch (Exception exception) when (exception is IOException or InvalidDataException or UnauthorizedAccessException or JsonException
            or InvalidOperationException or KeyNotFoundException or ArgumentException or NotSupportedException or System.Security.SecurityException)
        { KuralPaketi.Default.UseEmbedded(); reason = "paket: okunamadi"; return false; }
    }

    private static string ReadBounded(string file, int limit, out string sha)
    {
        using var stream = File.OpenRead(file);
        if (stream.Length > limit) throw new InvalidDataException("boyut");
        // One spare byte lets a file that grew after the Length check still be caught by the
        // second size test.
        var buffer = new byte[limit + 1];
        var total = 0;
        while (total < buffer.Length)
        {
            var count = stream.Read(buffer, total, buffer.Length - total);
            if (count <= 0) break;
            total += count;
        }
        if (total > limit) throw new InvalidDataException("boyut");
        // The hash covers the raw bytes, including any byte order mark.
        sha = Convert.ToHexString(SHA256.HashData(buffer.AsSpan(0, total))).ToLowerInvariant();
        var start = total>=3 && buffer[0]==0xEF&&buffer[1]==0xBB&&buffer[2]==0xBF?3:0;
        // Invalid UTF-8 throws a DecoderFallbackException, an ArgumentException, instead of being
        // replaced.
        return new UTF8Encoding(false,true).GetString(buffer,start,total-start);
    }
    private sealed record Envelope(int SchemaVersion, bool Enabled, List<PersonalTermDefinition> Terms);
}
public sealed record MetinProfili(bool Numbers, bool Terms, bool V4)
{
    /// <summary>
    /// "musteri" enables only V4; "gelistirici" enables all three flags.
    /// </summary>
    public static MetinProfili Parse(string name) => name switch { "musteri" => new(false, false, true), "gelistirici" => new(true, true, true), _ => throw new ArgumentException("profil_gecersiz") };
}
public sealed class MetinIzi
{
    [JsonPropertyName("pipeline")] public string? Pipeline { get; set; }
    [JsonPropertyName("sayi")] public string? Sayi { get; set; }
    [JsonPropertyName("yazim")] public string? Yazim { get; set; }
    [JsonPropertyName("v4")] public string? V4 { get; set; }
    [JsonPropertyName("u8")] public string? U8 { get; set; }
    [JsonPropertyName("final")] public string? Final { get; set; }
    /// <summary>
    /// Defaults to an empty list so serialization never writes null.
    /// </summary>
    [JsonPropertyName("v4_kurallar")] public IReadOnlyList<string> V4Kurallar { get; set; } = Array.Empty<string>();
}
