using System.Runtime.InteropServices;

namespace GalvaRa.NativeUiaInterop;

// UI Automation client COM interfaces (UIAutomationClient.h). COM calls go by vtable slot, so every
// interface lists its methods in header order up to the last one used here; slots this project does
// not call are parameterless placeholders named after the real method (never called).

[ComImport, Guid("30cbe57d-d9d0-452a-ab13-7ac5ac4825ee"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
internal interface IUIAutomation
{
    int CompareElements(IUIAutomationElement el1, IUIAutomationElement el2);
    void _CompareRuntimeIds();
    void _GetRootElement();
    void _ElementFromHandle();
    void _ElementFromPoint();
    IUIAutomationElement GetFocusedElement();
    void _GetRootElementBuildCache();
    IUIAutomationElement ElementFromHandleBuildCache(nint hwnd, IUIAutomationCacheRequest cacheRequest);
    void _ElementFromPointBuildCache();
    IUIAutomationElement GetFocusedElementBuildCache(IUIAutomationCacheRequest cacheRequest);
    void _CreateTreeWalker();
    IUIAutomationTreeWalker ControlViewWalker { get; }
    void _get_ContentViewWalker();
    IUIAutomationTreeWalker RawViewWalker { get; }
    void _get_RawViewCondition();
    void _get_ControlViewCondition();
    void _get_ContentViewCondition();
    IUIAutomationCacheRequest CreateCacheRequest();
    void _CreateTrueCondition();
    void _CreateFalseCondition();
    IUIAutomationCondition CreatePropertyCondition(int propertyId, [MarshalAs(UnmanagedType.Struct)] object value);
    void _CreatePropertyConditionEx();
    IUIAutomationCondition CreateAndCondition(IUIAutomationCondition condition1, IUIAutomationCondition condition2);
    void _CreateAndConditionFromArray();
    void _CreateAndConditionFromNativeArray();
    void _CreateOrCondition();
    void _CreateOrConditionFromArray();
    void _CreateOrConditionFromNativeArray();
    void _CreateNotCondition();
    void _AddAutomationEventHandler();
    void _RemoveAutomationEventHandler();
    void _AddPropertyChangedEventHandlerNativeArray();
    void _AddPropertyChangedEventHandler();
    void _RemovePropertyChangedEventHandler();
    void _AddStructureChangedEventHandler();
    void _RemoveStructureChangedEventHandler();
    void _AddFocusChangedEventHandler();
    void _RemoveFocusChangedEventHandler();
    void _RemoveAllEventHandlers();
    void _IntNativeArrayToSafeArray();
    void _IntSafeArrayToNativeArray();
    void _RectToVariant();
    void _VariantToRect();
    void _SafeArrayToRectNativeArray();
    void _CreateProxyFactoryEntry();
    void _get_ProxyFactoryMapping();
    void _GetPropertyProgrammaticName();
    void _GetPatternProgrammaticName();
    void _PollForPotentialSupportedPatterns();
    void _PollForPotentialSupportedProperties();
    int CheckNotSupported([MarshalAs(UnmanagedType.Struct)] object? value);
}

/// <summary>`new CUIAutomationClass()` creates the CUIAutomation coclass (C# maps `new` on a CoClass interface).</summary>
[ComImport, Guid("30cbe57d-d9d0-452a-ab13-7ac5ac4825ee"), CoClass(typeof(CUIAutomation))]
internal interface CUIAutomationClass : IUIAutomation
{
}

[ComImport, Guid("ff48dba4-60ef-4201-aa87-54103eef594e")]
internal class CUIAutomation
{
}

[ComImport, Guid("d22108aa-8ac5-49a5-837b-37bbb3d7591e"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
internal interface IUIAutomationElement
{
    void _SetFocus();
    void _GetRuntimeId();
    void _FindFirst();
    void _FindAll();
    IUIAutomationElement FindFirstBuildCache(TreeScope scope, IUIAutomationCondition condition,
        IUIAutomationCacheRequest cacheRequest);
    IUIAutomationElementArray FindAllBuildCache(TreeScope scope, IUIAutomationCondition condition,
        IUIAutomationCacheRequest cacheRequest);
    IUIAutomationElement BuildUpdatedCache(IUIAutomationCacheRequest cacheRequest);
    void _GetCurrentPropertyValue();
    void _GetCurrentPropertyValueEx();
    void _GetCachedPropertyValue();
    [return: MarshalAs(UnmanagedType.Struct)]
    object? GetCachedPropertyValueEx(int propertyId, int ignoreDefaultValue);
    void _GetCurrentPatternAs();
    void _GetCachedPatternAs();
    [return: MarshalAs(UnmanagedType.IUnknown)]
    object? GetCurrentPattern(int patternId);
    void _GetCachedPattern();
    void _GetCachedParent();
    void _GetCachedChildren();
    int CurrentProcessId { get; }
    int CurrentControlType { get; }
    void _get_CurrentLocalizedControlType();
    void _get_CurrentName();
    void _get_CurrentAcceleratorKey();
    void _get_CurrentAccessKey();
    void _get_CurrentHasKeyboardFocus();
    void _get_CurrentIsKeyboardFocusable();
    int CurrentIsEnabled { get; }
    void _get_CurrentAutomationId();
    string CurrentClassName { [return: MarshalAs(UnmanagedType.BStr)] get; }
    void _get_CurrentHelpText();
    void _get_CurrentCulture();
    void _get_CurrentIsControlElement();
    void _get_CurrentIsContentElement();
    int CurrentIsPassword { get; }
}

[ComImport, Guid("14314595-b4bc-4055-95f2-58f2e42c9855"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
internal interface IUIAutomationElementArray
{
    int Length { get; }
    IUIAutomationElement GetElement(int index);
}

[ComImport, Guid("352ffba8-0973-437c-a61f-f64cafd81df9"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
internal interface IUIAutomationCondition
{
}

[ComImport, Guid("b32a92b5-bc25-4078-9c08-d7ee95c48e03"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
internal interface IUIAutomationCacheRequest
{
    void AddProperty(int propertyId);
    void _AddPattern();
    void _Clone();
    TreeScope TreeScope { get; set; }
    void _get_TreeFilter();
    void _put_TreeFilter();
    AutomationElementMode AutomationElementMode { get; set; }
}

[ComImport, Guid("4042c624-389c-4afc-a630-9df854a541fc"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
internal interface IUIAutomationTreeWalker
{
    void _GetParentElement();
    void _GetFirstChildElement();
    void _GetLastChildElement();
    void _GetNextSiblingElement();
    void _GetPreviousSiblingElement();
    void _NormalizeElement();
    IUIAutomationElement GetParentElementBuildCache(IUIAutomationElement element, IUIAutomationCacheRequest cacheRequest);
    IUIAutomationElement GetFirstChildElementBuildCache(IUIAutomationElement element, IUIAutomationCacheRequest cacheRequest);
    void _GetLastChildElementBuildCache();
    IUIAutomationElement GetNextSiblingElementBuildCache(IUIAutomationElement element, IUIAutomationCacheRequest cacheRequest);
}

[ComImport, Guid("a94cd8b1-0844-4cd6-9d2d-640537ab39e9"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
internal interface IUIAutomationValuePattern
{
    void _SetValue();
    string CurrentValue { [return: MarshalAs(UnmanagedType.BStr)] get; }
    int CurrentIsReadOnly { get; }
}

[ComImport, Guid("32eba289-3583-42c9-9c59-3b6d9a1e9b6a"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
internal interface IUIAutomationTextPattern
{
    void _RangeFromPoint();
    void _RangeFromChild();
    IUIAutomationTextRangeArray GetSelection();
    IUIAutomationTextRangeArray GetVisibleRanges();
    IUIAutomationTextRange DocumentRange { get; }
}

/// <summary>Repeats IUIAutomationTextPattern's six slots first: a ComImport interface does not inherit base slots.</summary>
[ComImport, Guid("506a921a-fcc9-409f-b23b-37eb74106872"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
internal interface IUIAutomationTextPattern2
{
    void _RangeFromPoint();
    void _RangeFromChild();
    void _GetSelection();
    void _GetVisibleRanges();
    void _get_DocumentRange();
    void _get_SupportedTextSelection();
    void _RangeFromAnnotation();
    IUIAutomationTextRange GetCaretRange(out int isActive);
}

[ComImport, Guid("ce4ae76a-e717-4c98-81ea-47371d028eb6"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
internal interface IUIAutomationTextRangeArray
{
    int Length { get; }
    IUIAutomationTextRange GetElement(int index);
}

[ComImport, Guid("a543cc6a-f4ae-494b-8239-c814481187a8"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
internal interface IUIAutomationTextRange
{
    IUIAutomationTextRange Clone();
    void _Compare();
    int CompareEndpoints(TextPatternRangeEndpoint srcEndPoint, IUIAutomationTextRange range,
        TextPatternRangeEndpoint targetEndPoint);
    void ExpandToEnclosingUnit(TextUnit textUnit);
    void _FindAttribute();
    IUIAutomationTextRange FindText([MarshalAs(UnmanagedType.BStr)] string text, int backward, int ignoreCase);
    [return: MarshalAs(UnmanagedType.Struct)]
    object? GetAttributeValue(int attr);
    [return: MarshalAs(UnmanagedType.SafeArray, SafeArraySubType = VarEnum.VT_R8)]
    double[] GetBoundingRectangles();
    IUIAutomationElement GetEnclosingElement();
    [return: MarshalAs(UnmanagedType.BStr)]
    string GetText(int maxLength);
    void _Move();
    int MoveEndpointByUnit(TextPatternRangeEndpoint endpoint, TextUnit unit, int count);
    void MoveEndpointByRange(TextPatternRangeEndpoint srcEndPoint, IUIAutomationTextRange range,
        TextPatternRangeEndpoint targetEndPoint);
}
