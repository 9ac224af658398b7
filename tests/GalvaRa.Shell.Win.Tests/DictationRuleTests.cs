/*
 * Checks, one rule per test, the small decisions dictation depends on: which injected keystrokes
 * are accepted, how the hotkey gate orders starts and stops, which window a start targets, how
 * placement outcomes are classed, and that held text outlives its expiry on disk. Each test calls
 * the shell's policies or small state objects directly, with no process or window running, so a
 * changed rule fails here under its own name.
 */
using GalvaRa.Shell.Win;

namespace GalvaRa.Shell.Win.Tests;

/// <summary>The rules dictation rests on where a fault would pass the end-to-end runs unseen.</summary>
public sealed class DictationRuleTests
{
    [Fact]
    public void Injected_keys_count_only_with_the_marker_and_only_in_test_input_mode()
    {
        // A key that is not injected and carries no marker passes even with test input mode off.
        Assert.True(DeveloperTestInput.Accepted(false, 0, false));
        // An injected key without the marker is refused even when test input mode is on, and the
        // next line refuses the marker when the mode is off.
        Assert.False(DeveloperTestInput.Accepted(true, 0, true));
        Assert.False(DeveloperTestInput.Accepted(true, DeveloperTestInput.Marker, false));
        Assert.True(DeveloperTestInput.Accepted(true, DeveloperTestInput.Marker, true));
        // The NativeMethods sentinel on a key that is not injected is refused even with the mode
        // on, so it is not treated as the developer marker.
        Assert.False(DeveloperTestInput.Accepted(false, NativeMethods.SENTINEL, true));
    }

    [Fact]
    public void A_press_during_a_start_stops_it_once_live_and_a_start_that_never_listened_frees_the_gate()
    {
        var gate = new HotkeyToggleCommandGate();
        Guid first = Guid.NewGuid(), second = Guid.NewGuid();
        // The first press starts; a repeat press with the same id is ignored, but a different
        // press arriving mid-start queues a stop.
        Assert.Equal(HotkeyToggleAction.Start, gate.RequestToggle(first));
        Assert.Equal(HotkeyToggleAction.Ignore, gate.RequestToggle(first));
        Assert.Equal(HotkeyToggleAction.StopAfterStart, gate.RequestToggle(second));
        // When the start completes and is listening, the queued stop comes back as Stop, and the
        // gate stays idle yet still owned by the first operation until the terminal update resets
        // it.
        Assert.Equal(HotkeyToggleAction.Stop, gate.CompleteStart(first, listening: true));
        Assert.True(gate.IsIdle && gate.OwnsOperation(first));
        Assert.True(gate.ResetAfterTerminalUpdate());

        Assert.Equal(HotkeyToggleAction.Start, gate.RequestToggle(second));
        // A start that completes without listening returns Ignore and releases ownership, so the
        // next press can start again.
        Assert.Equal(HotkeyToggleAction.Ignore, gate.CompleteStart(second, listening: false));
        Assert.False(gate.OwnsOperation(second));
    }

    [Fact]
    public void The_start_target_is_a_live_lock_else_a_settled_front_and_the_clipboard_when_unclear()
    {
        static PickedWindow Window(nint handle) => new(handle, 7, 1, TargetEngine.Edit, new OverlayTarget("Notepad"));
        PickedWindow locked = Window(1), front = Window(2);
        // A lock that is still live wins over the front window; the next call shows that a lock
        // which is no longer live yields a closed-lock, clipboard-only result with no window.
        Assert.Same(locked, StartTargetPolicy.Decide(locked, true, front, false, true, false, null, null, null).Window);
        Assert.True(StartTargetPolicy.Decide(locked, false, front, false, true, false, null, null, null)
            is { ClosedLock: true, ClipboardOnly: true, Window: null });
        // With no lock, the only difference between taking the front window here and refusing it
        // two lines down is 5000 against 200 in the seventh argument.
        Assert.Same(front, StartTargetPolicy.Decide(null, false, front, false, true, false, 5000, null, null).Window);
        // A window that came forward by itself a moment ago, or the program's own window, is not trusted.
        Assert.True(StartTargetPolicy.Decide(null, false, front, false, true, false, 200, null, null) is { ClipboardOnly: true, Window: null });
        // With no front window and the fourth argument set, the text goes to the clipboard only.
        Assert.True(StartTargetPolicy.Decide(null, false, null, true, false, false, null, null, null).ClipboardOnly);

        // A window picked on the capsule stays the lock until a click on another window takes its place.
        var picks = new TargetPickState(_ => true);
        // A pick made on the capsule while idle reports a change and becomes the lock; a click on
        // another window then clears the lock and becomes the choice.
        Assert.True(picks.PickChanged(locked, captureStartRequestIfIdle: true));
        picks.Stick(front, StickySource.Click);
        Assert.Null(picks.Locked);
        Assert.Same(front, picks.Choice);
    }

    [Fact]
    public void Text_only_left_on_the_clipboard_was_never_typed_and_a_silent_recording_ends_as_one_with_no_text()
    {
        // Text deferred to the user through the clipboard was never typed, so it needs no
        // duplicate check, while an unverified paste might have landed and does.
        Assert.False(PlacementOutcomeSemantics.RequiresDuplicateRiskConfirmation(new(PlacementStatus.DeferredToUser, null, "clipboard")));
        Assert.True(PlacementOutcomeSemantics.RequiresDuplicateRiskConfirmation(new(PlacementStatus.DispatchedUnverified, null, "paste")));
        var silent = new DictationCoordinatorUpdate(DictationUpdateKind.Empty, GalvaRa.Core.DictationState.Idle, new(Guid.NewGuid(), 1));
        // An Empty update counts as terminal and is reported with the latency code NoText.
        Assert.True(TerminalUpdateEffects.IsTerminal(silent.Kind));
        Assert.Equal("NoText", TrayContext.LatencyOutcomeCode(silent));
    }

    [Fact]
    public void Unpasted_text_stays_on_disk_even_past_its_day_and_leaves_once_placed()
    {
        // Every store opened below reads and writes this one file, so the assertions check what
        // survives between separate instances.
        var path = Path.Combine(Directory.CreateTempSubdirectory("galvara-pending-").FullName, "pending.v1.dpapi");
        var now = DateTimeOffset.UtcNow;
        // The clock is injected, so each reopen sees the same held items at a later hour without
        // waiting.
        PendingPlacementStore Open(double hours) => new(new DpapiPendingPlacementPersistence(path), () => now.AddHours(hours));
        var placed = new PlacementRequest("yazıldı", PlacementTargetPolicy.CurrentForeground, Guid.NewGuid());
        var store = Open(0);
        store.Hold(placed, new PlacementOutcome(PlacementStatus.DispatchedUnverified, null, "paste"));
        store.Hold(placed with { Text = "bekliyor", CorrelationId = Guid.NewGuid() }, new PlacementOutcome(PlacementStatus.ReadOnly, null, "clipboard"));

        // After 25 hours, more than a day, both items are still held.
        store = Open(25);
        Assert.Equal(2, store.Count);
        // Clearing by correlation id removes only the first item, so by hour 48 the single
        // remaining item is the text that only went to the clipboard.
        store.Clear(placed.CorrelationId);
        // Expired text with no other copy is never dropped.
        Assert.Equal("bekliyor", Assert.Single(Open(48).Items).EffectiveDeliveryText);
    }
}
