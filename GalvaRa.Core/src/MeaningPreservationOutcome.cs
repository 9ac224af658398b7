/*
 * Carries a gate result: a safe flag plus the risk codes found.
 */
namespace GalvaRa.Core;

internal sealed record MeaningPreservationOutcome(
    bool IsSafe,
    IReadOnlyList<string> RiskCodes);
