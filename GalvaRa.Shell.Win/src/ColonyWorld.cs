using System.Drawing;
using System.Drawing.Drawing2D;

namespace GalvaRa.Shell.Win;

/// <summary>What a carrier brings home; the sentence seed opens each burst of speech.</summary>
internal enum ColonyCargo
{
    Wheat,
    Sugar,
    Leaf,
    Twig,
    SentenceSeed,
}

/// <summary>The voice as the colony hears it, each 0..1: how surely someone speaks (listening
/// only), a fresh syllable's attack, and how hushed the rendition is.</summary>
internal readonly record struct ColonyCue(float Speaking, float Onset, float Quiet);

/// <summary>
/// The colony scene: speech sends carriers walking from the left edge to the nest at the right,
/// one per syllable-like attack, each with a cargo. Working hurries them in, Done lights the door,
/// Canceled drops the cargo and sends the ants away. Positions are in scene units (the scene is
/// 30 units high); Draw scales them to pixels.
/// </summary>
internal sealed class ColonyWorld
{
    /// <summary>The drawn loads ColonySprites can make without pixel art.</summary>
    internal enum LoadKind
    {
        Leaf,
        Petal,
        Seed,
        Crumb,
        Berry,
        Drop,
        Sugar,
        Word,
    }

    private const float Ground = 26.5f;
    private const float Pace = 14f;          // units per second at rest level
    private const double OnsetGap = 1.0 / 3; // the fastest syllable the colony follows

    private sealed class Ant
    {
        internal float X;
        internal int Travel = 1;           // +1 toward the nest
        internal float Stride;             // walk cycle, radians
        internal ColonyCargo Cargo;
        internal bool Carrying = true;
        internal float Alpha = 1;
    }

    private readonly List<Ant> _ants = [];
    private readonly List<(float X, ColonyCargo Cargo, float Alpha)> _dropped = [];
    private float _width = 148;
    private OverlayScenePhase _phase = OverlayScenePhase.Listening;
    private double _sinceOnset = double.PositiveInfinity;
    private bool _armed = true;
    private int _spawned;
    private int _onsets;
    private double _listened;
    private float _glow;
    private float? _rate;

    /// <summary>Syllable attacks per second heard in this burst, once enough speech was heard to
    /// say; null before.</summary>
    internal float? MeasuredRate => _listened >= 2 && _onsets >= 3 ? (float)(_onsets / _listened) : null;

    internal static Color Blend(Color from, Color to, double amount)
    {
        double t = Math.Clamp(amount, 0, 1);
        static int Mix(int a, int b, double t) => (int)Math.Round(a + (b - a) * t);
        return Color.FromArgb(Mix(from.A, to.A, t), Mix(from.R, to.R, t), Mix(from.G, to.G, t), Mix(from.B, to.B, t));
    }

    /// <summary>A fixed colony for a still frame: louder levels show more carriers on the way.</summary>
    internal static ColonyWorld Still(OverlayScenePhase phase, float width, float level)
    {
        var world = new ColonyWorld { _width = Math.Max(40, width), _phase = phase };
        int count = phase == OverlayScenePhase.Done ? 0 : 1 + (int)Math.Round(Math.Clamp(level, 0, 1) * 2);
        for (int i = 0; i < count; i++)
        {
            var ant = new Ant { X = world.Door * (0.2f + 0.25f * i), Cargo = CargoAt(i), Stride = i * 1.7f };
            if (phase == OverlayScenePhase.Canceled)
            {
                world._dropped.Add((ant.X + 3, ant.Cargo, 1));
                ant.Carrying = false;
                ant.Travel = -1;
            }
            world._ants.Add(ant);
        }
        world._glow = phase == OverlayScenePhase.Done ? 1 : 0;
        return world;
    }

    /// <summary>A fresh colony for a stage this many units wide; a rate learned before sets the
    /// walking pace until this burst measures its own.</summary>
    internal void Begin(float width, float? syllableRate)
    {
        _width = Math.Max(40, width);
        _rate = syllableRate;
        _ants.Clear();
        _dropped.Clear();
        _spawned = _onsets = 0;
        _listened = 0;
        _glow = 0;
        _armed = true;
        _sinceOnset = double.PositiveInfinity;
        _phase = OverlayScenePhase.Listening;
    }

    private float Door => _width - 20;

    private static ColonyCargo CargoAt(int index) => index == 0 ? ColonyCargo.SentenceSeed
        : (ColonyCargo)((index - 1) % 4);

