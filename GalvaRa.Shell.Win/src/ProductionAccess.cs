/*
 * Declares the placement enums: launch mode, status, target policy and paste chord kind.
 */
using System.ComponentModel;
using System.Runtime.Versioning;
using System.Security.Principal;
using Microsoft.Win32.SafeHandles;

namespace GalvaRa.Shell.Win;

internal enum PlacementLaunchMode
{
    Disabled,
    /// <summary>
    /// Normal is set to 4, so values 1 through 3 have no name.
    /// </summary>
    Normal = 4,
}

/// <summary>
/// Typed, Placed, Delivered, Auto and SessionOk are all Verified, value 0, and Clipboard is
/// DeferredToUser, value 11; aliases cannot be told apart at run time.
/// </summary>
internal enum PlacementStatus
{
    Verified,
    DispatchedUnverified,
    Empty,
    UnsafePassword,
    UnsafeElevated,
    ReadOnly,
    ClipboardUnavailable,
    ClipboardUnsupported,
    InputRejected,
    ClipboardChanged,
    VerificationFailed,
    DeferredToUser,
    ActivationDisabled,
    Typed = Verified,
    Placed = Verified,
    Delivered = Verified,
    Auto = Verified,
    SessionOk = Verified,
    Clipboard = DeferredToUser,
}

internal enum PlacementTargetPolicy
{
    CurrentForeground,
}

internal enum PasteChordKind
{
    CtrlV,
    ShiftInsert,
    ConsoleMenu,
}
