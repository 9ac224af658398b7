using System.Runtime.InteropServices;
using System.Threading;

namespace GalvaRa.Shell.Win;

/// <summary>What the Windows theme policy registry values read as right now.</summary>
internal sealed record WindowsThemeSnapshot(bool AppsDark, bool TaskbarLight);

/// <summary>
/// Re-reads the theme when the user changes it in system Settings.
///
/// Windows tells us the moment the key changes -- RegNotifyChangeKeyValue,
/// one blocking wait on a dedicated thread, zero work until it fires.
///
/// Bursty, not edge-triggered: a theme rarely changes alone, so every signal
/// waits a short settle window and only the settled reading is told. A reading
/// that does not differ from the last one told is told about nothing.
/// </summary>
internal sealed class WindowsThemeWatcher : IDisposable
{
    /// <summary>
    /// The app-level watcher, shared by every window that follows the theme.
    /// </summary>
    internal static WindowsThemeWatcher Shared { get; set; }

    // A theme change touches several values; the last of a burst is the truth.
    internal static readonly TimeSpan Settle = TimeSpan.FromMilliseconds(150);

    private readonly ManualResetEvent _stop = new(false);
    private readonly AutoResetEvent _changed = new(false);
    /// <summary>
    /// Set only once the first notification is armed; nothing waits on it outside WaitArmed.
    /// </summary>
    private readonly ManualResetEvent _armed = new(false);
    private readonly string _path;
    private readonly Thread _thread;
    /// <summary>
    /// Written only on the watch thread and read from others, hence Volatile on both sides.
    /// </summary>
    private WindowsThemeSnapshot _last;
    private bool _disposed;

    internal WindowsThemeWatcher(string? path = null)
    {
        _path = path ?? DesktopTheme.PersonalizeKey;
        // The first reading is taken before the thread starts, so Current has a value at once and
        // a first signal is compared against it.
        _last = Read(_path);
        _thread = new Thread(Run) { IsBackground = true, Name = "ZensaVik theme watch" };
        _thread.Start();
    }

    /// <summary>Told with the reading that differs from the last one told.</summary>
    internal event Action<WindowsThemeSnapshot> Changed;

    /// <summary>The last reading told -- the only way to ask on demand.</summary>
    internal WindowsThemeSnapshot Current => Volatile.Read(ref _last);

    /// <summary>True once the registry key has been opened and the first
    /// change notification is armed. Tests only.</summary>
    internal bool WaitArmed(TimeSpan timeout) => _armed.WaitOne(timeout);

    internal static WindowsThemeSnapshot Read(string path)
    {
        try
        {
            using var key = Microsoft.Win32.Registry.CurrentUser.OpenSubKey(path, writable: false);
            return new WindowsThemeSnapshot(
                // The system default is dark.
                AppsDark: key?.GetValue("AppsUseLightTheme") is not int apps || apps == 0,
                TaskbarLight: key?.GetValue("SystemUsesLightTheme") is int system && system != 0);
        }
        catch (Exception exception) when (
            exception is IOException or UnauthorizedAccessException or System.Security.SecurityException)
        {
            // No key to read means the system default, which is dark/dark.
            return new WindowsThemeSnapshot(AppsDark: true, TaskbarLight: false);
        }
    }

    private void Run()
    {
        // One key open for the watch's whole life, not one per signal. A key
        // that cannot be opened leaves the theme unwatched.
        if (RegOpenKeyEx(CurrentUser, _path, options: 0, KeyNotify | KeyQueryValue, out var key) != 0)
        {
            return;
        }

        try
        {
            if (!Arm(key))
            {
                // Fail once and stop instead of spinning on a key that cannot
                // be watched -- the next theme change simply goes unnoticed.
                return;
            }

            _armed.Set();
            var signals = new WaitHandle[] { _changed, _stop };
            while (true)
            {
                // Index 1 is _stop, so Stop wins even if both are set at once.
                if (WaitHandle.WaitAny(signals) == 1)
                {
                    return;
                }

                // Settle, then answer only for the whole burst. A Stop that
                // lands mid-burst drops it: the app is going away, so there is
                // nothing left to retheme.
                if (_stop.WaitOne(Settle))
                {
                    return;
                }

                // Rearm before the read, not after it: a change that lands after
                // this point is caught by the new notification, so nothing is
                // lost; a signal already covered by this read is weeded out as a
                // no-change.
                _changed.Reset();
                if (!Arm(key))
                {
                    return;
                }

                var now = Read(_path);
                // Records compare by value, so a burst that ends back on the same theme tells
                // nothing.
                if (now != Volatile.Read(ref _last))
                {
                    Volatile.Write(ref _last, now);
                    Tell(now);
                }
            }
        }
        finally
        {
            RegCloseKey(key);
        }
    }

    /// <summary>Delivered on this thread. Every listener must marshal onto its
    /// own UI thread -- a window touched here is a cross-thread access.</summary>
    internal void Tell(WindowsThemeSnapshot now)
    {
        // A local copy so Dispose clearing Changed mid-call cannot cause a null call.
        var changed = Changed;
        if (changed is null)
        {
            return;
        }

        // Each listener is invoked on its own, so one that throws does not stop those after it.
        foreach (var listener in changed.GetInvocationList().Cast<Action<WindowsThemeSnapshot>>())
        {
            try
            {
                listener(now);
            }
            // One broken listener must not keep every panel on a stale theme.
            catch (Exception exception) when (!AudioEndpointExceptionPolicy.IsCritical(exception))
            {
            }
        }
    }

    // A change notification is one-shot by design: it fires once and must be
    // rearmed, or a second change is silently lost.
    private bool Arm(nint key)
    {
        return RegNotifyChangeKeyValue(
            key, watchSubtree: false, NotifyChangeLastSet, _changed.SafeWaitHandle, asynchronous: true) == 0;
    }

    public void Dispose()
    {
        if (_disposed)
        {
            return;
        }

        _disposed = true;
        // Listeners are dropped first, so a Tell already on its way after Stop finds nothing to
        // call.
        Changed = null;
        _stop.Set();
        // If the thread does not stop in time its event handles are left alone
        // rather than disposed under it.
        if (_thread.Join(TimeSpan.FromSeconds(1)))
        {
            _stop.Dispose();
            _changed.Dispose();
            _armed.Dispose();
        }
    }

    /// <summary>
    /// The predefined HKEY_CURRENT_USER handle value; the int cast sign-extends it as the native
    /// handle type expects.
    /// </summary>
    private static readonly nint CurrentUser = unchecked((int)0x80000001);
    private const int KeyNotify = 0x0010;
    private const int KeyQueryValue = 0x0001;
    private const int NotifyChangeLastSet = 0x00000004;

    [DllImport("advapi32.dll", CharSet = CharSet.Unicode, EntryPoint = "RegOpenKeyExW")]
    private static extern int RegOpenKeyEx(
        nint key, string subKey, int options, int desired, out nint result);

    [DllImport("advapi32.dll")]
    private static extern int RegNotifyChangeKeyValue(
        nint key,
        [MarshalAs(UnmanagedType.Bool)] bool watchSubtree,
        int notifyFilter,
        Microsoft.Win32.SafeHandles.SafeWaitHandle changedEvent,
        [MarshalAs(UnmanagedType.Bool)] bool asynchronous);

    [DllImport("advapi32.dll")]
    private static extern int RegCloseKey(nint key);
}
