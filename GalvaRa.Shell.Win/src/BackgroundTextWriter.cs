using System.Diagnostics;
using System.Runtime.InteropServices;

namespace GalvaRa.Shell.Win;

internal static class BackgroundTextWriter
{
    const uint WmActivate = 0x0006;
    const uint WmSetFocus = 0x0007;
    const uint WmKillFocus = 0x0008;
    const uint WmChar = 0x0102;
    const uint SmtoAbortIfHung = 0x0002;
    const uint Timeout = 1000;

    internal static string ChatText(string text)
    {
        return text + " ";
    }

    internal static string CellText(string text)
    {
        var value = text.Trim();
        // A leading quote keeps a cell from treating text that starts with a formula sign as a
        // formula.
        return value.Length > 0 && value[0] is '+' or '-' or '=' or '@' ? "'" + value : value;
    }

    internal static BackgroundWriteReport Write(PickedWindow picked, string text)
    {
        var watch = Stopwatch.GetTimestamp();
        var sameProgram = false;
        ConsoleModeSeen? mode = null;
        ConsolePath? path = null;
        ConsoleDrain? terminalDrain = null;
        TerminalShellResolution? terminal = null;
        ConsoleFailure? failure = null;
        BackgroundWriteResult result;
        try
        {
            result = WriteCore(picked, text, ref sameProgram, ref mode, ref path, ref terminalDrain, ref terminal, ref failure);
        }
        catch (Exception error) when (!AudioEndpointExceptionPolicy.IsCritical(error))
        {
            result = BackgroundWriteResult.Failed;
        }

        return new(
            picked.Engine,
            result,
            text.Length,
            (int)Stopwatch.GetElapsedTime(watch).TotalMilliseconds,
            sameProgram,
            ConsoleInput.ModeText(mode),
            path,
            terminalDrain?.Milliseconds,
            terminalDrain?.Flushed)
        {
            Terminal = terminal,
            ConsoleFailure = failure
        };
    }

    static BackgroundWriteResult WriteCore(PickedWindow picked, string text, ref bool sameProgram,
        ref ConsoleModeSeen? consoleMode, ref ConsolePath? consolePath,
        ref ConsoleDrain? drain, ref TerminalShellResolution? terminal, ref ConsoleFailure? failure)
    {
        // Control characters and line or paragraph separators are refused, so posted text can
        // never carry a key like Enter.
        if (text.Length == 0 || text.Any(char.IsControl) || text.IndexOfAny(['\u2028', '\u2029']) >= 0)
            return BackgroundWriteResult.Failed;
        // The window is checked again just before writing, so text never reaches a window that
        // replaced the picked one.
        if (!BackgroundWindows.StillSame(picked))
            return BackgroundWriteResult.Gone;
        var window = picked.Window;
        switch (picked.Engine)
        {
            case TargetEngine.Console:
                return ConsoleInput.Write(picked.ProcessId, ChatText(text), out consoleMode,
                    out consolePath, out drain, out failure, 0);
            case TargetEngine.Terminal:
                terminal = ConsoleInput.ResolveTerminal(window, true);
                if (terminal.Shell != 0)
                {
                    return ConsoleInput.Write(terminal.Shell, ChatText(text), out consoleMode,
                        out consolePath, out drain, out failure, terminal.ConsoleWindow);
                }
                return BackgroundWriteResult.NoField;
            case TargetEngine.Edit:
                return WriteEdit(window, text);
            case TargetEngine.Word:
            {
                var word = BackgroundWindows.FindChild(window, "_WwG");
                return word == 0 ? BackgroundWriteResult.NoField : OfficeWriter.Word(word, text);
            }
            case TargetEngine.Excel:
            {
                var desk = BackgroundWindows.FindChild(window, "XLDESK");
                var grid = desk == 0 ? nint.Zero : BackgroundWindows.FindChild(desk, "EXCEL7");
                return grid == 0 ? BackgroundWriteResult.NoField : OfficeWriter.Excel(grid, CellText(text));
            }
            case TargetEngine.Scintilla:
                return WriteScintilla(window, text);
            case TargetEngine.Chromium:
                return WriteChrome(window, ChatText(text), ref sameProgram);
            case TargetEngine.WebView2:
            {
                var renderer = BackgroundWindows.FindWebView(window, picked.ProcessId, null);
                return renderer == 0
                    ? BackgroundWriteResult.NoField
                    : WriteChrome(renderer, ChatText(text), ref sameProgram);
            }
            case TargetEngine.Java:
                return WriteJava(window, ChatText(text));
            case TargetEngine.Qt:
            case TargetEngine.CharWindow:
                return PostCharacters(window, ChatText(text))
                    ? BackgroundWriteResult.Written
                    : BackgroundWriteResult.Failed;
        }
        return BackgroundWriteResult.NoField;
    }

