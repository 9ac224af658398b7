/*
 * Result of SelectModelRoot: the chosen model directory and why it was chosen.
 */
namespace GalvaRa.Core;

public sealed record ModelRootDecision(string Root, ModelRootDecisionCode Code);
