/*
 * Bundles, as one immutable record, the callbacks and action groups a desktop window calls to read
 * state, run corrections, toggle settings, and manage history, statistics, terms and updates.
 */
using System.Windows.Forms;

namespace GalvaRa.Shell.Win;

/// <summary>
/// Only the first four members are required. Every later one defaults to null, so a caller must
/// check it before invoking. Correct and CorrectHistory take an IWin32Window as dialog owner.
/// </summary>
internal sealed record DesktopActions(
    Func<DesktopState> ReadState,
    Func<IWin32Window, DesktopCommandResult> Correct,
    Func<string> ToggleAutoPaste,
    Func<string> ToggleStartup,
    Func<Guid, string>? CopyRecent = null,
    Func<bool>? OpenDiagnostics = null,
    DesktopInputActions? Input = null,
    MicrophoneCheckService? MicrophoneCheck = null,
    DesktopDailyCorrectionActions? DailyCorrection = null,
    DesktopDailyTermActions? DailyTerms = null,
    Func<Task<string>>? RetryAsr = null,
    DesktopOptionActions? Options = null,
    DesktopTermActions? Terms = null,
    Func<Task<string>>? CreateSupportReport = null,
    Func<Task<string>>? CheckUpdates = null,
    Func<Action<string>, string>? InstallUpdate = null,
    Func<IReadOnlyDictionary<DateOnly, DictationStatistics.Day>>? ReadStatistics = null,
    Func<DateOnly?, DateOnly?, int>? ClearStatistics = null,
    Action? WindowClosedByUser = null,
    Func<Guid, DesktopRemoveResult>? RemoveRecent = null,
    Func<string>? RestoreRecent = null,
    Func<string>? CopyVersion = null,
    Func<int>? RestoreStatistics = null,
    Func<IWin32Window, Guid, DesktopCommandResult>? CorrectHistory = null,
    Func<Guid, DesktopCommandResult>? RestoreHistoryCorrection = null);