    static BackgroundWriteResult WriteEdit(nint top, string text)
    {
        var field = BackgroundWindows.ClassOf(top) == "Notepad"
            ? NotepadBox(top)
            : BackgroundWindows.FindEdit(top);
        if (field == 0) return BackgroundWriteResult.NoField;

        const int GwlStyle = -16;
        const int EsReadOnly = 0x0800;
        const int EsPassword = 0x0020;
        var style = BackgroundWindows.Native.GetWindowLongPtrW(field, GwlStyle);
        if ((style & (EsPassword | EsReadOnly)) != 0 ||
            !BackgroundWindows.Native.IsWindowEnabled(field))
            return BackgroundWriteResult.ProtectedField;
        if (!Native.SendMessageTimeoutW(field, 0x00B0, out var wParam, out var lParam,
            SmtoAbortIfHung, Timeout, out _)) return BackgroundWriteResult.Busy;
        // The caret is taken as the later end of any selection, so a selection is collapsed rather
        // than overwritten by the insert.
        var caret = Math.Max(wParam, lParam);
        var selection = wParam == lParam ? 0L : Send(field, 0x00B1, caret, caret);
        if (wParam != lParam && selection is null) return BackgroundWriteResult.Busy;
        var lines = Send(field, 0x00C9, caret, 0);
        var start = lines is null ? null : Send(field, 0x00BB, lines.Value, 0);
        var end = Send(field, 0x00C1, caret, 0);
        if (lines is null || start is null || end is null) return BackgroundWriteResult.Busy;
        var replacement = text;
        if (end > 0)
        {
            // Line start plus line length puts the insertion point at the end of the caret's line,
            // so the text goes on a fresh line instead of splitting existing text.
            var insertAt = start.Value + end.Value;
            if (Send(field, 0x00B1, insertAt, insertAt) is null) return BackgroundWriteResult.Busy;
            // Only a non-empty caret line gets a leading line break; an empty line receives the
            // text as is.
            replacement = "\r\n" + text;
        }
        // The replace call (wParam 1) gets a longer 2000 ms timeout than the 1000 ms used for the
        // queries, as it carries the whole text.
        if (!Native.SendMessageTimeoutW(field, 0x00C2, 1, replacement,
            SmtoAbortIfHung, 2000, out _)) return BackgroundWriteResult.Busy;
        return BackgroundWriteResult.Written;
    }

    static nint NotepadBox(nint top)
    {
        foreach (var child in BackgroundWindows.Children(top))
            if (BackgroundWindows.IsEditClass(BackgroundWindows.ClassOf(child)) &&
                BackgroundWindows.Native.IsWindowVisible(child))
                return child;
        return nint.Zero;
    }

