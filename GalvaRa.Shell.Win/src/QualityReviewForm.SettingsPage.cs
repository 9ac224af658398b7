/*
 * Builds the form's settings page from grouped rows and keeps the page's changing parts current.
 * Most settings are declared through Option, which takes a reader over DesktopState, a picker over
 * DesktopOptionActions and a note builder that gets the on/off value and the state. Clicks go
 * through RunDesktopCommand, or RunExitCommand for the elevated restart. Several controls are kept
 * in fields and start hidden or empty, so later refresh code can fill or show them.
 * BeginSettingsCounts counts lab records and journal files on a worker thread and returns to the
 * UI thread before calling RefreshOptionSettings. The ground and theme strips are rows of buttons
 * that act as radio groups, repainted from the stored preference; the ground strip also follows
 * preference writes and Windows theme changes.
 */
using System;
using System.Diagnostics;
using System.Drawing;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace GalvaRa.Shell.Win;

internal partial class QualityReviewForm : Form
{
	/// <summary>
	/// Builds the groups in display order and returns the page root. It fills _groundChoices and
	/// _themeChoices, and RefreshGroundChoice and RefreshThemeChoice return early until those maps
	/// have entries.
	/// </summary>
	private Control BuildSettingsPage()
	{
		var page = Page("Ayarlar");
		var dictation = Group(page, "Dikte");
		BuildHotkeySetting(dictation);
		// The paste state label starts with empty text; nothing in this method fills it.
		_pasteState = _appearance.Lead("", "");
		_pasteState.Name = "paste-state";
		_togglePaste = _appearance.Toggle("Otomatik yapıştır");
		_togglePaste.Name = "toggle-paste";
		_togglePaste.Click += delegate
		{
			RunDesktopCommand(() => _desktopActions.ToggleAutoPaste(), true);
		};
		_pasteWord = SwitchWord("paste");
		Row(dictation, "Otomatik yapıştır", _pasteState, _togglePaste, _pasteWord);
		// The note lambda ignores both of its arguments, so this row's note is fixed text whatever
		// the toggle or state is.
		Option(dictation, "sounds", "Bitiş sesi", (DesktopState s) => s?.Sounds, (DesktopOptionActions a) => a?.Sounds, (bool _, DesktopState _) => "Dikte bitince kısa, kısık bir ses.");
		var microphone = Group(page, "Mikrofon");
		BuildMicrophoneSetting(microphone);
		Option(microphone, "quick-start", "Hızlı başlama", (DesktopState s) => s?.QuickStart, (DesktopOptionActions a) => a?.QuickStart, (bool _, DesktopState _) => "İlk kelimen kaybolmasın diye mikrofon hazır bekler; ses yalnız bellekte durur. Görev çubuğundaki mikrofon simgesi bundandır.");
		BuildMicrophoneCheck(microphone, page);
		var writing = Group(page, "Yazı");
		Option(writing, "term-correction", "İngilizce terimleri düzelt", (DesktopState s) => s?.TermCorrection, (DesktopOptionActions a) => a?.TermCorrection, (bool _, DesktopState _) => "“gitap” → GitHub · “cloud kod” → Claude Code · “kapslok” → Caps Lock. Kelimelerim'deki kelimelere dokunmaz.");
		Option(writing, "spoken-numbers", "Sayıları rakamla yaz", (DesktopState s) => s?.SpokenNumbers, (DesktopOptionActions a) => a?.SpokenNumbers, (bool _, DesktopState _) => "“otuz yedi buçuk” → 37,5 · “saat on yedi elli beş” → 17.55 · “üç yüz kırk iki lira elli kuruş” → 342,50 TL");
		Option(writing, "learn-corrections", "Düzeltmelerimden öğren", (DesktopState s) => s?.LearnFromCorrections, (DesktopOptionActions a) => a?.LearnFromCorrections, (bool _, DesktopState _) => LearnCorrectionsNote);
		var look = Group(page, "Görünüm");
		var themeNow = Description("");
		themeNow.Name = "theme-now";
		_themeNow = themeNow;
		Row(look, "Tema", themeNow, BuildThemeChoice());
		// The look chooser gets its own RegistryOverlayLookStore and the shared appearance, and
		// sits below the capsule row instead of beside it.
		var lookChooser = new LookChooser(new RegistryOverlayLookStore(), _appearance)
		{
			AutoSize = true,
			Name = "choose-look",
			BackColor = _appearance.Surface,
			Margin = new Padding(0, 10, 0, 0),
			Anchor = AnchorStyles.Left
		};
		// Row is given null as its trailing control, so the row has only the description, and
		// AddBelow stacks the chooser underneath.
		Row(look, "Kapsül", Description("Dikte sırasında her programın üstünde duran kapı: karıncalar sözlerini oradan taşır."), null).AddBelow(lookChooser);
		var groundNote = Description("");
		groundNote.Name = "ground-note";
		_groundNote = groundNote;
		Row(look, "Kapsül zemini", groundNote, null).AddBelow(BuildGroundChoice());
		Option(look, "resting-capsule", "Boştayken karıncayı göster", (DesktopState s) => s?.RestingCapsule, (DesktopOptionActions a) => a?.RestingCapsule, (bool _, DesktopState _) => "Dikte yokken soluk bir karınca durur; tıklayınca dikte başlar.");
		var system = Group(page, "Sistem");
		_startupState = _appearance.Lead("", "");
		_startupState.Name = "startup-state";
		_toggleStartup = _appearance.Toggle("Windows ile başlat");
		_toggleStartup.Name = "toggle-startup";
		_toggleStartup.Click += delegate
		{
			RunDesktopCommand(() => _desktopActions.ToggleStartup(), true);
		};
		_startupWord = SwitchWord("startup");
		Row(system, "Windows ile başlat", _startupState, _toggleStartup, _startupWord);
		// The note depends on both the toggle value and ElevatedNow, which gives four texts. For
		// example, on with ElevatedNow false gives the "next launch" text, and off with
		// ElevatedNow true says the next start will be at normal rights.
		var runElevated = Option(system, "run-elevated", "Yönetici pencerelerinde de çalış", (DesktopState s) => s?.RunElevated, (DesktopOptionActions a) => a?.RunElevated, (bool on, DesktopState s) => (!on) ? (s.ElevatedNow ? "Bir sonraki açılışta normal yetkiyle başlar." : "Kapalıyken yönetici olarak açılmış pencerelere yazamaz; metin panoda kalır. Böyle bir pencereye ilk dikte ettiğinde KarıncaAI izin ister.") : (s.ElevatedNow ? "Yönetici olarak açılmış pencerelere de yazar. Windows bir kez onay sordu; sonraki açılışlarda sormaz." : "Bir sonraki açılışta geçerli olur. Windows bir kez onay sorar; sonraki açılışlarda sormaz."));
		_restartElevated = _appearance.Button("Şimdi yeniden başlat");
		_restartElevated.Name = "restart-elevated";
		_restartElevated.AccessibleDescription = "KarıncaAI'yi yönetici izniyle yeniden açar; Windows bir kez onay sorar.";
		_restartElevated.Margin = new Padding(0, 10, 0, 0);
		_restartElevated.Anchor = AnchorStyles.Left;
		// The restart button starts hidden; nothing in this method makes it visible.
		_restartElevated.Visible = false;
		_restartElevated.Click += delegate
		{
			// The delegate is read at click time, so a missing Options or RestartElevated makes
			// the click do nothing. When present, it runs through RunExitCommand with SayLater
			// passed in.
			var restart = _desktopActions?.Options?.RestartElevated;
			if (restart != null)
			{
				RunExitCommand(() => restart(SayLater));
			}
		};
		runElevated.AddBelow(_restartElevated);
		Option(system, "update-check", "Güncellemeleri denetle", (DesktopState s) => s?.UpdateCheck, (DesktopOptionActions a) => a?.UpdateCheck, (bool on, DesktopState _) => on ? "Yeni sürüm olunca arka planda iner; dikte, ses ve metin gönderilmez. Hazır olunca alt satırda “Kur ve yeniden başlat” çıkar; kurmazsan çıkışta kurulur." : "Kapalıyken yeni sürüm aranmaz. Elle bakmak için Yardım > Hakkında > Güncellemeyi denetle.");
		_asrEngineState = _appearance.Lead("", "");
		_asrEngineState.Name = "asr-engine-state";
		Row(system, "Yazıya çevirme", _asrEngineState);
		var privacy = Group(page, "Gizlilik");
		// The on text takes its day count from RecentDictationHistory.LongRetention, the same
		// value KeepHistoryOffNote uses, so the two notes cannot disagree.
		Option(privacy, "keep-history", "Önceki dikteleri sakla", (DesktopState s) => s?.KeepHistory, (DesktopOptionActions a) => a?.KeepHistory, (bool on, DesktopState _) => (!on) ? KeepHistoryOffNote : $"Dikte metinleri (ses değil) {RecentDictationHistory.LongRetention.Days} gün bu bilgisayarda şifreli durur; program kapanınca da Önceki dikteler sayfasında bulursun. Hiçbir yere gönderilmez. Kapatırsan saklananlar silinir.");
		var forget = _appearance.Button("Sil");
		forget.Name = "forget-history";
		forget.AccessibleName = "Önceki dikteleri sil";
		forget.Click += delegate
		{
			// ForgetHistory is looked up at click time; a null action makes the click a no-op.
			var action = _desktopActions?.Options?.ForgetHistory;
			if (action != null)
			{
				RunDesktopCommand(action, true);
			}
		};
		_forgetHistoryRow = Row(privacy, "Önceki dikteleri sil", Description(ForgetHistoryNote), forget);
		// The forget row starts hidden; this method never shows it.
		_forgetHistoryRow.Visible = false;
		var journal = Option(privacy, "text-journal", "Metin günlüğü", (DesktopState s) => s?.TextJournal, (DesktopOptionActions a) => a?.TextJournal, (bool on, DesktopState _) => on ? TextJournalOnNote : TextJournalOffNote);
		_openTextJournal = _appearance.Button("Klasörü aç");
		_openTextJournal.Name = "open-text-journal";
		_openTextJournal.AccessibleName = "Metin günlüğünün klasörünü aç";
		_openTextJournal.Margin = new Padding(0, 10, 0, 0);
		_openTextJournal.Anchor = AnchorStyles.Left;
		_openTextJournal.Visible = false;
		_openTextJournal.Click += delegate
		{
			// A missing delegate is treated through ?? false the same as a false return, so both
			// give FolderNotOpenedNote; only a true return gives the success text.
			RunDesktopCommand(() => (!(_desktopActions?.Options?.OpenTextJournal?.Invoke() ?? false)) ? FolderNotOpenedNote : "Metin günlüğünün klasörü açıldı.", true);
		};
		journal.AddBelow(_openTextJournal);
		var lab = Option(privacy, "lab-audio", "Dikte seslerimi lab için sakla", (DesktopState s) => s?.LabAudio, (DesktopOptionActions a) => a?.LabAudio, (bool _, DesktopState _) => LabAudioNote);
		// The lab records label starts empty and hidden under the lab-audio option.
		_labRecords = Description("");
		_labRecords.Name = "lab-records";
		_labRecords.Margin = new Padding(0, 6, 0, 0);
		_labRecords.Visible = false;
		lab.AddBelow(_labRecords);
		var records = _appearance.Button("Aç");
		records.Name = "open-records";
		records.AccessibleName = "Ses örneklerini aç";
		records.Click += delegate
		{
			NavigateDesktop("records");
		};
		_samplesCard = Row(privacy, "Ses örnekleri", Description(SamplesNote), records);
		// The samples card starts hidden like the other optional rows.
		_samplesCard.Visible = false;
		var troubleshooting = Group(page, "Sorun giderme");
		var supportReport = _appearance.Button("Hata raporu hazırla");
		supportReport.Name = "create-support-report-settings";
		supportReport.AccessibleDescription = "Hata kayıtlarını ses, metin ve pencere adı olmadan tek dosyada toplar; hiçbir şey gönderilmez.";
		// The async handler awaits the report so the UI thread stays free while the report is
		// built.
		supportReport.Click += async delegate
		{
			await MakeSupportReportAsync();
		};
		var diagnostics = _appearance.Button("Klasörü aç");
		diagnostics.Name = "open-diagnostics";
		diagnostics.AccessibleName = "Hata kayıtlarının klasörünü aç";
		diagnostics.AccessibleDescription = "Hata kayıtlarının klasörünü Dosya Gezgini'nde açar.";
		diagnostics.Click += delegate
		{
			// Same pattern as the journal button: a missing OpenDiagnostics or a false result
			// gives DiagnosticsNotOpenedNote.
			RunDesktopCommand(() => (!(_desktopActions?.OpenDiagnostics?.Invoke() ?? false)) ? DiagnosticsNotOpenedNote : "Hata kayıtlarının klasörü açıldı.", true);
		};
		// WrapContents is false, so the two troubleshooting buttons stay on one line.
		var errorButtons = new FlowLayoutPanel
		{
			AutoSize = true,
			AutoSizeMode = AutoSizeMode.GrowAndShrink,
			WrapContents = false,
			Margin = new Padding(0, 10, 0, 0),
			Anchor = AnchorStyles.Left
		};
		Building(errorButtons);
		errorButtons.Controls.AddRange(new Control[2] { supportReport, diagnostics });
		Row(troubleshooting, "Hata kayıtları", Description(ErrorRecordsNote)).AddBelow(errorButtons);
		return page;
	}

