using System.Diagnostics;
using System.IO.Pipes;
using System.Security.Principal;

namespace GalvaRa.Shell.Win;

/// <summary>
/// The running tray's door for a second start: a pipe only this user, on this machine and in this
/// session, can open. A second start sends one command byte and leaves; the tray carries it out on
/// its own thread. While the tray is still starting (model setup), a knock only brings the setup
/// window forward, and the last command waits for the tray.
/// </summary>
internal sealed class SingleInstanceActivation : IDisposable
{
    internal const string TaskArgument = "--gorev";
    internal const byte OpenDesktop = 1;
    internal const byte Exit = 2;
    internal const byte CheckUpdate = 3;
    internal const byte Dictate = 4;
    internal const byte InstallUpdate = 5;
    /// <summary>Commands from here upward open the page PageBase + (int)DesktopRequest.</summary>
    internal const byte PageBase = 16;

    private static readonly TimeSpan SendWait = TimeSpan.FromSeconds(2);
    private readonly NamedPipeServerStream _pipe;
    private readonly CancellationTokenSource _stop = new();
    private readonly object _gate = new();
    private TrayContext? _tray;
    private Action? _starting;
    private byte? _waiting;

    /// <summary>Throws IOException or UnauthorizedAccessException when the door is already taken.</summary>
    /// <param name="name">The pipe name; null for this user's and session's own.</param>
    internal SingleInstanceActivation(string? name)
    {
        _pipe = new NamedPipeServerStream(name ?? DefaultName(), PipeDirection.In, 1, PipeTransmissionMode.Byte,
            PipeOptions.Asynchronous | PipeOptions.CurrentUserOnly | PipeOptions.FirstPipeInstance);
        _ = Task.Run(ListenAsync);
    }

    private static string DefaultName()
    {
        using var identity = WindowsIdentity.GetCurrent();
        return "GalvaRa.Activation." + identity.User?.Value + "." + Process.GetCurrentProcess().SessionId;
    }

    /// <summary>The command a start with these arguments hands on; null when it hands on nothing.</summary>
    internal static byte? CommandFor(IReadOnlyList<string> args) =>
        args.Count == 0 ? OpenDesktop
        : args.Count == 1 && args[0] == AppUpdater.CheckNowArgument ? CheckUpdate
        : args.Count == 2 && args[0] == TaskArgument && byte.TryParse(args[1], out var command) && command > 0 ? command
        : null;

    /// <summary>A second start's side: false when no tray answered in time.</summary>
    internal static bool TrySend(byte command, string? name = null)
    {
        try
        {
            using var client = new NamedPipeClientStream(".", name ?? DefaultName(), PipeDirection.Out,
                PipeOptions.CurrentUserOnly);
            client.Connect(SendWait);
            client.WriteByte(command);
            client.Flush();
            return true;
        }
        catch (Exception exception) when (exception is TimeoutException or IOException or UnauthorizedAccessException)
        {
            return false;
        }
    }

    /// <summary>Until disposed, a knock calls bringForward (on the pipe's thread) instead of waiting silently.</summary>
    internal IDisposable WhileStarting(Action bringForward)
    {
        ArgumentNullException.ThrowIfNull(bringForward);
        lock (_gate) _starting = bringForward;
        return new Latch(this, bringForward);
    }

    /// <summary>From now on commands go to the tray; one that arrived while it started is carried out now.</summary>
    internal void Attach(TrayContext tray)
    {
        byte? waiting;
        lock (_gate)
        {
            _tray = tray ?? throw new ArgumentNullException(nameof(tray));
            (waiting, _waiting) = (_waiting, null);
        }
        if (waiting is { } command) Deliver(tray, command);
    }

    private async Task ListenAsync()
    {
        var one = new byte[1];
        while (!_stop.IsCancellationRequested)
        {
            try
            {
                await _pipe.WaitForConnectionAsync(_stop.Token).ConfigureAwait(false);
                using (var read = CancellationTokenSource.CreateLinkedTokenSource(_stop.Token))
                {
                    // A client that connects and says nothing must not hold the door shut.
                    read.CancelAfter(SendWait);
                    var count = await _pipe.ReadAsync(one, read.Token).ConfigureAwait(false);
                    if (count == 1) Receive(one[0]);
                }
            }
            catch (OperationCanceledException) when (!_stop.IsCancellationRequested) { }
            catch (Exception exception) when (exception is OperationCanceledException or ObjectDisposedException)
            {
                return;
            }
            catch (IOException) { }
            try { if (_pipe.IsConnected) _pipe.Disconnect(); }
            catch (Exception exception) when (exception is IOException or ObjectDisposedException or InvalidOperationException)
            {
                return;
            }
        }
    }

    private void Receive(byte command)
    {
        TrayContext? tray;
        Action? starting;
        lock (_gate)
        {
            (tray, starting) = (_tray, _starting);
            if (tray is null) _waiting = command;
        }
        if (tray is not null) Deliver(tray, command);
        else starting?.Invoke();
    }

    private static void Deliver(TrayContext tray, byte command)
    {
        try
        {
            tray.PostDesktopActivation(() =>
            {
                switch (command)
                {
                    case OpenDesktop: tray.RequestOpenDesktop(); break;
                    case Exit: tray.RequestExitFromCommand(); break;
                    case CheckUpdate: tray.RequestUpdateCheckFromCommand(); break;
                    default: tray.RequestTaskFromCommand(command); break;
                }
            });
        }
        catch (InvalidOperationException)
        {
            // The tray is closing; the command goes with it.
        }
    }

    public void Dispose()
    {
        _stop.Cancel();
        _pipe.Dispose();
    }

    private sealed class Latch(SingleInstanceActivation owner, Action callback) : IDisposable
    {
        public void Dispose()
        {
            lock (owner._gate)
                if (ReferenceEquals(owner._starting, callback)) owner._starting = null;
        }
    }
}
