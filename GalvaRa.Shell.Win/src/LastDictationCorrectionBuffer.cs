namespace GalvaRa.Shell.Win;

/// <summary>
/// The last dictation's audio and texts, in memory only, for "correct the last dictation". The
/// entry is wiped when replaced, forgotten, disposed, or after Lifetime.
/// </summary>
internal sealed class LastDictationCorrectionBuffer(ICorrectionExpiryScheduler? scheduler = null, TimeSpan? lifetime = null)
    : ILastDictationCorrectionBuffer
{
    internal static readonly TimeSpan Lifetime = TimeSpan.FromMinutes(10);

    readonly ICorrectionExpiryScheduler _scheduler = scheduler ?? new ThreadingCorrectionExpiryScheduler();
    readonly object _sync = new();
    Entry? _entry;
    IDisposable? _expiry;
    bool _disposed;

    sealed record Entry(Guid Id, float[] Audio, string Raw, string Final, AudioSignalDiagnostics Diagnostics,
        DateTimeOffset At, CorrectionPipelineSnapshot? Snapshot);

    public void Remember(Guid generationId, ReadOnlySpan<float> samples16kMono, string rawAsrText, string finalText,
        AudioSignalDiagnostics diagnostics, CorrectionPipelineSnapshot? pipelineSnapshot = null)
    {
        var entry = new Entry(generationId, samples16kMono.ToArray(), rawAsrText, finalText, diagnostics,
            DateTimeOffset.UtcNow, pipelineSnapshot);
        lock (_sync)
        {
            if (_disposed) { Array.Clear(entry.Audio); return; }
            ClearLocked();
            _entry = entry;
            _expiry = _scheduler.Schedule(lifetime ?? Lifetime, () => Forget(generationId));
        }
    }

    /// <summary>A draft owning a copy of the audio; null when nothing is held.</summary>
    public CorrectionDraft CreateDraft()
    {
        lock (_sync)
            return _entry is { } e
                ? new CorrectionDraft(e.Id, (float[])e.Audio.Clone(), e.Raw, e.Final, e.Diagnostics, e.At, e.Snapshot)
                : null!;
    }

    public bool Forget(Guid expectedGenerationId)
    {
        lock (_sync)
        {
            if (_entry?.Id != expectedGenerationId) return false;
            ClearLocked();
            return true;
        }
    }

    public void Dispose()
    {
        lock (_sync) { _disposed = true; ClearLocked(); }
    }

    void ClearLocked()
    {
        _expiry?.Dispose();
        _expiry = null;
        if (_entry is not null) Array.Clear(_entry.Audio);
        _entry = null;
    }
}
