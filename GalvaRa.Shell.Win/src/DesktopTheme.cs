/*
 * Keeps native window parts in step with a light or dark look. The stored choice is an integer
 * under the product's per-user registry key. ResolveDark turns that choice into a dark flag, and
 * reads the Windows apps setting only when the choice is to follow Windows. A palette then reaches
 * title bars and popups through DWM window attributes. Scrollable and list-like controls are
 * themed through SetWindowTheme, which FollowTheme applies again whenever a followed control gets
 * a new handle. High contrast mode skips all of this native painting.
 */
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using Microsoft.Win32;
using GalvaRa.Core;

namespace GalvaRa.Shell.Win;

internal static class DesktopTheme
{
    internal const string ValueName = "WindowTheme";
    internal const string WindowsPersonalizeKey =
        @"Software\Microsoft\Windows\CurrentVersion\Themes\Personalize";

    internal static string PersonalizeKey { get; set; } = WindowsPersonalizeKey;
    /// <summary>
    /// Keys are held weakly, so listing a control does not keep it alive. The table records which
    /// controls already have a HandleCreated handler and the appearance that handler captured.
    /// </summary>
    private static readonly ConditionalWeakTable<Control, DesktopAppearance> Followed = new();

    private const int DwmUseImmersiveDarkMode = 20;
    private const int DwmBorderColor = 34;
    private const int DwmCaptionColor = 35;
    private const int DwmTextColor = 36;
    private const int DwmCornerPreference = 33;
    private const int DwmRoundSmall = 3;

    [DllImport("uxtheme.dll", CharSet = CharSet.Unicode)]
    private static extern int SetWindowTheme(
        nint window,
        string subAppName,
        string? subIdList);

    [DllImport("dwmapi.dll")]
    private static extern int DwmSetWindowAttribute(
        nint window,
        int attribute,
        ref int value,
        int size);

    /// <summary>
    /// A missing key or value, a value that is not an integer, or an integer with no enum member
    /// all read as Windows. Registry IO or permission failures also read as Windows.
    /// </summary>
    internal static DesktopThemeChoice ReadChoice()
    {
        try
        {
            using var key = Registry.CurrentUser.OpenSubKey(ProductRegistry.KeyPath);
            return key?.GetValue(ValueName) is int value &&
                Enum.IsDefined((DesktopThemeChoice)value)
                    ? (DesktopThemeChoice)value
                    : DesktopThemeChoice.Windows;
        }
        catch (Exception exception) when (
            exception is IOException or
                UnauthorizedAccessException or
                System.Security.SecurityException)
        {
            return DesktopThemeChoice.Windows;
        }
    }

    internal static bool WriteChoice(DesktopThemeChoice choice)
    {
        try
        {
            using var key = Registry.CurrentUser.CreateSubKey(ProductRegistry.KeyPath);
            key.SetValue(
                ValueName,
                (int)choice,
                RegistryValueKind.DWord);
            return true;
        }
        catch (Exception exception) when (
            exception is IOException or
                UnauthorizedAccessException or
                System.Security.SecurityException)
        {
            return false;
        }
    }

    internal static bool TaskbarUsesLight() =>
        WindowsThemeWatcher.Read(PersonalizeKey).TaskbarLight;

    internal static bool WindowsUsesDark() =>
        WindowsThemeWatcher.Read(PersonalizeKey).AppsDark;

    internal static Action<string, bool, string>? Sink { get; set; }

    /// <summary>
    /// Only IO and InvalidOperation exceptions from the sink are absorbed; any other exception
    /// reaches the caller.
    /// </summary>
    internal static void Report(
        DesktopThemeChoice choice, bool dark, string source)
    {
        try
        {
            Sink?.Invoke(choice.ToString(), dark, source);
        }
        catch (Exception error) when (
            error is IOException or InvalidOperationException)
        {
            // A failing sink never affects the theme.
        }
    }

