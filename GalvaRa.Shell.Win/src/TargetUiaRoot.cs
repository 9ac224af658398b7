/*
 * Exposes a WinForms control and a flat list of child items to UI Automation as a server-side
 * provider tree. HandleMessage answers a window's root-object request by passing this provider to
 * UiaReturnRawElementProvider, NotifyChanged re-reads state, and Disconnect releases the window's
 * providers and clears all state. Every provider call goes through Read, which runs on the thread
 * that built the root, captures a fresh snapshot through the supplied delegate, and keeps one
 * TargetUiaItem per child key. When the children or visibility differ from the previous snapshot,
 * one structure-changed event is queued. Child items look themselves up by key and identity, so an
 * item whose key has vanished reports itself as unavailable.
 */
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Automation.Provider;
using System.Windows.Forms;

namespace GalvaRa.Shell.Win;

[ComVisible(true)]
[ClassInterface(ClassInterfaceType.None)]
internal sealed class TargetUiaRoot :
    IRawElementProviderSimple, IRawElementProviderFragmentRoot, IRawElementProviderFragment
{
    private const int WmGetObject = 0x003D;
    /// <summary>
    /// Matches the object id UI Automation sends in lParam when it asks a window for its root
    /// provider.
    /// </summary>
    private const int UiaRootObjectId = -25;
    private const ProviderOptions Options =
        ProviderOptions.ServerSideProvider
        | ProviderOptions.ProviderOwnsSetFocus
        | ProviderOptions.UseComThreading;

    /// <summary>
    /// Shared by every root and incremented atomically, so each item gets a distinct number for its
    /// runtime id.
    /// </summary>
    private static int _nextId;

    private readonly Control _owner;
    private readonly int _controlType;
    private readonly Func<TargetUiaSnapshot> _capture;
    private readonly nint _handle;
    /// <summary>
    /// OnUi treats the constructing thread as the UI thread, so the root must be created on the
    /// owner's thread.
    /// </summary>
    private readonly int _threadId = Environment.CurrentManagedThreadId;
    /// <summary>
    /// Items survive across refreshes while their key stays present, which keeps element identity
    /// stable for clients; ordinal comparison treats keys differing only in case as different.
    /// </summary>
    private readonly Dictionary<string, TargetUiaItem> _children = new(StringComparer.Ordinal);
    private TargetUiaSnapshot? _snapshot;
    /// <summary>
    /// Volatile because OnUi reads it on automation threads before marshalling.
    /// </summary>
    private volatile bool _disconnected;
    /// <summary>
    /// Guards against re-entry if the capture delegate ends up triggering NotifyChanged or another
    /// Read.
    /// </summary>
    private bool _refreshing;
    /// <summary>
    /// Coalesces several changes into one posted structure-changed event.
    /// </summary>
    private bool _eventQueued;

    [DllImport("UIAutomationCore.dll", EntryPoint = "UiaReturnRawElementProvider")]
    private static extern nint UiaReturnRawElementProvider(
        nint hwnd,
        nint wParam,
        nint lParam,
        [MarshalAs(UnmanagedType.Interface)] IRawElementProviderSimple? provider);

    [DllImport("UIAutomationCore.dll", EntryPoint = "UiaRaiseStructureChangedEvent")]
    private static extern int UiaRaiseStructureChangedEvent(
        [MarshalAs(UnmanagedType.Interface)] IRawElementProviderSimple provider,
        StructureChangeType changeType,
        [In, MarshalAs(UnmanagedType.LPArray, SizeParamIndex = 3)] int[]? runtimeId,
        int runtimeIdLength);

    internal TargetUiaRoot(Control owner, int controlType, Func<TargetUiaSnapshot> capture)
    {
        _owner = owner;
        _controlType = controlType;
        _capture = capture;
        // The handle is fixed at construction; a zero handle makes EnsureAvailable always throw
        // and lets Disconnect skip the release call.
        _handle = owner.IsHandleCreated ? owner.Handle : 0;
    }

    internal bool HandleMessage(ref Message message)
    {
        // Casting to int compares only the low 32 bits, so -25 matches whether the 64-bit lParam
        // arrives sign-extended or zero-extended.
        if (message.Msg != WmGetObject || (int)message.LParam.ToInt64() != UiaRootObjectId)
            return false;

        try
        {
            // A no-op read forces a refresh and an availability check; if the control is gone, a
            // zero result tells the caller there is no provider, but the message still counts as
            // handled.
            Read(_ => 0);
        }
        catch (ElementNotAvailableException)
        {
            message.Result = 0;
            return true;
        }

        message.Result = UiaReturnRawElementProvider(_handle, message.WParam, message.LParam, this);
        return true;
    }

    internal static bool IsRootRequest(Message message) =>
        message.Msg == WmGetObject && (int)message.LParam.ToInt64() == UiaRootObjectId;

    internal void NotifyChanged()
    {
        // Skipped during a refresh so a capture delegate that reports changes cannot recurse into
        // Refresh.
        if (_disconnected || _refreshing || !_owner.IsHandleCreated || _owner.Disposing || _owner.IsDisposed)
            return;

        Read(_ => 0);
    }

    internal void Disconnect()
    {
        if (_disconnected)
            return;

        _disconnected = true;
        // Passing a null provider with zero wParam and lParam tells UI Automation to release the
        // providers it holds for this window.
        if (_handle != 0)
            UiaReturnRawElementProvider(_handle, 0, 0, null);
        _children.Clear();
        _snapshot = null;
    }

    private void EnsureAvailable()
    {
        // A recreated window gets a new handle, so a mismatch means this provider belongs to a
        // window that no longer exists.
        if (_disconnected
            || _owner.IsDisposed
            || _owner.Disposing
            || !_owner.IsHandleCreated
            || _owner.Handle != _handle
            || _handle == 0)
            throw new ElementNotAvailableException();
    }

    /// <summary>
    /// On the UI thread the read runs inline. Elsewhere it is posted with BeginInvoke, and the
    /// caller blocks for up to two seconds. Exceptions thrown by the read reach the caller with
    /// their original type.
    /// </summary>
    private T OnUi<T>(Func<T> read)
    {
        if (_disconnected)
            throw new ElementNotAvailableException();

        if (Environment.CurrentManagedThreadId == _threadId)
        {
            EnsureAvailable();
            return read();
        }

        // Continuations run asynchronously so that completing the task on the UI thread never runs
        // the waiting side inline there.
        var completion = new TaskCompletionSource<T>(TaskCreationOptions.RunContinuationsAsynchronously);
        var expired = 0;
        try
        {
            _owner.BeginInvoke(new Action(() =>
            {
                // After a timeout, the flag makes a late-running delegate do nothing instead of
                // reading for a caller that has already given up.
                if (Volatile.Read(in expired) != 0)
                    return;

                try
                {
                    EnsureAvailable();
                    completion.TrySetResult(read());
                }
                catch (Exception error)
                {
                    completion.TrySetException(error);
                }
            }));
        }
        catch (InvalidOperationException)
        {
            // BeginInvoke throws this when the control has no handle; clients see it as an element
            // that is no longer available.
            throw new ElementNotAvailableException();
        }

        try
        {
            return completion.Task.WaitAsync(TimeSpan.FromSeconds(2)).GetAwaiter().GetResult();
        }
        catch (TimeoutException)
        {
            Interlocked.Exchange(ref expired, 1);
            throw new ElementNotAvailableException();
        }
    }

    /// <summary>
    /// Each automation call re-captures state first, so answers reflect the current snapshot rather
    /// than a cached one.
    /// </summary>
    private T Read<T>(Func<TargetUiaSnapshot, T> read) =>
        OnUi(() =>
        {
            Refresh();
            return read(_snapshot!);
        });

    private void Refresh()
    {
        if (_refreshing)
            return;

        _refreshing = true;
        try
        {
            var next = _capture();
            // The first capture never counts as a change, so no event is raised for the initial
            // tree.
            var changed = _snapshot is not null && StructureChanged(_snapshot, next);
            var keys = next.Children.Select(child => child.Key).ToHashSet(StringComparer.Ordinal);
            // Copied to an array because entries are removed while the key set is enumerated.
            foreach (var stale in _children.Keys.Where(key => !keys.Contains(key)).ToArray())
                _children.Remove(stale);

            // Existing keys keep their item and id; only new keys get one. Example: going from A,B
            // to B,C removes A, keeps B's item, and creates C with the next id.
            foreach (var child in next.Children)
                if (!_children.ContainsKey(child.Key))
                    _children.Add(child.Key, new TargetUiaItem(this, child.Key, Interlocked.Increment(ref _nextId)));

            _snapshot = next;
            if (changed)
                QueueStructureChanged();
        }
        finally
        {
            _refreshing = false;
        }
    }

    /// <summary>
    /// Order matters and bounds are ignored, so moving a child does not raise an event, but
    /// reordering, renaming or enabling one does.
    /// </summary>
    private static bool StructureChanged(TargetUiaSnapshot previous, TargetUiaSnapshot next) =>
        previous.Visible != next.Visible
        || !previous.Children.Select(Structure).SequenceEqual(next.Children.Select(Structure));

    /// <summary>
    /// Boxed value tuples compare field by field in SequenceEqual.
    /// </summary>
    private static object Structure(TargetUiaChild child) =>
        (child.Key, child.Name, child.HelpText, child.ControlType, child.Enabled);

    private void QueueStructureChanged()
    {
        if (_eventQueued)
            return;

        _eventQueued = true;
        // The event is always posted, so it fires after the current automation call returns. The
        // flag is cleared first so that a later change can queue another event.
        _owner.BeginInvoke(new Action(() =>
        {
            _eventQueued = false;
            if (_disconnected || _owner.IsDisposed || _owner.Disposing || !_owner.IsHandleCreated)
                return;

            UiaRaiseStructureChangedEvent(this, StructureChangeType.ChildrenInvalidated, null, 0);
        }));
    }

    private T ReadChild<T>(TargetUiaItem item, Func<TargetUiaSnapshot, TargetUiaChild, T> read) =>
        Read(snapshot =>
        {
            // Identity is checked as well as the key, because a key that was removed and re-added
            // gets a new item, and the old one must stay dead.
            if (!_children.TryGetValue(item.Key, out var current) || !ReferenceEquals(current, item))
                throw new ElementNotAvailableException();

            // First cannot fail here: after Refresh, every key in _children is present in the
            // snapshot.
            return read(snapshot, snapshot.Children.First(child => child.Key == item.Key));
        });

    private void InvokeChild(TargetUiaItem item)
    {
        // Validation runs synchronously so the caller receives not-enabled or invalid-operation
        // errors directly from Invoke.
        ReadChild(item, (snapshot, child) =>
        {
            if (!snapshot.Visible || !child.Enabled)
                throw new ElementNotEnabledException();
            if (child.Invoke is null)
                throw new InvalidOperationException();
            return 0;
        });

        try
        {
            // The action itself is posted, so Invoke returns before it runs. State is checked
            // again inside because the child may have changed or vanished in between.
            _owner.BeginInvoke(new Action(() =>
            {
                if (_disconnected || _owner.IsDisposed || _owner.Disposing || !_owner.IsHandleCreated)
                    return;

                Read(snapshot =>
                {
                    if (!_children.TryGetValue(item.Key, out var current) || !ReferenceEquals(current, item))
                        return 0;

                    var child = snapshot.Children.First(candidate => candidate.Key == item.Key);
                    if (snapshot.Visible && child.Enabled)
                        child.Invoke?.Invoke();
                    return 0;
                });
            }));
        }
        catch (InvalidOperationException)
        {
            throw new ElementNotAvailableException();
        }
    }

    public ProviderOptions ProviderOptions =>
        Read(_ => Options);
    public IRawElementProviderSimple? HostRawElementProvider =>
        Read(_ => AutomationInteropProvider.HostProviderFromHandle(_handle));
    public object? GetPatternProvider(int patternId) => Read<object?>(_ => null);
    /// <summary>
    /// The root always reports itself as enabled and offers no invoke action.
    /// </summary>
    public object? GetPropertyValue(int propertyId) =>
        Read(snapshot => Property(propertyId, snapshot.Name, snapshot.HelpText, _controlType, true, snapshot.Visible, null));
    public Rect BoundingRectangle =>
        Read(snapshot => Rect(snapshot.Bounds));
    public IRawElementProviderFragmentRoot? FragmentRoot =>
        Read(_ => this);
    public int[]? GetRuntimeId() => Read<int[]?>(_ => null);
    public IRawElementProviderSimple[]? GetEmbeddedFragmentRoots() => Read<IRawElementProviderSimple[]?>(_ => null);
    public void SetFocus() => Read(_ => 0);
    public IRawElementProviderFragment? GetFocus() => Read<IRawElementProviderFragment?>(_ => null);
    /// <summary>
    /// From the root, only first and last child resolve; every other direction returns null.
    /// </summary>
    public IRawElementProviderFragment? Navigate(NavigateDirection direction) =>
        Read<IRawElementProviderFragment?>(snapshot => direction switch
        {
            NavigateDirection.FirstChild when snapshot.Children.Length > 0 => _children[snapshot.Children[0].Key],
            NavigateDirection.LastChild when snapshot.Children.Length > 0 => _children[snapshot.Children[^1].Key],
            _ => null
        });
    /// <summary>
    /// Children are tested in snapshot order and the first whose bounds contain the point wins; a
    /// point inside the root but outside every child returns the root.
    /// </summary>
    public IRawElementProviderFragment? ElementProviderFromPoint(double x, double y) =>
        Read<IRawElementProviderFragment?>(snapshot =>
        {
            if (!snapshot.Visible || !Rect(snapshot.Bounds).Contains(x, y))
                return null;

            foreach (var child in snapshot.Children)
                if (Rect(child.Bounds).Contains(x, y))
                    return _children[child.Key];
            return this;
        });

    /// <summary>
    /// An all-zero rectangle becomes Rect.Empty; negative sizes clamp to zero, so (10,10,-5,20)
    /// becomes a rect at (10,10) with width 0 and height 20.
    /// </summary>
    private static Rect Rect(System.Drawing.Rectangle bounds) => bounds.IsEmpty
        ? System.Windows.Rect.Empty
        : new(bounds.X, bounds.Y, Math.Max(0, bounds.Width), Math.Max(0, bounds.Height));

    /// <summary>
    /// Shared by the root and its items; ids it does not handle return null, leaving the property
    /// to UI Automation's default.
    /// </summary>
    private static object? Property(
        int id,
        string name,
        string help,
        int type,
        bool enabled,
        bool visible,
        Action? action)
    {
        if (id == AutomationElementIdentifiers.NameProperty.Id) return name;
        if (id == AutomationElementIdentifiers.HelpTextProperty.Id) return help;
        if (id == AutomationElementIdentifiers.ControlTypeProperty.Id) return type;
        if (id == AutomationElementIdentifiers.IsEnabledProperty.Id) return enabled;
        if (id == AutomationElementIdentifiers.IsOffscreenProperty.Id) return !visible;
        if (id == AutomationElementIdentifiers.IsKeyboardFocusableProperty.Id
            || id == AutomationElementIdentifiers.HasKeyboardFocusProperty.Id)
            return false;
        if (id == AutomationElementIdentifiers.IsControlElementProperty.Id
            || id == AutomationElementIdentifiers.IsContentElementProperty.Id)
            return true;
        if (id == AutomationElementIdentifiers.IsInvokePatternAvailableProperty.Id)
            return action is not null;
        if (id == AutomationElementIdentifiers.ProcessIdProperty.Id)
            return Environment.ProcessId;
        if (id == AutomationElementIdentifiers.FrameworkIdProperty.Id)
            return "WinForm";
        return null;
    }

    /// <summary>
    /// Every member routes through ReadChild, so any call on a removed item throws
    /// ElementNotAvailableException.
    /// </summary>
    [ComVisible(true)]
    [ClassInterface(ClassInterfaceType.None)]
    private sealed class TargetUiaItem :
        IRawElementProviderSimple, IRawElementProviderFragment, IInvokeProvider
    {
        private readonly TargetUiaRoot _root;
        private readonly string _key;
        private readonly int _id;
        internal string Key => _key;

        public TargetUiaItem(TargetUiaRoot root, string key, int id)
        {
            _root = root;
            _key = key;
            _id = id;
        }

        public ProviderOptions ProviderOptions =>
            _root.ReadChild(this, (_, _) => Options);
        public IRawElementProviderSimple? HostRawElementProvider =>
            _root.ReadChild<IRawElementProviderSimple?>(
                this,
                (_, _) => null);
        /// <summary>
        /// The invoke pattern is offered only when the child has an action.
        /// </summary>
        public object? GetPatternProvider(int patternId) =>
            _root.ReadChild(
                this,
                (_, child) => patternId == InvokePatternIdentifiers.Pattern.Id
                    && child.Invoke is not null
                    ? this
                    : null);
        /// <summary>
        /// A child reports itself as offscreen when the root is hidden or its own bounds are empty.
        /// </summary>
        public object? GetPropertyValue(int propertyId) =>
            _root.ReadChild(
                this,
                (snapshot, child) =>
                    Property(
                        propertyId,
                        child.Name,
                        child.HelpText,
                        child.ControlType,
                        child.Enabled,
                        snapshot.Visible && !child.Bounds.IsEmpty,
                        child.Invoke));
        public Rect BoundingRectangle =>
            _root.ReadChild(this, (_, child) => Rect(child.Bounds));
        public IRawElementProviderFragmentRoot? FragmentRoot =>
            _root.ReadChild(this, (_, _) => _root);
        /// <summary>
        /// The leading 3 is UI Automation's append-runtime-id marker, so the host's id is prefixed
        /// and _id keeps items distinct.
        /// </summary>
        public int[]? GetRuntimeId() =>
            _root.ReadChild<int[]?>(this, (_, _) => [3, _id]);
        public IRawElementProviderSimple[]? GetEmbeddedFragmentRoots() =>
            _root.ReadChild<IRawElementProviderSimple[]?>(this, (_, _) => null);
        public void SetFocus() =>
            _root.ReadChild(this, (_, _) => 0);
        public void Invoke() => _root.InvokeChild(this);
        public IRawElementProviderFragment? Navigate(NavigateDirection direction) =>
            _root.ReadChild<IRawElementProviderFragment?>(
                this,
                (snapshot, _) =>
                {
                    // ReadChild has already confirmed the key, so index is valid. Example: with
                    // children A,B,C, item B has index 1, its next sibling is C and its previous
                    // sibling is A.
                    var index = Array.FindIndex(snapshot.Children, child => child.Key == _key);
                    return direction switch
                    {
                        NavigateDirection.Parent => _root,
                        NavigateDirection.NextSibling when index + 1 < snapshot.Children.Length =>
                            _root._children[snapshot.Children[index + 1].Key],
                        NavigateDirection.PreviousSibling when index > 0 =>
                            _root._children[snapshot.Children[index - 1].Key],
                        _ => null
                    };
                });
    }
}
