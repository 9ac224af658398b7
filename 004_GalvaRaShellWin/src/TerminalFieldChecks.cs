using System.Windows;
using System.Windows.Automation;

namespace GalvaRa.Shell.Win;

/// <summary>
/// Windowless is zero and Unknown is zero below, so unset fields take these values.
/// </summary>
internal enum TerminalFieldWindowRelation
{
    Windowless,
    OwnedChild,
    Root,
}

internal enum TerminalFieldClassCategory
{
    Unknown,
    CascadiaRoot,
    InputSite,
    TermControl,
    Edit,
}
