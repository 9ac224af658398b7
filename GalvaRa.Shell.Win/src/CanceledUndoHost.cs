/*
 * Declares the seams for undoing a canceled dictation and for tray requests. The first is a host
 * that shows, ends and queues overlay notices, keeps canceled text keyed by a Guid, logs, pastes
 * and writes the clipboard. The others are a tray request target and a store of strings by name.
 */
using System.Threading.Tasks;

namespace GalvaRa.Shell.Win;

internal interface ICanceledUndoHost
{
    bool ShowNotice(DictationOverlayNoticeReason reason, long at);
    bool EndNotice(DictationOverlayNoticeReason reason);
    void QueueNotice(DictationOverlayNoticeReason reason, long at);
    void AddCanceled(string text, Guid generation);
    void RemoveCanceled(Guid generation);
    void Log(string name, object data);
    /// <summary>
    /// PasteAsync takes the gesture that CaptureGesture returns, so capture comes first; a null
    /// capture leaves no gesture to paste with.
    /// </summary>
    HotkeyToggleSignal? CaptureGesture();
    Task<bool> PasteAsync(HotkeyToggleSignal gesture, string text);
    bool DictationBusy { get; }
    bool ExitPromptOpen { get; }
    bool WriteClipboard(string text);
    void DismissGesture(Guid correlationId);
}

internal interface ITrayDictationRequests
{
    void RequestStopFromMenu();
    void RequestCapsuleToggle();
}

internal interface INoticeMemory
{
    string Read(string name);
    bool Write(string name, string value);
}
