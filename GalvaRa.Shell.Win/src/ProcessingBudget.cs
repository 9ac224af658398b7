namespace GalvaRa.Shell.Win;

/// <summary>The timeout-shadow budget for one dictation: half the remaining audio plus 30 s, never below the floor.</summary>
internal static class ProcessingBudget
{
    /// <summary>The floor the timeout shadow never drops below.</summary>
    internal const long FloorMs = 120_000;

    /// <summary>
    /// Negative input counts as zero; 300,000 ms gives 180,000, while anything under 180,000 ms
    /// gives the 120,000 floor.
    /// </summary>
    internal static long ShadowMs(long remainingAudioMs) => Math.Max(FloorMs, Math.Max(0, remainingAudioMs) / 2 + 30_000);
}
