/*
 * Draws an isometric scene of a checkered floor, a stone trail and a shaded hill, with up to nine
 * ants each carrying a lettered cube along the trail toward the hill's entrance. A 15 ms WinForms
 * timer invalidates the control, and OnPaint advances a scene clock from real elapsed time and
 * passes it to Paint, which also serves fixed-time captures through StillAt. Finish lights the
 * entrance, and Stalled fades a veil over the held frame. Each carrier is placed by LayoutCarrier
 * and painted in device pixels, in an ant/cube order chosen from the path's screen direction.
 */
using System.Diagnostics;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;

namespace GalvaRa.Shell.Win;

internal sealed class NestScene : Control
{
    /// <summary>
    /// The scene rectangle in scene pixels, 540×230 from (60,50), which Paint scales uniformly and
    /// centers in the bounds.
    /// </summary>
    private const float SceneLeft = 60f;
    private const float SceneTop = 50f;
    private const float SceneWidth = 540f;
    private const float SceneHeight = 230f;
    /// <summary>
    /// Unit and the origin feed P: one floor unit is 26 scene pixels, and floor point (0,0,0) lands
    /// at (250,86).
    /// </summary>
    private const float Unit = 26f;
    private const float OriginX = 250f;
    private const float OriginY = 86f;

    // Isometric grid, 30°, scene unit u = 26 screen px
    // screen = (250 + (x - y)·(√3/2)·u, 86 + (x + y)·0.5·u - z·u)
    private static readonly double C30 = Math.Cos(Math.PI / 6d);
    /// <summary>
    /// Sine of 30°, paired with C30 as the isometric axis factors.
    /// </summary>
    private static readonly double S30 = 0.5d;
    /// <summary>
    /// One carrier per character; the character is printed on its cube, and the index's parity
    /// picks the cube palette.
    /// </summary>
    private const string Letters = "KARINCAAI";

    // Facing is the mirror of Travel, the traversal sign (+1 rightward, -1 leftward).
    internal readonly record struct CarrierLayout(PointF Foot, PointF Jaw, int Travel, int Facing, int Pose, float Phase,
        float PixelScale, float CubeScale, PointF CubeOffset, float CubeBottom, Rectangle HeadBounds, bool AntInFront);
    /// <summary>
    /// When false the scene is drawn at a fixed time of 5.2 s, and the door light and veil switch
    /// without easing.
    /// </summary>
    private readonly bool _animate;
    private readonly System.Windows.Forms.Timer _timer = new() { Interval = 15 };
    /// <summary>
    /// Accumulated scene seconds, advanced only by OnPaint.
    /// </summary>
    private double _scene;
    /// <summary>
    /// Veil opacity at the moment Stalled last changed, the start point of the current ease.
    /// </summary>
    private double _dimFrom;
    /// <summary>
    /// Timestamp of the previous paint; 0 means the next paint adds no scene time.
    /// </summary>
    private long _lastPaint;
    /// <summary>
    /// Stays 0 until Stalled first changes, and while 0 Dim returns its target directly.
    /// </summary>
    private long _stallChanged;
    private bool _stalled;
    /// <summary>
    /// Veil opacity when fully stalled: 0.40 becomes alpha 102.
    /// </summary>
    private const double StalledDim = 0.40;
    /// <summary>
    /// Stays 0 until Finish runs; DoorLight and the tick handler both test for this.
    /// </summary>
    private long _finishedAt;

    /// <summary>
    /// Built once per instance, already sorted back to front and shaded, so Paint only fills the
    /// faces.
    /// </summary>
    private readonly List<(PointF[] Face, Color Tone)> _hill = BuildHill();

