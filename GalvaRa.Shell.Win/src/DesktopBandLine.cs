using System;
using System.Drawing;
using System.Windows.Forms;

namespace GalvaRa.Shell.Win;

internal sealed class DesktopBandLine : Control
{
    // GDI text measurement, with the flags draw lays out by — the measure is what
    // the layout sizes itself to, and GDI advance rounding / font substitution is
    // per flag combination.
    internal const TextFormatFlags Measure =
        TextFormatFlags.NoPadding | TextFormatFlags.NoPrefix | TextFormatFlags.SingleLine;

    private const TextFormatFlags Flags = Measure | TextFormatFlags.VerticalCenter;

    // Rows cross-fade as one string per row: speaker and text are joined with a
    // char that can't occur in either, then split back apart to draw — two
    // fades could land between them.
    private const char Joint = '\u0001';

    private readonly DesktopTextFade _fade;
    private string _lead = "";

    // The line is one control painting its speaker and its text as separate runs
    // in one pass, each in its own font and color; a run too long for the width
    // ends in an ellipsis.

    internal DesktopBandLine()
    {
        SetStyle(ControlStyles.UserPaint | ControlStyles.ResizeRedraw
            | ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true);
        SetStyle(ControlStyles.Selectable, false);
        TabStop = false;
        AccessibleRole = AccessibleRole.StaticText;
        _fade = new DesktopTextFade(this);
    }

    // Speakers keep their own color, apart from the text's.
    internal Color LeadColor { get; set; } = SystemColors.ControlText;

    internal string Lead => _lead;

    internal Font? LeadFont { get; set; }

    internal void SetLine(string lead, string text, double delayMs = 0d)
    {
        var from = $"{_lead}{Joint}{Text}";
        var to = $"{lead}{Joint}{text}";
        // Comparing the joined strings means a change to either speaker or text, but not neither,
        // restarts the fade.
        if (from == to) return;
        _lead = lead;
        Text = text;
        // With no text the accessible name is the speaker alone, avoiding a trailing space.
        AccessibleName = text.Length == 0 ? lead : $"{lead} {text}";
        _fade.Change(from, to, delayMs);
        Invalidate();
    }

    public override Size GetPreferredSize(Size proposedSize)
    {
        var lead = LeadFont ?? Font;
        // Height is the taller of the two fonts, measured on a sample string so it stays fixed
        // whatever the line holds.
        var height = Math.Max(TextRenderer.MeasureText("Ag", lead, Size.Empty, Measure).Height,
            TextRenderer.MeasureText("Ag", Font, Size.Empty, Measure).Height);
        return new Size(NaturalWidth(_lead, Text), height);
    }

    private int NaturalWidth(string lead, string text)
    {
        // The gap is added only when text follows, so a lone speaker or lone text has no trailing
        // space.
        var width = lead.Length == 0 ? 0 : TextRenderer.MeasureText(lead, LeadFont ?? Font, Size.Empty, Measure).Width;
        if (text.Length > 0)
            width += Gap + TextRenderer.MeasureText(text, Font, Size.Empty, Measure).Width;
        return width;
    }

    /// <summary>
    /// Six logical units, scaled to the control's dpi: at 144 dpi this is 9 pixels.
    /// </summary>
    private int Gap => LogicalToDeviceUnits(6);

    protected override void OnPaint(PaintEventArgs e)
    {
        // A ground with any transparency can't be cleared to, so the parent's color stands in; the
        // fade blends toward this same ground.
        var ground = BackColor.A == 255 ? BackColor : (Parent?.BackColor ?? SystemColors.Control);
        e.Graphics.Clear(ground);
        var (fromPair, fromAlpha, toAlpha) = _fade.Now();
        // Alphas at or below 0.004 are skipped, since below that a run is invisible and the draw
        // would be wasted.
        if (fromPair is not null && fromAlpha > 0.004)
        {
            var pair = fromPair.Split(Joint);
            // A stored pair lacking the joint draws as lead only, with empty text.
            Draw(e.Graphics, pair[0], pair.Length > 1 ? pair[1] : "", ground, fromAlpha);
        }
        if (toAlpha > 0.004)
        {
            Draw(e.Graphics, _lead, Text, ground, toAlpha);
        }
    }

    private void Draw(Graphics graphics, string lead, string text, Color ground, double alpha)
    {
        var leadFont = LeadFont ?? Font;
        var x = 0;
        if (lead.Length > 0)
        {
            // Clipped to the label's own width: an unclipped draw would paint
            // the turn text over the glass between label and line.
            var width = Math.Min(ClientSize.Width, TextRenderer.MeasureText(lead, leadFont, Size.Empty, Measure).Width);
            // One pixel extra keeps the measured width from clipping the last glyph into an
            // ellipsis.
            TextRenderer.DrawText(graphics, lead, leadFont, new Rectangle(0, 0, width + 1, ClientSize.Height),
                DesktopTextFade.Toward(ground, LeadColor, alpha), Flags | TextFormatFlags.EndEllipsis);
            x = width + Gap;
        }

        // Text is skipped once the speaker has used the whole width.
        if (text.Length > 0 && x < ClientSize.Width)
        {
            TextRenderer.DrawText(graphics, text, Font, new Rectangle(x, 0, ClientSize.Width - x, ClientSize.Height),
                DesktopTextFade.Toward(ground, ForeColor, alpha), Flags | TextFormatFlags.EndEllipsis);
        }
    }

    protected override void Dispose(bool disposing)
    {
        if (disposing) _fade.Dispose();
        base.Dispose(disposing);
    }
}
