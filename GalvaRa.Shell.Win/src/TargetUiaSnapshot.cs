using System;
using System.Drawing;

namespace GalvaRa.Shell.Win;

/// <summary>
/// Immutable snapshot of one element; record equality compares Children by array reference, not
/// contents.
/// </summary>
internal sealed record TargetUiaSnapshot(
    string? Name,
    string? HelpText,
    Rectangle Bounds,
    bool Visible,
    TargetUiaChild[] Children);

/// <summary>
/// Invoke carries the child's action, so callers can act without looking it up again.
/// </summary>
internal sealed record TargetUiaChild(
    string Key,
    string? Name,
    string? HelpText,
    Rectangle Bounds,
    int ControlType,
    bool Enabled,
    Action Invoke);
