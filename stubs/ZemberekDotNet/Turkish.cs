// Stand-in for the ZemberekDotNet library (not served here): a short root list and Turkish suffix stripping, only the members this project calls.
namespace ZemberekDotNet.Core.Turkish;

/// <summary>Root properties. Runtime marks items added at run time (the shipped list has none);
/// Voicing/NoVoicing force or forbid p/ç/t/k softening; InverseHarmony makes suffixes take front vowels (saat-ler).</summary>
public enum RootAttribute { Runtime, Voicing, NoVoicing, InverseHarmony }

public enum SecondaryPos { None, ProperNoun, Abbreviation, RegularAbbreviation }
