/*
 * Draws the overlay's small animated scene in one of five looks: amber dots, an LED matrix, an
 * ASCII bar line, a trail curve, or an ant colony. Draw picks the look from look.Kind, clips and
 * translates to the bounds, and hands local coordinates to one per-look routine. Each look
 * branches on the frame's phase and its phase time. When a pose object exists, each look writes
 * its current geometry into pose.Now and can start the next phase from pose.From, so motion stays
 * continuous across phase changes. The colony look keeps a ColonyWorld in the frame's memory, and
 * AccentAge also writes into that memory. DrawPreview builds a synthetic loudness history and
 * draws one listening frame with it.
 */
using System;
using System.Drawing;
using System.Drawing.Drawing2D;

namespace GalvaRa.Shell.Win;

internal static partial class OverlaySceneRenderer
{
    /// <summary>
    /// DrawPreview builds a history of this many values, spaced 1/60 s apart, so it spans about 1.6
    /// s.
    /// </summary>
    internal const int HistoryLength = 96;
    internal const double DoneSeconds = 0.8;
    /// <summary>
    /// The ASCII look's Done rest factor. It also sets the rightward falloff of bar light: the last
    /// cell keeps 1 - 0.55 = 0.45 of its alpha.
    /// </summary>
    const float DoneRest = 0.55f;
    /// <summary>
    /// The matrix is at most 7 × 37 cells; DrawMatrix drops columns when the width is too small for
    /// all of them.
    /// </summary>
    internal const int MatrixRows = 7;
    internal const int MatrixColumns = 37;
    /// <summary>
    /// No drawn matrix cell goes below this alpha. It equals LedSteps[0].
    /// </summary>
    const float LedOff = 0.13f;
    internal const int AsciiCells = 14;
    internal const int AsciiSteps = 8;
    /// <summary>
    /// Reused as the walk light, the canceled matrix bottom row, the quiet dimming factor and the
    /// accent lighten amount.
    /// </summary>
    const float WalkTrail = 0.35f;
    /// <summary>
    /// Only the 30 px height is used as the scale reference. A 60 px tall area gives a scale of 2.
    /// </summary>
    internal static readonly Size LogicalSize = new(148, 30);
    internal static readonly Color Ink = Color.FromArgb(255, 243, 236, 227); // warm bone
    /// <summary>
    /// Indexed by a step count of 0..3 in MatrixSoundedStep.
    /// </summary>
    static readonly float[] LedSteps = [0.13f, 0.4f, 0.7f, 1f];

    /// <summary>
    /// Entry point for every look. The frame supplies the phase, the timing and the voice values,
    /// and layer only chooses whether anything is drawn.
    /// </summary>
    internal static void Draw(Graphics graphics, RectangleF bounds, OverlayLook look, Color accent, Color ink,
        Font font, OverlaySceneFrame frame, OverlaySceneLayer layer = OverlaySceneLayer.All)
    {
        ArgumentNullException.ThrowIfNull(graphics);
        ArgumentNullException.ThrowIfNull(look);
        // Returns before touching graphics state when the bounds are 4 px or smaller on either
        // side, and for the Glow layer, which this renderer leaves empty.
        if (bounds.Width <= 4 || bounds.Height <= 4 || layer is OverlaySceneLayer.Glow)
        {
            return;
        }
        // The restore in finally undoes the clip, the translation and the smoothing mode even if a
        // look throws.
        var saved = graphics.Save();
        try
        {
            graphics.SmoothingMode = SmoothingMode.AntiAlias;
            graphics.SetClip(bounds, CombineMode.Intersect);
            graphics.TranslateTransform(bounds.Left, bounds.Top);
            var area = bounds.Size;
            // The pulse lightens the accent by at most 10 %: a Pulse of 0.5 gives Lighter(accent,
            // 0.05). The amber look keeps its accent unchanged.
            if (look.Kind is not OverlayLookKind.Amber && frame.Pulse > 0.001)
            {
                accent = Lighter(accent, 0.10f * (float)Math.Clamp(frame.Pulse, 0, 1));
            }
            switch (look.Kind)
            {
                case OverlayLookKind.Amber: DrawAmber(graphics, area, look, accent, frame); break;
                case OverlayLookKind.Matrix: DrawMatrix(graphics, area, look, accent, frame); break;
                case OverlayLookKind.Ascii: DrawAscii(graphics, area, look, accent, frame); break;
                case OverlayLookKind.Trail: DrawTrail(graphics, area, look, accent, frame); break;
                default: DrawColony(graphics, area, look, accent, frame); break;
            }
        }
        finally
        {
            graphics.Restore(saved);
        }
    }

    static Color Load => OverlaySkin.Current.Surface.SceneInk; // the package a working ant carries

    /// <summary>
    /// Scales the requested alpha by the colour's own alpha. For A = 128 and alpha 0.5 the result
    /// is round(255 × 0.5 × 0.502) = 64.
    /// </summary>
    static Color Alpha(Color color, double alpha) =>
        Color.FromArgb((int)Math.Round(255 * Math.Clamp(alpha, 0, 1) * (color.A / 255.0)), color.R, color.G, color.B);

    /// <summary>
    /// Works in logical units: a 296 × 60 area gives scale 2 and a logical width of 148.
    /// </summary>
    static void DrawColony(Graphics g, SizeF size, OverlayLook look, Color accent, OverlaySceneFrame f)
    {
        var scale = size.Height / LogicalSize.Height;
        var width = size.Width / scale;
        // Without memory or animation, a stateless still world is built on each call. Bare frames
        // get a zeroed light flagged Bare.
        if (f.Memory is not { } memory || !f.Animate)
        {
            var still = ColonyWorld.Still(f.Phase, width, f.Level * look.Motion);
            still.Draw(g, size, accent, f.PhaseSeconds, bare: false, light: f.Bare
                ? new ColonyLight(0, 0, 0, 0, Bare: true) : null);
            return;
        }
        // The first animated call creates the world and seeds it with the last measured syllable
        // rate. It sets LastClock to NaN so the first step uses dt = 1/60.
        if (memory.Colony == null)
        {
            memory.Colony = new ColonyWorld();
            memory.Colony.Begin(width, memory.LastSyllableRate);
            memory.LastClock = double.NaN;
        }
        var clock = f.ClockSeconds;
        // Clamping keeps a stall of 0.2 s to a 0.05 s step, and a clock that moves backward to 0.
        var dt = double.IsNaN(memory.LastClock) ? 1f / 60 : (float)Math.Clamp(clock - memory.LastClock, 0, 0.05);
        memory.LastClock = clock;
        // Speaking only feeds the cue while listening; onset and quiet feed it in every phase.
        var cue = new ColonyCue(
            f.Phase is OverlayScenePhase.Listening ? (float)f.Voice.Speaking : 0,
            (float)f.Voice.Onset, (float)f.Quiet);
        memory.Colony.Step(f.Phase, f.PhaseSeconds, f.Level * look.Motion, dt, look.Motion,
            f.Slow > 0, cue);
        // Keeping the measured rate lets a world created later begin at the same pace.
        if (memory.Colony.MeasuredRate is { } measured)
        {
            memory.LastSyllableRate = measured;
        }
        memory.Colony.Draw(g, size, accent, f.PhaseSeconds, bare: true, light: new ColonyLight(
            f.CarrySeconds, f.BreathSeconds, f.Pulse, f.Quiet, f.Bare));
    }

