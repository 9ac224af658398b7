/*
 * Builds term-correction plans for a text on top of a Turkish word checker. YeniU8Araci caches
 * each word's verdict and wraps it as the ITurkishWordCheck that a TermCorrector consults. Oner
 * then runs that corrector and several post-passes. Checker failures seen inside the corrector are
 * parked in shared state and rethrown when planning ends, and any unknown verdict rejects the
 * whole plan with U8BilinmiyorException. Al builds an instance from a TermCorrectionService's load
 * task, and YeniU8Adaptor turns the plan into Duzenleme edits.
 */
#nullable enable

using System.Collections.Immutable;
using System.Runtime.CompilerServices;
using System.Runtime.ExceptionServices;
using GalvaRa.Core;
using GalvaRa.Core.Makbuz;
using ZemberekDotNet.Morphology;

namespace GalvaRa.Text.YeniHat;

public sealed class YeniU8Araci
{
    /// <summary>
    /// Loaded once per process on first use; the term list goes through YeniU8Ceza.HarfDuyarsiz
    /// before every instance shares it.
    /// </summary>
    private static readonly Lazy<(TermList Terimler, WordFrequencyTable Frekanslar)> Tablolar =
        new(() =>
        {
            var (terms, frequency) = TermCorrector.LoadShipped();
            return (YeniU8Ceza.HarfDuyarsiz(terms), frequency);
        });
    internal static TermList Terimler => Tablolar.Value.Terimler;
    private readonly ITurkishWordCheck? _denetci;
    private readonly TermCorrector? _eski;
    private readonly U8Ek _ek;
    /// <summary>
    /// Only definite Turkce or TurkceDegil verdicts are stored here, so a Bilinmiyor word is asked
    /// again on the next call.
    /// </summary>
    private readonly Dictionary<string, Turkcelik> _cache = new(StringComparer.Ordinal);
    private readonly object _failureGate = new();
    /// <summary>
    /// Failure captured by Check; nothing in this class clears it, so once set every Denetle call
    /// returns Bilinmiyor and every Oner call rethrows it.
    /// </summary>
    private ExceptionDispatchInfo? _failure;

    public YeniU8Araci(
        ITurkishWordCheck? denetci,
        MakbuzZemberek bilgi,
        TermCorrector? eski = null,
        U8Ek? ek = null)
    {
        _denetci = denetci;
        Bilgi = bilgi;
        _eski = eski;
        _ek = ek ?? U8Ek.Varsayilan;
        // With no corrector supplied but a ready checker, the shared tables are loaded here at
        // construction instead of in the first Oner call.
        if (eski is null && Hazir)
            _ = Tablolar.Value;

    }

    public bool EskiKararParitesi => _eski is not null;

    public MakbuzZemberek Bilgi { get; }
    public bool Hazir => Bilgi.durum == MakbuzZemberekDurum.Uygulandi && _denetci is not null;
    internal ITurkishWordCheck? Denetci => _denetci;
    public int OnbellekSayisi => _cache.Count;
    public bool Bilinmeyen { get; private set; }

    public bool YazimKapali
    {
        get
        {
            if (_eski is null) return false;
            lock (_eski)
                return SpellFailed(_eski);
        }
    }

    [UnsafeAccessor(UnsafeAccessorKind.Field, Name = "_spellMorphologyFailed")]
    private static extern ref bool SpellFailed(TermCorrector corrector);

    /// <summary>
    /// Order matters: a recorded failure wins over the cache, and the cache is read before
    /// readiness. Cancellation propagates, non-critical checker errors become Bilinmiyor and set
    /// Bilinmeyen, and critical ones escape.
    /// </summary>
    public Turkcelik Denetle(string word)
    {
        lock (_failureGate)
        {
            if (_failure is not null)
            {
                Bilinmeyen = true;
                return Turkcelik.Bilinmiyor;
            }
        }
        if (_cache.TryGetValue(word, out var cached))
            return cached;
        if (!Hazir)
        {
            Bilinmeyen = true;
            return Turkcelik.Bilinmiyor;
        }
        try
        {
            cached = _denetci!.IsTurkish(word)
                ? Turkcelik.Turkce
                : Turkcelik.TurkceDegil;
        }
        catch (OperationCanceledException)
        {
            throw;
        }
        catch (Exception ex) when (!TextFailure.IsCritical(ex))
        {
            Bilinmeyen = true;
            return Turkcelik.Bilinmiyor;
        }
        _cache[word] = cached;
        return cached;
    }

