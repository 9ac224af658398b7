namespace GalvaRa.Shell.Win;

internal sealed partial class MicrophonePreference
{
    /// <summary>Saves a choice the caller made from <paramref name="verified"/>, if nothing moved since.</summary>
    internal MicrophonePreferenceStatus TrySelectVerified(string? deviceId, string? expectedDeviceId,
        MicrophonePreferenceSnapshot verified)
    {
        lock (_sync)
        {
            if (_isBusy()) return MicrophonePreferenceStatus.Busy;
            if (!_settingsUsable) return MicrophonePreferenceStatus.SaveFailed;
            if (!StringComparer.Ordinal.Equals(CurrentDeviceId, expectedDeviceId)
                || !StringComparer.Ordinal.Equals(verified.SelectedDeviceId, expectedDeviceId))
                return MicrophonePreferenceStatus.Stale;
            if (StringComparer.Ordinal.Equals(deviceId, expectedDeviceId)) return MicrophonePreferenceStatus.Unchanged;
            // Only an entry the verified catalogue offered as available can be chosen.
            if (!verified.Options.Any(option => StringComparer.Ordinal.Equals(option.DeviceId, deviceId) && option.IsAvailable))
                return MicrophonePreferenceStatus.Unavailable;
            if (!_store.TrySaveMicrophone(deviceId)) return MicrophonePreferenceStatus.SaveFailed;
            Volatile.Write(ref _currentDeviceId, deviceId);
        }
        _selectionChanged?.Invoke();
        return MicrophonePreferenceStatus.Applied;
    }
}
