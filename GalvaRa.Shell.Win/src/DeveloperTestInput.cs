/*
 * Controls developer test input: which injected input events are accepted, and whether a test root
 * and audio file are acceptable. SafeConfiguration requires a marker file inside a root that
 * passes SafeRoot against the real local-data and model folders, plus an existing, fully qualified
 * audio file. Any non-critical exception makes it return false.
 */
using GalvaRa.Core;

namespace GalvaRa.Shell.Win;

internal static class DeveloperTestInput
{
    internal const string Variable = "WISPER_DEV_TEST_INPUT";
    internal const string ModelVariable = "WISPER_DEV_MODEL_FILE";
    internal const string RootMarker = ".karinca-r137-isolated";
    internal const nuint Marker = 0x4B41_3137;

    /// <summary>
    /// Only the exact value 1 enables test input, and only while developer mode is on.
    /// </summary>
    internal static bool Enabled =>
        DeveloperSwitches.Variable(Variable) == "1";

    /// <summary>
    /// An event carrying SENTINEL is always refused. Any other event that is not injected is
    /// accepted, while an injected one needs the feature enabled and an extra value equal to
    /// Marker.
    /// </summary>
    internal static bool Accepted(
        bool injected, nuint extra, bool enabled) =>
        extra != NativeMethods.SENTINEL &&
        (!injected ||
         enabled &&
         (nint)extra == (nint)Marker);

    internal static bool SafeConfiguration(string? root, string? audio)
    {
        try
        {
            if (string.IsNullOrWhiteSpace(root) ||
                !SafeRoot(
                    root,
                    Environment.GetFolderPath(
                        Environment.SpecialFolder.LocalApplicationData),
                    Path.GetDirectoryName(@"D:\ZensaVik-Veri\Models")!))
            {
                return false;
            }

            // The constructed paths are discarded; if the constructor throws, the catch below
            // refuses the configuration.
            _ = new AppPaths(
                root,
                null,
                @"D:\ZensaVik-Veri\Models",
                "ZensaVik-Veri");
            return File.Exists(Path.Combine(root, RootMarker)) &&
                !string.IsNullOrWhiteSpace(audio) &&
                Path.IsPathFullyQualified(audio) &&
                File.Exists(audio);
        }
        catch (Exception error) when (
            !AudioEndpointExceptionPolicy.IsCritical(error))
        {
            return false;
        }
    }

    internal static bool SafeRoot(
        string root, string realLocalRoot, string realModelRoot)
    {
        // Relative paths, and paths that start with two slashes of either kind, are refused before
        // normalising.
        if (!Path.IsPathFullyQualified(root) ||
            root.StartsWith(@"\\", StringComparison.Ordinal) ||
            root.StartsWith("//", StringComparison.Ordinal))
        {
            return false;
        }

        string full = Path.GetFullPath(root)
            .TrimEnd(Path.DirectorySeparatorChar);
        // A drive root is refused. For example, C:\ trims to C:, which equals its own trimmed
        // root.
        if (string.Equals(
            full,
            Path.GetPathRoot(full)?.TrimEnd(Path.DirectorySeparatorChar),
            StringComparison.OrdinalIgnoreCase))
        {
            return false;
        }

        foreach (string protectedRoot in new[]
        {
            realLocalRoot,
            realModelRoot,
            Path.Combine(realLocalRoot, "ZensaVik-Veri"),
            Path.Combine(realLocalRoot, "GalvaRa")
        })
        {
            string forbidden = Path.GetFullPath(protectedRoot)
                .TrimEnd(Path.DirectorySeparatorChar);
            // A root is refused when it equals, lies inside or contains a protected folder; for
            // example, the LocalAppData folder itself is refused because it contains
            // ZensaVik-Veri.
            if (!string.Equals(
                    full,
                    forbidden,
                    StringComparison.OrdinalIgnoreCase) &&
                !full.StartsWith(
                    forbidden + Path.DirectorySeparatorChar,
                    StringComparison.OrdinalIgnoreCase) &&
                !forbidden.StartsWith(
                    full + Path.DirectorySeparatorChar,
                    StringComparison.OrdinalIgnoreCase))
            {
                continue;
            }

            return false;
        }

        return true;
    }
}