    internal void Step(OverlayScenePhase phase, double phaseSeconds, float level, float dt, float motion, bool slow, ColonyCue cue)
    {
        if (phase != _phase)
        {
            if (phase == OverlayScenePhase.Canceled)
                foreach (var ant in _ants.Where(a => a.Carrying))
                {
                    _dropped.Add((ant.X + ant.Travel * 3, ant.Cargo, 1));
                    ant.Carrying = false;
                    ant.Travel = -1;
                }
            if (phase == OverlayScenePhase.Listening) _spawned = 0;
            _phase = phase;
        }
        level = Math.Clamp(level, 0, 1);
        _sinceOnset += dt;
        if (phase == OverlayScenePhase.Listening)
        {
            _listened += dt;
            // An attack: the voice's own onset when it is read, else the level rising out of a lull.
            bool attack = cue.Onset >= AccentGate.Threshold || (_armed && level > 0.35f);
            if (level < 0.2f && cue.Onset < 0.15f) _armed = true;
            if (attack && _sinceOnset >= OnsetGap && _ants.Count < Math.Max(3, (int)(_width / 14)))
            {
                _armed = false;
                _sinceOnset = 0;
                _onsets++;
                _ants.Add(new Ant { X = -6, Cargo = CargoAt(_spawned++), Stride = _spawned * 1.3f });
            }
        }

        // Speech speeds the carriers; a learned rate sets their cadence; working hurries them in.
        float tempo = _rate is { } rate ? Math.Clamp(rate / 3f, 0.7f, 1.4f) : 1f;
        float speed = Pace * tempo * Math.Clamp(motion, 0.25f, 2f) * phase switch
        {
            OverlayScenePhase.Listening => 0.6f + 0.8f * Math.Max(level, cue.Speaking),
            OverlayScenePhase.Working => 1.6f,
            OverlayScenePhase.Done => 2.2f,
            _ => 1.2f,
        } * (slow ? 0.6f : 1f);
        for (int i = _ants.Count - 1; i >= 0; i--)
        {
            var ant = _ants[i];
            float step = speed * dt;
            ant.X += ant.Travel * step;
            // Eight walk frames per 2π; a stride covers about three units.
            ant.Stride += step / 3f * MathF.PI * 2 / 8 * 4;
            if (ant.Travel > 0 && ant.X >= Door + 1)
            {
                _ants.RemoveAt(i);
                _glow = 1;
            }
            else if (ant.Travel < 0)
            {
                ant.Alpha = Math.Max(0, ant.Alpha - dt / 0.5f);
                if (ant.Alpha <= 0 || ant.X < -8) _ants.RemoveAt(i);
            }
        }
        for (int i = _dropped.Count - 1; i >= 0; i--)
        {
            var lying = _dropped[i];
            if (phase != OverlayScenePhase.Canceled) lying.Alpha -= dt / 0.25f;
            if (lying.Alpha <= 0) _dropped.RemoveAt(i); else _dropped[i] = lying;
        }
        // A delivery flashes the door, which then settles over half a second.
        _glow = Math.Max(phase == OverlayScenePhase.Done ? 1 : 0, _glow - dt / 0.5f);
    }

    internal void Draw(Graphics g, SizeF size, Color accent, double phaseSeconds, bool bare, ColonyLight? light)
    {
        float u = size.Height / OverlaySceneRenderer.LogicalSize.Height;
        if (u <= 0) return;
        var lit = light ?? default;
        float ground = Ground * u;
        float door = Door * u;
        var state = g.Save();
        try
        {
            g.SmoothingMode = SmoothingMode.AntiAlias;
            if (!bare)
            {
                using var line = new Pen(Color.FromArgb(60, OverlayPalette.Ink), Math.Max(1, u * 0.5f));
                g.DrawLine(line, 0, ground + u * 0.5f, size.Width, ground + u * 0.5f);
            }
            float breathe = _phase == OverlayScenePhase.Listening
                ? 0.03f * (float)OverlayMotion.Wave(lit.BreathSeconds, 3.2) : 0;
            float glow = _phase == OverlayScenePhase.Done
                ? (float)OverlayMotion.Enter.Ease(Math.Clamp(phaseSeconds / 0.333, 0, 1)) : _glow;
            glow *= 1 + 0.1f * (float)Math.Clamp(lit.Pulse, 0, 1);
            foreach (var (x, cargo, alpha) in _dropped)
                ColonySprites.DrawCargoLying(g, cargo, accent, x * u, ground, u, Math.Clamp(alpha, 0, 1));
            ColonySprites.DrawNest(g, door, ground, u, OverlayPalette.Copper, breathe, glow);
            if (lit.Bare) return;
            float dim = 1 - 0.35f * (float)Math.Clamp(lit.Quiet, 0, 1);
            var frames = ColonySprites.WalkFrames(u);
            using var mouth = ColonySprites.MouthClip(door, ground, u);
            foreach (var ant in _ants)
            {
                float x = ant.X * u;
                var at = g.Save();
                // Near the door the ant walks into the arch, not over the mound.
                if (ant.X > Door - 8) g.SetClip(mouth, CombineMode.Intersect);
                if (frames is not null)
                {
                    ColonySprites.DrawWalkFrame(g, frames, x, ground, u, -ant.Travel, ant.Stride, ant.Alpha, dim);
                    if (ant.Carrying)
                        ColonySprites.DrawCarriedCargo(g, frames, ant.Cargo, accent, x, ground, u, -ant.Travel, ant.Stride, ant.Alpha, dim);
                }
                else
                {
                    float scale = u * 1.2648221f;
                    ColonySprites.DrawAnt(g, x, ground, scale, ant.Travel, ant.Stride, OverlayPalette.Copper, ant.Alpha, dim: dim);
                    if (ant.Carrying)
                        ColonySprites.DrawCarried(g, Load(ant.Cargo), 'a', 0.8f, accent, x, ground, scale, ant.Travel, ant.Stride, ant.Alpha);
                }
                g.Restore(at);
            }
            if (_ants.Any(a => a.X > Door - 8)) ColonySprites.DrawLip(g, door, ground, u, breathe);
        }
        finally { g.Restore(state); }
    }

    private static LoadKind Load(ColonyCargo cargo) => cargo switch
    {
        ColonyCargo.Sugar => LoadKind.Sugar,
        ColonyCargo.Leaf => LoadKind.Leaf,
        ColonyCargo.Twig => LoadKind.Crumb,
        ColonyCargo.Wheat => LoadKind.Seed,
        _ => LoadKind.Berry,
    };
}
