using GalvaRa.Shell.Win;
using Microsoft.Win32;
using static GalvaRa.Shell.Win.Tests.DesktopProgram;

namespace GalvaRa.Shell.Win.Tests;

/// <summary>The desktop window as a user reaches it from the tray, in the running program: one test per job.</summary>
[Collection("Shell")]
public sealed class DesktopWindowTests(DesktopProgram program) : IClassFixture<DesktopProgram>
{
    /// <summary>
    /// The window from a tray click, on home even when the hidden warm-up (which it first waits for to
    /// leave home) or the last use left it on another page; then on <paramref name="page"/>.
    /// </summary>
    private QualityReviewForm Open(string? page = null)
    {
        var hidden = program.Window is null;
        if (hidden) Assert.True(Until(() => AnyWindow() is { } form && On(form, () => form.Warm || form.DesktopPage != "home"), 60));
        Assert.True(Enumerable.Range(0, 3).Any(_ =>
        {
            if (program.Window is null) ClickTrayIcon();
            return Until(() => program.Window is not null, 10);
        }), program.Log());
        var window = program.Window!;
        if (hidden) Assert.Equal("home", On(window, () => window.DesktopPage));
        if (page is not null) Assert.True(On(window, () => window.NavigateDesktop(page)));
        return window;
    }

    private static T Find<T>(Control window, string name) where T : Control => On(window, () => (T)window.Controls.Find(name, true).Single());

    private static void Click(Control window, string name) => On(window, () => Find<Button>(window, name).PerformClick());

    /// <summary>A click whose handler opens a modal window: it is posted, not waited for.</summary>
    private static void ClickLater(Control window, Button button) => On(window, () => { window.BeginInvoke(button.PerformClick); });

    private static TForm Shown<TForm>() where TForm : Form
    {
        TForm? form = null;
        Assert.True(Until(() => (form = Application.OpenForms.Cast<Form>().ToArray().OfType<TForm>().FirstOrDefault(f => On(f, () => f.Visible))) is not null, 30));
        return form!;
    }

    private static string Message(Control window) => On(window, () => Find<Control>(window, "desktop-message").Text);

    private string[] Samples() => Directory.GetFiles(Path.Combine(program.Root, "data"), "*.wkc", SearchOption.AllDirectories);

    private static Dictionary<string, object?> Registry(params string[] keys) =>
        keys.SelectMany(path => Microsoft.Win32.Registry.CurrentUser.OpenSubKey(path) is { } key
            ? key.GetValueNames().Select(name => (path + "\\" + name, key.GetValue(name))) : [])
            // Wine can list a value twice while the program writes the key.
            .DistinctBy(pair => pair.Item1).ToDictionary(pair => pair.Item1, pair => pair.Item2 is byte[] bytes ? Convert.ToHexString(bytes) : pair.Item2);

    [Fact]
    public void Tray_click_opens_the_window_and_every_page_opens_from_its_rail_or_a_page_command()
    {
        var window = Open();
        foreach (var page in new[] { "recent", "terms", "stats", "settings", "help", "home" })
        {
            Click(window, "nav-" + page);
            Assert.Equal(page, On(window, () => window.DesktopPage));
        }
        Click(window, "nav-settings");
        Click(window, "open-records");
        Assert.Equal("records", On(window, () => window.DesktopPage));

        // Closing by hand hides the window; a page command brings the same window back on that page.
        On(window, () => window.Close());
        Assert.True(Until(() => program.Window is null, 10));
        SingleInstanceActivation.TrySend((byte)(SingleInstanceActivation.PageBase + (int)DesktopRequest.Terms));
        Assert.True(Until(() => program.Window is not null, 30));
        Assert.Same(window, program.Window);
        Assert.Equal("terms", On(window, () => window.DesktopPage));
        Assert.Contains("\"name\":\"pencere\"", program.Log());
    }

