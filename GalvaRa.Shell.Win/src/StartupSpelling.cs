using System.Diagnostics;
using GalvaRa.Core;

namespace GalvaRa.Shell.Win;

/// <summary>
/// Marks, on the running dictation's trace, whether the spelling tool was ready when the text
/// pipeline ran (lab capture only).
/// </summary>
internal sealed class StartupSpellingPipeline(ITextPipeline inner, Func<bool> spellingReady) : ITextPipeline
{
    public TextPipelineResult Process(TextPipelineRequest request)
    {
        DictationLatencyTrace.PeekTextProcessTrace()?.MarkStartupSpelling(spellingReady());
        return inner.Process(request);
    }
}

/// <summary>
/// Counts completed dictations whose text ran before spelling was ready, split by the old and the
/// candidate pipeline, and how long after the origin spelling became ready.
/// </summary>
internal sealed class StartupSpellingCounter(long origin)
{
    long _origin = origin;
    long _ready = -1;
    int _old, _candidate;

    internal int OldCount => Volatile.Read(ref _old);
    internal int CandidateCount => Volatile.Read(ref _candidate);

    /// <summary>Milliseconds from the origin to the first Ready; null until then.</summary>
    internal long? ReadyMs => Interlocked.Read(ref _ready) is >= 0 and var ready
        ? (long)Stopwatch.GetElapsedTime(Interlocked.Read(ref _origin), ready).TotalMilliseconds : null;

    internal void SetOrigin(long timestamp) => Interlocked.Exchange(ref _origin, timestamp);

    internal void Ready(long timestamp) => Interlocked.CompareExchange(ref _ready, timestamp, -1);

    /// <summary>Counts a completed dictation that ran cold; true when it was counted.</summary>
    internal bool Complete(DictationLatencyTrace trace, bool candidate, bool completed)
    {
        if (!completed || !trace.TakeStartupSpellingCold()) return false;
        Interlocked.Increment(ref candidate ? ref _candidate : ref _old);
        return true;
    }
}
