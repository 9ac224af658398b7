using System.Drawing;

namespace GalvaRa.Shell.Win;

/// Monospace face for ASCII glyphs: the first installed of Cascadia Mono, Cascadia
/// Code and Consolas, otherwise the generic monospace family. Resolved once.
internal static class AsciiGlyphs
{
    /// <summary>
    /// Stays null until a face is found, then always holds the first result; later reads skip the
    /// font probe.
    /// </summary>
    private static FontFamily? _family;

    internal static FontFamily Family
    {
        get
        {
            if (_family is not null) return _family;
            foreach (string name in new[] { "Cascadia Mono", "Cascadia Code", "Consolas" })
            {
                // The FontFamily constructor throws ArgumentException for a face that is not
                // installed, so a miss moves on to the next name.
                try { return _family = new FontFamily(name); }
                catch (ArgumentException) { }
            }
            return _family = FontFamily.GenericMonospace;
        }
    }
}