    [Fact]
    public void Correcting_the_last_dictation_from_the_tray_saves_the_fix_and_learns_the_word()
    {
        if (program.Window is { } shown) On(shown, shown.Close);
        program.Dictate();
        var (samples, corrections) = (Samples().Length, program.Count("\"correction_workflow\""));
        var item = TrayMenuItem("Son dikteyi düzelt");
        On(item.Owner!, () => { item.Owner!.BeginInvoke(item.PerformClick); });
        var dialog = Shown<CorrectionDialogForm>();
        var fixedText = On(dialog, () =>
        {
            var words = dialog.Editor.Text.Split(' ');
            words[^1] = "Karınca";
            dialog.Editor.Text = string.Join(' ', words);
            dialog.RememberCheckBox.Checked = dialog.QualitySampleCheckBox.Checked = true;
            dialog.BeginInvoke(dialog.SaveButton.PerformClick);
            return dialog.Editor.Text;
        });
        Assert.True(Until(() => program.Count("\"correction_workflow\"") > corrections), program.Log());
        Assert.Contains("{\"status\":\"SavedAndLearned\"}", program.Log());
        Assert.Equal(samples + 1, Samples().Length);
        var window = Open("terms");
        Assert.Contains(On(window, () => Find<Control>(window, "term-rows").Controls.Cast<Control>().Select(tile => tile.AccessibleName)), tile => tile!.Contains("→  Karınca"));
        Open("recent");
        Assert.Contains(fixedText, On(window, () => Find<RecentDictationList>(window, "recent-list").Rows.Select(row => row.Entry?.Text)));
    }

    [Fact]
    public void A_kept_sample_is_listened_to_and_its_approval_saved_on_the_records_page()
    {
        var window = Open();
        program.Dictate();
        Open("records");
        ClickLater(window, Find<Button>(window, "save-sample"));
        var dialog = Shown<CorrectionDialogForm>();
        On(dialog, () =>
        {
            dialog.QualitySampleCheckBox.Checked = true;
            dialog.BeginInvoke(dialog.SaveButton.PerformClick);
        });
        Assert.True(Until(() => On(window, () => window.DesktopPage == "records" && window.Entries.Items.Count > 0)), Message(window));
        On(window, () => window.Entries.SelectedIndex = 0);
        Assert.True(Until(() => On(window, () => window.Editor.Text.Length > 0)));

        // Teach the sample its right words, listen to it to the end, then approve it.
        On(window, window.BeginReferenceEdit);
        On(window, () => window.Editor.Text += " Karınca");
        On(window, () => { _ = window.SaveReferenceAsync(); });
        Assert.True(Until(() => On(window, () => Find<Control>(window, "next-step").Text).StartsWith("Düzeltme yeni örnek olarak kaydedildi")));
        Assert.EndsWith("Karınca", On(window, () => window.Editor.Text));
        var play = On(window, () => window.Controls.Find("next-step", true).Single().Parent!.Controls.Cast<Control>()
            .SelectMany(row => row.Controls.Cast<Control>()).OfType<Button>().Single(button => button.Text == "Dinle"));
        On(window, play.PerformClick);
        Assert.True(Until(() => On(window, () => window.Reviewed.Enabled), 30), On(window, () => Find<Control>(window, "next-step").Text));
        On(window, () => { window.Reviewed.Checked = window.Consent.Checked = true; window.SaveApproval.PerformClick(); });
        Assert.True(Until(() => On(window, () => Find<Control>(window, "next-step").Text).StartsWith("Onay bu bilgisayara kaydedildi")));
    }

