using System.Diagnostics;
using GalvaRa.Core;

namespace GalvaRa.Shell.Win;

/// <summary>Where the next line will land, told to the overlay with the dictation.</summary>
/// <param name="App">What the window is.</param>
/// <param name="Title">Its caption, kept only to tell one document from another.</param>
/// <param name="IconPath">The running program's own icon, for the row to show.</param>
/// <param name="Warning">What Sticky found out as it wrote, when that is worth the user's eyes.</param>
internal sealed record OverlayTarget(
    string App,
    string? Title = null,
    string? IconPath = null,
    TargetWarning? Warning = null)
{
    /// <summary>Ambiguity and locked edit context need a signed-build proof, kept out of this test-only axis.</summary>
    internal StartTargetRule Routing { get; init; }

    internal bool Ambiguous { get; init; }

    internal bool Locked { get; init; }

    /// <summary>Whether this is the row that asks where to write.</summary>
    internal bool IsUnchosen => ReferenceEquals(this, Unchosen);

    /// <summary>
    /// The "no target" the row shows while the host names the window. Not a task-bar icon: a
    /// guessed window says nothing, including where the words would go, which is the one thing a
    /// person who is already dictating needs to know.
    /// </summary>
    internal static readonly OverlayTarget Unchosen = new("Nereye yazılsın?", null);

    /// <summary>
    /// A target for an elevated window: the Admin prefix comes off its caption, and what is left
    /// is kept as the title.
    /// </summary>
    internal static OverlayTarget Elevated(string? caption)
    {
        // The product's own Admin prefix and the system's English one both come off the caption.
        var title = caption?.Trim() ?? string.Empty;
        foreach (var prefix in new[] { "Yönetici:", "Administrator:" })
        {
            if (title.StartsWith(prefix, StringComparison.OrdinalIgnoreCase)) title = title[prefix.Length..].TrimStart();
        }
        return new OverlayTarget("Yönetici", title.Length > 0 ? title : null);
    }
}

/// <summary>
/// Names the window the next utterance would land on, while the overlay is up.
///
/// <para>
/// This stands beside the foreground tracking, and the difference is what it does with
/// the question that leads to neither. Asking for the app's icon never says Preparing, so that
/// clues are withheld instead: only a decided name is ever shown, and anything else is left
/// entirely alone. This may still put his own app on the row, because what his own app needs from
/// the row is whether it can hear him.
/// </para>
///
/// <para>
/// <b>They follow from outside, and that is all they do.</b> Public state asks this class the
/// same two questions, and reports nothing: whether the overlay would be showing something, and
/// what it showed. Everything here recalculates what already exists, so a lost call only means
/// showing the Preparing text a moment less, and asking while nothing waits costs nothing.
/// </para>
/// </summary>
internal sealed class OverlayTargetFeed : IDisposable
{
    private readonly Func<(ForegroundTarget Target, long Since)> peek;
    private readonly ForegroundSwitchClock clock;
    private readonly IForegroundProbe probe;
    private readonly Func<ForegroundTarget, OverlayTarget?> resolve;
    private readonly Action<OverlayTarget?> show;
    private readonly Action<Action> ui;
    private readonly Func<ForegroundTarget, string?>? titleOf;
    private readonly Func<nint, string?>? classOf;

    /// <summary>
    /// Waits 300 ms after the last foreground move before judging the target, so a switch that
    /// fires several events in a row is judged once, on where it came to rest.
    /// </summary>
    private readonly System.Windows.Forms.Timer _settle = new() { Interval = 300 };
    private readonly System.Windows.Forms.Timer _titleWatch = new() { Interval = TitleWatchMilliseconds };

    /// <summary>Where the caption is asked about; every base window may take its place.</summary>
    internal const int TitleWatchMilliseconds = 500;
    private ForegroundTarget _named;
    private string? _namedTitle;
    private long _judgedInput;
    private PickedWindow? _picked;
    private volatile bool _listening;
    private bool _active;
    // One preview proof at a time; a second one asked for while it runs is dropped.
    private int _previewing;
    private int _sequence;

