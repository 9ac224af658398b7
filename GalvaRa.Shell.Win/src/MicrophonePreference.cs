/*
 * Holds the tray's chosen capture endpoint id, seeded at construction from the settings store, and
 * builds menu snapshots from a freshly opened endpoint source on every read. TrySelect gates a
 * change on busy state, settings usability and an expected-id check before verifying it against a
 * fresh snapshot. MicrophoneSnapshotReader wraps such snapshot reads so that concurrent tray
 * refreshes share one background task.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace GalvaRa.Shell.Win;

/// <summary>App-independent microphone choice held by the tray.</summary>
internal sealed partial class MicrophonePreference
{
    private readonly AppSettingsStore _store;
    private readonly Func<IAudioEndpointSnapshotSource> _sourceFactory;
    private readonly Func<bool> _isBusy;
    private readonly Action? _selectionChanged;
    private readonly bool _settingsUsable;
    /// <summary>
    /// Null means the Windows default microphone. It is read through Volatile.Read.
    /// </summary>
    private string? _currentDeviceId;
    private readonly object _sync = new();

    internal MicrophonePreference(
        AppSettingsStore store,
        Func<IAudioEndpointSnapshotSource> sourceFactory,
        Func<bool> isBusy,
        Action? selectionChanged = null,
        string? initialDeviceId = null)
    {
        _store = store ?? throw new ArgumentNullException(nameof(store));
        _sourceFactory = sourceFactory ?? throw new ArgumentNullException(nameof(sourceFactory));
        _isBusy = isBusy ?? throw new ArgumentNullException(nameof(isBusy));
        _selectionChanged = selectionChanged;

        // Only a readable or missing settings file seeds the selection; any other
        // state keeps selection unavailable and falls back to the given device id.
        var startup = _store.Inspect();
        // Fixed at construction; a store in any other state disables selection for this instance's
        // lifetime.
        _settingsUsable =
            startup.Status is AppSettingsLoadStatus.Ok or AppSettingsLoadStatus.Missing;
        _currentDeviceId = _settingsUsable
            ? startup.Settings.MicrophoneDeviceId
            : initialDeviceId;
    }

    /// <summary>Selected endpoint id.</summary>
    internal string? CurrentDeviceId => Volatile.Read(ref _currentDeviceId);

    internal MicrophonePreferenceSnapshot GetSnapshot()
    {
        string? selected = CurrentDeviceId;
        var options = ReadOptions(out bool catalogAvailable);
        // With nothing selected, the null-id default entry matches, so presence then depends on
        // whether the default endpoint resolved.
        bool selectedPresent = options.Any(option =>
            StringComparer.Ordinal.Equals(option.DeviceId, selected) && option.IsAvailable);
        // A saved id that is no longer enumerated still appears, as an unavailable entry, so the
        // menu can show the current choice.
        if (selected is not null
            && !options.Any(option => StringComparer.Ordinal.Equals(option.DeviceId, selected)))
        {
            options.Add(new MicrophonePreferenceOption(
                selected, "Seçili mikrofon bağlı değil", false));
        }
        // Selection is enabled only when settings are usable, the catalogue was read and no work
        // is in progress.
        return new MicrophonePreferenceSnapshot(
            selected, options.ToArray(), selectedPresent,
            _settingsUsable && catalogAvailable && !_isBusy());
    }

    internal MicrophonePreferenceStatus TrySelect(string? deviceId, string? expectedDeviceId)
    {
        // The checks run in this order: busy, then unusable settings, then a changed selection.
        // The verified path runs only after all three pass.
        if (_isBusy())
        {
            return MicrophonePreferenceStatus.Busy;
        }
        if (!_settingsUsable)
        {
            // An unusable settings file is never overwritten by a selection.
            return MicrophonePreferenceStatus.SaveFailed;
        }
        // Stale: the tray snapshot moved underneath.
        if (!StringComparer.Ordinal.Equals(CurrentDeviceId, expectedDeviceId))
        {
            return MicrophonePreferenceStatus.Stale;
        }
        // Verification uses a freshly read snapshot, not the one the tray displayed.
        return TrySelectVerified(deviceId, expectedDeviceId, GetSnapshot());
    }

    /// <summary>
    /// Exception that carries a selection status.
    /// </summary>
    private sealed class SelectionAbortedException : Exception
    {
        public SelectionAbortedException(MicrophonePreferenceStatus status)
        {
            Status = status;
        }

        internal MicrophonePreferenceStatus Status { get; }
    }

    private List<MicrophonePreferenceOption> ReadOptions(out bool catalogAvailable)
    {
        var options = new List<MicrophonePreferenceOption>();
        try
        {
            using IAudioEndpointSnapshotSource source = _sourceFactory();
            IReadOnlyList<AudioCaptureEndpoint> endpoints = source.GetActiveCaptureEndpoints();
            string? defaultId = source.GetDefaultConsoleCaptureId();
            // The default entry is labelled with the device the default id resolves to among
            // active endpoints; if the id is null or unmatched, the entry is unavailable.
            AudioCaptureEndpoint? defaultEndpoint = endpoints.FirstOrDefault(
                endpoint => StringComparer.Ordinal.Equals(endpoint.Id, defaultId));

            // System default sits ABOVE explicit entries; its label names what
            // it currently resolves to when that can be read.
            options.Add(new MicrophonePreferenceOption(
                null,
                defaultEndpoint is null
                    ? "Windows varsayılan mikrofonu (kullanılamıyor)"
                    : "Windows varsayılanı — " + defaultEndpoint.FriendlyName,
                defaultEndpoint is not null));

            // Duplicate ids are compared ordinally and only the first one is kept.
            foreach (AudioCaptureEndpoint endpoint in endpoints.DistinctBy(
                endpoint => endpoint.Id, StringComparer.Ordinal))
            {
                options.Add(new MicrophonePreferenceOption(
                    endpoint.Id, endpoint.FriendlyName, true));
            }
            catalogAvailable = true;
            return options;
        }
        catch (Exception error) when (!AudioEndpointExceptionPolicy.IsCritical(error))
        {
            // One generic label for every catalogue failure, since the menu must
            // not echo raw API detail.
            catalogAvailable = false;
            // A single unavailable default-style entry stands in for the whole list. Critical
            // exceptions are not caught here and propagate.
            return
            [
                new MicrophonePreferenceOption(null, "Mikrofonlar okunamadı", false),
            ];
        }
    }
}

/// <summary>
/// Coalesces overlapping tray refreshes into one background read. The lock is
/// never held while endpoints are enumerated. Critical failures are reported
/// and then rethrown.
/// </summary>
internal sealed class MicrophoneSnapshotReader
{
    private readonly Func<MicrophonePreferenceSnapshot> _read;
    private readonly Action<Exception> _criticalFailure;
    private readonly object _sync = new();
    private Task<MicrophonePreferenceSnapshot>? _pending;

    public MicrophoneSnapshotReader(
        Func<MicrophonePreferenceSnapshot> read,
        Action<Exception> criticalFailure)
    {
        _read = read;
        _criticalFailure = criticalFailure;
    }

    internal Task<MicrophonePreferenceSnapshot> ReadAsync()
    {
        Task<MicrophonePreferenceSnapshot> task;
        lock (_sync)
        {
            // A finished task, whether faulted or not, is never reused; the next call starts a new
            // read.
            if (_pending is { IsCompleted: false })
            {
                return _pending;
            }
            // Task.Run only queues the work, so the lock is released before any endpoint
            // enumeration happens.
            task = _pending = Task.Run(() =>
            {
                try
                {
                    return _read();
                }
                catch (Exception error) when (AudioEndpointExceptionPolicy.IsCritical(error))
                {
                    // The callback runs on the pool thread, and the rethrow then faults the shared
                    // task for every awaiting caller. Non-critical exceptions fault it too,
                    // without the callback.
                    _criticalFailure(error);
                    throw;
                }
            });
        }
        return task;
    }
}
