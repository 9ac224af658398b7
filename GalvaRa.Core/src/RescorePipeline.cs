/*
 * Declares rescoring outcome codes and a scorer that compares an original transcript with
 * candidate strings within a budget.
 */
namespace GalvaRa.Core;

public enum RescoreOutcome
{
    NoCandidates = 0,
    Unchanged = 1,
    Changed = 2,
    Abandoned = 3,
    Unavailable = 4
}

public interface ITranscriptScorer
{
    double[] Compare(float[] samples16kMono, string original, IReadOnlyList<string> candidates, TimeSpan budget);
}
