/*
 * Rewritten text paired with the ids of the rules that changed it.
 */
namespace GalvaRa.Core.Text;

public sealed record TermRulesV4Result(string Text, IReadOnlyList<string> Rules);
