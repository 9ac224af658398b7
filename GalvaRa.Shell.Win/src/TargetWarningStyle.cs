/*
 * Decides whether the ambiguous-target warning shows, which variant it uses (read from an
 * environment variable, defaulting to U2), how much extra height it adds, and how its pulse
 * animates.
 */
namespace GalvaRa.Shell.Win;

internal static class TargetWarningStyle
{
    internal static TargetWarningVariant Parse(string? value) => value?.ToUpperInvariant() switch
    {
        "U1" => TargetWarningVariant.U1,
        "U3" => TargetWarningVariant.U3,
        _ => TargetWarningVariant.U2
    };

    internal static TargetWarningVariant Current =>
        Parse(Environment.GetEnvironmentVariable("WISPER_TARGET_WARNING"));

    internal static bool Active(OverlayScenePhase phase, OverlayTarget? target) =>
        target?.Ambiguous == true
        && phase is OverlayScenePhase.Listening or OverlayScenePhase.Working;

    internal static int ExtraHeight(OverlayScenePhase phase, OverlayTarget? target) =>
        Active(phase, target) && Current is TargetWarningVariant.U3 ? 24 : 0;

    /// <summary>
    /// Two full cosine pulses of 600 ms each, running from 0 to 1 and back; at 300 ms the value is
    /// (1 − cos π)/2 = 1. The value is 0 outside 0–1200 ms or when reduced is true.
    /// </summary>
    internal static double Pulse(double elapsedMs, bool reduced) =>
        reduced || elapsedMs < 0 || elapsedMs >= 1200
            ? 0
            : (1 - Math.Cos(2 * Math.PI * elapsedMs / 600)) / 2;

    /// <summary>
    /// Falls back to the app name when the title is null or empty.
    /// </summary>
    internal static string Destination(OverlayTarget target) =>
        string.IsNullOrEmpty(target.Title) ? target.App : target.Title;
}
