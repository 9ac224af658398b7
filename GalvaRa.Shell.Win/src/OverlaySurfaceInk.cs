using System.Drawing;

namespace GalvaRa.Shell.Win;

/// <summary>
/// The overlay palette, instantiated once per appearance.
///
/// Dark and paper are different instances, so the modes are different values -
/// opaque and alpha-bearing channels flip together, never one field at a time.
/// </summary>
internal sealed record OverlaySurfaceInk(
    Color Glass,
    Color Ink,
    Color Ink2,
    Color Quiet,
    Color Faint,
    Color Copper,
    Color CopperText,
    Color OnCopper,
    Color Danger,
    Color Warn,
    Color Raised,
    Color LineStrong,
    Color Wash,
    Color KeyInk,
    Color Deep,
    Color Pressed,
    Color Sheen,
    int HotShift,
    Color EdgeFloor,
    Color EdgeLit,
    // The pillbox scene's ink follows the surface beneath it, so it inverts with the mode.
    Color SceneInk)
{
    /// The dark appearance.
    internal static readonly OverlaySurfaceInk Dark = new(
        Color.FromArgb(0xFF, 0x17, 0x14, 0x12),
        Color.FromArgb(0xFF, 0xED, 0xE6, 0xDC),
        Color.FromArgb(0xFF, 0xCF, 0xC6, 0xBA),
        Color.FromArgb(0xFF, 0xA8, 0x9D, 0x91),
        Color.FromArgb(0xFF, 0x9A, 0x8F, 0x83),
        Color.FromArgb(0xFF, 0xE5, 0x92, 0x5F),
        Color.FromArgb(0xFF, 0xED, 0xA2, 0x73),
        Color.FromArgb(0xFF, 0x1A, 0x12, 0x0D),
        Color.FromArgb(0xFF, 0xF2, 0x8E, 0x7C),
        Color.FromArgb(0xFF, 0xE9, 0xBC, 0x52),
        Color.FromArgb(0xFF, 0x2A, 0x26, 0x22),
        Color.FromArgb(0xFF, 0x4A, 0x43, 0x3C),
        Color.FromArgb(0xFF, 0xFF, 0xFF, 0xFF),
        Color.FromArgb(0xFF, 0xFF, 0xFF, 0xFF),
        Color.FromArgb(0xFF, 0x1C, 0x19, 0x16),
        Color.FromArgb(0xEC, 0x22, 0x1E, 0x1A),
        Color.FromArgb(0x16, 0xFF, 0xF6, 0xEC),
        HotShift: 12,
        Color.FromArgb(0xFF, 0x6B, 0x5D, 0x52),
        Color.FromArgb(0x82, 0xFF, 0xF1, 0xE7),
        Color.FromArgb(0xFF, 0xFF, 0xF4, 0xE8));

    /// The wash colour at <paramref name="alpha"/>, clamped to 0..255.
    internal Color WashAt(int alpha)
    {
        // Example: WashAt(300) gives alpha 255 and WashAt(-5) gives 0, so callers may pass
        // unchecked arithmetic.
        int a = Math.Clamp(alpha, 0, 255);
        return Color.FromArgb(a, Wash);
    }

    /// <summary>
    /// Reference identity, not record value equality: a copy made with "with" or an equal new
    /// instance is never reported as paper.
    /// </summary>
    internal bool IsPaper => ReferenceEquals(this, Paper);

    /// <summary>
    /// Declared after Dark, so static initialisation builds Dark first; IsPaper only reads Paper on
    /// instances, after both exist. HotShift is negative here and positive in Dark, so its
    /// direction flips with the mode.
    /// </summary>
    internal static readonly OverlaySurfaceInk Paper = new(
        Color.FromArgb(0xFF, 0xF9, 0xF6, 0xF0),
        Color.FromArgb(0xFF, 0x24, 0x1E, 0x19),
        Color.FromArgb(0xFF, 0x57, 0x4D, 0x44),
        Color.FromArgb(0xFF, 0x6E, 0x63, 0x58),
        Color.FromArgb(0xFF, 0x74, 0x6A, 0x5F),
        Color.FromArgb(0xFF, 0xA8, 0x5F, 0x2F),
        Color.FromArgb(0xFF, 0x92, 0x4F, 0x23),
        Color.FromArgb(0xFF, 0xFF, 0xFF, 0xFF),
        Color.FromArgb(0xFF, 0xB2, 0x3A, 0x2A),
        Color.FromArgb(0xFF, 0x8A, 0x5C, 0x00),
        Color.FromArgb(0xFF, 0xEC, 0xE5, 0xD9),
        Color.FromArgb(0xFF, 0xC5, 0xB9, 0xA7),
        Color.FromArgb(0xFF, 0x24, 0x1E, 0x19),
        Color.FromArgb(0xFF, 0x24, 0x1E, 0x19),
        Color.FromArgb(0xFF, 0x24, 0x1E, 0x19),
        Color.FromArgb(0xFF, 0xE6, 0xDE, 0xD1),
        Color.FromArgb(0x46, 0xFF, 0xFF, 0xFF),
        HotShift: -8,
        Color.FromArgb(0xFF, 0x8A, 0x7C, 0x6C),
        Color.FromArgb(0xAA, 0xFF, 0xFF, 0xFF),
        Color.FromArgb(0xFF, 0x3B, 0x2A, 0x1D));
}
