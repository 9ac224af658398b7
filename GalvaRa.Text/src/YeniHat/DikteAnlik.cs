/*
 * Builds one immutable snapshot of the dictation text resources: the personal term list, the V4
 * rule plan, the exact-match package, the protected-word set, the meaning gate and an optional U8
 * tool. Al loads each resource through a local guard that swaps in an empty or default value when
 * the read fails, clears that resource's readiness flag and logs a degraded record. The flags, the
 * collected records and the fallback values are all copied onto the returned record. Personal
 * terms are read first, and the personal mappings and protected set are built only when that read
 * succeeded.
 */
using System.Collections.Immutable;
using System.Threading;
using GalvaRa.Core;
using GalvaRa.Core.Makbuz;
using GalvaRa.Core.Text;

namespace GalvaRa.Text.YeniHat;

public sealed record DikteAnlik(
    Guid Id,
    ITextPipeline Normalleyici,
    ITextPipeline EskiKapi,
    Func<string, IReadOnlyList<KesinGovde>> Paket,
    Func<string, IReadOnlyList<KesinGovde>> Kelimelerim,
    int KelimelerimSayisi,
    (string Surum, string Sha256) PaketKimligi,
    bool PaketGomulu)
{
    /// <summary>
    /// Fallback V4 plan for when the rule package cannot be read: its planner returns empty
    /// decision lists for every input.
    /// </summary>
    private static readonly V4PlanAnlik BosV4 = new((_, _) => new V4PlanKararlari([], []), [], "kaynak-yok", new('0', 64));
    /// <summary>
    /// Cached hash of the embedded rule package and its lock object; both start null and are filled
    /// by GomuluPaketSha256Al.
    /// </summary>
    private static string? gomuluPaketSha256;
    private static object? gomuluPaketKilidi;

    public YeniSayiDurumu Sayilar { get; init; } = new();
    public bool KorumaHazir { get; init; } = true;
    public bool KelimelerimHazir { get; init; } = true;
    public bool PaketHazir { get; init; } = true;
    public bool KesinPaketHazir { get; init; } = true;
    public bool KapiHazir { get; init; } = true;
    public YeniPaketDurumu? PaketDurumu { get; init; }
    public IReadOnlyList<MakbuzL> HataKayitlari { get; init; } = [];
    public Func<string, string, bool, bool, bool> AnlamDenetimi { get; init; } =
        YeniAnlamKoprusu.Izinli;
    public YeniU8Araci? U8 { get; init; }
    public IReadOnlyList<string> EkTerimler { get; init; } = [];
    public IReadOnlySet<string> U8Korunan { get; init; } =
        ImmutableHashSet<string>.Empty;

    /// <summary>
    /// LazyInitializer computes the embedded package hash at most once per process, even when
    /// several threads call this at the same time.
    /// </summary>
    private static string GomuluPaketSha256Al() =>
        LazyInitializer.EnsureInitialized(
            ref gomuluPaketSha256,
            ref gomuluPaketKilidi,
            () => new KuralPaketi().CaptureIdentity().Sha256);

    public V4PlanAnlik V4 { get; init; } = BosV4;

    public static DikteAnlik Al(
        string baseDirectory,
        PersonalTermStoreSnapshot words,
        Func<YeniU8Araci?>? u8Al = null,
        Action<string>? kaynakDenetimi = null,
        KuralPaketi? kuralPaketi = null,
        YeniPaketDurumu? paketDurumu = null)
    {
        // Collects one K03 degraded record for each failed resource read; it becomes
        // HataKayitlari.
        var records = new List<MakbuzL>();
        var personalReady = true;
        var protectionReady = true;
        var v4Ready = true;
        var exactReady = true;
        var gateReady = true;
        // Shared guard for every resource read: it runs the optional kaynakDenetimi hook, then the
        // reader. Cancellation is rethrown, and critical failures skip the handler.
        T Kaynak<T>(string id, Func<T> read, T fallback, Action failed)
        {
            try {
                kaynakDenetimi?.Invoke(id);
                var value = read();
                // A null result is turned into an exception so that it takes the same fallback
                // path as a failed read.
                return value is null ? throw new InvalidOperationException() : value;
            }
            catch (OperationCanceledException) { throw; }
            catch (Exception exception) when (!TextFailure.IsCritical(exception)) {
                failed();
                records.Add(YeniHataSiniri.Veri(
                    "K03",
                    DegradedClassification.DerinKaynak,
                    id));
                return fallback;
            }
        }

        // Copies each term with its Variants turned into an immutable array, so later changes to
        // the source snapshot cannot reach this object.
        var terms = Kaynak(
            "VERI-KELIMELERIM",
            () => ImmutableArray.ToImmutableArray(words.Terms.Select(
                t => t with { Variants = ImmutableArray.ToImmutableArray(t.Variants) })),
            ImmutableArray<PersonalTermDefinition>.Empty,
            () => personalReady = false);
        var v4 = Kaynak(
            "VERI-V4-PAKETI",
            () => kuralPaketi is null
                ? YeniV4PlanKoprusu.Al()
                : YeniV4PlanKoprusu.Al(kuralPaketi),
            BosV4,
            () => v4Ready = false);
        // The identity comes from whichever plan was loaded, so after a failure it is BosV4's.
        var identity = (v4.Surum, v4.Sha256);
        // Terms count as enabled only if they loaded and the store has them switched on.
        var enabled = personalReady && words.Enabled;
        var noExact = (string _) => Array.Empty<KesinGovde>();
        var paket = Kaynak(
            "VERI-KESIN-PAKETI",
            () => YeniKesinEslemeKoprusu.Paket(baseDirectory),
            noExact,
            () => exactReady = false);
        // When the term read failed, the later personal resources are not attempted and stay
        // empty.
        var kelimelerim = personalReady
            ? Kaynak(
                "VERI-KELIMELERIM",
                () => YeniKesinEslemeKoprusu.Kelimelerim(terms, enabled),
                noExact,
                () => personalReady = false)
            : noExact;
        var korunan = personalReady
            ? Kaynak(
                "VERI-KORUMA",
                () => ImmutableHashSet.ToImmutableHashSet(
                    TermCorrectionService.BuildKeep(
                        enabled
                            ? terms.Select(t => t.Canonical)
                            : Array.Empty<string>()),
                    StringComparer.Ordinal),
                ImmutableHashSet<string>.Empty,
                () => protectionReady = false)
            : ImmutableHashSet<string>.Empty;
        // Protection is not ready whenever personal terms failed, even though the protected-set
        // read was skipped without error.
        protectionReady &= personalReady;
        var gate = Kaynak(
            "VERI-ANLAM-KAPI",
            () => MetinGirdileri.Pipeline(
                baseDirectory,
                new PersonalTermStoreSnapshot(enabled, terms)),
            (ITextPipeline)new FaithfulTurkishTextPipeline(),
            () => gateReady = false);
        // A failed U8 read clears no flag: it only logs a record and leaves U8 null.
        var u8 = u8Al is null ? null : Kaynak(
            "VERI-U8",
            u8Al,
            (YeniU8Araci?)null,
            () => { });
        // PaketGomulu is true only when V4 loaded and its hash matches the embedded package's
        // hash. Any error while comparing yields false.
        var genuine = v4Ready && Kaynak(
            "VERI-V4-KIMLIK",
            () => identity.Item2 == GomuluPaketSha256Al(),
            false,
            () => { });
        return new DikteAnlik(
            Guid.NewGuid(),
            new FaithfulTurkishTextPipeline(),
            gate,
            paket,
            kelimelerim,
            enabled ? terms.Length : 0,
            identity,
            genuine) {
            V4 = v4,
            U8 = u8,
            PaketDurumu = paketDurumu,
            PaketHazir = v4Ready,
            KesinPaketHazir = exactReady,
            KelimelerimHazir = personalReady,
            KorumaHazir = protectionReady,
            KapiHazir = gateReady,
            HataKayitlari = records,
            EkTerimler = enabled
                ? ImmutableArray.ToImmutableArray(terms.Select(t => t.Canonical))
                : ImmutableArray<string>.Empty,
            U8Korunan = korunan
        };
    }
}
