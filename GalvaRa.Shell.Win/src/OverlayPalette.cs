namespace GalvaRa.Shell.Win;

using System.Drawing;

// The voice-overlay card's surface colours, read from the live skin.
internal static class OverlayPalette
{
    // Solid: the foam keeps its colours, it does not go transparent.
    internal const int GlassAlpha = 255;

    // The live ground colours, read per use so a resonance that changes them recolours the foam.
    private static OverlaySurfaceInk Surface => OverlaySkin.Current.Surface;

    internal static Color GlassRgb => Surface.Glass;
    /// <summary>
    /// The skin's glass colour at any alpha; GlassAlpha 255 gives it fully opaque.
    /// </summary>
    internal static Color Glass(int alpha = GlassAlpha) => Color.FromArgb(alpha, GlassRgb);
    internal static Color Ink => Surface.Ink;
    internal static Color Ink2 => Surface.Ink2;
    internal static Color Quiet => Surface.Quiet;
    internal static Color Faint => Surface.Faint;
    internal static Color Copper => Surface.Copper;
    internal static Color CopperText => Surface.CopperText;
    internal static Color OnCopper => Surface.OnCopper;
    internal static Color Danger => Surface.Danger;
    internal static Color Warn => Surface.Warn;
    internal static Color Raised => Surface.Raised;
    internal static Color LineStrong => Surface.LineStrong;
    /// <summary>
    /// Unlike Glass, the wash at a given alpha is worked out by the skin itself.
    /// </summary>
    internal static Color Wash(int alpha) => Surface.WashAt(alpha);

    // The 3D depth and face values follow the same skin.
    internal static Color KeyInk => Surface.KeyInk;
    internal static Color Deep => Surface.Deep;
    internal static Color Pressed => Surface.Pressed;

    // A colour this much lighter, the live skin's one place for "lift me a notch".
    internal static Color Lift(Color colour, double t) => OverlaySkin.Current.Lift(colour, t);

}
