using GalvaRa.Core;
using ZemberekDotNet.Morphology;

namespace GalvaRa.Text;

/// <summary>Term düzeltme + Türkçe yazım düzeltmenin TEKTEN sahibi.
/// Model/sözlük <b>arka plan iş parçacığında</b> BİR KERE tembelden yüklenir. Hazır değilse metin
/// OLDUĞU GİBİ döner: dikte <i>asla</i> bundan dolayı geciktirilmez veya başarısız olmaz.
///
/// <para><b>Düzeltmek 2 ayrı iş:</b> <see cref="Apply"/> (term düzeltme) ve <see cref="RepairSpelling"/>
/// (Türkçe yazım düzeltme). Düzeltici aynı anda tek çağrıya hizmet eder.</para></summary>
public sealed class TermCorrectionService
{
    private readonly Func<ITurkishWordCheck?> _createCheck;
    private readonly Func<IEnumerable<string>> _userWords;
    private readonly Action<string, object?> _log;
    private readonly Action<string>? _journal;
    /// <summary>
    /// Null until the first Warm, Apply or RepairSpelling; after that the same task is reused and
    /// loading is never retried, even when it yielded null.
    /// </summary>
    private Task<TermCorrector?>? _load;
    /// <summary>
    /// Guards only the creation of _load; calls into the corrector lock on the corrector itself.
    /// </summary>
    private readonly object _gate = new();

    public TermCorrectionService(Func<ITurkishWordCheck?> createCheck, Func<IEnumerable<string>> userWords, Action<string, object?> log, Action<string>? journal = null)
    {
        _createCheck = createCheck; _userWords = userWords; _log = log; _journal = journal;
    }

    public static TermCorrectionService CreateDefault(Func<IEnumerable<string>> userWords, Action<string, object?> log, Action<string> journal)
        => new(() => new ZemberekTurkishWordCheck(ZemberekDotNet.Morphology.TurkishMorphology.CreateWithDefaults()), userWords, log, journal);

    /// <summary>Arka planda yüklemeyi BAŞLATIR (dikte uygulaması bunu açılışta çağırabilir).</summary>
    public Task Warm() { lock (_gate) return _load ??= Task.Run(Load); }

    /// <summary>Metni düzeltir: kullanıcı terimleri korunur; <paramref name="additionalKeep"/> = EK koruma kelimeleri
    /// (null ise davranış EŞDEĞERDİR). Hazır değilse (model henüz yüklenmemiş) metin olduğu gibi döner.</summary>
    public string Apply(string text, IReadOnlySet<string>? additionalKeep = null)
    {
        if (string.IsNullOrWhiteSpace(text)) return text;
        Task<TermCorrector?> load;
        // This only reads the task state and never waits, so dictation is not held up by a load
        // still running.
        lock (_gate) load = _load ??= Task.Run(Load);
        var correcter = load.IsCompletedSuccessfully ? load.Result : null;
        // "unavailable" means loading has finished without a corrector; "not_ready" means it is
        // still running.
        if (correcter is null) { _log("term_fix", new { status = load.IsCompleted ? "unavailable" : "not_ready" }); return text; }
        try
        {
            var swFix = System.Diagnostics.Stopwatch.StartNew();
            // The user-word set is rebuilt on every call, so edits to the user words apply without
            // a reload.
            var kisi = Keep();
            if (additionalKeep is not null) kisi.UnionWith(additionalKeep);
            TermCorrection result;
            // The corrector serves one call at a time; Apply and RepairSpelling both lock on the
            // same instance.
            lock (correcter) result = correcter.Correct(text, kisi);
            _log("term_fix", new { changes = result.Changes.Count, ms = swFix.ElapsedMilliseconds });
            foreach (var c in result.Changes) _journal?.Invoke(c.Before + " → " + c.After + "\t" + c.Term);
            return result.Text;
        }
        catch (Exception ex) when (!TextFailure.IsCritical(ex)) { _log("term_fix", new { status = "failed", error = ex.GetType().Name }); return text; }
    }

