/*
 * Opens the focused UI Automation element as a readable pasted field. It refuses elements from
 * another process, password fields and terminal elements. Otherwise it wraps a writable value
 * pattern, or falls back to a text-based terminal reader when the pasted text is known.
 */
using GalvaRa.NativeUiaInterop;

namespace GalvaRa.Shell.Win;

internal sealed class UiaPastedFieldReader : IPastedTextFieldReader
{
    private const int ValuePatternId = 10002;
    private const int EditControlTypeId = 50004;
    internal static readonly bool TerminalLearning = true;
    private IUIAutomation? _automation;

    public IPastedField? Open(ForegroundTarget target, out PastedFieldOutcome refusal) =>
        Open(target, string.Empty, out refusal);

    public IPastedField? Open(
        ForegroundTarget target,
        string pasted,
        out PastedFieldOutcome refusal)
    {
        refusal = PastedFieldOutcome.NotField;
        // The automation object is created on the first open and reused for every later call.
        _automation ??= new CUIAutomationClass();
        var element = _automation.GetFocusedElement();
        // A zero process id never matches, so such targets are refused as NotField.
        if (element is null || target.ProcessId == 0 || element.CurrentProcessId != (int)target.ProcessId)
            return null;
        if (element.CurrentIsPassword != 0)
        {
            refusal = PastedFieldOutcome.Password;
            return null;
        }
        var terminal = LearningTargetClassifier.Read(target) == LearningTargetClass.console;
        if (terminal && !TerminalLearning)
        {
            refusal = PastedFieldOutcome.Off;
            return null;
        }
        if (LearningTargetClassifier.IsTerminalElement(element.CurrentClassName))
        {
            refusal = PastedFieldOutcome.Off;
            return null;
        }
        // A read-only value pattern gives null with the refusal left as NotField. The text
        // fallback is tried only when there is no value pattern.
        if (element.GetCurrentPattern(ValuePatternId) is IUIAutomationValuePattern value)
            return value.CurrentIsReadOnly == 0 ? new Field(_automation, element, value) : null;
        // The fallback needs text to locate, so the two-argument Open, which passes an empty
        // string, never reaches it.
        return pasted.Length is 0 || !AllowsTextFallback(terminal, element.CurrentControlType)
            ? null
            : TerminalLearningField.Open(_automation, element, target, pasted, out refusal, terminal);
    }

    /// <summary>
    /// Terminals follow TerminalLearning; other elements qualify only when they are edit controls.
    /// </summary>
    internal static bool AllowsTextFallback(bool terminal, int controlType) =>
        terminal ? TerminalLearning : controlType == EditControlTypeId;

    private sealed class Field(
        IUIAutomation automation,
        IUIAutomationElement element,
        IUIAutomationValuePattern value) : IPastedField
    {
        public string? Read()
        {
            var focused = automation.GetFocusedElement();
            // Every read checks focus and state again. It returns null once focus leaves the
            // element, or the element becomes a password, disabled or read-only field.
            if (focused is null || automation.CompareElements(focused, element) == 0 ||
                element.CurrentIsPassword != 0 || element.CurrentIsEnabled == 0 ||
                value.CurrentIsReadOnly != 0)
                return null;
            return value.CurrentValue;
        }

        public void Dispose()
        {
        }
    }
}
