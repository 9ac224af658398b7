/*
 * Shows a themed, always-on-top modal prompt in place of a message box. The constructor builds a
 * single-column table holding a heading, a muted body, an optional extra control and a
 * right-to-left row of one or two buttons, with text width scaled to the DPI. `Show` and
 * `AskWithChoice` build the form, show it modally and reduce the result; `AskWithChoice` adds a
 * checkbox from `NewChoice` and makes decline the default. `OnLoad` centres the form over a
 * visible owner, a visible `QualityReviewForm` or the cursor's screen, clamped by `PlaceOver`. A
 * `Quiet` form is moved off-screen and shown without activation. The form owns its appearance
 * object and disposes it.
 */
namespace GalvaRa.Shell.Win;

internal sealed class KarincaPromptForm : Form
{
    private readonly DesktopAppearance _appearance;

    internal Button AcceptChoice { get; }
    internal Button DeclineChoice { get; }
    internal bool Quiet { get; init; }
    protected override bool ShowWithoutActivation => Quiet;

    internal KarincaPromptForm(string caption, string message, MessageBoxButtons buttons,
        MessageBoxDefaultButton defaultButton = MessageBoxDefaultButton.Button1, string? accept = null, string? decline = null, Control? content = null,
        bool? dark = null, bool? danger = null, bool contentTakesFocus = true)
    {
        // A null `dark` uses the appearance's parameterless constructor; a value forces that mode.
        _appearance = dark is { } value ? new DesktopAppearance(value) : new();
        // Painting the title bar needs a window handle, so it waits until `HandleCreated`.
        HandleCreated += (_, _) => DesktopTheme.PaintTitleBar(Handle, _appearance.Palette);
        // Only `YesNo` produces two buttons; every other `MessageBoxButtons` value gives a single
        // OK button.
        var two = buttons == MessageBoxButtons.YesNo;
        Text = "KarıncaAI";
        AccessibleName = caption;
        AccessibleDescription = message;
        AccessibleRole = AccessibleRole.Dialog;
        AutoScaleMode = AutoScaleMode.Dpi;
        FormBorderStyle = FormBorderStyle.FixedDialog;
        MaximizeBox = MinimizeBox = ShowIcon = ShowInTaskbar = false;
        TopMost = true;
        StartPosition = FormStartPosition.Manual;
        BackColor = _appearance.Surface;
        ForeColor = _appearance.Ink;
        AutoSize = true;
        AutoSizeMode = AutoSizeMode.GrowAndShrink;
        // The 400-pixel text width is scaled from 96 DPI, e.g. 144 DPI gives 400 * 144 / 96 = 600
        // pixels; the table's minimum width adds 48 for its 24-pixel padding on each side.
        var contentWidth = (int)(400f * DeviceDpi / 96f);
        var layout = new TableLayoutPanel { ColumnCount = 1, RowCount = content is null ? 3 : 4,
            AutoSize = true, AutoSizeMode = AutoSizeMode.GrowAndShrink, Padding = new(24),
            BackColor = _appearance.Surface, MinimumSize = new(contentWidth + 48, 0) };
        layout.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
        for (var i = 0; i < layout.RowCount; i++) layout.RowStyles.Add(new RowStyle(SizeType.AutoSize));
        var heading = _appearance.Label(caption, 12.5f, bold: true);
        heading.Dock = DockStyle.None;
        heading.MaximumSize = new(contentWidth, 0);
        heading.Margin = new(0, 0, 0, 8);
        var body = _appearance.Label(message);
        body.Dock = DockStyle.None;
        body.MaximumSize = new(contentWidth, 0);
        body.ForeColor = _appearance.Muted;
        body.Margin = new(0, 0, 0, 16);
        // With right-to-left flow the first control added sits rightmost, so the decline button
        // ends up to the right of accept.
        var actions = new FlowLayoutPanel { AutoSize = true, AutoSizeMode = AutoSizeMode.GrowAndShrink,
            FlowDirection = FlowDirection.RightToLeft, Anchor = AnchorStyles.Right,
            Margin = Padding.Empty, WrapContents = false };
        // Decline can be the default only when it exists, i.e. with two buttons.
        var declineIsDefault = two && defaultButton == MessageBoxDefaultButton.Button2;
        AcceptChoice = _appearance.Button(accept ?? (two ? "Evet" : "Tamam"), primary: true);
        // When `danger` is null, the red style follows from the accept text being "Sil";
        // high-contrast mode keeps the system colours.
        if (two && (danger ?? accept == "Sil") && !SystemInformation.HighContrast)
        {
            AcceptChoice.BackColor = _appearance.Danger;
            AcceptChoice.ForeColor = _appearance.Palette.OnAccent;
            if (AcceptChoice is DesktopButton deletion) deletion.HoverColor = Lift(_appearance.Danger);
        }
        AcceptChoice.Name = "prompt-accept"; AcceptChoice.MinimumSize = new(88, 32);
        AcceptChoice.Margin = new(8, 0, 0, 0);
        AcceptChoice.DialogResult = two ? DialogResult.Yes : DialogResult.OK;
        if (two)
        {
            DeclineChoice = _appearance.Button(decline ?? "Vazgeç");
            DeclineChoice.Name = "prompt-decline"; DeclineChoice.MinimumSize = new(88, 32);
            DeclineChoice.Margin = new(8, 0, 0, 0);
            DeclineChoice.DialogResult = DialogResult.No;
            actions.Controls.Add(DeclineChoice);
        }
        actions.Controls.Add(AcceptChoice);
        layout.Controls.Add(heading, 0, 0);
        layout.Controls.Add(body, 0, 1);
        if (content is not null)
        {
            body.Margin = new(0, 0, 0, 12);
            content.Margin = new(0, 0, 0, 16);
            if (content is CheckBox checkbox)
            {
                checkbox.Font = _appearance.Type(10f);
                checkbox.ForeColor = _appearance.Ink;
                checkbox.BackColor = _appearance.Surface;
            }
            layout.Controls.Add(content, 0, 2);
        }
        // The button row always takes the last row, whether the table has 3 or 4 rows.
        layout.Controls.Add(actions, 0, layout.RowCount - 1);
        Controls.Add(layout);
        // Enter triggers the default button and Escape triggers decline, or the only button when
        // there is just one.
        AcceptButton = declineIsDefault ? DeclineChoice : AcceptChoice;
        CancelButton = DeclineChoice ?? AcceptChoice;
        Shown += (_, _) =>
        {
            if (!Quiet) Activate();
            // `DeclineChoice` is null only with one button, and `declineIsDefault` is then false,
            // so the null-forgiving access holds.
            if (content is not null && contentTakesFocus) content.Select(); else (declineIsDefault ? DeclineChoice : AcceptChoice)!.Select();
        };
    }