    /// <summary>
    /// Windows, and any other value that is not Dark or Light, reads the Personalize setting again
    /// on every call.
    /// </summary>
    internal static bool ResolveDark(
        DesktopThemeChoice choice) => choice switch
    {
        DesktopThemeChoice.Dark => true,
        DesktopThemeChoice.Light => false,
        _ => WindowsUsesDark()
    };

    internal static void PaintTitleBar(
        nint window,
        DesktopPalette palette)
    {
        if (window == 0 || SystemInformation.HighContrast)
        {
            return;
        }

        // The returned HRESULTs are ignored. If a Windows build rejects an attribute, that part
        // keeps its default while the later calls still run.
        try
        {
            int dark = palette.Dark ? 1 : 0;
            DwmSetWindowAttribute(
                window,
                DwmUseImmersiveDarkMode,
                ref dark,
                sizeof(int));

            int caption = ColorRef(palette.Rail);
            int text = ColorRef(palette.Ink);
            int line = ColorRef(palette.Line);
            DwmSetWindowAttribute(
                window,
                DwmCaptionColor,
                ref caption,
                sizeof(int));
            DwmSetWindowAttribute(
                window,
                DwmTextColor,
                ref text,
                sizeof(int));
            DwmSetWindowAttribute(
                window,
                DwmBorderColor,
                ref line,
                sizeof(int));
        }
        catch (Exception error) when (
            error is DllNotFoundException or
                EntryPointNotFoundException)
        {
            // Declaration-level interop means the API is unavailable in this
            // process.
        }
    }

    /// <summary>
    /// If the corner call returns nonzero, the method returns false before the border colour is
    /// set. The result of the border call is not checked.
    /// </summary>
    internal static bool RoundPopup(nint window, Color border)
    {
        if (window == 0 || SystemInformation.HighContrast)
        {
            return false;
        }

        try
        {
            int corner = DwmRoundSmall;
            if (DwmSetWindowAttribute(
                    window, DwmCornerPreference, ref corner,
                    sizeof(int)) != 0)
            {
                return false;
            }

            int line = ColorRef(border);
            DwmSetWindowAttribute(
                window, DwmBorderColor, ref line, sizeof(int));
            return true;
        }
        catch (Exception error) when (
            error is DllNotFoundException or
                EntryPointNotFoundException)
        {
            return false;
        }
    }

    /// <summary>
    /// Recurses through every child whatever the parent's type, so a list inside a group box is
    /// still reached. Only the listed kinds are themed.
    /// </summary>
    internal static void FollowTheme(
        Control root,
        DesktopAppearance appearance)
    {
        if (root is ScrollableControl ||
            root is TextBoxBase ||
            root is ListBox ||
            root is ComboBox ||
            root is RecentDictationList)
        {
            // TryAdd fails for a control that is already followed, so repeated calls never stack
            // handlers. The handler keeps the first appearance, while the immediate call below
            // uses the one passed now.
            if (Followed.TryAdd(root, appearance))
            {
                root.HandleCreated += (_, _) =>
                    Theme(root, appearance);
            }

            if (root.IsHandleCreated)
            {
                Theme(root, appearance);
            }
        }

        foreach (Control child in root.Controls)
        {
            FollowTheme(child, appearance);
        }
    }

    private static void Theme(
        Control control,
        DesktopAppearance appearance)
    {
        if (SystemInformation.HighContrast)
        {
            return;
        }

        try
        {
            // Combo boxes take the CFD pair and other controls the Explorer pair, each with the
            // DarkMode_ prefix when dark.
            string theme = control is ComboBox
                ? appearance.Dark ? "DarkMode_CFD" : "CFD"
                : appearance.Dark ? "DarkMode_Explorer" : "Explorer";
            SetWindowTheme(control.Handle, theme, null);
        }
        catch (Exception error) when (
            error is DllNotFoundException or
                EntryPointNotFoundException)
        {
            // The app remains functional on reduced Windows builds.
        }
    }

    /// <summary>
    /// Red goes in the low byte, then green, then blue. For example, R=0x10, G=0x20, B=0x30 gives
    /// 0x302010.
    /// </summary>
    private static int ColorRef(Color color) =>
        color.R | (color.G << 8) | (color.B << 16);
}
