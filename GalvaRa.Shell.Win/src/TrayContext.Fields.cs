/*
 * Holds the tray application context's fields: readers, gates, stores and maps keyed by Guid that
 * live as long as the context. Field initializers run before any constructor body, so each of
 * these exists once the context is built.
 */
using NAudio.Wave;
using System.Diagnostics;
using System.IO.Compression;
using System.Text.Json;
using GalvaRa.Core;
using GalvaRa.Text;

namespace GalvaRa.Shell.Win;

public sealed partial class TrayContext : ApplicationContext
{
    readonly ReleaseLifetime _releaseLifetime = ReleaseLifetime.Current;

    readonly Func<string, bool> _writeRecentClipboard = StaClipboardWriter.Write;
    readonly RecordingNoticeGate _recordingNotices = new();

    /// <summary>
    /// Environment.ProcessPath can be null, and Application.ExecutablePath then supplies the
    /// executable path.
    /// </summary>
    readonly StartWithWindowsPreference _startWithWindows =
        new(new RegistryStartupRegistry(), Environment.ProcessPath ?? Application.ExecutablePath, null);

    readonly Dictionary<Guid, (string App, bool AutoStop, bool Clipboard)> _statisticsTargets = new();

    /// <summary>
    /// This is a concurrent map, unlike the plain Dictionary fields here, which are not safe for
    /// concurrent writers.
    /// </summary>
    readonly System.Collections.Concurrent.ConcurrentDictionary<Guid,
        (ForegroundTarget Target, bool Clipboard)> _statisticsWindows = new();

    readonly RegistryOverlayLookStore _lookStore = new();
    readonly CoordinatorUpdateGate _updateGate = new();
    readonly HotkeyToggleCommandGate _hotkeyToggleGate = new();
    readonly TrayResourceCleanupLease _resourceCleanupLease = new(null);
    /// <summary>
    /// Starts at -1, which no non-negative millisecond count can equal.
    /// </summary>
    long _startSinceInputMs = -1;
    readonly Dictionary<Guid, StartTargetSnapshot> _startTargets = new();

    readonly System.Collections.Concurrent.ConcurrentDictionary<Guid,
        IDictationLatencyTrace> _latencyTraces = new();

    readonly System.Collections.Concurrent.ConcurrentDictionary<Guid,
        (IDictationLatencyTrace Trace, string Outcome, bool MicrophoneLive)> _terminalLatencies = new();

    /// <summary>
    /// Seeded with the Stopwatch timestamp at construction, which is in Stopwatch ticks rather than
    /// milliseconds.
    /// </summary>
    readonly StartupSpellingCounter _startupSpelling = new(Stopwatch.GetTimestamp());

    readonly ShellObservationBuffer _shellObservations = new();

    readonly HotkeyLossNotices _hotkeyNotices = new();
    readonly AutoStopCompletionState _autoStops = new();
}
