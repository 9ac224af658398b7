/*
 * Paints an animated status mark made of a pixel sprite body and two drawn antennae. In the Busy
 * state it adds a page with ruled lines, and in the Listening state it adds shrinking arcs and a
 * glow. Setting Kind records the outgoing state, frame and writing position, restarts the state
 * clock and reschedules a WinForms timer. Each Tick may feed a live voice reading into Hear,
 * advances the Ready probe, invalidates when the picture can differ and reschedules. OnPaint calls
 * Render, which draws the page, then the far antenna, the body, the near antenna, and last the
 * waves and glow. Compact sizes skip all of this and stamp one still picture.
 */
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.Linq;
using System.Windows.Forms;
using GalvaRa.Text;

namespace GalvaRa.Shell.Win;

internal sealed class DesktopStatusMark : Control
{
    /// <summary>
    /// One 83 ms span reused in several places: how long the old frame holds at the start of a
    /// change, the timer period in Off, the rise time of the glow, the fade of a page that leaves
    /// in place, and the fade of the lines at the end of the last writing step.
    /// </summary>
    private const double PageOut = 83;
    // The ready probe turns the near antenna for 220 ms, every 4-6 s.
    private const double ProbeLength = 220;
    /// <summary>
    /// Radius of the round antenna tip in sprite units, multiplied by the pose scale when drawn;
    /// thin antennae get a 2x2 square instead.
    /// </summary>
    private const float ClubRadius = 1.35f * 2f;
    /// <summary>
    /// Radius of the glow dot drawn over each antenna tip in Listening, also multiplied by the pose
    /// scale.
    /// </summary>
    private const float GlowRadius = 1.3f * 2f;
    /// <summary>
    /// Each arc lives 600 ms from its birth time, and its radius shrinks from the measured outer
    /// radius toward the box's floor radius.
    /// </summary>
    private const double WaveLife = 600;
    /// <summary>
    /// The first three are the minimum gaps between arc births for an onset, for speech and for
    /// silence. EntryWave is the length of a state-change blend. WordGap is the minimum spacing
    /// between two head dips.
    /// </summary>
    private const double SyllableGap = 333, SpeakingGap = 667, SilentGap = 1600, EntryWave = 167, WordGap = 667;
    /// <summary>
    /// GDI+ measures arc angles clockwise with y pointing down, so -65° sweeping 70° runs from
    /// up-right to just below the right horizontal.
    /// </summary>
    private const float WaveStart = -65f;
    private const float WaveSweep = 70f;

    /// <summary>
    /// Ordered from smallest to largest, because Pick keeps the last box that fits. Line is the
    /// stroke thickness in pixels, and a thickness of 1 also selects thin antennae.
    /// </summary>
    private static readonly SpriteBox[] Boxes = [new(44, 34, 1), new(55, 43, 2), new(66, 51, 2)];
    /// <summary>
    /// Also ascending, because Render keeps the last compact size that fits.
    /// </summary>
    private static readonly Size[] CompactBoxes = [new(20, 20), new(25, 25), new(30, 30)];
    /// <summary>
    /// Played once before the writing loop starts; with Full 0 and Pen 0, DrawLines hides both
    /// lines.
    /// </summary>
    private static readonly WriteStep Reach = new("yaziyor-0", 83, 0, 0);
    /// <summary>
    /// Full counts the lines already complete, and Pen names the line currently growing to the pen
    /// x (0 for none). The steps add up to 83+50+133+133+133+83+50+133+133+250 = 1181 ms.
    /// </summary>
    private static readonly WriteStep[] Writing =
    [
        new("yaziyor-satir1-bas3-0", 83, 0, 1),
        new("yaziyor-satir1-0", 50, 0, 1),
        new("yaziyor-satir1-1", 133, 0, 1),
        new("yaziyor-satir1-2", 133, 0, 1),
        new("yaziyor-kalk-0", 133, 1, 0),
        new("yaziyor-satir2-bas3-0", 83, 1, 2),
        new("yaziyor-satir2-0", 50, 1, 2),
        new("yaziyor-satir2-1", 133, 1, 2),
        new("yaziyor-satir2-2", 133, 1, 2),
        new("yaziyor-kalk-0", 250, 2, 0)
    ];
    /// <summary>
    /// 1181 ms; StepAt takes the time after Reach modulo this value.
    /// </summary>
    private static readonly int WritingLoop = Writing.Sum(step => step.Ms);
    /// <summary>
    /// Caches, per box width, the lowest row holding an opaque pixel in the dark ready sprite. It
    /// is shared by all instances, and the concurrent dictionary allows lookups from any thread.
    /// </summary>
    private static readonly ConcurrentDictionary<int, int> ReadyFeet = new();

    /// <summary>
    /// Kept in a field so that Follow can unsubscribe the same delegate instance it subscribed.
    /// </summary>
    private readonly EventHandler _formResized;
    private readonly System.Windows.Forms.Timer _timer = new();
    private DesktopStatusKind _kind;
    /// <summary>
    /// The state before the current one; together with _entered and _moved, it defines the running
    /// change.
    /// </summary>
    private DesktopStatusKind _from;
    private long _entered = Stopwatch.GetTimestamp();
    /// <summary>
    /// Motion setting captured when the state was entered and fixed for that state. FrameAt and
    /// Render additionally require Moving to still be true.
    /// </summary>
    private bool _moved;
    /// <summary>
    /// Last frame chosen by Render; it stays null until the first non-compact paint.
    /// </summary>
    private string? _shown;
    // The frame shown when the state changed, and the writing clock at which
    // a moving Busy state was left (negative when it was not).
    private string _fromFrame = "uyuyor-1";
    private double _leftWriting = -1;
    private DesktopStatusLeave _left;
    private Form? _form;
    /// <summary>
    /// Time of the next probe, measured on the Since clock; double.MaxValue disables probing.
    /// </summary>
    private double _probeAt = double.MaxValue;

