/*
 * Lists the outcomes a sticky write can have, with Ready as the zero default.
 */
using System.Windows;

namespace GalvaRa.Shell.Win;

internal enum StickyWrite
{
    Ready,
    Closed,
    Minimized,
    Elevated,
    Unsupported,
    NoProgram,
    UnresolvedTab,
}