    internal NestScene(bool animate)
    {
        _animate = animate;
        // Double buffering plus ResizeRedraw lets a resize repaint the whole fitted scene without
        // flicker.
        SetStyle(ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer | ControlStyles.UserPaint
            | ControlStyles.ResizeRedraw, true);
        AccessibleRole = AccessibleRole.Graphic;
        AccessibleName = "Karıncalar KarıncaAI harflerini yuvaya taşıyor";
        TabStop = false;
        _timer.Tick += (_, _) =>
        {
            long now = Stopwatch.GetTimestamp();
            // A still scene keeps ticking only to play the 167 ms door fade after Finish, and
            // stops at once if Finish was never called.
            if (!_animate && (_finishedAt == 0 || OverlayMotion.Progress(_finishedAt, now, 167d) >= 1d))
            {
                _timer.Stop();
                Invalidate();
                return;
            }
            // Once the stall dim is complete the held frame needs no repaints.
            if (!_stalled || OverlayMotion.Progress(_stallChanged, now, 500d) < 1d)
                Invalidate();
        };
    }

    // Called once the work is done: the entrance of the hill lights up.
    // A second call is a no-op.
    internal void Finish()
    {
        // The timestamp doubles as the done flag, so the door light starts only once.
        if (_finishedAt != 0) return;
        _finishedAt = Stopwatch.GetTimestamp();
        // Clearing the stall fades the veil back out over 250 ms.
        Stalled = false;
        // The timer is started even for a still scene, because the tick handler drives the door
        // fade.
        if (Visible) _timer.Start();
    }

    // 0 during a 167 ms hold, then the value eases in over 333 ms along
    // the entry's curve.
    private double DoorLight(long now)
    {
        if (_finishedAt == 0) return 0d;
        // A still scene fades linearly over 167 ms with no hold.
        if (!_animate) return OverlayMotion.Progress(_finishedAt, now, 167d);
        // Example: 334 ms after Finish, t is 167, so the result is Enter.Ease(167/333), about
        // Ease(0.5).
        double t = Stopwatch.GetElapsedTime(_finishedAt, now).TotalMilliseconds - 167d;
        if (t <= 0) return 0d;
        return OverlayMotion.Enter.Ease(Math.Min(1d, t / 333d));
    }

    // A fixed scene time for captures: the scene then shows the same
    // frame every time.
    internal double? StillAt { get; set; }

    // The hand-over failed: the nest dims over its held frame.
    internal bool Stalled
    {
        get => _stalled;
        set
        {
            // Setting the same value again keeps _stallChanged, so a running fade is not
            // restarted.
            if (_stalled == value) return;
            long now = Stopwatch.GetTimestamp();
            // The dim eases on from its current value, so a quick toggle
            // does not jump.
            _dimFrom = Dim(now);
            _stalled = value;
            _stallChanged = now;
            Invalidate();
        }
    }
    private double Dim(long now)
    {
        // Stalling eases toward 0.40 over 500 ms, and clearing eases toward 0 over 250 ms.
        // Example: 250 ms into a stall from 0 gives 0.40 times Transform.Ease(0.5).
        double target = _stalled ? StalledDim : 0d;
        if (!_animate || _stallChanged == 0) return target;
        double k = OverlayMotion.Progress(_stallChanged, now, _stalled ? 500d : 250d);
        return _dimFrom + (target - _dimFrom) * OverlayMotion.Transform.Ease(k);
    }

    protected override void OnVisibleChanged(EventArgs e)
    {
        base.OnVisibleChanged(e);
        // Resetting the paint stamp keeps time spent hidden out of the scene clock.
        _lastPaint = 0;
        // Only an animated, uncaptured scene runs continuously; a still scene relies on Finish to
        // start the timer.
        if (Visible && _animate && StillAt is null) _timer.Start();
        else _timer.Stop();
    }

