/*
 * A two-state switch drawn on a Button. Setting Checked records the target state. When the control
 * has a handle, is visible and animations are on, a 15 ms timer repaints it while Shown() eases
 * the thumb from where it stood toward the target over 167 ms. Otherwise the thumb jumps straight
 * to the end. OnPaint reads that position once per frame to fade the outline out, fade the fill
 * in, blend the thumb colour and slide the thumb.
 */
using System.Diagnostics;
using System.Drawing.Drawing2D;

namespace GalvaRa.Shell.Win;

/// <summary>
/// The on/off pill of a settings row: WinUI's ToggleSwitch proportions — a 20 px track, 12 px thumb
/// travelling on a 167 ms ease — in System.Windows.Forms. Track, thumb and focus ring scale with the
/// control's DPI.
/// </summary>
internal sealed class DesktopToggle : Button
{
    private bool _checked;
    /// <summary>
    /// Thumb position from 0 (off) to 1 (on); it holds values in between while sliding.
    /// </summary>
    private float _shown;
    private float _from;
    private long _movedAt;
    private System.Windows.Forms.Timer? _slide;
    internal Color Knob { get; set; } = Color.White;
    internal bool Checked
    {
        get => _checked;
        set
        {
            if (_checked == value) return;
            _checked = value;
            if (IsHandleCreated && Visible && OverlayMotion.AnimationsEnabled)
            {
                // Starting from the current _shown rather than the old end state lets a reversal
                // mid-slide turn back from where the thumb is, without a jump.
                _from = _shown;
                _movedAt = Stopwatch.GetTimestamp();
                // The slide runs 167 ms, repainted every 15 ms.
                if (_slide is null)
                {
                    _slide = new System.Windows.Forms.Timer { Interval = 15 };
                    _slide.Tick += delegate { if (OverlayMotion.Progress(_movedAt, Stopwatch.GetTimestamp(), 167) >= 1) _slide.Stop(); Invalidate(); };
                }
                _slide.Start();
            }
            else { _shown = value ? 1f : 0f; _slide?.Stop(); }
            Invalidate();
        }
    }
    public override Size GetPreferredSize(Size proposedSize) => new(LogicalToDeviceUnits(44), LogicalToDeviceUnits(24));
    protected override void Dispose(bool disposing)
    {
        if (disposing) _slide?.Dispose();
        base.Dispose(disposing);
    }
    // Per-frame live value taken at paint time.
    private float Shown()
    {
        float target = _checked ? 1f : 0f;
        var timer = _slide;
        // An absent or stopped timer means no slide is running, so the position snaps to the
        // target and is stored.
        if (timer is null || !timer.Enabled) return _shown = target;
        double progress = OverlayMotion.Progress(_movedAt, Stopwatch.GetTimestamp(), 167);
        _shown = progress >= 1 ? target : OverlayMotion.Lerp(_from, target, OverlayMotion.Transform.Ease(progress));
        return _shown;
    }
    protected override void OnPaint(PaintEventArgs e)
    {
        if (SystemInformation.HighContrast) { base.OnPaint(e); return; }
        e.Graphics.Clear(Parent?.BackColor ?? SystemColors.Control);
        e.Graphics.SmoothingMode = SmoothingMode.AntiAlias;
        float scale = DeviceDpi / 96f;
        float height = Math.Min(Height - 4f, 20 * scale);
        float width = Math.Min(Width - 2f, 40 * scale);
        // The track hugs the right edge with a 1 px margin; at 96 DPI in a 44x24 control it is
        // 40x20 at (3, 2).
        var track = new RectangleF(Width - width - 1, (Height - height) / 2, width, height);
        using var path = DesktopShapes.Rounded(track, height);
        int alpha = Enabled ? 255 : 90;
        // The thumb leaves 4 scaled px on each side: 20 - 8 = 12 px at 96 DPI.
        float diameter = height - 8 * scale;
        float shown = Shown();
        if (shown < 1f)
        {
            // The outline fades as the thumb moves on; halfway (shown 0.5) an enabled outline has
            // alpha 127.
            using var outline = new Pen(Color.FromArgb((int)(alpha * (1 - shown)), ForeColor), 1.2f * scale);
            e.Graphics.DrawPath(outline, path);
        }
        if (shown > 0f)
        {
            using var fill = new SolidBrush(Color.FromArgb((int)(alpha * shown), BackColor));
            e.Graphics.FillPath(fill, path);
        }
        float offLeft = track.Left + 4 * scale, onLeft = track.Right - diameter - 4 * scale;
        using var thumb = new SolidBrush(Color.FromArgb(alpha, DesktopButton.Blend(ForeColor, Knob, shown)));
        // At 96 DPI offLeft is 7 and onLeft is 43 - 12 - 4 = 27, so shown 0.5 puts the thumb at x
        // 17.
        e.Graphics.FillEllipse(thumb, offLeft + (onLeft - offLeft) * shown, track.Top + 4 * scale, diameter, diameter);
        if (Focused && ShowFocusCues)
        {
            using var cue = new Pen(BackColor, 2 * scale);
            using var ring = DesktopShapes.Rounded(RectangleF.Inflate(track, 2 * scale, 2 * scale), height + 4 * scale);
            e.Graphics.DrawPath(cue, ring);
        }
    }
}
