/*
 * Declares warning variants U1 to U3 and ticket sources, which default to None.
 */
using System.Windows;

namespace GalvaRa.Shell.Win;

internal enum TargetWarningVariant
{
    U1,
    U2,
    U3,
}

internal enum TicketSource
{
    None,
    Start,
    Selection,
    Stop,
    Refresh,
    Sticky,
}
