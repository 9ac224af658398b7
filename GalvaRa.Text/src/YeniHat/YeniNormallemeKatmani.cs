/*
 * Two layers turn text into edit plans for the pipeline. One derives edits from the difference
 * between the input and a normalized form. The other converts exact-match replacements from the
 * snapshot's package or user-word source into locked edits.
 */
using System;
using System.Collections.Immutable;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using GalvaRa.Core;
using GalvaRa.Core.Makbuz;

namespace GalvaRa.Text.YeniHat
{
    /// <summary>Metni boğum'a böler; tüm aday normalleme sınırları tek plan.</summary>
    public sealed class YeniNormallemeKatmani : IMetinKatmani
    {
        private readonly Func<string, string, ImmutableArray<Duzenleme>> _bolucu;
        private readonly string _hazirNormal;
        private readonly Action _faithfulCalisma;

        /// <summary>Boğum öbeğini, hazır normali ve çalışma ölçümünü bağlar.</summary>
        public YeniNormallemeKatmani(
            Func<string, string, ImmutableArray<Duzenleme>> bolucu = null,
            string hazirNormal = null,
            Action faithfulCalisma = null)
        {
            _bolucu = bolucu;
            _hazirNormal = hazirNormal;
            _faithfulCalisma = faithfulCalisma;
        }

        /// <summary>
        /// Uses the ready normalized text when given. Otherwise it invokes the measurement callback
        /// and runs the snapshot's normalizer. NormallemeBolucu.Planla then splits the difference
        /// into edits, using the optional splitter.
        /// </summary>
        public ValueTask<DuzenlemePlani> OnerAsync(MetinGorunumu girdi, DikteAnlik anlik, CancellationToken ct)
        {
            ct.ThrowIfCancellationRequested();
            var normalized = _hazirNormal;
            if (normalized is null)
            {
                _faithfulCalisma?.Invoke();
                normalized = anlik.Normalleyici.Process(new TextPipelineRequest(girdi.Metin, TextPipelineMode.Whole, TextPipelineTargetKind.User)).Normalized;
            }

            return ValueTask.FromResult(NormallemeBolucu.Planla(girdi, normalized, _bolucu, ct));
        }
    }
    public sealed class YeniKesinEslemeAdaptor : IMetinKatmani
    {
        private readonly bool _kelimelerim;
        public YeniKesinEslemeAdaptor(bool kelimelerim = false) => _kelimelerim = kelimelerim;
        /// <summary>
        /// Picks the readiness flag of the source this adaptor reads: user words when constructed
        /// with true, the package otherwise.
        /// </summary>
        internal bool VeriHazir(DikteAnlik anlik) => _kelimelerim ? anlik.KelimelerimHazir : anlik.KesinPaketHazir;
        public ValueTask<DuzenlemePlani> OnerAsync(MetinGorunumu girdi, DikteAnlik anlik, CancellationToken ct)
        {
            ct.ThrowIfCancellationRequested();
            // Each match becomes an edit over its start and length with the target text, a
            // KesinGovde lock and a source tag; the plan carries the input view's version.
            var replacements = _kelimelerim ? anlik.Kelimelerim(girdi.Metin) : anlik.Paket(girdi.Metin);
            return ValueTask.FromResult(new DuzenlemePlani(girdi.Surum, replacements.Select(m => new Duzenleme(
                new Aralik(m.Baslangic, m.Uzunluk), m.Hedef, "K03", m.KuralId)
            { Kilit = KilitTuru.KesinGovde, Kaynak = _kelimelerim ?
                DuzenlemeKaynagi.Kelimelerim : DuzenlemeKaynagi.Paket }).ToImmutableArray()));
        }
    }
}
