namespace GalvaRa.Shell.Win;

/// <summary>Pixel-art ant, load, cargo and nest sprites for the colony. Shapes
/// are drawn offscreen, cached per scale and stamped on whole pixels; the
/// nest's door is cut with a screen clip (MouthClip).</summary>
internal static class ColonySprites
{
    internal const float GasterReach = 6.69f;

    private const int Steps = 8;
    private const float Left = 9, Top = 18, Right = 9, Bottom = 3;

    internal const float NestScale = 800f / 700f;
    internal const float MoundRise = 8.8f;

    private const float NestMiddle = 6f;

    // The nest bitmap's extent in nest units around the door's ground point.
    private const float NestLeft = 5f;
    private const float NestTop = 9.4f;
    private const float NestWidth = 24f;
    private const float NestHeight = 10f;
    /// <summary>
    /// Per-thread cache, so the ImageAttributes are reached from one thread only and need no lock,
    /// unlike the Gate-guarded bitmap caches.
    /// </summary>
    [ThreadStatic] private static Dictionary<int, System.Drawing.Imaging.ImageAttributes>? _painted;

    // Scales are keyed as integers (u*20) so the caches stay bounded and equal
    // scales reuse one bitmap.
    private static readonly object Gate = new();
    private static readonly Dictionary<(int ink, int scale, int step, int dir, bool outline, bool shine), System.Drawing.Bitmap> AntCache = new();
    private static readonly Dictionary<(ColonyWorld.LoadKind, char, int accent, int scale, int height, int dir, bool outline), System.Drawing.Bitmap> LoadCache = new();
    private static readonly Dictionary<(ColonyCargo kind, int size, int accent, bool paper), System.Drawing.Bitmap> CargoCache = new();
    private static readonly Dictionary<(int kind_size, bool paper), System.Drawing.Bitmap[]?> WalkCache = new();
    private static readonly Dictionary<int, System.Drawing.Bitmap> NestCache = new();

    /// <summary>
    /// Rounds the scale to twentieths. For example, 1.25 and 1.26 both give key 25 (25.0 and 25.2
    /// round to 25), so scales within about 0.025 of each other share one cached bitmap.
    /// </summary>
    private static int Key(float scale) => (int)Math.Round(scale * 20f);

    private static void Trim<TKey>(Dictionary<TKey, System.Drawing.Bitmap> cache, int most) where TKey : notnull
    {
        // The caches stay bounded by clearing them whole once they grow too large.
        if (cache.Count <= most) return;
        // The bitmaps are disposed before clearing, so trimmed sprites release their GDI memory.
        foreach (var old in cache.Values) old.Dispose();
        cache.Clear();
    }

    internal static void Warm(int dpi, System.Drawing.Color accent)
    {
        // Prime the caches for the steady scale, so the first frames need no
        // sprite building.
        float u = OverlaySceneRenderer.LogicalSize.Height * Math.Max(96, dpi) / 96f / OverlaySceneRenderer.LogicalSize.Height;
        // Ant scale for the steady state. Warm only primes sprites with no outline and no shine,
        // at full alpha and full dim.
        float small = u * 1.2648221f;
        var ferry = OverlayPalette.Copper;
        // A throwaway target; the draws run only so the caches fill.
        using var canvas = new System.Drawing.Bitmap(8, 8, System.Drawing.Imaging.PixelFormat.Format32bppPArgb);
        using var graphics = System.Drawing.Graphics.FromImage(canvas);
        // Phases sit in the middle of each step so every step is cached once.
        for (int i = 0; i < Steps; i++)
        {
            // Half-step phases land in the middle of each bucket, so float error cannot move one
            // into its neighbour.
            float phaseInwards = (i + 0.5f) * MathF.PI * 2f / Steps;
            DrawAnt(graphics, 0, 0, small, 1, phaseInwards, ferry, 1, 1, false, false);
        }
        int seedSize = BrandPixels.Fit(CargoSizes, (int)Math.Round(u * 100f));
        foreach (ColonyCargo cargo in Enum.GetValues<ColonyCargo>())
            Cargo(cargo, seedSize, accent);
        WalkFrames(u);
        DrawNest(graphics, 0, 0, u, ferry, 0, 0);
    }

    /// <summary>An ant, cached per ink, scale, walk step, direction, outline
    /// and shine, and stamped with its origin at x/y.</summary>
    internal static void DrawAnt(System.Drawing.Graphics graphics, float x, float y, float scale, int dir, float phase,
        System.Drawing.Color ink, float alpha = 1f, float squash = 1, bool outline = true, bool shine = true, float dim = 1f)
    {
        // Folds any phase, negative or many turns, into [0, 2π) and then into one of Steps
        // buckets. For example, phase -0.1 becomes 2π-0.1, which is step 7. The final % Steps
        // covers float rounding that would otherwise give exactly 8.
        int step = (int)Math.Floor(((phase % (MathF.PI * 2f) + MathF.PI * 2f) % (MathF.PI * 2f)) / (MathF.PI * 2f) * Steps) % Steps;
        System.Drawing.Bitmap sprite;
        lock (Gate)
        {
            if (!AntCache.TryGetValue((ink.ToArgb(), Key(scale), step, dir, outline, shine), out sprite!))
            {
                // Trim runs before the insert, so the cache can reach 201 entries.
                Trim(AntCache, 200);
                // Renders at the rounded scale from the key, not the caller's exact scale, so the
                // cached sprite matches every scale that maps to this key.
                float s = Key(scale) / 20f;
                sprite = Render(s, Left, Top, Right, Bottom, dir, buffer =>
                    AntShape(buffer, s, step * MathF.PI * 2f / Steps, ink, 0, 0, 0, shine: shine), outline);
                AntCache[(ink.ToArgb(), Key(scale), step, dir, outline, shine)] = sprite;
            }
            float u = Key(scale) / 20f;
            Stamp(graphics, sprite, x, y, u, dir, alpha, Left, Right, Top, squash, dim);
        }
    }

    /// <summary>An ant whose lift, feeler sweep and head turn follow the job
    /// instead of the idle pose; drawn fresh each call.</summary>
    internal static void DrawAntLive(System.Drawing.Graphics graphics, float x, float y, float scale, int dir, float phase,
        System.Drawing.Color ink, float lift, float sweep, float alpha, float head = 0, float squash = 1, bool outline = true, int farAlpha = 150, bool shine = true)
    {
        using var sprite = Render(scale, Left, Top, Right, Bottom, dir, buffer =>
            AntShape(buffer, scale, phase, ink, lift, sweep, head, farAlpha, shine), outline);
        Stamp(graphics, sprite, x, y, scale, dir, alpha, Left, Right, Top, squash);
    }

