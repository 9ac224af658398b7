namespace GalvaRa.Shell.Win;

using System;
using System.Collections.Generic;

// What one moment of the overlay's scene is, once the tick and the timings have been worked out.
// The poller already knows all of this; it used to hand it to the scene one field at a time.
internal readonly record struct OverlaySceneFrame(OverlayScenePhase Phase, double PhaseSeconds,
    double ClockSeconds, IReadOnlyList<float> History, bool Animate,
    OverlaySceneMemory Memory = null)
{
    // The one level the scene moves by: the newest entry the poller puts in History.
    internal float Level => At(0);

    // How busy the voice is. Derived once per tick from the level the overlay already has,
    // and smoothed there, so it changes gently.
    internal double Warmth { get; init; }

    // Which stage the moving parts are running at.
    internal OverlayHurry Hurry { get; init; } = OverlayHurry.None;

    // 0..1, the stage's shared clock.
    internal double Pulse { get; init; }

    // 0..1, the slower tempo: one zero-to-peak-to-zero arc over a whole handwritten thought.
    internal double Slow { get; init; }

    // How hushed the voice is, 0..1 — the level tick's own definition, restated so a replay can
    // lower its carry under quiet discretion rather than a stopped timer. 0 on every live frame.
    internal double Quiet { get; init; }

    // The crossing's own clock, in seconds — where its animation has got to. Normally the
    // Speaking phase's clock, so the frame is the whole truth and this stays null. During the
    // correction pass it is frozen at the moment the Transcribing tick arrived, because that
    // pass changes nothing about the carry. Null reads as the phase clock, so a frame that
    // never sets it behaves exactly as it always has.
    internal double? CarryClock { get; init; }

    // The resting breath's clock, in seconds: frozen at the moment a hold began, where every
    // other clock must keep moving. Null reads as the phase clock, so a frame that never sets
    // it behaves exactly as it always has.
    internal double? BreathClock { get; init; }

    // Only the top of the stage is emptied: hiding it, as at the end of a burst, gathers the
    // whole depth back together.
    internal bool Bare { get; init; }

    // The voice at this moment: the default during a live burst, a fed passage on a replay.
    internal VoiceReading Voice { get; init; }

    // The flow the ear hears, BEHIND the one the ticker draws — the delayed rendition's.
    // Null on a live burst: the ear is the ticker then. When set, each ear word is read at
    // its own gap behind where the ticker is.
    internal IReadOnlyList<float> FlowHistory { get; init; }
    /// <summary>
    /// The part of a step the ear lags, between whole entries; Between clamps it to 0..1.
    /// </summary>
    internal double FlowFraction { get; init; }

    /// <summary>
    /// A replay is told apart from a live burst only by whether the delayed flow is set.
    /// </summary>
    internal bool HearsVoice => FlowHistory is not null;

    // The ear's presence flow, read at the ear's own per-word fractions. Null when the
    // ear is the ticker.
    internal IReadOnlyList<float> FlowPresence { get; init; }

    // The flow value the ear hears, stepsAgo steps behind the head, at the fractional
    // gap — over the delayed flow, or the history itself when there is none.
    internal float FlowAt(int stepsAgo)
    {
        // Read once into a local so the null check and the read see the same list.
        var flow = FlowHistory;
        if (flow is null)
            return At(stepsAgo);
        return Between(flow, stepsAgo);
    }

    // The ear's PRESENCE at stepsAgo: the ear's own presence flow on a replay, the voice's
    // own speaking level when there is none.
    internal float PresenceAt(int stepsAgo)
    {
        var flow = FlowPresence;
        if (flow is null)
            return (float)Voice.Speaking;
        return Between(flow, stepsAgo);
    }

    // Linear between the two entries of a flow that straddle the fractional gap. Past the
    // source, and out of range, it reads as silence.
    private float Between(IReadOnlyList<float> flow, int stepsAgo)
    {
        // The gap behind the head, less the fractional step: with FlowFraction 0.25, stepsAgo 2
        // reads 1.75 steps back. Clamping keeps a stray fraction from reaching past a whole step.
        var gap = stepsAgo - Math.Clamp(FlowFraction, 0d, 1d);
        // At or ahead of the head there is nothing to blend, so the newest entry stands in.
        if (gap <= 0)
            return Kept(flow, 0);
        var below = (int)Math.Floor(gap);
        var fraction = (float)(gap - below);
        var lower = Kept(flow, below);
        // Blends toward the older entry: gap 1.75 gives lower + (older - lower) * 0.75.
        return lower + (Kept(flow, below + 1) - lower) * fraction;
    }

    private static float Kept(IReadOnlyList<float> flow, int stepsAgo)
    {
        // Counts back from the end, where the newest entry sits; an empty flow gives -1 and so
        // silence.
        var index = flow.Count - 1 - stepsAgo;
        return index < 0 || index >= flow.Count ? 0f : flow[index];
    }

    // The clock the carry's animation runs on: the poller's frozen clock during the correction
    // pass, the phase's own clock everywhere else (CarryClock).
    internal double CarrySeconds => CarryClock ?? PhaseSeconds;

    // The clock the resting breath runs on (BreathClock): pinned during a hold, the phase's
    // own clock everywhere else.
    internal double BreathSeconds => BreathClock ?? PhaseSeconds;

    // The history entry ticksAgo ticks behind the newest; out of range reads as silence.
    internal float At(int ticksAgo)
    {
        // Same counting as Kept: 0 is the last entry, and an empty or short history reads as 0.
        var index = History.Count - 1 - ticksAgo;
        return index < 0 || index >= History.Count ? 0f : History[index];
    }
}

