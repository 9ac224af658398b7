/*
 * Shows dictation progress on a window's taskbar button through the shell's ITaskbarList3 COM
 * object, which is created on the first Show and reused by every later call.
 */
using System.Runtime.InteropServices;

namespace GalvaRa.Shell.Win;

/// <summary>Mirrors a progress bar on the window's taskbar button through ITaskbarList3.</summary>
internal sealed class TaskbarProgress
{
    /// <summary>TBPFLAG values.</summary>
    internal enum State
    {
        /// <summary>
        /// These values go straight to SetProgressState, so they must equal the native flag values.
        /// </summary>
        None = 0,
        Normal = 2,
        Paused = 8,
    }

    /// <summary>
    /// Progress is sent as a count out of 1000. A share of 0.4567 becomes round(456.7) = 457, and
    /// shares outside 0..1 are clamped first.
    /// </summary>
    private const ulong Steps = 1000;
    private readonly Action<string, object> _log;
    private ITaskbarList3? _list;
    /// <summary>
    /// Latches after the first failure, so the error is logged once and no later call touches COM.
    /// </summary>
    private bool _failed;

    internal TaskbarProgress(Action<string, object> log) => _log = log ?? throw new ArgumentNullException(nameof(log));

    /// <summary>Finished clears the button; a stall shows paused at the share reached.</summary>
    internal static State StateFor(bool stalled, bool finished) =>
        finished ? State.None : stalled ? State.Paused : State.Normal;

    internal void Show(nint window, State state, double share)
    {
        // A shell without a taskbar list fails once and is left alone after that.
        if (_failed || window == 0) return;
        try
        {
            if (_list is null)
            {
                var list = (ITaskbarList3)new TaskbarListClass();
                list.HrInit();
                _list = list;
            }
            _list.SetProgressState(window, state);
            // No value is sent for None, since that state shows no bar.
            if (state != State.None)
                _list.SetProgressValue(window, (ulong)Math.Round(Math.Clamp(share, 0, 1) * Steps), Steps);
        }
        catch (Exception exception) when (exception is COMException or InvalidCastException or NotSupportedException)
        {
            _failed = true;
            _log("taskbar_progress", new { error = exception.GetType().Name, hr = exception.HResult });
        }
    }

    [ComImport, Guid("56FDF344-FD6D-11d0-958A-006097C9A090"), ClassInterface(ClassInterfaceType.None)]
    private class TaskbarListClass
    {
    }

    [ComImport, Guid("ea1afb91-9e28-4b86-90e9-9e9f8a5eefaf"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    private interface ITaskbarList3
    {
        void HrInit();
        void AddTab(nint window);
        void DeleteTab(nint window);
        void ActivateTab(nint window);
        void SetActiveAlt(nint window);
        void MarkFullscreenWindow(nint window, [MarshalAs(UnmanagedType.Bool)] bool fullscreen);
        void SetProgressValue(nint window, ulong completed, ulong total);
        void SetProgressState(nint window, State state);
    }
}