    /// <summary>
    /// Draws one ant along its local x axis, rotated by angle in radians: an abdomen behind, a
    /// small waist, a head ahead, and optionally a square load in front of the head. It reuses the
    /// caller's brushes and leaves brush set to the ant colour.
    /// </summary>
    internal static void DrawAnt(
        Graphics g,
        SolidBrush brush,
        SolidBrush load,
        Color colour,
        float x,
        float y,
        float angle,
        float scale,
        float alpha,
        bool carry)
    {
        var saved = g.Save();
        g.TranslateTransform(x, y);
        g.RotateTransform(angle * 180F / MathF.PI);
        brush.Color = Alpha(colour, alpha);
        g.FillEllipse(brush, -3.1F * scale, -1F * scale, 2.7F * scale, 2F * scale);
        g.FillEllipse(brush, -0.72F * scale, -0.72F * scale, 1.44F * scale, 1.44F * scale);
        g.FillEllipse(brush, 0.54F * scale, -0.86F * scale, 1.72F * scale, 1.72F * scale);
        if (carry)
        {
            // Restores the load brush's colour so the caller's brush is unchanged after drawing
            // the package.
            var original = load.Color;
            load.Color = Alpha(Load, alpha);
            g.FillRectangle(load, 2.35F * scale, -0.95F * scale, 1.9F * scale, 1.9F * scale);
            load.Color = original;
        }
        // Restoring the state returns the caller's transform for the next ant.
        g.Restore(saved);
    }

    // Progress 0..1 of a step that starts at fromMs and lasts lengthMs.
    static double Part(double seconds, double fromMs, double lengthMs) =>
        Math.Clamp((seconds * 1000 - fromMs) / lengthMs, 0, 1);
    /// <summary>
    /// Not clamped: Mix(2, 4, 1.5) gives 5, so callers clamp progress themselves where needed.
    /// </summary>
    static float Mix(float from, float to, double progress) => from + (to - from) * (float)progress;

    /// <summary>
    /// On the Paper skin it mixes toward the palette ink; otherwise each channel moves toward 255.
    /// For example, R 100 with amount 0.3 gives 100 + 155 × 0.3 = 146. Alpha is kept in both cases.
    /// </summary>
    static Color Lighter(Color colour, float amount) =>
        OverlaySkin.Current.Kind == OverlaySkinKind.Paper
            ? Color.FromArgb(colour.A, OverlayCapsule.Mix(colour, OverlayPalette.Ink, amount))
            : Color.FromArgb(colour.A, (int)(colour.R + (255 - colour.R) * amount),
                (int)(colour.G + (255 - colour.G) * amount), (int)(colour.B + (255 - colour.B) * amount));

    // The wait for an undo's question: 333 ms at full, ease to three-quarters
    // over 167 ms, at thirty-five per cent by the end of the undo window.
    internal static float UndoWaitLight(double phaseSeconds)
    {
        // Counts time through UndoOfferClock, not raw phase time. At 400 ms the light is 1 - 0.25
        // × Ease(0.4); once ms reaches the policy's CanceledUndoVisible it stays at 0.35.
        var ms = UndoOfferClock.Counted(phaseSeconds) * 1000;
        var lastMs = OverlayTimePolicy.CanceledUndoVisible.TotalMilliseconds;
        if (ms <= 333) return 1;
        // The dim between 333 and 500 ms takes 0.25, and the later linear stage takes another 0.4,
        // for a final level of 0.35.
        if (ms <= 500) return 1 - 0.25f * (float)OverlayMotion.Transform.Ease((ms - 333) / 167);
        return 0.75f - 0.4f * (float)Math.Clamp((ms - 500) / (lastMs - 500), 0, 1);
    }
    // 1.6 s breath, amplitude ±0.10.
    static float WaitBreath(double seconds, double fromMs) =>
        0.10f * (float)Math.Sin(2 * Math.PI * (seconds - fromMs / 1000) / 1.6);
    // From 167 ms, dims over 250 ms to the rest level: uniformly dimmer, nothing removed or shifted.
    static float SceneRest(double seconds) =>
        1 - 0.45f * (float)OverlayMotion.Transform.Ease(Part(seconds, 167, 250));
    /// <summary>
    /// A 1.3 power curve that makes quiet input smaller: 0.5 becomes about 0.41. Input is clamped
    /// to 0..1.
    /// </summary>
    static float Sized(float body) => MathF.Pow(Math.Clamp(body, 0, 1), 1.3f);

