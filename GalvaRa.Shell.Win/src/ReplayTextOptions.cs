/*
 * Turns replay command-line arguments into one settings record, then copies those settings onto
 * JSON output. Resolve reads the flags once, rejects bad or conflicting combinations and builds
 * the record. ExtendLine and ExtendCard are then called for each output line or card to add the
 * hat, profile and word-source fields. BuiltHat is set after construction and, when present, is
 * written instead of Hat.
 */
using System.Text.Json;
using System.Text.Json.Nodes;
using GalvaRa.Core.Text;
using GalvaRa.Text;

namespace GalvaRa.Shell.Win;

internal sealed record ReplayTextOptions(string? Profile,
    MetinProfili Settings,
    string? WordsFile,
    bool UserStore = false,
    string? Hat = null)
{
    /// <summary>
    /// Returns the token after the first case-insensitive match of name, or null if name is absent.
    /// A missing value, or a next token starting with "--", throws, so "--profil --hat" fails
    /// instead of taking "--hat" as the profile.
    /// </summary>
    internal static string? Argument(string[] args, string name)
    {
        int index = Array.FindIndex(args,
            arg => arg.Equals(name, StringComparison.OrdinalIgnoreCase));
        if (index < 0) return null;
        if (index + 1 >= args.Length || args[index + 1].StartsWith("--",
            StringComparison.Ordinal))
            throw new ArgumentException("arguman_eksik");
        return args[index + 1];
    }

    internal static ReplayTextOptions Resolve(string[] args, Func<bool> numbers,
        Func<bool> terms, Func<bool> v4)
    {
        string? hat = Argument(args, "--hat");
        // When --hat is given, only "eski" and "yeni" are accepted.
        if (hat is not null and not ("eski" or "yeni"))
            throw new ArgumentException("hat_gecersiz");
        string? profile = Argument(args, "--profil");
        string? words = Argument(args, "--kelimelerim");
        if (words is not null && args.Contains("--replay-user-words",
            StringComparer.OrdinalIgnoreCase))
            throw new ArgumentException("kelimelerim_cakisma");
        if (Argument(args, "--kural-paketi-kullanici") is not null &&
            Argument(args, "--replay-kural-paketi") is not null)
            throw new ArgumentException("paket_cakisma");
        // "bos" is kept as a literal marker instead of being turned into a full path.
        if (words is not null && words != "bos")
            words = Path.GetFullPath(words);
        // The three callbacks run only when no profile is given; otherwise the profile text alone
        // decides the settings.
        MetinProfili settings = profile is null
            ? new MetinProfili(numbers(), terms(), v4())
            : MetinProfili.Parse(profile);
        bool user = args.Contains("--replay-user-words",
            StringComparer.OrdinalIgnoreCase);
        return new(profile, settings, words, user, hat);
    }

    internal string? BuiltHat { get; init; }
    internal JsonObject? ExtendLine(JsonObject? extra, double? metinMs)
    {
        // With no hat, extra comes back unchanged and may be null; metinMs is added only when a
        // hat is set.
        if (Hat is null) return extra;
        extra ??= new JsonObject();
        extra["hat"] = BuiltHat ?? Hat;
        extra["metinMs"] = metinMs;
        return extra;
    }

    internal JsonObject ExtendCard(object card, PersonalTermStoreSnapshot words,
        string? source = null, string? rejection = null)
    {
        JsonObject json = JsonSerializer.SerializeToNode(card,
            ReplayRunner.LineOptions)!.AsObject();
        if (Hat is not null) json["hat"] = BuiltHat ?? Hat;
        if (Profile is not null)
        {
            json["profil"] = Profile;
            json["numbers"] = Settings.Numbers;
            json["terms"] = Settings.Terms;
            json["v4"] = Settings.V4;
        }
        // With no file, kaynak is "kullanici" when UserStore is set and "bos" otherwise. A file of
        // "bos" gives "bos", and any other path gives "dosya". sayi is 0 when the snapshot is
        // disabled, and sha256 is null unless a real file was named.
        if (WordsFile is not null || Profile is not null)
            json["kelimelerim"] = new JsonObject
            {
                ["kaynak"] = WordsFile is null ? UserStore ? "kullanici"
                    : "bos" : WordsFile == "bos" ? "bos" : "dosya",
                ["sayi"] = words.Enabled ? words.Terms.Count : 0,
                ["sha256"] = WordsFile is null or "bos" ? null
                    : words.SourceSha256
            };
        // The rule-pack block is added only when a source is passed; rejection may be null.
        if (source is not null)
            json["kuralPaketi"] = new JsonObject
            {
                ["surum"] = KuralPaketi.Default.Surum,
                ["sha"] = KuralPaketi.Default.Sha256,
                ["kaynak"] = source,
                ["ret"] = rejection
            };
        return json;
    }
}
