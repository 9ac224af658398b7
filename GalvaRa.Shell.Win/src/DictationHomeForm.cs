/*
 * Builds a fixed home dialog from a few state flags and counts. It explains how to dictate and
 * offers copy, correct and close buttons. Every button stores its action in SelectedAction and
 * closes the form, so the caller reads SelectedAction after the dialog returns. A null value means
 * close, Escape, or the title bar's close box.
 */
namespace GalvaRa.Shell.Win;

internal enum DictationHomeAction
{
    CopyLast,
    Correction,
}

/// <summary>
/// The small home dialog used where the desktop window is not available: how to dictate, and the
/// two commands on the last dictation. The chosen command runs after the dialog has closed.
/// </summary>
internal sealed class DictationHomeForm : Form
{
    private readonly DesktopAppearance _appearance = new();

    internal DictationHomeAction? SelectedAction { get; private set; }

    internal DictationHomeForm(bool autoPaste, bool busy, bool canCorrect, int recentCount, int pendingCount, string hotkeyName)
    {
        SuspendLayout();
        Text = QualityReviewForm.OwnName;
        Icon = BrandIdentity.CreateIcon();
        AutoScaleDimensions = new SizeF(96F, 96F);
        AutoScaleMode = AutoScaleMode.Dpi;
        FormBorderStyle = FormBorderStyle.FixedDialog;
        MaximizeBox = MinimizeBox = false;
        StartPosition = FormStartPosition.CenterScreen;
        AutoSize = true;
        AutoSizeMode = AutoSizeMode.GrowAndShrink;
        BackColor = _appearance.Canvas;
        ForeColor = _appearance.Ink;
        Font = _appearance.Type(DesktopAppearance.BodySize);
        var page = new TableLayoutPanel
        {
            ColumnCount = 1, AutoSize = true, AutoSizeMode = AutoSizeMode.GrowAndShrink, Padding = new Padding(24, 20, 24, 16),
        };
        var lines = new List<string>
        {
            $"Yazacağın yere tıkla, {HotkeyCatalog.PhraseOfName(hotkeyName)}, konuş; bitirmek için yeniden bas.",
            autoPaste ? "Metin yazdığın yere kendiliğinden yapıştırılır." : "Otomatik yapıştırma kapalı; metin panoya bırakılır.",
        };
        // The busy line and the pending-count line are only added when they apply. All lines are
        // joined with blank lines between them.
        if (busy) lines.Add("Dikte sürüyor; bitince son dikteyi buradan kopyalayıp düzeltebilirsin.");
        if (pendingCount > 0) lines.Add($"{pendingCount} metin yazılamadı; Kopyala ile panoya alabilirsin.");
        var text = _appearance.Label(string.Join("\n\n", lines));
        // A maximum width of 460 with height 0 lets the auto-sized label wrap and grow downward
        // instead of widening the dialog.
        text.MaximumSize = new Size(460, 0);
        page.Controls.Add(text);
        var buttons = new FlowLayoutPanel { AutoSize = true, AutoSizeMode = AutoSizeMode.GrowAndShrink, Margin = new Padding(0, 12, 0, 0) };
        Button Command(string text, bool primary, bool enabled, DictationHomeAction? action)
        {
            var button = _appearance.Button(text, primary);
            button.Enabled = enabled;
            button.Click += (_, _) =>
            {
                SelectedAction = action;
                Close();
            };
            buttons.Controls.Add(button);
            return button;
        }
        // Copy needs an idle dictation and at least one recent or pending text. Correction needs
        // an idle dictation, canCorrect and at least one recent dictation, so pending texts alone
        // never enable it.
        Command("Son dikteyi kopyala", true, !busy && recentCount + pendingCount > 0, DictationHomeAction.CopyLast);
        Command("Düzelt", false, !busy && canCorrect && recentCount > 0, DictationHomeAction.Correction);
        // As the CancelButton, this button is clicked by Escape, which records a null action.
        CancelButton = Command("Kapat", false, true, null);
        page.Controls.Add(buttons);
        Controls.Add(page);
        // This runs each time a window handle is created, so a recreated handle gets the themed
        // title bar again.
        HandleCreated += (_, _) => DesktopTheme.PaintTitleBar(Handle, _appearance.Palette);
        ResumeLayout(false);
    }

    protected override void Dispose(bool disposing)
    {
        if (disposing) Icon?.Dispose();
        base.Dispose(disposing);
        // The appearance is disposed only after base.Dispose has taken down the controls that were
        // built from it.
        if (disposing) _appearance.Dispose();
    }
}
