namespace GalvaRa.Core;

/// <summary>
/// Values are explicit so persisted settings keep mapping to the same policy.
/// </summary>
public enum PersonalTermCasePolicy
{
    OrdinalIgnoreCase = 0,
    TurkishIgnoreCase = 1
}

public enum SearchMatchKind
{
    Phrase = 0,
    Words = 1,
    Folded = 2,
    Inside = 3,
    Similar = 4
}
