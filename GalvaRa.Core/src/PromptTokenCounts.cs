/*
 * Holds stock, user and dropped token counts for a prompt.
 */
namespace GalvaRa.Core;

public sealed record PromptTokenCounts(
    int stockTokens,
    int userTokens,
    int droppedTokens);