    /// <summary>
    /// Check is the word check handed to each TermCorrector. It catches cancellation and critical
    /// errors coming out of Denetle, answers true and parks the exception for Oner's finally block.
    /// </summary>
    private sealed class Check(YeniU8Araci owner) : ITurkishWordCheck
    {
        public bool IsTurkish(string word)
        {
            lock (owner._failureGate)
                if (owner._failure is not null)
                    return true;
            // Bilinmiyor is reported as Turkish; the unknown verdict still surfaces through
            // Bilinmeyen after planning.
            try { return owner.Denetle(word) != Turkcelik.TurkceDegil; }
            catch (Exception ex) when (ex is OperationCanceledException
                || TextFailure.IsCritical(ex))
            {
                // The first captured exception is kept, unless the new one is critical and the
                // stored one is not.
                lock (owner._failureGate)
                    if (owner._failure is null
                        || (!TextFailure.IsCritical(owner._failure.SourceException)
                            && TextFailure.IsCritical(ex)))
                        owner._failure = ExceptionDispatchInfo.Capture(ex);
                return true;
            }
        }
    }

    internal IReadOnlyList<U8PlanDuzenleme> Oner(
        string text,
        IReadOnlySet<string> keep,
        IReadOnlyList<Aralik> locks)
    {
        TermList terms;
        WordFrequencyTable frequency;
        (terms, frequency) = Tablolar.Value;
        // Reset for each call; Denetle sets it during planning, and after the finally block it
        // decides whether the plan is rejected.
        Bilinmeyen = false;
        if (_ek.TrKelimeler.Count > 0)
        {
            var genis = new HashSet<string>(keep, StringComparer.Ordinal);
            genis.UnionWith(_ek.TrKelimeler);
            keep = genis;
        }
        IReadOnlyList<U8PlanDuzenleme> exact = [];
        if (!_ek.Yeni.IsEmpty)
        {
            var canonical = YeniU8Terimleri.KanonikAraliklar(text);
            // Exact matches skip spans that overlap a lock or a canonical range, using half-open
            // overlap: start 5, length 3 ([5,8)) hits a range 7..10 since 5 < 10 and 8 > 7, while
            // [5,7) does not because 7 > 7 fails.
            exact = TermCorrector.YeniU8TamEslesmeler(
                text, _ek.Yeni, keep,
                (start, length) => locks.Any(k => start < k.Son && start + length > k.Baslangic)
                    || canonical.Any(k => start < k.Son && start + length > k.Baslangic),
                word => Denetle(word) == Turkcelik.TurkceDegil);
        }
        var corrector = new TermCorrector(
            terms, frequency, new Check(this), 0.24);
        IReadOnlyList<U8PlanDuzenleme> planned;
        try
        {
            planned = corrector.YeniU8Plani(text, keep);
            // The closure lets TekUnluEki build another plan over YeniU8Ceza.Bugunku(terms), with
            // the same frequency table and keep set.
            planned = YeniU8Ceza.TekUnluEki(
                text,
                planned,
                () => new TermCorrector(
                        YeniU8Ceza.Bugunku(terms),
                        frequency,
                        new Check(this),
                        0.24)
                    .YeniU8Plani(text, keep));
            planned = YeniU8Terimleri.EkliAdaylariTamamla(
                text, keep, corrector, planned);
            planned = YeniU8Terimleri.VsCodeIkilisi(
                text, keep, locks, planned);
            // Exact matches take precedence: a planned edit that overlaps any of them is dropped,
            // and the union is re-sorted by start offset.
            if (exact.Count is not 0)
                planned = exact.Concat(planned.Where(e => !exact.Any(n =>
                        e.Baslangic < n.Baslangic + n.Uzunluk
                        && e.Baslangic + e.Uzunluk > n.Baslangic)))
                    .OrderBy(e => e.Baslangic)
                    .ToArray();
            planned = _ek.Suz(text, planned);
        }
        finally
        {
            ExceptionDispatchInfo? failure;
            lock (_failureGate)
                failure = _failure;
            // This runs even when planning threw, so a captured checker failure replaces any
            // exception from the try block.
            failure?.Throw();
        }
        // Any unknown verdict during this call rejects the whole plan instead of returning part of
        // it.
        if (Bilinmeyen)
            throw new U8BilinmiyorException();
        return planned;
    }

