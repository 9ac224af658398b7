/*
 * Builds the form's pages on demand and lays out the home page. EnsurePage picks a builder by key
 * and opens a batch in which each container passed to Building has its layout suspended and
 * listed. BuildPage then records the result in _pages, docks it hidden in _pageHost, and moves the
 * containers listed during that build into _waitingLayout under the page key. FinishBuilding
 * resumes whatever is still listed. The home page holds a status row, a card with the last
 * dictation and its buttons, and a list of up to five earlier dictations. Copy feedback shares
 * _copiedId and _copiedAt, which a timer clears.
 */
using System.ComponentModel;
using System.Runtime.Versioning;
using Velopack;

namespace GalvaRa.Shell.Win;

internal partial class QualityReviewForm : Form
{
    internal static string CompactDetail(string detail)
    {
        // The detail must be non-empty, because the range starting at 1 throws on an empty string.
        // All trailing periods are dropped, so "Model ready." becomes "· model ready" (first
        // letter lowered with StatusCulture), while a detail starting with OwnName keeps its first
        // letter unchanged.
        string rest = detail[1..].TrimEnd('.');

        // Keep the product's own name as written. Lower the first letter of any other detail.
        return detail.StartsWith(OwnName, StringComparison.Ordinal)
            ? $"· {detail[0]}{rest}"
            : $"· {char.ToLower(detail[0], StatusCulture)}{rest}";
    }

    private void Building(Control container)
    {
        // Outside a build batch (_building is null) the container is left alone, so its layout
        // keeps running normally.
        if (_building is null) return;
        // The container stays suspended until FinishBuilding, or whatever later consumes
        // _waitingLayout, resumes it, so its row and column styles can be filled without a layout
        // pass after each one.
        container.SuspendLayout();
        _building.Add(container);
    }

    private void BuildPage(string key, Func<Control> build)
    {
        // Records the list length before the build so that only containers registered by this
        // builder are split off afterwards.
        int mark = _building?.Count ?? 0;
        Control pageContent = build();
        // In a seamless workspace the content sits directly in the host. A page with its
        // own scroll keeps its wrapping panel; either is what _pages must track.
        Control page = pageContent.Parent is Panel wrap && wrap.AutoScroll
            ? wrap
            : pageContent;
        // The tracked control is the scrolling wrapper when one exists, so hiding, docking and
        // scaling act on the whole page.
        _pages.Add(key, page);
        // A new page starts hidden and fills the host; showing it is left to navigation.
        page.Visible = false;
        page.Dock = DockStyle.Fill;
        _pageHost.Controls.Add(page);
        // The records page gets extra wiring only after it has been parented into the host.
        if (key == "records") WireRecordsPage();
        if (_building is { } building &&
            building.Count is int now && now != mark)
        {
            // Copies the containers registered by this build into _waitingLayout under the page
            // key, replacing any earlier list. It then removes them from the active list so
            // FinishBuilding does not resume them. For example, with mark 0 and now 5, GetRange(0,
            // 5) moves five containers.
            _waitingLayout[key] = building.GetRange(mark, now - mark);
            building.RemoveRange(mark, now - mark);
        }
    }

