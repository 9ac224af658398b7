/*
 * Declares the overlay's seams. These cover an activation lease, anchor and look stores, and a
 * gate plus native API that decide whether the overlay may show on the current input desktop. They
 * also cover motion and noise-floor settings, a pending-projection source, a start-stop refresh
 * timer, a factory that builds the production owner from lifecycle, pending, mailbox and fuse
 * parts, and a window cloak. The enums name grounds, skins, looks, scene phases and layers, note
 * icons, hurry levels, picker behavior, prior dictation states, start-target rules and sticky
 * sources.
 */
namespace GalvaRa.Shell.Win;

internal interface IOverlayActivationLease : IDisposable
{
    bool IsActive { get; }
}

internal interface IOverlayAnchorStore
{
    /// <summary>
    /// Read and Write both use OverlayAnchor?, so null is a value the store can hand out and
    /// accept.
    /// </summary>
    OverlayAnchor? Read();
    void Write(OverlayAnchor? anchor);
}

internal interface IOverlayInputDesktopGate
{
    OverlayInputDesktopDecision EvaluateNow();
}

internal interface IOverlayInputDesktopNativeApi
{
    uint GetCurrentThreadId();
    NativeDesktopHandleResult GetThreadDesktop(uint threadId);
    NativeInputDesktopQuery QueryIsInputDesktop(nint desktopHandle);
}

internal interface IOverlayLookStore
{
    OverlayLook Read();
    void Write(OverlayLook look);
}

internal interface IOverlayMotionSettings
{
    bool AnimationsEnabled { get; }
}

internal interface IOverlayNoiseFloorCalibration
{
    float? NoiseFloor { get; }
}

internal interface IOverlayPendingProjectionSource
{
    DictationOverlayPendingProjection CaptureOverlayProjection();
}

internal interface IOverlayRefreshTimer : IDisposable
{
    event EventHandler Tick;
    /// <summary>
    /// IntervalMilliseconds has a setter, so the tick rate can change on an existing timer.
    /// </summary>
    int IntervalMilliseconds { get; set; }
    bool IsRunning { get; }
    void Start();
    void Stop();
}

internal interface IProductionOverlayControllerFactory
{
    IProductionOverlayOwner Create(IDictationOverlayLifecycleSource lifecycle,
                                   IOverlayPendingProjectionSource pending,
                                   OverlayMetricMailbox mailbox,
                                   OverlaySecurityFuse securityFuse);
}

internal interface IWindowCloak
{
    void Set(bool hidden);
}

internal enum OverlayGround
{
    Dark,
    Paper,
    Windows,
    Bare,
}

internal enum OverlayHurry
{
    None,
    LastMinute,
    LastTen,
}

/// <summary>
/// Allowed is the zero value, so default(OverlayInputDesktopStatus) is Allowed; every other member
/// names a distinct status.
/// </summary>
internal enum OverlayInputDesktopStatus
{
    Allowed,
    WrongOwnerThread,
    ThreadDesktopUnavailable,
    NotInputDesktop,
    AccessDenied,
    NativeFailure,
    SecurityFuseOpen,
}

internal enum OverlayLookKind
{
    Colony,
    Amber,
    Matrix,
    Ascii,
    Trail,
    Classic,
}

internal enum OverlayNoteIcon
{
    None,
    Clipboard,
    Done,
    NoVoice,
    MicrophoneLost,
    MicrophoneOff,
    Stopped,
    Warning,
    Shield,
    Leaf,
    Cross,
    Info,
}

internal enum OverlaySceneLayer
{
    All,
    Body,
    Glow,
}

internal enum OverlayScenePhase
{
    Listening,
    Working,
    Done,
    Canceled,
}

/// <summary>
/// OverlayGround has Windows at 2 where this enum has Bare, so a numeric cast between the two maps
/// Windows to Bare and Bare to an unnamed 3.
/// </summary>
internal enum OverlaySkinKind
{
    Dark,
    Paper,
    Bare,
}

internal enum OverlayTargetStyle
{
    Contour,
    Pill,
}

internal enum PickAvailability
{
    Ready,
    Minimized,
    Elevated,
    Unsupported,
    NoProgram,
}

internal enum PickerClose
{
    Ended,
    Away,
    Dragged,
    Menu,
    Chose,
    Front,
    FrontChosen,
    NotTaken,
}

internal enum PickerVia
{
    Hover,
    Click,
    Menu,
}

internal enum PreviousDictationState
{
    None,
    Processing,
    Written,
    Clipboard,
    Sent,
    Failed,
    Canceled,
    NoText,
    /// <summary>Another dictation is still being worked on; only its title is shown.</summary>
    TitleOnly,
}

internal enum StartTargetRule
{
    none,
    /// <summary>
    /// lock is a C# keyword, so the member is declared with the verbatim @ prefix; code writes
    /// StartTargetRule.@lock and ToString returns lock.
    /// </summary>
    @lock,
    front,
    ambiguous_no_field,
    ambiguous_spontaneous,
    ambiguous_own,
}

/// <summary>
/// Memory is an alias of Click, both value 2, and they are the same value at run time.
/// </summary>
internal enum StickySource
{
    Pick,
    Written,
    Click,
    Carried,
    Hap,
    Memory = Click,
}