    /// <summary>
    /// Three dots sit at 25 %, 50 % and 75 % of the width. The pose holds x, y, radius and alpha
    /// for each dot, twelve floats in all.
    /// </summary>
    static void DrawAmber(Graphics g, SizeF size, OverlayLook look, Color accent, OverlaySceneFrame f)
    {
        var width = size.Width;
        var height = size.Height;
        var scale = height / LogicalSize.Height;
        var pose = Pose(f, 3 * 4);
        var moving = pose != null;
        var s = f.PhaseSeconds;
        var motion = look.Motion;
        // Gives each dot its own shade: the second is 30 % lighter, the third 55 %.
        Color[] colours = [accent, Lighter(accent, 0.30f), Lighter(accent, 0.55f)];
        // The halo adds at least 2 px and otherwise 17 % of the height to every glow radius.
        var haloRadius = Math.Max(2f, height * 0.17f);

        // Done after 167 ms, or a still Done frame, draws one merged glow at 92 % of the width.
        // The first 167 ms go through the Done case in the loop, where the dots gather.
        if (f.Phase is OverlayScenePhase.Done && (!moving || s * 1000 >= 167))
        {
            // A still frame uses a pulse of 333 and a fixed light of 0.9. When moving, the light
            // eases from 1 to 0.55 over 333 ms.
            var pulse = moving ? s * 1000 - 167 : 333;
            var dotRadius = height * 0.30f * (0.96f + 0.04f * (float)OverlayMotion.Spring(pulse));
            var light = moving ? 1 - 0.45 * OverlayMotion.Exit.Ease(pulse / 333) : 0.9;
            Glow(g, width * 0.92f, height / 2, dotRadius + haloRadius, colours[1], light);
            for (var i = 0; i < 3; i++)
            {
                // The same merged geometry goes into all three pose slots, so the next phase
                // starts every dot from that one point.
                SetGeometry(i, (width * 0.92f, height / 2, dotRadius, (float)light));
            }
            return;
        }

        var cross = pose?.Previous == OverlayScenePhase.Canceled;
        for (var i = 0; i < 3; i++)
        {
            (float x, float y, float amplitude, float alpha) geometry;
            var lift = 0f;
            switch (f.Phase)
            {
                case OverlayScenePhase.Working:
                {
                    // After an undo the dot rises from where it was dropped.
                    var lifted = cross && pose!.Previous == OverlayScenePhase.Canceled;
                    // The lift after an undo takes 167 ms; otherwise it takes 250 ms.
                    var liftMs = lifted ? 167d : 250;
                    // Slow enlarges the dot by up to 20 % at Slow = 1.
                    var size2 = height * 0.22f * (1 + 0.2f * (float)f.Slow);
                    var resting = (AntX(i), height * 0.55f, size2, 0.9f);
                    if (!moving)
                    {
                        geometry = resting;
                        break;
                    }
                    // During the lift each dot tweens from its last pose geometry, or from the
                    // raised fallback, to its resting spot.
                    if (s * 1000 < liftMs)
                    {
                        var onset = lifted ? OverlayMotion.Enter : OverlayMotion.Transform;
                        geometry = Tween(From(i, Raised(i)), resting,
                            onset.Ease(s * 1000 / liftMs));
                        break;
                    }
                    // The loop starts where the ant rests, so x stays continuous;
                    // motion scales the carry term.
                    var q = (AntX(i) / width - 0.05) / 0.9
                        + (f.CarrySeconds * 1000 - liftMs) / 900 * motion;
                    // Keeps only the fractional part, so q wraps into 0..1 and the dot loops.
                    q -= Math.Floor(q);
                    // The dot fades in over the first 18.5 % of a lap and out over the last 9.2 %,
                    // and is fully visible in between.
                    var y = q < 0.185 ? OverlayMotion.Enter.Ease(q / 0.185)
                        : q > 0.908 ? 1 - OverlayMotion.Exit.Ease((q - 0.908) / 0.092) : 1;
                    geometry = (width * (0.05f + 0.90f * (float)q), height * 0.55f, size2,
                        0.9f * (float)y);
                    break;
                }
                case OverlayScenePhase.Done:
                    // The dots gather at the right end over 167 ms.
                    var done = (width * 0.92f, height / 2, height * 0.22f, 0.9f);
                    // Each dot's start is its pose geometry, or its resting spot if there is none.
                    geometry = Tween(From(i, (AntX(i), height * 0.55f, height * 0.22f, 0.9f)), done,
                        OverlayMotion.Exit.Ease(s * 1000 / 167));
                    break;
                case OverlayScenePhase.Canceled:
                    // An ease-out dim with one sideways kick.
                    (float x, float y, float amplitude, float alpha) cancelled =
                        (AntX(i), height * 0.68f, height * 0.16f, 0.6f);
                    if (!moving)
                    {
                        geometry = cancelled;
                        break;
                    }
                    // The kick offsets only the drawn glow's x through lift; the pose keeps the
                    // unshifted geometry.
                    lift = -2 * scale * (float)OverlayMotion.Kick(s * 1000);
                    // Part holds progress at 0 until 83 ms, so the dot stays where it was before
                    // it sinks.
                    geometry = Tween(From(i, Raised(i)), cancelled, OverlayMotion.Exit.Ease(Part(s, 83, 250)));
                    // After 250 ms the wait light replaces the tweened alpha. The breath joins at
                    // 333 ms, where it starts from zero.
                    if (s * 1000 >= 250)
                    {
                        // The wait for the undo's question, then the breath.
                        geometry.alpha = 0.6f * UndoWaitLight(s)
                            + (s * 1000 >= 333 ? WaitBreath(s, 333) : 0);
                    }
                    break;
                default:
                    // When animated, each dot reads the frame's At value at its own offset, i × 7;
                    // otherwise it uses the overall level.
                    var focus = Math.Clamp((f.Animate ? f.At(i * 7) : f.Level) * motion, 0, 1);
                    var body = Sized(focus);
                    var speech = (float)f.Voice.Speaking;
                    // When not animating, AccentAge is infinite, so speaks is never under 167 and
                    // the accent is 0.
                    var speaks = (AccentAge(f) - i * 0.12) * 1000; // the 167 ms accent, staggered per ant
                    var accentLevel = speaks >= 0 && speaks < 167
                        ? 1f - (float)OverlayMotion.Exit.Ease(speaks / 167) : 0f;
                    // A still frame has no attention. A moving frame lets the accent raise it
                    // while speaking, scaled by whichever of speech and focus is larger.
                    var attention = !f.Animate ? 0
                        : moving ? Math.Clamp(Math.Max(focus, accentLevel * speech), 0, 1) * Math.Max(speech, focus)
                        : focus;
                    // Alpha is then mixed toward 0.95 by speech or by four times focus, so a focus
                    // of 0.25 alone reaches 0.95.
                    var alphaX = moving
                        ? 0.6f + 0.4f * (float)OverlayMotion.Wave(f.BreathSeconds, 3.2) : 0.9f; // floor 0.6
                    // The dot radius runs from 10 % to 38 % of the height as body rises.
                    var firstClearance = 0.10f + 0.28f * body;
                    // Each dot bobs by up to one scale unit with a 1.2 s period, the three dots
                    // 120° apart.
                    var bounce = moving
                        ? scale * speech * (float)Math.Sin(2 * Math.PI * f.Voice.LoopClock / 1.2 + i * 2 * Math.PI / 3)
                        : 0;
                    var activeDot = (AntX(i), height / 2f + bounce,
                        height * firstClearance, Mix(alphaX, 0.95f, Math.Min(1, Math.Max(speech, focus * 4))));
                    // At Quiet = 1 the radius shrinks to 75 % and the alpha is capped at 0.60.
                    if (f.Quiet > 0.001)
                    {
                        activeDot = (activeDot.Item1, activeDot.Item2, activeDot.Item3 * Mix(1f, 0.75f, f.Quiet),
                            Mix(activeDot.Item4, Math.Min(activeDot.Item4, 0.60f), f.Quiet));
                    }
                    SetGeometry(i, activeDot);
                    // Soft edges shrink from 0.6 to 0.08 of the core as attention grows.
                    // FocusLight switches to a solid disc once soft is 0.15 or less, which happens
                    // at about attention 0.87.
                    FocusLight(g, activeDot.Item1, activeDot.Item2, activeDot.Item3,
                        Mix(0.6f, 0.08f, attention), colours[i], activeDot.Item4, attention, scale);
                    // Skips the shared SetGeometry and Glow at the end of the loop, since this
                    // case has already stored and drawn its dot.
                    continue;
            }
            SetGeometry(i, geometry);
            Glow(g, geometry.Item1 + lift, geometry.Item2,
                Math.Max(0.5f, geometry.Item3) + haloRadius, colours[i], geometry.Item4);
        }

        float AntX(int i) => width * (0.25f + 0.25f * i);
        (float x, float y, float r, float alpha) Raised(int i) => (AntX(i), height / 2, height * 0.16f, 0.9f);
        // The pose's last geometry of this dot, else the fallback.
        (float x, float y, float r, float alpha) From(int i, (float x, float y, float r, float alpha) fallback) =>
            pose is { HasFrom: true }
                ? (pose.From[i * 4], pose.From[i * 4 + 1], pose.From[i * 4 + 2], pose.From[i * 4 + 3])
                : fallback;
        (float x, float y, float r, float alpha) Tween(
                (float x, float y, float r, float alpha) a, (float x, float y, float r, float alpha) b, double q) =>
            (Mix(a.x, b.x, q), Mix(a.y, b.y, q), Mix(a.r, b.r, q), Mix(a.alpha, b.alpha, q));
        // Does nothing without a pose. Slot i × 4 holds x, then y, radius and alpha.
        void SetGeometry(int i, (float x, float y, float r, float alpha) p)
        {
            if (pose is null)
            {
                return;
            }
            pose.Now[i * 4] = p.x;
            pose.Now[i * 4 + 1] = p.y;
            pose.Now[i * 4 + 2] = p.r;
            pose.Now[i * 4 + 3] = p.alpha;
        }
    }

    // Seconds since the voice onset last fired the accent; infinite when not animating.
    static double AccentAge(OverlaySceneFrame f)
    {
        // Has a side effect: when Fire reports a new onset, the current clock is stored as the
        // accent time in the frame's memory.
        if (f.Memory is not { } memory || !f.Animate)
        {
            return double.PositiveInfinity;
        }
        if (memory.Accent.Fire(f.Voice.Onset, f.ClockSeconds))
        {
            memory.AccentAt = f.ClockSeconds;
        }
        return f.ClockSeconds - memory.AccentAt;
    }

    // A listening dot: a solid disc when the soft edge is thin, else a gradient
    // wash, with a faint ring at high focus.
    static void FocusLight(Graphics g, float x, float y, float core, float soft, Color colour,
        double alpha, float focus, float u)
    {
        // Skips near-invisible or sub-pixel dots.
        if (alpha <= 0.01 || core <= 0.5f)
        {
            return;
        }
        // The soft edge is at least u wide.
        var haze = Math.Max(u, core * soft);
        if (soft <= 0.15f)
        {
            // The same disc, no wash.
            using var fill = new SolidBrush(Alpha(colour, alpha));
            g.FillEllipse(fill, x - core, y - core, core * 2, core * 2);
        }
        else
        {
            // For a PathGradientBrush, blend positions run from the boundary (0) to the centre
            // (1). The colour therefore rises from transparent at the outer edge to full at
            // distance core from the centre. For example, core 6 and haze 3 give a fully coloured
            // disc of radius 6 inside a 9 px fade.
            var outer = core + haze;
            using var path = new GraphicsPath();
            path.AddEllipse(x - outer, y - outer, outer * 2, outer * 2);
            using var brush = new PathGradientBrush(path)
            {
                CenterPoint = new PointF(x, y),
                CenterColor = Alpha(colour, alpha),
                SurroundColors = [Color.FromArgb(0, colour)],
                Blend = new Blend
                {
                    Positions = [0, haze / outer, 1],
                    Factors = [0, 1, 1],
                },
            };
            g.FillPath(brush, path);
        }
        if (focus > 0.6f)
        {
            // A thin lighter ring at 70 % of the core, with alpha 0.15 × focus × alpha, drawn only
            // when focus is above 0.6.
            using var ring = new Pen(Alpha(Lighter(colour, 0.55f), 0.15 * focus * alpha), Math.Max(1f, u));
            var reach = core * 0.7f;
            g.DrawEllipse(ring, x - reach, y - reach, reach * 2, reach * 2);
        }
    }

