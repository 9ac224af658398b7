/*
 * Connects the shell's ITextPipeline to the term correction path. Process takes a fresh dictation
 * snapshot from the injected delegate, runs ProcessCore, reports abbreviation lines and sends
 * timing to an optional latency trace. StartupWarmAsync and WarmUp run the same path once with a
 * fixed sentence so that later calls start warm, and Process reads the resulting flags. Per-call
 * rule lists live in AsyncLocal fields, so parallel requests on separate async flows keep separate
 * values, and FinishTerms hands out the rule list and clears it.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using GalvaRa.Core;
using GalvaRa.Core.Makbuz;
using GalvaRa.Core.Text;
using GalvaRa.Text;
using GalvaRa.Text.YeniHat;

#nullable disable
namespace GalvaRa.Shell.Win
{
    internal sealed partial class YeniHatKabukKoprusu : ITextPipeline
    {
        /// <summary>
        /// When processing throws, Process replaces this record with one that counts a single
        /// error.
        /// </summary>
        internal sealed record IslemSayilari(int AnlamKarar, int AnlamRet, int Hata, int K03, int Atlama);
        private readonly Func<DikteAnlik> _snapshot;
        private readonly Func<DikteAnlik, TermTextFinisher> _finisher;
        private readonly Func<bool> _numbers;
        private readonly Func<bool> _v4;
        private readonly Func<bool> _u8;
        private readonly Func<string, IReadOnlySet<string>, YeniYazimOnarimi> _yazimOnarimi;
        private readonly KisaltmaPaketi _kisaltmaPaketi;
        /// <summary>
        /// A value set inside an awaited child method does not flow back to its caller.
        /// </summary>
        private readonly AsyncLocal<IReadOnlyList<string>> _rules = new();
        private readonly AsyncLocal<IReadOnlyList<int>> _kisaltmaSatirlari = new();
        private readonly object _warmGate = new();
        private int _warmed;
        private int _processSeen;
        private long _warmupFailures;
        private IslemSayilari _sonIslem = new(0, 0, 0, 0, 0);
        private int _spellingReady;

        public YeniHatKabukKoprusu(Func<DikteAnlik> snapshot, Func<DikteAnlik, TermTextFinisher> finisher, Func<bool> numbers, Func<bool> v4, Func<bool> u8, Func<string, IReadOnlySet<string>, YeniYazimOnarimi> yazimOnarimi = null, KisaltmaPaketi kisaltmaPaketi = null)
        {
            this._snapshot = snapshot;
            this._finisher = finisher;
            this._numbers = numbers;
            this._v4 = v4;
            this._u8 = u8;
            this._yazimOnarimi = yazimOnarimi;
            this._kisaltmaPaketi = kisaltmaPaketi;
            // The property is init-only, so an object initializer runs after this constructor and
            // can still set it to false.
            this.IzlemeEtkin = true;
        }

        /// <summary>
        /// A receipt counts as skipped if either its own n is AnlamAtlandi or its layer result is
        /// Atlandi.
        /// </summary>
        internal static bool Atlandi(MakbuzL r) =>
            r.n == MakbuzN.AnlamAtlandi || YeniHatMakbuzu.KatmanSonucu(r) == YeniSpanSonucu.Atlandi;

        internal IslemSayilari SonIslem => Volatile.Read(ref _sonIslem);
        internal bool WarmupCompleted => Volatile.Read(ref _warmed) != 0;
        internal long WarmupFailures => Interlocked.Read(ref _warmupFailures);
        internal int PersonalPrefixWarmups { get; private set; }
        internal Action<Guid, bool, bool, double> ProcessObserved { get; set; }
        internal Action<string, IReadOnlyList<int>> KisaltmaSay { get; set; }

        internal bool IzlemeEtkin { get; init; }
        internal Action MakbuzOlusturmadanOnce { get; init; }
        internal Action IzlemeYayinlamadanOnce { get; init; }
        internal YeniHatIzleme SonIzleme { get; private set; }
        internal bool SpellingReady => Volatile.Read(ref _spellingReady) != 0;

        internal async Task StartupWarmAsync(GalvaRa.Text.TermCorrectionService service)
        {
            await service.Warm().ConfigureAwait(false);
            // Spelling is marked ready only when the U8 tool reports Hazir after the service warm;
            // WarmUp runs either way.
            var short0 = YeniU8Araci.Al(service, null);
            if (short0.Hazir)
                Volatile.Write(ref _spellingReady, 1);
            WarmUp();
        }

        internal void WarmUp()
        {
            // Concurrent callers wait here, so a second caller finds WarmupCompleted set and
            // returns without a second run.
            lock (_warmGate)
            {
                // Başarılı ısınma bir kez yapılır; başarısız ısınma sonraki çağrıda
                // yeniden denenebilir.
                if (WarmupCompleted)
                    return;

                try
                {
                    // Disposed when the try block ends, including when ProcessCore throws.
                    using var warmupV4 = new V4PlanCalisma(false, null);
                    var first0 = _snapshot();
                    ProcessCore(
                        new TextPipelineRequest("Kodeks ile elelem denedim.", TextPipelineMode.Dictation, TextPipelineTargetKind.CursorInsert),
                        first0,
                        null);

                    // Kullanıcının gerçek terim adını kodda üretmeden öneri yolunu ilk ek terimin
                    // önekiyle ısıtır.
                    var personal = first0.EkTerimler.FirstOrDefault();
                    if (!string.IsNullOrEmpty(personal))
                    {
                        // Splits on both the ASCII apostrophe and the typographic one, so
                        // "Kodeks’e" gives the prefix "Kodeks".
                        var prefix = personal.Split(['\'', '’'])[0];
                        first0.V4.Oner(
                            "Kodeks ile elelem denedim.",
                            new HashSet<string>(System.StringComparer.Ordinal) { prefix });
                        PersonalPrefixWarmups++;
                    }

                    // Drops rules left by the warmup run so that a later FinishTerms on this flow
                    // does not return them.
                    _rules.Value = null;
                    Volatile.Write(ref _warmed, 1);
                }
                catch (Exception ex) when (!AudioEndpointExceptionPolicy.IsCritical(ex))
                {
                    // Exceptions that IsCritical flags bypass this handler and leave WarmUp with
                    // _warmed still zero.
                    _rules.Value = null;
                    Interlocked.Increment(ref _warmupFailures);
                }
            }
        }

        public TextPipelineResult Process(TextPipelineRequest request)
        {
            ArgumentNullException.ThrowIfNull(request);
            var trace = DictationLatencyTrace.TakeTextProcessTrace();
            if (trace != null)
                trace.TextObservation = null;
            // Only the first traced call gets 0 from the exchange; untraced calls never touch
            // _processSeen.
            var processFirst = trace != null && Interlocked.Exchange(ref _processSeen, 1) == 0;
            // Read before ProcessCore, so the trace reports the warm state at the start of the
            // call.
            var warmProcess = WarmupCompleted && SpellingReady;
            trace?.MarkTextProcess(processFirst, warmProcess);
            var processAt = Stopwatch.GetTimestamp();
            try
            {
                var result = ProcessCore(request, _snapshot(), trace);
                // Kısaltma satırları atanmış alıcıya, yoksa etkin kural sayacına bildirilir;
                // sayım hatası sonucu etkilemez.
                try
                {
                    if (_kisaltmaPaketi is not null && _kisaltmaSatirlari.Value is { Count: > 0 } satirlar)
                    {
                        // Copied to a local so that a concurrent reset of KisaltmaSay cannot null
                        // it between the check and the call.
                        var alici = KisaltmaSay;
                        if (alici != null)
                            alici(_kisaltmaPaketi.Surum, satirlar);
                        else
                            KuralSayaci.Etkin?.KisaltmalariSay(_kisaltmaPaketi.Surum, satirlar);
                    }
                }
                catch (Exception ex) when (!AudioEndpointExceptionPolicy.IsCritical(ex))
                {
                }
                return result;
            }
            catch (Exception ex) when (!AudioEndpointExceptionPolicy.IsCritical(ex))
            {
                // Only non-critical failures reach here; the counts become one error with the
                // other fields zero, then the exception is rethrown unchanged.
                Volatile.Write(ref _sonIslem, new IslemSayilari(0, 0, 1, 0, 0));
                throw;
            }
            finally
            {
                try
                {
                    // Runs on success and on failure, and the elapsed time includes abbreviation
                    // reporting; observer exceptions are swallowed so they cannot replace the
                    // result or the exception in flight.
                    if (trace != null)
                        ProcessObserved?.Invoke(trace.CorrelationId, processFirst, warmProcess, Stopwatch.GetElapsedTime(processAt).TotalMilliseconds);
                }
                catch (Exception ex) when (!AudioEndpointExceptionPolicy.IsCritical(ex))
                {
                }
            }
        }

        internal TermRulesV4Result FinishTerms(string text)
        {
            // A missing list becomes empty; because the value is cleared, a second call on the
            // same flow returns empty until it is set again.
            var durumus = _rules.Value ?? [];
            _rules.Value = null;
            return new TermRulesV4Result(text, durumus);
        }
    }
}
