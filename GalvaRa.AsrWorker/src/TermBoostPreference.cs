/*
 * Enables Whisper term boosting only when the current user's registry opts in; Resolve holds the
 * checks behind a lookup delegate, and any failure returns options unchanged.
 */
using Microsoft.Win32;
using GalvaRa.Core;

namespace GalvaRa.AsrWorker;

internal static class TermBoostPreference
{
    internal static WhisperEngineOptions Apply(WhisperEngineOptions options)
    {
        if (!OperatingSystem.IsWindows())
        {
            return options;
        }
        try
        {
            using RegistryKey? key = Registry.CurrentUser.OpenSubKey("Software\\ZensaVik", writable: false);
            // A missing key makes every lookup null, which Resolve treats as off.
            return Resolve(options, name => OperatingSystem.IsWindows() ? key?.GetValue(name) : null);
        }
        catch (Exception ex) when (ex is not OutOfMemoryException)
        {
            Console.Error.WriteLine("h9_term_boost off:settings_unavailable");
            return options;
        }
    }

    internal static WhisperEngineOptions Resolve(
        WhisperEngineOptions options,
        Func<string, object?> read)
    {
        // Flags count only as integers equal to 1; a stored string fails the pattern.
        if (read("DeveloperMode") is not int developerMode ||
            developerMode != 1 ||
            read("H9TermBoost") is not int enabled ||
            enabled != 1)
        {
            return options;
        }

        int beta = read("H9TermBoostBeta") is int value ? value : 2;
        // An out-of-range beta, such as 0 or 1001, disables boosting rather than clamping.
        if (beta is <= 0 or > 1000)
        {
            return options;
        }

        return options with
        {
            TermBoostEnabled = true,
            TermBoostBeta = beta,
        };
    }
}