	/// <summary>
	/// Zero files gives the fixed "no records" text. Otherwise the file count and
	/// LabAudioRecords.Megabytes of the byte total are put into one sentence, so three files give
	/// "Şu an 3 kayıt (… MB) bekliyor."
	/// </summary>
	internal static string LabRecordsText(LabAudioRecords.Count count)
	{
		if (count.Files == 0)
		{
			return "Şu an bekleyen kayıt yok.";
		}
		return $"Şu an {count.Files} kayıt ({LabAudioRecords.Megabytes(count.Bytes)} MB) bekliyor.";
	}

	/// <summary>
	/// Starts at most one background count at a time, guarded by _settingsCounting. Lab records are
	/// only counted when the last desktop state has a LabAudio value and the LabRecords delegate
	/// exists. If neither count can be asked for, nothing starts.
	/// </summary>
	private void BeginSettingsCounts()
	{
		var options = _desktopActions?.Options;
		var lab = _lastDesktopState?.LabAudio != null ? options?.LabRecords : null;
		var journal = options?.TextJournalHasFiles;
		if (_settingsCounting || (lab == null && journal == null))
		{
			return;
		}
		// The flag is set before the task starts, so a second call made meanwhile returns at once.
		_settingsCounting = true;
		// Both delegates run in one thread-pool task; an absent delegate leaves its tuple slot
		// null. The continuation also runs on the default scheduler, not on the UI thread.
		Task.Run(() => (labRecords: lab?.Invoke(), journal: journal?.Invoke())).ContinueWith(delegate(Task<(LabAudioRecords.Count? labRecords, bool? journal)> task)
		{
			// invoked records whether the UI callback was queued. If the form is disposed, has no
			// handle, or BeginInvoke throws InvalidOperationException, finally clears
			// _settingsCounting here, so later calls are not blocked.
			var invoked = false;
			try
			{
				if (!IsDisposed && IsHandleCreated)
				{
					BeginInvoke(delegate
					{
						// The flag is cleared on the UI thread before the disposed check, so the
						// guard is reset even when the form closed meanwhile.
						_settingsCounting = false;
						if (IsDisposed)
						{
							return;
						}
						if (lab != null)
						{
							// _labCounted becomes true whenever the lab count was asked for, even
							// if the task then faulted.
							_labCounted = true;
						}
						// A faulted task keeps the previous texts. Success overwrites both: a null
						// lab count sets _labRecordsText to null, and a null journal result counts
						// as false.
						if (task.IsCompletedSuccessfully)
						{
							_labRecordsText = task.Result.labRecords is { } labRecords ? LabRecordsText(labRecords) : null;
							_journalHasFiles = task.Result.journal == true;
						}
						RefreshOptionSettings(_lastDesktopState);
					});
					invoked = true;
				}
			}
			catch (InvalidOperationException)
			{
			}
			finally
			{
				if (!invoked)
				{
					_settingsCounting = false;
				}
			}
		}, TaskScheduler.Default);
	}