    /// <summary>Cached color matrix for an alpha and dim multiplier; the
    /// integer keys bound the per-thread cache.</summary>
    private static System.Drawing.Imaging.ImageAttributes Painted(float alpha, float dim)
    {
        // Packs alpha into bits 8 to 15 and dim into bits 0 to 7. For example, alpha 0.5 and dim 1
        // give (128 << 8) | 255 = 33023. The matrix is rebuilt from the key itself, so equal keys
        // always mean equal matrices.
        int key = ((int)Math.Round(Math.Clamp(alpha, 0, 1) * 255) << 8)
            | (int)Math.Round(Math.Clamp(dim, 0, 1) * 255);
        var cache = _painted ??= [];
        if (cache.TryGetValue(key, out var cached)) return cached;
        // Bounded at 1024 entries by clearing the whole cache. The 65536 possible keys would
        // otherwise pile up.
        if (cache.Count >= 1024)
        {
            foreach (var stale in cache.Values) stale.Dispose();
            cache.Clear();
        }
        return cache[key] = Paint((key >> 8) / 255f, (key & 255) / 255f);
    }
    private static System.Drawing.Imaging.ImageAttributes Paint(float alpha, float dim)
    {
        var attributes = new System.Drawing.Imaging.ImageAttributes();
        attributes.SetColorMatrix(new System.Drawing.Imaging.ColorMatrix
        {
            Matrix00 = Math.Clamp(dim, 0, 1),
            Matrix11 = Math.Clamp(dim, 0, 1),
            Matrix22 = Math.Clamp(dim, 0, 1),
            Matrix33 = Math.Clamp(alpha, 0, 1),
        });
        return attributes;
    }

    /// <summary>Places a sprite so its origin lands at x/y on whole pixels,
    /// unscaled; squash narrows it horizontally, and alpha and dim below 1 go
    /// through a color matrix.</summary>
    private static void Stamp(System.Drawing.Graphics graphics, System.Drawing.Bitmap sprite,
        float x, float y, float scale, int dir, float alpha = 1, float originLeft = Left, float originRight = Right, float originTop = Top, float squash = 1, float dim = 1)
    {
        float gazeX = dir > 0 ? x - originLeft * scale : x - originRight * scale;
        float gazeY = y - originTop * scale;
        // The -1 undoes the one-pixel margin that Render adds on the left and top of every sprite.
        var fit = new System.Drawing.Point((int)Math.Round(gazeX) - 1, (int)Math.Round(gazeY) - 1);
        if (squash < 0.995f)
        {
            // The left edge moves toward x by the squash factor, so the sprite narrows around its
            // origin rather than around its left edge.
            var destination = new System.Drawing.Rectangle((int)Math.Round(x + (fit.X - x) * squash), fit.Y,
                Math.Max(1, (int)Math.Round(sprite.Width * squash)), sprite.Height);
            var squashedAttributes = Painted(alpha, dim);
            graphics.DrawImage(sprite, destination, 0, 0, sprite.Width, sprite.Height, System.Drawing.GraphicsUnit.Pixel, squashedAttributes);
            return;
        }
        // Values within 0.005 of 1 count as full, which skips the color matrix path.
        if (alpha >= 0.995f && dim >= 0.995f)
        {
            // Resting frames (no fade and no dim) draw without attributes.
            graphics.DrawImage(sprite, new System.Drawing.Rectangle(fit.X, fit.Y, sprite.Width, sprite.Height));
            return;
        }
        var attributes = Painted(alpha, dim);
        graphics.DrawImage(sprite, new System.Drawing.Rectangle(fit, sprite.Size), 0, 0, sprite.Width, sprite.Height,
            System.Drawing.GraphicsUnit.Pixel, attributes);
    }

    /// <summary>Draws a shape at scale into a new bitmap with a small margin,
    /// mirrored for dir &lt; 0, and optionally rings it with a dark outline.</summary>
    private static System.Drawing.Bitmap Render(float scale, float left, float top, float right, float bottom,
        int dir, System.Action<System.Drawing.Graphics> shape, bool outline = true)
    {
        // The +3 covers the one-pixel margin on each side for the outline offsets, plus the slack
        // lost to Ceiling.
        int width = (int)Math.Ceiling((left + right) * scale) + 3;
        int height = (int)Math.Ceiling((top + bottom) * scale) + 3;
        var buffer = new System.Drawing.Bitmap(width, height, System.Drawing.Imaging.PixelFormat.Format32bppPArgb);
        using (var graphics = System.Drawing.Graphics.FromImage(buffer))
        {
            graphics.Clear(System.Drawing.Color.Transparent);
            graphics.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;
            // Shifts the origin by the margin plus the left reach, or by the right reach when
            // mirrored. That keeps the origin on the same bitmap point after the flip, which
            // matches how Stamp subtracts originLeft or originRight by dir.
            graphics.TranslateTransform(1 + (dir > 0 ? left : right) * scale, 1 + top * scale);
            if (dir < 0) graphics.ScaleTransform(-1, 1);
            shape(graphics);
        }
        // Without an outline the shape buffer itself is returned. Otherwise it is copied into a
        // new bitmap and always disposed in the finally block.
        if (!outline) return buffer;
        var downsampled = buffer;
        try
        {
            var bordered = new System.Drawing.Bitmap(width, height, System.Drawing.Imaging.PixelFormat.Format32bppPArgb);
            using (var graphics = System.Drawing.Graphics.FromImage(bordered))
            {
                graphics.Clear(System.Drawing.Color.Transparent);
                using var hairline = new System.Drawing.Imaging.ImageAttributes();
                // Zeroes RGB, keeps 42% of the source alpha and adds a constant near-black color,
                // so every ring pixel is dark at 0.42 times the sprite's coverage.
                hairline.SetColorMatrix(new System.Drawing.Imaging.ColorMatrix(new[]
                {
                    new float[] { 0, 0, 0, 0, 0 }, new float[] { 0, 0, 0, 0, 0 },
                    new float[] { 0, 0, 0, 0, 0 }, new float[] { 0, 0, 0, 0.42f, 0 },
                    new float[] { 0.04f, 0.03f, 0.02f, 0, 1 },
                }));
                // Four one-pixel offset copies in translucent near-black form
                // the ring; the sprite itself goes on top.
                foreach (var (px, py) in new[] { (-1, 0), (1, 0), (0, -1), (0, 1) })
                    graphics.DrawImage(downsampled, new System.Drawing.Rectangle(px, py, width, height), 0, 0, width,
                        height, System.Drawing.GraphicsUnit.Pixel, hairline);
                // Drawn last so the sprite covers the inner half of the offset copies, leaving
                // only the one-pixel ring outside it.
                graphics.DrawImage(downsampled, new System.Drawing.Rectangle(0, 0, downsampled.Width, downsampled.Height));
            }
            return bordered;
        }
        finally
        {
            downsampled.Dispose();
        }
    }