    /// <summary>KarincaAI's own process id (tray clicks are never an answer).</summary>
    private readonly uint _ownProcessId;

    /// <summary>What the name is allowed to answer with (tray ⇒ Ask, not the host's frozen answer).</summary>
    private bool _asking;

    /// <summary>What the armed window said, for noticing later that the answer changed.</summary>
    private StickyWrite? _lastWrite;

    /// <summary>What the row is showing now, for not discarding a decision over it again.</summary>
    /// <remarks>
    /// Several things ask to know it: whether what the row says still stands, and whether the
    /// warning has changed since. The second says the armed window's warning and nothing else, so
    /// it could agree the row was current while a newer independent warning on the same window
    /// waited unseen; deciding is what the row is showing, not what was asked.
    /// </remarks>
    private OverlayTarget? _lastShown;

    /// <summary>
    /// The window the row is currently naming. Says when the line it names has ended: when this
    /// line ends, there is nothing left to be right about.
    /// </summary>
    private ForegroundTarget _shownOn;

    /// <summary>
    /// Whether a name arrived for a line that has ended, and is waiting. A short line can end
    /// before the host has finished naming the window, and the name that came back is still the
    /// right one; the next line must not open with a guess that ended with the one before.
    /// </summary>
    private bool _late;

    /// <summary>
    /// What the row was titled when its name was decided. Another file in the same program has
    /// the same name and a different destination, and the program is unchanged here: the title
    /// is the one thing that says he moved (the carried diagnostic).
    /// </summary>
    private string? _shownCaption;

    internal OverlayTargetFeed(
        Func<(ForegroundTarget Target, long Since)> peek,
        ForegroundSwitchClock clock,
        IForegroundProbe probe,
        Func<ForegroundTarget, OverlayTarget?> resolve,
        Action<OverlayTarget?> show,
        Action<Action> ui,
        Func<ForegroundTarget, string?>? titleOf = null,
        Func<nint, string?>? classOf = null,
        int ownProcessId = 0)
    {
        // A zero or negative ownProcessId means the running process; a positive value stands in
        // for it, and every "is this our own window" check compares against it.
        _ownProcessId = (uint)(ownProcessId > 0 ? ownProcessId : Environment.ProcessId);
        this.titleOf = titleOf;
        this.classOf = classOf;
        this.peek = peek;
        this.clock = clock;
        this.probe = probe;
        this.resolve = resolve;
        this.show = show;
        this.ui = ui;
        // Both timers are Windows Forms timers, so Settle and Watch run on the UI thread, the same
        // thread the ui callbacks post results to.
        _settle.Tick += (_, _) => Settle();
        _titleWatch.Tick += (_, _) => Watch();
    }

    /// <summary>
    /// What the names may do past Sticky. Ghost Black installs it: a typist keeps the live preview
    /// per utterance and mints no pick, and a name beside a "not written" nobody understands is
    /// not common sense. Leaving it alone, as a host that predates this rule, shows what Sticky
    /// considered.
    /// </summary>
    internal Func<PickedWindow, ForegroundTarget, ForegroundTarget, StickyWrite>? Writable { get; set; }

    /// <summary>
    /// What his pick was while the window refused it outright. Ghost Black forgets it, so a later
    /// name cannot answer for a host the user has since dismissed. Nothing else calls this: the
    /// harness has no hosted Developer pick to clear.
    /// </summary>
    internal Action<PickedWindow>? Closed { get; set; }

    /// <summary>
    /// Tells when the name showing changed what Sticky learned about the window. Ghost Black
    /// voices it exactly once, because the language can say what the silence cannot: a refusal
    /// never speaks, so what the limit feels like is whatever he thinks happened.
    /// </summary>
    internal Action<StickyWrite>? Warned { get; set; }

    /// <summary>
    /// What happens to a frozen name while the preview carries the decision instead. Ghost Black
    /// installs it; a host with none is dictation's, and its name
    /// keeps its old behaviour.
    /// </summary>
    internal Func<StartTargetDecision?>? Routing { get; set; }

