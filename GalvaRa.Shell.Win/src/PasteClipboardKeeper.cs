using System.Collections.Concurrent;
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Windows.Forms;

namespace GalvaRa.Shell.Win;

/// <summary>
/// Text staged for one paste. Read completes with the milliseconds until the target asked for the
/// text (delayed rendering), or -1 when it never did before the text was replaced.
/// </summary>
internal sealed record ClipboardReadLease(bool Staged, uint Sequence, nint Owner, Task<long> Read)
{
    internal static readonly ClipboardReadLease None = new(false, 0, 0, Task.FromResult(-1L));
}

/// <summary>
/// Owns a hidden clipboard-owner window on its own STA thread and stages text with delayed
/// rendering, so the moment the target pastes (WM_RENDERFORMAT) is known.
/// </summary>
internal sealed class ClipboardReadReceipts : IClipboardReadReceipts, IClipboardOwner
{
    private const int WmRenderFormat = 0x0305;
    private const int WmRenderAllFormats = 0x0306;
    private const int WmDestroyClipboard = 0x0307;
    private readonly OwnerWindow _window = StaClipboardWriter.OnOwnThread(() => new OwnerWindow(), "Clipboard owner");
    private int _disposed;

    public nint Handle => _window.Handle;

    public ClipboardReadLease TryPut(string text)
    {
        if (Volatile.Read(ref _disposed) != 0 || string.IsNullOrEmpty(text)) return ClipboardReadLease.None;
        try
        {
            return _window.Invoke(() => _window.Stage(text));
        }
        catch (Exception error) when (error is InvalidOperationException or ObjectDisposedException)
        {
            return ClipboardReadLease.None;
        }
    }

    public void Dispose()
    {
        if (Interlocked.Exchange(ref _disposed, 1) != 0) return;
        try
        {
            _window.BeginInvoke(() =>
            {
                _window.Dispose();
                Application.ExitThread();
            });
        }
        catch (Exception error) when (error is InvalidOperationException or ObjectDisposedException)
        {
        }
    }

    private sealed class OwnerWindow : Control
    {
        private string? _text;
        private long _stagedAt;
        private TaskCompletionSource<long>? _read;

        internal ClipboardReadLease Stage(string text)
        {
            Lost();
            if (!OpenClipboard(Handle)) return ClipboardReadLease.None;
            try
            {
                if (!EmptyClipboard()) return ClipboardReadLease.None;
                _text = text;
                _stagedAt = Stopwatch.GetTimestamp();
                _read = new(TaskCreationOptions.RunContinuationsAsynchronously);
                // A null handle asks Windows to request the text when someone reads it.
                if (SetClipboardData(NativeClipboardFormats.UnicodeText, 0) == 0 && Marshal.GetLastWin32Error() != 0)
                {
                    Lost();
                    return ClipboardReadLease.None;
                }
            }
            finally
            {
                CloseClipboard();
            }
            return new ClipboardReadLease(true, GetClipboardSequenceNumber(), Handle, _read.Task);
        }

        protected override void WndProc(ref Message m)
        {
            switch (m.Msg)
            {
                case WmRenderFormat when (uint)m.WParam == NativeClipboardFormats.UnicodeText:
                    Render();
                    return;
                case WmRenderAllFormats:
                    if (_text is not null && OpenClipboard(Handle))
                    {
                        try { Render(); }
                        finally { CloseClipboard(); }
                    }
                    return;
                case WmDestroyClipboard:
                    Lost();
                    return;
            }
            base.WndProc(ref m);
        }

        private void Render()
        {
            if (_text is null) return;
            var bytes = Win32ClipboardTransaction.EncodeUnicodeText(_text);
            var api = new CsWin32ClipboardApi();
            var handle = api.AllocateGlobalBytes(bytes);
            Array.Clear(bytes);
            if (handle == 0) return;
            if (SetClipboardData(NativeClipboardFormats.UnicodeText, handle) == 0)
            {
                api.FreeGlobal(handle);
                return;
            }
            _read?.TrySetResult((long)Stopwatch.GetElapsedTime(_stagedAt).TotalMilliseconds);
        }

        private void Lost()
        {
            _read?.TrySetResult(-1);
            _read = null;
            _text = null;
        }
    }

    [DllImport("user32.dll", SetLastError = true)] private static extern bool OpenClipboard(nint owner);
    [DllImport("user32.dll")] private static extern bool CloseClipboard();
    [DllImport("user32.dll")] private static extern bool EmptyClipboard();
    [DllImport("user32.dll", SetLastError = true)] private static extern nint SetClipboardData(uint format, nint handle);
    [DllImport("user32.dll")] private static extern uint GetClipboardSequenceNumber();
}