    // A soft light: a radial gradient that fades to transparent at the radius.
    static void Glow(Graphics g, float x, float y, float radius, Color colour, double alpha)
    {
        // Skips near-invisible or sub-pixel glows.
        if (alpha <= 0.01 || radius <= 0.5f)
        {
            return;
        }
        using var path = new GraphicsPath();
        path.AddEllipse(x - radius, y - radius, radius * 2, radius * 2);
        // The colour reaches 55 % of the centre colour 45 % of the way in from the edge, and full
        // colour only at the centre, which gives a soft falloff.
        using var brush = new PathGradientBrush(path)
        {
            CenterPoint = new PointF(x, y),
            CenterColor = Alpha(colour, alpha),
            SurroundColors = [Color.FromArgb(0, colour)],
            Blend = new Blend
            {
                Positions = [0, 0.45f, 1],
                Factors = [0, 0.55f, 1],
            },
        };
        g.FillPath(brush, path);
    }

    /// <summary>
    /// One light value is worked out per cell, the pose stores it per cell, and each cell is then
    /// drawn as a small square.
    /// </summary>
    static void DrawMatrix(Graphics g, SizeF size, OverlayLook look, Color accent, OverlaySceneFrame f)
    {
        var height = size.Height;
        var scale = height / LogicalSize.Height;
        var rows = MatrixRows;
        var middle = rows / 2;
        // The dot pitch scales with the overlay; each dot leaves a 2 px gap.
        var pitch = Math.Max(3, (int)Math.Round(4 * scale, MidpointRounding.AwayFromZero));
        var dot = pitch - 2;
        // For width 148, pitch 4 and dot 2: (148 - 2) / 4 + 1 = 37 columns. The count is kept
        // between 4 and MatrixColumns.
        var columns = Math.Min(MatrixColumns, Math.Max(4, ((int)size.Width - dot) / pitch + 1));
        var gridWidth = (columns - 1) * pitch + dot;
        var gridHeight = (rows - 1) * pitch + dot;
        // Centres the grid. The + 1 puts an odd spare pixel on the left.
        var left = ((int)size.Width - gridWidth + 1) / 2;
        var top = ((int)size.Height - gridHeight) / 2;

        // One pose float per cell, in row-major order, matching index below.
        var pose = Pose(f, columns * rows);
        var moving = pose != null;
        var s = f.PhaseSeconds;
        var motion = look.Motion;
        var speaking = (float)f.Voice.Speaking;
        var walking = moving && pose!.Previous == OverlayScenePhase.Canceled;
        // The accent only counts while listening; every other phase sees an infinite age.
        var accentAge = f.Phase == OverlayScenePhase.Listening ? AccentAge(f) : double.PositiveInfinity;

        using var brush = new SolidBrush(accent);
        var mode = g.PixelOffsetMode;
        var smoothing = g.SmoothingMode;
        // A half pixel offset with no smoothing lands integer rectangles on whole pixels. The
        // finally block restores the caller's modes.
        g.PixelOffsetMode = PixelOffsetMode.Half;
        g.SmoothingMode = SmoothingMode.None;
        try
        {
            for (var row = 0; row < rows; row++)
            {
                for (var column = 0; column < columns; column++)
                {
                    var index = row * columns + column;
                    var levelRow = rows - 1 - row;     // 0 bottom .. 6 top
                    float steps;
                    switch (f.Phase)
                    {
                        case OverlayScenePhase.Working:
                            // A wave walks across from the left.
                            var liftMs = walking ? 167d : 250;
                            if (!moving)
                            {
                                // A still frame places the wave's head at the middle column.
                                steps = MatrixWaveStep(column, row, columns / 2d);
                            }
                            else if (s * 1000 < liftMs)
                            {
                                // During the lift every cell tweens from its previous light toward
                                // one lit cell at the left of the middle row.
                                var lit = column == 0 && row == middle ? 1f : 0f;
                                var progress = (walking ? OverlayMotion.Enter : OverlayMotion.Exit)
                                    .Ease(s * 1000 / liftMs);
                                steps = Mix(WalkFrom(index), lit, progress);
                            }
                            else
                            {
                                // One lap takes 900 ms of carry time divided by motion. The head
                                // runs from -1 to columns + 5, so the wave enters from off the
                                // left and its tail leaves off the right.
                                var valueX = (f.CarrySeconds * 1000 - liftMs) / 900 * motion;
                                steps = MatrixWaveStep(column, row,
                                    -1 + ((valueX - Math.Floor(valueX)) * (columns + 6)));
                            }
                            break;
                        case OverlayScenePhase.Done:
                            // A wave sweeps across: the last two columns light fully,
                            // the rest settle at 0.40.
                            var trailing = column >= columns - 2;
                            if (!moving)
                            {
                                steps = 0.6f;
                            }
                            else if (s * 1000 < 167)
                            {
                                var progress = (float)OverlayMotion.Exit.Ease(s * 1000 / 167);
                                // Column c starts turning at progress c / (columns + 1). The
                                // trailing columns go to 1 and the rest to LedSteps[1], which is
                                // 0.4.
                                var wave = Math.Clamp(progress * (columns + 1) - column, 0, 1);
                                steps = Mix(WalkFrom(index), trailing ? 1f : LedSteps[1], wave);
                            }
                            else
                            {
                                var remain = s * 1000 - 167;
                                // After 167 ms the trailing columns ease from 1 to 0.55 over 333
                                // ms, while the others fall from 0.4 to about 0.22 through
                                // SceneRest.
                                steps = trailing
                                    ? 1 - 0.45f * (float)OverlayMotion.Exit.Ease(remain / 333)
                                    : LedSteps[1] * SceneRest(s);
                                // The last two columns swell like the amber dot.
                                if (column >= columns - 2)
                                {
                                    // The spring scale is capped at full light.
                                    steps = Math.Min(1f,
                                        steps * (0.96f + 0.04f * (float)OverlayMotion.Spring(remain)));
                                }
                            }
                            break;
                        case OverlayScenePhase.Canceled:
                            // Ease-out; the bottom row stays dim and waits for the undo.
                            var from = levelRow == 0 ? WalkTrail : 0f;
                            if (!moving)
                            {
                                steps = from;
                            }
                            else
                            {
                                steps = Mix(WalkFrom(index), from, OverlayMotion.Exit.Ease(s * 1000 / 250));
                                if (levelRow == 0 && s * 1000 >= 250)
                                {
                                    // After 250 ms the bottom row switches to the wait light, with
                                    // the breath starting from zero at 250 ms.
                                    steps = WalkTrail * UndoWaitLight(s) + WaitBreath(s, 250);
                                }
                            }
                            break;
                        default:
                            steps = MatrixSoundedStep(column, row);
                            break;
                    }

                    // Walk continuity across phases: each cell's current light.
                    if (pose != null)
                    {
                        // The pose stores the raw value, before the LedOff floor and before the
                        // bare skip.
                        pose.Now[index] = steps;
                    }
                    // Bare frames leave unlit cells out entirely instead of drawing them at
                    // LedOff.
                    if (f.Bare && steps <= LedOff + 0.02f) continue;
                    brush.Color = Alpha(accent, Math.Max(LedOff, Math.Clamp(steps, 0, 1)));
                    // Each dot is a small square with clipped corners.
                    var x = left + column * pitch;
                    var y = top + row * pitch;
                    // Dots under 3 px are plain squares. Larger dots are drawn as three rectangles
                    // that leave each corner pixel unlit.
                    if (dot < 3)
                    {
                        g.FillRectangle(brush, x, y, dot, dot);
                    }
                    else
                    {
                        g.FillRectangle(brush, x, y + 1, dot, dot - 2);
                        g.FillRectangle(brush, x + 1, y, dot - 2, 1);
                        g.FillRectangle(brush, x + 1, y + dot - 1, dot - 2, 1);
                    }
                }
            }
        }
        finally
        {
            g.PixelOffsetMode = mode;
            g.SmoothingMode = smoothing;
        }

        // Listening: each column's rows light by loudness, with the accent,
        // a shimmer and a middle row that never goes fully dark.
        float MatrixSoundedStep(int column, int row)
        {
            // Each column reads the frame's FlowAt value at column × 2 when animated, and the
            // level otherwise.
            var focus = Sized((f.Animate ? f.FlowAt(column * 2) : f.Level) * motion);
            if (f.Quiet > 0.001)
            {
                focus *= 1 - WalkTrail * (float)f.Quiet;
            }
            // Lit height is focus × 3.5 minus the distance from the middle row. At focus 1 the
            // middle row scores 3.5 and the rows three away score 0.5, which is 2 steps. At focus
            // 0.3 the middle gives 1.05, which is 3 steps, and the neighbouring rows give 0.05,
            // which is 1 step.
            var height = focus * 3.5f - Math.Abs(row - middle);
            var steps = height >= 1 ? 3 : height >= 0.5f ? 2 : height > 0 ? 1 : 0;
            var light = LedSteps[steps];
            // For 167 ms after an accent, the first two columns ease one LedSteps level brighter.
            if (column <= 1 && steps > 0 && accentAge * 1000 < 167)
            {
                light = Mix(light, LedSteps[Math.Min(3, steps + 1)],
                    1 - OverlayMotion.Exit.Ease(accentAge * 1000 / 167));
            }
            if (steps > 0 && moving)
            {
                // Fixed per-cell phase in whole degrees, built from two primes, so cells shimmer
                // out of step. The shimmer scales light between 85 % and 100 % on a 1.6 s cycle.
                var phaseI = ((column * 7919 + row * 104729) % 360) * Math.PI / 180;
                light *= 0.85f + 0.15f * (float)(0.5 + 0.5 * Math.Sin(2 * Math.PI * f.Voice.LoopClock / 1.6 + phaseI));
                if (f.HearsVoice)
                {
                    // While a voice is heard, presence scales the light: at zero presence
                    // off-middle rows drop to 25 % and the middle row to 60 %.
                    light *= Mix(row != middle ? 0.25f : 0.6f, 1f, f.Animate ? f.PresenceAt(column * 2) : speaking);
                }
            }
            if (row == middle && moving)
            {
                // When moving, the middle row gets a floor above LedOff. That floor fades out as
                // speaking rises.
                light = Math.Max(light, LedOff + 0.22f * (1 - speaking)
                    * (float)OverlayMotion.Wave(f.BreathSeconds, 3.2));
            }
            return light;
        }
        // The middle three rows only. With the head at position 10, columns 8 to 10 are full,
        // column 7 is 0.6, column 6 is 0.3 and column 11 is 0. A fractional head lights the column
        // ahead partly.
        float MatrixWaveStep(int column, int row, double position)
        {
            if (Math.Abs(row - middle) > 1) return 0;
            var feather = position - column;
            if (feather < -1) return 0;
            if (feather < 0) return (float)(1 + feather);
            if (feather < 3) return 1;
            if (feather < 4) return 0.6f;
            if (feather < 5) return 0.3f;
            return 0;
        }
        // Without a pose or From values, cells start dark.
        float WalkFrom(int index) => pose != null && pose.HasFrom ? pose.From[index] : 0;
    }

