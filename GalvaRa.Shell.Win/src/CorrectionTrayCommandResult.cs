namespace GalvaRa.Shell.Win;

using System.Windows.Forms;

/// <summary>
/// The tray session's final truth for one correction command: the badge status (absent for a
/// voice command), the balloon text and icon, and a stable diagnostic code.
/// </summary>
internal sealed record CorrectionTrayCommandResult(
    CorrectionWorkflowStatus? Status,
    string Message,
    ToolTipIcon Icon,
    string DiagnosticCode);