    /// <summary>
    /// Returns true when the page already exists or was just built, and false for an unknown key
    /// without changing any state.
    /// </summary>
    private bool EnsurePage(string key)
    {
        if (_pages.ContainsKey(key)) return true;
        Func<Control>? builder = key switch
        {
            "home" => BuildHomePage,
            "records" => BuildRecordsPage,
            "recent" => BuildRecentPage,
            "terms" => BuildTermsPage,
            "stats" => BuildStatsPage,
            "settings" => BuildSettingsPage,
            "help" => BuildHelpPage,
            _ => null,
        };
        if (builder is null) return false;

        // Build at the DPI the window was opened at, then let .NET scale this page once.
        // Scaling the offscreen sheet before it is parented can also copy its zeroed
        // ClientSize; AutoScaleMode.None would avoid that by removing normal WinForms DPI
        // scaling from the whole dialog. Scaling exactly once is the least invasive path.
        bool wasScaled = _scaled;
        // _scaled is cleared only for the duration of the build and restored in the finally block,
        // whether or not the builder throws.
        _scaled = false;
        // A fresh list starts the batch, so mark in BuildPage is 0 and every container registered
        // by this builder is counted.
        _building = [];
        _pageHost.SuspendLayout();
        try
        {
            BuildPage(key, builder);
            // Scaling happens only when the window had already been scaled and runs at other than
            // 96 DPI. At 144 DPI the factor is 1.5, applied once to the whole tracked page.
            if (wasScaled && DeviceDpi != 96)
            {
                float factor = DeviceDpi / 96f;
                _pages[key].Scale(new SizeF(factor, factor));
            }
            // Pages live in the workspace, which is themed on the frame rather
            // than on every control. Each materialised page must join the recursion.
            DesktopTheme.FollowTheme(_pages[key], _appearance);
        }
        finally
        {
            // Runs even if the builder throws, so _scaled is restored and suspended containers and
            // the host are resumed rather than left frozen.
            _scaled = wasScaled;
            FinishBuilding();
            // The host resumes with performLayout false, so no immediate host layout is forced
            // here.
            _pageHost.ResumeLayout(false);
        }
        return true;
    }

    /// <summary>
    /// Resumes every container still in the batch and ends it. _building is nulled first, so
    /// Building calls made while layouts resume do not join a finished batch.
    /// </summary>
    private void FinishBuilding()
    {
        if (_building is null) return;
        List<Control> controls = _building;
        _building = null;
        // Works from last to first. BuildHomePage registers outer containers before inner ones, so
        // the inner ones resume and size themselves before their parents lay out.
        for (int i = controls.Count - 1; i >= 0; i--)
            controls[i].ResumeLayout(performLayout: true);
    }

    /// <summary>
    /// Appends the control as a new AutoSize row in the single-column table.
    /// </summary>
    private static void Add(TableLayoutPanel page, Control control)
    {
        // Takes the current RowCount as the new row index and then increments it: with RowCount 2
        // the control goes in row 2 and RowCount becomes 3.
        int row = page.RowCount++;
        page.RowStyles.Add(new RowStyle(SizeType.AutoSize));
        // A button is wrapped in a top-docked FlowLayoutPanel so it keeps its natural width
        // instead of being docked across the whole column.
        if (control is Button)
        {
            FlowLayoutPanel buttons = new()
            {
                AutoSize = true,
                Dock = DockStyle.Top,
                Margin = Padding.Empty,
            };
            buttons.Controls.Add(control);
            page.Controls.Add(buttons, 0, row);
        }
        else
        {
            control.Dock = DockStyle.Top;
            page.Controls.Add(control, 0, row);
        }
    }