    /// <summary>The ant in unit space: far legs, body, head with mandible,
    /// optional shine, two feelers and near legs.</summary>
    private static void AntShape(System.Drawing.Graphics graphics, float size, float phase, System.Drawing.Color ink,
        float lift, float sweep, float head, int farAlpha = 150, bool shine = true)
    {
        var accent = System.Drawing.Color.FromArgb(245, ink);
        var legColor = System.Drawing.Color.FromArgb(farAlpha, ink);
        using var pen = new System.Drawing.Pen(accent, 0.72f * size)
        {
            StartCap = System.Drawing.Drawing2D.LineCap.Round,
            EndCap = System.Drawing.Drawing2D.LineCap.Round,
            LineJoin = System.Drawing.Drawing2D.LineJoin.Round,
        };
        float bob = MathF.Sin(phase * 2f) * 0.14f;
        var hips = new[] { (1.9f, -2.9f), (0.9f, -2.8f), (-0.1f, -2.9f) };
        var reach = new[] { 1.9f, 0.2f, -1.9f };
        void Legs(bool near)
        {
            pen.Color = near ? accent : legColor;
            for (int j = 0; j < 3; j++)
            {
                // On the near side legs 0 and 2 take the base phase and the middle leg takes
                // phase+π. The far side is the reverse, giving alternating tripods.
                bool red = j == 1 ? !near : near; // the middle leg steps against the other two
                float strokePhase = phase + (red ? 0 : MathF.PI);
                float lunge = MathF.Sin(strokePhase) * 1.2f;
                // Only the positive half of the cosine lifts the foot, so a foot on the back
                // stroke stays on the ground line (ky = 0).
                float snap = MathF.Max(0, MathF.Cos(strokePhase)) * 0.8f; // foot rises while swinging forward
                var (cx, cy) = hips[j];
                float kx = cx + reach[j] + lunge, ky = -snap;
                float midX = (cx + kx) / 2 + (j == 2 ? -0.6f : 0.6f);
                float midY = cy - 1.2f;
                graphics.DrawLines(pen, new[]
                {
                    new System.Drawing.PointF(cx * size, (cy + bob) * size),
                    new System.Drawing.PointF(midX * size, (midY + bob) * size),
                    new System.Drawing.PointF(kx * size, ky * size),
                });
            }
        }
        Legs(false);
        using (var fill = new System.Drawing.SolidBrush(accent))
        {
            Ellipse(graphics, fill, -3.7f, -3.9f + bob, 3.05f, 2.15f, -0.28f, size); // abdomen
            Ellipse(graphics, fill, -0.75f, -3.35f + bob, 0.62f, 0.78f, 0, size); // petiole
            Ellipse(graphics, fill, 1.05f, -3.55f + bob, 1.95f, 1.12f, -0.18f, size); // thorax
            var state = graphics.Save();
            graphics.TranslateTransform(3.85f * size, (-4.05f + bob) * size);
            // 57.3 converts radians to degrees, which is what RotateTransform expects.
            graphics.RotateTransform(head * 57.3f);
            Ellipse(graphics, fill, 0, 0, 1.55f, 1.32f, 0.15f, size); // head
            using var mandible = new System.Drawing.Pen(accent, 0.55f * size)
            {
                StartCap = System.Drawing.Drawing2D.LineCap.Round,
                EndCap = System.Drawing.Drawing2D.LineCap.Round,
            };
            graphics.DrawLine(mandible, 1.25f * size, 0.55f * size, 2.05f * size, 1.15f * size);
            graphics.Restore(state);
        }
        if (shine)
            using (var fill = new System.Drawing.SolidBrush(System.Drawing.Color.FromArgb(90, 255, 255, 255)))
                Ellipse(graphics, fill, -3.2f, -5f + bob, 1f, 0.45f, -0.3f, size); // highlight on the abdomen
        for (int n = 0; n < 2; n++)
        {
            // Feelers spread further apart as lift rises. The small sine term makes them twitch at
            // a rate unrelated to the walk.
            float baseAngle = 1.2f + lift * 0.35f + (n == 1 ? 0.12f : 0f) + MathF.Sin(phase * 1.3f + n) * 0.05f;
            float bend = 0.15f + lift * 0.55f + sweep + (n == 1 ? -0.1f : 0.05f);
            float bx = 4.4f, by = -5f + bob; // socket, just above the head
            float mx = bx + MathF.Cos(baseAngle) * 2.3f, my = by - MathF.Sin(baseAngle) * 2.3f;
            float tx = mx + MathF.Cos(bend) * 2.7f, ty = my - MathF.Sin(bend) * 2.7f;
            // Two segments per feeler; the far one dimmer.
            using var pen2 = new System.Drawing.Pen(n == 1 ? legColor : accent, 0.55f * size)
            {
                StartCap = System.Drawing.Drawing2D.LineCap.Round,
                EndCap = System.Drawing.Drawing2D.LineCap.Round,
                LineJoin = System.Drawing.Drawing2D.LineJoin.Round,
            };
            graphics.DrawLines(pen2, new[]
            {
                new System.Drawing.PointF(bx * size, by * size),
                new System.Drawing.PointF(mx * size, my * size),
                new System.Drawing.PointF(tx * size, ty * size),
            });
        }
        Legs(true);
    }

    /// <summary>A filled ellipse at a unit-space center with unit radii,
    /// rotated by angle radians.</summary>
    private static void Ellipse(System.Drawing.Graphics graphics, System.Drawing.Brush brush,
        float cx, float cy, float rx, float ry, float angle, float size)
    {
        var state = graphics.Save();
        graphics.TranslateTransform(cx * size, cy * size);
        graphics.RotateTransform(angle * 57.2958f);
        graphics.FillEllipse(brush, -rx * size, -ry * size, rx * 2f * size, ry * 2f * size);
        graphics.Restore(state);
    }

    /// <summary>The walk frames for scale u on the current skin.</summary>
    internal static System.Drawing.Bitmap[]? WalkFrames(float u)
    {
        var skin = OverlaySkin.Current;
        return WalkFrames(u, skin.Kind == OverlaySkinKind.Paper);
    }

    /// <summary>The walk strip at the art size chosen for u, recolored for the
    /// paper skin; cached per size and skin.</summary>
    internal static System.Drawing.Bitmap[]? WalkFrames(float u, bool paper)
    {
        var sizes = BrandPixels.Sizes("kapsul-yuru-0");
        if (sizes.Length == 0) return null;
        // u below 1.12 picks the first art size, below 1.37 the second, and anything above the
        // third. Min falls back to the largest available size when fewer than three exist.
        int size = sizes[Math.Min(sizes.Length - 1, u < 1.12f ? 0 : u < 1.37f ? 1 : 2)];
        lock (Gate)
        {
            // A null result is cached too, so missing art is not looked up again for this size and
            // skin.
            if (WalkCache.TryGetValue((size, paper), out var cached)) return cached;
            var frames = new List<System.Drawing.Bitmap>();
            // Loads at most 16 frames and stops at the first gap, so the numbering must be
            // contiguous from 0.
            for (int i = 0; i < 16; i++)
            {
                var frame = BrandPixels.Load($"kapsul-yuru-{i}", size);
                if (frame is null) break;
                frames.Add(paper ? PaperPixels.Remap(frame, true) : frame);
            }
            var built = frames.Count > 0 ? frames.ToArray() : null;
            WalkCache[(size, paper)] = built;
            return built;
        }
    }
    /// <summary>The mouth tip of each walk frame, per art height.</summary>
    private static readonly System.Drawing.PointF[] Jaws9 = [new(14, 3), new(14, 3), new(14, 3), new(14, 3), new(14, 3), new(14, 3), new(14, 3), new(14, 3)];
    private static readonly System.Drawing.PointF[] Jaws11 = [new(18, 5), new(18, 5), new(18, 5), new(18, 5), new(18, 5), new(18, 5), new(18, 5), new(18, 5)];
    private static readonly System.Drawing.PointF[] Jaws13 = [new(22, 6), new(22, 6), new(22, 6), new(22, 6), new(22, 6), new(22, 6), new(22, 6), new(22, 6)];