    /// <summary>
    /// What a target gains before it is drawn: the language it captures, the Admin word, the
    /// Sticky wording. Ghost Black alone turns it on; the harness shows the bare name everywhere.
    /// </summary>
    internal Func<OverlayTarget, OverlayTarget>? Decorate { get; set; }

    /// <summary>
    /// Draws a target, decorated while a line is active, and remembers which window and caption
    /// the row now names.
    /// </summary>
    private void Show(OverlayTarget? target, ForegroundTarget on = default, string? caption = null)
    {
        // Decoration applies only while a line is active; a row drawn after Finish or Stop shows
        // the bare name. The null-forgiving operator assumes Decorate accepts whatever target is
        // passed here.
        if (_active && Decorate is { } decorate) target = decorate(target!);
        _lastShown = target;
        // The row remembers a window only for a real name; Unchosen and null leave _shownOn empty,
        // so LeaveFor and Finish never treat an asking row as naming a window.
        _shownOn   = target is { IsUnchosen: false } ? on : default;
        _shownCaption = !_shownOn.IsEmpty ? caption : null;
        show(target);
    }

    /// <summary>Whether two names are the same window; a handle alone can be reused.</summary>
    private static bool SameWindow(ForegroundTarget a, ForegroundTarget b) =>
        !a.IsEmpty && a.WindowHandle == b.WindowHandle && a.ProcessId == b.ProcessId;

    /// <summary>The caption today, where one may be asked.</summary>
    private string? CaptionOf(ForegroundTarget target)
    {
        // A caption that cannot be read counts as null, so a window whose caption was null when
        // shown still compares equal and keeps its row.
        if (titleOf is null || target.IsEmpty) return null;
        try { return titleOf(target); }
        catch (Exception ex) when (!AudioEndpointExceptionPolicy.IsCritical(ex)) { return null; }
    }

    /// <summary>
    /// Takes the row off a window the switch has moved past: what is shown names where the next
    /// line will not go, and a newly switched window does not know that yet. The row returns once
    /// the new window has an answer, and may say nothing until it does.
    /// </summary>
    private void LeaveFor(ForegroundTarget next)
    {
        // Nothing is shown, so there is nothing to take down and no reason to read the caption.
        if (_lastShown is null) return;
        // Same window and caption keep the already-written answer; anything else would cost a flicker.
        if (SameWindow(_shownOn, next)
            && string.Equals(CaptionOf(next), _shownCaption, StringComparison.Ordinal)) return;
        // A different window, or the same window with a changed caption, clears the row; the new
        // name is drawn once its resolve returns.
        Show(null, default, null);
    }

    /// <summary>
    /// The line is starting, in the first moments and before anything that might mark it begun.
    /// The overlay cannot start a line, and what shows now is for the window the forward switch
    /// has reached when there is one; the answer follows once a name exists, exactly as for an
    /// utterance.
    /// </summary>
    internal void Coming(PickedWindow? sticky)
    {
        // Once a line is active, the start already decided what the row shows; a late press must
        // not take the row down again.
        if (_active) return;
        _late = false; // a name arriving from here on is wanted again; past this point, it was guessed.
        // Bumping the generation drops any name still being resolved, so a result started before
        // this press cannot draw over it.
        ++_sequence;
        LeaveFor(sticky is { } picked ? Of(picked) : peek().Target);
    }

    /// <summary>
    /// The overlay has appeared: what it shows changes when the front application changes, and
    /// settles once it has stayed put.
    /// </summary>
    internal void Start(PickedWindow? destination = null)
    {
        // A name resolved for the line before must not land on the row after this line has opened.
        _late = false; // see the comment here; beginning again is the opposite case.
        ++_sequence;
        LeaveFor(destination is { } picked ? Of(picked) : peek().Target);
        ShownKind = null;
        _active = true;
        _listening = true;
        _asking = false;
        _picked = destination;
        _lastWrite = StickyWrite.Ready;
        // Records the input seen so far; Watch settles again only when newer input arrives.
        _judgedInput = clock.LastInput;
        // A destination handed in wins over the foreground and is named through the Sticky path,
        // not by judging focus.
        if (destination is { } handed) NamePicked(handed); // his target, known before this line began
        else NameOrAsk(peek().Target);                      // a switch by now has restarted the moment
        _titleWatch.Start(); // a window's caption changes with the document
    }

