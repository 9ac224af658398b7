using System;

namespace GalvaRa.Shell.Win;

/// <summary>Immutable keyboard-hook event copied before native buffers or pointers leave scope.</summary>
internal readonly record struct HotkeyEventSnapshot(
    uint VirtualKey,
    int Message,
    uint Flags,
    nuint ExtraInfo,
    bool ControlDown,
    bool AltDown,
    bool ShiftDown,
    bool WindowsDown,
    bool WasKeyPhysicallyDown,
    uint ScanCode = 0,
    uint Time = 0)
{
    /// <summary>True for WM_KEYDOWN and WM_SYSKEYDOWN; both represent a physical key going down.</summary>
    public bool IsDown => Message is 0x0100 or 0x0104;

    /// <summary>True for WM_KEYUP and WM_SYSKEYUP.</summary>
    public bool IsUp => Message is 0x0101 or 0x0105;

    /// <summary>
    /// Modifier state comes from the snapshot, not from this class, so a physically held Ctrl, Alt,
    /// Shift or Windows key counts even if its press was never classified here.
    /// </summary>
    public bool HasAnyModifier => ControlDown || AltDown || ShiftDown || WindowsDown;

    /// <summary>Ctrl+Alt identifies copy independent of mouse or selection state; extra modifiers are denied.</summary>
    public bool HasExactCopyModifiers => ControlDown && AltDown && !ShiftDown && !WindowsDown;

    /// <summary>
    /// Bits 0x10 and 0x02 are both treated as injected; such events always pass through so
    /// synthetic input never starts, cancels or copies.
    /// </summary>
    public bool IsInjected => (Flags & 0x12) != 0;
}

/// <summary>
/// Pure press/capture/release classifier for the low-level hook. Per-key transition state lives here,
/// off the UI thread, so tap-or-hold can be decided while a push-to-talk hold is already live. Current
/// state is probed with GetAsyncKeyState by callers where used; native messages say what changed, while
/// _down records this app's observed transition history.
/// </summary>
internal sealed class HotkeyEventClassifier
{

    /// <summary>
    /// Returns a reserved cancel signal only when a dictation can be cancelled; null means Escape
    /// has nothing to cancel.
    /// </summary>
    private readonly Func<DictationCancelSignal?> _tryReservePhysicalCancel;
    private readonly Func<DictationHotkey> _selectedHotkey;
    private readonly Func<bool> _offerOpen;
    private bool _copyKeyDown;
    private bool _copyKeyCaptured;
    private bool _escapeDown;
    private bool _escapeCaptured;

    public HotkeyEventClassifier(Func<DictationCancelSignal?>? tryReservePhysicalCancel = null)
        : this(tryReservePhysicalCancel, () => DictationHotkey.CapsLock)
    {
    }

    /// <summary>
    /// Indexed by the low byte of the virtual key, so any key code maps into these 256 slots
    /// without a bounds check.
    /// </summary>
    private readonly bool[] _down = new bool[256];
    private readonly bool[] _captured = new bool[256];
    /// <summary>
    /// Hook time of the captured press, used to compute the hold length on release.
    /// </summary>
    private readonly uint[] _downAt = new uint[256];

    /// <summary>Decides what the release of a tapped key means. The events, not the timers, are the truth.</summary>
    internal HotkeyTapDetector Tap { get; } = new();

    internal HotkeyEventClassifier(
        Func<DictationCancelSignal?>? tryReservePhysicalCancel,
        Func<DictationHotkey> selectedHotkey,
        Func<bool>? offerOpen = null)
    {
        _tryReservePhysicalCancel = tryReservePhysicalCancel ?? (() => null);
        _selectedHotkey = selectedHotkey ?? throw new ArgumentNullException(nameof(selectedHotkey));
        _offerOpen = offerOpen ?? (() => false);
    }

    /// <summary>
    /// Clears every press record so a key that was down before the reset cannot swallow its later
    /// repeats or release.
    /// </summary>
    internal void ForgetPresses()
    {
        Array.Clear(_down);
        Array.Clear(_captured);
        _copyKeyDown = _copyKeyCaptured = _escapeDown = _escapeCaptured = false;
        Tap.Forget();
    }

    internal int SelectedValue => (int)_selectedHotkey();

    public HotkeyDecision Classify(HotkeyEventSnapshot input)
    {
        // Events carrying this app's own marker or flagged as injected pass before any state
        // changes, so they never disturb press tracking.
        if (input.ExtraInfo == NativeMethods.SENTINEL || input.IsInjected)
        {
            return PassThrough;
        }

        // Each pending-copy key owns its capture so an already-physical Ctrl cannot consume the first C.
        if (input.VirtualKey == (uint)NativeMethods.VK_C)
        {
            return ClassifyPendingCopy(input);
        }

        // Escape arrives here unconditionally (the callback keeps it as a watcher): swallowing while recording may cancel, while an unmodified Escape may claim active offer state.
        if (input.VirtualKey == (uint)NativeMethods.VK_ESCAPE)
        {
            return ClassifyEscape(input);
        }

        return ClassifyToggle(input, IsSelected(input.VirtualKey, input.Flags));
    }

    /// <summary>A side-specific Right selection must not block the opposite physical key.</summary>
    internal bool IsSelected(uint virtualKey, uint flags)
    {
        // A custom hotkey is never matched here; only catalog keys are captured by the hook.
        if (!HotkeyCatalog.Decode(SelectedValue, out var selected, out var rightVariant, out var custom) || custom)
        {
            return false;
        }

        // Flag 0x01 marks the extended (right-side) key, so a Right selection ignores the left key
        // while a plain selection accepts both.
        return virtualKey == selected && (!rightVariant || (flags & 0x01) != 0);
    }