    // The ASCII line's geometry in pixels: prompt, first cell, pitch, bar width,
    // baseline, full bar height, cursor thickness and cell count.
    internal readonly record struct AsciiLine(int PromptX, int First, int Pitch, int Bar, int Baseline, int Full,
        int Cursor, int Cells)
    {
        internal int CellX(int cell) => First + cell * Pitch;
        /// <summary>
        /// The x just past the last cell, where the Done block is drawn.
        /// </summary>
        internal int Door => CellX(Cells);
        /// <summary>
        /// With Full 16, k = 3 gives round(16 × 3 / 8) = 6, k ≥ 8 gives 16, and k ≤ 0 gives 0.
        /// </summary>
        internal int Step(int k) => k > 0 ? Px(Math.Min(k, AsciiSteps) * Full / (float)AsciiSteps) : 0;
    }

    /// <summary>
    /// Rounds halves away from zero, so 2.5 becomes 3.
    /// </summary>
    static int Px(float value) => (int)Math.Round(value, MidpointRounding.AwayFromZero);

    /// <summary>
    /// With u = 1 and width 148: pitch 8, bar 6, first 16, and floor((148 - 16 - 6) / 8) = 15
    /// cells, clamped to 14. The default width always gives AsciiCells.
    /// </summary>
    internal static AsciiLine AsciiGeometry(float u, float width = float.MaxValue)
    {
        var pitch = Math.Max(3, Px(8 * u));
        // The gap between bars is at least 2 px and otherwise a quarter of the pitch.
        var bar = pitch - Math.Max(2, pitch / 4);
        var first = Px(16 * u);
        var cells = (int)Math.Clamp(Math.Floor(((double)width - first - bar) / pitch), 4, AsciiCells);
        return new AsciiLine(
            PromptX: Px(6 * u),
            First: first,
            Pitch: pitch,
            Bar: bar,
            Baseline: Px(21 * u),
            Full: Px(16 * u),
            Cursor: Math.Max(2, (int)(2 * u)),
            Cells: cells);
    }

    // The number of steps (0..8) a bar rises for a voice level.
    internal static int AsciiStepFor(float body)
    {
        // A body of 0.5 gives level ≈ 0.41 and ceil(3.25) = 4 steps. Any level up to 0.02 counts
        // as silence.
        var level = Sized(body);
        return level <= 0.02f ? 0 : Math.Clamp((int)Math.Ceiling(level * AsciiSteps), 1, AsciiSteps);
    }

    // The cell the walking caret stands on for a carry position.
    internal static int AsciiWalkAt(double carries, int cells = AsciiCells) => Math.Min(cells, (int)((carries - Math.Floor(carries)) * (cells + 1)));