    [Fact]
    public void Recent_dictations_are_searched_copied_removed_restored_kept_and_forgotten()
    {
        program.Dictate();
        var window = Open("recent");
        var list = Find<RecentDictationList>(window, "recent-list");
        var entry = On(window, () => list.Rows.First(row => row.Entry is not null).Entry!);
        var filter = Find<TextBox>(window, "recent-filter");
        On(window, () => { filter.Text = entry.Text.Split(' ')[0]; window.SearchRecentNow(); });
        Assert.True(On(window, () => list.IndexOf(entry.Id) >= 0));
        On(window, () => { filter.Text = "zzqqxx"; window.SearchRecentNow(); });
        Assert.Equal(0, On(window, () => list.EntryCount));
        On(window, () => { filter.Text = ""; window.SearchRecentNow(); window.OpenRecent(entry); });

        Click(window, "recent-copy");
        Assert.Equal(entry.Text, On(window, Clipboard.GetText));
        On(window, () => { window.BeginInvoke(() => window.DeleteRecentEntry(entry)); });
        var sure = Shown<KarincaPromptForm>();
        On(sure, sure.AcceptChoice.PerformClick);
        Assert.True(Until(() => On(window, () => list.IndexOf(entry.Id)) == -1, 10));
        Assert.True(On(window, window.UndoRecentDelete));
        Assert.True(On(window, () => list.IndexOf(entry.Id) >= 0));

        // Keeping writes the choice and the history file; forgetting asks, then empties the list.
        Open("settings");
        var kept = DictationHistoryPreference.Read();
        ClickLater(window, Find<Button>(window, "toggle-keep-history"));
        if (kept == KeepHistoryState.On) { var off = Shown<KarincaPromptForm>(); On(off, off.AcceptChoice.PerformClick); }
        Assert.True(Until(() => DictationHistoryPreference.Read() != kept, 10));
        if (kept == KeepHistoryState.On) Click(window, "toggle-keep-history");
        Assert.Equal(KeepHistoryState.On, DictationHistoryPreference.Read());
        ClickLater(window, Find<Button>(window, "forget-history"));
        var ask = Shown<KarincaPromptForm>();
        On(ask, ask.AcceptChoice.PerformClick);
        Open("recent");
        Assert.True(Until(() => On(window, () => list.EntryCount) == 0, 10), Message(window));
    }

    [Fact]
    public void Personal_terms_are_added_removed_undone_switched_and_used_by_the_next_dictation()
    {
        var window = Open("terms");
        int Tiles() => On(window, () => Find<Control>(window, "term-rows").Controls.Count);
        for (var left = Tiles(); left > 0; left = Tiles())
        {
            On(window, () => Find<Control>(window, "term-rows").Controls[0].Controls.OfType<Button>().Single().PerformClick());
            Assert.True(Until(() => Tiles() < left, 10));
        }
        program.Dictate();
        Open("recent");
        var heard = On(window, () => Find<RecentDictationList>(window, "recent-list").Rows.First(row => row.Entry is not null).Entry!.Text.Split(' ')[0]);
        Open("terms");
        foreach (var (spoken, written) in new[] { ("armut", "Armut Ağacı"), ("ceviz", "Ceviz Kabuğu"), ("incir", "İncir Reçeli"), (heard, "Zeytin") })
        {
            On(window, () => { Find<TextBox>(window, "term-heard").Text = spoken; Find<TextBox>(window, "term-correct").Text = written; });
            Click(window, "add-term");
        }
        // The list, and each panel around it up to the scrolling page, is tall enough for every tile it holds.
        static bool Fits(Control control) => control.Parent is not { } parent || parent is ScrollableControl { AutoScroll: true }
            || control.Bottom <= parent.ClientSize.Height && Fits(parent);
        bool AllShown() => On(window, () => Find<Control>(window, "term-rows") is var rows && rows.Controls.Count == 4
            && rows.Controls.Cast<Control>().All(Fits));
        Assert.True(AllShown());
        Control Tile() => On(window, () => Find<Control>(window, "term-rows").Controls.Cast<Control>().SingleOrDefault(tile => tile.AccessibleName!.StartsWith(heard + " ")))!;
        Assert.NotNull(Tile());
        On(window, () => Tile().Controls.OfType<Button>().Single().PerformClick());
        Assert.True(Until(() => Tile() is null, 10));
        Click(window, "undo-term-remove");
        Assert.NotNull(Tile());
        Assert.True(AllShown());

        Click(window, "toggle-personal-terms");
        Assert.False(On(window, () => window.Controls.Find("personal-terms-state", true).Single().Text.Contains("Yukarıdaki")));
        Click(window, "toggle-personal-terms");
        program.Dictate();
        Assert.True(Until(() => On(window, () => { window.NavigateDesktop("home"); return Find<Control>(window, "last-dictation-text").Text; }).Contains("Zeytin"), 20));

        // Daily learning: a word fixed in the home page's last dictation becomes a term (learning
        // from corrections is on); its undo takes it back and offers it again, to save or undo by hand.
        var last = Find<TextBox>(window, "last-dictation-text");
        Assert.True(Until(() => On(window, () => !last.ReadOnly), 20), Message(window));
        On(window, () => last.Text = string.Join(' ', last.Text.Split(' ')[..^1].Append("Karınca")));
        Click(window, "save-daily-text");
        Assert.Contains(" → Karınca", On(window, () => Find<Control>(window, "daily-term-proposal").Text));
        bool Learned()
        {
            Open("terms");
            var learned = On(window, () => Find<Control>(window, "term-rows").Controls.Cast<Control>().Any(tile => tile.AccessibleName!.Contains("→  Karınca")));
            Open("home");
            return learned;
        }
        Assert.True(Learned(), Message(window));
        foreach (var (button, added) in new[] { ("undo-daily-term", false), ("save-daily-term", true), ("undo-daily-term", false) })
        {
            Click(window, button);
            Assert.True(Learned() == added, button + ": " + Message(window));
        }
    }

