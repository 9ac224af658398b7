using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;

namespace GalvaRa.Core.Text;

/// <summary>
/// KuralPaketi.State başına kural sayaçlarını ConditionalWeakTable ile dışarıda taşır;
/// eski State GC'ye gidince sayaçları da onunla birlikte gider.
/// </summary>
public static class KuralZamanAsimiSayaci
{
    private static readonly ConditionalWeakTable<KuralPaketi.State, Sayaclar> States = new();

    /// <summary>Katman bütçesinin aşıldığı çalışmaları sayan anahtar.</summary>
    public const string KatmanButcesi = "V4-KATMAN-BUTCESI";

    internal static void Kaydet(
        KuralPaketi.State state,
        IReadOnlyDictionary<string, int> counts,
        bool budgetExpired)
    {
        var sayaclar = States.GetValue(state, static s => new Sayaclar(s));
        lock (sayaclar.Gate)
        {
            foreach (var (id, adet) in counts)
                if (adet > 0 && state.Counts.ContainsKey(id)) sayaclar.Counts[id] += adet;
            // The budget key is not seeded from the rules, so it starts at zero.
            if (budgetExpired) sayaclar.Counts[KatmanButcesi] =
                sayaclar.Counts.GetValueOrDefault(KatmanButcesi) + 1;
        }
    }

    /// <summary>Paketin güncel durumu için sayaçların anlık kopyası.</summary>
    public static KuralPaketi.CountSnapshot CaptureCounts(KuralPaketi package)
    {
        // Current is read once, so generation, version and counts all come from the same state
        // even if the package is swapped meanwhile.
        var state = package.Current;
        var sayaclar = States.GetValue(state, static s => new Sayaclar(s));
        lock (sayaclar.Gate)
        {
            // The copy is made under the lock, so it cannot catch a Kaydet call halfway through.
            return new KuralPaketi.CountSnapshot(
                state.Generation, state.Definition.surum,
                new Dictionary<string, long>(sayaclar.Counts, StringComparer.Ordinal));
        }
    }

    /// <summary>Paket başına, tanımdaki kural id'leriyle başlatılan sayaçlar.</summary>
    private sealed class Sayaclar
    {
        public readonly object Gate = new();
        public readonly Dictionary<string, long> Counts;
        public Sayaclar(KuralPaketi.State state) =>
            Counts = state.Definition.kurallar.ToDictionary(r => r.id, _ => 0L, StringComparer.Ordinal);
    }
}