    /// <summary>
    /// Listening state, reset whenever Listening is entered. _heard turns true at the first
    /// reading, which switches DrawWaves from idle arcs to heard arcs.
    /// </summary>
    private bool _heard;
    private bool _speaking;
    /// <summary>
    /// Timestamp of the last live reading applied by Tick; 0 means none has arrived yet.
    /// </summary>
    private long _heardAt;
    private double _body;
    private double _glow;
    /// <summary>
    /// Since-time of the last onset; it drives the 220 ms antenna perk in Render.
    /// </summary>
    private double _onset = double.NegativeInfinity;
    /// <summary>
    /// Two arc slots, older and newer, each with a birth time, a strength and a cached outer
    /// radius. NaN means the radius has not been measured yet.
    /// </summary>
    private double _olderArc = double.NegativeInfinity;
    private double _newerArc = double.NegativeInfinity;
    private double _olderStrength;
    private double _newerStrength = 1;
    private float _olderOuter = float.NaN;
    private float _newerOuter = float.NaN;
    /// <summary>
    /// Since-time of the last head dip; FrameAt shows the dip frames for EntryWave ms after it.
    /// </summary>
    private double _dipAt = double.NegativeInfinity;

    /// <summary>
    /// Double-buffered user painting that cannot take focus. AutoSize makes layout size the control
    /// through GetPreferredSize.
    /// </summary>
    public DesktopStatusMark()
    {
        SetStyle(ControlStyles.UserPaint | ControlStyles.ResizeRedraw | ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true);
        SetStyle(ControlStyles.Selectable, false);
        AutoSize = true;
        _timer.Tick += (_, _) => Tick();
        // A form resize can minimize or restore the window, which changes OnScreen, so it
        // reschedules.
        _formResized = (_, _) => Schedule();
    }

    /// <summary>
    /// Decides how the page leaves Busy. Kind reads it only at the moment it changes, so it must be
    /// set before Kind.
    /// </summary>
    internal DesktopStatusLeave Leave { get; set; }

    /// <summary>
    /// Null follows OverlayMotion.AnimationsEnabled; true or false overrides it for this control.
    /// </summary>
    internal bool? Motion { get; set; }

    /// <summary>
    /// Counts calls to OnPaint.
    /// </summary>
    internal int Frames { get; private set; }

    /// <summary>
    /// Given in logical units and scaled to device units by GetPreferredSize. A width below AntBox
    /// switches to compact drawing.
    /// </summary>
    internal Size LogicalSize { get; set; } = DesktopStatusLayout.AntBox;

    internal string? ShownFrame => _shown;

    public override Size GetPreferredSize(Size proposedSize) =>
        new(LogicalToDeviceUnits(LogicalSize.Width), LogicalToDeviceUnits(LogicalSize.Height));

    private bool Compact => LogicalSize.Width < DesktopStatusLayout.AntBox.Width;

    private bool Moving => Motion ?? OverlayMotion.AnimationsEnabled;

    private double Since => Stopwatch.GetElapsedTime(_entered).TotalMilliseconds;

    /// <summary>
    /// False when the control is hidden or has no handle, when it sits in no form, or when that
    /// form is hidden or minimized.
    /// </summary>
    private bool OnScreen
    {
        get
        {
            if (!Visible || !IsHandleCreated) return false;
            Form? form = FindForm();
            return form is not null && form.Visible && form.WindowState != FormWindowState.Minimized;
        }
    }

    /// <summary>
    /// True only during the first span ms of a change that was entered with motion on; a change
    /// made without motion never blends.
    /// </summary>
    private bool Changing(double since, double span) => _moved && _from != _kind && since < span;

    internal DesktopStatusKind Kind
    {
        get => _kind;
        set
        {
            // Setting the same kind keeps the clock running, so repeating a state does not restart
            // its animation.
            if (_kind == value) return;
            double since = Since;
            // Read before _kind is replaced. Before the first paint _shown is null, so the still
            // pose of the old state is used.
            _fromFrame = _shown ?? PoseFrame(_kind, 0, false);
            // Saves where in the writing loop the page was, so DrawPaper can freeze those lines
            // while they fade out. It is -1 unless the old state was an animated Busy.
            _leftWriting = _kind == DesktopStatusKind.Busy && _moved ? WritingClock(since) : -1;
            _left = Leave;
            _from = _kind;
            _kind = value;
            _entered = Stopwatch.GetTimestamp();
            _moved = Moving;
            // The first probe comes 4–6 s after entering Ready; compact marks never probe.
            _probeAt = value == DesktopStatusKind.Ready && !Compact ? NextProbe(0) : double.MaxValue;
            // Entering Listening clears every voice value and both arcs, so nothing from an
            // earlier session carries over.
            if (value == DesktopStatusKind.Listening)
            {
                _heard = _speaking = false;
                _heardAt = 0;
                _body = _glow = 0;
                _onset = _olderArc = _newerArc = _dipAt = double.NegativeInfinity;
                _olderOuter = _newerOuter = float.NaN;
            }

            Schedule();
            Invalidate();
        }
    }