    protected override void OnLoad(EventArgs e)
    {
        base.OnLoad(e);
        // Without a usable `Owner`, the first visible, non-minimised `QualityReviewForm` becomes
        // the anchor.
        Form? owner = IsPresentable(Owner) ? Owner : Application.OpenForms.OfType<QualityReviewForm>().FirstOrDefault(IsPresentable);
        // A quiet prompt is parked far off-screen instead of being centred.
        if (Quiet) { Location = new(-10000, -10000); return; }
        // A fixed caller point can strand the dialog between multiple monitors; the owning window remains the reliable anchor.
        var area = owner?.Bounds ?? Screen.FromPoint(Cursor.Position).WorkingArea;
        Location = PlaceOver(area, Screen.FromRectangle(area).WorkingArea, Size);
    }

    /// <summary>
    /// Centres `size` on `area`, then clamps to `screen`; e.g. a 1000x800 area at the origin with a
    /// 400x300 dialog gives (300, 250). `Math.Max` keeps the upper bound at least the lower one, so
    /// a dialog larger than the screen is pinned to its top-left.
    /// </summary>
    internal static Point PlaceOver(Rectangle area, Rectangle screen, Size size)
    {
        var left = area.Left + (area.Width - size.Width) / 2;
        var top = area.Top + (area.Height - size.Height) / 2;
        return new Point(
            Math.Clamp(left, screen.Left, Math.Max(screen.Left, screen.Right - size.Width)),
            Math.Clamp(top, screen.Top, Math.Max(screen.Top, screen.Bottom - size.Height)));
    }

    /// <summary>
    /// Moves each channel 12% of the way toward white using integer division, e.g. 200 becomes 200
    /// + 55 * 12 / 100 = 206; this is the danger button's hover colour.
    /// </summary>
    private static Color Lift(Color colour) => Color.FromArgb(255,
        colour.R + (255 - colour.R) * 12 / 100, colour.G + (255 - colour.G) * 12 / 100, colour.B + (255 - colour.B) * 12 / 100);

    internal static DialogResult Show(string caption, string message, MessageBoxButtons buttons,
        MessageBoxDefaultButton defaultButton = MessageBoxDefaultButton.Button1,
        string? accept = null, string? decline = null)
    {
        using var prompt = new KarincaPromptForm(caption, message, buttons, defaultButton, accept, decline);
        var result = prompt.ShowDialog();
        // Any result other than Yes, including closing the window, maps to No; a single-button
        // prompt always reports OK.
        return buttons == MessageBoxButtons.YesNo
            ? result == DialogResult.Yes ? DialogResult.Yes : DialogResult.No
            : DialogResult.OK;
    }

    internal static (bool Confirmed, bool Checked) AskWithChoice(
        string caption, string message, string accept, string? choice, bool danger = true, bool alsoDefaultChecked = false)
    {
        var option = choice is null ? null : NewChoice(choice);
        if (option is not null) option.Checked = alsoDefaultChecked;
        using var prompt = new KarincaPromptForm(caption, message, MessageBoxButtons.YesNo,
            MessageBoxDefaultButton.Button2, accept, null, option, danger: danger, contentTakesFocus: false);
        // Decline is the default here, and `contentTakesFocus: false` keeps focus on it rather
        // than on the checkbox.
        var accepted = prompt.ShowDialog() == DialogResult.Yes;
        // The checkbox only counts as checked if the prompt was accepted.
        return (accepted, accepted && option?.Checked == true);
    }

    internal static CheckBox NewChoice(string text)
        => new() { Name = "prompt-choice", Text = text, AutoSize = true, Checked = false, UseMnemonic = false };

    protected override void Dispose(bool disposing)
    {
        if (disposing) _appearance.Dispose();
        base.Dispose(disposing);
    }

    /// <summary>
    /// Hidden or minimised forms are rejected as placement anchors.
    /// </summary>
    internal static bool IsPresentable(Form? form)
        => form is not null && form.Visible && form.WindowState != FormWindowState.Minimized;
}
