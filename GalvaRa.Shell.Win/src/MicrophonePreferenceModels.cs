/*
 * Immutable records for presenting microphone choices; an option prints as its display name, while
 * the snapshot prints only its two flags, leaving out device IDs and options.
 */
namespace GalvaRa.Shell.Win;

internal sealed record MicrophonePreferenceOption(string DeviceId, string DisplayName, bool IsAvailable)
{
    public override string ToString() => DisplayName;
}

internal sealed record MicrophonePreferenceSnapshot(
    string? SelectedDeviceId,
    IReadOnlyList<MicrophonePreferenceOption> Options,
    bool IsAvailable,
    bool CanChange)
{
    public override string ToString() =>
        $"{nameof(MicrophonePreferenceSnapshot)} {{ IsAvailable = {IsAvailable}, CanChange = {CanChange} }}";
}