    protected override void OnPaint(PaintEventArgs e)
    {
        base.OnPaint(e);
        long paintStamp = Stopwatch.GetTimestamp();
        // Scene clock: real elapsed time (paints can lag), capped so a long
        // gap doesn't skip ahead. A stalled scene holds its frame.
        if (_animate && _lastPaint != 0 && !_stalled)
            _scene += Math.Min(0.1, Stopwatch.GetElapsedTime(_lastPaint, paintStamp).TotalSeconds);
        _lastPaint = paintStamp;
        Graphics g = e.Graphics;
        // The scene time comes from the capture time if set, then the live clock, then the fixed
        // 5.2 s frame.
        Paint(g, ClientRectangle, StillAt ?? (_animate ? _scene : 5.2));
        // The stall veil covers the whole rounded control.
        double dim = Dim(paintStamp);
        // Skips a veil that would round to at most one alpha step.
        if (dim > 0.004)
        {
            using GraphicsPath clip = OverlayNote.Rounded(new RectangleF(0, 0, Width - 1, Height - 1), 10 * DeviceDpi / 96f);
            using SolidBrush veil = new(Color.FromArgb((int)Math.Round(dim * 255), BackColor));
            e.Graphics.FillPath(veil, clip);
        }
    }

    /// <summary>
    /// Maps floor coordinates to scene pixels. Example: P(1,0) is (250+0.866·26, 86+13), about
    /// (272.5, 99), and P(0,0,1) is (250, 60).
    /// </summary>
    private static PointF P(double x, double y, double z = 0) =>
        new((float)(OriginX + (x - y) * C30 * Unit), (float)(OriginY + (x + y) * S30 * Unit - z * Unit));

