/*
 * Declares the seams the learning step uses to find pasted text in a field. Raw text ranges clone,
 * search, compare and move their endpoints, and regions and visible ranges locate pasted text. A
 * provider reports visible ranges and caret position, and readers open the pasted-into field or
 * report a refusal. The enums name why learning ended, endpoints and units for moving ranges,
 * match counts, target classes and per-field outcomes.
 */
namespace GalvaRa.Shell.Win;

internal interface ILearningRawRange
{
    ILearningRawRange Clone();
    ILearningRawRange FindText(string text);
    int Compare(LearningEndpoint endpoint, ILearningRawRange other, LearningEndpoint otherEndpoint);
    void Set(LearningEndpoint endpoint, ILearningRawRange other, LearningEndpoint otherEndpoint);
    void Move(LearningEndpoint endpoint, LearningUnit unit, int count);
    void ExpandLine();
    bool? ReadOnly { get; }
    double[] Rectangles();
    string GetText(int maximum);
}

internal interface ILearningRegion
{
    string Read();
}

internal interface ILearningVisibleProvider
{
    bool Current();
    IReadOnlyList<ILearningRawRange> Visible();
    bool CaretWithin(ILearningRawRange range);
    PastedFieldOutcome? BeforeText();
}

internal interface ILearningVisibleRange
{
    IReadOnlyList<ILearningRegion> Find(string pasted);
}

internal interface IVisibleLearningText
{
    IReadOnlyList<ILearningVisibleRange> GetVisibleRanges();
}

internal interface IPastedField : IDisposable
{
    string Read();
}

internal interface IPastedFieldReader
{
    /// <summary>
    /// Open hands back a PastedFieldOutcome through the out refusal parameter alongside the
    /// returned field.
    /// </summary>
    IPastedField Open(ForegroundTarget target, out PastedFieldOutcome refusal);
}

internal interface IPastedTextFieldReader : IPastedFieldReader
{
    IPastedField Open(ForegroundTarget target, string pasted, out PastedFieldOutcome refusal);
}

/// <summary>
/// Most member names are lowercase, so ToString yields them exactly as written.
/// </summary>
internal enum LearningEndReason
{
    leftField,
    timeout,
    newDictation,
    submitted,
    regionLost,
    refused,
    failed,
    notFound,
    /// <summary>A terminal field that never became readable after the paste.</summary>
    startupTimeout,
    /// <summary>The pasted-into control went away.</summary>
    controlLost,
}

internal enum LearningEndpoint
{
    Start,
    End,
}

internal enum LearningMatches
{
    Zero,
    Multiple,
}

internal enum LearningPick
{
    nearest,
}

internal enum LearningTargetClass
{
    console,
    browser,
    electron,
    other,
}

internal enum LearningUnit
{
    Character,
    Line,
}

internal enum PastedFieldOutcome
{
    Learned,
    SeenOnce,
    NoChange,
    NotTerm,
    NotField,
    Password,
    NotFound,
    RegionLost,
    Off,
    Failed,
    Elevated,
    SensitiveClient,
    SafetyUnknown,
    Deleted,
    Unbounded,
    NoCaret,
    /// <summary>
    /// learningPaused and busy are lowercase unlike the other members; ToString reproduces that
    /// spelling.
    /// </summary>
    learningPaused,
    busy,
    GateFailed,
}