    /// <summary>The jaw tip of a walk frame, by its height (9/11/13 for the
    /// three sizes).</summary>
    internal static System.Drawing.PointF FrameJaw(System.Drawing.Bitmap frame, int pose = 0)
    {
        // pose & (Steps - 1) wraps the pose into 0..7 and relies on Steps being a power of two.
        // Any other height falls back to a point at 86% of the width and 32% of the height.
        return frame.Height switch
        {
            9 => Jaws9[pose & (Steps - 1)],
            11 => Jaws11[pose & (Steps - 1)],
            13 => Jaws13[pose & (Steps - 1)],
            _ => new(frame.Width * 0.86f, frame.Height * 0.32f),
        };
    }

    /// <summary>The frame this phase in the walk cycle draws.</summary>
    internal static int WalkIndex(System.Drawing.Bitmap[] frames, float phase)
    {
        return (int)Math.Floor(((phase % (MathF.PI * 2f) + MathF.PI * 2f) % (MathF.PI * 2f))
            / (MathF.PI * 2f) * frames.Length) % frames.Length;
    }

    /// <summary>The jaw tip of the frame for this phase, relative to the x/y
    /// origin that DrawWalkFrame draws at.</summary>
    internal static System.Drawing.PointF WalkJaw(System.Drawing.Bitmap[] frames, float u, float phase = 0)
    {
        int poseIndex = WalkIndex(frames, phase);
        var frame = frames[poseIndex];
        var jaw = FrameJaw(frame, poseIndex);
        // Returns the jaw position after DrawWalkFrame's whole-pixel shift. For example, with
        // jaw.X 18 and u 1.25, 18 - 7.375 = 10.625 rounds to 11, giving 7. The y uses the frame's
        // bottom row at 0: with height 11 and jaw.Y 5 it is -5.
        float gap = (float)Math.Round(jaw.X - 5.9f * u);
        return new(jaw.X - gap, 1 - frame.Height + jaw.Y);
    }

    /// <summary>A cargo at the walking ant's jaw, in step with the frame the
    /// same phase draws.</summary>
    internal static void DrawCarriedCargo(System.Drawing.Graphics graphics, System.Drawing.Bitmap[] frames,
        ColonyCargo kind, System.Drawing.Color accent,
        float x, float y, float u, int dir, float phase, float alpha, float dim = 1, float squash = 1)
    {
        var jaw = WalkJaw(frames, u, phase);
        // The jaw offset is multiplied by dir and squash to match the ScaleTransform in
        // DrawWalkFrame, so the cargo follows mirrored and squashed frames.
        float carriedX = (float)Math.Round(x) + dir * jaw.X * squash;
        float carriedY = (float)Math.Round(y) + jaw.Y;
        DrawCargo(graphics, kind, accent, carriedX, carriedY, u, alpha, dim);
    }

    /// <summary>Draws the walk frame for this phase with nearest-neighbour
    /// sampling, mirrored for dir &lt; 0, its bottom row at y.</summary>
    internal static void DrawWalkFrame(System.Drawing.Graphics graphics, System.Drawing.Bitmap[] frames,
        float x, float y, float u, int dir, float phase, float alpha, float dim, float squash = 1)
    {
        int poseIndex = WalkIndex(frames, phase);
        var frame = frames[poseIndex];
        float jawX = (float)Math.Round(FrameJaw(frame, poseIndex).X - 5.9f * u); // the nose, relative to the x/y origin
        var state = graphics.Save();
        try
        {
            graphics.InterpolationMode = System.Drawing.Drawing2D.InterpolationMode.NearestNeighbor;
            graphics.PixelOffsetMode = System.Drawing.Drawing2D.PixelOffsetMode.Half;
            // A mirrored frame is shifted one pixel so that, after the flip, it covers the same
            // pixel columns as the unmirrored frame.
            graphics.TranslateTransform((float)Math.Round(x) + (dir < 0 ? 1f : 0),
                (float)Math.Round(y));
            // Squash is clamped at 0.1 so the transform never collapses to zero width.
            graphics.ScaleTransform(dir * Math.Max(0.1f, squash), 1);
            var destination = new[]
            {
                new System.Drawing.PointF(-jawX, 1 - frame.Height),
                new System.Drawing.PointF(frame.Width - jawX, 1 - frame.Height),
                new System.Drawing.PointF(-jawX, 1),
            };
            // A null attributes argument draws plainly when there is no fade and no dim.
            var attributes = alpha < 0.995f || dim < 0.995f ? Painted(alpha, dim) : null;
            graphics.DrawImage(frame, destination, new System.Drawing.RectangleF(0, 0, frame.Width, frame.Height),
                System.Drawing.GraphicsUnit.Pixel, attributes);
        }
        finally { graphics.Restore(state); }
    }

    private static string CargoName(ColonyCargo kind) => kind switch
    {
        ColonyCargo.Wheat => "yuk-bugday",
        ColonyCargo.Sugar => "yuk-seker",
        ColonyCargo.Leaf => "yuk-yaprak",
        ColonyCargo.Twig => "yuk-dal",
        _ => "yuk-cumle-basi",
    };

    /// <summary>The jaw's grip in a cargo's own pixel space: the lower-left cell,
    /// so the cargo's base sits at the jaw tip.</summary>
    internal static System.Drawing.Point CargoGrip(System.Drawing.Size picture)
    {
        return new(0, picture.Height - 1);
    }

    /// <summary>Whether an accent is close enough to a color that the cargo
    /// art keeps its own colors.</summary>
    private static bool Near(System.Drawing.Color a, System.Drawing.Color b) =>
        Math.Abs(a.R - b.R) + Math.Abs(a.G - b.G) + Math.Abs(a.B - b.B) < 48;

    private static readonly int[] CargoSizes = [100, 125, 150]; // cargo art sizes in percent
    private static readonly System.Drawing.Color Honey = System.Drawing.Color.FromArgb(255, 232, 176, 74);
    private static readonly System.Drawing.Color[] HoneyTones = [Honey,
        System.Drawing.Color.FromArgb(255, 122, 84, 20),
        System.Drawing.Color.FromArgb(255, 247, 213, 154),
        System.Drawing.Color.FromArgb(255, 204, 155, 65)];

    /// <summary>A cargo sprite at an art size; the sentence seed is recolored
    /// with the accent unless that is near copper or honey, and the paper skin
    /// gets its own remap. Cached per kind, size, accent and skin.</summary>
    private static System.Drawing.Bitmap? Cargo(ColonyCargo kind, int size, System.Drawing.Color accent)
    {
        // Only the sentence seed is tinted. Accents near copper or honey keep the original art.
        bool tinted = kind == ColonyCargo.SentenceSeed && !Near(accent, OverlayPalette.Copper) && !Near(accent, Honey);
        bool paper = OverlaySkin.Current.Kind == OverlaySkinKind.Paper;
        // Untinted entries use 0 as the accent key, so every accent shares one bitmap for them.
        var key = (kind, size, tinted ? accent.ToArgb() : 0, paper);
        lock (Gate)
        {
            if (CargoCache.TryGetValue(key, out var cached)) return cached;
            // The cache can hold null entries for missing art, hence the null-conditional Dispose.
            if (CargoCache.Count > 64)
            {
                // Keep the cache bounded: dispose and clear it whole.
                foreach (var stale in CargoCache.Values) stale?.Dispose();
                CargoCache.Clear();
            }
            var base_ = BrandPixels.Load(CargoName(kind), size);
            if (base_ is not null && tinted)
            {
                var recolored = Tinted(base_, accent);
                base_.Dispose();
                base_ = recolored;
            }
            if (base_ is not null && paper) base_ = PaperPixels.Remap(base_, true);
            CargoCache[key] = base_;
            return base_;
        }
    }

