namespace GalvaRa.Core;

/// <summary>
/// Values are explicit so persisted settings keep mapping to the same policy.
/// </summary>
public enum PersonalTermCasePolicy
{
    OrdinalIgnoreCase = 0,
    TurkishIgnoreCase = 1,
    // The shell's names for the same two policies; values stay 0 and 1.
    CaseInsensitive = OrdinalIgnoreCase,
    Flexible = TurkishIgnoreCase,
    AsrCaseInsensitive = TurkishIgnoreCase,
}

public enum SearchMatchKind
{
    Phrase = 0,
    Words = 1,
    Folded = 2,
    Inside = 3,
    Similar = 4
}
