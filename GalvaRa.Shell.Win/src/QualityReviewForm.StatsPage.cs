using System;
using System.Diagnostics;
using System.Linq;
using System.Collections.Generic;
using System.Drawing;
using System.Globalization;
using System.Threading;
using System.Windows.Forms;
using System.IO;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace GalvaRa.Shell.Win;

internal partial class QualityReviewForm : Form
{
    /// <summary>
    /// The first show request stamps the start of the visibility clock once; later hide/show cycles
    /// keep the original start so every startup measurement counts from the same moment.
    /// </summary>
    protected override void SetVisibleCore(bool value)
    {
        // Only the first true request counts; hiding and showing again does not restart the
        // measurement.
        if (value && !_firstShowRequested)
        {
            _firstShowRequested = true;
            _firstVisibilityStart = Stopwatch.GetTimestamp();
        }
        base.SetVisibleCore(value);
    }

    protected override void OnVisibleChanged(EventArgs e)
    {
        // Runs once per form lifetime, on the first time the window becomes visible with a
        // measurement not yet begun.
        if (Visible && !_firstVisibility.Started)
        {
            var screens = Screen.AllScreens;
            var current = Screen.FromRectangle(Bounds);
            // FindIndex returns -1 when no screen matches, so the +1 makes that case 0 and gives a
            // one-based index otherwise: the second screen in AllScreens reports 2.
            var index = Array.FindIndex(screens, candidate => candidate.DeviceName == current.DeviceName) + 1;
            _firstVisibility.Begin(DesktopPage, StartPosition, index, Bounds);
            // The timer publishes the measurement once two seconds have passed since the first
            // show request. If 500 ms have already gone, the interval is ceil(2000 - 500) = 1500;
            // Math.Max keeps it at least 1 when the mark has already passed.
            _firstVisibilityTimer = new System.Windows.Forms.Timer
            {
                Interval = Math.Max(1, (int)Math.Ceiling(2000d - FirstVisibilityElapsed))
            };
            _firstVisibilityTimer.Tick += (_, _) =>
            {
                // A WinForms timer can tick slightly early, so the elapsed time is checked again
                // and the tick waits for the next one rather than publishing before the two-second
                // mark.
                if (FirstVisibilityElapsed < 2000d)
                    return;
                // Stopping before publishing keeps a slow Publish from letting another tick in;
                // the timer is then disposed and cleared so it exists only once.
                _firstVisibilityTimer.Stop();
                _firstVisibility.Publish(FirstVisibilityElapsed, false);
                _firstVisibilityTimer.Dispose();
                _firstVisibilityTimer = null;
            };
            _firstVisibilityTimer.Start();
        }
        base.OnVisibleChanged(e);
    }

    protected override void SetBoundsCore(
        int x,
        int y,
        int width,
        int height,
        BoundsSpecified specified)
    {
        // The base call runs first so Bounds already holds the new rectangle when it is reported.
        base.SetBoundsCore(x, y, width, height, specified);
        // The pattern check also covers a null _firstVisibility, since SetBoundsCore can run
        // during construction before fields are set.
        if (_firstVisibility is { Started: true })
            _firstVisibility.BoundsChanged(Bounds, _startupBoundsPath, FirstVisibilityElapsed);
    }

    protected override void OnDpiChanged(DpiChangedEventArgs e)
    {
        if (_firstVisibility is { Started: true })
            _firstVisibility.DpiChanged(FirstVisibilityElapsed);
        base.OnDpiChanged(e);
    }

    protected override void WndProc(ref Message m)
    {
        // WM_DPICHANGED is 0x02E0.
        if (m.Msg != 0x02E0) // WM_DPICHANGED can ride through SetWindowPos while DefWindowProc is still
        {                   // resizing the native window; classify that bounds change as "dpi".
            base.WndProc(ref m);
            return;
        }
        // The previous path is restored in finally so a throwing handler cannot leave every later
        // bounds change labelled "dpi"; nesting inside another labelled change returns to that
        // label.
        var previous = _startupBoundsPath;
        _startupBoundsPath = "dpi";
        try { base.WndProc(ref m); }
        finally { _startupBoundsPath = previous; }
    }

    protected override void OnLocationChanged(EventArgs e)
    {
        ObserveStartupBounds();
        base.OnLocationChanged(e);
    }