    static BackgroundWriteResult WriteScintilla(nint top, string text)
    {
        var editor = BackgroundWindows.FindScintilla(top);
        if (editor == 0) return BackgroundWriteResult.NoField;
        var anchor = Send(editor, 2008, 0, 0);
        var current = Send(editor, 2009, 0, 0);
        if (anchor is null || current is null) return BackgroundWriteResult.Busy;
        // The later of anchor and caret is used, so the text lands after a selection instead of
        // replacing it.
        var selectionStart = Math.Max(anchor.Value, current.Value);
        var checkpoint = Send(editor, 2166, selectionStart, 0);
        var selectionEnd = checkpoint is null ? null : Send(editor, 2167, checkpoint.Value, 0);
        var afterSelection = checkpoint is null ? null : Send(editor, 2136, checkpoint.Value, 0);
        if (selectionEnd is null || afterSelection is null) return BackgroundWriteResult.Busy;
        // Collapse the selection, or move to the end of the line when text follows the caret,
        // before posting characters.
        if ((anchor.Value != current.Value || afterSelection.Value > selectionEnd.Value) &&
            Send(editor, 2025, afterSelection.Value > selectionEnd.Value
                ? afterSelection.Value : selectionStart, 0) is null)
            return BackgroundWriteResult.Busy;
        // When the caret was moved to the end of the line, a line break is added so the new text
        // starts on its own line.
        if (afterSelection.Value > selectionEnd.Value && Send(editor, 2329, 0, 0) is null)
            return BackgroundWriteResult.Busy;
        return PostCharacters(editor, text) ? BackgroundWriteResult.Written : BackgroundWriteResult.Failed;
    }

    static BackgroundWriteResult WriteChrome(nint target, string text, ref bool sameProgram)
    {
        var front = BackgroundWindows.Native.GetForegroundWindow();
        BackgroundWindows.Native.GetWindowThreadProcessId(target, out var dummy);
        var targetProcess = dummy;
        var frontProcess = 0u;
        if (front != 0) BackgroundWindows.Native.GetWindowThreadProcessId(front, out frontProcess);
        // Only when the front window belongs to the same process as the target do the focus
        // messages risk disturbing it, so only then are held keys checked and window order
        // restored.
        sameProgram = front != 0 && front != target && frontProcess == targetProcess;
        // Posting characters while the user holds a key in the same program could mix with that
        // typing.
        if (sameProgram && AnyKeyDown()) return BackgroundWriteResult.KeysHeld;
        // The window above must be read before posting activation, which may change the stacking.
        var above = sameProgram ? FirstAboveNotOwned(target) : nint.Zero;
        if (!Native.PostMessageW(target, WmActivate, 1, 0) ||
            !Native.PostMessageW(target, WmSetFocus, 0, 0))
            return BackgroundWriteResult.Failed;
        var posted = PostCharacters(target, text);
        Native.PostMessageW(target, WmKillFocus, 0, 0);
        Native.PostMessageW(target, WmActivate, 0, 0);
        if (sameProgram)
        {
            Native.PostMessageW(front, WmActivate, 1, 0);
            Native.PostMessageW(front, WmSetFocus, 0, 0);
            // Restoring order waits on the foreground window, so it runs off this thread to avoid
            // blocking the caller.
            _ = Task.Run(() => RestoreOrder(target, front, above));
        }
        return posted ? BackgroundWriteResult.Written : BackgroundWriteResult.Failed;
    }

    static nint FirstAboveNotOwned(nint target)
    {
        var above = BackgroundWindows.Native.GetWindow(target, 3);
        // Windows owned by the target and hidden windows are skipped, so the target is put back
        // below a window the user actually sees.
        while (above != 0 && (
            BackgroundWindows.Native.GetWindow(above, 4) == target ||
            !BackgroundWindows.Native.IsWindowVisible(above)))
            above = BackgroundWindows.Native.GetWindow(above, 3);
        return above;
    }