    /// <summary>Tam cümledeki Türkçe yazım düzeltmesi; <paramref name="keep"/> kelimeleri korunur. Hazır değilse veya
    /// hata olursa metin olduğu gibi döner; değişiklik sayısı ve süre her durumda log edilir.</summary>
    public string RepairSpelling(string text, IReadOnlySet<string> keep)
    {
        if (string.IsNullOrWhiteSpace(text)) return text;
        var sw = System.Diagnostics.Stopwatch.StartNew();
        int changes = 0;
        try
        {
            Task<TermCorrector?> load;
            lock (_gate) load = _load ??= Task.Run(Load);
            // When the model is not ready, the finally block still logs zero changes.
            if (!load.IsCompletedSuccessfully || load.Result is not { } correcter) return text;
            TurkishSpellResult result;
            lock (correcter) result = correcter.RepairTurkishSpelling(text, keep);
            changes = result.Changes.Count;
            return result.Text;
        }
        catch (Exception ex) when (!TextFailure.IsCritical(ex)) { return text; }
        finally { _log("turkish_spell_fix", new { changes, ms = sw.ElapsedMilliseconds }); }
    }

    private HashSet<string> Keep()
    {
        var keep = new HashSet<string>(StringComparer.Ordinal);
        // Failures while reading user words leave the keep set empty or partial instead of failing
        // the correction.
        try { AddKeep(keep, _userWords()); } catch (Exception ex) when (!TextFailure.IsCritical(ex)) { }
        return keep;
    }

    public static HashSet<string> BuildKeep(IEnumerable<string> phrases)
    {
        var keep = new HashSet<string>(StringComparer.Ordinal);
        AddKeep(keep, phrases);
        return keep;
    }

    /// <summary>
    /// Phrases are split on whitespace and stored lowercased in Turkish, so "Claude Code" protects
    /// "claude" and "code" separately; null phrases add nothing.
    /// </summary>
    private static void AddKeep(HashSet<string> keep, IEnumerable<string> phrases)
    {
        foreach (var p in phrases)
        foreach (var w in (p ?? "").Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries))
            keep.Add(TermCorrector.TurkishLower(w));
    }

    private TermCorrector? Load()
    {
        var sw = System.Diagnostics.Stopwatch.StartNew();
        try
        {
            var (terms, langWords) = TermCorrector.LoadShipped();
            // Model construction runs on a thread-pool thread; a failure logs and returns null,
            // which leaves the service permanently returning text unchanged.
            var corr = new TermCorrector(terms, langWords, _createCheck(), 0.24);
            _log("term_fix_load", new { status = "ready", ms = sw.ElapsedMilliseconds });
            return corr;
        }
        catch (Exception ex) when (!TextFailure.IsCritical(ex)) { _log("term_fix_load", new { status = "failed", error = ex.GetType().Name, ms = sw.ElapsedMilliseconds }); return null; }
    }
}

/// <summary>Zemberek tabanlı Türkçe kelime kontrolü: kelimenin çözümlemesi varsa Türkçe sayılır; kökler
/// çözümlemelerin lemmalarıdır.</summary>
public sealed class ZemberekTurkishWordCheck : GalvaRa.Core.ITurkishWordCheck
{
    private readonly ZemberekDotNet.Morphology.TurkishMorphology _tm;
    public ZemberekTurkishWordCheck(ZemberekDotNet.Morphology.TurkishMorphology morphology) => _tm = morphology;
    /// <summary>
    /// Any analysis at all counts as Turkish; the word is expected to be lowercase already.
    /// </summary>
    public bool IsTurkish(string lowerWord) => _tm.Analyze(lowerWord).AnalysisCount() > 0;
    public IReadOnlyList<string> Roots(string lowerWord)
        => _tm.Analyze(lowerWord).GetAnalysisResults()
              .SelectMany(static a => a.GetLemmas()).Distinct(StringComparer.Ordinal).ToArray();
}
