/*
 * Choices for applying an update on exit; the default is None.
 */
using System.Windows;
using System.Windows.Interop;

namespace GalvaRa.Shell.Win;

internal enum UpdateOnExit
{
    None,
    Apply,
    ApplyAndRestart,
}
