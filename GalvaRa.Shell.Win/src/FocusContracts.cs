/*
 * Declares the probes and native seams that identify the focused field in the foreground window
 * and read its state. Elements and UI Automation nodes expose mostly nullable properties, so an
 * unread value stays distinct from false or zero. INativeActiveFieldSource and
 * INativeTerminalUiaTree both describe a walk from a root to a focused element, climbing parents
 * before reading the selection. The enums name read outcomes, the stage a read reached, capture
 * reasons, field kinds and routes, insertion boundaries, selection states and root verdicts.
 */
using System.Threading;
using System.Threading.Tasks;

namespace GalvaRa.Shell.Win;

internal interface IFinalFocusProbe
{
    Task<FinalFocusReading> ReadAsync(ForegroundTarget target, CancellationToken cancellationToken = default);
}

internal interface IFocusMetadataProbe
{
    Task<FocusMetadataSnapshot> CaptureAsync(ForegroundTarget target, CancellationToken cancellationToken = default);
}

internal interface INativeActiveFieldElement
{
    int? ProcessId { get; }
    /// <summary>
    /// Arrays compare by reference with ==, so matching two RuntimeId values, here or on
    /// INativeTerminalUiaNode, needs an element-wise comparison such as SequenceEqual.
    /// </summary>
    int[] RuntimeId { get; }
    long? NativeWindowHandle { get; }
    int? ControlType { get; }
    bool? HasKeyboardFocus { get; }
    bool? IsPassword { get; }
    bool? IsEnabled { get; }
    bool? IsReadOnly { get; }
}

/// <summary>
/// GetRoot, FindFocusedEdit, GetParent and ReadSelection chain through INativeActiveFieldElement
/// values, so one call's result becomes the next call's argument.
/// </summary>
internal interface INativeActiveFieldSource
{
    bool IsCurrentTarget(NativeActiveFieldTarget target);
    bool IsWindowWithinTarget(long windowHandle, NativeActiveFieldTarget target);
    INativeActiveFieldElement GetRoot(NativeActiveFieldTarget target);
    INativeActiveFieldElement FindFocusedEdit(INativeActiveFieldElement root);
    INativeActiveFieldElement GetParent(INativeActiveFieldElement element);
    NativeSelectionState ReadSelection(INativeActiveFieldElement element);
}

internal interface INativeFocusBoundary
{
    NativeActiveFieldTarget? Capture();
    bool Matches(NativeActiveFieldTarget target);
    bool IsChildWindow(long windowHandle, NativeActiveFieldTarget target);
}

internal interface INativeFocusCollectionBackend
{
    NativeActiveFieldTarget? CaptureTarget();
    NativeFocusIdentity Read(NativeActiveFieldTarget target);
    /// <summary>
    /// The returned IDisposable is the handle for ending the subscription that calls invalidate.
    /// </summary>
    IDisposable SubscribeDocument(NativeFocusIdentity identity, Action invalidate);
}

internal interface INativeFocusObservationBackend : INativeFocusCollectionBackend, IDisposable
{
    /// <summary>
    /// Start takes its own invalidate callback, and CloseCallbacks is a separate call from the
    /// Dispose that IDisposable also requires.
    /// </summary>
    void Start(Action invalidate);
    void CloseCallbacks();
}

internal interface INativeFocusSelectionBackend
{
    bool PointBelongsToField(NativeActiveFieldTarget target, NativeFocusIdentity identity, int x, int y);
}

internal interface INativeInsertionBoundaryBackend
{
    NativeInsertionBoundary ReadInsertionBoundary(NativeFocusIdentity identity);
}

internal interface INativeInsertionBoundaryReader
{
    Task<NativeInsertionBoundary> ReadInsertionBoundaryAsync(NativeFocusCapture capture,
                                                             CancellationToken cancellationToken = default);
}

internal interface INativeTerminalFieldSource
{
    bool IsCurrentTarget(NativeActiveFieldTarget target);
    TerminalFieldCandidate ReadCandidate(NativeActiveFieldTarget target);
    /// <summary>
    /// ReadSelection takes the candidate that ReadCandidate returned, so a candidate is read before
    /// its selection.
    /// </summary>
    NativeSelectionState ReadSelection(TerminalFieldCandidate candidate);
}

internal interface INativeTerminalRootProbe
{
    NativeTerminalRootVerdict EvaluateNativeRoot(NativeActiveFieldTarget target, INativeFocusBoundary boundary);
}

internal interface INativeTerminalUiaNode
{
    int? ProcessId { get; }
    int[] RuntimeId { get; }
    long? NativeWindowHandle { get; }
    int? ControlType { get; }
    string ClassName { get; }
    bool? HasKeyboardFocus { get; }
    bool? IsEnabled { get; }
    bool? IsPassword { get; }
    bool? HasTextPattern { get; }
}