    /// <summary>
    /// A line's window, in the order the host held it: the pick, then the hosted choice. Used to
    /// route the paste and to name the window while the choice panel is open, which shows
    /// "Nereye yazılsın?" until it closes and gets nothing from a name.
    /// </summary>
    internal nint NamedWindow => _picked?.Window ?? (!_asking && !_named.IsEmpty ? _named.WindowHandle : 0);

    /// <summary>Whether the name is asking rather than saying; paste and pressed agree on this.</summary>
    internal bool Asking => _asking;

    /// <summary>
    /// The mouse went to the row's arrow while the host was still naming the window. The row is
    /// already visible; asking needs nothing but to stop looking, before the host's own answer
    /// would go up next.
    /// </summary>
    internal void ChooseFront(ForegroundTarget front)
    {
        if (!_listening || front.IsEmpty) return;
        _settle.Stop();
        // The arrow choice is written to the clock before naming, so the switch policy treats this
        // window as chosen by the user.
        clock.MarkLineChoice(front, Stopwatch.GetTimestamp());
        NameOrAsk(front, remember: true);
    }

    /// <summary>
    /// Names the window, or keeps the line on asking when that window is our own overlay. This
    /// can only say no, and it may be wrong about him: asking never stopped anyone from speaking
    /// and choosing again, which is cheaper than the guess it prevents.
    /// </summary>
    private void NameOrAsk(ForegroundTarget target, bool remember = false)
    {
        var decision = Routing?.Invoke();
        // Clipboard-only wins over every window, including our own, so the row stays blank instead
        // of asking.
        if (decision is { ClipboardOnly: true }) // explicit clipboard-only: no named window
        {
            _named = default; _asking = false;
            ++_sequence;
            Show(null);
            return;
        }
        // An empty target falls through to Name, which ignores it; only our own process turns the
        // row into asking.
        if (target.IsEmpty || target.ProcessId != _ownProcessId)
        {
            Name(target, remember);
            return;
        }

        // Clearing _named here takes the line off any earlier window, so NamedWindow yields 0
        // while asking.
        _named     = default;
        _namedTitle = null;
        _asking    = true;
        ShownKind  = null;
        // The generation bump discards any name still in flight, which would otherwise replace the
        // asking row.
        ++_sequence;
        Show(OverlayTarget.Unchosen);
    }

    /// <summary>
    /// Recording has stopped: the line's window is settled on the pick or the foreground, and
    /// nothing follows the foreground afterwards.
    /// </summary>
    internal void Freeze()
    {
        _listening = false;
        _settle.Stop();
        // Once the line is over, only the timers need stopping; there is no row to re-decide.
        if (!_active) return;
        var decision = Routing?.Invoke();
        // A decision with no window clears the pick as well; a decision that returns null leaves
        // the pick unchanged.
        if (decision is not null) _picked = decision.Window;
        if (decision is { ClipboardOnly: true, Window: null })
        {
            _named = default;
            _asking = false;
            ++_sequence;
            Show(null);
            return;
        }
        if (_picked is { } handed)
        {
            NamePicked(handed);
            return;
        }
        var front = peek().Target;
        // Asking stays only while the front is still empty or our own. If focus moved to another
        // program during the question, that program is named.
        var stillAsking = _asking && (front.IsEmpty || front.ProcessId == _ownProcessId);
        if (!front.IsEmpty && !stillAsking)
        {
            Name(front);
            return;
        }
        // No usable front and no pick leave the line unnamed: the row clears, so no window is
        // claimed for the words.
        _asking = false;
        _named = default;
        _namedTitle = null;
        ShownKind = null;
        ++_sequence;
        Show(null);
    }

