namespace GalvaRa.Shell.Win;

/// <summary>
/// Overlay'i etkinleştirmeyen açılış kipleri için hiçbir zaman etkin olmayan kira.
/// </summary>
internal sealed class DisabledOverlayActivationLease : IOverlayActivationLease
{
	public bool IsActive => false;

	public void Dispose()
	{
		// Başlatılmayan overlay sahiplenilmediğinden bırakılacak bir şey yoktur.
	}
}

/// <summary>
/// Süreç ömrüne bağlı overlay kirası; Dispose çağrılana kadar `IsActive=true`.
/// </summary>
internal sealed class ProcessLifetimeOverlayActivationLease : IOverlayActivationLease
{
	private int _disposed;

	/// <summary>
	/// Turns false once Dispose runs, and stays false on every thread.
	/// </summary>
	public bool IsActive => Volatile.Read(ref _disposed) == 0;

	/// <summary>
	/// Exchange makes repeated or concurrent Dispose calls harmless.
	/// </summary>
	public void Dispose() => Interlocked.Exchange(ref _disposed, 1);
}

internal static class OverlayActivationLeaseFactory
{
	public static IOverlayActivationLease CreateForLaunchMode(PlacementLaunchMode launchMode)
		=> PlacementLaunchModePolicy.ActivatesOverlay(launchMode)
			? new ProcessLifetimeOverlayActivationLease()
			: new DisabledOverlayActivationLease();
}
