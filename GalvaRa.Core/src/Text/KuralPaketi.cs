/*
 * Loads, validates and holds a JSON rule package, starting from an embedded resource and letting a
 * new package be swapped in. Prepare checks size, nesting depth, repeated names, allowed fields
 * and each rule's values. It then hashes the JSON text with SHA-256, builds a State with a fresh
 * generation number and one counter per rule id, and passes it to TermRulesV4 for further checks.
 * The active State is read lock-free through Current, while Activate, UseEmbedded, WarmUp and
 * Apply all take applyGate, so a swap cannot happen in the middle of processing text. Counters
 * belong to a State, so activating a package starts its counts at zero.
 */
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace GalvaRa.Core.Text;

public sealed class KuralPaketi
{
    /// <summary>
    /// Replaced whole by Interlocked.Exchange and read through Volatile.Read, so a reader sees
    /// either the old State or the new one, never a mix.
    /// </summary>
    private State active;
    private readonly string embeddedJson;
    /// <summary>
    /// Shared by every instance, so each State ever built gets a distinct, increasing generation,
    /// even when the same JSON is prepared twice.
    /// </summary>
    private static long nextGeneration;
    public static KuralPaketi Default { get; } = new();
    public string GomuluSurum { get; }
    /// <summary>
    /// Serialises package swaps against Apply and WarmUp; reads through Current do not take it.
    /// </summary>
    private readonly object applyGate = new object();
    public KuralPaketi()
    {
        using var stream = typeof(KuralPaketi).Assembly.GetManifestResourceStream(
            "GalvaRa.Core.Text.kural-paketi.v1.json")!;
        using var r = new StreamReader(stream, Encoding.UTF8);
        embeddedJson = r.ReadToEnd();
        // The embedded package is prepared without running its examples.
        active = Prepare(embeddedJson, runExamples: false);
        GomuluSurum = active.Definition.surum;
    }
    /// <summary>
    /// Every public reader goes through this, so a swap published by Activate or UseEmbedded is
    /// seen without taking the lock.
    /// </summary>
    internal State Current => Volatile.Read(ref active);
    public string Surum => Current.Definition.surum;
    public string Sha256 => Current.Sha256;
    /// <summary>
    /// Reads Current once so version and hash come from the same State; reading Surum and then
    /// Sha256 separately could straddle a swap and pair values from two packages.
    /// </summary>
    public (string Surum, string Sha256) CaptureIdentity()
    {
        var state = Current;
        return (state.Definition.surum, state.Sha256);
    }
    /// <summary>
    /// Wraps a validated State so callers can hold it and activate it later without reaching the
    /// internal type.
    /// </summary>
    public sealed class PreparedPackage
    {
        internal State State { get; }
        internal PreparedPackage(State state) => State = state;
        public string Surum => State.Definition.surum;
    }
    /// <summary>
    /// Re-parses the embedded JSON, so the result has zeroed counters and a new generation,
    /// distinct from the State built in the constructor.
    /// </summary>
    public PreparedPackage PrepareEmbedded() => new(Prepare(embeddedJson, runExamples: false));
    /// <summary>
    /// beforeChange runs under the lock before the swap; if it throws, the exception leaves the
    /// lock and the old package stays active.
    /// </summary>
    public void Activate(PreparedPackage candidate, Action? beforeChange = null)
    {
        lock (applyGate)
        {
            beforeChange?.Invoke();
            Interlocked.Exchange(ref active, candidate.State);
        }
    }
    public void UseEmbedded(Action? beforeChange = null)
    {
        // Prepared outside the lock so parsing does not hold up Apply; only the callback and the
        // swap run inside it.
        var state = Prepare(embeddedJson, runExamples: false);
        lock (applyGate) { beforeChange?.Invoke(); Interlocked.Exchange(ref active, state); }
    }
    /// <summary>
    /// Same path as Apply but with count false, so no rule counters are incremented and no
    /// protected words are passed.
    /// </summary>
    public TermRulesV4Result WarmUp(string text)
    {
        lock (applyGate) return TermRulesV4.ApplyWithPackage(text, null, package: Current, count: false);
    }
    /// <summary>
    /// Holding applyGate keeps the package from changing between reading Current and finishing the
    /// rewrite, so every match is counted against the State that produced it.
    /// </summary>
    public TermRulesV4Result Apply(string text, IReadOnlySet<string>? protectedWords = null)
    {
        lock (applyGate)
            return TermRulesV4.ApplyWithPackage(text, protectedWords, Current, count: true);
    }
    /// <summary>
    /// Nothing is swapped and beforeChange is not run when preparation fails; error then holds the
    /// reason.
    /// </summary>
    public bool TryActivate(string json, out string error, Action? beforeChange = null)
    {
        if (!TryPrepare(json, out var prepared, out error)) return false;
        Activate(prepared!, beforeChange);
        return true;
    }
    /// <summary>
    /// Besides Prepare, this runs CompileFullPackage, so a package that validates but fails to
    /// compile is still rejected. Known exception types become fixed "paket: ..." codes: a missing
    /// property raises KeyNotFoundException from GetProperty and becomes eksik_alan, and a value of
    /// the wrong JSON kind becomes alan_turu.
    /// </summary>
    public bool TryPrepare(string json, out PreparedPackage? prepared, out string error)
    {
        prepared = null;
        try
        {
            var state = Prepare(json);
            TermRulesV4.CompileFullPackage(state);
            prepared = new(state);
            error = "";
            return true;
        }
        catch (PackageException ex) { error = ex.Message; }
        catch (JsonException) { error = "paket: gecersiz_json"; }
        catch (ArgumentException) { error = "paket: gecersiz_deger"; }
        catch (InvalidOperationException) { error = "paket: alan_turu"; }
        catch (KeyNotFoundException) { error = "paket: eksik_alan"; }
        catch (FormatException) { error = "paket: alan_turu"; }
        return false;
    }
    /// <summary>
    /// Copies the counts under ordinal keys, reading each through Interlocked.Read so values being
    /// incremented are not torn.
    /// </summary>
    public IReadOnlyDictionary<string, long> Snapshot() => Current.Counts
        .ToDictionary(p => p.Key, p => Interlocked.Read(ref p.Value.Value), StringComparer.Ordinal);
    public sealed record CountSnapshot(long Generation, string Surum,
        IReadOnlyDictionary<string, long> Counts);
    /// <summary>
    /// Takes Current once so the generation, version and counts all describe one State; a changed
    /// Generation between two captures shows that the package was swapped and the counters
    /// restarted.
    /// </summary>
    public CountSnapshot CaptureCounts()
    {
        var state = Current;
        return new(state.Generation, state.Definition.surum, state.Counts
            .ToDictionary(p => p.Key, p => Interlocked.Read(ref p.Value.Value),
                StringComparer.Ordinal));
    }
    /// <summary>
    /// A class rather than a bare long so Interlocked can update the field by reference while the
    /// dictionary itself stays unchanged after construction.
    /// </summary>
    internal sealed class Counter { internal long Value; }
    internal sealed class State
    {
        /// <summary>
        /// Holds one compiled object per path type, built lazily and only for this State, so a
        /// swapped package never reuses another package's compiled form.
        /// </summary>
        private readonly System.Collections.Concurrent.ConcurrentDictionary<Type,
            Lazy<object>> compiled = new();
        public State(Package definition, string sha256)
        {
            Sha256 = sha256;
            Generation = Interlocked.Increment(ref nextGeneration);
            Definition = definition;
            // Keys come from the rule ids, which Prepare has already checked are unique; a
            // duplicate id would make ToDictionary throw.
            Counts = definition.kurallar.ToDictionary(r => r.id, _ => new Counter(),
                StringComparer.Ordinal);
        }
        internal string Sha256 { get; }
        internal long Generation { get; }
        internal Package Definition { get; }
        internal Dictionary<string, Counter> Counts { get; }
        /// <summary>
        /// GetOrAdd may build more than one Lazy under contention, but only the stored one has its
        /// Value read, so create runs once per TPath for this State.
        /// </summary>
        internal TCompiled Get<TPath, TCompiled>(Func<TCompiled> create) where TCompiled : class =>
            (TCompiled)compiled.GetOrAdd(typeof(TPath),
                _ => new Lazy<object>(() => create())).Value;
    }
    private static State Prepare(string json, bool runExamples = true)
    {
        // The cheap character count is checked first, then the UTF-8 byte count. For example,
        // 150,000 two-byte characters pass the Length test but give 300,000 bytes and fail.
        if (json is null || json.Length > 262_144 ||
            Encoding.UTF8.GetByteCount(json) > 262_144) Fail("paket", "boyut");
        // Nesting deeper than 16 levels makes Parse throw JsonException, which TryPrepare reports
        // as gecersiz_json.
        using var document = JsonDocument.Parse(json, new JsonDocumentOptions { MaxDepth = 16 });
        // Runs before reading any fields, so an object that repeats a name is rejected and each
        // name read later maps to only one value.
        CheckDuplicates(document.RootElement);
        var p = ReadPackage(document.RootElement);
        // The rule count is checked again here after ReadPackage.
        if (p.bicim != "kural-paketi/1" || !Good(p.surum) || p.kurallar is null ||
            p.kurallar.Length is < 1 or > 500) Fail("paket", "bicim_veya_liste");
        var seen = new HashSet<string>(StringComparer.Ordinal);
        foreach (var r in p.kurallar)
        {
            // Ids are limited to 64 ASCII letters, digits or underscores.
            if (r is null || !Good(r.id) || r.id.Length > 64 ||
                r.id.Any(c => !char.IsAsciiLetterOrDigit(c) && c != '_')) Fail("paket", "id");
            if (!seen.Add(r.id)) Fail(r.id, "yinelenen_id");
            // Each enumerated field must hold one of the listed literals; ek_islemi may also be
            // absent, and all three lists need 1 to 100 entries.
            if (r.tur is not ("esleme" or "kosullu") || !Good(r.hedef) || !Good(r.okunus) ||
                !Good(r.kaynak) || r.buyuk_harf is not ("sabit" or "kaynak") ||
                r.kime is not ("herkes" or "kisisel") || r.ek_islemi is not null and not
                ("uret" or "vad") || r.bicimler is null || r.ornek_dogru is null ||
                r.ornek_degil is null ||
                r.bicimler.Length is < 1 or > 100 || r.ornek_dogru.Length is < 1 or > 100 ||
                r.ornek_degil.Length is < 1 or > 100)
                Fail(r.id, "alan_veya_liste");
            // Collects the form texts so repeats are rejected and the condition's yalniz_bicimler
            // can be checked against them below.
            var forms = new HashSet<string>(StringComparer.Ordinal);
            foreach (var f in r.bicimler)
            {
                if (f is null || !Good(f.metin) || !forms.Add(f.metin) ||
                    f.ek is not (null or "tarih" or "vad" or "vad_i") ||
                    f.kesme is not ("istege_bagli" or "zorunlu" or "yok") ||
                    (f.hedef is not null && !Good(f.hedef)))
                    Fail(r.id, "bicim");
            }
            // Each positive example must be a pair of two usable strings.
            foreach (var e in r.ornek_dogru)
                if (e is null || e.Length != 2 || !Good(e[0]) || !Good(e[1]))
                    Fail(r.id, "ornek");
            if (r.ornek_degil.Any(e => !Good(e))) Fail(r.id, "ornek");
            var c = r.kosul;
            // A rule whose tur is "kosullu" needs a kosul, and any other rule must have none.
            if ((r.tur == "kosullu") != (c is not null)) Fail(r.id, "kosul");
            if (c is not null)
            {
                // A condition needs yz_baglami true or at least one word condition, so an empty
                // object fails here.
                if (!c.yz_baglami && c.olumsuz_kelime is null && c.yakin_kelime is null && c.onceki_kelime_degil is null)
                    Fail(r.id, "bos_kosul");
                if (c.olumsuz_kelime is not null) Prefixes(c.olumsuz_kelime.onekler, r.id);
                if (c.yakin_kelime is not null)
                {
                    Prefixes(c.yakin_kelime.onekler, r.id);
                    if (c.yakin_kelime.pencere is < 1 or > 32) Fail(r.id, "pencere");
                }
                if (c.onceki_kelime_degil is not null) Prefixes(c.onceki_kelime_degil.onekler, r.id);
                // When given, yalniz_bicimler must be non-empty and name only metin values of this
                // rule's own forms.
                if (c.yalniz_bicimler is not null &&
                    (c.yalniz_bicimler.Length == 0 || c.yalniz_bicimler.Any(f => !forms.Contains(f))))
                    Fail(r.id, "yalniz_bicimler");
            }
        }
        // The hash covers the exact JSON text, so reformatting the same rules changes Sha256.
        var s = new State(p, Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(json))).ToLowerInvariant());
        TermRulesV4.ValidatePackage(s, runExamples);
        return s;
    }
    /// <summary>
    /// Rejects null, blank, over-long text and any control character such as a tab or newline.
    /// </summary>
    private static bool Good(string? s) => !string.IsNullOrWhiteSpace(s) &&
        s.Length <= 2048 && !s.Any(char.IsControl);
    /// <summary>
    /// Rejects any property not in the allowed list, compared ordinally. A non-object value makes
    /// EnumerateObject throw InvalidOperationException, reported as alan_turu.
    /// </summary>
    private static void Fields(JsonElement e, params string[] allowed)
    {
        foreach (var p in e.EnumerateObject()) if (!allowed.Contains(p.Name, StringComparer.Ordinal)) Fail("paket", "bilinmeyen_alan");
    }
    private static string S(JsonElement e, string name) => e.GetProperty(name).GetString()!;
    /// <summary>
    /// An absent property and a JSON null both give null.
    /// </summary>
    private static string? Optional(JsonElement e, string name) => e.TryGetProperty(name, out var v) ? v.GetString() : null;
    /// <summary>
    /// An absent flag reads as false; a present non-boolean value throws.
    /// </summary>
    private static bool B(JsonElement e, string name) => e.TryGetProperty(name, out var v) && v.GetBoolean();
    private static string[] Strings(JsonElement e) => e.EnumerateArray().Select(v => v.GetString()!).ToArray();
    private static Package ReadPackage(JsonElement e)
    {
        Fields(e, "bicim", "surum", "kurallar");
        var rules = e.GetProperty("kurallar");
        // Checked before any rule is read, so an oversized array fails without reading its
        // elements.
        if (rules.GetArrayLength() is < 1 or > 500) Fail("paket", "kural_sayisi");
        return new Package { bicim = S(e, "bicim"), surum = S(e, "surum"), kurallar = e.GetProperty("kurallar").EnumerateArray().Select(ReadRule).ToArray() };
    }
    /// <summary>
    /// Forms are read inline with their own allowed field list; ornek_dogru is read as an array of
    /// string arrays.
    /// </summary>
    private static Rule ReadRule(JsonElement e)
    {
        Fields(e, "id", "tur", "bicimler", "hedef", "okunus", "buyuk_harf", "ek_islemi", "kosul", "ornek_dogru", "ornek_degil", "kime", "kaynak");
        var rule = new Rule
        {
            id = S(e, "id"), tur = S(e, "tur"), hedef = S(e, "hedef"), okunus = S(e, "okunus"), buyuk_harf = S(e, "buyuk_harf"), ek_islemi = Optional(e, "ek_islemi"), kime = S(e, "kime"), kaynak = S(e, "kaynak"),
            bicimler = e.GetProperty("bicimler").EnumerateArray().Select(f => { Fields(f, "metin", "harf_duyarli", "ek", "kesme", "hedef"); return new Form { metin = S(f, "metin"), harf_duyarli = B(f, "harf_duyarli"), ek = Optional(f, "ek"), kesme = S(f, "kesme"), hedef = Optional(f, "hedef") }; }).ToArray(),
            kosul = e.TryGetProperty("kosul", out var c) ? ReadCondition(c) : null,
            ornek_dogru = e.GetProperty("ornek_dogru").EnumerateArray().Select(Strings).ToArray(),
            ornek_degil = Strings(e.GetProperty("ornek_degil"))
        };
        return rule;
    }
    /// <summary>
    /// Each sub-condition has its own allowed fields; only yakin_kelime requires an integer
    /// pencere, so a missing one raises KeyNotFoundException.
    /// </summary>
    private static Condition ReadCondition(JsonElement e)
    {
        Fields(e, "yz_baglami", "olumsuz_kelime", "yakin_kelime", "onceki_kelime_degil", "yalniz_bicimler");
        PrefixCondition? negative = null;
        NearCondition? near = null;
        PreviousCondition? previous = null;
        if (e.TryGetProperty("olumsuz_kelime", out var v))
        {
            Fields(v, "onekler", "tam");
            negative = new PrefixCondition
            {
                onekler = Strings(v.GetProperty("onekler")),
                tam = B(v, "tam")
            };
        }
        if (e.TryGetProperty("yakin_kelime", out v))
        {
            Fields(v, "onekler", "tam", "pencere");
            near = new NearCondition
            {
                onekler = Strings(v.GetProperty("onekler")),
                tam = B(v, "tam"),
                pencere = v.GetProperty("pencere").GetInt32()
            };
        }
        if (e.TryGetProperty("onceki_kelime_degil", out v))
        {
            Fields(v, "onekler", "tam", "sayi");
            previous = new PreviousCondition
            {
                onekler = Strings(v.GetProperty("onekler")),
                tam = B(v, "tam"),
                sayi = B(v, "sayi")
            };
        }
        return new Condition
        {
            yz_baglami = B(e, "yz_baglami"),
            olumsuz_kelime = negative,
            yakin_kelime = near,
            onceki_kelime_degil = previous,
            yalniz_bicimler = e.TryGetProperty("yalniz_bicimler", out v) ? Strings(v) : null
        };
    }
    /// <summary>
    /// A prefix list needs 1 to 100 entries, each passing Good.
    /// </summary>
    private static void Prefixes(string[]? values, string id)
    {
        if (values is null || values.Length is < 1 or > 100 || values.Any(v => !Good(v))) Fail(id, "onekler");
    }
    /// <summary>
    /// Recurses through objects and arrays so repeated names are caught at any depth.
    /// </summary>
    private static void CheckDuplicates(JsonElement node)
    {
        if (node.ValueKind == JsonValueKind.Object)
        {
            var names = new HashSet<string>(StringComparer.Ordinal);
            foreach (var p in node.EnumerateObject())
            {
                if (!names.Add(p.Name)) Fail("paket", "yinelenen_alan");
                CheckDuplicates(p.Value);
            }
        }
        else if (node.ValueKind == JsonValueKind.Array) foreach (var v in node.EnumerateArray()) CheckDuplicates(v);
    }
    internal sealed class Package
    {
        public required string bicim { get; init; }
        public required string surum { get; init; }
        public required Rule[] kurallar { get; init; }
    }
    internal sealed class Rule
    {
        public required string id { get; init; }
        public required string tur { get; init; }
        public required Form[] bicimler { get; init; }
        public required string hedef { get; init; }
        public required string okunus { get; init; }
        public required string buyuk_harf { get; init; }
        public string? ek_islemi { get; init; }
        public Condition? kosul { get; init; }
        public required string[][] ornek_dogru { get; init; }
        public required string[] ornek_degil { get; init; }
        public required string kime { get; init; }
        public required string kaynak { get; init; }
    }
    internal sealed class Form
    {
        public required string metin { get; init; }
        public bool harf_duyarli { get; init; }
        public string? ek { get; init; }
        public required string kesme { get; init; }
        public string? hedef { get; init; }
    }
    internal sealed class Condition
    {
        public bool yz_baglami { get; init; }
        public PrefixCondition? olumsuz_kelime { get; init; }
        public NearCondition? yakin_kelime { get; init; }
        public PreviousCondition? onceki_kelime_degil { get; init; }
        public string[]? yalniz_bicimler { get; init; }
    }
    /// <summary>
    /// Base for the three word conditions, which share onekler and tam.
    /// </summary>
    internal class PrefixCondition
    {
        public required string[] onekler { get; init; }
        public bool tam { get; init; }
    }
    internal sealed class NearCondition : PrefixCondition
    {
        public required int pencere { get; init; }
    }
    internal sealed class PreviousCondition : PrefixCondition
    {
        public bool sayi { get; init; }
    }
    private sealed class PackageException : Exception
    {
        public PackageException(string message) : base(message) { }
    }
    /// <summary>
    /// Messages take the form "id: reason", using the rule id or "paket" for package-level
    /// failures, and TryPrepare returns them unchanged.
    /// </summary>
    internal static void Fail(string id, string reason) => throw new PackageException(id + ": " + reason);
}