    /// <summary>
    /// Sets per-cell heights and alphas plus the caret, door, cursor and flash lights for the
    /// phase, records them in the pose, and then draws bars, dashes, blocks and chevrons.
    /// </summary>
    static void DrawAscii(Graphics g, SizeF size, OverlayLook look, Color accent, OverlaySceneFrame f)
    {
        var u = size.Height / LogicalSize.Height;
        var line = AsciiGeometry(u, size.Width);
        var cells = line.Cells;
        // Pose layout: AsciiCells heights, then the walk position, then the caret light.
        var pose = Pose(f, AsciiCells + 2);
        var moving = pose != null;
        var s = f.PhaseSeconds;
        var ms = s * 1000;
        var motion = look.Motion;
        // Sized for the maximum cell count; only the first line.Cells entries are drawn.
        var heights = new float[AsciiCells];
        var alphas = new float[AsciiCells];
        // Defaults; each phase below overrides its own part of the frame.
        var accentLight = 0.22f + 0.10f * (float)Math.Clamp(f.Warmth, 0, 1);
        var glyphLight = accentLight;                  // the dashes of empty cells
        var caretLight = 1f;                           // the prompt chevron
        var doorAlpha = 0f;                            // the block after the last cell
        var cursorAlpha = 0f;                          // the cursor block in the first cell
        var flash = 0f;                                // the first bar's accent
        var walkAt = -1;
        var firstSteps = 0;                            // the first bar's steps
        switch (f.Phase)
        {
            case OverlayScenePhase.Working:
            {
                var liftMs = pose?.Previous == OverlayScenePhase.Canceled ? 167d : 250;
                caretLight = Mix(1f, 0.75f, f.Slow);
                if (!moving)
                {
                    // A still Working frame stands the caret mid-line, with the cells before it
                    // lit.
                    walkAt = line.Cells / 2;
                    PaintWhite(walkAt, WalkTrail);
                }
                else if (ms < liftMs)
                {
                    if (pose!.Previous == OverlayScenePhase.Canceled)
                    {
                        // After an undo the bars rise to one step at 0.6 and
                        // the caret returns.
                        var progress = OverlayMotion.Enter.Ease(ms / liftMs);
                        for (var i = 0; i < cells; i++)
                        {
                            heights[i] = Mix(WalkFrom(i, 0), line.Step(1), progress);
                            alphas[i] = 0.6f;
                        }
                        caretLight = Mix(WalkFrom(AsciiCells + 1, 0.6f), caretLight, progress);
                    }
                    else
                    {
                        var progress = OverlayMotion.Transform.Ease(ms / liftMs);
                        for (var i = 0; i < cells; i++)
                        {
                            heights[i] = Mix(WalkFrom(i, 0), 0, progress);
                            // The bars fall to nothing, but their alpha keeps the brightness of
                            // the starting height.
                            alphas[i] = GlyphAlpha(i, WalkFrom(i, 0));
                        }
                        caretLight = Mix(WalkFrom(AsciiCells + 1, 1), caretLight, progress);
                    }
                }
                else
                {
                    // Walks with the same 900 ms lap timing and lift offset as the other looks.
                    walkAt = AsciiWalkAt((f.CarrySeconds * 1000 - liftMs) / 900 * motion, line.Cells);
                    PaintWhite(walkAt, WalkTrail);
                }
                break;
            }
            case OverlayScenePhase.Done:
            {
                // The walk fills every cell, dims to rest, and a block lights
                // after the last cell.
                if (!moving)
                {
                    doorAlpha = 1;
                    caretLight = DoneRest;
                    glyphLight = accentLight * DoneRest;
                }
                else
                {
                    // The caret eases to full over 167 ms while SceneRest dims the whole scene
                    // after 167 ms.
                    caretLight = Mix(WalkFrom(AsciiCells + 1, 1), 1,
                        OverlayMotion.Enter.Ease(Part(s, 0, 167))) * SceneRest(s);
                    glyphLight = accentLight * SceneRest(s);
                    if (ms < 167)
                    {
                        // The walk runs from its pose position to the last cell. The cast
                        // truncates, so the caret steps cell by cell.
                        walkAt = Math.Min(line.Cells, (int)Mix(WalkFrom(AsciiCells, 0), line.Cells,
                            OverlayMotion.Exit.Ease(ms / 167)));
                        PaintWhite(walkAt, WalkTrail);
                    }
                    else
                    {
                        // Every cell holds one dimmed step. The door fades in between 167 and 250
                        // ms, then eases down to 0.55 by 500 ms.
                        PaintWhite(line.Cells, WalkTrail * SceneRest(s));
                        doorAlpha = ms < 250
                            ? (float)OverlayMotion.Enter.Ease(Part(s, 167, 83))
                            : 1 - 0.45f * (float)OverlayMotion.Exit.Ease(Part(s, 250, 250));
                    }
                }
                break;
            }
            case OverlayScenePhase.Canceled:
            {
                // The bars fall away left to right, the caret dims to 0.6 and
                // the dashes wait for the undo at 0.42.
                if (!moving)
                {
                    caretLight = 0.6f;
                    glyphLight = 0.45f;
                    break;
                }
                for (var i = 0; i < cells; i++)
                {
                    var from = WalkFrom(i, 0);
                    // Cell i starts falling at i × 83 / (cells - 1) ms, so the last cell starts at
                    // 83 ms. Each cell falls over 167 ms. Cells is at least 4, so the divisor is
                    // never zero.
                    var progress = OverlayMotion.Exit.Ease(Part(s, i * 83d / (cells - 1), 167));
                    heights[i] = Mix(from, 0, progress);
                    alphas[i] = GlyphAlpha(i, from);
                }
                caretLight = Mix(WalkFrom(AsciiCells + 1, 1), 0.6f, OverlayMotion.Exit.Ease(Part(s, 0, 250)));
                var waiting = 0.42f * UndoWaitLight(s) + (ms >= 250 ? WaitBreath(s, 250) : 0);
                // The dashes move from the base light to the waiting light over 250 ms.
                glyphLight = Mix(accentLight, waiting, OverlayMotion.Transform.Ease(Part(s, 0, 250)));
                break;
            }
            default:
            {
                // The bars rise with the voice; quiet lowers the ceiling and
                // dims them.
                var bare = !f.Animate;
                var quieted = (float)Math.Clamp(f.Quiet, 0, 1);
                // Caps the bar steps at 8 when not quiet and at round(5.5) = 6 at full quiet;
                // Quiet 0.5 gives 7.
                var character = Px(Mix(8, 5.5f, quieted));
                var body = Sized(Math.Clamp(f.Level * motion, 0, 1));
                for (var i = 0; i < cells; i++)
                {
                    var focus = Math.Clamp((bare ? f.Level : f.FlowAt(i * 4)) * motion, 0, 1);
                    var steps = Math.Min(character, AsciiStepFor(focus));
                    if (i == 0)
                    {
                        firstSteps = steps;
                    }
                    heights[i] = line.Step(steps);
                    var present = bare ? (float)f.Voice.Speaking : f.PresenceAt(i * 4);
                    // Bar alpha runs from 0.5 to 1 with loudness, then fades toward the right,
                    // with the last cell at 0.45 of that.
                    var glyph = (moving && f.HearsVoice ? 0.5f + 0.5f * body * present : 0.5f + 0.5f * Sized(focus))
                        * (1 - DoneRest * i / (cells - 1));
                    if (moving && f.HearsVoice)
                    {
                        glyph *= Mix(WalkTrail, 1f, present);
                    }
                    // Quiet moves the alpha toward a cap of 0.6.
                    alphas[i] = Mix(glyph, Math.Min(glyph, 0.6f), quieted);
                }
                // The cursor: a block in the first cell while nothing is heard.
                if (heights[0] <= 0 && (bare || f.Voice.Speaking < 0.5))
                {
                    cursorAlpha = moving ? 0.6f + 0.4f * (float)OverlayMotion.Wave(s, 1.6) : 0.8f;
                }
                // The accent: the first bar flashes for 167 ms.
                var accentMs = AccentAge(f) * 1000;
                if (moving && firstSteps > 0 && accentMs < 167)
                {
                    flash = 1 - (float)OverlayMotion.Exit.Ease(accentMs / 167);
                }
                break;
            }
        }
        if (pose != null)
        {
            // Walk continuity: the next phase starts from these heights, the
            // walk position and the caret light.
            Array.Copy(heights, pose.Now, AsciiCells);
            // When nothing walks, Done records the full cell count and other phases record 0, so
            // the next phase's walk starts there.
            pose.Now[AsciiCells] = walkAt >= 0 ? walkAt
                : f.Phase == OverlayScenePhase.Done ? line.Cells : 0;
            pose.Now[AsciiCells + 1] = caretLight;
        }

        using var brush = new SolidBrush(accent);
        var mode = g.PixelOffsetMode;
        var smoothing = g.SmoothingMode;
        g.PixelOffsetMode = PixelOffsetMode.Half;
        g.SmoothingMode = SmoothingMode.None;
        try
        {
        // Each cell shows a bar if it has height, and otherwise a 1 px dash on the baseline. Cell
        // 0 leaves out the dash while the cursor is shown.
        for (var i = 0; i < line.Cells; i++)
        {
            var x = line.CellX(i);
            var height = Px(heights[i]);
            if (height > 0)
            {
                brush.Color = Alpha(accent, alphas[i]);
                g.FillRectangle(brush, x, line.Baseline - height, line.Bar, height);
            }
            else if (i != 0 || cursorAlpha <= 0)
            {
                brush.Color = Alpha(accent, glyphLight);
                g.FillRectangle(brush, x, line.Baseline - 1, line.Bar, 1);
            }
        }
        // The accent: the top two steps of the first bar flash lighter.
        if (flash > 0.004f)
        {
            var firstHeight = line.Step(firstSteps);
            // Lights only the top two steps: with 5 steps, the flash covers the span from step 3
            // to step 5.
            var floor = line.Step(Math.Max(0, firstSteps - 2));
            brush.Color = Alpha(Lighter(accent, WalkTrail), alphas[0] * flash);
            g.FillRectangle(brush, line.CellX(0), line.Baseline - firstHeight, line.Bar, firstHeight - floor);
        }
        // The cursor block in the first cell, then the block after the last cell.
        if (cursorAlpha > 0.004f)
        {
            brush.Color = Alpha(accent, cursorAlpha);
            g.FillRectangle(brush, line.CellX(0), line.Baseline - line.Cursor, line.Bar, line.Cursor);
        }
        if (doorAlpha > 0.004f)
        {
            brush.Color = Alpha(accent, doorAlpha);
            g.FillRectangle(brush, line.Door, line.Baseline - line.Full, line.Bar, line.Full);
        }
        }
        finally
        {
            g.PixelOffsetMode = mode;
            g.SmoothingMode = smoothing;
        }

        // The prompt chevron, then the walking caret with a dimmer one behind it.
        var promptY = line.Baseline - 5 * u;
        Chevron(g, line.PromptX, promptY, 3 * u, 1.5f * u,
            Alpha(accent, caretLight));
        if (walkAt >= 0)
        {
            var half = 3 * u;
            var glyph = Math.Max(1.5f, 1.5f * u);
            // The caret sits at the cell's centre, with a 0.4-alpha copy one cell behind.
            Chevron(g, line.CellX(walkAt) + line.Bar / 2f, promptY, half, glyph, Alpha(accent, 1));
            if (walkAt > 0)
            {
                Chevron(g, line.CellX(walkAt - 1) + line.Bar / 2f, promptY, half, glyph,
                    Alpha(accent, 0.4));
            }
        }

        float WalkFrom(int index, float fallback) => pose != null && pose.HasFrom ? pose.From[index] : fallback;

        // Taller bars are brighter; the light falls off by up to 55 % toward the right.
        float GlyphAlpha(int i, float height) => (0.5f + 0.5f * Math.Clamp(height / line.Full, 0, 1)) * (1 - DoneRest * i / (line.Cells - 1));

        // Lights the first cells with one step at the given light.
        void PaintWhite(int upTo, float light)
        {
            for (var i = 0; i < Math.Min(upTo, line.Cells); i++)
            {
                heights[i] = line.Step(1);
                alphas[i] = light;
            }
        }
    }