    /// <summary>
    /// Ignored outside Listening. An onset restarts the perk, and it also starts a head dip when
    /// the last dip was at least 667 ms ago and no entry blend is running. An arc is born when the
    /// newest arc is older than the gap for this reading: an onset 400 ms after the last arc passes
    /// the 333 ms gap, while speech at that age does not pass 667.
    /// </summary>
    internal void Hear(double body, bool speaking, bool onset, double elapsedMs)
    {
        if (_kind != DesktopStatusKind.Listening) return;
        double since = Since;
        _heard = true;
        _speaking = speaking;
        _body = Math.Clamp(body, 0.0, 1.0);
        if (onset) _onset = since;
        if (onset && since - _dipAt >= WordGap && !Changing(since, EntryWave)) _dipAt = since;

        double strength = onset ? 1 : speaking ? 0.5 : 0.35;
        double gap = onset ? SyllableGap : speaking ? SpeakingGap : SilentGap;
        if (since - _newerArc >= gap) Born(since, strength);

        // The glow target is zero up to a body of 0.45, then rises linearly to 0.45 at a body of
        // 0.85. For example, a body of 0.65 gives (0.2/0.4)*0.45 = 0.225.
        double target = _body > 0.45 ? Math.Min(1.0, (_body - 0.45) / 0.4) * 0.45 : 0;
        // Each reading moves the glow the fraction elapsed/span of the remaining distance, capped
        // at the whole distance. Rising uses 83 ms and falling uses 333 ms, so 15 ms of rise
        // covers about 18%.
        double step = Math.Min(1.0, Math.Max(0.0, elapsedMs) / (target > _glow ? PageOut : SyllableGap));
        _glow += (target - _glow) * step;
    }

    /// <summary>
    /// Shifts the newer arc into the older slot and drops the previous older arc, so at most two
    /// arcs exist. The new arc's NaN radius makes DrawWaves measure room on its first draw.
    /// </summary>
    private void Born(double at, double strength)
    {
        _olderArc = _newerArc;
        _olderStrength = _newerStrength;
        _olderOuter = _newerOuter;
        _newerArc = at;
        _newerStrength = strength;
        _newerOuter = float.NaN;
    }

    /// <summary>
    /// Random.Next(2001) yields 0..2000, so the probe comes 4000–6000 ms after now.
    /// </summary>
    private static double NextProbe(double now) => now + 4000 + Random.Shared.Next(2001);

    /// <summary>
    /// Time into the writing animation. Entering Busy from another state with motion spends the
    /// first 167 ms on the blend, so writing starts after it: since = 300 gives 133.
    /// </summary>
    private double WritingClock(double since)
    {
        if (_from == DesktopStatusKind.Busy || !_moved) return since;
        return Math.Max(0, since - EntryWave);
    }

    /// <summary>
    /// Ticks come every 15 ms during the first 250 ms of a change and throughout Listening, every
    /// 33 ms while writing and every 83 ms while breathing. In Ready the timer waits once until the
    /// probe is due, then ticks every 15 ms through it. Alert gives 0 and stops the timer.
    /// </summary>
    private void Schedule()
    {
        if (IsDisposed || Compact || !_moved || !OnScreen)
        {
            _timer.Stop();
            return;
        }

        double since = Since;
        double interval = Changing(since, 250)
            ? 15
            : _kind switch
            {
                DesktopStatusKind.Listening => 15,
                DesktopStatusKind.Busy => 33,
                DesktopStatusKind.Off => PageOut,
                DesktopStatusKind.Ready => since >= _probeAt ? 15 : _probeAt - since,
                _ => 0
            };
        if (interval <= 0)
        {
            _timer.Stop();
            return;
        }

        // A wait until the probe can be fractional or long, so it is clamped to 15..int.MaxValue
        // before the cast.
        _timer.Interval = (int)Math.Clamp(interval, 15, int.MaxValue);
        _timer.Start();
    }

    private void Tick()
    {
        if (!OnScreen)
        {
            _timer.Stop();
            return;
        }

        // Readings only flow while the timer runs, which requires motion and an on-screen,
        // non-compact control.
        if (_kind == DesktopStatusKind.Listening && LiveVoice.TryRead(250, out VoiceReading reading))
        {
            long now = Stopwatch.GetTimestamp();
            // Elapsed time since the previous applied reading, with 15 ms assumed for the first
            // one; Hear uses it to step the glow.
            double elapsed = _heardAt == 0 ? 15 : Stopwatch.GetElapsedTime(_heardAt, now).TotalMilliseconds;
            _heardAt = now;
            // The speaking threshold is 0.5 and the onset threshold is 0.3.
            Hear(reading.Body, reading.Speaking >= 0.5, reading.Onset >= 0.3, elapsed);
        }

        double since = Since;
        // Once the probe's 220 ms are over, the next probe is drawn 4–6 s from now.
        if (_kind == DesktopStatusKind.Ready && since >= _probeAt + ProbeLength) _probeAt = NextProbe(since);
        // Off without a blend repaints only when the breathing frame changes; every other case
        // repaints on every tick.
        if (_kind != DesktopStatusKind.Off || Changing(since, EntryWave) || FrameAt(since) != _shown) Invalidate();
        Schedule();
    }

    /// <summary>
    /// OnScreen needs a handle, so the form hook and the first schedule wait for it.
    /// </summary>
    protected override void OnHandleCreated(EventArgs e)
    {
        base.OnHandleCreated(e);
        Follow(FindForm());
        Schedule();
    }

    /// <summary>
    /// A new parent can put the control in a different form, so the Resize hook moves with it.
    /// </summary>
    protected override void OnParentChanged(EventArgs e)
    {
        base.OnParentChanged(e);
        Follow(FindForm());
    }

    protected override void OnVisibleChanged(EventArgs e)
    {
        base.OnVisibleChanged(e);
        Schedule();
    }

    /// <summary>
    /// Moves the Resize subscription from the old form to the new one. The same form does nothing,
    /// and null only unhooks.
    /// </summary>
    private void Follow(Form? form)
    {
        if (form == _form) return;
        if (_form is not null) _form.Resize -= _formResized;
        _form = form;
        if (form is not null) form.Resize += _formResized;
    }

    protected override void Dispose(bool disposing)
    {
        if (disposing)
        {
            _timer.Dispose();
            // Unhooks from the form so that its Resize event no longer refers to this control.
            Follow(null);
        }

        base.Dispose(disposing);
    }

    protected override void OnPaint(PaintEventArgs e)
    {
        Frames++;
        Render(e.Graphics, Since);
        // A paint while the timer is stopped lets Schedule restart it, for example once the
        // control is shown again.
        if (!_timer.Enabled) Schedule();
    }