    /// <summary>The honey sprite recolored: its four amber tones remapped to
    /// the accent and darker and lighter blends of it.</summary>
    private static System.Drawing.Bitmap Tinted(System.Drawing.Bitmap honey, System.Drawing.Color accent)
    {
        var accentOpaque = System.Drawing.Color.FromArgb(255, accent);
        var colors = new[] { accentOpaque,
            ColonyWorld.Blend(accentOpaque, System.Drawing.Color.Black, 0.48),
            ColonyWorld.Blend(accentOpaque, System.Drawing.Color.White, 0.40),
            ColonyWorld.Blend(accentOpaque, System.Drawing.Color.Black, 0.12) };
        var map = new System.Drawing.Imaging.ColorMap[HoneyTones.Length];
        for (int i = 0; i < map.Length; i++) map[i] = new() { OldColor = HoneyTones[i], NewColor = colors[i] };
        var canvas = new System.Drawing.Bitmap(honey.Width, honey.Height, System.Drawing.Imaging.PixelFormat.Format32bppArgb);
        using var graphics = System.Drawing.Graphics.FromImage(canvas);
        graphics.Clear(System.Drawing.Color.Transparent);
        using var attributes = new System.Drawing.Imaging.ImageAttributes();
        attributes.SetRemapTable(map);
        graphics.DrawImage(honey, new System.Drawing.Rectangle(0, 0, honey.Width, honey.Height), 0, 0, honey.Width, honey.Height,
            System.Drawing.GraphicsUnit.Pixel, attributes);
        return canvas;
    }

    /// <summary>The drawn load used when a cargo's pixel art is missing.</summary>
    private static ColonyWorld.LoadKind Fallback(ColonyCargo kind) => kind switch
    {
        ColonyCargo.Sugar => ColonyWorld.LoadKind.Sugar,
        ColonyCargo.Leaf => ColonyWorld.LoadKind.Leaf,
        _ => ColonyWorld.LoadKind.Seed,
    };

    /// <summary>The nearest cargo art size in percent (100/125/150) and the
    /// integer enlargement for scale u.</summary>
    private static (int size, int grow) CargoScale(float u)
    {
        int size = BrandPixels.Fit(CargoSizes, (int)Math.Round(u * 100));
        // Integer enlargement from the chosen art size, with 0.15 of slack before flooring. For
        // example, u 2 on the 100 size gives 2.15, so the enlargement is 2. It is never below 1.
        return (size, Math.Max(1, (int)Math.Floor(u * 100 / size + 0.15f)));
    }

    /// <summary>A carried cargo, its grip cell at x/y.</summary>
    internal static void DrawCargo(System.Drawing.Graphics graphics, ColonyCargo kind, System.Drawing.Color accent,
        float x, float y, float u, float alpha, float dim = 1f)
    {
        var (size, grow) = CargoScale(u);
        lock (Gate)
        {
            var picture = Cargo(kind, size, accent);
            // Without cargo art, the drawn load stands in at 80% of the ant scale used by Warm,
            // without an outline.
            if (picture is null) { DrawLoadAt(graphics, Fallback(kind), 'a', 1, accent, x, y, u * 1.2648221f * 0.8f, alpha, anchoredBelow: true, outline: false); return; }
            Blit(graphics, picture, CargoGrip(picture.Size), x, y, grow, alpha, dim);
        }
    }

    /// <summary>A cargo lying on the ground, its bottom centre at x/foot.</summary>
    internal static void DrawCargoLying(System.Drawing.Graphics graphics, ColonyCargo kind, System.Drawing.Color accent,
        float x, float foot, float u, float alpha)
    {
        var (size, grow) = CargoScale(u);
        lock (Gate)
        {
            var picture = Cargo(kind, size, accent);
            if (picture is null) { DrawLoadAt(graphics, Fallback(kind), 'a', 1, accent, x, foot - 2 * u, u * 1.2648221f * 0.8f, alpha, outline: false); return; }
            // The pivot is one row below the last pixel row, so the art's bottom edge sits exactly on
            // foot.
            Blit(graphics, picture, new(picture.Width / 2, picture.Height), x, foot, grow, alpha, 1f);
        }
    }

    /// <summary>Draws pixel art at an integer enlargement with nearest-neighbour
    /// sampling, the pivot cell at x/y.</summary>
    /// <param name="dim">Brightness multiplier applied through the color matrix.</param>
    private static void Blit(System.Drawing.Graphics graphics, System.Drawing.Bitmap picture, System.Drawing.Point pivot,
        float x, float y, int grow, float alpha, float dim)
    {
        var state = graphics.Save();
        try
        {
            graphics.InterpolationMode = System.Drawing.Drawing2D.InterpolationMode.NearestNeighbor;
            graphics.PixelOffsetMode = System.Drawing.Drawing2D.PixelOffsetMode.Half;
            var rectangle = new System.Drawing.Rectangle((int)Math.Round(x) - pivot.X * grow, (int)Math.Round(y) - pivot.Y * grow,
                picture.Width * grow, picture.Height * grow);
            if (alpha >= 0.995f && dim >= 0.995f)
                graphics.DrawImage(picture, rectangle);
            else
            {
                var attributes = Painted(alpha, dim);
                graphics.DrawImage(picture, rectangle, 0, 0, picture.Width, picture.Height,
                    System.Drawing.GraphicsUnit.Pixel, attributes);
            }
        }
        finally { graphics.Restore(state); }
    }

    /// <summary>A load held in front of the ant's head; seeds and petals rock
    /// with the walk.</summary>
    internal static void DrawCarried(System.Drawing.Graphics graphics, ColonyWorld.LoadKind kind, char letter, float size,
        System.Drawing.Color accent, float x, float y, float scale, int dir, float phase, float alpha = 1, bool outline = true)
    {
        float rock = kind is ColonyWorld.LoadKind.Seed or ColonyWorld.LoadKind.Petal ? MathF.Sin(phase * 0.9f) * 0.5f : 0;
        float bob = MathF.Sin(phase * 2f) * 0.14f;
        float rx = x + dir * 3.4f * scale;
        float ry = y + (-6.2f + bob + rock * 0.1f) * scale;
        DrawLoadAt(graphics, kind, letter, size, accent, rx, ry, scale, alpha, dir, anchoredBelow: true, outline: outline);
    }

