using System.Threading;
using System.Windows.Forms;

namespace GalvaRa.Shell.Win;

/// <summary>
/// Posts hotkey signal callbacks to the thread that handles them.
/// </summary>
internal interface IHotkeySignalDispatcher
{
    /// <summary>
    /// Must not run the action inline; callers expect it to run later on the handling thread.
    /// </summary>
    void Post(Action action);
}

/// <summary>Posts callbacks through a Windows Forms control.</summary>
internal sealed class ControlHotkeySignalDispatcher : IHotkeySignalDispatcher
{
    private readonly Control _control;

    internal ControlHotkeySignalDispatcher(Control control)
    {
        _control = control ?? throw new ArgumentNullException(nameof(control));
    }

    public void Post(Action action)
    {
        ArgumentNullException.ThrowIfNull(action);
        // BeginInvoke queues onto the control's owning thread and returns at once, so the hook
        // callback is never blocked by the handler.
        _control.BeginInvoke(action);
    }
}

/// <summary>
/// Posts callbacks through a synchronization context.
/// </summary>
internal sealed class SynchronizationContextHotkeySignalDispatcher : IHotkeySignalDispatcher
{
    private readonly SynchronizationContext _context;

    internal SynchronizationContextHotkeySignalDispatcher(SynchronizationContext context)
    {
        _context = context ?? throw new ArgumentNullException(nameof(context));
    }

    public void Post(Action action)
    {
        ArgumentNullException.ThrowIfNull(action);
        // The action travels as the state argument so the lambda can be static and capture
        // nothing.
        _context.Post(static state => ((Action)state!).Invoke(), action);
    }
}