    protected override void OnSizeChanged(EventArgs e)
    {
        ObserveStartupBounds();
        base.OnSizeChanged(e);
    }

    /// <summary>
    /// Location and size changes both report the bounds, so a move and a resize during startup are
    /// each recorded with the current path label.
    /// </summary>
    private void ObserveStartupBounds()
    {
        if (_firstVisibility is { Started: true })
            _firstVisibility.BoundsChanged(Bounds, _startupBoundsPath, FirstVisibilityElapsed);
    }

    protected override void OnPaint(PaintEventArgs e)
    {
        // Paints before the measurement begins are not reported.
        if (_firstVisibility.Started)
            _firstVisibility.Painted(FirstVisibilityElapsed);
        base.OnPaint(e);
    }

    // Used only by the UI diagnostic: any bounds exchange, including a maximized state restore,
    // belongs to its deterministic reachability path.
    internal void MeasureReachableBounds(Action change)
    {
        // The same save-and-restore pattern as WndProc: the label holds only while change runs,
        // even if it throws.
        var previous = _startupBoundsPath;
        _startupBoundsPath = "erisim_duzelt";
        try { change(); }
        finally { _startupBoundsPath = previous; }
    }

    /// <summary>
    /// Lets tests say whether the pointer rests on the undo offer instead of reading
    /// the real cursor position.
    /// </summary>
    internal Func<bool> StatsUndoPointerOnForTests { get; set; }