	/// <summary>
	/// Only the retention day count is computed; the other figures in the sentence are fixed text.
	/// </summary>
	internal static string KeepHistoryOffNote => $"Şimdi son 10 dikte yalnız 24 saat bellekte durur; program kapanınca gider. Açarsan {RecentDictationHistory.LongRetention.Days} gün saklanır.";

	/// <summary>
	/// UseMnemonic is off so an ampersand in a note shows as itself instead of marking an access
	/// key.
	/// </summary>
	private Label Description(string text)
	{
		return new DesktopLeadLabel
		{
			Text = text,
			AutoSize = true,
			UseMnemonic = false,
			Font = _appearance.Type(9.5f),
			ForeColor = _appearance.Muted
		};
	}

	/// <summary>
	/// The three arrays are read by the same index, so they must keep equal length and matching
	/// order. Each button is stored in _groundChoices under its ground; a repeated ground would
	/// overwrite the earlier entry.
	/// </summary>
	private Control BuildGroundChoice()
	{
		var choices = new FlowLayoutPanel
		{
			AutoSize = true,
			AutoSizeMode = AutoSizeMode.GrowAndShrink,
			Dock = DockStyle.Top,
			WrapContents = true,
			Margin = new Padding(0, 8, 0, 0),
			Padding = new Padding(2),
			BackColor = _appearance.Canvas
		};
		Building(choices);
		OverlayGround[] grounds = new OverlayGround[4] { OverlayGround.Dark, OverlayGround.Paper, OverlayGround.Windows, OverlayGround.Bare };
		string[] labels = new string[4] { "Koyu", "Kâğıt", "Windows'la aynı", "Arka plansız" };
		string[] controlNames = new string[4] { "ground-dark", "ground-paper", "ground-windows", "ground-bare" };
		for (int i = 0; i < grounds.Length; i++)
		{
			// Copying into a per-iteration local gives each click closure its own ground;
			// capturing i would give every button the final index.
			OverlayGround ground = grounds[i];
			string label = labels[i];
			string controlName = controlNames[i];
			var button = (DesktopButton)_appearance.Button(label);
			button.Name = controlName;
			button.Margin = new Padding(0, 0, 2, 0);
			button.MinimumSize = new Size(0, 28);
			button.Padding = new Padding(10, 0, 10, 0);
			button.AccessibleRole = AccessibleRole.RadioButton;
			button.Click += delegate
			{
				ChooseGround(ground);
			};
			_groundChoices[ground] = button;
			choices.Controls.Add(button);
		}
		// Paints the selection once right after the buttons exist.
		RefreshGroundChoice();
		// Both handlers attach to events that outlive the panel. They are detached in Disposed so
		// those events stop holding the panel and this form.
		Action written = delegate
		{
			QueueGroundChoiceRefresh(choices);
		};
		var watch = WindowsThemeWatcher.Shared;
		// The snapshot's AppsDark is passed on so the refresh uses the reported value instead of
		// reading it again.
		Action<WindowsThemeSnapshot> changed = delegate(WindowsThemeSnapshot now)
		{
			QueueGroundChoiceRefresh(choices, now.AppsDark);
		};
		OverlayGroundPreference.Written += written;
		if (watch != null)
		{
			watch.Changed += changed;
		}
		// Queued refreshes are dropped while the panel has no handle, so one more refresh runs
		// once the handle exists.
		choices.HandleCreated += delegate
		{
			RefreshGroundChoice();
		};
		choices.Disposed += delegate
		{
			OverlayGroundPreference.Written -= written;
			if (watch != null)
			{
				watch.Changed -= changed;
			}
		};
		return choices;
	}

