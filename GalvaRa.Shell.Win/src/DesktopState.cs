/*
 * Holds one immutable snapshot of the desktop shell's settings, dictation status, recent entries
 * and term data.
 */
using System.Diagnostics.CodeAnalysis;
using System.Windows.Forms;
using Timer = System.Windows.Forms.Timer;

namespace GalvaRa.Shell.Win;

/// <summary>
/// Only the first four parameters are required, and the rest have defaults, so callers can set just
/// the fields they know. As a record, two states are equal when every member is equal, and a
/// changed state is made with a with-expression. Nullable bools keep null as a third value apart
/// from true and false.
/// </summary>
internal sealed record DesktopState(
    bool CanCorrect,
    bool CanEditTerms,
    bool? AutoPaste,
    bool StartWithWindows,
    bool IsDictationBusy = false,
    RecentDictationEntry? Latest = null,
    string StatusText = "Hazır",
    DictationHotkey Hotkey = DictationHotkey.CapsLock,
    bool HotkeyLoadWarning = false,
    bool CanRetryAsr = false,
    bool CanDictate = true,
    IReadOnlyList<RecentDictationEntry>? Recent = null,
    bool CanCopy = true,
    IReadOnlyList<string>? TermLines = null,
    bool Sleeping = false,
    DictationHotkey? PendingHotkey = null,
    bool? QuickStart = null,
    bool? TextJournal = null,
    bool? RunElevated = null,
    bool ElevatedNow = false,
    IReadOnlyList<DesktopTermRow>? TermRows = null,
    bool? Sounds = null,
    bool? RestingCapsule = null,
    bool? LearnFromCorrections = null,
    bool? LabAudio = null,
    bool? UpdateCheck = null,
    string? AsrEngine = null,
    bool? SpokenNumbers = null,
    bool? TermCorrection = null,
    string? AppControl = null,
    bool? TermsEnabled = null,
    string? UpdateReady = null,
    bool? KeepHistory = null,
    string? TermsNote = null,
    long RecentVersion = 0,
    string? UpdateStage = null);
