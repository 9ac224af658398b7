/*
 * Wraps modal display of the correction form behind ICorrectionDialogModalHost. The display call
 * can be swapped out, and by default it calls ShowDialog with an owner window.
 */
using GalvaRa.Core;
using GalvaRa.Text;

namespace GalvaRa.Shell.Win;

internal sealed class CorrectionDialogButton : Button
{
    /// <summary>
    /// Runs the button's Click handlers directly through OnClick, with no user click.
    /// </summary>
    internal void Invoke() => OnClick(EventArgs.Empty);
}

internal sealed class WinFormsCorrectionDialogModalHost : ICorrectionDialogModalHost
{
    private readonly Func<CorrectionDialogForm, IWin32Window, DialogResult> _showDialog;

    internal WinFormsCorrectionDialogModalHost()
        : this(static (form, owner) => form.ShowDialog(owner))
    {
    }

    internal WinFormsCorrectionDialogModalHost(
        Func<CorrectionDialogForm, IWin32Window, DialogResult> showDialog)
    {
        _showDialog = showDialog ?? throw new ArgumentNullException(nameof(showDialog));
    }

    public DialogResult Show(CorrectionDialogForm form, IWin32Window owner)
    {
        ArgumentNullException.ThrowIfNull(form);
        ArgumentNullException.ThrowIfNull(owner);
        // Both arguments are null-checked first, so a swapped-in display delegate never receives
        // null.
        return _showDialog(form, owner);
    }
}
