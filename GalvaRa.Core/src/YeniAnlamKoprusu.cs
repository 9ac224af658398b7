/*
 * Allows a candidate when each risk code the meaning gate reports is excused by its flag; no codes
 * means allowed.
 */
namespace GalvaRa.Core;

public static class YeniAnlamKoprusu
{
    public static bool Izinli(string source, string candidate, bool personal, bool punctuationPreserved)
    {
        return MeaningPreservationGate.EvaluateRuntime(source, candidate).RiskCodes.All(r => personal && r == "PROTECTED_TERM_CHANGED" || punctuationPreserved && r == "QUESTION_MARK_CHANGED");
    }
}