    // A ">" prompt: two round-capped strokes meeting at the point.
    static void Chevron(Graphics g, float x, float y, float half, float stroke, Color colour)
    {
        if (colour.A == 0) return;
        using var pen = new Pen(colour, stroke) { StartCap = LineCap.Round, EndCap = LineCap.Round, LineJoin = LineJoin.Round };
        var rise = half * 0.6f;
        g.DrawLines(pen, [new PointF(x - rise, y - half), new PointF(x + rise, y), new PointF(x - rise, y + half)]);
    }

    /// <summary>
    /// The pose holds the curve's amplitude, alpha, drop and the dot's x. Here u is height / 34,
    /// unlike the other looks' 30-based scale.
    /// </summary>
    static void DrawTrail(Graphics g, SizeF size, OverlayLook look, Color accent, OverlaySceneFrame f)
    {
        var width = size.Width;
        var height = size.Height;
        var mid = height / 2;
        var u = height / 34f;
        var pose = Pose(f, 4);
        var moving = pose != null;
        var s = f.PhaseSeconds;
        var motion = look.Motion;
        var radius = 2.6f * u;
        var left = 4 * u;
        var right = width - 4 * u;
        // Slow widens the spacing between tail dots from 6u to at most 9u.
        var tailStep = (6f + 3 * (float)f.Slow) * u;

        switch (f.Phase)
        {
            case OverlayScenePhase.Working:
            {
                if (!moving)
                {
                    Line(0, WalkTrail, 0);
                    Dot(width / 2, 0.6f, false);
                    break;
                }
                // The curve flattens to a rest line while two dots walk across;
                // after an undo it settles faster.
                var transform = pose!.Previous == OverlayScenePhase.Canceled
                    ? OverlayMotion.Enter.Ease(Part(s, 0, 167))
                    : OverlayMotion.Transform.Ease(Part(s, 0, 250));
                // The curve tweens from its previous amplitude, alpha and drop to a flat line at
                // WalkTrail light.
                var visibility = Mix(PoseAt(0, 1), 0f, transform);
                var alpha = Mix(PoseAt(1, 1), WalkTrail, transform);
                var drop = Mix(PoseAt(2, 0), 0, transform);
                Line(visibility, alpha, drop * u);
                var dotX = PoseAt(3, width / 2);
                var walked = false;
                for (var i = 0; i < 2; i++)
                {
                    // Two walkers half a lap apart, after an 83 ms delay. The second one appears
                    // only once the first has gone half a lap.
                    var position = (f.CarrySeconds * 1000 - 83) / 900 * motion - i * 0.5;
                    if (position < 0) continue;
                    var frac = position - Math.Floor(position);
                    var fade = 83d / 900;
                    // A walker fades out over the last 83/900 of each lap. It fades in over
                    // 167/900 of its very first lap only, because that test uses position, not
                    // frac.
                    var opacity = frac > 1 - fade ? 1 - OverlayMotion.Exit.Ease((frac - (1 - fade)) / fade) : 1;
                    if (position < 167d / 900) opacity *= OverlayMotion.Enter.Ease(position / (167d / 900));
                    var x = left + (right - left) * (float)frac;
                    Dot(x, (float)opacity, true);
                    // Records the rightmost walker's x, so the Done phase starts its dot there.
                    // Before any walker appears, the pose's previous x is kept.
                    if (!walked || x > dotX) dotX = x;
                    walked = true;
                }
                SetPose(visibility, alpha, drop, dotX);
                break;
            }
            case OverlayScenePhase.Done:
            {
                var lineDrop = 5.5f * u;
                // The ring settles 5.5u in radius, just short of the right end.
                var settled = right - lineDrop - 1.5f * u;
                if (!moving)
                {
                    Line(0, 0.6f, 0, 0, 1.8f);
                    using var ring = new Pen(Alpha(accent, DoneSeconds), 1.6f * u);
                    g.DrawEllipse(ring, settled - lineDrop, mid - lineDrop, lineDrop * 2, lineDrop * 2);
                    break;
                }
                var x = PoseAt(3, width / 2);
                if (s * 1000 < 167)
                {
                    // Over 167 ms the line draws across while the dot travels
                    // to its resting place.
                    var progress = s * 1000 / 167;
                    var eased = (float)OverlayMotion.Enter.Ease(progress);
                    var riseX = left + (right - left) * eased;
                    using (var track = new Pen(Alpha(accent, 0.35), 1.8f * u))
                        g.DrawLine(track, left, mid, right, mid);
                    using (var drawn = new Pen(Alpha(accent, DoneSeconds), 1.8f * u))
                        g.DrawLine(drawn, left, mid, riseX, mid);
                    // The dot travels from the pose's x to the ring's centre while the line draws
                    // across.
                    var travel = Mix(x, settled, OverlayMotion.Exit.Ease(progress));
                    Dot(travel, 1, true);
                    SetPose(0, 0.8f, 0, travel);
                    break;
                }
                // Then the line dims to rest and the ring settles with a small
                // spring while it fades.
                var after = s * 1000 - 167;
                // Over 333 ms the ring fades from alpha 1 to 0.55 while Spring scales its radius
                // by up to ±4 %.
                var u0 = OverlayMotion.Exit.Ease(after / 333);
                var lineAlpha = 0.8f * SceneRest(s);
                using (var track = new Pen(Alpha(accent, lineAlpha), 1.8f * u))
                    g.DrawLine(track, left, mid, right, mid);
                var ringRadius = lineDrop * (0.96f + 0.04f * (float)OverlayMotion.Spring(after));
                using var ring2 = new Pen(Alpha(accent, 1 - 0.45 * u0), 1.6f * u);
                g.DrawEllipse(ring2, settled - ringRadius, mid - ringRadius, ringRadius * 2, ringRadius * 2);
                SetPose(0f, lineAlpha, 0, settled);
                break;
            }
            case OverlayScenePhase.Canceled:
            {
                // The curve flattens, fades to 0.6 and sinks 3 units, with one
                // sideways kick.
                if (!moving)
                {
                    Line(0, 0.6f, 3 * u);
                    break;
                }
                // Nothing moves for the first 83 ms, then the line settles by 250 ms.
                var eased = OverlayMotion.Exit.Ease(Part(s, 83, 250));
                var amplitude = Mix(PoseAt(0, 1), 0f, eased);
                var dropped = Mix(PoseAt(2, 0), 3, eased);
                var lineAlpha = Mix(PoseAt(1, 1), 0.6f, eased);
                // After 250 ms the line's alpha follows the undo wait light, and the breath joins
                // at 333 ms.
                if (s * 1000 >= 250)
                {
                    lineAlpha = 0.6f * UndoWaitLight(s)
                        + (s * 1000 >= 333 ? WaitBreath(s, 333) : 0);
                }
                var tilt = -2 * u * (float)OverlayMotion.Kick(s * 1000); // one shake, once
                Line(amplitude, lineAlpha, dropped * u, tilt);
                SetPose(amplitude, lineAlpha, dropped, PoseAt(3, width / 2));
                break;
            }
            default:
            {
                // The line follows the voice; loudness brightens it.
                if (!f.Animate)
                {
                    var body = Sized(f.Level * motion);
                    Line(0, 0.6f + 0.4f * body, 0, 0, 1.8f + 1.4f * body);
                    break;
                }
                // A level of 0.25 at motion 1 already gives full focus.
                var focus = Math.Min(1, f.Level * motion * 4);
                var pulse = Mix(moving ? 0.6f + 0.4f * (float)OverlayMotion.Wave(f.BreathSeconds, 3.2) : 1f, 1f, focus);
                var surface = Mix(1, 0.75f, f.Quiet);
                // held is stored as the pose amplitude only. The drawn line uses surface.
                var held = moving && f.HearsVoice ? surface * Mix(0.2f, 1f, f.Voice.Speaking) : surface;
                Line(surface, pulse, 0, 0, 1.8f, voiced: true);
                SetPose(held, pulse, 0, left);
                break;
            }
        }

        float PoseAt(int i, float fallback) => pose != null && pose.HasFrom ? pose.From[i] : fallback;

        void SetPose(float amplitude, float alpha, float drop, float dotX)
        {
            if (pose is null)
            {
                return;
            }
            pose.Now[0] = amplitude;
            pose.Now[1] = alpha;
            pose.Now[2] = drop;
            pose.Now[3] = dotX;
        }

        // Builds 34 points across the width and draws them twice: a wide faint glow stroke, then
        // the line itself. dy and dx shift the whole curve.
        void Line(float amplitude, float alpha, float dy, float dx = 0, float stroke = 1.8f, bool voiced = false)
        {
            if (alpha <= 0.01f) return;
            var points = new PointF[34];
            // The voiced line runs on the voice's clock, the others on the phase's.
            var tail = voiced ? f.Voice.AxisClock : s;
            for (var i = 0; i < 34; i++)
            {
                // The voiced line reads the frame's FlowAt values and the others read At values,
                // each at offset i × 2.
                var body = Sized((voiced ? f.FlowAt(i * 2) : f.At(i * 2)) * motion);
                if (voiced && moving && f.HearsVoice && f.Animate)
                {
                    body *= Mix(0.2f, 1f, f.PresenceAt(i * 2));
                }
                // Moving curves use TrailTaper. Still curves use a sine hump that is zero at both
                // ends.
                var taper = moving ? TrailTaper(i, 34) : (float)Math.Sin(Math.PI * i / 33);
                // Moving curves scroll their wave at 7 radians per second of their clock.
                var wave = moving ? Math.Sin(i * 0.85 - tail * 7.0) : Math.Sin(i * 0.85);
                points[i] = new PointF(dx + left + i / 33f * (right - left), mid + dy + (float)wave * body * height * 0.34f * taper * amplitude);
            }
            // The glow stroke's alpha grows with voice level or onset, from 0.10 to 0.40, scaled
            // by speaking when a voice is heard. Other lines use 0.22.
            var actualAmplitude = voiced
                ? 0.10 + 0.30 * Math.Clamp(Math.Max(f.Voice.Level, f.Voice.Onset), 0, 1) * (f.HearsVoice ? f.Voice.Speaking : 1)
                : 0.22;
            using var glowPen = new Pen(Alpha(accent, actualAmplitude * alpha), 5.4f * u)
            { StartCap = LineCap.Round, EndCap = LineCap.Round, LineJoin = LineJoin.Round };
            using var linePen = new Pen(Alpha(accent, alpha), stroke * u)
            { StartCap = LineCap.Round, EndCap = LineCap.Round, LineJoin = LineJoin.Round };
            // Cardinal curves with tension 0.5 pass through every point. The glow is drawn first
            // so the line sits on top.
            g.DrawCurve(glowPen, points, 0.5f);
            g.DrawCurve(linePen, points, 0.5f);
        }

        // With a tail, up to four ghost dots trail behind, each 15 % smaller and fainter: the
        // first has radius 0.85 and alpha factor 0.4. The tail stops at the left edge.
        void Dot(float x, float alpha, bool tail)
        {
            if (alpha <= 0.01f) return;
            using var brush = new SolidBrush(Alpha(accent, alpha));
            if (tail)
            {
                for (var i = 1; i <= 4; i++)
                {
                    var tailRadius = radius * (1 - i * 0.15f);
                    var tailX = x - i * tailStep;
                    if (tailX < left) break;
                    brush.Color = Alpha(accent, alpha * (0.5 - i * 0.1f));
                    g.FillEllipse(brush, tailX - tailRadius, mid - tailRadius, tailRadius * 2, tailRadius * 2);
                }
            }
            brush.Color = Alpha(accent, alpha);
            g.FillEllipse(brush, x - radius, mid - radius, radius * 2, radius * 2);
        }
    }