    [Fact]
    public void The_microphone_is_listed_chosen_and_checked_and_the_hotkey_chosen_or_captured_from_settings()
    {
        var window = Open("settings");
        var microphones = Find<ComboBox>(window, "microphone-choice");
        Assert.True(Until(() => On(window, () => microphones.Enabled && microphones.Items.Count > 0), 30), Message(window));
        Click(window, "start-microphone-check");
        Assert.True(Until(() => On(window, () => Find<Control>(window, "microphone-check-status").Text).StartsWith("Kontrol bitti"), 40));
        // Another microphone from the list is saved, and the page's controls are usable again after.
        On(window, () => { microphones.SelectedIndex = (microphones.SelectedIndex + 1) % microphones.Items.Count; window.MicrophoneChosen(); });
        Assert.True(Until(() => Message(window).StartsWith("Mikrofon kaydedildi"), 20), Message(window));
        Assert.True(Until(() => On(window, () => Find<ComboBox>(window, "hotkey-choice").Enabled
            && Find<Button>(window, "refresh-microphones").Enabled && Find<Button>(window, "start-microphone-check").Enabled), 10));

        var hotkeys = Find<ComboBox>(window, "hotkey-choice");
        var before = Registry(ProductRegistry.KeyPath);
        On(window, () =>
        {
            var current = ((HotkeyListItem)hotkeys.SelectedItem!).Key;
            hotkeys.SelectedIndex = Enumerable.Range(0, hotkeys.Items.Count).First(i => hotkeys.Items[i] is HotkeyListItem { Key: { } key } && key != current);
            window.HotkeyListClosed();
        });
        Assert.True(Until(() => !Registry(ProductRegistry.KeyPath).SequenceEqual(before), 10));

        // "Başka tuş…": the key pressed twice in the window becomes the dictation key.
        before = Registry(ProductRegistry.KeyPath);
        On(window, () =>
        {
            window.Activate();
            hotkeys.SelectedIndex = Enumerable.Range(0, hotkeys.Items.Count).First(i => hotkeys.Items[i] is HotkeyListItem { Other: true });
            window.HotkeyListClosed();
        });
        // While the key is awaited, the box shows the key in force, not "Başka tuş…".
        Assert.True(On(window, () => hotkeys.SelectedItem is HotkeyListItem { Other: false }));
        Thread.Sleep(500);
        const int VkF9 = 0x78;
        DictationJobTests.Keys((VkF9, true), (VkF9, false));
        DictationJobTests.Keys((VkF9, true), (VkF9, false));
        Assert.True(Until(() => !Registry(ProductRegistry.KeyPath).SequenceEqual(before), 10), On(window, () => window.KeyCapture?.Text));
    }

