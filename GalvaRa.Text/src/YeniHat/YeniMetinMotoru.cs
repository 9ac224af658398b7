/*
 * Measures per-stage timings for one run and keeps recent results in a bounded history.
 * YeniSureOlcumu adds Stopwatch ticks and outcomes per YeniSpan, fed directly through Basla and
 * Bitir or through a YeniSureKapsami scope from Olc. Baslat must run first. Tamamla then converts
 * the timings to microseconds once and appends the record to a YeniSureTamponu, which is the
 * process-wide Surec unless another buffer was given. Makbuz exposes the finished timings as a
 * receipt.
 */
#nullable enable

using System.Diagnostics;
using GalvaRa.Core.Makbuz;

namespace GalvaRa.Text.YeniHat;

/// <summary>
/// Fixed-capacity ring buffer under one lock; when it is full, each write replaces the oldest
/// record and is counted in Tasma.
/// </summary>
public sealed class YeniSureTamponu
{
    private readonly YeniSureKaydi[] _kayitlar;
    private int _bas;
    private int _sayi;
    private long _tasma;
    private readonly object _kilit = new();

    public YeniSureTamponu(int kapasite)
    {
        ArgumentOutOfRangeException.ThrowIfNegativeOrZero(kapasite);
        _kayitlar = new YeniSureKaydi[kapasite];
    }

    public int Sayi { get { lock (_kilit) return _sayi; } }
    public long Tasma { get { lock (_kilit) return _tasma; } }
    public static YeniSureTamponu Surec { get; } = new(512);

    public void Yaz(in YeniSureKaydi kayit)
    {
        lock (_kilit)
        {
            // Example with capacity 3: after A, B and C, writing D lands in slot 0 and moves _bas
            // to 1, so Oku(0) is B and Oku(2) is D at (1 + 2) % 3 = 0.
            if (_sayi == _kayitlar.Length)
            {
                _kayitlar[_bas] = kayit;
                _bas = (_bas + 1) % _kayitlar.Length;
                _tasma++;
                return;
            }
            _kayitlar[(_bas + _sayi) % _kayitlar.Length] = kayit;
            _sayi++;
        }
    }

    public YeniSureKaydi Oku(int sira)
    {
        lock (_kilit)
        {
            // The unsigned compare rejects negative indexes as well as those at or past Sayi;
            // index 0 is the oldest record kept.
            if ((uint)sira >= (uint)_sayi)
                throw new ArgumentOutOfRangeException(nameof(sira));
            return _kayitlar[(_bas + sira) % _kayitlar.Length];
        }
    }
}

public sealed class YeniSureOlcumu : IDisposable
{
    private readonly bool _etkin;
    private readonly YeniSureTamponu? _tampon;
    /// <summary>
    /// Sequence counter shared by all measurements and advanced atomically in Baslat.
    /// </summary>
    private static long _sira;
    private YeniSureKaydi _kayit;
    private YeniSpanDizisi _ticks;
    private long _baslangic;
    private bool _bitti;
    private bool _katmanHatasi;

    public YeniSureOlcumu(bool etkin = true, YeniSureTamponu? tampon = null)
    {
        _etkin = etkin;
        _tampon = tampon;
    }

    public bool Etkin => _etkin;

    public void FaithfulCalisti() { if (!_bitti) _kayit.FaithfulCalisma++; }

    public void Baslat()
    {
        // Runs once, since a non-zero start timestamp means the run has started; Tamamla records
        // nothing until this has run.
        if (!_etkin || _baslangic != 0) return;
        _kayit.Sira = Interlocked.Increment(ref _sira);
        _baslangic = Stopwatch.GetTimestamp();
    }

    public long Basla() => _etkin ? Stopwatch.GetTimestamp() : 0;

    public YeniSureKapsami Olc(YeniSpan span) => new(this, span, Basla());

    public void KatmanKaydi(YeniSpan? span, MakbuzL kayit)
    {
        if (!_etkin || _bitti) return;
        var sonuc = YeniHatMakbuzu.KatmanSonucu(kayit);
        if (sonuc == YeniSpanSonucu.Hata) _katmanHatasi = true;
        // A span's outcome only rises to the greater value, and a Hata layer result also marks the
        // whole run.
        if (span is { } alan && sonuc > _ticks[(int)alan].Sonuc)
            _ticks[(int)alan].Sonuc = sonuc;
    }

    public void Bitir(YeniSpan span, long baslangic, YeniSpanSonucu sonuc)
    {
        if (!_etkin || _bitti) return;
        ref var alan = ref _ticks[(int)span];
        // Elapsed ticks are added, so a span measured several times reports its total.
        alan.Us += Stopwatch.GetTimestamp() - baslangic;
        if (sonuc > alan.Sonuc) alan.Sonuc = sonuc;
    }