internal interface INativeTerminalUiaTree
{
    INativeTerminalUiaNode GetRoot(long windowHandle);
    /// <summary>
    /// GetFocusedDescendants returns a list, so one root can yield zero, one or several focused
    /// nodes for the caller to choose among.
    /// </summary>
    IReadOnlyList<INativeTerminalUiaNode> GetFocusedDescendants(INativeTerminalUiaNode root);
    INativeTerminalUiaNode GetParent(INativeTerminalUiaNode node);
    NativeSelectionState ReadSelection(INativeTerminalUiaNode node);
}

internal interface INativeWindowIdentityApi
{
    long GetForegroundWindow();
    int GetWindowProcessId(long windowHandle);
    long GetRootWindow(long windowHandle);
    bool IsChildWindow(long parent, long child);
    /// <summary>
    /// The nullable result lets an unreadable creation time come back as null instead of a number.
    /// </summary>
    long? GetProcessCreationTicks(int processId);
}

internal interface INativeWordTextImageCapabilitySource
{
    bool? WordSelectionEnclosesField(INativeActiveFieldElement element);
}

internal interface INativeWordTextRootProbe
{
    NativeWordTextRootVerdict EvaluateNativeRoot(NativeActiveFieldTarget target, INativeFocusBoundary boundary);
}

internal interface ISelectionWindowStampReader
{
    SelectionWindowStamp AtPoint(int x, int y);
    SelectionWindowStamp Foreground();
}

internal interface ITerminalTargetProbe
{
    bool IsSupported(ForegroundTarget target);
}

internal interface ITerminalTargetDiagnosticProbe : ITerminalTargetProbe
{
    TerminalTargetVerdict Evaluate(ForegroundTarget target);
}

internal interface ITerminalWindowIdentityReader
{
    TerminalWindowIdentity Read(nint windowHandle);
}

internal interface IProcessElevationProbe
{
    /// <summary>
    /// By the Try pattern, elevated carries meaning only when TryGetElevation returns true.
    /// </summary>
    bool TryGetElevation(uint processId, out bool elevated);
}

internal interface IProcessImageIdentityReader
{
    ProcessImageIdentity Read(uint processId);
}

/// <summary>
/// NotRead is the zero value, so a default outcome reads as not read; Rejected and Accepted come
/// before the three failure outcomes.
/// </summary>
internal enum NativeActiveFieldReadOutcome
{
    NotRead,
    Rejected,
    Accepted,
    BudgetExceeded,
    ProviderException,
    CriticalProviderException,
}

/// <summary>
/// Members run in declaration order from None, value 0, to Complete, value 8.
/// </summary>
internal enum NativeActiveFieldReadStage
{
    None,
    Target,
    Root,
    FocusedEdit,
    FieldProperties,
    AncestorDocument,
    Selection,
    Recheck,
    Complete,
}

internal enum NativeFocusCaptureOrigin
{
    Hotkey,
    UserSelection,
}

/// <summary>
/// Unknown is 0 and Captured 1; the fourteen other members each name a distinct reason.
/// </summary>
internal enum NativeFocusCaptureReason
{
    Unknown,
    Captured,
    StoreUnavailable,
    InvalidTarget,
    CaptureError,
    StoreBusy,
    StoreDisposed,
    ClockInvalid,
    NoPublication,
    CaptureAlreadyIssued,
    RefreshPending,
    PublicationExpired,
    TargetMismatch,
    HookNotAfterPublication,
    HookInFuture,
    SignalMismatch,
}

/// <summary>
/// SafeEdit and WebArticle are aliases of EditDocument, all value 0. The three cannot be told apart
/// at run time, ToString gives one name for all of them, and a switch cannot list two of them as
/// separate cases.
/// </summary>
internal enum NativeFocusKind
{
    EditDocument,
    TerminalText,
    WordTextImage,
    SafeEdit = EditDocument,
    WebArticle = EditDocument,
}

/// <summary>
/// Reject is the zero value, so an unset route is Reject.
/// </summary>
internal enum NativeFocusReadRoute
{
    Reject,
    EditDocument,
    TerminalText,
}

internal enum NativeFocusSelectionRetryCause
{
    EpochLostAfterTarget,
    EpochLostAfterIdentity,
}

/// <summary>
/// Unknown is the zero value, the default for an unset boundary.
/// </summary>
internal enum NativeInsertionBoundary
{
    Unknown,
    LineStart,
    Space,
    WordEnd,
    Other,
}

internal enum NativeSelectionState
{
    Unknown,
    Collapsed,
    NonCollapsed,
}

/// <summary>
/// Other is the zero value, so an unset verdict is Other, neither Rejected nor Trusted;
/// NativeWordTextRootVerdict below has the same layout.
/// </summary>
internal enum NativeTerminalRootVerdict
{
    Other,
    Rejected,
    Trusted,
}

internal enum NativeWordTextRootVerdict
{
    Other,
    Rejected,
    Trusted,
}