    /// <summary>
    /// No entry counts as Written, and a cancel wins over placement. A placement whose status is
    /// neither Placed nor Typed means Clipboard, while a null placement counts as Written.
    /// </summary>
    internal static DesktopStatusLeave LeaveOf(RecentDictationEntry? latest)
    {
        if (latest is null) return DesktopStatusLeave.Written;
        if (latest.Canceled) return DesktopStatusLeave.Canceled;
        return latest.Placement is { Status: not (PlacementStatus.Placed or PlacementStatus.Typed) }
            ? DesktopStatusLeave.Clipboard
            : DesktopStatusLeave.Written;
    }

    /// <summary>
    /// Picks the largest box whose size minus 2 fits, or the smallest box when none fits. For
    /// 60x50, the 44x34 and 55x43 boxes fit, while 66x51 needs 64x49, so the result is 55x43.
    /// </summary>
    private static SpriteBox Pick(int width, int height)
    {
        SpriteBox picked = Boxes[0];
        foreach (SpriteBox box in Boxes)
        {
            if (box.Width - 2 <= width && box.Height - 2 <= height) picked = box;
        }

        return picked;
    }

    /// <summary>
    /// Floors the offset, so an odd leftover pixel goes right or below, and a sprite larger than
    /// the box gives a negative offset: box 40 with sprite 44 gives -2.
    /// </summary>
    private static int Centre(int box, int sprite) => (int)Math.Floor((box - sprite) / 2d);

    /// <summary>
    /// Returns the control row just below the sprite's lowest opaque pixel, scanning rows
    /// bottom-up. Without the sprite or any opaque pixel, the foot is taken as box height minus 2.
    /// </summary>
    internal static int FootRow(int width, int height)
    {
        SpriteBox box = Pick(width, height);
        int foot = ReadyFeet.GetOrAdd(box.Width, _ =>
        {
            Bitmap? ready = BrandPixels.Shared("durum-hazir-0-koyu-" + box.Name);
            if (ready is null) return box.Height - 2;
            for (int y = ready.Height - 1; y >= 0; y--)
            {
                for (int x = 0; x < ready.Width; x++)
                {
                    if (ready.GetPixel(x, y).A > 0) return y;
                }
            }

            return box.Height - 2;
        });
        return Centre(height, box.Height) + foot + 1;
    }

    private string FrameAt(double since)
    {
        // A change shows the old frame for 83 ms, then the pair's transition frame, or the new
        // still pose when the pair has none.
        if (Changing(since, EntryWave))
        {
            if (since < PageOut) return _fromFrame;
            return Between(_from, _kind) ?? PoseFrame(_kind, 0, false);
        }

        // A head dip lasts 167 ms. Its middle half, from 41.75 to 125.25 ms, uses the deeper
        // frame, and the ends use the in-between frame.
        if (_kind == DesktopStatusKind.Listening && _moved && Moving && since >= _dipAt && since - _dipAt < EntryWave)
        {
            double dip = since - _dipAt;
            return dip >= 41.75 && dip < 125.25 ? "dinliyor-bas-0" : "dinliyor-ara-0";
        }

        // Busy uses the writing clock, so the loop starts after the entry blend.
        return PoseFrame(_kind, _kind == DesktopStatusKind.Busy ? WritingClock(since) : since, _moved);
    }

    private static string PoseFrame(DesktopStatusKind kind, double t, bool moving)
    {
        switch (kind)
        {
            case DesktopStatusKind.Off:
                if (!moving) return "uyuyor-1";
                // Breathing cycles every 3200 ms as frame 0, 1, 2, 1. For example, t = 5000 leaves
                // 1800, which gives uyuyor-2.
                double breath = t % 3200;
                return breath < 1250 ? "uyuyor-0" : breath < 1600 ? "uyuyor-1" : breath < 2850 ? "uyuyor-2" : "uyuyor-1";
            case DesktopStatusKind.Listening:
                return "dinliyor-0";
            case DesktopStatusKind.Busy:
                // A still Busy shows the frame of the last full-page step.
                return moving ? StepAt(t).Step.Frame : "yaziyor-satir2-2";
            case DesktopStatusKind.Alert:
                return "uyari-0";
            default:
                return "hazir-0";
        }
    }

    private static string? Between(DesktopStatusKind from, DesktopStatusKind to)
    {
        // Alert is checked first, so Off with Alert uses the Alert transition. Pairs not listed
        // return null.
        if (from == DesktopStatusKind.Alert || to == DesktopStatusKind.Alert) return "gecis-hazir-uyari-0";
        if (from == DesktopStatusKind.Off || to == DesktopStatusKind.Off) return "gecis-uyuyor-hazir-0";
        return (from, to) switch
        {
            (DesktopStatusKind.Ready, DesktopStatusKind.Listening) or (DesktopStatusKind.Listening, DesktopStatusKind.Ready) => "gecis-hazir-dinliyor-0",
            (DesktopStatusKind.Listening, DesktopStatusKind.Busy) or (DesktopStatusKind.Busy, DesktopStatusKind.Listening) => "gecis-dinliyor-yaziyor-0",
            (DesktopStatusKind.Ready, DesktopStatusKind.Busy) or (DesktopStatusKind.Busy, DesktopStatusKind.Ready) => "gecis-yaziyor-hazir-0",
            _ => null
        };
    }

    private static (WriteStep Step, double Progress) StepAt(double t)
    {
        // Reach plays once, then the loop repeats. For t = 1300, (1300-83) % 1181 = 36 falls in
        // the first step, with progress 36/83.
        if (t < Reach.Ms) return (Reach, t / Reach.Ms);
        double left = (t - Reach.Ms) % WritingLoop;
        foreach (WriteStep step in Writing)
        {
            if (left < step.Ms) return (step, left / step.Ms);
            left -= step.Ms;
        }

        return (Writing[^1], 1);
    }