    internal void Paint(Graphics g, Rectangle bounds, double t)
    {
        g.SmoothingMode = SmoothingMode.AntiAlias;
        g.TextRenderingHint = System.Drawing.Text.TextRenderingHint.AntiAliasGridFit;
        // A vertical gradient over the rounded control shape; the corner radius is 10 px at 96
        // DPI, scaled by DeviceDpi.
        using (LinearGradientBrush sky = new(bounds, Color.FromArgb(43, 32, 26), Color.FromArgb(20, 17, 16), 90f))
        using (GraphicsPath clip = OverlayNote.Rounded(new RectangleF(bounds.X, bounds.Y, bounds.Width - 1, bounds.Height - 1), 10 * DeviceDpi / 96f))
            g.FillPath(sky, clip);

        // Saved so the clip and all three transforms below are undone at the end.
        GraphicsState state = g.Save();
        // The clip is inset one pixel inside the background shape so the scene never paints over
        // its rim.
        using (GraphicsPath clip = OverlayNote.Rounded(
            new RectangleF(bounds.X + 1, bounds.Y + 1, bounds.Width - 3, bounds.Height - 3),
            10 * DeviceDpi / 96f))
            g.SetClip(clip);
        // Example: bounds of 1080×230 give scale 1, and the scene is shifted right by (1080−540)/2
        // = 270.
        float scale = Math.Min(bounds.Width / SceneWidth, bounds.Height / SceneHeight);
        g.TranslateTransform(
            bounds.X + (bounds.Width - SceneWidth * scale) / 2f,
            bounds.Y + (bounds.Height - SceneHeight * scale) / 2f);
        g.ScaleTransform(scale, scale);
        // Moves the scene rectangle's corner (60,50) onto the centered top-left.
        g.TranslateTransform(-SceneLeft, -SceneTop);

        // A faint checkered floor in the isometric plane.
        using (SolidBrush cell = new(Color.FromArgb(32, 27, 23)))
        using (SolidBrush cellAlt = new(Color.FromArgb(28, 24, 21)))
        using (Pen edge = new(Color.FromArgb(10, 255, 240, 220), 1f))
        {
            // A 12×9 grid of unit diamonds, shaded alternately by the parity of x+y.
            for (int x = 0; x < 12; x++)
                for (int y = 0; y < 9; y++)
                {
                    PointF[] diamond = { P(x, y), P(x + 1, y), P(x + 1, y + 1), P(x, y + 1) };
                    g.FillPolygon((x + y) % 2 == 1 ? cellAlt : cell, diamond);
                    g.DrawPolygon(edge, diamond);
                }
        }

        // Stone trail the carriers walk: faint flat stones on the floor
        // form their path.
        using (SolidBrush stone = new(Color.FromArgb(41, 229, 146, 95)))
            for (int i = 1; i < Way.Length; i++)
            {
                // About four stones per floor unit, rounded up: the first segment is 3 units long,
                // so it gets 12 stones.
                int steps = (int)Math.Ceiling(Math.Sqrt(Math.Pow(Way[i].X - Way[i - 1].X, 2)
                    + Math.Pow(Way[i].Y - Way[i - 1].Y, 2)) * 4);
                for (int k = 0; k < steps; k++)
                {
                    double u = (double)k / steps;
                    // The 0.5 offset centers the stones in their cells, matching the carriers'
                    // foot offset.
                    PointF at = P(Way[i - 1].X + (Way[i].X - Way[i - 1].X) * u + 0.5,
                        Way[i - 1].Y + (Way[i].Y - Way[i - 1].Y) * u + 0.5);
                    g.FillEllipse(stone, at.X - 3f, at.Y - 1.6f, 6f, 3.2f);
                }
            }

        foreach ((PointF[] face, Color tone) in _hill)
            using (SolidBrush brush = new(tone))
                g.FillPolygon(brush, face);

        // The entrance: a dark gap at the top of the hill, lit once the work
        // is done.
        PointF hole = P(9.2, 2.2, 2.3);
        using (SolidBrush gap = new(Color.FromArgb(30, 18, 11)))
            g.FillEllipse(gap, hole.X - 6f, hole.Y - 1f, 12f, 6f);
        {
            // A soft glow around the entrance with a bright slit inside.
            double door = DoorLight(Stopwatch.GetTimestamp());
        // The glow alpha falls from 200·door at the center to 0 at the ellipse rim.
        if (door > 0.004)
        {
        using GraphicsPath glow = new();
        glow.AddEllipse(hole.X - 22f, hole.Y - 10f, 44f, 24f);
        using PathGradientBrush light = new(glow)
        {
            CenterPoint = new PointF(hole.X, hole.Y + 2),
            CenterColor = Color.FromArgb((int)Math.Round(200d * door), 246, 196, 138),
            SurroundColors = new[] { Color.FromArgb(0, 246, 196, 138) }
        };
        g.FillPath(light, glow);
        using SolidBrush slit = new(Color.FromArgb((int)Math.Round(255 * door), 248, 210, 158));
        g.FillEllipse(slit, hole.X - 5f, hole.Y - 0.5f, 10f, 5f);
        }
        }

        // Walk frames at a pixel scale fitted to the control.
        float pixelScale = Math.Min(bounds.Width / 420f, bounds.Height / 178f);
        Bitmap[]? frames = ColonySprites.WalkFrames(pixelScale, false);
        // The carriers are spaced evenly along one 16 s loop of the path and
        // fade in and out near its ends.
        var carriers = new List<(double U, double V, double Phase, int I, double Ang)>();
        for (int i = 0; i < Letters.Length; i++)
        {
            // The carriers are a ninth of the loop apart: at t = 4 s carrier 0 is at 0.25 and
            // carrier 1 at about 0.361.
            double phase = (t / 16d + (double)i / Letters.Length) % 1d;
            (double u, double v, double ang) = OnWay(phase);
            carriers.Add((u, v, phase, i, ang));
        }
        // Painter order by feet depth
        carriers.Sort((a, b) => (a.U + a.V).CompareTo(b.U + b.V));
        if (frames is not null)
        foreach ((double u, double v, double phase, int i, double ang) in carriers)
        {
            // The carrier fades in over the first twelfth of the loop and out over the last tenth.
            // Example: phase 0.05 gives min(0.6, 9.5) = 0.6.
            double k = Math.Clamp(Math.Min(phase * 12, (1 - phase) * 10), 0, 1);
            if (k <= 0.02)
                continue;
            // The facing follows the screen direction of the path.
            PointF pointerScene = P(u + 0.5, v + 0.5);
            // A point one floor unit ahead along the heading; comparing its screen X to the foot's
            // gives the travel sign, +1 for the first segment's rising x.
            PointF steering = P(u + 0.5 + Math.Cos(ang), v + 0.5 + Math.Sin(ang));
            int travel = steering.X >= pointerScene.X ? 1 : -1;
            double length = 0;
            // This total matches the one OnWay computes.
            for (int j = 1; j < Way.Length; j++)
                length += Math.Sqrt(Math.Pow(Way[j].X - Way[j - 1].X, 2) + Math.Pow(Way[j].Y - Way[j - 1].Y, 2));
            // Whole device pixels walked, taken modulo the frame count, centered in the frame's
            // slot (+0.5) and turned into an angle in radians.
            float walk = (float)((Math.Floor(phase * length * Unit * scale) % frames.Length + 0.5) / frames.Length * (2 * Math.PI));
            // The foot point in device space.
            PointF[] footDevice = { pointerScene };
            // The foot is mapped through the current scale and translations before ResetTransform
            // throws them away.
            using (Matrix toDevice = g.Transform)
                toDevice.TransformPoints(footDevice);
            GraphicsState carriers1 = g.Save();
            try
            {
                // The carrier is drawn in device pixels.
                g.ResetTransform();
                // The steering point's screen Y minus the foot's becomes tangentY, which decides
                // whether the ant is drawn in front of its cube.
                PaintCarrier(g, frames, footDevice[0], pixelScale, travel, walk, Letters[i], i % 2, (float)k, scale, steering.Y - pointerScene.Y);
            }
            finally { g.Restore(carriers1); }
        }

        g.Restore(state);
    }