    /// <summary>A load, cached per kind, letter, scale, height, direction and
    /// outline, and stamped at x/y.</summary>
    internal static void DrawLoadAt(System.Drawing.Graphics graphics, ColonyWorld.LoadKind kind, char letter, float size,
        System.Drawing.Color accent, float x, float y, float scale, float alpha, int dir = 1, bool anchoredBelow = false, bool outline = true)
    {
        // Load size is quantized to tenths. For example, size 0.84 gives height 8 and z 0.8, which
        // keeps the cache key bounded.
        int height = (int)Math.Round(size * NestHeight);
        // The letter and the accent only enter the key for Word loads. Every other kind shares a
        // sprite across letters and accents.
        var key = (kind, kind == ColonyWorld.LoadKind.Word ? letter : ' ', kind == ColonyWorld.LoadKind.Word ? accent.ToArgb() : 0, Key(scale), height, dir, outline);
        System.Drawing.Bitmap sprite;
        lock (Gate)
        {
            if (!LoadCache.TryGetValue(key, out sprite!))
            {
                Trim(LoadCache, 160);
                float s = Key(scale) / 20f;
                float z = height / NestHeight;
                sprite = Render(s, 8, 14, 8, 4, dir, buffer =>
                    LoadShape(buffer, kind, letter, accent, s, z), outline);
                LoadCache[key] = sprite;
            }
            float u = Key(scale) / 20f;
            // A dir of 0 is drawn facing right. Loads not anchored below are lowered by 2.2 times
            // size times u.
            Stamp(graphics, sprite, x, anchoredBelow ? y : y + 2.2f * size * u, u, dir == 0 ? 1 : dir, alpha, 8, 8, 14);
        }
    }

    /// <summary>The load shapes in unit space, scaled by s and the load's
    /// size z.</summary>
    private static void LoadShape(System.Drawing.Graphics graphics, ColonyWorld.LoadKind kind, char letter,
        System.Drawing.Color accent, float s, float z)
    {
        float k = s * z;
        var state = graphics.Save();
        switch (kind)
        {
            case ColonyWorld.LoadKind.Leaf:
                graphics.RotateTransform(-62f);
                using (var outline = new System.Drawing.Drawing2D.GraphicsPath())
                {
                    outline.AddBezier(0, 0, 2.5f * k, -2.6f * k, 6.5f * k, -1.6f * k, 8.6f * k, -0.2f * k);
                    outline.AddBezier(8.6f * k, -0.2f * k, 6 * k, 2.2f * k, 2.4f * k, 2 * k, 0, 0);
                    using (var fill = new System.Drawing.SolidBrush(System.Drawing.Color.FromArgb(255, 141, 190, 110)))
                        graphics.FillPath(fill, outline);
                    using (var fill = new System.Drawing.SolidBrush(System.Drawing.Color.FromArgb(80, 20, 40, 15)))
                        graphics.FillEllipse(fill, 5.2f * k, 0.4f * k, 1.6f * k, 1.6f * k);
                    using var vein = new System.Drawing.Pen(System.Drawing.Color.FromArgb(190, 230, 245, 210), 0.35f * k);
                    graphics.DrawBezier(vein, 0.4f * k, 0, 3 * k, -0.7f * k, 6 * k, -0.6f * k, 8.2f * k, -0.2f * k);
                }
                break;
            case ColonyWorld.LoadKind.Petal:
                graphics.RotateTransform(-55f);
                using (var petal = new System.Drawing.Drawing2D.GraphicsPath())
                {
                    petal.AddBezier(0, 0, 2 * k, -2.4f * k, 5 * k, -1.8f * k, 6 * k, -0.4f * k);
                    petal.AddBezier(6 * k, -0.4f * k, 4.4f * k, 1.6f * k, 1.6f * k, 1.3f * k, 0, 0);
                    using (var fill = new System.Drawing.SolidBrush(System.Drawing.Color.FromArgb(255, 233, 161, 183)))
                        graphics.FillPath(fill, petal);
                    using var shine = new System.Drawing.SolidBrush(System.Drawing.Color.FromArgb(150, 255, 240, 245));
                    graphics.FillEllipse(shine, 2.2f * k, -1.1f * k, 2.6f * k, 0.8f * k);
                }
                break;
            case ColonyWorld.LoadKind.Seed:
                graphics.TranslateTransform(0, -1.4f * k);
                graphics.RotateTransform(-12f);
                using (var fill = new System.Drawing.SolidBrush(System.Drawing.Color.FromArgb(255, 216, 178, 124)))
                    graphics.FillEllipse(fill, -2 * k, -1.35f * k, 4 * k, 2.7f * k);
                using (var line = new System.Drawing.Pen(System.Drawing.Color.FromArgb(200, 110, 75, 40), 0.35f * k))
                    graphics.DrawBezier(line, -1.5f * k, 0.1f * k, -0.5f * k, -0.6f * k, 0.6f * k, -0.6f * k, 1.6f * k, 0.2f * k);
                break;
            case ColonyWorld.LoadKind.Crumb:
                graphics.TranslateTransform(0, -1.6f * k);
                var shard = new[] { new System.Drawing.PointF(-1.9f * k, -1.2f * k), new System.Drawing.PointF(0.6f * k, -1.8f * k), new System.Drawing.PointF(2.1f * k, -0.4f * k), new System.Drawing.PointF(1.6f * k, 1.5f * k), new System.Drawing.PointF(-1.2f * k, 1.6f * k), new System.Drawing.PointF(-2.2f * k, 0.2f * k) };
                using (var fill = new System.Drawing.SolidBrush(System.Drawing.Color.FromArgb(255, 226, 192, 140)))
                    graphics.FillPolygon(fill, shard);
                using (var fill = new System.Drawing.SolidBrush(System.Drawing.Color.FromArgb(255, 185, 138, 78)))
                    graphics.FillPolygon(fill, new[] { shard[0], shard[1], new System.Drawing.PointF(1.4f * k, -1.1f * k), new System.Drawing.PointF(-1.6f * k, -0.6f * k) });
                break;
            case ColonyWorld.LoadKind.Berry:
                graphics.TranslateTransform(0, -2f * k);
                using (var fill = new System.Drawing.SolidBrush(System.Drawing.Color.FromArgb(255, 201, 72, 91)))
                    graphics.FillEllipse(fill, -2 * k, -2 * k, 4 * k, 4 * k);
                using (var fill = new System.Drawing.SolidBrush(System.Drawing.Color.FromArgb(190, 255, 220, 225)))
                    graphics.FillEllipse(fill, -1.15f * k, -1.25f * k, 1.1f * k, 1.1f * k);
                using (var stem = new System.Drawing.Pen(System.Drawing.Color.FromArgb(255, 127, 174, 98), 0.45f * k)
                {
                    StartCap = System.Drawing.Drawing2D.LineCap.Round,
                    EndCap = System.Drawing.Drawing2D.LineCap.Round,
                })
                    graphics.DrawLine(stem, 0.2f * k, -2 * k, 0.9f * k, -2.9f * k);
                break;
            case ColonyWorld.LoadKind.Drop:
                graphics.TranslateTransform(0, -1.9f * k);
                using (var path = new System.Drawing.Drawing2D.GraphicsPath())
                {
                    path.AddBezier(0, -2.9f * k, 1.6f * k, -1.2f * k, 2.1f * k, 0.2f * k, 1.7f * k, 0.9f * k);
                    path.AddArc(-1.75f * k, -0.85f * k, 3.5f * k, 3.5f * k, 0, 180);
                    path.AddBezier(-1.7f * k, 0.9f * k, -2.1f * k, 0.2f * k, -1.6f * k, -1.2f * k, 0, -2.9f * k);
                    var ice = new System.Drawing.RectangleF(-2 * k, -3 * k, 4 * k, 5.2f * k);
                    using (var highlight = new System.Drawing.Drawing2D.LinearGradientBrush(ice, System.Drawing.Color.FromArgb(245, 200, 232, 255),
                        System.Drawing.Color.FromArgb(220, 110, 170, 225), 70))
                        graphics.FillPath(highlight, path);
                }
                using (var fill = new System.Drawing.SolidBrush(System.Drawing.Color.FromArgb(240, 255, 255, 255)))
                    graphics.FillEllipse(fill, -1.05f * k, -0.15f * k, 0.9f * k, 0.9f * k);
                break;
            case ColonyWorld.LoadKind.Sugar:
                graphics.TranslateTransform(0, -1.8f * k);
                graphics.RotateTransform(7f);
                using (var fill = new System.Drawing.SolidBrush(System.Drawing.Color.FromArgb(255, 244, 241, 234)))
                    graphics.FillRectangle(fill, -1.7f * k, -1.7f * k, 3.4f * k, 3.4f * k);
                using (var fill = new System.Drawing.SolidBrush(System.Drawing.Color.FromArgb(110, 150, 140, 130)))
                    graphics.FillRectangle(fill, -1.7f * k, 0.9f * k, 3.4f * k, 0.8f * k);
                using (var fill = new System.Drawing.SolidBrush(System.Drawing.Color.White))
                    graphics.FillRectangle(fill, -1.7f * k, -1.7f * k, 3.4f * k, 0.6f * k);
                break;
            case ColonyWorld.LoadKind.Word:
            {
                graphics.TranslateTransform(0, -2.2f * k);
                // Letter badge: a rounded square in the accent with a dark
                // glyph centred on it.
                using (var ring = OverlayNote.Rounded(new System.Drawing.RectangleF(-2.15f * k, -2.15f * k, 4.3f * k, 4.3f * k), 0.8f * k))
                using (var fill = new System.Drawing.SolidBrush(accent)) graphics.FillPath(fill, ring);
                using var letterFont = new System.Drawing.Font("Segoe UI", Math.Max(1, 3.6f * k), System.Drawing.FontStyle.Bold, System.Drawing.GraphicsUnit.Pixel);
                using var letterInk = new System.Drawing.SolidBrush(System.Drawing.Color.FromArgb(230, 26, 18, 13));
                using var center = new System.Drawing.StringFormat { Alignment = System.Drawing.StringAlignment.Center, LineAlignment = System.Drawing.StringAlignment.Center };
                graphics.TextRenderingHint = System.Drawing.Text.TextRenderingHint.AntiAlias;
                graphics.DrawString(letter.ToString(), letterFont, letterInk,
                    new System.Drawing.RectangleF(-2.15f * k, -2.05f * k, 4.3f * k, 4.3f * k), center);
                break;
            }
        }
        graphics.Restore(state);
    }

