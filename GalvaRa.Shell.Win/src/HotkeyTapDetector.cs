namespace GalvaRa.Shell.Win;

/// <summary>
/// Tells a clean tap of a tap key (Right Ctrl, AltGr) from its use as a modifier: the key goes
/// down and up within <see cref="HotkeyCatalog.MaxTapMs"/> with no other key or click between.
/// The key itself always passes through, so Ctrl shortcuts and AltGr characters keep working.
/// </summary>
internal sealed class HotkeyTapDetector
{
    private uint _key;
    private uint _downAt;
    private bool _spoiled;

    /// <summary>
    /// AltGr sends a synthetic Left Ctrl (scan code 0x21D) before Right Alt; it is not a key of
    /// its own.
    /// </summary>
    internal static bool IsFakeControl(uint vk, uint scan) => vk is 0xA2 or 0x11 && scan == 0x21D;

    internal void Forget()
    {
        _key = 0;
        _spoiled = false;
    }

    /// <summary>A mouse click while the key is held makes it a modifier, not a tap.</summary>
    internal void Spoil() => _spoiled |= _key != 0;

    /// <summary>Returns TogglePressed when a clean tap of <paramref name="tapKey"/> ends.</summary>
    internal HotkeySignal Observe(HotkeyEventSnapshot input, uint tapKey)
    {
        var vk = input.VirtualKey & 0xFF;
        if (IsFakeControl(vk, input.ScanCode)) return HotkeySignal.None;
        if (input.IsDown)
        {
            if (vk != tapKey)
            {
                Spoil();
            }
            else if (_key != vk)
            {
                _key = vk;
                _downAt = input.Time;
                // Shift, Windows (and Alt with Right Ctrl) held at the press make a chord.
                _spoiled = input.ShiftDown || input.WindowsDown || (vk == 0xA3 && input.AltDown);
            }

            return HotkeySignal.None;
        }

        if (!input.IsUp || vk != _key) return HotkeySignal.None;
        var clean = !_spoiled && unchecked(input.Time - _downAt) <= HotkeyCatalog.MaxTapMs;
        Forget();
        return clean ? HotkeySignal.TogglePressed : HotkeySignal.None;
    }
}
