/*
 * Carries the outcome of one pasted-field learning attempt and flattens it into an anonymous
 * object for logging.
 */
using GalvaRa.Text;

namespace GalvaRa.Shell.Win;
/// <summary>
/// EndReason defaults to refused unless a caller passes another value, including an explicit null.
/// </summary>
internal sealed record PastedFieldResult(
    PastedFieldOutcome Outcome,
    LearningTargetClass TargetClass,
    int? FoundAt = null,
    LearningMatches? Matches = null,
    int? ChangedWords = null,
    CorrectionRejection? Rejected = null,
    LearningEndReason? EndReason = LearningEndReason.refused,
    LearningPick? Pick = null)
{
    /// <summary>
    /// Enums are logged as their ToString names; Matches logs Zero as "0", Multiple as "2+", and
    /// any other value or null as null.
    /// </summary>
    internal object LogData() => new
    {
        Outcome = Outcome.ToString(),
        TargetClass = TargetClass.ToString(),
        FoundAt,
        Matches = Matches switch
        {
            LearningMatches.Zero => "0",
            LearningMatches.Multiple => "2+",
            _ => null
        },
        ChangedWords,
        Rejected = Rejected?.ToString(),
        EndReason = EndReason?.ToString(),
        Pick = Pick?.ToString()
    };
}
