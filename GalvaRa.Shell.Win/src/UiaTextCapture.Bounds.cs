/*
 * Names what triggered a UIA poll, from cheap and timed checks to foreground variants.
 */
using System.Windows;
using System.Windows.Automation;

namespace GalvaRa.Shell.Win;

internal enum UiaPollTrigger
{
    Cheap,
    Timed,
    Event,
    Request,
    Selection,
    ForegroundAll,
    ForegroundDirty,
    ForegroundDocument,
    ForegroundCheap,
}