    internal static CarrierLayout LayoutCarrier(Bitmap[] frames, PointF foot, float pixelScale, int travel,
        float phase, float sceneScale, float tangentY)
    {
        // The foot is rounded to whole pixels so the sprite and cube line up on the pixel grid.
        PointF footPixel = new(MathF.Round(foot.X), MathF.Round(foot.Y));
        int facing = -travel;
        // Reverses the walk index, and walkPhase re-centers the angle on that pose's slot.
        int pose = frames.Length - 1 - ColonySprites.WalkIndex(frames, phase);
        float walkPhase = (pose + 0.5f) * 2 * MathF.PI / frames.Length;
        PointF jawPixel = ColonySprites.WalkJaw(frames, pixelScale, walkPhase);
        // The sprite's jaw offset is mirrored horizontally by the facing.
        PointF jaw = new(footPixel.X + facing * jawPixel.X,
            footPixel.Y + jawPixel.Y);

        PointF cubeRimScene = P(0.64, 0.64);
        // The top face's back corner, whichever axis the carrier walks along
        PointF cubeBackScene = travel > 0 ? P(0.64, 0) : P(0, 0.64);
        // How far the jaw sits above the foot, as a fraction of the screen drop between the two
        // corners. Example: a 6 px gap at scale 1 gives (6−2)/8.32, about 0.48.
        float stand = Math.Clamp((footPixel.Y - 1.5f - (jaw.Y + 0.5f)) / ((cubeRimScene.Y - cubeBackScene.Y) * sceneScale), 0f, 1f);
        PointF cubeScene = new(cubeRimScene.X + (cubeBackScene.X - cubeRimScene.X) * stand,
            cubeRimScene.Y + (cubeBackScene.Y - cubeRimScene.Y) * stand);
        // Translates the cube so its chosen corner, interpolated by stand, lands on the jaw
        // pixel's center.
        PointF cubeOffset = new(jaw.X + 0.5f - cubeScene.X * sceneScale,
            jaw.Y + 0.5f - cubeScene.Y * sceneScale);
        var body = frames[pose];
        PointF head = ColonySprites.FrameJaw(body, pose);
        // The head box spans 4 sprite pixels ahead of the jaw and, behind it, up to the frame edge
        // on that side.
        int cutFore = (int)MathF.Ceiling(4 * pixelScale);
        // The head box reaches from the jaw toward the side the ant faces.
        int cutRear = body.Width - 1 - (int)head.X;
        int cutLeft = (int)jaw.X - (facing > 0 ? cutFore : cutRear);
        // The box top is the frame's top when its bottom row sits on the foot.
        int cutTop = (int)footPixel.Y + 1 - body.Height;
        // The box height reaches the head's Y plus one scaled pixel and 2, capped at the frame
        // height.
        Rectangle headBounds = new(cutLeft, cutTop, cutFore + cutRear + 1,
            Math.Min(body.Height, (int)head.Y + (int)MathF.Ceiling(pixelScale) + 2));
        // CubeBottom is the screen Y of the cube's front bottom corner, and the ant is in front
        // whenever the path runs down-screen or level.
        return new CarrierLayout(footPixel, jaw, travel, facing, pose, walkPhase, pixelScale,
            sceneScale, cubeOffset, cubeOffset.Y + cubeRimScene.Y * sceneScale, headBounds,
            tangentY >= 0);
    }