    [Fact]
    public void Every_option_switch_writes_its_registry_value_and_reads_it_back()
    {
        var window = Open("settings");
        string[] keys = [ProductRegistry.KeyPath, @"Software\Microsoft\Windows\CurrentVersion\Run"];
        var switches = On(window, () => window.Controls.Find("toggle-paste", true).Concat(window.Controls.Find("toggle-startup", true))
            .Concat(Descendants(window).Where(c => c.Name.StartsWith("toggle-") && c.Visible && c.Name is not ("toggle-keep-history" or "toggle-paste" or "toggle-startup")))
            .Select(c => c.Name).ToArray());
        Assert.True(switches.Length >= 10, string.Join(",", switches));
        foreach (var name in switches)
        {
            var before = Registry(keys);
            Click(window, name);
            Assert.False(Registry(keys).OrderBy(p => p.Key).SequenceEqual(before.OrderBy(p => p.Key)), name + ": " + Message(window));
            Click(window, name);
        }
    }

    [Fact]
    public void Statistics_clear_a_range_and_restore_it()
    {
        Open();
        program.Dictate();
        var file = Directory.GetFiles(Path.Combine(program.Root, "data"), DictationStatistics.FileName, SearchOption.AllDirectories).Single();
        int Days() => new DictationStatistics(file).Snapshot().Count;
        var days = Days();
        Assert.True(days > 0);
        var window = Open("stats");
        Click(window, "stats-reset");
        Click(window, "stats-reset-range");
        Click(window, "stats-reset-clear");
        Assert.True(Until(() => Days() < days, 10), Message(window));
        Click(window, "stats-undo");
        Assert.True(Until(() => Days() == days, 10), Message(window));
    }

    [Fact]
    public void Help_makes_the_support_report_copies_the_version_opens_the_logs_and_the_suggestion_link()
    {
        var window = Open("help");
        // Each row of the mouse list lies inside its list, the left column and the table that holds it.
        Assert.All(On(window, () => Find<Control>(window, "help-mouse").Controls.Cast<Control>().Select(row =>
        {
            var column = Find<Control>(window, "help-left");
            return (row.Text, Inside: new[] { row.Parent!, column, column.Parent! }.All(panel =>
                panel.RectangleToScreen(panel.ClientRectangle).Contains(row.RectangleToScreen(row.ClientRectangle))));
        }).ToList()), row => Assert.True(row.Inside, row.Text));
        Click(window, "create-support-report");
        Assert.True(Until(() => Directory.GetFiles(Path.Combine(program.Root, "data"), "*.zip", SearchOption.AllDirectories).Length > 0, 60), Message(window));
        // A dictation of an earlier test may still hand the clipboard back a moment later.
        var version = QualityReviewForm.OwnInformationalVersion()!.Split('+')[0];
        Assert.True(Until(() => { Click(window, "copy-version"); Thread.Sleep(500); return On(window, Clipboard.GetText).Contains(version); }, 20));
        var item = TrayMenuItem("Öneri ya da sorun bildir");
        On(item.Owner!, item.PerformClick);
        Assert.True(Until(() => program.Log().Contains("\"support_link\""), 20));
        // Last: the logs folder opens in a window of its own, in front of the tray.
        Open("settings");
        Click(window, "open-diagnostics");
        Assert.NotEqual(QualityReviewForm.DiagnosticsNotOpenedNote, Message(window));
    }
}