    /// <summary>
    /// For n = 34: i = 0 gives a head of 1/3, i = 1 gives 2/3, and the last point gives 0. At i =
    /// 29, fromTail is 4, so far is 0.5 - 0.5 cos(π/2) = 0.5.
    /// </summary>
    internal static float TrailTaper(int i, int n)
    {
        var fromTail = n - 1 - i;
        var far = fromTail >= 8 ? 1f : (float)(0.5 - 0.5 * Math.Cos(Math.PI * fromTail / 8.0));
        var head = i >= 2 ? 1f : (i + 1) / 3f;
        return Math.Min(far, head);
    }

    /// <summary>
    /// Draws a still-looking listening frame for a settings preview, from a made-up loudness
    /// history at level 1.
    /// </summary>
    internal static void DrawPreview(Graphics graphics, RectangleF box, OverlayLook look, Color accent, double clock = 1.1)
    {
        var history = new float[HistoryLength];
        for (var i = 0; i < history.Length; i++)
        {
            // Earlier indices get larger t, because t counts back from the clock in 1/60 s steps.
            var t = (history.Length - 1 - i) / 60.0 + clock;
            // Values stay between 0.25 and 0.8, since the product of the two sine terms lies
            // between 0 and 1.
            history[i] = (float)Math.Clamp(
                0.25 + 0.55 * Math.Abs(Math.Sin(t * 9.3)) * (0.6 + 0.4 * Math.Sin(t * 2.1)),
                0, 1);
        }
        // The font is created for this one call and disposed after Draw returns.
        using var font = new Font(DesktopAppearance.UiFace(), 9f);
        Draw(graphics, box, look, accent, Ink, font,
            new OverlaySceneFrame(OverlayScenePhase.Listening, 1, clock, history, Animate: true));
    }
}