/// <summary>
/// Keeps the user's clipboard across an auto-paste: the content is captured when the hotkey is
/// pressed, the dictation is staged for the paste, and once the target has read it the original
/// content is put back (unless someone else changed the clipboard meanwhile).
/// </summary>
internal sealed class PasteClipboardKeeper(
    IWin32ClipboardApi api,
    Func<bool> isClipboardHistoryEnabled,
    Action<ClipboardKeepReport>? observer,
    IClipboardReadReceipts receipts)
{
    private static readonly ConcurrentDictionary<Task, byte> Restores = new();
    /// <summary>How long the target gets to read the staged text before the original returns anyway.</summary>
    private static readonly TimeSpan ReadWait = TimeSpan.FromSeconds(2);

    private readonly Win32ClipboardTransaction _transaction = new(api);
    private readonly object _sync = new();
    private (NativeClipboardSnapshot? Snapshot, uint Sequence, RawClipboardStageStatus Status, int Ms)? _kept;

    /// <summary>Captures the current clipboard now, off the caller's thread.</summary>
    internal void Prefetch() => _ = Task.Run(() => Keep(Capture()));

    /// <summary>Stages the dictation for the paste, capturing the clipboard first if the prefetch is stale.</summary>
    internal ClipboardReadLease Stage(string text)
    {
        (NativeClipboardSnapshot? Snapshot, uint Sequence, RawClipboardStageStatus Status, int Ms)? kept;
        lock (_sync) kept = _kept;
        if (kept is null || kept.Value.Sequence != api.GetClipboardSequenceNumber()) Keep(Capture());
        return receipts.TryPut(text);
    }

    /// <summary>Puts the kept content back after the target read the staged text; tracked for exit.</summary>
    internal Task RestoreAfterPasteAsync(ClipboardReadLease lease)
    {
        (NativeClipboardSnapshot? Snapshot, uint Sequence, RawClipboardStageStatus Status, int Ms)? kept;
        lock (_sync)
        {
            kept = _kept;
            _kept = null;
        }
        var task = RestoreAsync(lease, kept);
        Restores.TryAdd(task, 0);
        _ = task.ContinueWith(done => Restores.TryRemove(done, out _), TaskScheduler.Default);
        return task;
    }

    /// <summary>True when every restore in flight finished within the timeout.</summary>
    internal static async Task<bool> WhenRestoresDoneAsync(TimeSpan timeout)
    {
        var all = Task.WhenAll(Restores.Keys);
        return await Task.WhenAny(all, Task.Delay(timeout)).ConfigureAwait(false) == all;
    }

    private (NativeClipboardSnapshot?, uint, RawClipboardStageStatus, int) Capture()
    {
        var started = Stopwatch.GetTimestamp();
        var status = _transaction.TryCapture(skipUnsupported: true, out var snapshot, out var sequence);
        return (snapshot, sequence, status, (int)Stopwatch.GetElapsedTime(started).TotalMilliseconds);
    }

    private void Keep((NativeClipboardSnapshot? Snapshot, uint Sequence, RawClipboardStageStatus Status, int Ms) capture)
    {
        lock (_sync)
        {
            _kept?.Snapshot?.Dispose();
            _kept = capture;
        }
    }

    private async Task RestoreAsync(ClipboardReadLease lease,
        (NativeClipboardSnapshot? Snapshot, uint Sequence, RawClipboardStageStatus Status, int Ms)? kept)
    {
        var captureMs = kept?.Ms ?? -1;
        if (kept is not { Snapshot: { } snapshot })
        {
            Report(kept?.Status == RawClipboardStageStatus.Unsupported ? ClipboardKeepOutcome.Unsupported
                : ClipboardKeepOutcome.NotCaptured, 0, 0, captureMs, 0);
            return;
        }
        var formats = snapshot.Items.Count;
        var bytes = snapshot.Items.Sum(item => (long)(item.GlobalBytes?.Length ?? 0));
        if (!lease.Staged)
        {
            snapshot.Dispose();
            Report(ClipboardKeepOutcome.Skipped, formats, bytes, captureMs, 0);
            return;
        }
        var waited = Stopwatch.GetTimestamp();
        var read = await Task.WhenAny(lease.Read, Task.Delay(ReadWait)).ConfigureAwait(false) == lease.Read
            ? await lease.Read.ConfigureAwait(false) : -1;
        // Clipboard history (Win+V) snapshots each change; a short pause lets it take the staged
        // text before the original replaces it.
        await Task.Delay(isClipboardHistoryEnabled() ? 300 : 100).ConfigureAwait(false);
        var delay = (int)Stopwatch.GetElapsedTime(waited).TotalMilliseconds;
        var (result, diagnostic) = _transaction.Restore(lease.Owner, lease.Sequence, snapshot);
        Report(result switch
        {
            ClipboardRestoreResult.Restored => ClipboardKeepOutcome.Restored,
            ClipboardRestoreResult.PreconditionMismatch => ClipboardKeepOutcome.ChangedByOthers,
            _ => ClipboardKeepOutcome.RestoreFailed,
        }, formats, bytes, captureMs, delay, diagnostic.Step, (int)read);
    }

    private void Report(ClipboardKeepOutcome outcome, int formats, long bytes, int captureMs, int delayMs,
        string receipt = "", int readMs = -1)
    {
        try
        {
            observer?.Invoke(new ClipboardKeepReport(outcome, formats, bytes, captureMs, delayMs, receipt, readMs));
        }
        catch (Exception error) when (!AudioEndpointExceptionPolicy.IsCritical(error))
        {
        }
    }
}
