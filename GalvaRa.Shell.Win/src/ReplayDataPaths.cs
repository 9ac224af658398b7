using System.Collections.Generic;
using System.IO;
using GalvaRa.Core;

namespace GalvaRa.Shell.Win;

/// <summary>Path plumbing for selftest replay: the data root given by --veri-kok and the model to load.</summary>
internal static class ReplayDataPaths
{
    internal static AppPaths? Select(string[] args, bool selftest)
    {
        // Both the selftest flag and --replay are required, so a normal run never takes its data
        // root from the command line.
        if (!selftest || !args.Contains("--replay", StringComparer.OrdinalIgnoreCase)) return null;
        var root = ReplayTextOptions.Argument(args, "--veri-kok");
        if (root is null) return null;
        root = AppPaths.ValidateAbsoluteLocalPath(root);
        // GetDirectoryName returns null for a drive root, so a bare drive is refused rather than
        // used as the data root.
        var parent = Path.GetDirectoryName(root);
        if (parent is null) throw new ArgumentException("veri_kok_gecersiz");
        var leaf = Path.GetFileName(root);
        // The leaf is re-resolved under its parent, so the root handed on has passed the
        // descendant check.
        root = AppPaths.ResolveSafeDescendant(parent, leaf, null);
        return new AppPaths(parent, null, Path.Combine(root, "Models"), leaf);
    }

    /// <summary>Model file candidates in priority order: the local model root, the app's own Models folder,
    /// the fixed data roots on D:, then the local application data roots.</summary>
    internal static IEnumerable<string> ModelCandidates(AppPaths paths, string appBaseDirectory)
    {
        var gizliKok = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
        foreach (var dir in new[]
        {
            paths.LocalModelRoot,
            Path.Combine(appBaseDirectory, "Models"),
            @"D:\KarincaAI-Veri\Models",
            @"D:\GalvaRa\Models",
            Path.Combine(gizliKok, "KarincaAI-Veri", "Models"),
            Path.Combine(gizliKok, "GalvaRa", "Models"),
        })
            yield return AppPaths.ResolveSafeDescendant(dir, ProductionRuntimeConfigurationResolver.ProductionModel.FileName, null);
    }

    /// <summary>The explicit model wins; otherwise the first existing candidate, else the default file under
    /// the local model root.</summary>
    internal static string ModelOverride(AppPaths paths, string appBaseDirectory, string? explicitModel) =>
        explicitModel ?? ModelCandidates(paths, appBaseDirectory).FirstOrDefault(File.Exists) ??
            AppPaths.ResolveSafeDescendant(paths.LocalModelRoot, ProductionRuntimeConfigurationResolver.ProductionModel.FileName, null);
}