    /// <summary>
    /// Elbow and tip offsets from each antenna root, in sprite units before scaling and rotation;
    /// negative y points up.
    /// </summary>
    private static Feelers ShapeOf(DesktopStatusKind kind) => kind switch
    {
        DesktopStatusKind.Off => new(new PointF(6f, 4f), new PointF(12f, 10f), new PointF(5f, 4f), new PointF(10f, 11f)),
        DesktopStatusKind.Alert => new(new PointF(3f, -8f), new PointF(8f, -15f), new PointF(0f, -8f), new PointF(4f, -16f)),
        DesktopStatusKind.Listening => new(new PointF(5f, -6f), new PointF(12f, -5f), new PointF(3f, -8f), new PointF(7f, -14f)),
        DesktopStatusKind.Busy => new(new PointF(4f, -6f), new PointF(9f, -5f), new PointF(4f, -7f), new PointF(9f, -8f)),
        _ => new(new PointF(4f, -7f), new PointF(12f, -5f), new PointF(4f, -8f), new PointF(10f, -8f))
    };

    /// <summary>
    /// Near and far antenna colours per theme. Off and Alert have their own colours, and all other
    /// kinds share one pair.
    /// </summary>
    private static (Color Near, Color Far) FeelerInk(DesktopStatusKind kind, bool paper) => kind switch
    {
        DesktopStatusKind.Off => paper ? (Rgb(0x6B5244), Rgb(0xA89282)) : (Rgb(0x7E6858), Rgb(0x6A574A)),
        DesktopStatusKind.Alert => paper ? (Rgb(0x6E4A0A), Rgb(0xC49A52)) : (Rgb(0xB07C24), Rgb(0x9C6A1E)),
        _ => paper ? (Rgb(0x6B3A1C), Rgb(0x7A3F1E)) : (Rgb(0xB9693A), Rgb(0xA85F2F))
    };

    /// <summary>
    /// Color.FromArgb(int) reads alpha from the high byte, which is 0 for 0xRRGGBB, so the alpha is
    /// forced to 255.
    /// </summary>
    private static Color Rgb(int rgb) => Color.FromArgb(255, Color.FromArgb(rgb));

    /// <summary>
    /// Interpolates each channel linearly; the result is opaque because alpha is not passed.
    /// </summary>
    private static Color Blend(Color a, Color b, float k) => Color.FromArgb(
        (int)Math.Round(a.R + (b.R - a.R) * k),
        (int)Math.Round(a.G + (b.G - a.G) * k),
        (int)Math.Round(a.B + (b.B - a.B) * k));

