/*
 * Maps the command line to a launch mode. Null arguments disable it, while no arguments or a
 * single background switch in any case give Normal. Anything else disables it, and only Normal
 * activates the overlay.
 */
namespace GalvaRa.Shell.Win;

internal static class PlacementLaunchModeParser
{
    public static PlacementLaunchMode Parse(string[] args)
    {
        if (args is null) return PlacementLaunchMode.Disabled;
        if (args.Length == 0) return PlacementLaunchMode.Normal;
        if (args.Length != 1 ||
            !string.Equals(args[0], "--"+"back"+"ground", StringComparison.OrdinalIgnoreCase))
            return PlacementLaunchMode.Disabled;
        return PlacementLaunchMode.Normal;
    }
}

internal static class PlacementLaunchModePolicy
{
    public static bool ActivatesOverlay(PlacementLaunchMode mode) => mode == PlacementLaunchMode.Normal;
}
