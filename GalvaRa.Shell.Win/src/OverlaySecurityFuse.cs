using System.Runtime.CompilerServices;

namespace GalvaRa.Shell.Win;

/// <summary>
/// The overlay's process-wide security fuse. The first overlay failure opens it and
/// it stays latched for the rest of the process; the first signal is reported to the
/// observer, every later signal is absorbed.
/// </summary>
internal sealed class OverlaySecurityFuse
{
    private int _open;
    private (string Site, string Type)? _first;
    private Action<string, string>? _observer;

    internal static OverlaySecurityFuse ProcessWide { get; } = new();

    internal bool IsOpen => Volatile.Read(ref _open) != 0;

    /// Idempotent by design: the first signal travels outward, every later signal is
    /// absorbed. Only the exception type travels, never its message.
    internal void Open(Exception? exception = null, [CallerMemberName] string site = "")
    {
        // Only the caller that flips 0 to 1 goes on; every later or concurrent Open returns here,
        // so the observer hears at most one signal from this path.
        if (Interlocked.Exchange(ref _open, 1) != 0) return;
        Action<string, string>? observer;
        // The first signal and the observer are read together under the lock, so a setter running
        // at the same time either sees the first signal or is seen here.
        lock (this) { _first = (site, exception?.GetType().Name); observer = _observer; }
        Notify(observer, site, exception?.GetType().Name);
    }

    /// A consumer installed after an extremely early fuse must still learn the fact.
    internal Action<string, string>? Observer
    {
        set
        {
            (string Site, string? Type)? pending;
            lock (this) { _observer = value; pending = _first; }
            // Replays the recorded first signal to a newly set observer. A setter racing Open can
            // make the same observer hear it twice.
            if (pending is {} notice) Notify(value, notice.Site, notice.Type);
        }
    }

    private static void Notify(Action<string, string>? observer, string site, string? type)
    {
        // The type is null when Open ran without an exception; it is passed on as null despite the
        // non-null signature.
        try { observer?.Invoke(site, type!); }
        catch (Exception observerFailure) when (!AudioEndpointExceptionPolicy.IsCritical(observerFailure)) { }
    }
}