    public static YeniU8Araci Al(
        TermCorrectionService service,
        U8Ek? ek = null)
    {
        // Reads the service's private _load task while holding its private _gate lock.
        lock (Gate(service))
        {
            var task = Load(service);
            // No task, or an unfinished one, gives Hazirlaniyor. A successful task with a non-null
            // corrector gives Uygulandi, and a faulted or cancelled task or a null result gives
            // Hata.
            var durum = task is null || !task.IsCompleted
                ? MakbuzZemberekDurum.Hazirlaniyor
                : task.IsCompletedSuccessfully && task.Result is not null
                    ? MakbuzZemberekDurum.Uygulandi
                    : MakbuzZemberekDurum.Hata;
            // Only the Uygulandi case passes the result's checker and corrector. Passing the
            // non-null corrector keeps the constructor from loading the shared tables.
            return new(
                durum == MakbuzZemberekDurum.Uygulandi ? task!.Result!.YeniU8Denetcisi : null,
                new()
                {
                    durum = durum,
                    deneme_sayisi = task is null ? 0 : 1,
                    nesil = 0
                },
                durum == MakbuzZemberekDurum.Uygulandi ? task!.Result : null,
                ek);
        }
    }

    [UnsafeAccessor(UnsafeAccessorKind.Field, Name = "_gate")]
    private static extern ref object Gate(TermCorrectionService service);

    [UnsafeAccessor(UnsafeAccessorKind.Field, Name = "_load")]
    private static extern ref Task<TermCorrector?> Load(TermCorrectionService service);
}

internal sealed class U8BilinmiyorException : Exception;

public sealed class YeniU8Adaptor(IReadOnlySet<string>? korunan = null) : IMetinKatmani
{
    public ValueTask<DuzenlemePlani> OnerAsync(
        MetinGorunumu girdi, DikteAnlik anlik, CancellationToken ct)
    {
        ct.ThrowIfCancellationRequested();
        var keep = new HashSet<string>(
            anlik.U8Korunan, StringComparer.Ordinal);
        if (korunan is not null)
            keep.UnionWith(korunan);
        var canonical = YeniU8Terimleri.KanonikAraliklar(girdi.Metin);
        var planlanan = anlik.U8.Oner(
            girdi.Metin,
            keep,
            girdi.Kilitler);
        // Oner runs synchronously, so cancellation is checked before and after it; its exceptions,
        // including U8BilinmiyorException, reach the caller.
        ct.ThrowIfCancellationRequested();
        // Planned edits that overlap a canonical range are dropped. The rest take their
        // replacement from KaynakEki, applied to the source slice and the target.
        var components = planlanan
            .Where(e => !canonical.Any(k => e.Baslangic < k.Son
                && e.Baslangic + e.Uzunluk > k.Baslangic))
            .Select(e => new Duzenleme(new(e.Baslangic, e.Uzunluk),
                YeniU8Terimleri.KaynakEki(girdi.Metin.Substring(e.Baslangic, e.Uzunluk), e.Hedef),
                "K05", "U8")
            { Kaynak = DuzenlemeKaynagi.Bulanik, SonKatmanKoru = true });
        // Each canonical range becomes a self-replacing KesinGovde-locked edit unless an input
        // lock fully contains it. For example, a lock [0,10) contains [3,10) since 0 <= 3 and 10
        // is not below 10.
        var kanonik = canonical
            .Where(k => !girdi.Kilitler.Any(b => b.Baslangic <= k.Baslangic
                && !(b.Son < k.Son)))
            .Select(k => new Duzenleme(k,
            girdi.Metin.Substring(k.Baslangic, k.Uzunluk), "K05", "U8-KANONIK")
        { Kaynak = DuzenlemeKaynagi.Bulanik,
            Kilit = KilitTuru.KesinGovde, SonKatmanKoru = true });
        return ValueTask.FromResult(
            new DuzenlemePlani(girdi.Surum, [.. components, .. kanonik]));
    }
}
