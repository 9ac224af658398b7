/*
 * Chooses an audio capture endpoint from a snapshot of the active endpoints. AudioDeviceCatalog
 * applies the selection rules against one snapshot source. AudioDeviceSelectionProvider creates
 * that source on its first Select, keeps it for later calls, and forwards the source's change
 * notifications to its own subscribers until it is disposed. Non-critical failures while creating
 * the source, reading the preferred id or enumerating endpoints come back as unavailable
 * selections with a reason, not as exceptions.
 */
namespace GalvaRa.Shell.Win;

internal interface IAudioEndpointSnapshotSource : IDisposable
{
    IReadOnlyList<AudioCaptureEndpoint> GetActiveCaptureEndpoints();
    string? GetDefaultConsoleCaptureId();
    event Action<AudioEndpointChange> Changed;
}

internal sealed class AudioDeviceCatalog
{
    private readonly IAudioEndpointSnapshotSource _source;

    public AudioDeviceCatalog(IAudioEndpointSnapshotSource source)
    {
        ArgumentNullException.ThrowIfNull(source);
        _source = source;
    }

    /// <summary>
    /// A preferred id that is present wins. A preferred id that is absent yields
    /// PreferredUnavailable, with no fallback. With no preferred id, the system default console
    /// capture endpoint is used if it is active. For example, endpoints {A, B} with preferred "C"
    /// give PreferredUnavailable even when A is the default.
    /// </summary>
    public AudioDeviceSelection Select(string? preferredDeviceId)
    {
        try
        {
            var endpoints = _source.GetActiveCaptureEndpoints();
            // An empty list is reported before any default lookup, and the reason shows whether a
            // preference was in play.
            if (endpoints.Count == 0)
            {
                return Unavailable(preferredDeviceId is null
                    ? AudioDeviceSelectionReason.NoActiveDevices
                    : AudioDeviceSelectionReason.PreferredUnavailable);
            }

            var preferred = preferredDeviceId is null ? null : FindExact(endpoints, preferredDeviceId);
            if (preferred is not null) return Available(preferred, AudioDeviceSelectionReason.Preferred);
            if (preferredDeviceId is not null)
                return Unavailable(AudioDeviceSelectionReason.PreferredUnavailable);

            var windowsDefaultId = _source.GetDefaultConsoleCaptureId();
            var windowsDefault = windowsDefaultId is null ? null : FindExact(endpoints, windowsDefaultId);
            return windowsDefault is null
                ? Unavailable(AudioDeviceSelectionReason.WindowsDefaultUnavailable)
                : Available(windowsDefault, AudioDeviceSelectionReason.WindowsDefault);
        }
        catch (Exception exception) when (!AudioEndpointExceptionPolicy.IsCritical(exception))
        {
            // Exceptions that AudioEndpointExceptionPolicy judges critical propagate. Any other
            // failure, including one from the default-id lookup, becomes EnumerationFailed.
            return Unavailable(AudioDeviceSelectionReason.EnumerationFailed);
        }
    }

    private static AudioCaptureEndpoint? FindExact(
        IReadOnlyList<AudioCaptureEndpoint> endpoints,
        string id)
    {
        // Case-sensitive ordinal match. If ids repeat, the first matching endpoint wins.
        foreach (var endpoint in endpoints)
            if (StringComparer.Ordinal.Equals(endpoint.Id, id)) return endpoint;
        return null;
    }

    private static AudioDeviceSelection Available(
        AudioCaptureEndpoint endpoint,
        AudioDeviceSelectionReason reason) => new(endpoint, true, reason);

    private static AudioDeviceSelection Unavailable(AudioDeviceSelectionReason reason) =>
        new(null, false, reason);
}

internal sealed class AudioDeviceSelectionProvider : IDisposable
{
    private readonly Func<IAudioEndpointSnapshotSource> _sourceFactory;
    private readonly Func<string?> _preferredDeviceIdProvider;
    /// <summary>
    /// Guards _source and _changed. Handlers and the preferred-id callback run outside it.
    /// </summary>
    private readonly object _sync = new();
    private IAudioEndpointSnapshotSource? _source;
    private Action<AudioEndpointChange>? _changed;
    private int _disposed;

    public AudioDeviceSelectionProvider(
        Func<IAudioEndpointSnapshotSource> sourceFactory,
        Func<string?> preferredDeviceIdProvider)
    {
        ArgumentNullException.ThrowIfNull(sourceFactory);
        ArgumentNullException.ThrowIfNull(preferredDeviceIdProvider);
        _sourceFactory = sourceFactory;
        _preferredDeviceIdProvider = preferredDeviceIdProvider;
    }

    /// <summary>
    /// Subscribing after disposal throws, while unsubscribing is always allowed.
    /// </summary>
    public event Action<AudioEndpointChange> Changed
    {
        add
        {
            lock (_sync)
            {
                ObjectDisposedException.ThrowIf(_disposed != 0, this);
                _changed += value;
            }
        }
        remove
        {
            lock (_sync) _changed -= value;
        }
    }

    public AudioDeviceSelection Select()
    {
        IAudioEndpointSnapshotSource source;
        lock (_sync)
        {
            ObjectDisposedException.ThrowIf(Volatile.Read(ref _disposed) != 0, this);
            // The source is created on first use and then kept. If creation fails, _source stays
            // null, so the next Select calls the factory again.
            if (_source is null)
            {
                try
                {
                    _source = _sourceFactory()
                        ?? throw new InvalidOperationException("Endpoint source was unavailable.");
                    _source.Changed += OnSourceChanged;
                }
                catch (Exception exception) when (!AudioEndpointExceptionPolicy.IsCritical(exception))
                {
                    return new AudioDeviceSelection(
                        null,
                        false,
                        AudioDeviceSelectionReason.ProviderInitializationFailed);
                }
            }

            source = _source;
        }

        string? preferredDeviceId;
        try
        {
            // Called outside the lock, so this callback runs without holding _sync.
            preferredDeviceId = _preferredDeviceIdProvider();
        }
        catch (Exception exception) when (!AudioEndpointExceptionPolicy.IsCritical(exception))
        {
            return new AudioDeviceSelection(
                null,
                false,
                AudioDeviceSelectionReason.PreferredProviderFailed);
        }

        var catalog = new AudioDeviceCatalog(source);
        var selection = catalog.Select(preferredDeviceId);
        // A missing preferred device gets one more attempt. Each catalog Select re-reads the
        // endpoint list, so the retry sees a fresh snapshot. A second miss is returned as is.
        if (preferredDeviceId is not null
            && selection.Reason == AudioDeviceSelectionReason.PreferredUnavailable)
            selection = catalog.Select(preferredDeviceId);
        return selection;
    }

    public void Dispose()
    {
        // The exchange makes disposal run once; later calls return immediately.
        if (Interlocked.Exchange(ref _disposed, 1) != 0) return;
        IAudioEndpointSnapshotSource? source;
        lock (_sync)
        {
            source = _source;
            _source = null;
            _changed = null;
        }
        // Unhooking and disposing happen outside the lock, so the source's teardown never runs
        // while _sync is held.
        if (source is not null) source.Changed -= OnSourceChanged;
        source?.Dispose();
    }

    private void OnSourceChanged(AudioEndpointChange change)
    {
        Action<AudioEndpointChange>? changed;
        // The handler list is copied under the lock and invoked after the lock is released, so
        // subscriber code never runs while _sync is held. Changes that arrive after Dispose are
        // dropped.
        lock (_sync)
        {
            if (_disposed != 0) return;
            changed = _changed;
        }
        changed?.Invoke(change);
    }
}