    internal void Render(Graphics g, double since)
    {
        g.Clear(BackColor);
        // A background brightness of 0.5 or more selects the light paper theme and its inks.
        bool paper = BackColor.GetBrightness() >= 0.5f;
        string theme = paper ? "kagit" : "koyu";
        // Pixel-art settings: no antialiasing, half-pixel offset and nearest-neighbour scaling
        // keep sprites crisp.
        g.SmoothingMode = SmoothingMode.None;
        g.PixelOffsetMode = PixelOffsetMode.Half;
        g.InterpolationMode = InterpolationMode.NearestNeighbor;

        if (Compact)
        {
            Size size = CompactBoxes[0];
            foreach (Size candidate in CompactBoxes)
            {
                if (candidate.Width <= Width && candidate.Height <= Height) size = candidate;
            }

            string mood = _kind switch
            {
                DesktopStatusKind.Off => "uyuyor",
                DesktopStatusKind.Listening => "dinliyor",
                DesktopStatusKind.Busy => "yaziyor",
                DesktopStatusKind.Alert => "uyari",
                _ => "hazir"
            };
            // Falls back to the ready picture of the same size when the mood picture is missing.
            Bitmap? picture = BrandPixels.Shared($"durum-kompakt-{mood}-{theme}-{size.Width}x{size.Height}")
                ?? BrandPixels.Shared($"durum-kompakt-hazir-{theme}-{size.Width}x{size.Height}");
            if (picture is not null) Stamp(g, picture, Centre(Width, size.Width), Centre(Height, size.Height), 1f);
            return;
        }

        SpriteBox box = Pick(Width, Height);
        bool moving = _moved && Moving;
        // The offset is never positive: in a wide control the sprite stays at the left edge, while
        // a narrow control centres it with overhang.
        int ox = Math.Min(0, Centre(Width, box.Width));
        int oy = Centre(Height, box.Height);
        string frame = FrameAt(since);
        // Recorded here so that Tick and the next change of Kind can compare against the frame
        // actually drawn.
        _shown = frame;
        // The page goes first so that the body and antennae draw over it.
        DrawPaper(g, box, theme, paper, since, moving, ox, oy);

        // Entering Alert with motion jolts the sprite 3 px × zoom to the right, eased in over 40
        // ms and out over the next 160 ms.
        if (_kind == DesktopStatusKind.Alert && moving && _from != DesktopStatusKind.Alert && since < 200)
        {
            double jolt = since < 40 ? OverlayMotion.Enter.Ease(since / 40) : 1 - OverlayMotion.Exit.Ease((since - 40) / 160);
            ox += (int)Math.Round(3f * box.Zoom * jolt, MidpointRounding.AwayFromZero);
        }

        var pose = Placement(frame, box);
        Feelers feelers = ShapeOf(_kind);
        (Color Near, Color Far) ink = FeelerInk(_kind, paper);
        // During a blend, antenna shape and colours move from the old state's values toward the
        // new ones.
        if (Changing(since, EntryWave))
        {
            float k = (float)OverlayMotion.Transform.Ease(since / EntryWave);
            feelers = Feelers.Lerp(ShapeOf(_from), feelers, k);
            (Color Near, Color Far) fromInk = FeelerInk(_from, paper);
            ink = (Blend(fromInk.Near, ink.Near, k), Blend(fromInk.Far, ink.Far, k));
        }

        float nearTurn = 0f;
        float farTurn = 0f;
        // A probe turns the near antenna 7°, then 14°, then 7° across 0–50, 50–150 and 150–220 ms.
        if (moving && _kind == DesktopStatusKind.Ready && !Changing(since, EntryWave))
        {
            double probe = since - _probeAt;
            nearTurn = probe < 0 || probe >= ProbeLength ? 0f : probe < 50 ? 7f : probe < 150 ? 14f : 7f;
        }

        // Lift is 4° per unit of body. Perk adds up to 4° (60 ms in, 160 ms out after an onset),
        // and silence adds a ±3° sway with a 1600 ms period. Near adds perk and sway while far
        // subtracts them, so body 0.5 at peak perk while speaking gives near 6° and far -2°.
        if (moving && _kind == DesktopStatusKind.Listening)
        {
            double fromOnset = since - _onset;
            double perk = fromOnset < 0 || fromOnset >= ProbeLength
                ? 0
                : fromOnset < 60 ? OverlayMotion.Enter.Ease(fromOnset / 60) : 1 - OverlayMotion.Exit.Ease((fromOnset - 60) / 160);
            float lift = (float)(4 * _body);
            float spread = (float)(4 * perk);
            float sway = _speaking ? 0f : 3f * (float)Math.Sin(2 * Math.PI * since / SilentGap);
            nearTurn = lift + spread + sway;
            farTurn = lift - spread - sway;
        }

        var nearOrigin = new PointF(ox + pose.Near.X, oy + pose.Near.Y);
        var farOrigin = new PointF(ox + pose.Far.X, oy + pose.Far.Y);
        PointF[] near = Antenna(nearOrigin, feelers.NearElbow, feelers.NearTip, pose.Scale, nearTurn);
        PointF[] far = Antenna(farOrigin, feelers.FarElbow, feelers.FarTip, pose.Scale, farTurn);
        // The far antenna is drawn before the body and the near antenna after it, so the body
        // covers the far root.
        DrawAntenna(g, far, ink.Far, box.Line == 1, pose.Scale);
        Bitmap? body = BrandPixels.Shared($"durum-{frame}-{theme}-{box.Name}")
            ?? BrandPixels.Shared("durum-hazir-0-" + theme + "-" + box.Name);
        if (body is not null) Stamp(g, body, ox, oy, 1f);
        DrawAntenna(g, near, ink.Near, box.Line == 1, pose.Scale);

        // With motion, waves fade in over 167 ms when entering Listening and fade out over 167 ms
        // after leaving it. Without motion they are full in Listening and absent elsewhere.
        double fade = _kind == DesktopStatusKind.Listening
            ? moving && _from != DesktopStatusKind.Listening ? Math.Min(1.0, since / EntryWave) : 1
            : moving && _from == DesktopStatusKind.Listening ? Math.Max(0.0, 1 - since / EntryWave) : 0;
        if (fade <= 0) return;

        // Arcs are centred on the near antenna tip, point 2 of the polyline.
        DrawWaves(g, near[2], box, since, moving, (float)fade, Rgb(paper ? 0xA85F2F : 0xEFA572));
        if (moving && _glow > 0.005)
        {
            Color warm = Rgb(paper ? 0xE5925F : 0xFFD9BC);
            float radius = GlowRadius * pose.Scale;
            using var nearGlow = new SolidBrush(Color.FromArgb((int)Math.Round(255 * _glow * fade), warm));
            // The far glow uses 80% of the near glow's alpha.
            using var farGlow = new SolidBrush(Color.FromArgb((int)Math.Round(255 * _glow * 0.8 * fade), warm));
            g.SmoothingMode = SmoothingMode.AntiAlias;
            g.FillEllipse(farGlow, far[2].X - radius, far[2].Y - radius, 2f * radius, 2f * radius);
            g.FillEllipse(nearGlow, near[2].X - radius, near[2].Y - radius, 2f * radius, 2f * radius);
        }
    }

    /// <summary>
    /// Falls back to the ready pose of the same box when the frame has no pose of its own.
    /// </summary>
    private static DesktopStatusSprites.Pose Placement(string frame, SpriteBox box) =>
        DesktopStatusSprites.Poses.TryGetValue(frame + "-" + box.Name, out var pose)
            ? pose
            : DesktopStatusSprites.Poses["hazir-0-" + box.Name];

    /// <summary>
    /// Busy shows the page at full alpha, and with motion it fades in while rising from 2 px × zoom
    /// below. Leaving Busy freezes the saved lines and fades the page over 250 ms (Written, sliding
    /// right), 167 ms (Clipboard, sliding down) or 83 ms (in place). Any other state draws nothing.
    /// </summary>
    private void DrawPaper(Graphics g, SpriteBox box, string theme, bool paper, double since, bool moving, int ox, int oy)
    {
        double writing;
        float alpha;
        int dx = 0;
        int dy = 0;
        if (_kind == DesktopStatusKind.Busy)
        {
            // Infinity tells DrawLines to draw both lines full, as on a finished page.
            writing = moving ? WritingClock(since) : double.PositiveInfinity;
            alpha = 1f;
            if (moving && _from != DesktopStatusKind.Busy)
            {
                double k = OverlayMotion.Enter.Ease(since / EntryWave);
                alpha = (float)k;
                dy = (int)Math.Round(2f * box.Zoom * (1 - k), MidpointRounding.AwayFromZero);
            }
        }
        else if (moving && _from == DesktopStatusKind.Busy && _leftWriting >= 0)
        {
            double span = _left switch
            {
                DesktopStatusLeave.Written => 250,
                DesktopStatusLeave.Clipboard => EntryWave,
                _ => PageOut
            };
            double k = OverlayMotion.Exit.Ease(since / span);
            writing = _leftWriting;
            alpha = (float)(1 - k);
            if (_left == DesktopStatusLeave.Written) dx = (int)Math.Round(5f * Placement("hazir-0", box).Scale * k);
            if (_left == DesktopStatusLeave.Clipboard) dy = (int)Math.Round(3f * box.Zoom * k, MidpointRounding.AwayFromZero);
        }
        else
        {
            return;
        }

        if (alpha <= 0f) return;
        Bitmap? sheet = BrandPixels.Shared("durum-kagit-" + theme + "-" + box.Name);
        if (sheet is null) return;

        GraphicsState state = g.Save();
        // The clip keeps a 1 px border, so sliding pages never paint the control's outer ring.
        g.SetClip(new Rectangle(1, 1, Width - 2, Height - 2));
        Stamp(g, sheet, ox + dx, oy + dy, alpha);
        DrawLines(g, box, writing, ox + dx, oy + dy, Color.FromArgb((int)(255f * alpha), Rgb(paper ? 0xA85F2F : 0xA4512E)));
        g.Restore(state);
    }

