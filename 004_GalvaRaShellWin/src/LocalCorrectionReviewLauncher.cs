namespace GalvaRa.Shell.Win;

/// <summary>Opens the local review (desktop) window and paces its background warming.</summary>
internal sealed partial class LocalCorrectionReviewLauncher
{
    /// <summary>
    /// How long keyboard and mouse must have been left alone before the shown window warms one more
    /// part, so warming never competes with someone using it.
    /// </summary>
    internal static readonly TimeSpan RestBeforeStep = TimeSpan.FromSeconds(2);
}
