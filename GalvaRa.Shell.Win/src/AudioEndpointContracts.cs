/*
 * Defines the values shared by endpoint enumeration and device selection: an endpoint's id and
 * name, a selection result with its reason, and change notifications.
 */
namespace GalvaRa.Shell.Win;

internal sealed record AudioCaptureEndpoint(string Id, string FriendlyName)
{
    /// <summary>
    /// Returns only the type name, so formatting an endpoint never includes its id or friendly
    /// name.
    /// </summary>
    public override string ToString() => nameof(AudioCaptureEndpoint);
}

internal enum AudioDeviceSelectionReason
{
    Preferred,
    PreferredUnavailable,
    WindowsDefault,
    WindowsDefaultUnavailable,
    NoActiveDevices,
    EnumerationFailed,
    ProviderInitializationFailed,
    PreferredProviderFailed,
    None,
    /// <summary>
    /// Alias with the same value as NoActiveDevices, so both names compare equal.
    /// </summary>
    NoActiveCaptureDevice = NoActiveDevices,
}

internal sealed record AudioDeviceSelection(
    AudioCaptureEndpoint? Endpoint,
    bool IsAvailable,
    AudioDeviceSelectionReason Reason)
{
    public override string ToString() =>
        $"{nameof(AudioDeviceSelection)} {{ IsAvailable = {IsAvailable}, Reason = {Reason}, "
        + $"EndpointPresent = {Endpoint is not null} }}";
}

internal enum AudioEndpointChangeKind
{
    Added,
    Removed,
    StateChanged,
    DefaultChanged,
    PropertyChanged,
    DeviceAdded = Added,
}

internal readonly record struct AudioEndpointChange(AudioEndpointChangeKind Kind);
