using System.Diagnostics;
using System.Drawing;
using System.Windows.Forms;

namespace GalvaRa.Shell.Win;

/// <summary>
/// A text change on a painted control as a cross-fade: after an optional delay the old text fades
/// out over 83 ms, then the new one fades in over 167 ms. Text has no alpha in GDI, so the owner
/// draws each run blended toward its ground (Toward).
/// </summary>
internal sealed class DesktopTextFade : IDisposable
{
    private const double OutMs = 83, InMs = 167;
    private readonly Control _owner;
    private readonly System.Windows.Forms.Timer _timer = new() { Interval = 15 };
    private string? _from;
    private long _changedAt;
    private double _delayMs;

    internal DesktopTextFade(Control owner)
    {
        _owner = owner;
        _timer.Tick += (_, _) =>
        {
            if (Elapsed() >= OutMs + InMs) { _timer.Stop(); _from = null; }
            if (!_owner.IsDisposed) _owner.Invalidate();
        };
    }

    /// <summary>Starts a fade from one text to another; without motion, or on a control not yet
    /// shown, the new text stands at once.</summary>
    internal void Change(string from, string to, double delayMs = 0d)
    {
        if (from == to) return;
        if (!OverlayMotion.AnimationsEnabled || !_owner.IsHandleCreated || !_owner.Visible)
        {
            _timer.Stop();
            _from = null;
            return;
        }
        _from = from;
        _delayMs = Math.Max(0, delayMs);
        _changedAt = Stopwatch.GetTimestamp();
        _timer.Start();
    }

    /// <summary>The old text (null when none is fading) with its alpha, and the new text's alpha.</summary>
    internal (string? From, double FromAlpha, double ToAlpha) Now()
    {
        if (_from is null) return (null, 0, 1);
        double ms = Elapsed();
        if (ms >= OutMs + InMs) return (null, 0, 1);
        return (_from, 1 - OverlayMotion.Exit.Ease(ms / OutMs), OverlayMotion.Enter.Ease((ms - OutMs) / InMs));
    }

    /// <summary>The colour at alpha over the ground, opaque.</summary>
    internal static Color Toward(Color ground, Color color, double alpha)
    {
        double a = Math.Clamp(alpha, 0, 1);
        return Color.FromArgb(255,
            (int)Math.Round(ground.R + (color.R - ground.R) * a),
            (int)Math.Round(ground.G + (color.G - ground.G) * a),
            (int)Math.Round(ground.B + (color.B - ground.B) * a));
    }

    private double Elapsed() => Math.Max(0, Stopwatch.GetElapsedTime(_changedAt).TotalMilliseconds - _delayMs);

    public void Dispose() => _timer.Dispose();
}
