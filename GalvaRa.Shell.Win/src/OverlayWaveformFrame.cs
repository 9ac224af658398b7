/*
 * Holds a ten-sample window of levels clamped to 0 to 1, oldest in B0 and newest in B9. Filled
 * seeds a flat window, and Push returns a new window shifted by one.
 */
namespace GalvaRa.Shell.Win;

internal readonly record struct OverlayWaveformFrame(
    float B0,
    float B1,
    float B2,
    float B3,
    float B4,
    float B5,
    float B6,
    float B7,
    float B8,
    float B9)
{
    internal static OverlayWaveformFrame Filled(float value)
    {
        // Non-finite input such as NaN or infinity becomes 0, and 1.5 becomes 1.
        var normalized = float.IsFinite(value) ? Math.Clamp(value, 0f, 1f) : 0f;
        return new OverlayWaveformFrame(
            normalized,
            normalized,
            normalized,
            normalized,
            normalized,
            normalized,
            normalized,
            normalized,
            normalized,
            normalized);
    }

    internal OverlayWaveformFrame Push(float value)
    {
        var normalized = Math.Clamp(value, 0f, 1f);
        // Drops B0 and appends at B9, so pushing 0.7 onto an all-0.2 window gives nine 0.2 values
        // then 0.7.
        return new OverlayWaveformFrame(B1, B2, B3, B4, B5, B6, B7, B8, B9, normalized);
    }

    internal float At(int index)
    {
        return index switch
        {
            0 => B0,
            1 => B1,
            2 => B2,
            3 => B3,
            4 => B4,
            5 => B5,
            6 => B6,
            7 => B7,
            8 => B8,
            9 => B9,
            _ => throw new ArgumentOutOfRangeException(nameof(index)),
        };
    }
}
