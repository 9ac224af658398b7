/*
 * Holds caps on audio samples, text code units and protected payload bytes, with one fixed
 * default.
 */
namespace GalvaRa.Shell.Win;

internal sealed record CorrectionVaultLimits(
    int MaxAudioSamples,
    int MaxTextCodeUnits,
    int MaxProtectedPayloadBytes)
{
    /// <summary>
    /// The default caps work out to 9,600,000 samples, 1,000,000 code units and 33,554,432 bytes.
    /// </summary>
    internal static CorrectionVaultLimits Default { get; } = new(
        MaxAudioSamples: 10 * 60 * 16_000,
        MaxTextCodeUnits: 1_000_000,
        MaxProtectedPayloadBytes: 32 * 1024 * 1024);
}