    /// <summary>
    /// Uses decimal so that ticks times one million cannot overflow long. With a Frequency of
    /// 10,000,000, 25,000 ticks give 2,500 microseconds.
    /// </summary>
    private static long Us(long ticks) =>
        (long)((decimal)ticks * 1_000_000 / Stopwatch.Frequency);

    public YeniSureKaydi Tamamla(YeniSpanSonucu sonuc = YeniSpanSonucu.Uygulandi)
    {
        if (!_etkin || _bitti || _baslangic == 0)
            return _kayit;
        var hat = Stopwatch.GetTimestamp() - _baslangic;
        _bitti = true;
        long ic = 0;
        // Slots below Bos are stages. A Hata in any stage makes the overall outcome Hata, and
        // their clamped microseconds are summed for the gap.
        for (var i = 0; i < (int)YeniSpan.Bos; i++)
        {
            var us = _ticks[i].Us;
            _kayit.Spanler[i] = new()
            {
                Us = Us(Math.Max(0, us)),
                Sonuc = _ticks[i].Sonuc
            };
            if (_ticks[i].Sonuc == YeniSpanSonucu.Hata)
                sonuc = YeniSpanSonucu.Hata;
            ic += _kayit.Spanler[i].Us;
        }
        // The Bos slot holds the whole run's time and is marked Hata if any layer reported Hata.
        _kayit.Spanler[(int)YeniSpan.Bos] = new()
        {
            Us = Us(hat),
            Sonuc = _katmanHatasi
                ? YeniSpanSonucu.Hata
                : sonuc
        };
        // Time not covered by any stage: a 1,000 µs run whose stages sum to 850 µs leaves 150.
        _kayit.BoslukUs = Us(hat) - ic;
        (_tampon ?? YeniSureTamponu.Surec).Yaz(_kayit);
        return _kayit;
    }

    public MakbuzTextSure? Makbuz()
    {
        // Null until Tamamla has finished an enabled measurement.
        if (!_etkin || !_bitti) return null;
        return new()
        {
            Normalize = _kayit.Spanler[(int)YeniSpan.Normalize].Us,
            Lexicon = _kayit.Spanler[(int)YeniSpan.Lexicon].Us,
            UserTerms = _kayit.Spanler[(int)YeniSpan.LexiconK01K03].Us,
            Meaning = _kayit.Spanler[(int)YeniSpan.MeaningK04].Us,
            Numbers = _kayit.Spanler[(int)YeniSpan.FilterK02].Us,
            Spell = _kayit.Spanler[(int)YeniSpan.SpellPhase2].Us,
            V4 = _kayit.Spanler[(int)YeniSpan.NcalmST4U7].Us,
            U8 = _kayit.Spanler[(int)YeniSpan.U8].Us,
            Final = _kayit.Spanler[(int)YeniSpan.FinalK06].Us,
            MeaningEskiFaithful = _kayit.Spanler[(int)YeniSpan.EskiFaithful].Us,
            EkKesme = _kayit.Spanler[(int)YeniSpan.CoreEkKesme].Us,
            TextCoreTotal = _kayit.Spanler[(int)YeniSpan.Bos].Us,
            SpanDisi = _kayit.BoslukUs,
            faithful_calisma = _kayit.FaithfulCalisma
        };
    }

    public static string Ad(YeniSpan span) => span switch
    {
        YeniSpan.EskiFaithful => "Meaning.EskiFaithful",
        _ => span.ToString()
    };

    /// <summary>
    /// Disposing without an earlier Tamamla records the run as Hata; after Tamamla it does nothing.
    /// </summary>
    public void Dispose() => Tamamla(YeniSpanSonucu.Hata);
}

/// <summary>
/// Scope for one span that reports at most once; Dispose without an earlier Bitir reports Hata.
/// </summary>
public struct YeniSureKapsami : IDisposable
{
    private readonly YeniSureOlcumu? _olcum;
    private readonly YeniSpan _span;
    private readonly long _baslangic;
    private bool _bitti;

    public YeniSureKapsami(
        YeniSureOlcumu? olcum,
        YeniSpan span,
        long baslangic)
    {
        _olcum = olcum;
        _span = span;
        _baslangic = baslangic;
        _bitti = false;
    }

    public void Bitir(YeniSpanSonucu sonuc)
    {
        if (_bitti) return;
        _bitti = true;
        _olcum?.Bitir(_span, _baslangic, sonuc);
    }

    public void Bitir(MakbuzL kayit) =>
        Bitir(YeniHatMakbuzu.KatmanSonucu(kayit));

    public void Dispose() => Bitir(YeniSpanSonucu.Hata);
}
