namespace GalvaRa.NativeUiaInterop;

// Values from UIAutomationClient.h / UIAutomationCore.h. Callers spell some members both with and
// without the C prefix (TreeScope.Element and TreeScope.TreeScope_Element), so both exist.

[Flags]
internal enum TreeScope
{
    TreeScope_None = 0x00,
    TreeScope_Element = 0x01,
    TreeScope_Children = 0x02,
    TreeScope_Descendants = 0x04,
    TreeScope_Parent = 0x08,
    TreeScope_Ancestors = 0x10,
    TreeScope_Subtree = 0x07,
    Element = TreeScope_Element,
    Descendants = TreeScope_Descendants,
}

internal enum AutomationElementMode
{
    AutomationElementMode_None = 0,
    AutomationElementMode_Full = 1,
    Full = AutomationElementMode_Full,
}

internal enum TextPatternRangeEndpoint
{
    TextPatternRangeEndpoint_Start = 0,
    TextPatternRangeEndpoint_End = 1,
    Start = TextPatternRangeEndpoint_Start,
    End = TextPatternRangeEndpoint_End,
}

internal enum TextUnit
{
    TextUnit_Character = 0,
    TextUnit_Format = 1,
    TextUnit_Word = 2,
    TextUnit_Line = 3,
    TextUnit_Paragraph = 4,
    TextUnit_Page = 5,
    TextUnit_Document = 6,
}

internal static class UIA_PatternIds
{
    internal const int UIA_TextPatternId = 10014;
    internal const int UIA_TextPattern2Id = 10024;
    /// <summary>A text attribute id (UIA_IsReadOnlyAttributeId), kept here where callers look for it.</summary>
    internal const int UIA_IsReadOnlyAttributeId = 40015;
}