    private Control BuildStatsPage()
    {
        // The chevrons are short and wide as glyphs, so the plain control size (a
        // square sized to its text) leaves them huddled against the dropdown. Shape
        // them like the other one-cell controls and give them a little air.
        DesktopButton Step(string name, string glyph, string spoken, int direction)
        {
            // The cast assumes _appearance.Button returns a DesktopButton here; any other control
            // type would throw.
            var button = (DesktopButton)_appearance.Button(glyph);
            button.Name = name;
            button.AccessibleName = spoken;
            button.Margin = Padding.Empty;
            button.AutoSize = false;
            button.MinimumSize = Size.Empty;
            button.Size = new Size(32, 28);
            button.Padding = Padding.Empty;
            button.Font = _appearance.Type(13f, FontStyle.Bold);
            // direction is -1 for back and 1 for forward and is passed straight to StepStats.
            button.Click += (_, _) => StepStats(direction);
            button.DisabledFill = _appearance.Canvas;
            button.DisabledInk = _appearance.Faint;
            return button;
        }

        var page = Page("İstatistik");
        // Page is expected to put its TableLayoutPanel first in Controls; this cast depends on
        // that.
        var layout = (TableLayoutPanel)page.Controls[0];
        layout.ColumnCount = 2;
        layout.ColumnStyles.Clear();
        layout.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100f));
        layout.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));

        // The period's own controls sit above the graph, and the selector takes the
        // right of that same row, so choosing a period and reading the period it
        // names keep their eyes in one place.
        var row = new FlowLayoutPanel
        {
            AutoSize = true, AutoSizeMode = AutoSizeMode.GrowAndShrink, WrapContents = false,
            Margin = new Padding(0, 2, 0, 0)
        };
        Building(row);
        _statsBack = Step("stats-back", "‹", "Önceki dönem", -1);
        _statsForward = Step("stats-forward", "›", "Sonraki dönem", 1);
        _statsRange = new Label
        {
            Name = "stats-range", AutoSize = true, UseMnemonic = false,
            Font = _appearance.Type(10f, FontStyle.Regular),
            ForeColor = _appearance.Muted,
            Margin = new Padding(8, 5, 8, 0)
        };
        // Order gives back, range text, forward from left to right.
        row.Controls.AddRange(new Control[] { _statsBack, _statsRange, _statsForward });
        layout.Controls.Add(row, 0, 1);

        // Day / Week / Month / Year / All / own dates segmented control.
        var selector = new FlowLayoutPanel
        {
            AutoSize = true, AutoSizeMode = AutoSizeMode.GrowAndShrink, WrapContents = false,
            Margin = Padding.Empty, Padding = new Padding(2),
            Anchor = AnchorStyles.Right, BackColor = _appearance.Surface
        };
        Building(selector);
        var ranges = new[]
        {
            (StatsRange.Today, "Gün"), (StatsRange.Week, "Hafta"), (StatsRange.Month, "Ay"),
            (StatsRange.Year, "Yıl"), (StatsRange.All, "Tümü"),
            (StatsRange.Custom, "Tarih seç…")
        };
        foreach (var (range, label) in ranges)
        {
            var button = (DesktopButton)_appearance.Button(label);
            // The name comes from the enum name in lower case, so Today becomes "stats-today";
            // renaming an enum member renames the control.
            button.Name = "stats-" + range.ToString().ToLowerInvariant();
            button.Margin = new Padding(0, 0, 2, 0);
            button.MinimumSize = new Size(0, 30);
            button.Padding = new Padding(12, 0, 12, 0);
            // A segmented button belongs to a set of mutually exclusive buttons, which
            // is what the radio-button role says.
            button.AccessibleRole = AccessibleRole.RadioButton;
            button.AccessibleDescription = range switch
            {
                StatsRange.Today => "Bugün",
                StatsRange.Week => "Son 7 gün",
                StatsRange.Month => "Son 30 gün",
                StatsRange.Year => "Son 12 ay",
                StatsRange.All => "Bütün günler",
                _ => "İki tarih yaz"
            };
            button.Click += (_, _) => ShowStatsRange(range);
            // The dictionary keeps one button per range; assigning by key replaces rather than
            // duplicates.
            _statsRanges[range] = button;
            selector.Controls.Add(button);
        }
        layout.Controls.Add(selector, 1, 0);
        // Spanning two rows lets the selector sit beside the period row placed in row 1.
        layout.SetRowSpan(selector, 2);

        // Choosing the custom period reveals a box for each end, in the only shape
        // they are typed: dd.mm.yyyy. They sit above the graph like the other period
        // controls, and stay hidden until someone asks for their own dates.
        Add(page, BuildStatsPick());

        // Until there is something to draw, the page says what it is and how to fill it;
        // a blank grid reads as broken.
        _statsEmpty = new Label
        {
            Name = "stats-empty", AutoSize = true, UseMnemonic = false, Visible = false,
            MaximumSize = new Size(620, 0),
            Text = "Henüz sayı yok. Bitirdiğin her dikte buraya günü ve gittiği programla eklenir.",
            Font = _appearance.Type(10.5f, FontStyle.Regular), ForeColor = _appearance.Muted,
            Margin = new Padding(0, 12, 0, 0)
        };
        Add(page, _statsEmpty);

        _statsView = new StatsView(_appearance)
        {
            Name = "stats-view", Margin = new Padding(0, 4, 0, 0)
        };
        // Choosing a bar in the graph moves the view to that bar's days.
        _statsView.BarChosen += ShowStatsBar;
        Add(page, _statsView);
        Add(page, BuildStatsReset());
        Add(page, BuildStatsUndo());

        // What this is and who sees it: stated on the page, against anyone's list.
        var footer = new TableLayoutPanel
        {
            Name = "stats-footer", ColumnCount = 2, RowCount = 1,
            AutoSize = true, AutoSizeMode = AutoSizeMode.GrowAndShrink,
            Margin = new Padding(0, 18, 0, 0)
        };
        Building(footer);
        footer.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100f));
        footer.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
        var privacy = new Label
        {
            Name = "stats-privacy", AutoSize = true, UseMnemonic = false,
            MaximumSize = new Size(640, 0),
            Text = "Yalnız bu bilgisayarda tutulur. Yazdıkların ve pencere başlıkları saklanmaz; yalnız gün, program adı ve sayılar. Program kaldırılınca silinir.",
            Font = _appearance.Type(9.5f, FontStyle.Regular), ForeColor = _appearance.Faint,
            Margin = new Padding(0, 6, 16, 0), Anchor = AnchorStyles.Top | AnchorStyles.Left
        };
        footer.Controls.Add(privacy, 0, 0);
        _statsResetButton = (DesktopButton)_appearance.Button("Sıfırla…");
        _statsResetButton.Name = "stats-reset";
        _statsResetButton.Margin = Padding.Empty;
        _statsResetButton.Anchor = AnchorStyles.Right | AnchorStyles.Top;
        _statsResetButton.AccessibleDescription = "İstatistik sayılarını silmek için seçenekleri açar.";
        _statsResetButton.Click += (_, _) => OpenStatsReset(!_statsResetOpen);
        footer.Controls.Add(_statsResetButton, 1, 0);
        Add(page, footer);
        _statsFooter = footer;
        return page;
    }

    /// <summary>
    /// Two boxes in the shape the day is typed in, and an arrow between them. Enter or
    /// leaving a box applies what was typed.
    /// </summary>
    private Control BuildStatsPick()
    {
        TextBox Day(string name, string label)
        {
            var box = new TextBox
            {
                Name = name, AccessibleName = label,
                AccessibleDescription = "Gün.ay.yıl, örneğin 13.09.2026", MaxLength = 10,
                Font = _appearance.Mono(9.5f), PlaceholderText = "gg.aa.yyyy"
            };
            box.KeyDown += (_, key) =>
            {
                // Only the key TermFilterFrom applies the text; SuppressKeyPress keeps that key
                // from also reaching the box.
                if (key.KeyCode != (Keys)TermFilterFrom) return;
                key.SuppressKeyPress = true;
                ApplyStatsPick();
            };
            // Leaving a box applies too, so a typed date is not lost when focus moves with the
            // pointer.
            box.Leave += (_, _) => ApplyStatsPick();
            return box;
        }

        Label Caption(string text) => new Label
        {
            Text = text, AutoSize = true, UseMnemonic = false,
            Font = _appearance.Type(9.5f), ForeColor = _appearance.Muted,
            Margin = new Padding(10, 9, 6, 0)
        };

        var pick = new TableLayoutPanel
        {
            Name = "stats-pick", ColumnCount = 1, RowCount = 2,
            AutoSize = true, AutoSizeMode = AutoSizeMode.GrowAndShrink,
            Margin = new Padding(0, 0, 0, 6), Visible = false
        };
        Building(pick);
        pick.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100f));
        // RightToLeft flow reverses the add order below, so the row reads start caption, start
        // box, arrow, end caption, end box from left to right.
        var row = new FlowLayoutPanel
        {
            AutoSize = true, AutoSizeMode = AutoSizeMode.GrowAndShrink, WrapContents = false,
            FlowDirection = FlowDirection.RightToLeft, Dock = DockStyle.Top, Margin = Padding.Empty
        };
        Building(row);
        _statsFromBox = Day("stats-from", "Başlangıç");
        _statsToBox = Day("stats-to", "Bitiş");
        var toField = new DesktopField(_appearance, _statsToBox) { Width = 124, Margin = Padding.Empty };
        var fromField = new DesktopField(_appearance, _statsFromBox) { Width = 124, Margin = Padding.Empty };
        var dash = new Label
        {
            Text = "→", AutoSize = true, UseMnemonic = false,
            Font = _appearance.Type(10f), ForeColor = _appearance.Faint,
            Margin = new Padding(10, 8, 0, 0)
        };
        row.Controls.AddRange(new Control[] { toField, Caption("Bitiş"), dash, fromField, Caption("Başlangıç") });
        pick.Controls.Add(row, 0, 0);
        _statsPickError = new Label
        {
            Name = "stats-pick-error", AutoSize = true, UseMnemonic = false, Visible = false,
            Anchor = AnchorStyles.Right,
            Text = StatsDayFormatError,
            Font = _appearance.Type(9.5f), ForeColor = _appearance.Danger,
            Margin = new Padding(0, 6, 0, 0)
        };
        pick.Controls.Add(_statsPickError, 0, 1);
        _statsPick = pick;
        return pick;
    }

    private Control BuildStatsReset()
    {
        var panel = new TableLayoutPanel
        {
            Name = "stats-reset-panel", ColumnCount = 2, RowCount = 1,
            AutoSize = true, AutoSizeMode = AutoSizeMode.GrowAndShrink,
            BackColor = _appearance.Surface,
            Margin = new Padding(0, 18, 0, 0), Padding = Padding.Empty, Visible = false
        };
        Building(panel);
        // The 3-pixel first column holds the danger-coloured strip down the panel's left edge.
        panel.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 3));
        panel.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100f));
        panel.Controls.Add(new Panel { BackColor = _appearance.Danger, Dock = DockStyle.Fill, Margin = Padding.Empty }, 0, 0);
        var body = new TableLayoutPanel
        {
            ColumnCount = 1, RowCount = 4, AutoSize = true,
            AutoSizeMode = AutoSizeMode.GrowAndShrink,
            Dock = DockStyle.Fill, Padding = new Padding(16, 14, 16, 14), Margin = Padding.Empty
        };
        Building(body);
        body.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100f));
        body.Controls.Add(new Label
        {
            Text = "Hangi sayılar silinsin?", AutoSize = true, UseMnemonic = false,
            Font = _appearance.Type(10f, FontStyle.Bold), ForeColor = _appearance.Ink,
            Margin = Padding.Empty
        }, 0, 0);
        // Two radio choices for what goes, instead of two separate acts to get wrong.
        var choices = new FlowLayoutPanel
        {
            AutoSize = true, AutoSizeMode = AutoSizeMode.GrowAndShrink, WrapContents = false,
            Margin = new Padding(0, 10, 0, 0), Padding = new Padding(2),
            BackColor = _appearance.Canvas
        };
        Building(choices);
        _statsResetRange = RadioChoice(choices, "stats-reset-range", false);
        // The second argument appears to select the "all" choice by default.
        _statsResetAll = RadioChoice(choices, "stats-reset-all", true);
        _statsResetAll.Text = "Hepsi";
        body.Controls.Add(choices, 0, 1);
        _statsResetNote = new Label
        {
            Name = "stats-reset-note", AutoSize = true, UseMnemonic = false,
            MaximumSize = new Size(640, 0),
            Font = _appearance.Type(9.5f), ForeColor = _appearance.Muted,
            Margin = new Padding(0, 10, 0, 0)
        };
        body.Controls.Add(_statsResetNote, 0, 2);
        var buttons = new FlowLayoutPanel
        {
            AutoSize = true, AutoSizeMode = AutoSizeMode.GrowAndShrink, WrapContents = false,
            Margin = new Padding(0, 12, 0, 0)
        };
        Building(buttons);
        var cancel = _appearance.Button("Vazgeç");
        cancel.Name = "stats-reset-cancel";
        cancel.Click += (_, _) => OpenStatsReset(false);
        var clear = _appearance.Button("Sayıları sil");
        clear.Name = "stats-reset-clear";
        clear.ForeColor = _appearance.Danger; // a destructive act reads as one, every time
        clear.AccessibleDescription = "Seçilen sayıları siler; 10 saniye içinde geri alabilirsin.";
        clear.Click += (_, _) => ClearStats();
        buttons.Controls.AddRange(new Control[] { cancel, clear });
        body.Controls.Add(buttons, 0, 3);
        panel.Controls.Add(body, 1, 0);
        _statsReset = panel;
        return panel;
    }

    /// <summary>
    /// The offer that follows a clear: what went and a way to undo it, shown in place.
    /// It starts hidden and appears only while there is something to offer.
    /// </summary>
    private Control BuildStatsUndo()
    {
        var undo = new FlowLayoutPanel
        {
            Name = "stats-undo-row", AutoSize = true, AutoSizeMode = AutoSizeMode.GrowAndShrink,
            WrapContents = false, Margin = new Padding(0, 18, 0, 0), Visible = false
        };
        Building(undo);
        _statsUndoText = new Label
        {
            Name = "stats-undo-text", AutoSize = true, UseMnemonic = false,
            Font = _appearance.Type(10f), ForeColor = _appearance.Muted,
            Margin = new Padding(0, 7, 10, 0)
        };
        _statsUndoButton = (DesktopButton)_appearance.Button("Geri al");
        _statsUndoButton.Name = "stats-undo";
        _statsUndoButton.AccessibleName = "Silinen sayıları geri al";
        _statsUndoButton.AccessibleDescription = "Az önce silinen istatistik sayılarını geri getirir.";
        _statsUndoButton.Margin = Padding.Empty;
        _statsUndoButton.Click += (_, _) => RestoreStats();
        undo.Controls.AddRange(new Control[] { _statsUndoText, _statsUndoButton });
        _statsUndo = undo;
        return undo;
    }

    /// <summary>
    /// Open the undo offer with the words of what went, for a limited time. While the
    /// pointer rests on the undo button the offer is kept a second at a time, up to
    /// an upper limit.
    /// </summary>
    private void OfferStatsUndo(string said)
    {
        _statsUndoText.Text = said;
        SetShown(_statsUndo, true);
        // The timer is made once and reused; hooking Disposed here ties its disposal to the form
        // only when it exists.
        if (_statsUndoTimer == null)
        {
            _statsUndoTimer = new System.Windows.Forms.Timer();
            _statsUndoTimer.Tick += (_, _) => StatsUndoTick();
            Disposed += (_, _) => _statsUndoTimer.Dispose();
        }
        // The timestamp is reset on every offer so the upper limit counts from the latest clear,
        // not the first.
        _statsUndoSince = StatsUndoTime.GetTimestamp();
        // Stopping before setting Interval and starting again restarts the full visible period for
        // a new offer.
        _statsUndoTimer.Stop();
        _statsUndoTimer.Interval = (int)StatsUndoVisible.TotalMilliseconds;
        _statsUndoTimer.Start();
    }

    /// <summary>
    /// Tests check the word that was offered, not the time left to take it back, so
    /// they show the offer for a while themselves and take it down again afterwards.
    /// </summary>
    internal bool StatsUndoOffered => _shown.TryGetValue(_statsUndo, out var shown) && shown;

    internal void EndStatsUndoForTests() => EndStatsUndo();
    internal void StatsUndoTickForTests() => StatsUndoTick();

    private void StatsUndoTick()
    {
        bool on;
        // A hidden button cannot be under the pointer, so the offer ends on the next tick.
        if (_statsUndoButton.Visible)
        {
            var seen = StatsUndoPointerOnForTests;
            on = seen != null
                ? seen()
                : _statsUndoButton.ClientRectangle.Contains(
                    _statsUndoButton.PointToClient(Cursor.Position));
        }
        else on = false;
        // While the pointer rests on the button the offer lasts one more second per tick, but
        // never past StatsUndoMostVisible from the offer's start.
        if (on && StatsUndoTime.GetElapsedTime(_statsUndoSince) < StatsUndoMostVisible)
        {
            _statsUndoTimer.Interval = 1000;
            return;
        }
        EndStatsUndo();
    }

    private void EndStatsUndo()
    {
        _statsUndoTimer?.Stop();
        SetShown(_statsUndo, false);
    }

    private void RestoreStats()
    {
        var restore = _desktopActions?.RestoreStatistics;
        // Without a restore action there is nothing to undo, so the offer is simply closed.
        if (restore == null) { EndStatsUndo(); return; }
        int back;
        // IO and access failures become -1, which StatsRestoreNote reports as the file being in
        // use.
        try { back = restore(); }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { back = -1; }
        _desktopMessage.Text = StatsRestoreNote(back);
        // A failed restore keeps the offer so it can be tried again.
        if (back >= 0) EndStatsUndo();
        // Clearing the signature forces a redraw even if the summary compares equal.
        _statsSignature = "";
        RefreshStats();
    }

    internal static string StatsRestoreNote(int back) => back switch
    {
        < 0 => "Geri alınamadı; dosya şu an kullanılıyor.",
        0 => "Geri alma süresi doldu; sayılar geri gelmedi.",
        _ => "Sayılar geri geldi."
    };

    internal static string StatsClearNote(int gone, bool all, string rangeText) => gone switch
    {
        < 0 => "Sayılar şu an silinemedi; dosya başka bir program tarafından kullanılıyor. Biraz sonra yeniden dene.",
        0 => all ? "Silinecek sayı yoktu." : "Bu aralıkta silinecek sayı yoktu.",
        _ => all ? "İstatistik sayılarının hepsi silindi." : rangeText + " sayıları silindi."
    };

    private void ShowStatsRange(StatsRange range)
    {
        // The first switch to the custom range fills the boxes from the first recorded
        // day (or the last 30 days) up to today, instead of two empty fields.
        if (range == StatsRange.Custom && _statsFrom == null)
        {
            // The default custom span is 30 days including today: today minus 29 up to today.
            var today = DateOnly.FromDateTime(DateTime.Now);
            var first = today.AddDays(-29);
            try
            {
                var days = _desktopActions?.ReadStatistics?.Invoke();
                // A null result or an empty dictionary keeps the 30-day default; read failures are
                // ignored for the same reason.
                if (days is { Count: > 0 }) first = days.Keys.Min();
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { }
            SetStatsPick(first, today);
        }
        _statsRangeShown = range;
        // Any newly chosen range shows the period that ends today.
        _statsEnd = null;
        SetShown(_statsPick, range == StatsRange.Custom);
        if (range != StatsRange.Custom) SetShown(_statsPickError, false);
        _statsSignature = ""; // a fresh look at the range draws even if its numbers did not change
        RefreshStats();
    }

    private void SetStatsPick(DateOnly first, DateOnly last)
    {
        _statsFrom = first;
        _statsTo = last;
        _statsFromBox.Text = DayText(first);
        _statsToBox.Text = DayText(last);
    }

    /// <summary>
    /// One step of the period shown, keeping its length: a week steps a week, a year
    /// steps a year, and a first-to-last range steps its own length. Nothing before
    /// the earliest day kept and nothing beyond today.
    /// </summary>
    internal void StepStats(int direction)
    {
        var summary = _statsShown;
        if (summary == null || summary.Range == StatsRange.All) return;
        var today = DateOnly.FromDateTime(DateTime.Now);
        // Length in days, counting both ends: 1 to 7 September is 7 - 1 + 1 = 7.
        var days = summary.Last.DayNumber - summary.First.DayNumber + 1;
        // Forward stops once the period already reaches today.
        if (direction > 0 && summary.Last >= today) return;
        if (summary.Range == StatsRange.Custom)
        {
            // Back stops when the earlier period would begin before StatsEarliest.
            if (direction < 0 && summary.First.DayNumber - days < StatsEarliest.DayNumber) return;
            var first = summary.First.AddDays(direction * days);
            var last = summary.Last.AddDays(direction * days);
            // A custom range that would pass today is pinned to end today and keeps its length: 7
            // days gives today-6 to today.
            if (last > today) { last = today; first = today.AddDays(1 - days); }
            SetStatsPick(first, last);
        }
        else
        {
            if (direction < 0 && summary.First.DayNumber - days < StatsEarliest.DayNumber) return;
            var end = summary.Last.AddDays(direction * days);
            // An end on or after today is stored as null, which means the period ending today.
            _statsEnd = end >= today ? null : end;
        }
        _statsSignature = "";
        RefreshStats();
    }

    private void ShowStatsBar(StatsBar bar)
    {
        // A one-day bar shows that single day; a longer bar becomes a custom range over its days.
        if (bar.First == bar.Last)
        {
            _statsRangeShown = StatsRange.Today;
            var today = DateOnly.FromDateTime(DateTime.Now);
            _statsEnd = bar.Last >= today ? null : bar.Last;
            SetShown(_statsPick, false);
            SetShown(_statsPickError, false);
        }
        else
        {
            _statsRangeShown = StatsRange.Custom;
            var today = DateOnly.FromDateTime(DateTime.Now); // the rollup holds no future day
            SetStatsPick(bar.First, bar.Last > today ? today : bar.Last);
            SetShown(_statsPick, true);
        }
        _statsSignature = "";
        RefreshStats();
    }

    /// <summary>
    /// The invariant culture keeps the dots and Gregorian digits whatever the user's locale.
    /// </summary>
    private static string DayText(DateOnly day) =>
        day.ToString("dd.MM.yyyy", CultureInfo.InvariantCulture);

    /// <summary>
    /// dd.mm.yyyy is the only shape asked for, but a day written as 5.9.2026 is clearly
    /// that day too, so one-digit days and months and two-digit years are allowed.
    /// </summary>
    internal static bool TryStatsDay(string text, out DateOnly day) =>
        DateOnly.TryParseExact(text.Trim(),
            new[] { "d.M.yyyy", "dd.MM.yyyy", "d.MM.yyyy", "dd.M.yyyy", "d.M.yy", "dd.MM.yy", "d.MM.yy", "dd.M.yy" },
            CultureInfo.InvariantCulture, DateTimeStyles.None, out day);

    /// <summary>
    /// Both ends are inclusive: StatsEarliest and today themselves are allowed.
    /// </summary>
    internal static bool StatsDayInRange(DateOnly day, DateOnly today) =>
        day >= StatsEarliest && day <= today;
}