    /// <summary>
    /// The same pick the hotkey made, which the feed could not see while it was preview-owned. A late
    /// pick is only acted on while nothing has settled yet, so the preview keeps deciding
    /// from then on.
    /// </summary>
    internal void Pick(PickedWindow? picked)
    {
        if (Routing is { } routing)
        {
            var current = routing();
            // With routing wired, a pick counts only if the routing still holds that exact window;
            // a stale or replaced pick is ignored.
            if (current is null || !Equals(current.Window, picked)) return; // superseded first
        }
        _picked = picked;
        // The pick is stored for the next Start, but nothing is drawn while no line is active.
        if (!_active) return;
        _settle.Stop();
        if (picked is not null) NamePicked(picked);
        else
        {
            NameOrAsk(peek().Target, remember: _listening);
            // A cleared pick during recording is judged at once instead of waiting for the next
            // foreground event.
            if (_listening) Settle();
        }
    }

    private static ForegroundTarget Of(PickedWindow picked) =>
        new(picked.Window, picked.ProcessId);

    /// <summary>What is shown now, for the bar.</summary>
    internal TargetGlyph? ShownKind { get; private set; }

    /// <summary>
    /// Routes one update of the line's lifecycle; the caller supplies the work wrapping it. The
    /// destination it looks up is this line's generation, not the live picks: the destination of
    /// a warning that fires after the next line has started belongs to the line before it (F72).
    /// </summary>
    /// <param name="pastesCanceledText">
    /// Ghost Black's Ctrl+Space delivers a line that is still in flight, and the word paste
    /// authorises an insertion: only then must the overlay deliver rather than
    /// dismiss. The flag rides on the update instead of the coordinator state at the time it
    /// arrives, which moves to Idle the moment the cancellation returns.
    /// </param>
    internal void Follow(
        DictationUpdateKind kind, PickedWindow? destination, bool pastesCanceledText = false)
    {
        switch (kind)
        {
            case DictationUpdateKind.RecordingStarted:
                Start(destination);
                break;
            case DictationUpdateKind.ProcessingStarted:
                // A pasted canceled line arrives after its own line ended, so it is delivered on
                // its own instead of freezing a line that is no longer active.
                if (pastesCanceledText && !_active)
                {
                    Deliver(destination);
                    break;
                }

                Freeze();
                break;
            case DictationUpdateKind.Completed:
            case DictationUpdateKind.CompletedDegraded:
                Finish();
                break;
            case DictationUpdateKind.NoText:
            case DictationUpdateKind.TooShort:
            case DictationUpdateKind.Canceled:
            case DictationUpdateKind.TimedOut:
            case DictationUpdateKind.Failed:
                Stop();
                break;
        }
    }

    /// <summary>
    /// The paste is on its way to a word that is already in the clipboard; the overlay holds what
    /// it named until the next utterance.
    /// </summary>
    /// <remarks>
    /// "Yazıldı" from here would be a lie about text that went to the clipboard, and asking where
    /// nothing can go anymore. The shown name stays as it is.
    /// </remarks>
    internal void Finish()
    {
        // The target is read before the fields are cleared; the pick wins over the foreground
        // name.
        var stuck = _picked is { } handed ? Of(handed) : _named; // the window the line belongs to, whichever answer it has
        ShownKind = null;
        _active = false;
        _listening = false;
        _settle.Stop();
        _titleWatch.Stop();
        _named = default;
        _namedTitle = null;
        _picked = null;
        _asking = false;
        _late = false;

        if (_lastShown is { IsUnchosen: true })
        {
            // A row asking about where to go has nothing to say about where the words went.
            ++_sequence;
            Show(null);
            return;
        }
        // With nothing shown, a non-empty target is the mismatch; with a row shown, a different
        // window is.
        if (_lastShown is null ? !stuck.IsEmpty : !SameWindow(_shownOn, stuck))
        {
            // The row is naming a window this line never reached; the name of the line travels
            // here instead, so the words and the row never disagree about where they went.
            if (_lastShown is not null) Show(null);
            // _late lets the name still being resolved for this generation draw after the line
            // ended; no bump happens here, for that reason.
            _late = !stuck.IsEmpty;
            return;
        }

        // The row already names the right window; the bump discards any late result about the same
        // line.
        ++_sequence; // a name that arrives after this point is about a window nobody is speaking to
    }