    // An ant in front is painted over its cube. Otherwise the cube covers
    // the body but not the head: the body outside the head box first, then
    // the cube, then the head box alone on top.
    internal static void PaintCarrier(Graphics g, Bitmap[] frames, PointF foot, float pixelScale,
        int direction, float phase, char letter, int toneIndex, float alpha, float sceneScale, float tangentY = 1f)
    {
        CarrierLayout layout = LayoutCarrier(frames, foot, pixelScale, direction, phase, sceneScale, tangentY);
        if (layout.AntInFront)
        {
            PaintCarrierCube(g, layout, letter, toneIndex, alpha);
            PaintCarrierAnt(g, frames, layout, alpha);
            return;
        }
        // The clip change is saved and restored, so the cube that follows is drawn unclipped.
        GraphicsState ant = g.Save();
        try
        {
            g.ExcludeClip(layout.HeadBounds);
            PaintCarrierAnt(g, frames, layout, alpha);
        }
        finally { g.Restore(ant); }

        PaintCarrierCube(g, layout, letter, toneIndex, alpha);

        GraphicsState mask = g.Save();
        try
        {
            g.SetClip(layout.HeadBounds, CombineMode.Intersect);
            PaintCarrierAnt(g, frames, layout, alpha);
        }
        finally { g.Restore(mask); }
    }

    internal static void PaintCarrierAnt(Graphics g, Bitmap[] frames, CarrierLayout layout, float alpha)
    {
        GraphicsState ant = g.Save();
        try
        {
            // Antialiasing is turned off only for this draw, and the saved state restores it.
            g.SmoothingMode = SmoothingMode.None;
            ColonySprites.DrawWalkFrame(g, frames, layout.Foot.X, layout.Foot.Y,
                layout.PixelScale, layout.Facing, layout.Phase, alpha, 1f);
        }
        finally { g.Restore(ant); }
    }

    // The cube is translated to its jaw anchor and scaled to the scene,
    // never rotated.
    internal static void PaintCarrierCube(Graphics g, CarrierLayout layout, char letter, int toneIndex,
        float alpha)
    {
        GraphicsState cube = g.Save();
        try
        {
            g.TranslateTransform(layout.CubeOffset.X, layout.CubeOffset.Y);
            g.ScaleTransform(layout.CubeScale, layout.CubeScale);
            // The cube is drawn at the scene origin with edge 0.64; the transform above places and
            // scales it.
            Cube(g, 0, 0, 0, 0.64, letter, CubeTones[toneIndex], alpha);
        }
        finally { g.Restore(cube); }
        // A single pixel in the cube's side tone marks the jaw's contact.
        GraphicsState tip = g.Save();
        try
        {
            g.SmoothingMode = SmoothingMode.None;
            using SolidBrush attachment = new(Color.FromArgb((int)Math.Round(255f * alpha),
                CubeTones[toneIndex][layout.Travel > 0 ? 2 : 1]));
            g.FillRectangle(attachment, layout.Jaw.X, layout.Jaw.Y, 1f, 1f);
        }
        finally { g.Restore(tip); }
    }

