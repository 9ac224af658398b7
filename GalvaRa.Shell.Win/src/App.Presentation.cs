/*
 * Draws a thin, custom-painted progress bar. When animation is on, the drawn fill eases toward the
 * set value, and a warning colour fades into the leading end of the fill while the bar is marked
 * stalled. The Value and Stalled setters record the new target and call Wake. Wake starts a
 * roughly 15 ms timer only while the control is visible and animating. Each Tick moves the drawn
 * fraction toward the value, repaints, and stops the timer once both the fill and the 250 ms
 * warning fade have settled.
 */
using System.Diagnostics;

namespace GalvaRa.Shell.Win;

internal sealed class AntProgressBar : Control
{
    /// <summary>
    /// Length of the warning band in 96-DPI pixels; OnPaint multiplies it by the DPI scale.
    /// </summary>
    private const float WarnLength = 24;
    private readonly bool _animate;
    private readonly System.Drawing.Color _track;
    private readonly System.Drawing.Color _fill;
    private readonly System.Drawing.Color _warn;
    private double _value;
    /// <summary>
    /// Fraction actually drawn. It trails _value only on increases, and only when animating.
    /// </summary>
    private double _shown;
    /// <summary>
    /// Warning blend captured at the last stall flip, so a reversal mid-fade continues from the
    /// current blend instead of jumping.
    /// </summary>
    private double _warnFrom;
    /// <summary>
    /// Zero means no previous tick, so the next tick uses a zero time step.
    /// </summary>
    private long _last;
    /// <summary>
    /// Zero means Stalled has never changed, and WarnAmount then returns its target with no fade.
    /// </summary>
    private long _stallChanged;
    private bool _stalled;
    private readonly System.Windows.Forms.Timer _timer = new() { Interval = 15 };

    internal AntProgressBar(bool animate, System.Drawing.Color track, System.Drawing.Color fill, System.Drawing.Color warn)
    {
        _animate = animate;
        _track = track;
        _fill = fill;
        _warn = warn;
        SetStyle(
            ControlStyles.UserPaint
            | ControlStyles.ResizeRedraw
            | ControlStyles.SupportsTransparentBackColor
            | ControlStyles.AllPaintingInWmPaint
            | ControlStyles.OptimizedDoubleBuffer,
            true);
        AccessibleRole = AccessibleRole.ProgressBar;
        AccessibleName = "İndirme";
        TabStop = false;
        _timer.Tick += (_, _) => Tick();
    }

    internal double Value
    {
        get => _value;
        set
        {
            _value = Math.Clamp(value, 0, 1);
            AccessibleDescription = $"%{(int)Math.Round(_value * 100)}";
            // Decreases snap at once, and only increases animate. For example, with 0.6 shown and
            // Value set to 0.3, the bar draws 0.3 immediately.
            if (!_animate || _value < _shown)
            {
                _shown = _value;
            }
            Wake();
            Invalidate();
        }
    }

    internal bool Stalled
    {
        get => _stalled;
        set
        {
            if (_stalled == value)
            {
                return;
            }

            var now = Stopwatch.GetTimestamp();
            // Evaluated before _stalled flips, so it captures the blend toward the old target.
            _warnFrom = WarnAmount(now);
            _stalled = value;
            _stallChanged = now;
            Wake();
            Invalidate();
        }
    }

    private double WarnAmount(long now)
    {
        var target = _stalled ? 1d : 0d;
        if (!_animate || _stallChanged == 0)
        {
            return target;
        }

        return _warnFrom + (target - _warnFrom) * OverlayMotion.Transform.Ease(OverlayMotion.Progress(_stallChanged, now, 250));
    }

    private void Wake()
    {
        if (!_animate || !Visible || _timer.Enabled)
        {
            return;
        }

        // Cleared so the first tick after a restart does not count the idle gap as elapsed time.
        _last = 0;
        _timer.Start();
    }

    protected override void OnVisibleChanged(EventArgs e)
    {
        base.OnVisibleChanged(e);
        _last = 0;
        if (Visible && _animate)
        {
            _timer.Start();
        }
        else
        {
            _timer.Stop();
        }
    }

    private void Tick()
    {
        var now = Stopwatch.GetTimestamp();
        // The step is capped at 100 ms so a delayed tick cannot leap the fill forward.
        var delta = _last == 0 ? 0d : Math.Min(100, Stopwatch.GetElapsedTime(_last, now).TotalMilliseconds);
        _last = now;
        if (_shown < _value)
        {
            _shown += (_value - _shown) * OverlayMotion.Follow(delta, 60);
            // Snaps the last tiny remainder so the approach actually ends and the timer can stop.
            if (_value - _shown < 0.0005)
            {
                _shown = _value;
            }
        }
        // Stops only when the fill has caught up and any stall fade has run its 250 ms.
        var settled = _shown >= _value && (_stallChanged == 0 || OverlayMotion.Progress(_stallChanged, now, 250) >= 1);
        Invalidate();
        if (settled)
        {
            _timer.Stop();
        }
    }

    protected override void OnPaint(PaintEventArgs e)
    {
        base.OnPaint(e);
        var g = e.Graphics;
        g.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;
        var scale = DeviceDpi / 96f;
        var width = Width;
        // Bar thickness is 2 px at 96 DPI or below, otherwise at least 3. At 144 DPI it is
        // round(3) = 3 px; at 192 DPI it is 4 px.
        var height = scale <= 1 ? 2f : Math.Max(3, MathF.Round(2 * scale));
        var y = MathF.Round((Height - height) / 2);
        using (var track = OverlayNote.Rounded(new RectangleF(0, y, width - 1, height), height / 2))
        using (var trackBrush = new SolidBrush(_track))
        {
            g.FillPath(trackBrush, track);
        }
        var filled = (float)(width * _shown);
        // No fill is drawn until it is wider than the bar is thick, so the rounded ends have room.
        if (filled <= height)
        {
            return;
        }
        var path = OverlayNote.Rounded(new RectangleF(0, y, filled, height), height / 2);
        try
        {
            using (var brush = new SolidBrush(_fill))
            {
                g.FillPath(brush, path);
            }
            var warn = WarnAmount(Stopwatch.GetTimestamp());
            if (warn <= 0.01)
            {
                return;
            }
            // The band covers the final WarnLength × scale pixels of the fill. Clipping to the
            // fill path keeps its rounded end.
            var warnStart = Math.Max(0, filled - WarnLength * scale);
            using var warnBrush = new SolidBrush(Mix(_fill, _warn, warn));
            g.SetClip(path);
            g.FillRectangle(warnBrush, warnStart, y, filled - warnStart, height);
            g.ResetClip();
        }
        finally
        {
            path?.Dispose();
        }
    }

    private static System.Drawing.Color Mix(System.Drawing.Color from, System.Drawing.Color to, double amount)
    {
        // Only RGB is interpolated, and the result is always fully opaque.
        var a = Math.Clamp(amount, 0d, 1d);
        return System.Drawing.Color.FromArgb(
            255,
            (int)Math.Round(from.R + (to.R - from.R) * a),
            (int)Math.Round(from.G + (to.G - from.G) * a),
            (int)Math.Round(from.B + (to.B - from.B) * a));
    }

    protected override void Dispose(bool disposing)
    {
        if (disposing)
        {
            _timer.Stop();
            _timer.Dispose();
        }
        base.Dispose(disposing);
    }
}
