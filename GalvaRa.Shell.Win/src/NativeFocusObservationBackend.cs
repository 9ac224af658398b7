namespace GalvaRa.Shell.Win;

/// <summary>Opaque lease tokens.</summary>
internal sealed class NativeFocusObservationLease;
/// <summary>
/// Compared only by reference. These types carry no data.
/// </summary>
internal sealed class NativeFocusRefreshLease;

/// <summary>Latest captured identity plus its physical hook timestamp.</summary>
internal sealed class NativeFocusCapture(NativeFocusIdentity identity, long physicalHookTimestamp)
{
    internal NativeFocusIdentity Identity { get; } = identity;
    internal long PhysicalHookTimestamp { get; } = physicalHookTimestamp;
    internal NativeFocusCaptureOrigin Origin { get; init; }
    internal long SelectionRevision { get; init; }
}