    static void RestoreOrder(nint target, nint front, nint above)
    {
        try
        {
            var watch = Stopwatch.GetTimestamp();
            var targetRaised = false;
            while (Stopwatch.GetElapsedTime(watch) < TimeSpan.FromSeconds(3))
            {
                var foreground = BackgroundWindows.Native.GetForegroundWindow();
                if (foreground == target)
                {
                    targetRaised = true;
                }
                else if (foreground == front)
                {
                    // Restore once the target has been raised and the front window is back, or
                    // after 400 ms if the target never came forward.
                    if (targetRaised || Stopwatch.GetElapsedTime(watch) > TimeSpan.FromMilliseconds(400)) break;
                }
                else if (foreground != front)
                {
                    // Any other window in front means the user moved on, so the order is left
                    // alone.
                    return;
                }
                Thread.Sleep(5);
            }
            if (BackgroundWindows.Native.GetForegroundWindow() != front) return;
            Thread.Sleep(30);
            // Flags leave size, position and activation unchanged; only Z-order moves, to just
            // below the window that was above, or below the front window.
            Native.SetWindowPos(target,
                above == 0 ? front : above, 0, 0, 0, 0,
                0x0010 | 0x0002 | 0x0001);
        }
        catch (Exception error) when (!AudioEndpointExceptionPolicy.IsCritical(error))
        {
        }
    }

    static BackgroundWriteResult WriteJava(nint top, string text)
    {
        // Focus messages are sent synchronously, so a hung window is reported as busy before any
        // characters are queued.
        if (Send(top, WmActivate, 1, 0) is null || Send(top, WmSetFocus, 0, 0) is null)
            return BackgroundWriteResult.Busy;
        var posted = PostCharacters(top, text);
        // Waits 300 ms plus 2 ms per character, capped at 3000 ms, so queued characters are
        // handled before focus is withdrawn; e.g. 100 characters wait 500 ms.
        Thread.Sleep(Math.Min(3000, 300 + text.Length * 2));
        // Focus is withdrawn only if the window did not become the foreground meanwhile.
        if (BackgroundWindows.Native.GetForegroundWindow() != top)
        {
            Send(top, WmKillFocus, 0, 0);
            Send(top, WmActivate, 0, 0);
        }
        return posted ? BackgroundWriteResult.Written : BackgroundWriteResult.Failed;
    }

    static bool PostCharacters(nint window, string text)
    {
        foreach (var unit in text)
            if (!Native.PostMessageW(window, WmChar, unit, 1)) return false;
        return true;
    }

    static bool AnyKeyDown()
    {
        // Scans virtual keys 8 to 254; the high bit means the key is down now.
        for (var key = 8; key <= 254; key++)
            if ((Native.GetAsyncKeyState(key) & 0x8000) != 0) return true;
        return false;
    }

    static long? Send(nint window, uint message, long wParam, long lParam)
    {
        return Native.SendMessageTimeoutW(window, message, (nint)wParam, (nint)lParam,
            SmtoAbortIfHung, Timeout, out var result) ? (long)result : null;
    }

    static class Native
    {
        [DllImport("user32.dll", EntryPoint = "PostMessageW", SetLastError = true, ExactSpelling = true)]
        public static extern bool PostMessageW(nint window, uint message, nint wParam, nint lParam);
        [DllImport("user32.dll", EntryPoint = "SendMessageTimeoutW", SetLastError = true, ExactSpelling = true)]
        public static extern bool SendMessageTimeoutW(nint window, uint message, nint wParam, nint lParam, uint flags, uint timeout, out nint result);
        [DllImport("user32.dll", EntryPoint = "SendMessageTimeoutW", CharSet = CharSet.Unicode, SetLastError = true, ExactSpelling = true)]
        public static extern bool SendMessageTimeoutW(nint window, uint message, nint wParam, string lParam, uint flags, uint timeout, out nint result);
        [DllImport("user32.dll", EntryPoint = "SendMessageTimeoutW", SetLastError = true, ExactSpelling = true)]
        public static extern bool SendMessageTimeoutW(nint window, uint message, out int wParam, out int lParam, uint flags, uint timeout, out nint result);
        [DllImport("user32.dll", ExactSpelling = true)]
        public static extern short GetAsyncKeyState(int key);
        [DllImport("user32.dll", ExactSpelling = true)]
        public static extern bool SetWindowPos(nint window, nint insertAfter, int x, int y, int width, int height, uint flags);
    }
}
