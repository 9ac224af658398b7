/*
 * Reads the embedded worker package manifest and supplies the checks used while parsing it.
 * ReadEmbedded returns null when the assembly carries no resource named ResourceName; otherwise it
 * passes the stream and install root to Parse. The helpers require the install root to be an
 * already-normalised full path, each relative entry to be a forward-slash path of legal Windows
 * name segments, and each JSON object to have exactly the named properties. Every failure throws
 * InvalidDataException with one fixed message.
 */
using System;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Collections.Generic;

namespace GalvaRa.Shell.Win;

internal static partial class ProductAsrWorkerPackageManifest
{
    internal const string ResourceName = "GalvaRa.ProductAsrWorkerPackage.v1.json";
    internal const int MaximumFiles = 512;
    private const int MaximumBytes = 524288;
    private const string PackageDirectory = "AsrWorker";
    private const string Executable = "GalvaRa.AsrWorker.exe";

    private static readonly string[] Required =
    [
        "GalvaRa.AsrWorker.exe",
        "GalvaRa.AsrWorker.dll",
        "GalvaRa.AsrWorker.deps.json",
        "GalvaRa.AsrWorker.runtimeconfig.json",
        "GalvaRa.AsrProductProtocol.dll",
    ];

    internal static ProductAsrWorkerPackage? ReadEmbedded(string installRoot)
    {
        // The resource stream is disposed when the method returns, after Parse has consumed it.
        using var stream = typeof(ProductAsrWorkerPackageManifest).Assembly.GetManifestResourceStream(ResourceName);
        return stream == null ? null : Parse(stream, installRoot);
    }

    private static string ValidateInstallRoot(string root)
    {
        if (string.IsNullOrWhiteSpace(root) || !Path.IsPathFullyQualified(root))
        {
            throw Invalid();
        }

        // Rejects roots that GetFullPath would rewrite, such as C:\App\..\App, so the returned
        // root equals the input apart from a trailing separator, compared without regard to case.
        var full = Path.TrimEndingDirectorySeparator(Path.GetFullPath(root));
        if (!string.Equals(full, Path.TrimEndingDirectorySeparator(root), StringComparison.OrdinalIgnoreCase))
        {
            throw Invalid();
        }

        return full;
    }

    private static void ValidateRelative(string relative)
    {
        // Manifest paths use '/' only: a backslash, a rooted path, or an empty or over-long string
        // is rejected.
        if (relative.Length is < 1 or > 32760 || relative.Contains('\\') || Path.IsPathRooted(relative))
        {
            throw Invalid();
        }

        foreach (var segment in relative.Split('/'))
        {
            // Each segment must be 1 to 255 characters, must not be . or .., must not end in a dot
            // or space, and must hold no control or reserved filename character. For example,
            // runtimes/a.dll passes, but runtimes//a.dll fails on its empty segment.
            if (segment.Length is < 1 or > 255
                || segment is "." or ".."
                || segment.EndsWith('.')
                || segment.EndsWith(' ')
                || segment.Any(c => char.IsControl(c) || "<>\"|?*:/\\".Contains(c)))
            {
                throw Invalid();
            }
        }
    }

    private static string ReadString(JsonElement item, string name)
    {
        // GetProperty throws KeyNotFoundException for an absent property, so a missing name
        // surfaces as that exception and not as InvalidDataException.
        var value = item.GetProperty(name);
        if (value.ValueKind != JsonValueKind.String)
        {
            throw Invalid();
        }

        return value.GetString()!;
    }

    private static void ExactProperties(JsonElement item, params string[] names)
    {
        if (item.ValueKind != JsonValueKind.Object)
        {
            throw Invalid();
        }

        // Any unknown or duplicate property name throws, and the count check then catches a
        // missing one. For example, names (a, b) against {"a":1} leaves seen.Count at 1, not 2.
        var seen = new HashSet<string>(StringComparer.Ordinal);
        foreach (var property in item.EnumerateObject())
        {
            if (!names.Contains(property.Name, StringComparer.Ordinal) || !seen.Add(property.Name))
            {
                throw Invalid();
            }
        }

        if (seen.Count != names.Length)
        {
            throw Invalid();
        }
    }

    private static InvalidDataException Invalid(Exception? inner = null)
        => new("PRODUCT_ASR_WORKER_MANIFEST_INVALID", inner);
}
