/*
 * Records for term rows, change results with a message, and add, remove and optional restore
 * callbacks.
 */
namespace GalvaRa.Shell.Win;

internal sealed record DesktopTermRow(string Id, string Text);
internal sealed record DesktopTermResult(bool Changed, string Message);
internal sealed record DesktopTermActions(
    Func<string, string, DesktopTermResult> Add,
    Func<string, DesktopTermResult> Remove,
    Func<string, DesktopTermResult>? Restore = null);
