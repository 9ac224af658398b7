using System.ComponentModel;
using System.Diagnostics;
using System.Globalization;

namespace GalvaRa.Shell.Win;

/// <summary>Support link: the address carries the app version and the Windows build.</summary>
internal static class SupportLink
{
    internal const string Address = "https://product.example/destek";
    internal const string ShortAddress = "product.example/destek";
    internal const string CopiedNote = "Adres panoya kopyalandı: product.example/destek";

    /// <summary>Just the numbers: everything from the first '-' or '+' is dropped.</summary>
    internal static string ShortVersion(string informational)
    {
        // Example: "1.4.2-beta+abc" gives "1.4.2". A null or empty input gives an empty core and
        // falls back to "0".
        var core = (informational ?? "").Split('-', '+')[0].Trim();
        return core.Length > 0 ? core : "0";
    }

    /// <summary>Support address with the short version and the Windows build as query values.</summary>
    internal static string Build(string informationalVersion, int windowsBuild) =>
        Address + "?s=" + Uri.EscapeDataString(ShortVersion(informationalVersion))
                + "&w=" + windowsBuild.ToString(CultureInfo.InvariantCulture);

    internal static string BuildForThisComputer() =>
        Build(QualityReviewForm.OwnInformationalVersion(), Environment.OSVersion.Version.Build);

    internal static bool Open(string address)
    {
        try
        {
            // UseShellExecute lets the default browser open the address. The process handle is
            // disposed straight away and is never awaited.
            using var process = Process.Start(new ProcessStartInfo(address) { UseShellExecute = true });
            return true;
        }
        catch (Exception ex) when (ex is Win32Exception or InvalidOperationException)
        {
            return false;
        }
    }
}
