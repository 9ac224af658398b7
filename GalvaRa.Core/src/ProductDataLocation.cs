/*
 * Picks the data directory name under a local root. The new name is used once its migration marker
 * file exists. Otherwise the legacy name is kept while that directory exists.
 */
using System.IO;

namespace GalvaRa.Core;

public static class ProductDataLocation
{
    public const string DataDirectoryName = "KarincaAI-Veri";
    public const string LegacyDirectoryName = "GalvaRa";
    public const string MigratedMarkerName = "tasima.v1.json";
    public const string PreferredModelRoot = @"D:\KarincaAI-Veri\Models";
    public const string LegacyPreferredModelRoot = @"D:\GalvaRa\Models";

    public static string ChooseDirectoryName(string localRoot)
    {
        if (File.Exists(Path.Combine(
            localRoot,
            DataDirectoryName,
            MigratedMarkerName)))
        {
            return DataDirectoryName;
        }
        // With neither a marker nor a legacy directory, the new name is chosen.
        if (!Directory.Exists(Path.Combine(localRoot, LegacyDirectoryName)))
            return DataDirectoryName;
        return LegacyDirectoryName;
    }
}