    /// <summary>
    /// Unlike IsSelected, this also matches a custom selection whose decoded key equals the virtual
    /// key.
    /// </summary>
    internal bool IsSelectedKey(uint virtualKey, uint flags)
    {
        return HotkeyCatalog.Decode(SelectedValue, out var selected, out var rightVariant, out var custom)
               && virtualKey == selected
               && (!rightVariant || (flags & 0x01) != 0);
    }

    /// <summary>
    /// Already-captured keys must keep reaching the classifier so their release is swallowed even
    /// after the selection changes.
    /// </summary>
    internal bool NeedsClassify(uint virtualKey, uint flags)
        => virtualKey == (uint)NativeMethods.VK_ESCAPE || virtualKey == (uint)NativeMethods.VK_C
           || _captured[virtualKey & 0xFF] || IsSelected(virtualKey, flags);
    internal bool IsHeld(uint virtualKey) => _down[virtualKey & 0xFF];

    /// <summary>
    /// Keeps press history in step for keys the classifier skipped, so a later Classify does not
    /// mistake an auto-repeat for a fresh press.
    /// </summary>
    internal void Observe(uint virtualKey, bool physicalDown, bool physicalUp)
    {
        var key = (int)(virtualKey & 0xFF);
        if (physicalDown && !_down[key])
        {
            _down[key] = true;
            _captured[key] = false;
            return;
        }

        if (physicalUp)
        {
            _down[key] = false;
            _captured[key] = false;
        }
    }

    private HotkeyDecision ClassifyToggle(HotkeyEventSnapshot input, bool selected)
    {
        var key = (int)(input.VirtualKey & 0xFF);
        if (input.IsDown)
        {
            // Auto-repeat keydowns keep the decision of the first press: swallowed silently if
            // captured, otherwise passed.
            if (_down[key])
            {
                return _captured[key]
                    ? SwallowWithoutSignal
                    : PassThrough;
            }

            _down[key] = true;
            // Any held modifier leaves the key to other applications, so Ctrl+CapsLock still
            // reaches the system.
            _captured[key] = selected && !input.HasAnyModifier;
            _downAt[key] = input.Time;
            return _captured[key]
                ? new HotkeyDecision(true, HotkeySignal.TogglePressed, null, null)
                : PassThrough;
        }

        if (input.IsUp)
        {
            var captured = _captured[key];
            _down[key] = false;
            _captured[key] = false;
            // Time is unsigned; a plain int cast would turn a large elapsed time into a negative value that TimeSpan rejects.
            return captured
                ? new HotkeyDecision(true, HotkeySignal.ToggleReleased, null, (int)Math.Min(int.MaxValue, input.Time - _downAt[key]))
                : PassThrough;
        }

        return PassThrough;
    }

    private HotkeyDecision ClassifyPendingCopy(HotkeyEventSnapshot input)
    {
        if (input.IsDown)
        {
            if (_copyKeyDown)
            {
                return _copyKeyCaptured
                    ? SwallowWithoutSignal
                    : PassThrough;
            }

            _copyKeyDown = true;
            // Ctrl+Alt+C is captured only when it starts together; adding Ctrl after C is already
            // down does not capture the held C.
            _copyKeyCaptured = input.HasExactCopyModifiers;
            return _copyKeyCaptured
                ? new HotkeyDecision(true, HotkeySignal.CopyPending, null, null)
                : PassThrough;
        }

        if (input.IsUp)
        {
            var captured = _copyKeyCaptured;
            _copyKeyDown = false;
            _copyKeyCaptured = false;
            // The release of a captured C is swallowed so the focused app never sees a lone
            // key-up.
            return captured
                ? SwallowWithoutSignal
                : PassThrough;
        }

        return PassThrough;
    }

    private HotkeyDecision ClassifyEscape(HotkeyEventSnapshot input)
    {
        if (input.IsDown)
        {
            if (_escapeDown)
            {
                return _escapeCaptured
                    ? SwallowWithoutSignal
                    : PassThrough;
            }

            _escapeDown = true;
            // The cancel reservation runs only for unmodified Escape, so Shift+Escape and similar
            // always pass through.
            var reserved = input.HasAnyModifier ? null : _tryReservePhysicalCancel();
            _escapeCaptured = reserved != null;
            if (_escapeCaptured)
            {
                // Cancelling a dictation takes priority over dismissing an offer; one Escape never
                // does both.
                return new HotkeyDecision(true, HotkeySignal.CancelRequested, reserved, null);
            }

            _escapeCaptured = !input.HasAnyModifier && OfferOpen();
            return _escapeCaptured
                ? new HotkeyDecision(true, HotkeySignal.DismissOffer, null, null)
                : PassThrough;
        }

        if (input.IsUp)
        {
            var captured = _escapeCaptured;
            _escapeDown = false;
            _escapeCaptured = false;
            return captured
                ? SwallowWithoutSignal
                : PassThrough;
        }

        return PassThrough;
    }

    /// <summary>
    /// A failing offer query counts as no offer, so Escape passes through instead of breaking the
    /// hook callback; critical exceptions still propagate.
    /// </summary>
    private bool OfferOpen()
    {
        try
        {
            return _offerOpen();
        }
        catch (Exception exception) when (!AudioEndpointExceptionPolicy.IsCritical(exception))
        {
            return false;
        }
    }

    private static HotkeyDecision PassThrough => new(false, HotkeySignal.None, null, null);
    private static HotkeyDecision SwallowWithoutSignal => new(true, HotkeySignal.None, null, null);
}