	/// <summary>
	/// May be called from any thread. The state is checked before posting and again inside the
	/// posted delegate, because the form or panel can start closing in between. An
	/// InvalidOperationException from BeginInvoke, such as when the handle is destroyed meanwhile,
	/// is swallowed.
	/// </summary>
	private void QueueGroundChoiceRefresh(Control choices, bool? windowsDark = null)
	{
		if (_closing || IsDisposed || Disposing || choices.IsDisposed || choices.Disposing || !choices.IsHandleCreated)
		{
			return;
		}
		try
		{
			choices.BeginInvoke(delegate
			{
				if (!_closing && !IsDisposed && !Disposing && !choices.IsDisposed && !choices.Disposing && choices.IsHandleCreated)
				{
					RefreshGroundChoice(windowsDark);
				}
			});
		}
		catch (InvalidOperationException)
		{
		}
	}

	/// <summary>
	/// When the write fails, only a message is shown and the buttons keep the old selection. On
	/// success the overlay skin is refreshed with the "settings" source, then the strip is
	/// repainted.
	/// </summary>
	internal void ChooseGround(OverlayGround choice)
	{
		if (!OverlayGroundPreference.Write(choice))
		{
			_desktopMessage.Text = "Ayar kaydedilemedi; değişmedi.";
			return;
		}
		OverlaySkin.Refresh("settings");
		RefreshGroundChoice();
	}