    // Position and heading at fraction u of the stone path
    private static (double u, double v, double angle) OnWay(double u)
    {
        // The segment lengths are recomputed on every call. For Way they are 3, 2, 3, 0.9 and 1.9,
        // totalling 10.8.
        double total = 0;
        double[] lengths = new double[Way.Length - 1];
        for (int i = 1; i < Way.Length; i++)
            total += lengths[i - 1] = Math.Sqrt(Math.Pow(Way[i].X - Way[i - 1].X, 2) + Math.Pow(Way[i].Y - Way[i - 1].Y, 2));
        double target = u * total;
        for (int i = 0; i < lengths.Length; i++)
        {
            // Example: u = 0.4 gives target 4.32; segment 0 leaves 1.32, so k = 0.66 on segment 1,
            // giving (3.5, 5.18) at angle −π/2.
            if (target <= lengths[i])
            {
                double k = target / lengths[i];
                return (Way[i].X + (Way[i + 1].X - Way[i].X) * k, Way[i].Y + (Way[i + 1].Y - Way[i].Y) * k,
                    Math.Atan2(Way[i + 1].Y - Way[i].Y, Way[i + 1].X - Way[i].X));
            }
            target -= lengths[i];
        }
        // Reached only when the target exceeds the total length; it returns the end point with
        // heading 0.
        return (Way[^1].X, Way[^1].Y, 0);
    }

    /// <summary>
    /// Trail corners in floor units, ending at (8.4, 3.6) beside the hill centered at (9.2, 2.2).
    /// </summary>
    private static readonly (float X, float Y)[] Way = { (0.5f, 6.5f), (3.5f, 6.5f), (3.5f, 4.5f), (6.5f, 4.5f), (6.5f, 3.6f), (8.4f, 3.6f) };
    /// <summary>
    /// Two palettes, each ordered top, left face, right face as Cube indexes them.
    /// </summary>
    private static readonly Color[][] CubeTones = { new[] { Color.FromArgb(244, 184, 142), Color.FromArgb(201, 120, 69), Color.FromArgb(157, 86, 41) }, new[] { Color.FromArgb(240, 201, 168), Color.FromArgb(199, 146, 106), Color.FromArgb(156, 108, 73) } };

    /// <summary>
    /// Hill shades from dark to light, indexed by the lit value in BuildHill.
    /// </summary>
    private static readonly Color[] HillTones = { Color.FromArgb(122, 69, 38), Color.FromArgb(142, 82, 45), Color.FromArgb(165, 96, 58), Color.FromArgb(185, 110, 67), Color.FromArgb(204, 125, 79), Color.FromArgb(222, 142, 93), Color.FromArgb(235, 162, 117) };

    private static void Cube(Graphics g, double x, double y, double z, double s, char letter,
        Color[] tone, double alpha)
    {
        int a = (int)Math.Round(255 * alpha);
        // The a points are the top corners and the b points the bottom ones; only the three faces
        // toward the viewer are filled, top last.
        PointF a1 = P(x, y, z + s), a2 = P(x + s, y, z + s), a3 = P(x + s, y + s, z + s), a4 = P(x, y + s, z + s);
        PointF b1 = P(x + s, y, z), b3 = P(x + s, y + s, z), b4 = P(x, y + s, z);
        using (SolidBrush left = new(Color.FromArgb(a, tone[1]))) g.FillPolygon(left, new[] { a4, a3, b3, b4 });
        using (SolidBrush right = new(Color.FromArgb(a, tone[2]))) g.FillPolygon(right, new[] { a2, a3, b3, b1 });
        using (SolidBrush top = new(Color.FromArgb(a, tone[0]))) g.FillPolygon(top, new[] { a1, a2, a3, a4 });

        PointF c = P(x + s / 2, y + s / 2, z + s);
        GraphicsState state = g.Save();
        g.TranslateTransform(c.X, c.Y);
        // Maps the text axes onto the floor's x and y screen directions, so the letter lies flat
        // on the top face.
        g.MultiplyTransform(new Matrix((float)C30, (float)S30, (float)-C30, (float)S30, 0, 0));
        using Font font = new("Segoe UI", (float)(s * Unit * 0.62), FontStyle.Bold, GraphicsUnit.Pixel);
        using SolidBrush ink = new(Color.FromArgb(a, 42, 26, 16));
        using StringFormat centered = new() { Alignment = StringAlignment.Center, LineAlignment = StringAlignment.Center };
        g.DrawString(letter.ToString(), font, ink, new RectangleF(-20, -19, 40, 40), centered);
        g.Restore(state);
    }