// What one look is built from, reused from one look to the next rather than built again.
// Arrays persist across frames; only the live prefix changes.
internal sealed class OverlaySceneMemory
{
    internal OverlayScenePhase? LastPhase;
    // The stage these were laid out for: the field is drawn at the stage's size, so a fall
    // back to the lesser stage has to lay it out again rather than reuse these.
    internal float Width;
    /// <summary>
    /// Compared against the stage size to decide whether the laid-out arrays can be reused.
    /// </summary>
    internal float Height;

    // The colony's own memory. Null until the colony phase's first look.
    internal ColonyWorld Colony;

    // The carry's speed at the last look. Null before the first carrying look.
    internal float? LastSyllableRate;

    // The per-word look trackers, reusable in place so a view-change look churns nothing.
    // Null until the first look.
    internal LookPose Pose;

    // The live-burst glance accent's memory and the time it was last set.
    internal readonly AccentGate Accent = new AccentGate();
    /// <summary>
    /// Negative infinity puts the last set infinitely far back, so any elapsed-time test passes on
    /// the first look.
    /// </summary>
    internal double AccentAt = double.NegativeInfinity;

    internal void Reset()
    {
        // Everything that must not survive a phase change or a fresh burst: the colony, the
        // carry's pace, the look trackers and the accent all restart.
        P = [];
        // NaN compares unequal to every clock, so no stale clock survives a reset.
        LastClock = double.NaN;
        LastPhase = null;
        Colony = null;
        Pose = null;
        // The gate is readonly and kept, so it is reset in place rather than replaced.
        Accent.Reset();
        AccentAt = double.NegativeInfinity;
    }

    internal float[] P = [];
    /// <summary>
    /// Held for a bubble's lifetime so its randomness does not flicker from one repaint to the
    /// next.
    /// </summary>
    internal float[] Jitter = [];   // fixed 0..1 per-bubble random, held for its lifetime
    internal float[] X = [];
    internal float[] Y = [];
    internal float[] HeadX = [];    // the queue only, for the belt decorations
    internal float[] HeadY = [];
    // Fade only.
    internal float[] Alpha = [];
    internal float[] Speed = [];    // the ground pace the last layout measured
    internal bool[] Lane = [];      // which side of the queue — the queue never crosses lanes
    internal bool[] Carry = [];     // the carry only: every word holds its lane, even mid-sweep
    internal double LastClock = double.NaN;
}

// The pose the look places, reused from one look to the next: the poses sit as fixed slots
// rather than fresh arrays every repaint.
internal sealed class LookPose
{
    // The phase the held slots were captured under, and the previous one.
    internal OverlayScenePhase? Phase;   // null = no look yet
    internal OverlayScenePhase? Previous;
    // Whether From holds the prior pose. A place with no record does not set it.
    internal bool HasFrom;
    internal float[] Now = [];   // the recorded pose
    /// <summary>
    /// Same slot layout as Now, so the two can be compared entry by entry.
    /// </summary>
    internal float[] From = [];  // where that pose came from — the travel from which is what is shown
}