	/// <summary>
	/// High contrast takes priority over any choice. Dark, and any value not listed, fall to the
	/// default dark-glass text; only the Windows case looks at windowsDark.
	/// </summary>
	internal static string GroundNoteText(OverlayGround choice, bool windowsDark, bool highContrast)
	{
		if (highContrast)
		{
			return "Yüksek karşıtlık açık: kapsül Windows'un renkleriyle çizilir. Seçimin, yüksek karşıtlık kapanınca geçerli olur.";
		}
		return choice switch
		{
			OverlayGround.Paper => "Kâğıt rengi cam. Koyu terminalde en belirgini; beyaz sayfada ince kenarıyla ayrılır.", 
			OverlayGround.Windows => windowsDark ? "Windows şu an koyu temada; kapsül koyu. Windows'ta değiştirirsen kapsül de değişir." : "Windows şu an açık temada; kapsül kâğıt. Windows'ta değiştirirsen kapsül de değişir.", 
			OverlayGround.Bare => "Karıncalar doğrudan ekranın üstünde, ince koyu kenarla. Nereye yazılacağı ve süre küçük koyu etikette kalır; yoğun yazının üstünde karışabilir.", 
			_ => "Koyu cam. Açık sayfalarda en belirgini; koyu ekranda ince kenarıyla ayrılır.", 
		};
	}

