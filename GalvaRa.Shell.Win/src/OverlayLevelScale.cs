namespace GalvaRa.Shell.Win;

/// <summary>
/// Microphone level metering: amplitudes are converted to decibels and mapped
/// from a -60 dB floor to -6 dB full scale, so quiet speech still moves the
/// display. One conversion, shared by the level displays.
/// </summary>
internal static class OverlayLevelScale
{
    internal const double FloorDb = -60.0;
    internal const double FullDb = -6.0;
    // Smallest displayed fraction for any audible level.
    internal const float MinimumVisible = 0.06f;

    internal static float ToDisplay(float linear)
    {
        // NaN, infinities and non-positive input read as silence (0), not as MinimumVisible.
        if (!float.IsFinite(linear) || linear <= 0f) return 0f;
        // Levels above 1 are capped at 0 dB. Example: 0.1 gives −20 dB, and (−20 + 60) / 54 ≈
        // 0.74.
        var db = 20.0 * Math.Log10(Math.Min(1f, linear));
        // Anything at or below the floor, such as 0.001 at −60 dB, still shows 0.06. −6 dB and
        // louder shows full.
        return (float)Math.Clamp((db - FloorDb) / (FullDb - FloorDb), MinimumVisible, 1.0);
    }
}
