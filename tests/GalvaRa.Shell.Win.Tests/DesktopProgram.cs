using System.Diagnostics;
using System.Reflection;
using System.Runtime.InteropServices;
using GalvaRa.Shell.Win;

namespace GalvaRa.Shell.Win.Tests;

/// <summary>
/// The program's own Main, run on a thread of this test process in developer mode (a generated model
/// and recording, data under a fresh folder on C:), so a test can reach its windows as they are.
/// </summary>
public sealed class DesktopProgram : IDisposable
{
    internal string Root { get; } = @"C:\galvara-desktop-" + Guid.NewGuid().ToString("N")[..8];
    private readonly Thread _main;

    public DesktopProgram()
    {
        ShellProcess.DeveloperMode();
        Directory.CreateDirectory(Root);
        TinyWhisperModel.Write(Path.Combine(Root, "tiny.bin"));
        WriteTone(Path.Combine(Root, "speech.wav"));
        Environment.SetEnvironmentVariable(Program.DevDataRootVariable, Path.Combine(Root, "data"));
        Environment.SetEnvironmentVariable(DeveloperTestInput.Variable, "1");
        Environment.SetEnvironmentVariable(DeveloperTestInput.ModelVariable, Path.Combine(Root, "tiny.bin"));
        Environment.SetEnvironmentVariable(DeveloperAudioMode.FileVariable, Path.Combine(Root, "speech.wav"));
        _main = new Thread(() => typeof(Program).GetMethod("Main", BindingFlags.NonPublic | BindingFlags.Static)!.Invoke(null, [Array.Empty<string>()]));
        _main.SetApartmentState(ApartmentState.STA);
        _main.IsBackground = true;
        _main.Start();
        Assert.True(Until(() => Log().Contains("\"asr_worker_ready\"")), Log());
    }

    internal string Log() => ShellProcess.LogUnder(Root);

    internal static IEnumerable<Control> Descendants(Control root) => root.Controls.Cast<Control>().SelectMany(c => Descendants(c).Prepend(c));

    internal static bool Until(Func<bool> done, int seconds = 120)
    {
        for (var clock = Stopwatch.StartNew(); clock.Elapsed.TotalSeconds < seconds; Thread.Sleep(200))
            if (done()) return true;
        return false;
    }

    /// <summary>The shown desktop window, once there is one.</summary>
    internal QualityReviewForm? Window => Application.OpenForms.OfType<QualityReviewForm>().FirstOrDefault(form => On(form, () => form.Visible));

    internal static T On<T>(Control control, Func<T> read) => (T)control.Invoke(() => (object?)read())!;

    internal static void On(Control control, Action act) => control.Invoke(act);

    /// <summary>The desktop window shown or not, once there is one: hidden, it is the one the warm-up builds.</summary>
    internal static QualityReviewForm? AnyWindow() => Windows().Select(Control.FromHandle).OfType<QualityReviewForm>().FirstOrDefault();

    /// <summary>A click on the program's icon in Wine's system tray, as the mouse gives it.</summary>
    internal static void ClickTrayIcon(bool right = false)
    {
        var tray = FindWindow(null, "Wine System Tray");
        Assert.NotEqual(0, tray);
        // Each icon is a child window of the tray; the program's is the only one here.
        var icon = FindWindowEx(tray, 0, null, null) is not 0 and var child ? child : tray;
        PostMessage(icon, right ? 0x0204 : 0x0201, right ? 2 : 1, 5 << 16 | 5);
        PostMessage(icon, right ? 0x0205 : 0x0202, 0, 5 << 16 | 5);
    }

    /// <summary>An item of the tray icon's menu, opened with a right click.</summary>
    internal static ToolStripMenuItem TrayMenuItem(string text)
    {
        ContextMenuStrip? menu = null;
        // Wine's tray now and then drops a click: it is given again.
        Assert.True(Enumerable.Range(0, 4).Any(_ =>
        {
            ClickTrayIcon(right: true);
            return Until(() => (menu = Windows().Select(Control.FromHandle).OfType<ContextMenuStrip>().FirstOrDefault(m => On(m, () => m.Visible))) is not null, 5);
        }));
        return On(menu!, () => menu!.Items.OfType<ToolStripMenuItem>().Single(item => item.Text == text));
    }

    private static List<nint> Windows()
    {
        var found = new List<nint>();
        EnumWindows((window, _) => { found.Add(window); return true; }, 0);
        return found;
    }

    /// <summary>One dictation from the generated recording, started and finished as the hotkey does.</summary>
    internal void Dictate()
    {
        var before = Count("\"transcribed\"");
        SingleInstanceActivation.TrySend(SingleInstanceActivation.Dictate);
        Assert.True(Until(() => Log().Contains("\"record_start\"") && Count("\"record_start\"") > before));
        Thread.Sleep(1500);
        SingleInstanceActivation.TrySend(SingleInstanceActivation.Dictate);
        Assert.True(Until(() => Count("\"transcribed\"") > before), Log());
        // A shown window takes a fresh dictation left on the clipboard back to its home page, and the
        // clipboard the dictation found is given back a moment after the paste.
        Thread.Sleep(2500);
        Assert.True(PasteClipboardKeeper.WhenRestoresDoneAsync(TimeSpan.FromSeconds(20)).Result);
    }

    internal int Count(string text) => Log().Split(text).Length - 1;

    private static void WriteTone(string path)
    {
        var samples = Enumerable.Range(0, 32_000).Select(i => (short)(Math.Sin(i * 2 * Math.PI * 220 / 16_000) * (6000 + 4000 * Math.Sin(i / 800.0)))).ToArray();
        using var writer = new BinaryWriter(File.Create(path));
        writer.Write("RIFF"u8); writer.Write(36 + samples.Length * 2); writer.Write("WAVEfmt "u8);
        writer.Write(16); writer.Write((short)1); writer.Write((short)1); writer.Write(16_000); writer.Write(32_000); writer.Write((short)2); writer.Write((short)16);
        writer.Write("data"u8); writer.Write(samples.Length * 2);
        foreach (var sample in samples) writer.Write(sample);
    }

    public void Dispose()
    {
        // A dialog a failed test left open would hold the exit.
        foreach (var dialog in Application.OpenForms.Cast<Form>().ToArray().Where(form => form.Modal))
            On(dialog, dialog.Close);
        SingleInstanceActivation.TrySend(SingleInstanceActivation.Exit);
        _main.Join(60_000);
        // The test classes after this one start the program with their own values.
        foreach (var name in new[] { Program.DevDataRootVariable, DeveloperTestInput.Variable, DeveloperTestInput.ModelVariable, DeveloperAudioMode.FileVariable })
            Environment.SetEnvironmentVariable(name, null);
        try { Directory.Delete(Root, true); } catch (IOException) { }
    }

    [DllImport("user32.dll", CharSet = CharSet.Unicode)]
    private static extern nint FindWindow(string? className, string name);

    [DllImport("user32.dll", CharSet = CharSet.Unicode)]
    private static extern nint FindWindowEx(nint parent, nint after, string? className, string? name);

    [DllImport("user32.dll")]
    private static extern bool EnumWindows(EachWindow each, nint data);

    private delegate bool EachWindow(nint window, nint data);

    [DllImport("user32.dll")]
    private static extern bool PostMessage(nint window, int message, nint wParam, nint lParam);
}