    /// <summary>
    /// Rotates the elbow and tip offsets by the given degrees about the root, clockwise on screen
    /// since y points down, and scales them. It returns root, elbow and tip in that order.
    /// </summary>
    private static PointF[] Antenna(PointF origin, PointF elbow, PointF tip, float scale, float degrees)
    {
        double angle = degrees * Math.PI / 180;
        double cos = Math.Cos(angle);
        double sin = Math.Sin(angle);
        PointF Turn(PointF unit) => new(
            origin.X + (float)((unit.X * cos - unit.Y * sin) * scale),
            origin.Y + (float)((unit.X * sin + unit.Y * cos) * scale));
        return [origin, Turn(elbow), Turn(tip)];
    }

    /// <summary>
    /// Thin antennae get a 1 px stroke with a 2x2 square tip, and others get a 2 px stroke with a
    /// round club.
    /// </summary>
    private static void DrawAntenna(Graphics g, PointF[] points, Color ink, bool thin, float scale)
    {
        g.SmoothingMode = SmoothingMode.None;
        using (var pen = new Pen(ink, thin ? 1f : 2f) { LineJoin = LineJoin.Round, StartCap = LineCap.Round, EndCap = LineCap.Round })
        {
            g.DrawLines(pen, points);
        }

        using var brush = new SolidBrush(ink);
        PointF tip = points[2];
        if (thin)
        {
            g.FillRectangle(brush, (int)Math.Round(tip.X - 1f), (int)Math.Round(tip.Y - 1f), 2, 2);
            return;
        }

        float radius = ClubRadius * scale;
        g.FillEllipse(brush, tip.X - radius, tip.Y - radius, 2f * radius, 2f * radius);
    }

    /// <summary>
    /// Line n is full when Full ≥ n, ends at the pen x of this frame's pose when Pen == n, and is
    /// otherwise hidden through NaN. For example, yaziyor-satir2-1 (Full 1, Pen 2) shows line one
    /// full and line two up to the pen.
    /// </summary>
    private static void DrawLines(Graphics g, SpriteBox box, double writing, int ox, int oy, Color ink)
    {
        DesktopStatusSprites.Page page = DesktopStatusSprites.Pages[box.Name];
        float firstTo = page.FirstTo.X;
        float secondTo = page.SecondTo.X;
        int alpha = ink.A;
        if (!double.IsPositiveInfinity(writing))
        {
            (WriteStep step, double progress) = StepAt(writing);
            float penX = DesktopStatusSprites.Poses.TryGetValue(step.Frame + "-" + box.Name, out var pose) && pose.Pen is PointF pen
                ? pen.X
                : float.NaN;
            firstTo = step.Full >= 1 ? page.FirstTo.X : step.Pen == 1 ? penX : float.NaN;
            secondTo = step.Full >= 2 ? page.SecondTo.X : step.Pen == 2 ? penX : float.NaN;
            // Only the final 250 ms step matches, and its lines fade over its last 83 ms. At
            // progress 0.8 the fade input is 0.8*250 - 167 = 33 ms.
            if (step.Full == 2 && step.Ms > PageOut)
            {
                alpha = (int)Math.Round(alpha * (1 - OverlayMotion.Exit.Ease((progress * step.Ms - (step.Ms - PageOut)) / PageOut)));
            }
        }

        if (alpha <= 0) return;
        using var brush = new SolidBrush(Color.FromArgb(alpha, ink));

        // Fills from floor(start x) to floor(end x) inclusive, at least 1 px wide, centred
        // vertically on the start y at the box's line thickness.
        void Line(PointF from, float end)
        {
            if (float.IsNaN(end)) return;
            int left = (int)Math.Floor(from.X);
            int right = (int)Math.Floor(end);
            int top = (int)Math.Floor(from.Y - box.Line / 2f + 0.5f);
            g.FillRectangle(brush, ox + left, oy + top, Math.Max(1, right - left + 1), box.Line);
        }

        Line(page.FirstFrom, firstTo);
        Line(page.SecondFrom, secondTo);
    }

    /// <summary>
    /// Values per box width: maximum outer radius, floor radius where arcs end, still-pose outer
    /// and inner radii, and stroke width.
    /// </summary>
    private static (float Reach, float Floor, float StillOuter, float StillInner, int Stroke) WaveSize(SpriteBox box) =>
        box.Width >= 66 ? (20f, 5f, 15f, 9f, 2)
        : box.Width >= 55 ? (16f, 4f, 13f, 8f, 2)
        : (13f, 3f, 10f, 6f, 1);

    /// <summary>
    /// The arc's upper end sits at 65° above the tip, so 'up' is the radius whose end reaches the
    /// top margin, and 'right' is the room to the right margin. The result is capped by Reach and
    /// never negative.
    /// </summary>
    private float WaveRoom(PointF tip, SpriteBox box)
    {
        float margin = 1f + box.Line;
        float up = (tip.Y - margin) / MathF.Sin(1.134464f);
        float right = Width - margin - tip.X;
        return Math.Min(WaveSize(box).Reach, Math.Max(0f, Math.Min(up, right)));
    }

