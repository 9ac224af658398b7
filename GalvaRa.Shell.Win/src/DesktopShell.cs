/*
 * Immutable records that bundle Windows desktop shell operations as caller-supplied delegates,
 * together with the results those operations return, so shell code can invoke saving, undo and
 * reading without holding their implementations.
 */
using System.Runtime.Versioning;
using GalvaRa.Core;

namespace GalvaRa.Shell.Win;

[SupportedOSPlatform("windows")]
internal sealed record DesktopRemoveResult(
    bool Removed,
    string Message);

/// <summary>
/// ReportCriticalFailure and CaptureKey default to null, so any caller must check them before
/// invoking.
/// </summary>
[SupportedOSPlatform("windows")]
internal sealed record DesktopInputActions(
    Func<Task<MicrophonePreferenceSnapshot>> ReadMicrophones,
    Func<string, string, MicrophonePreferenceSnapshot, MicrophonePreferenceStatus> SaveMicrophone,
    Func<DictationHotkey, bool> SaveHotkey,
    Action<Exception>? ReportCriticalFailure = null,
    Func<Action<HotkeyCaptureKey>, IDisposable>? CaptureKey = null);

/// <summary>
/// RecordSaved defaults to false when only a message is given.
/// </summary>
[SupportedOSPlatform("windows")]
internal sealed record DesktopCommandResult(
    string Message,
    bool RecordSaved = false);

[SupportedOSPlatform("windows")]
internal sealed record DesktopDailyCorrectionActions(
    Func<DailyCorrectionText> Read,
    Func<DailyCorrectionText, string, DesktopDailyCorrectionResult> Save);

[SupportedOSPlatform("windows")]
internal sealed record DesktopDailyCorrectionResult(
    bool TextSaved,
    CorrectionRecoveryOutcome RecoveryOutcome,
    string Message);

/// <summary>
/// Undo and ReadUndoDescription take no arguments.
/// </summary>
[SupportedOSPlatform("windows")]
internal sealed record DesktopDailyTermActions(
    Func<DailyTermProposal, DailyTermChangeStatus> Save,
    Func<DailyTermChangeStatus> Undo,
    Func<string> ReadUndoDescription);