    /// <summary>
    /// Shows the line when its window's lifecycle is outside the dictation (Ghost Black's
    /// Ctrl+Space paste): the overlay has no words of its own here, and the host writes its
    /// status. The name comes from the destination handed in, or from the foreground at the time.
    /// </summary>
    internal void Deliver(PickedWindow? destination)
    {
        var stuck = destination is { } picked ? Of(picked) : peek().Target;
        _late = false;
        ++_sequence;
        // Runs before _active is set, so LeaveFor compares against the window this delivery names.
        LeaveFor(stuck);

        ShownKind        = null;
        _active          = true;
        _listening       = false; // what the line named stands; nothing settles it again
        _asking          = false;
        _picked          = destination;
        _lastWrite       = StickyWrite.Ready;

        // A clipboard-only line (crash recovery) has no destination: nothing is named, the text waits.
        if ((Routing?.Invoke() is { ClipboardOnly: true } supervisor) && supervisor.Window is null)
        {
            _named = default;
            Show(null);
            return;
        }

        if (destination is { } on) NamePicked(on);
        else if (!stuck.IsEmpty && stuck.ProcessId != _ownProcessId) Name(stuck);
    }

    internal void Stop()
    {
        ShownKind      = null;
        _active        = false;
        _listening     = false;
        _settle.Stop();
        _titleWatch.Stop();
        _named         = default;
        _namedTitle    = null;
        _picked        = null;
        _asking        = false;
        _late          = false;
        ++_sequence;
        Show(null);
    }

    /// <summary>
    /// The foreground is moving while the overlay is up. In Chromium the real window switch can run
    /// after the hidden popup has the first foreground event; rearming the settle timer gives the
    /// window time to settle before the target is learned.
    /// </summary>
    internal void OnForegroundMoved()
    {
        if (!_listening) return;
        // The foreground hook may fire on another thread. _listening is checked again on the UI
        // thread because the line may have ended in between.
        ui(() =>
        {
            if (!_listening) return;
            _settle.Stop();
            _settle.Start();
        });
    }

    /// <summary>Settle now, for a caller that already knows (the tests, and the keypress).</summary>
    internal void SettleNow() => Settle();

    /// <summary>Looks at the caption now, for a caller that knows it may have changed (the tests).</summary>
    internal void WatchTitleNow() => Watch();

    /// <summary>
    /// The caption question, which changes no answer: during a line it can wait for the switch
    /// timer, and too soon it shows what this utterance would not choose, but the answer divides
    /// by the clock again when it arrives.
    /// </summary>
    private void Watch()
    {
        if (!_active) return;
        // With a preview wired, every tick re-runs the preview; its answer can change even when
        // the caption does not.
        if (_listening && Routing?.Invoke()?.Preview is not null) { Settle(); return; } // a renamed document is one caption, not another line
        if (_picked is { } handed) { NamePicked(handed); return; } // the Developer's hosted pick
        var jump = clock.LastInput;
        // Any new physical input triggers a fresh judgement, since it may have switched windows
        // without changing a caption.
        if (_listening && _picked is null && jump != _judgedInput)
        {
            // Input since the last judgement may have moved the foreground without changing the
            // caption; settle now rather than wait for the caption to change.
            _judgedInput = jump;
            Settle();
            return;
        }
        if (titleOf is null || _named.IsEmpty) return;

        string? title;
        try { title = titleOf(_named); }
        catch (Exception ex) when (!AudioEndpointExceptionPolicy.IsCritical(ex)) { return; }
        // Only a changed caption triggers a rename; equal captions cost nothing beyond the read.
        if (!string.Equals(title, _namedTitle, StringComparison.Ordinal)) Name(_named);
    }