    /// <summary>
    /// Creates a single-column card whose first row is a title label, registers it for deferred
    /// layout, and appends it as the next row of page. Callers then add their own rows with Add.
    /// </summary>
    private DesktopCard Card(
        TableLayoutPanel page, string title, string? hint = null)
    {
        DesktopCard card = new(_appearance.Surface, _appearance.Border)
        {
            // Deferred by Building until initialization ends, when every rule is
            // marked dirty and FinishBuilding asks layout to run once.
            ColumnCount = 1,
            RowCount = 0,
            AutoSize = true,
            AutoSizeMode = AutoSizeMode.GrowAndShrink,
            Padding = new Padding(20, 16, 20, 12),
            Margin = new Padding(0, 0, 0, 12),
        };
        Building(card);
        card.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100F));
        // A missing hint becomes an empty string, so the label always receives both texts.
        DesktopLeadLabel label = _appearance.Lead(title, hint ?? "", 10.5f, 10f);
        label.Margin = new Padding(0, 0, 0, 8);
        Add(card, label);
        Add(page, card);
        return card;
    }

    /// <summary>
    /// The first DesktopLeadLabel in the card is the title label that Card added. A name, when
    /// given, goes to it, and its bottom margin is narrowed from 8 to 4.
    /// </summary>
    private DesktopCard TextCard(
        TableLayoutPanel page, string title, string text, string? name = null)
    {
        DesktopCard card = Card(page, title, text);
        if (name is not null)
            card.Controls.OfType<DesktopLeadLabel>().First().Name = name;
        card.Controls.OfType<DesktopLeadLabel>().First().Margin = new Padding(0, 0, 0, 4);
        return card;
    }

    // ---------------------------------------------------------------- Ana sayfa

    private Control BuildHomePage()
    {
        // Four rows: status (0), the last-dictation card taking the percent height (1), the
        // earlier-dictations heading (2) and the list (3). FitHomeRecent relies on this order when
        // it reads row 0's height.
        TableLayoutPanel page = new()
        {
            // The canvas panel is fixed. Scroll only this content; the last rows can
            // grow on narrow screens or large text while the sidebar/workspace stay.
            ColumnCount = 1,
            RowCount = 4,
            Dock = DockStyle.Fill,
            AutoScroll = true,
            // Leave visual room before the native scrollbar at the right edge.
            Padding = new Padding(0, 4, 12, 8),
            Margin = Padding.Empty,
            BackColor = _appearance.Canvas,
        };
        Building(page);
        page.AccessibleName = "Dikte";
        page.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100F));
        page.RowStyles.Add(new RowStyle(SizeType.AutoSize));
        page.RowStyles.Add(new RowStyle(SizeType.Percent, 100F));
        page.RowStyles.Add(new RowStyle(SizeType.AutoSize));
        page.RowStyles.Add(new RowStyle(SizeType.AutoSize));

        // Column 0 holds the status mark and column 1 the title, shortcut line, tip and
        // explanation. Column 2 takes the remaining width and holds the retry button; the lower
        // rows span columns 1 and 2.
        TableLayoutPanel status = new()
        {
            ColumnCount = 3, RowCount = 4, AutoSize = true,
            AutoSizeMode = AutoSizeMode.GrowAndShrink, Dock = DockStyle.Top,
            Margin = new Padding(0, 0, 0, 18), AccessibleName = "Durum",
        };
        Building(status);
        status.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
        status.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
        status.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100F));
        for (int trailingRow = 0; trailingRow < 4; trailingRow++)
            status.RowStyles.Add(new RowStyle(SizeType.AutoSize));

        _statusMark = new DesktopStatusMark
        {
            Name = "dictation-status-mark",
            LogicalSize = DesktopStatusLayout.AntBox,
            Margin = new Padding(0, 0, 4, 0),
            Anchor = AnchorStyles.Top | AnchorStyles.Left,
            BackColor = _appearance.Canvas,
            TabStop = false,
        };
        _liveStatus = new DesktopStatusTitle
        {
            Name = "dictation-status",
            Text = "Başlatılıyor…",
            AutoSize = true,
            UseMnemonic = false,
            Font = _appearance.Type(18f, FontStyle.Bold),
            ForeColor = _appearance.Ink,
            Margin = Padding.Empty,
            Anchor = AnchorStyles.Top | AnchorStyles.Left,
        };
        _retryAsr = _appearance.Button("Yeniden dene", primary: true);
        _retryAsr.Name = "retry-asr";
        _retryAsr.Visible = false;
        _retryAsr.Margin = new Padding(16, 0, 0, 0);
        _retryAsr.Anchor = AnchorStyles.Left;
        // With no retry action, the handler returns before touching the button. Otherwise the
        // button stays disabled while the retry command is awaited, so repeated clicks cannot
        // start it twice.
        _retryAsr.Click += async (_, _) =>
        {
            if (_desktopActions?.RetryAsr is not { } retry) return;
            _retryAsr.Enabled = false;
            await RunDesktopCommandAsync(retry, whileDictating: true);
            _retryAsr.Enabled = true;
        };
        status.Controls.Add(_statusMark, 0, 0);
        status.Controls.Add(_liveStatus, 1, 0);
        status.Controls.Add(_retryAsr, 2, 0);
        _homeLine = new DesktopKeyLine(_appearance)
        {
            Name = "home-shortcut",
            Font = _appearance.Type(10.5f, FontStyle.Regular),
            ForeColor = _appearance.Muted,
            KeyFont = _appearance.Mono(9f, true),
            Margin = new Padding(0, 6, 0, 0),
            Text = HomeLine(),
            Anchor = AnchorStyles.Left,
            FadeDelay = 40,
        };
        // Both fields refer to the same key-line control.
        _homeShortcut = _homeLine;
        status.Controls.Add(_homeLine, 1, 1);
        status.SetColumnSpan(_homeLine, 2);
        DesktopTip tip = new(_appearance, true)
        {
            Name = "speak-clearly-tip-home", Margin = new Padding(0, 12, 0, 0), Anchor = AnchorStyles.Left,
            WhyFont = _appearance.Type(10f, FontStyle.Regular),
        };
        // The tip gets a fixed size from its own preferred size, passed through
        // LogicalBeforeScaling.
        tip.Size = LogicalBeforeScaling(tip.GetPreferredSize(Size.Empty));
        status.Controls.Add(tip, 1, 2);
        status.SetColumnSpan(tip, 2);
        _tipWhy = new Label
        {
            Name = "tip-why",
            Text = "Kelimeler birbirine karışmayınca program her birini ayrı duyar. Çok hızlı, kısık sesle ya da gürültüde konuşunca yanlış," +
                " hatta hiç söylemediğin kelimeler çıkabilir. Adlara, sayılara ve “değil” gibi küçük kelimelere bir göz at.",
            AutoSize = true, UseMnemonic = false, Visible = false,
            MaximumSize = new Size(620, 0), Font = _appearance.Type(10f, FontStyle.Regular),
            ForeColor = _appearance.Muted, Margin = new Padding(0, 8, 0, 0),
        };
        // The tip's why link toggles the explanation label placed in row 3, which starts hidden.
        tip.WhyClicked += (_, _) => ToggleTipWhy();
        status.Controls.Add(_tipWhy, 1, 3);
        status.SetColumnSpan(_tipWhy, 2);
        page.Controls.Add(status, 0, 0);

        // The card fills the percent row but never drops below 180 pixels. FitHomeRecent subtracts
        // that minimum when working out how many earlier rows fit.
        DesktopCard card = new(_appearance.Surface, _appearance.Border)
        {
            ColumnCount = 1,
            RowCount = 3,
            // Needs a bounded canvas: the text grows between the heading and the
            // buttons while the scrolling host stays visible.
            Dock = DockStyle.Fill,
            MinimumSize = new Size(0, 180),
            Padding = new Padding(24, 18, 24, 16),
            Margin = Padding.Empty,
            AccessibleName = LastCaption,
        };
        Building(card);
        card.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100F));
        card.RowStyles.Add(new RowStyle(SizeType.AutoSize));
        card.RowStyles.Add(new RowStyle(SizeType.Percent, 100F));
        card.RowStyles.Add(new RowStyle(SizeType.AutoSize));
        TableLayoutPanel lastDictationHead = new()
        {
            ColumnCount = 3, RowCount = 1, AutoSize = true,
            AutoSizeMode = AutoSizeMode.GrowAndShrink, Dock = DockStyle.Top,
            Margin = new Padding(0, 0, 0, 10),
        };
        Building(lastDictationHead);
        lastDictationHead.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
        lastDictationHead.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
        lastDictationHead.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100F));
        Label lastCaption = new()
        {
            Name = "last-caption",
            Text = LastCaption,
            AutoSize = true,
            UseMnemonic = false,
            Font = _appearance.Type(10f, FontStyle.Bold),
            ForeColor = _appearance.CopperText,
            Anchor = AnchorStyles.Left,
            Margin = new Padding(0, 0, 10, 0),
        };
        _lastCaption = lastCaption;
        _lastMeta = new DesktopMetaLabel
        {
            Name = "last-meta",
            AutoSize = true,
            UseMnemonic = false,
            Font = _appearance.Type(9f, FontStyle.Regular),
            NumberFont = _appearance.Mono(9f, false),
            ForeColor = _appearance.Faint,
            Anchor = AnchorStyles.Left,
            Margin = Padding.Empty,
        };
        // The delivery status label sits in the stretching third column of the heading row.
        _lastDeliveryStatus = _appearance.Lead("", "", 10f, 10f);
        _lastDeliveryStatus.Name = "last-delivery-status";
        // Own cell and right-aligned: with the window maximised a left-anchored
        // label landed ~25px in reading range of the row beneath it, while the
        // right edge is a fixed distance from the card's right edge in any width.
        _lastDeliveryStatus.Margin = new Padding(16, 0, 0, 0);
        _lastDeliveryStatus.Dock = DockStyle.None;
        _lastDeliveryStatus.Anchor = AnchorStyles.Right;
        _lastDeliveryStatus.ForeColor = _appearance.Signal;
        lastDictationHead.Controls.Add(lastCaption, 0, 0);
        lastDictationHead.Controls.Add(_lastMeta, 1, 0);
        lastDictationHead.Controls.Add(_lastDeliveryStatus, 2, 0);
        card.Controls.Add(lastDictationHead, 0, 0);
        // The last-dictation text is read-only and starts with the empty-state text for the
        // CapsLock hotkey. It sits inside a surface-coloured frame that gives it two pixels of
        // vertical padding.
        _lastText = new TextBox
        {
            Name = "last-dictation-text",
            Multiline = true,
            ReadOnly = true,
            BorderStyle = BorderStyle.None,
            // Filling its own frame; the frame hugged the canvas colour and
            // read as floating until it carried the page's field colour.
            Dock = DockStyle.Fill,
            ScrollBars = ScrollBars.Vertical,
            BackColor = _appearance.Surface,
            ForeColor = _appearance.Ink,
            Font = _appearance.Type(12.75f, FontStyle.Regular),
            AccessibleName = "Son dikte metni",
            Text = HomeEmptyText(DictationHotkey.CapsLock, null),
        };
        Panel frame = new()
        {
            Name = "last-dictation-frame",
            Dock = DockStyle.Fill,
            BackColor = _appearance.Surface,
            Padding = new Padding(0, 2, 0, 2),
            Margin = Padding.Empty,
        };
        frame.Controls.Add(_lastText);
        card.Controls.Add(frame, 0, 1);
        // Each time the frame resizes, the scrollbar is recalculated for the new text box width
        // and height.
        frame.SizeChanged += (_, _) => FitTextScroll(_lastText);
        TableLayoutPanel actions = new()
        {
            ColumnCount = 2, RowCount = 1, AutoSize = true,
            AutoSizeMode = AutoSizeMode.GrowAndShrink, Dock = DockStyle.Top,
            Margin = new Padding(0, 14, 0, 0),
        };
        Building(actions);
        actions.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
        actions.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100F));
        actions.RowStyles.Add(new RowStyle(SizeType.AutoSize));
        FlowLayoutPanel buttons = new()
        {
            AutoSize = true, AutoSizeMode = AutoSizeMode.GrowAndShrink,
            Anchor = AnchorStyles.Left, Margin = Padding.Empty,
            WrapContents = false,
        };
        Building(buttons);
        // Button text changes by state, which could leave stale maximum text in the
        // dock. Fix both seed-card widths to the wider label so 'Düzelt' keeps
        // a stable position when 'Kopyalandı' is temporarily visible.
        _copyLast = _appearance.Button(CopyLabel);
        _copyLast.Name = "copy-last";
        if (_copyLast is DesktopButton copyMember)
        {
            copyMember.Glyph = DesktopGlyph.Copy;
            // The button always shows its own shortcut, in calm ink.
            copyMember.KeyHint = "Ctrl+Alt+C";
            copyMember.KeyHintFont = _appearance.Mono(9f, false);
            copyMember.KeyHintColor = _appearance.Faint;
            // Quiet crossfade: the echo can say it moments late; a silent relabel cannot.
            copyMember.CrossFade = true;
        }
        // Fixes the copy button's minimum width to its wider label before any state change
        // relabels it.
        FitCopyWidth(_copyLast);
        _copyLast.Click += async (_, _) => await CopyLastAsync();
        _correctRecent = _appearance.Button("Düzelt");
        _correctRecent.Name = "correct-recent";
        if (_correctRecent is DesktopButton correctMember) correctMember.Glyph = DesktopGlyph.Pencil;
        _correctRecent.Click += async (_, _) => await CorrectRecentAsync();
        Button addTerm = _appearance.Button("Kelimelerime ekle");
        addTerm.Name = "add-term-from-last";
        if (addTerm is DesktopButton addTermMember) addTermMember.Glyph = DesktopGlyph.Words;
        // Selection capture needs normal text focus. Do not steal it on press; the
        // existing delayed offer lets the click complete, focuses the dictionary, and
        // highlights that editable field itself.
        addTerm.AccessibleDescription = "Metinde seçtiğin kelimeyi Kelimelerim'e ekler; doğrusunu orada yazarsın.";
        // MouseDown fires before Click, so the flag is already set when the add-term click handler
        // runs.
        addTerm.MouseDown += (_, _) => _suppressTermPrompt = true;
        addTerm.Click += async (_, _) => await AddTermFromSelectionAsync();
        buttons.Controls.AddRange([_copyLast, _correctRecent, addTerm]);
        // Selection waits for a lift so receiving the shortcut cannot cancel an
        // in-progress drag; keyboard selection is also initiated through these controls.
        actions.Controls.Add(buttons, 0, 0);
        // Wires the term-from-selection offer to the last-dictation text box.
        OfferTermFromSelection(_lastText);
        card.Controls.Add(actions, 0, 2);
        // The daily editor is given the card and both button containers so it can add its own
        // controls to them.
        BuildDailyEditor(card, buttons, actions);
        page.Controls.Add(card, 0, 1);
        // The null check covers Layout events raised before _homeRecent is created further down
        // this method. After that, every card layout refits the earlier-dictations list.
        card.Layout += (_, _) =>
        {
            if (_homeRecent is not null) FitHomeRecent(page, card);
        };

        _homeRecentHeading = new DesktopSection(_appearance, "Önceki dikteler")
        {
            Name = "home-recent-heading", Link = "Tümü →",
            LinkFont = _appearance.Type(10f, FontStyle.Bold),
            Margin = new Padding(0, 22, 0, 4), Dock = DockStyle.Top,
        };
        _homeRecentHeading.LinkClicked += (_, _) => NavigateTo("records");
        page.Controls.Add(_homeRecentHeading, 0, 2);
        // Each list row is 42 logical units high in device pixels, for example 63 pixels at 144
        // DPI.
        int homeRowHeight = base.LogicalToDeviceUnits(42);
        _homeRecent = new ListBox
        {
            Name = "home-recent", AccessibleName = "Son önceki dikteler", BorderStyle = BorderStyle.None,
            IntegralHeight = false, Dock = DockStyle.Top, DrawMode = DrawMode.OwnerDrawFixed,
            ItemHeight = homeRowHeight, Height = Px(42) * 3, BackColor = _appearance.Canvas,
            ForeColor = _appearance.Ink, Margin = Padding.Empty,
            Font = _appearance.Type(10.5f, FontStyle.Regular), TabStop = true,
        };
        // One monospace font is created here and captured for every DrawItem call.
        Font timeFont = _appearance.Mono(9f, false);
        _homeRecent.DrawItem += (_, e) => DrawRecentItem(e, timeFont);
        // Each mouse move passes the hovered index to SetRecentHoverAsync, and leaving the list
        // passes -1.
        _homeRecent.MouseMove += async (_, e) =>
            await SetRecentHoverAsync(_homeRecent.IndexFromPoint(e.Location));
        _homeRecent.MouseLeave += async (_, _) => await SetRecentHoverAsync(-1);
        _homeRecent.MouseClick += (_, e) =>
        {
            // IndexFromPoint gives -1 below the last item, so clicks on empty space neither log
            // nor navigate.
            int index = _homeRecent.IndexFromPoint(e.Location);
            if (index >= 0 && index < _homeRecent.Items.Count)
            {
                RecentDictationEntry entry = RecentItem(index).Entry;
                // The log carries only the text length and the canceled flag, in the form
                // "length:canceled", not the text itself.
                _actions?.Log?.Invoke("recent_open", $"{entry.Text.Length}:{entry.Canceled}", null);
                NavigateTo("recent");
            }
        };
        _homeRecent.KeyDown += (_, e) =>
        {
            // SelectedIndex is -1 when nothing is selected. A log entry is written for any key
            // while an item is selected; only Enter or Space navigates.
            if (_homeRecent.SelectedIndex is >= 0 and { } index)
            {
                RecentDictationEntry entry = RecentItem(index).Entry;
                _actions?.Log?.Invoke("recent_open", $"{entry.Text.Length}:{entry.Canceled}", null);
            }
            if (e.KeyCode is Keys.Enter or Keys.Space)
                NavigateTo("recent");
        };
        page.Controls.Add(_homeRecent, 0, 3);
        // Every page resize refits the list.
        page.SizeChanged += (_, _) => FitHomeRecent(page, card);
        return page;
    }

    // Fit as many whole home rows as the page leaves room for, at most five.
    private void FitHomeRecent(TableLayoutPanel page, Control card)
    {
        int total = _homeRecent.Items.Count;
        // Height left for rows is the page client height minus padding, the status row, the card's
        // minimum, the heading with its margins and a 40-unit reserve, divided by item height (at
        // least 1 to avoid division by zero). Example at 96 DPI: 700 − 12 − 120 − 180 − 56 − 40 =
        // 292, and 292 / 42 = 6, clamped to 5. A negative result clamps to 0.
        int rows = Math.Clamp((page.ClientSize.Height - page.Padding.Vertical - page.GetRowHeights()[0]
            - card.MinimumSize.Height - _homeRecentHeading.Height - _homeRecentHeading.Margin.Vertical
            - base.LogicalToDeviceUnits(40)) / Math.Max(1, _homeRecent.ItemHeight), 0, Math.Min(5, total));
        int height = rows * _homeRecent.ItemHeight;
        // Height is only assigned when it changes, which avoids setting it again on every layout
        // call.
        if (_homeRecent.Height != height) _homeRecent.Height = height;
        // With no entries or no room, both the list and its heading are hidden.
        bool wanted = total > 0 && rows > 0;
        if (_homeRecent.Visible != wanted) _homeRecent.Visible = wanted;
        if (_homeRecentHeading.Visible != wanted) _homeRecentHeading.Visible = wanted;
    }

    private void RefreshHomeRecent(IReadOnlyList<RecentDictationEntry> earlier)
    {
        // Only the first five entries are kept, matching the FitHomeRecent cap.
        RecentDictationEntry[] limited = [.. earlier.Take(5)];
        // Items are rebuilt only when the count differs or any entry is not the same object, in
        // the same position, as the item already shown. An unchanged list keeps its items.
        if (limited.Length != _homeRecent.Items.Count ||
            !limited.Select((entry, i) =>
                _homeRecent.Items[i] is RecentListItem item && ReferenceEquals(entry, item.Entry))
                .All(x => x))
        {
            _homeRecent.BeginUpdate();
            try
            {
                _homeRecent.Items.Clear();
                // Each entry is wrapped in a RecentListItem, which the drawing and click handlers
                // unwrap through RecentItem.
                _homeRecent.Items.AddRange([.. limited.Select(entry => (object)new RecentListItem(entry))]);
            }
            finally { _homeRecent.EndUpdate(); }
        }
        // The card is found as the grandparent of the last-dictation text box (text box, frame,
        // card), the same control FitHomeRecent received from BuildHomePage.
        if (_homeRecent.Parent is TableLayoutPanel page && _lastText.Parent?.Parent is Control card)
            FitHomeRecent(page, card);
        // The list repaints even when items are unchanged, so hover and copied markers redraw.
        _homeRecent.Invalidate();
    }

    // ----------------------------------------------------------------- Pano / delivery

    private void FitCopyWidth(Button button)
    {
        // Measures the button with each label in turn, puts the original text back, and keeps the
        // wider preferred width as the minimum.
        string text = button.Text;
        int width = 0;
        foreach (string label in new[] { CopyLabel, CopiedLabel })
        {
            button.Text = label;
            width = Math.Max(width, button.GetPreferredSize(Size.Empty).Width);
        }
        button.Text = text;
        button.MinimumSize = new Size(width, button.MinimumSize.Height);
        if (button is DesktopButton desktopButton)
            desktopButton.WidestText = CopiedLabel.Length >= CopyLabel.Length ? CopiedLabel : CopyLabel;
    }

    /// <summary>
    /// Non-canceled entries get an empty note, so callers can append it unconditionally.
    /// </summary>
    private static string CanceledNote(RecentDictationEntry entry) =>
        entry.Canceled ? "  ·  vazgeçildi, hiçbir yere yazılmadı" : "";

    /// <summary>
    /// A null state gives the unavailable message; otherwise the text follows StartWithWindows.
    /// </summary>
    internal static string StartupNote(DesktopState? state) => state is null
        ? "Bu oturumda kullanılamıyor."
        : state.StartWithWindows ? "Bilgisayar açılınca KarıncaAI da açılır." : "Kapalı: KarıncaAI'yi her seferinde kendin açarsın.";

    private void CopyRecentEntry(Guid id)
    {
        // With no copy action, nothing runs and nothing is marked copied.
        if (_desktopActions?.CopyRecent is not { } copy) return;
        RunDesktopCommand(() => copy(id), true);
        MarkCopied(id);
    }

    private void MarkCopied(Guid id)
    {
        // Copy feedback is recorded only if _desktopMessage, after the command ran, begins with
        // "Panoya". Any other message leaves the copied state unchanged.
        if (!_desktopMessage.Text.StartsWith("Panoya", StringComparison.Ordinal)) return;
        _copiedId = id;
        _copiedAt = Environment.TickCount64;
        ShowCopied();
        // The button itself says "Kopyalandı" for a moment.
        if (_copiedClock is null)
        {
            // The timer is created on first use, fires once per copy because the Tick handler
            // stops it, and is disposed with the form.
            _copiedClock = new System.Windows.Forms.Timer { Interval = CopiedMilliseconds };
            _copiedClock.Tick += (_, _) =>
            {
                _copiedClock.Stop();
                // After the form closes or is disposed, the tick does nothing further.
                if (_closing || IsDisposed) return;
                _copiedId = null;
                ShowCopied();
                _homeRecent.Invalidate();
            };
            Disposed += (_, _) => _copiedClock.Dispose();
        }
        // Stop then Start restarts the full interval, so a second copy extends the copied label
        // instead of inheriting the first one's remaining time.
        _copiedClock.Stop();
        _copiedClock.Start();
    }

    private void ShowCopied()
    {
        // Expires a copied mark older than CopiedMilliseconds even without a timer tick. With a
        // 1500 ms interval, a call 1600 ms after the copy clears _copiedId.
        if (_copiedId is { } id && Environment.TickCount64 - _copiedAt > CopiedMilliseconds) _copiedId = null;
        // The last-dictation button says copied only when the copied id is the one currently shown
        // on the home card.
        string lastLabel = _copiedId is { } lastCopied && lastCopied == _displayedRecentId ? CopiedLabel : CopyLabel;
        if (_copyLast!.Text != lastLabel) _copyLast.Text = lastLabel;
        // The recent page may not have been built yet; in that case only the home button is
        // updated.
        if (_recentCopy is null) return;
        bool selectedNow = SelectedRecent()?.Id is { } copiedId && _copiedId == copiedId;
        string recentLabel = selectedNow ? CopiedLabel : CopyLabel;
        if (_recentCopy.Text != recentLabel) _recentCopy.Text = recentLabel;
        // The recent list receives the same copied id, or null after expiry, for its own drawing.
        _recentList.CopiedId = _copiedId;
    }

    // Show the vertical scrollbar only when the text is taller than the box.
    private static void FitTextScroll(TextBox box)
    {
        // Without a handle or a positive width there is nothing meaningful to measure, so the
        // current scrollbar setting stays.
        if (!box.IsHandleCreated || box.ClientSize.Width <= 0) return;
        // The appended space makes a trailing empty line count in the height. Width is the box's
        // client width with unbounded height, and the flags wrap words the way a text box does
        // without treating ampersands as prefixes.
        Size preferred = TextRenderer.MeasureText(box.Text + " ", box.Font,
            new Size(box.ClientSize.Width, int.MaxValue),
            TextFormatFlags.WordBreak | TextFormatFlags.NoPrefix | TextFormatFlags.TextBoxControl);
        ScrollBars wanted = preferred.Height > box.ClientSize.Height ? ScrollBars.Vertical : ScrollBars.None;
        if (box.ScrollBars != wanted) box.ScrollBars = wanted;
    }
}