    /// <summary>The mound silhouette in nest units, origin at the door's ground
    /// point.</summary>
    private static System.Drawing.Drawing2D.GraphicsPath Mound()
    {
        var path = new System.Drawing.Drawing2D.GraphicsPath();
        path.AddBezier(-4.8f, 0.4f, -4.4f, -3f, -2.7f, -7.4f, 1.5f, -8.6f);
        path.AddLine(1.5f, -8.6f, 8f, -8.8f);
        path.AddBezier(8f, -8.8f, 12f, -8.8f, 14f, -1.5f, 18.5f, 0.4f);
        path.CloseFigure();
        return path;
    }

    /// <summary>The door arch cut into the mound, in the same units.</summary>
    private static System.Drawing.Drawing2D.GraphicsPath Arch()
    {
        var path = new System.Drawing.Drawing2D.GraphicsPath();
        path.AddLine(-3.2f, 0.4f, -3.2f, -2.2f);
        path.AddBezier(-3.2f, -2.2f, -3.1f, -5.4f, -1.6f, -6.4f, 0.8f, -6.4f);
        path.AddBezier(0.8f, -6.4f, 3.4f, -6.4f, 4.8f, -5.2f, 4.8f, -2.4f);
        path.AddLine(4.8f, -2.4f, 4.8f, 0.4f);
        path.CloseFigure();
        return path;
    }

    /// <summary>Maps nest units onto the screen for a door at (door, ground),
    /// scaled by u and stretched around the mound's middle while breathing.</summary>
    private static void NestFrame(System.Drawing.Graphics graphics, float door, float ground, float u, float breathe)
    {
        float scale = NestScale * u;
        // Translate, scale, translate back: the nest's x = NestMiddle stays fixed while it
        // stretches, and y stays anchored at ground. For example, breathe 0.1 widens the nest by
        // 4% and raises it by 10%.
        graphics.TranslateTransform(door + NestMiddle * scale, ground);
        graphics.ScaleTransform(scale * (1 + 0.4f * breathe), scale * (1 + breathe));
        graphics.TranslateTransform(-NestMiddle, 0);
    }

    /// <summary>Draws the cached nest for a door at (door, ground): on whole
    /// pixels at rest, through NestFrame while breathing, with an optional warm
    /// glow in the copper color.</summary>
    internal static void DrawNest(System.Drawing.Graphics graphics, float door, float ground, float u,
        System.Drawing.Color copper, float breathe, float glow)
    {
        int key = Key(u);
        System.Drawing.Bitmap source;
        lock (Gate)
        {
            if (!NestCache.TryGetValue(key, out source!))
            {
                Trim(NestCache, 12);
                source = RenderNest(key / 20f);
                NestCache[key] = source;
            }
            float scale = NestScale * key / 20f;
            // At rest the bitmap is placed on whole pixels with no transform.
            if (breathe < 0.002f)
            {
                graphics.DrawImage(source, new System.Drawing.Rectangle((int)Math.Round(door - NestLeft * scale),
                    (int)Math.Round(ground - NestTop * scale), source.Width, source.Height));
            }
            else
            {
                var state = graphics.Save();
                NestFrame(graphics, door, ground, key / 20f, breathe);
                // Dividing by scale maps the bitmap back into nest units, so NestFrame's scale
                // restores its pixel size before the breathing stretch.
                graphics.DrawImage(source, new System.Drawing.RectangleF(-NestLeft, -NestTop, source.Width / scale, source.Height / scale));
                graphics.Restore(state);
            }
        }
        if (glow > 0.01f)
        {
            var state = graphics.Save();
            // The glow is framed with the exact u rather than the rounded key.
            NestFrame(graphics, door, ground, u, breathe);
            using var ellipse = new System.Drawing.Drawing2D.GraphicsPath();
            ellipse.AddEllipse(-4, -6, 10, 7);
            using var brush = new System.Drawing.Drawing2D.PathGradientBrush(ellipse)
            {
                CenterColor = System.Drawing.Color.FromArgb((int)(217f * Math.Min(1, glow)), copper),
                SurroundColors = [System.Drawing.Color.FromArgb(0, copper)],
            };
            graphics.FillPath(brush, ellipse);
            graphics.Restore(state);
        }
    }

