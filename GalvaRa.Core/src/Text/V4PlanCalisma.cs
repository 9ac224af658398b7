/*
 * Tracks an ambient plan run through an AsyncLocal slot. Constructing a run makes it Current for
 * the async flow and remembers the run it replaced; Dispose puts a live predecessor back. While
 * active, the run counts BaslaTur calls and regex setups with their total milliseconds. When the
 * budget flag is on, Denetle throws V4KatmanZamanAsimiException once elapsed time passes TavanMs.
 * Elapsed time comes from the injected function if one is given, otherwise from a Stopwatch
 * timestamp taken at construction.
 */
namespace GalvaRa.Core.Text;

/// <summary>Plan çalışması: tur ve regex kurulum sayaçları ile süre tavanı.
/// Geçerli çalışma `Current` üzerinden okunur.</summary>
public sealed class V4PlanCalisma : IDisposable
{
    private static readonly AsyncLocal<V4PlanCalisma?> Slot = new();
    private readonly long _start = System.Diagnostics.Stopwatch.GetTimestamp();
    private readonly V4PlanCalisma? _previous;
    private readonly Func<double>? _elapsed;
    private readonly bool _budget;
    public const int TavanMs = 2000;
    private bool _disposed;

    public V4PlanCalisma(bool butce = true, Func<double>? gecenMs = null)
    {
        _previous = Slot.Value;
        Slot.Value = this;
        _budget = butce;
        _elapsed = gecenMs;
    }

    public static V4PlanCalisma? Current => Slot.Value;
    public bool Butce => _budget;

    public int Tur { get; private set; }
    public int RegexKurulum { get; private set; }
    public double RegexKurulumMs { get; private set; }

    internal void BaslaTur()
    {
        Tur++;
        Denetle();
    }

    /// <summary>Bütçe açıksa geçen süreyi denetler; tavan aşılırsa
    /// V4KatmanZamanAsimiException fırlatır.</summary>
    public void Denetle()
    {
        if (_budget)
        {
            // A supplied gecenMs replaces the Stopwatch reading. Because the comparison is strict,
            // a return of 2001 throws, while exactly 2000 does not.
            var gecen = _elapsed?.Invoke() ?? System.Diagnostics.Stopwatch
                .GetElapsedTime(_start).TotalMilliseconds;
            if (gecen > TavanMs)
                throw new V4KatmanZamanAsimiException();
        }
    }

    internal void Kuruldu(double ms)
    {
        RegexKurulum++;
        RegexKurulumMs += ms;
    }

    public void Dispose()
    {
        if (_disposed)
            return;
        _disposed = true;
        // The slot is restored only while this run is still current, so disposing an outer run
        // leaves a newer nested run in place.
        if (ReferenceEquals(Slot.Value, this))
        {
            var previous = _previous;
            // Predecessors that are already disposed are skipped. For example, with A, then B,
            // then C created, disposing B and then C sets the slot back to A.
            while (previous is not null && previous._disposed)
                previous = previous._previous;
            Slot.Value = previous;
        }
    }
}

/// <summary>
/// Because this derives from OperationCanceledException, handlers that catch cancellation also
/// catch the time-out.
/// </summary>
public sealed class V4KatmanZamanAsimiException : OperationCanceledException
{
}