    private void DrawWaves(Graphics g, PointF tip, SpriteBox box, double since, bool moving, float fade, Color ink)
    {
        // Zero alpha and radii below 1 are skipped.
        void Arc(float radius, double alpha, int width)
        {
            int a = (int)Math.Round(255 * Math.Clamp(alpha, 0.0, 1.0));
            if (radius < 1f || a <= 0) return;
            using var pen = new Pen(Color.FromArgb(a, ink), width);
            g.DrawArc(pen, tip.X - radius, tip.Y - radius, 2f * radius, 2f * radius, WaveStart, WaveSweep);
        }

        (_, float floor, float stillOuter, float stillInner, int stroke) = WaveSize(box);
        // These settings are restored in finally, so the glow drawn after this call still gets the
        // antialiasing that Render sets.
        SmoothingMode smoothing = g.SmoothingMode;
        PixelOffsetMode offset = g.PixelOffsetMode;
        g.SmoothingMode = SmoothingMode.None;
        g.PixelOffsetMode = PixelOffsetMode.Half;
        try
        {
            // Without motion, two fixed arcs are drawn at 90% of the fade.
            if (!moving)
            {
                Arc(stillOuter, 0.9 * fade, stroke);
                Arc(stillInner, 0.9 * fade, stroke);
                return;
            }

            double newerAt = _newerArc;
            double olderAt = _olderArc;
            double newerStrength = _newerStrength;
            double olderStrength = _olderStrength;
            // Before any reading, an idle arc is born at 167 ms and then every 1600 ms. For
            // example, since = 2000 gives 167 + floor(1833/1600)*1600 = 1767, and only the first
            // idle arc is stronger (0.6).
            if (!_heard)
            {
                double idle = since < EntryWave
                    ? double.NegativeInfinity
                    : since < SilentGap ? EntryWave : EntryWave + Math.Floor((since - EntryWave) / SilentGap) * SilentGap;
                newerAt = idle;
                newerStrength = idle == EntryWave ? 0.6 : 0.35;
                olderAt = double.NegativeInfinity;
            }

            // The stroke thickens by 1 above a body of 0.7, and loudness scales alpha from 0.6 to
            // 1.0.
            int width = stroke + (_body > 0.7 ? 1 : 0);
            double loud = 0.6 + 0.4 * Math.Clamp(_body, 0.0, 1.0);
            foreach ((double at, double strength, bool newer) in new[] { (olderAt, olderStrength, false), (newerAt, newerStrength, true) })
            {
                double age = (since - at) / WaveLife;
                if (age < 0 || age >= 1) continue;
                float outer = newer ? _newerOuter : _olderOuter;
                // A heard arc measures its room once, on its first draw, and keeps it, so its size
                // does not jump when the antenna turns. Idle arcs measure on every frame.
                if (float.IsNaN(outer))
                {
                    outer = WaveRoom(tip, box);
                    if (_heard)
                    {
                        if (newer) _newerOuter = outer;
                        else _olderOuter = outer;
                    }
                }

                // Arcs with no room beyond the floor radius are skipped.
                if (outer <= floor) continue;
                // Alpha ramps up over the first 20% of life, holds, then falls over the last 30%.
                // The radius shrinks linearly, so outer 16 and floor 4 at age 0.5 give 10.
                double swell = age < 0.2 ? age / 0.2 : age > 0.7 ? 1 - (age - 0.7) / 0.3 : 1;
                Arc(outer - (outer - floor) * (float)age, swell * strength * loud * fade, width);
            }
        }
        finally
        {
            g.SmoothingMode = smoothing;
            g.PixelOffsetMode = offset;
        }
    }

    /// <summary>
    /// Draws the picture at its own pixel size. Below full alpha, the colour matrix scales only the
    /// alpha channel, clamped to 0..1.
    /// </summary>
    private static void Stamp(Graphics g, Bitmap picture, int x, int y, float alpha)
    {
        var target = new Rectangle(x, y, picture.Width, picture.Height);
        if (alpha >= 1f)
        {
            g.DrawImage(picture, target, 0, 0, picture.Width, picture.Height, GraphicsUnit.Pixel);
            return;
        }

        using var attributes = new ImageAttributes();
        attributes.SetColorMatrix(new ColorMatrix { Matrix33 = Math.Clamp(alpha, 0f, 1f) });
        g.DrawImage(picture, target, 0, 0, picture.Width, picture.Height, GraphicsUnit.Pixel, attributes);
    }

    /// <summary>
    /// Zoom is relative to the 44-pixel-wide box, so the 66-wide box gives 1.5.
    /// </summary>
    private sealed record SpriteBox(int Width, int Height, int Line)
    {
        internal string Name => $"{Width}x{Height}";

        internal float Zoom => Width / 44f;
    }

    /// <summary>
    /// Lerp interpolates each of the four points linearly by k.
    /// </summary>
    private readonly record struct Feelers(PointF NearElbow, PointF NearTip, PointF FarElbow, PointF FarTip)
    {
        internal static Feelers Lerp(Feelers a, Feelers b, float k) => new(
            Mix(a.NearElbow, b.NearElbow, k),
            Mix(a.NearTip, b.NearTip, k),
            Mix(a.FarElbow, b.FarElbow, k),
            Mix(a.FarTip, b.FarTip, k));

        private static PointF Mix(PointF a, PointF b, float k) => new(a.X + (b.X - a.X) * k, a.Y + (b.Y - a.Y) * k);
    }

    /// <summary>
    /// Frame to show, its length in ms, how many lines are complete, and which line is growing (0
    /// for none).
    /// </summary>
    private readonly record struct WriteStep(string Frame, int Ms, int Full, int Pen);
}