    private static List<(PointF[] Face, Color Tone)> BuildHill()
    {
        // Light direction that grades the faces between the tones
        double[] light = { -0.6, -0.7, 0.4 };
        var faces = new List<double[][]>();
        // Eleven wedges around (9.2, 2.2): each base quad is split into two triangles, and a cap
        // triangle rises to the apex.
        for (int i = 0; i < 11; i++)
        {
            double a1 = i / 11d * Math.PI * 2, a2 = (i + 1) / 11d * Math.PI * 2;
            // The base radius wobbles between about 1.76 and 2.29 floor units.
            double r1 = 2.2 * (0.92 + 0.12 * Math.Sin(i * 2.7));
            double r2 = 2.2 * (0.92 + 0.12 * Math.Sin((i + 1) * 2.7));
            double[] p1 = { 9.2 + Math.Cos(a1) * r1, 2.2 + Math.Sin(a1) * r1, 0 };
            double[] p2 = { 9.2 + Math.Cos(a2) * r2, 2.2 + Math.Sin(a2) * r2, 0 };
            // The upper ring sits at 0.55 of the base radius, at heights of 1.426 ± 0.12.
            double[] p3 = { 9.2 + Math.Cos(a1) * r1 * 0.55, 2.2 + Math.Sin(a1) * r1 * 0.55, 1.426 + 0.12 * Math.Sin(i * 1.9) };
            double[] p4 = { 9.2 + Math.Cos(a2) * r2 * 0.55, 2.2 + Math.Sin(a2) * r2 * 0.55, 1.426 + 0.12 * Math.Sin((i + 1) * 1.9) };
            double[] center = { 9.2, 2.2, 2.3 };
            faces.Add(new[] { p1, p2, p4 });
            faces.Add(new[] { p1, p4, p3 });
            faces.Add(new[] { p3, p4, center });
        }
        // Painter's order: faces with the lowest Depth are drawn first.
        faces.Sort((a, b) => Depth(a).CompareTo(Depth(b)));
        var result = new List<(PointF[], Color)>();
        foreach (double[][] face in faces)
        {
            double[] u = { face[1][0] - face[0][0], face[1][1] - face[0][1], face[1][2] - face[0][2] };
            double[] v = { face[2][0] - face[0][0], face[2][1] - face[0][1], face[2][2] - face[0][2] };
            // The face normal is the cross product of two edge vectors.
            double[] n = { u[1] * v[2] - u[2] * v[1], u[2] * v[0] - u[0] * v[2], u[0] * v[1] - u[1] * v[0] };
            double len = Math.Sqrt(n[0] * n[0] + n[1] * n[1] + n[2] * n[2]);
            // Keeps a degenerate face from dividing by zero.
            if (len == 0) len = 1;
            for (int k = 0; k < 3; k++) n[k] /= len;
            // Flips the normal to point upward, so the shading does not depend on vertex order.
            if (n[2] < 0) for (int k = 0; k < 3; k++) n[k] = -n[k];
            double lit = Math.Clamp(0.5 + 0.5 * (n[0] * light[0] + n[1] * light[1] + n[2] * light[2]), 0, 1);
            // Example: lit 0.5 picks tone round(0.5·6) = 3; the Min guards the top index.
            result.Add((face.Select(p => P(p[0], p[1], p[2])).ToArray(), HillTones[Math.Min(HillTones.Length - 1, (int)Math.Round(lit * (HillTones.Length - 1)))]));
        }
        return result;
    }

    /// <summary>
    /// Sums x+y minus a fifth of z over the vertices; a smaller sum lies further back.
    /// </summary>
    private static double Depth(double[][] face) => face.Sum(p => p[0] + p[1] - p[2] * 0.2);

    protected override void Dispose(bool disposing)
    {
        if (disposing)
        {
            // The timer is stopped before disposal so no further tick invalidates the control.
            _timer.Stop();
            _timer.Dispose();
        }
        base.Dispose(disposing);
    }
}
