/*
 * Measures what happens to a window during the first ObservationMs after its first show and
 * reports it once. Only the first Begin counts: it stores the initial bounds, a screen index
 * clamped to zero or above, a fixed label for the page key, and the start position. BoundsChanged
 * and DpiChanged record changes only within the observation window, while Painted keeps the first
 * paint time at any point before completion. Complete builds the payload a single time, either
 * after the window elapses or when the caller ends observation. Publish sends that payload to the
 * shared Sink and swallows non-critical sink errors.
 */
using System;

namespace GalvaRa.Shell.Win;

// Pencerenin ilk gösteriminde konum, boyut, DPI ve ilk boyama ölçülür.
internal sealed class WindowFirstVisibilityMeter
{
    /// <summary>
    /// Static, so every meter publishes to the same sink.
    /// </summary>
    internal static Action<string, object?>? Sink { get; set; }
    internal bool Started => _started;

    internal const int ObservationMs = 2000;

    private System.Drawing.Rectangle _initial;
    private int _screen;
    private int _x;
    private int _y;
    private int _width;
    private int _height;
    private bool _started;
    private bool _completed;
    private bool _dpi;
    private double? _paintMs;
    /// <summary>
    /// Page keys that are not in the switch below also map to this default.
    /// </summary>
    private string _page = "diger";
    private string _position = "Manual";
    private string _path = "yok";

    internal void Begin(
        string page,
        System.Windows.Forms.FormStartPosition position,
        int screen,
        System.Drawing.Rectangle bounds)
    {
        // Yalnız ilk gösterimi sayıyoruz; sonradan gelenler sayacı ele geçirmesin.
        if (_started)
        {
            return;
        }

        _started = true;
        _initial = bounds;
        // A negative screen index is reported as 0.
        _screen = Math.Max(0, screen);
        _page = page switch
        {
            "home" => "dikte",
            "recent" => "onceki",
            "terms" => "kelimelerim",
            "settings" => "ayarlar",
            "help" => "yardim",
            "stats" => "istatistik",
            "records" => "kayitlar",
            _ => "diger",
        };
        _position = position == System.Windows.Forms.FormStartPosition.CenterScreen
            ? "CenterScreen"
            : "Manual";
    }

    internal void BoundsChanged(
        System.Drawing.Rectangle bounds,
        string path,
        double elapsedMs)
    {
        if (!Observing(elapsedMs) || bounds == _initial)
        {
            return;
        }

        // Each axis keeps the largest absolute deviation from the initial bounds, not the net
        // change. Example: X starts at 100, moves to 140, then to 90, giving x = 40.
        _x = Math.Max(_x, Math.Abs(bounds.X - _initial.X));
        _y = Math.Max(_y, Math.Abs(bounds.Y - _initial.Y));
        _width = Math.Max(_width, Math.Abs(bounds.Width - _initial.Width));
        _height = Math.Max(_height, Math.Abs(bounds.Height - _initial.Height));
        var moved = path switch
        {
            "dpi" => "dpi",
            "erisim_duzelt" => "erisim_duzelt",
            _ => "winforms_bounds",
        };
        // The first change sets the label, and a repeat of the same label keeps it. A different
        // label turns the value into "coklu", for example dpi followed by erisim_duzelt.
        // Unrecognised path names count as winforms_bounds.
        _path = _path is "yok" || _path == moved
            ? moved
            : "coklu";
    }

    internal void DpiChanged(double elapsedMs)
    {
        if (Observing(elapsedMs))
        {
            _dpi = true;
        }
    }

    internal void Painted(double elapsedMs)
    {
        // The negated comparison also rejects NaN. Unlike Observing, this has no upper limit of
        // ObservationMs.
        if (!_started || _completed || !(elapsedMs >= 0))
        {
            return;
        }

        // Only the first paint is kept, rounded to 0.1 ms.
        _paintMs ??= Math.Round(elapsedMs, 1);
    }

    private bool Observing(double elapsedMs) =>
        _started && !_completed && elapsedMs >= 0 && elapsedMs <= ObservationMs;

    internal object? Complete(double elapsedMs, bool observationEnded = false)
    {
        // Before ObservationMs this returns null unless observationEnded is set. Once the payload
        // has been returned, every later call returns null and observation stops.
        if (!_started || _completed
            || (!observationEnded && elapsedMs < ObservationMs))
        {
            return null;
        }

        _completed = true;
        return new
        {
            page = _page,
            position = _position,
            screen = _screen,
            moved = _x != 0 || _y != 0 || _width != 0 || _height != 0,
            x = _x,
            y = _y,
            width = _width,
            height = _height,
            path = _path,
            dpi = _dpi,
            paintMs = _paintMs,
        };
    }

    internal void Publish(double elapsedMs, bool observationEnded = false)
    {
        var payload = Complete(elapsedMs, observationEnded);
        if (payload is null)
        {
            return;
        }

        try
        {
            Sink?.Invoke("pencere_ilk", payload);
        }
        catch (Exception e) when (!AudioEndpointExceptionPolicy.IsCritical(e))
        {
        }
    }
}
