using System.Drawing;

namespace GalvaRa.Shell.Win;

/// <summary>
/// The places in the capsule where clicking or dragging behaves differently from the rest of it. Resolved once,
/// in the same coordinate space the parts are drawn in, so the hit-testing and the painting cannot come apart.
/// </summary>
/// <param name="Pill">The whole capsule.</param>
/// <param name="Look">The camera lookup, the leftmost part.</param>
/// <param name="Chip">The bracketed language code.</param>
/// <param name="Time">The elapsed time.</param>
/// <param name="Hint">The right-edge affordance.</param>
/// <param name="Undo">The undo button.</param>
/// <param name="Lead">How far the time and hint sit in, measured from the end of <see cref="Chip"/>.</param>
internal readonly record struct OverlayCapsuleParts(
    RectangleF Pill,
    RectangleF Look,
    RectangleF Chip,
    RectangleF Time,
    RectangleF Hint,
    RectangleF Undo = default,
    float Lead = 0,
    RectangleF Chevron = default);