	/// <summary>
	/// A null windowsDark means the darkness is read from OverlaySkin.WindowsAppsDark. Only the
	/// Windows button's label changes, showing the current ground name. Text is assigned only when
	/// it differs, so an unchanged label does not trigger a relayout.
	/// </summary>
	private void RefreshGroundChoice(bool? windowsDark = null)
	{
		if (_groundChoices.Count == 0)
		{
			return;
		}
		var dark = windowsDark ?? OverlaySkin.WindowsAppsDark;
		var chosen = OverlayGroundPreference.Read();
		foreach (var (ground, button) in _groundChoices)
		{
			// Buttons in the map can already be disposed while the map still holds them, so those
			// entries are skipped.
			if (button.IsDisposed || button.Disposing)
			{
				continue;
			}
			if (ground == OverlayGround.Windows)
			{
				var label = "Windows'la aynı · şu an " + OverlaySkin.WindowsGroundName(dark);
				if (button.Text != label)
				{
					button.Text = label;
				}
			}
			// The chosen button gets Soft on Ink, the rest Canvas on Muted. AccessibleDescription
			// carries "Seçili" because these buttons report the RadioButton role.
			var selected = ground == chosen;
			button.BackColor = selected ? _appearance.Soft : _appearance.Canvas;
			button.ForeColor = (selected ? _appearance.Ink : _appearance.Muted);
			button.AccessibleDescription = (selected ? "Seçili" : null);
			button.Invalidate();
		}
		if (_groundNote != null)
		{
			var note = GroundNoteText(chosen, dark, SystemInformation.HighContrast);
			if (_groundNote.Text != note)
			{
				_groundNote.Text = note;
			}
		}
	}

	/// <summary>
	/// Same radio-strip pattern as the ground choice, but it does not wrap and subscribes to no
	/// events. It is repainted only here and through RefreshThemeChoice.
	/// </summary>
	private Control BuildThemeChoice()
	{
		var themeChoices = new FlowLayoutPanel
		{
			AutoSize = true,
			AutoSizeMode = AutoSizeMode.GrowAndShrink,
			WrapContents = false,
			Margin = Padding.Empty,
			Padding = new Padding(2),
			BackColor = _appearance.Canvas
		};
		Building(themeChoices);
		DesktopThemeChoice[] themes = new DesktopThemeChoice[3]
		{
			DesktopThemeChoice.Dark,
			DesktopThemeChoice.Light,
			DesktopThemeChoice.Windows
		};
		string[] labels = new string[3] { "Koyu", "Kâğıt", "Windows'la aynı" };
		string[] controlNames = new string[3] { "theme-dark", "theme-light", "theme-windows" };
		for (int i = 0; i < themes.Length; i++)
		{
			DesktopThemeChoice theme = themes[i];
			string label = labels[i];
			string controlName = controlNames[i];
			var button = (DesktopButton)_appearance.Button(label);
			button.Name = controlName;
			button.Margin = new Padding(0, 0, 2, 0);
			button.MinimumSize = new Size(0, 28);
			button.Padding = new Padding(10, 0, 10, 0);
			button.AccessibleRole = AccessibleRole.RadioButton;
			button.Click += delegate
			{
				ChooseTheme(theme);
			};
			_themeChoices[theme] = button;
			themeChoices.Controls.Add(button);
		}
		RefreshThemeChoice();
		return themeChoices;
	}