    /// <summary>The nest at u: the mound with a lighter top, a crest line, the
    /// dark door arch with its shaded inside, a ledge and the door sill.</summary>
    private static System.Drawing.Bitmap RenderNest(float u)
    {
        float scale = NestScale * u;
        // One spare pixel on each axis for the ceiling and anti-aliased edges.
        var buffer = new System.Drawing.Bitmap((int)Math.Ceiling(NestWidth * scale) + 1, (int)Math.Ceiling(NestHeight * scale) + 1,
            System.Drawing.Imaging.PixelFormat.Format32bppPArgb);
        using (var graphics = System.Drawing.Graphics.FromImage(buffer))
        {
            graphics.Clear(System.Drawing.Color.Transparent);
            graphics.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;
            graphics.ScaleTransform(scale, scale);
            graphics.TranslateTransform(NestLeft, NestTop); // origin at the door's ground point
            using (var mound = Mound())
            using (var brush = new System.Drawing.SolidBrush(System.Drawing.Color.FromArgb(255, 86, 70, 56)))
                graphics.FillPath(brush, mound);
            // The lighter upper part of the mound.
            var state = graphics.Save();
            // Confines the lighter fill to nest y from -12 to about -3.74, the upper part of the
            // mound.
            graphics.SetClip(new System.Drawing.RectangleF(-10, -12, 40, 8.26f), System.Drawing.Drawing2D.CombineMode.Intersect);
            using (var mound = Mound())
            using (var brush = new System.Drawing.SolidBrush(System.Drawing.Color.FromArgb(255, 111, 92, 76)))
                graphics.FillPath(brush, mound);
            graphics.Restore(state);
            // The crest line and the hole on top.
            using (var seed = new System.Drawing.Pen(System.Drawing.Color.FromArgb(179, 154, 132, 112), 0.45f)
            {
                StartCap = System.Drawing.Drawing2D.LineCap.Round,
                EndCap = System.Drawing.Drawing2D.LineCap.Round,
            })
                graphics.DrawBezier(seed, -1f, -8.3f, 1f, -8.8f, 6f, -8.9f, 11f, -8.5f);
            using (var fill = new System.Drawing.SolidBrush(System.Drawing.Color.FromArgb(255, 26, 18, 12)))
                graphics.FillEllipse(fill, 3.9f, -9.15f, 4.2f, 1.3f);
            using var arch = Arch();
            using (var brush = new System.Drawing.SolidBrush(System.Drawing.Color.FromArgb(255, 59, 42, 29)))
                graphics.FillPath(brush, arch); // baseline dark arch
            // The chamber darkens toward its edges.
            using (var chamber = new System.Drawing.Drawing2D.GraphicsPath())
            {
                chamber.AddEllipse(-3.44f, -6.2f, 12f, 10.2f);
                using var glow = new System.Drawing.Drawing2D.PathGradientBrush(chamber)
                {
                    CenterPoint = new System.Drawing.PointF(2.56f, -1.1f),
                    InterpolationColors = new System.Drawing.Drawing2D.ColorBlend
                    {
                        Colors = [System.Drawing.Color.FromArgb(255, 59, 42, 29), System.Drawing.Color.FromArgb(255, 20, 13, 8), System.Drawing.Color.FromArgb(255, 5, 3, 2)],
                        Positions = [0, 0.45f, 1],
                    },
                };
                // The gradient is bounded by the chamber ellipse but only fills the arch, so the
                // arch gets the darkening edge of a larger shape.
                graphics.FillPath(glow, arch);
            }
            // A lighter ledge inside the arch's right side.
            using (var shade = new System.Drawing.Drawing2D.GraphicsPath())
            {
                shade.AddBezier(4.6f, -2.4f, 4.5f, -4.8f, 3.5f, -5.8f, 2.4f, -5.9f);
                shade.AddBezier(2.4f, -5.9f, 3.2f, -4.8f, 3.4f, -3f, 3.6f, -0.6f);
                shade.AddLine(3.6f, -0.6f, 4.6f, -0.4f);
                shade.CloseFigure();
                using var ledge = new System.Drawing.SolidBrush(System.Drawing.Color.FromArgb(140, 107, 80, 56));
                graphics.FillPath(ledge, shade);
            }
            // The door sill along the floor of the arch.
            using (var fill = new System.Drawing.SolidBrush(System.Drawing.Color.FromArgb(204, 74, 54, 36)))
            {
                using var sill = new System.Drawing.Drawing2D.GraphicsPath();
                sill.AddLine(-3.2f, 0.4f, 4.8f, 0.4f);
                sill.AddLine(4.8f, 0.4f, 4.8f, -0.4f);
                sill.AddBezier(4.8f, -0.4f, 2.3f, -1.2f, -0.7f, -0.7f, -3.2f, -0.1f);
                sill.CloseFigure();
                graphics.FillPath(fill, sill);
            }
        }
        return buffer;
    }

    /// <summary>A clip for the open door in world coordinates: everything but
    /// the mound, with the door arch added back, for a nest whose door is at
    /// (<paramref name="door"/>,<paramref name="ground"/>) scaled like the nest
    /// at u.</summary>
    internal static System.Drawing.Drawing2D.GraphicsPath MouthClip(float door, float ground, float u)
    {
        float k = NestScale * u;
        var path = new System.Drawing.Drawing2D.GraphicsPath(System.Drawing.Drawing2D.FillMode.Alternate);
        // With alternate fill, the rectangle minus the mound plus the arch (which lies inside the
        // mound) is filled. The 8000-pixel square around the door stands in for the whole screen.
        path.AddRectangle(new System.Drawing.RectangleF(door - 4000, ground - 4000, 8000, 8000));
        // Uses only scale and translation, with no breathing stretch, unlike NestFrame.
        using var matrix = new System.Drawing.Drawing2D.Matrix(k, 0, 0, k, door, ground);
        using (var hill = Mound()) { hill.Transform(matrix); path.AddPath(hill, false); }
        using (var cutaway = Arch()) { cutaway.Transform(matrix); path.AddPath(cutaway, false); }
        return path;
    }

    /// <summary>The door's dark rim and a light highlight above it, drawn over
    /// ants passing through the door.</summary>
    internal static void DrawLip(System.Drawing.Graphics graphics, float door, float ground, float u, float breathe)
    {
        var state = graphics.Save();
        NestFrame(graphics, door, ground, u, breathe);
        // The rim and highlight follow NestFrame, so they breathe with the mound.
        using (var rim = new System.Drawing.Pen(System.Drawing.Color.FromArgb(140, 10, 7, 5), 0.9f))
        using (var eyelid = new System.Drawing.Drawing2D.GraphicsPath())
        {
            eyelid.AddBezier(-3.1f, -2.6f, -3f, -5.5f, -1.5f, -6.25f, 0.8f, -6.25f);
            eyelid.AddBezier(0.8f, -6.25f, 3.3f, -6.25f, 4.6f, -5.2f, 4.6f, -2.6f);
            graphics.DrawPath(rim, eyelid);
        }
        using (var highlight = new System.Drawing.Pen(System.Drawing.Color.FromArgb(153, 201, 173, 140), 0.4f)
        {
            StartCap = System.Drawing.Drawing2D.LineCap.Round,
            EndCap = System.Drawing.Drawing2D.LineCap.Round,
        })
            graphics.DrawBezier(highlight, -3.5f, -2.4f, -3.4f, -6.1f, -1.7f, -6.85f, 0.8f, -6.85f);
        graphics.Restore(state);
    }
}
