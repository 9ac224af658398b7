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
    /// <summary>Names the focus-path reader and policy use for the same relations.</summary>
    None = Windowless,
    Absent = Windowless,
    Child = OwnedChild,
}

internal enum TerminalFieldClassCategory
{
    Unknown,
    CascadiaRoot,
    InputSite,
    TermControl,
    Edit,
}
