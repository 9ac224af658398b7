using GalvaRa.Core;
using Microsoft.Win32;

namespace GalvaRa.Shell.Win;

/// <summary>The desktop's "restart as administrator": whether Windows can ask, and handing the tray's exit over.</summary>
internal sealed class ElevatedRestart
{
    /// <summary>A prompt needs the program's own file and User Account Control switched on.</summary>
    internal bool ProbeCanPrompt() => Environment.ProcessPath is not null
        && Registry.GetValue(@"HKEY_LOCAL_MACHINE\SOFTWARE\Microsoft\Windows\CurrentVersion\Policies\System", "EnableLUA", 1) is not 0;

    /// <summary>
    /// Posts the exit behind the current message, so the asking window answers first; false when
    /// there is no message loop to post to.
    /// </summary>
    internal bool RestartElevated(Action exit)
    {
        if (SynchronizationContext.Current is not { } ui) return false;
        ui.Post(_ => exit(), null);
        return true;
    }
}

/// <summary>What the last failed dictation left to recover: the recording kept in the Recovery folder and the failure's code.</summary>
internal sealed class DictationRuntimeStatus
{
    internal string? LastSafe { get; private set; }
    internal string? LastDetail { get; private set; }

    internal void Observe(DictationCoordinatorUpdate update)
    {
        if (update.Kind != DictationUpdateKind.Failed) return;
        LastSafe = update.PreservePath ?? LastSafe;
        LastDetail = update.ErrorCode;
    }
}