	/// <summary>
	/// The window's darkness is captured before ApplyTheme so the note can say whether choosing
	/// Windows changed the window. For example, if it was dark before and _appearance.Dark is false
	/// afterwards, ThemeChosenNote gets false and false and reports that the window turned paper.
	/// After a Windows choice, _appearance.Dark is used as the Windows darkness.
	/// </summary>
	internal void ChooseTheme(DesktopThemeChoice choice)
	{
		var dark = _appearance.Dark;
		ApplyTheme(choice, "click");
		if (choice == DesktopThemeChoice.Windows)
		{
			_desktopMessage.Text = ThemeChosenNote(_appearance.Dark, dark == _appearance.Dark);
		}
	}

	/// <summary>
	/// Builds one of four sentences from whether Windows is dark and whether the window stayed as
	/// it was.
	/// </summary>
	internal static string ThemeChosenNote(bool windowsDark, bool unchanged)
	{
		return "Windows'la aynı seçildi. Windows şu an " + ((!windowsDark) ? "açık" : "koyu") + " temada; " + ((!unchanged) ? (windowsDark ? "pencere de koyu oldu." : "pencere de kâğıt oldu.") : (windowsDark ? "pencere zaten koyuydu." : "pencere zaten kâğıttı."));
	}

	/// <summary>
	/// A fixed theme choice points to the sun/moon button; the Windows choice says the window
	/// follows Windows.
	/// </summary>
	internal static string ThemeNowText(DesktopThemeChoice choice, bool windowsDark)
	{
		if (choice != DesktopThemeChoice.Windows)
		{
			return "Windows şu an " + ((!windowsDark) ? "açık" : "koyu") + " temada. Sol alttaki güneş/ay düğmesiyle de değişir.";
		}
		return ((!windowsDark) ? "Windows şu an açık temada; pencere de kâğıt." : "Windows şu an koyu temada; pencere de koyu.") + " Windows'ta değiştirirsen burası da hemen değişir.";
	}

	/// <summary>
	/// Does nothing before the theme label exists, and assigns text only when it changed.
	/// </summary>
	private void RefreshThemeNow(DesktopThemeChoice choice, bool windowsDark)
	{
		if (_themeNow != null)
		{
			var value = ThemeNowText(choice, windowsDark);
			if (_themeNow.Text != value)
			{
				_themeNow.Text = value;
			}
		}
	}

	/// <summary>
	/// Reads the stored choice, repaints the theme buttons, updates the label from the live Windows
	/// darkness, then refreshes the ground strip too, so one call brings both choosers up to date.
	/// </summary>
	private void RefreshThemeChoice()
	{
		if (_themeChoices.Count == 0)
		{
			return;
		}
		var choice = DesktopTheme.ReadChoice();
		foreach (var (theme, button) in _themeChoices)
		{
			var selected = theme == choice;
			button.BackColor = selected ? _appearance.Soft : _appearance.Canvas;
			button.ForeColor = (selected ? _appearance.Ink : _appearance.Muted);
			button.AccessibleDescription = (selected ? "Seçili" : null);
			button.Invalidate();
		}
		RefreshThemeNow(choice, DesktopTheme.WindowsUsesDark());
		RefreshGroundChoice();
	}

	/// <summary>
	/// Milliseconds since _firstVisibilityStart, worked out by Stopwatch.GetElapsedTime, so that
	/// field must hold a Stopwatch.GetTimestamp value.
	/// </summary>
	private double FirstVisibilityElapsed => Stopwatch.GetElapsedTime(_firstVisibilityStart).TotalMilliseconds;
}