    private void Settle()
    {
        _settle.Stop();
        if (_listening && Routing?.Invoke()?.Preview is { } preview)
        {
            // The preview carries the foreground question, this one only
            // shows the answer it reached.
            RefreshPreview(preview);
            return;
        }
        // The hosted (non-preview) picker does not answer while Routing is still wired.
        if (Routing?.Invoke() is not null) return;
        if (!_listening || _picked is not null) return; // a pick settled it already, or the line ended first
        var (stuck, since) = peek();
        if (stuck.IsEmpty) return;

        var current = probe.Current();
        // The policy weighs the captured target against the live foreground using input and switch
        // times; only a user choice or an unmoved target names a window.
        var verdict = StopTargetPolicy.Judge(stuck, current, since, clock.LastInput, clock.ForegroundSince(current.WindowHandle),
                inputOnShell: clock.LastInputOnShell);
        if (verdict == StopTargetVerdict.UserChose)
        {
            // His taskbar choice, and the decision to write here, both live in the clock.
            clock.MarkLineChoice(current, Stopwatch.GetTimestamp());
            Name(current, remember: true);
        }
        // The captured window stands when nothing moved or nobody chose the newcomer.
        else if (verdict is StopTargetVerdict.Same or StopTargetVerdict.NotChosen) Name(stuck, remember: true);
        // else: someone else's foreground; nothing is shown, and nothing is discarded
    }

    /// <summary>
    /// One proof at a time, and never the capture thread. A queued second verdict would speak a
    /// filename after the window had moved; a dropped one changes nothing, since the timer asks
    /// again. The generation and <c>TargetPickState.Decision</c> guard the same-window replacement.
    /// </summary>
    private void RefreshPreview(Func<HotkeyToggleSignal, StartTargetDecision> preview)
    {
        // Exchange to 1 claims the single slot; a tick that finds it taken returns at once, and
        // finally frees it.
        if (Interlocked.Exchange(ref _previewing, 1) != 0) return;
        _ = Task.Run(() =>
        {
            try
            {
                var current = probe.Current();
                var click   = Stopwatch.GetTimestamp();
                var since   = clock.ForegroundSince(current.WindowHandle);
                var lastPhysicalInput = clock.LastInput;
                var userArrived = clock.UserArrival(current.WindowHandle);
                var signal  = new HotkeyToggleSignal(Guid.NewGuid(), click)
                {
                    CapturedTarget = current,
                    ForegroundSince = since,
                    LastPhysicalInput = lastPhysicalInput,
                    ForegroundUserInitiated = userArrived
                };
                var decision = preview(signal);
                ui(() =>
                {
                    if (!_listening || decision is null) return;
                    var live = Routing?.Invoke();
                    // A routing whose preview was replaced while this ran is a different decision;
                    // its result is dropped.
                    if (live is null || !ReferenceEquals(live.Preview, decision.Preview)) return; // superseded
                    _picked = decision.Window;
                    if (decision.ClipboardOnly)
                    {
                        _named = default;
                        _asking = false;
                        ShownKind = null;
                        ++_sequence;
                        Show(null);
                        return;
                    }

                    // No window and not clipboard-only leaves the row as it is; the next tick asks
                    // again.
                    if (_picked is { } handed) NamePicked(handed);
                });
            }
            catch (Exception ex) when (!AudioEndpointExceptionPolicy.IsCritical(ex))
            {
                // The continuous path settles on the next timer tick.
            }
            finally { Volatile.Write(ref _previewing, 0); }
        });
    }

    /// <summary>His own pick: the same host window and rule Starting lands on.</summary>
    private void NamePicked(PickedWindow picked)
    {
        var target = Of(picked);
        _named = target;
        _namedTitle = null;
        // The generation is taken on the UI thread before the background resolve; the result draws
        // only if no newer naming started.
        var sequence = ++_sequence;
        _ = Task.Run(() =>
        {
            OverlayTarget? named = null;
            // Sticky rides in with the name, before the warning fires: the caption can say
            // "clipboard only" in the same breath Ghost Black speaks it, and the speech reads back
            // what decided.
            var write = StickyWrite.Ready;
            // What the caption will be cleared against, read where the title is asked anyway.
            var caption = CaptionOf(target);
            try
            {
                if (Writable is { } writable) write = writable(picked, probe.Current(), peek().Target);
                // A Closed window shows the picked name without resolving; a resolve that fails or
                // returns null also falls back to it.
                named = write is StickyWrite.Closed ? picked.Name : resolve(target) ?? picked.Name;
                if (StickyRoute.WarningOf(write) is { } warning) named = named with { Warning = warning };
            }
            catch (Exception ex) when (!AudioEndpointExceptionPolicy.IsCritical(ex)) { named ??= picked.Name; }
            ui(() =>
            {
                if (sequence != _sequence || named is null) return;
                if (!_active)
                {
                    // A line that is going anyway may still take this: what it costs is deciding when
                    // the hidden row could be shown instead, and the value is that a line ending by a
                    // truncated file still gets the name of where it was heading.
                    if (!_late) return;
                    _late = false;
                    Show(named, target, caption); // this line's own window, not the live Named
                    return;
                }
                _asking = false;
                ShownKind = TargetGlyphs.For(named);
                // Warnings fire only when the Sticky result changes, so the same refusal seen on
                // every tick speaks once per change.
                var changed = write != _lastWrite;
                _lastWrite = write;
                // An equal name is not redrawn, but its window and caption are still recorded so
                // LeaveFor and Finish see the current one.
                if (!Equals(named, _lastShown)) Show(named, target, caption);
                else { _shownOn = target; _shownCaption = caption; }
                if (changed && write is not StickyWrite.Ready)
                {
                    // The caption now says it; refusals also speak, since nothing else is telling him.
                    try
                    {
                        Warned?.Invoke(write);
                        // Closed also drops the pick through the host, so a later name cannot
                        // answer for a window that refused.
                        if (write is StickyWrite.Closed) Closed?.Invoke(picked);
                    }
                    catch (Exception ex) when (!AudioEndpointExceptionPolicy.IsCritical(ex)) { }
                }
            });
        });
    }

    private void Name(ForegroundTarget target, bool remember = false)
    {
        if (target.IsEmpty) return;
        _named = target;
        // The caption is read before the background work so Watch compares later captions against
        // what was read when naming.
        try { _namedTitle = titleOf?.Invoke(target); }
        catch (Exception ex) when (!AudioEndpointExceptionPolicy.IsCritical(ex)) { _namedTitle = null; }

        var sequence = ++_sequence;
        var caption  = _namedTitle;
        _ = Task.Run(() =>
        {
            OverlayTarget? named = null;
            var            trayPath = false;
            try
            {
                named = resolve(target);
                // Tray-class windows are named but never marked as shown, so a click on the tray
                // does not count as choosing where to write.
                trayPath = remember && named is not null && ShellSurface.IsTrayPathClass((classOf ?? ShellSurface.ClassOf)(target.WindowHandle));
            }
            catch (Exception ex) when (!AudioEndpointExceptionPolicy.IsCritical(ex)) { }

            ui(() =>
            {
                // A late name after Finish draws only for the generation Finish left in place.
                if (!_active && _late && sequence == _sequence && named is not null)
                {
                    // The finish already went out, with the same answer about it that the line
                    // carries into the next one; drawing what that finish knew also keeps the row's
                    // caption, which is how a document that has since changed is told apart.
                    _late = false;
                    Show(named, target, caption);
                    return;
                }

                if (!_active || sequence != _sequence || named is null) return;

                _asking   = false;
                ShownKind = TargetGlyphs.For(named);
                Show(named, target, caption);
                // Only a remembered judgement while still recording restarts the clock; names made
                // after Freeze do not.
                if (remember && !trayPath && _listening)
                {
                    // The decision restarts the stopwatch in the clock, without writing here: that
                    // is the difference between showing a window and writing to it.
                    clock.MarkLineShown(target, Stopwatch.GetTimestamp());
                }
            });
        });
    }

    public void Dispose()
    {
        _active    = false;
        _listening = false;
        // Timers are disposed, but Task.Run work still queued can still call ui afterwards; the
        // false flags make those callbacks return.
        _settle.Dispose();
        _titleWatch.Dispose();
    }
}
