/*
 * Builds the modal dialog for correcting the last dictated text, and reports the user's choices
 * through EditResult once it closes with OK. The constructor assembles one of several layouts from
 * its flags: plain, term learning, unchanged-sample review, or daily correction, optionally with a
 * history-proposal checkbox list. Editor.TextChanged handlers re-run UpdateSuggestion,
 * UpdateSampleOption or UpdateDailyOptions, which recompute which options and buttons are enabled.
 * AcceptEdit packs the state into a CorrectionEditResult and, in daily mode, hands it to the
 * commit callback first; a returned error keeps the dialog open with the text intact.
 */
using GalvaRa.Core;
namespace GalvaRa.Shell.Win;

internal class CorrectionDialogForm : Form {
    private readonly string _initialText;
    private readonly bool _enableTermLearning;
    private readonly bool _enableUnchangedSamples;
    private readonly bool _dailyCorrection;
    private readonly bool _qualitySampleAvailable;
    private readonly Func<CorrectionEditResult,string?>? _tryDailyCommit;
    /// <summary>
    /// Set after a daily commit returns an error, so UpdateDailyOptions keeps Save enabled even
    /// when the text equals the original and the user can retry.
    /// </summary>
    private bool _dailyCommitFailed;
    /// <summary>
    /// Term offered for learning: the first history checkbox's term in history mode, otherwise
    /// CorrectionTermLearning.Suggest's result; null when there is nothing to teach.
    /// </summary>
    private PersonalTermDefinition? _suggestion;
    private readonly Func<string, HistoryLearningChoice>? _historyProposal;
    /// <summary>
    /// Pairs each visible history checkbox with its term; the first entry always reuses
    /// RememberCheckBox rather than a new control.
    /// </summary>
    private readonly List<(CheckBox Check, PersonalTermDefinition Term)> _historyBoxes = new();
    /// <summary>
    /// Remembers checked states across rebuilds, keyed by a checkbox Name that combines position,
    /// variant and canonical, so a rebuild keeps the user's choice for the same pair in the same
    /// slot.
    /// </summary>
    private readonly Dictionary<string,bool> _historySelections = new(StringComparer.Ordinal);
    private FlowLayoutPanel? _historyOptions;
    private DesktopAppearance? _historyAppearance;
    /// <summary>
    /// Returns a new array on each access, so callers get a snapshot rather than the live list.
    /// </summary>
    internal IReadOnlyList<CheckBox> HistoryBoxes => _historyBoxes.Select(p => p.Check).ToArray();
    internal CorrectionDialogForm(string initialText, bool enableTermLearning = false,
        bool enableUnchangedSamples = false, bool dailyCorrection = false,
        bool qualitySampleAvailable = false,
        Func<CorrectionEditResult,string?>? tryDailyCommit = null,
        Func<string, HistoryLearningChoice>? historyProposal = null, bool? dark = null) {
        ArgumentNullException.ThrowIfNull(initialText);
        _initialText = initialText;
        _historyProposal = historyProposal;
        // Themed appearance exists only in daily mode; with dark left null the parameterless
        // DesktopAppearance is used, otherwise the explicit dark flag.
        DesktopAppearance? appearance = dailyCorrection ? dark==null ? new DesktopAppearance() : new DesktopAppearance(dark.Value) : null; _historyAppearance=appearance;
        _enableTermLearning = enableTermLearning;
        _dailyCorrection = dailyCorrection;
        _qualitySampleAvailable = qualitySampleAvailable;
        // The commit callback is dropped outside daily mode, so AcceptEdit then accepts without
        // calling it.
        _tryDailyCommit = dailyCorrection ? tryDailyCommit : null;
        // Daily mode and unchanged samples are mutually exclusive, so the row counts below never
        // combine both extra blocks.
        enableUnchangedSamples &= !dailyCorrection;
        _enableUnchangedSamples = enableUnchangedSamples;
        Text = "Son dikteyi düzelt";
        AccessibleName = "Son dikteyi düzelt";
        AccessibleDescription = "Son dikte metninin yerel düzeltme örneğini düzenler.";
        AccessibleRole = AccessibleRole.Dialog;
        AutoScaleMode = AutoScaleMode.Dpi;
        Font = SystemFonts.MessageBoxFont!;
        KeyPreview = true;
        ShowInTaskbar = false;
        StartPosition = FormStartPosition.CenterScreen;
        FormBorderStyle = FormBorderStyle.Sizable;
        MaximizeBox = false;
        MinimizeBox = false;
        MinimumSize = new Size(520, 340);
        ClientSize = new Size(680, 440);

        // Rows: daily mode adds the quality checkbox and its explanation (6), unchanged samples
        // add one checkbox row (5), and the base layout has 4; the matching extra RowStyles are
        // added in those branches.
        var layout = new TableLayoutPanel {
            Dock = DockStyle.Fill,
            ColumnCount = 1,
            RowCount = dailyCorrection ? 6 : enableUnchangedSamples ? 5 : 4,
            Padding = new Padding(18),
            AccessibleName = "Düzeltme içeriği",
            AccessibleDescription = "Metin düzenleme ve yerel kalite örneği seçenekleri.",
            AccessibleRole = AccessibleRole.Pane,
            TabStop = false
        };
        layout.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
        // Auto-sized rows keep instructions and actions in reading order
        // at any DPI while the editor owns the remaining height.
        layout.RowStyles.Add(new RowStyle(SizeType.AutoSize)); // explanation
        layout.RowStyles.Add(new RowStyle(SizeType.Percent, 100)); // editor
        layout.RowStyles.Add(new RowStyle(SizeType.AutoSize)); // checkbox
        layout.RowStyles.Add(new RowStyle(SizeType.AutoSize)); // action row

        ExplanationLabel = new Label {
            AutoSize = true,
            Dock = DockStyle.Top,
            Text = "Bu işlem yalnız bu bilgisayardaki kalite seti için yerel bir düzeltme örneği saklar; otomatik öğrenme veya yeniden yazma yapmaz.",
            AccessibleName = "Düzeltme kaydı açıklaması",
            AccessibleDescription = "Kayıt yereldir ve otomatik öğrenme başlatmaz.",
            AccessibleRole = AccessibleRole.StaticText,
            TabStop = false,
            Margin = new Padding(0,0,0,10)
        };
        Editor = new TextBox {
            Dock = DockStyle.Fill,
            Multiline = true,
            AcceptsReturn = true,
            AcceptsTab = false,
            ScrollBars = ScrollBars.Vertical,
            WordWrap = true,
            Text = initialText,
            AccessibleName = "Düzeltilmiş metin",
            AccessibleDescription = "Son dikte metnini düzenle.",
            AccessibleRole = AccessibleRole.Text,
            TabIndex = 0,
            TabStop = true,
            Margin = new Padding(0,0,0,10)
        };
        // In daily mode the checkbox comes from the appearance so it matches the theme; otherwise
        // a plain CheckBox.
        RememberCheckBox = appearance?.Check(string.Empty) ?? new CheckBox();
        CheckBox rememberCheckBox = RememberCheckBox;
        rememberCheckBox.AutoSize = true;
        rememberCheckBox.Dock = DockStyle.Top;
        rememberCheckBox.Text = "&Bunu bir daha böyle yaz";
        rememberCheckBox.Checked = false;
        rememberCheckBox.AccessibleName = "Bunu bir daha böyle yaz niyeti";
        rememberCheckBox.AccessibleDescription = "Yerel kalite örneğine niyet ekler; otomatik öğrenme yapmaz.";
        rememberCheckBox.AccessibleRole = AccessibleRole.CheckButton;
        rememberCheckBox.TabIndex = 1;
        rememberCheckBox.TabStop = true;
        rememberCheckBox.Margin = new Padding(0,0,0,12);
        QualitySampleCheckBox = appearance?.Check(string.Empty) ?? new CheckBox();
        // Buttons carry a DialogResult, but AcceptEdit sets DialogResult to None when saving must
        // not close the dialog.
        SaveButton = ActionButton("&Kaydet", "Düzeltmeyi kaydet", 2, DialogResult.OK);
        CancelActionButton = ActionButton("&Vazgeç", "Düzeltmeden vazgeç", 3, DialogResult.Cancel);
        SaveButton.Click += (_, _) => AcceptEdit();
        CancelActionButton.Click += (_, _) => CancelEdit();

        // RightToLeft flow places the first-added control rightmost: Save-and-copy, then Save,
        // then Cancel in daily mode, or Save then Cancel otherwise.
        var actions = new FlowLayoutPanel {
            Dock = DockStyle.Fill,
            AutoSize = true,
            AutoSizeMode = AutoSizeMode.GrowAndShrink,
            FlowDirection = FlowDirection.RightToLeft,
            WrapContents = false,
            AccessibleName = "Düzeltme işlemleri",
            AccessibleDescription = "Kaydet veya vazgeç.",
            AccessibleRole = AccessibleRole.Grouping,
            TabStop = false,
            Margin = Padding.Empty,
            Padding = Padding.Empty
        };
        // SaveAndCopyButton is assigned only here, so outside daily mode it stays null;
        // UpdateDailyOptions checks for that.
        if (dailyCorrection) {
            SaveAndCopyButton = ActionButton("Kaydet ve ko&pyala", "Metni kaydet ve panoya kopyala", 3, DialogResult.None);
            SaveAndCopyButton.Name = "save-and-copy";
            SaveAndCopyButton.Click += (_, _) => AcceptEdit(copyRequested:true);
            actions.Controls.Add(SaveAndCopyButton);
        }
        actions.Controls.Add(SaveButton);
        actions.Controls.Add(CancelActionButton);

        layout.Controls.Add(ExplanationLabel, 0, 0);
        layout.Controls.Add(Editor, 0, 1);
        // With a history proposal, row 2 holds a scrollable panel (capped at 180 px high) that
        // UpdateSuggestion fills, and RememberCheckBox is added to it later as the first entry.
        if(historyProposal!=null){_historyOptions=new FlowLayoutPanel{AutoSize=true,Dock=DockStyle.Top,FlowDirection=FlowDirection.TopDown,WrapContents=false,AutoScroll=true,MaximumSize=new Size(0,180),Margin=Padding.Empty};layout.Controls.Add(_historyOptions,0,2);} else layout.Controls.Add(RememberCheckBox, 0, 2);
        UnchangedCheckBox = new CheckBox {
            AutoSize = true,
            Dock = DockStyle.Top,
            Checked = false,
            Visible = enableUnchangedSamples,
            Text = "Metin zaten doğru; ses ve metni yerel örnek olarak sakla.",
            AccessibleName = "Değişmemiş dikteyi örnek olarak sakla",
            Margin = new Padding(0,0,0,12),
            TabIndex = 2
        };
        // Moves the action buttons after the new checkbox in tab order.
        if (enableUnchangedSamples) {
            layout.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            layout.Controls.Add(UnchangedCheckBox, 0, 3);
            SaveButton.TabIndex = 3;
            CancelActionButton.TabIndex = 4;
        }
        layout.Controls.Add(actions, 0, dailyCorrection ? 5 : enableUnchangedSamples ? 4 : 3);
        Controls.Add(layout);

        // This handler is attached before the unchanged-sample and daily handlers, so on each edit
        // _suggestion is refreshed before those handlers read it to enable RememberCheckBox.
        if (_enableTermLearning) {
            ExplanationLabel.Text = "Metni düzelt. Tek bir kelime değiştiğinde aşağıdaki eşlemeyi işaretleyerek sonraki dikteler için öğretebilirsin. Kaydet, ses ve metin örneğini bu bilgisayarda şifreli saklar.";
            ExplanationLabel.AccessibleDescription = "Öğretilen kelimeler Kelimelerim ekranından düzenlenebilir veya silinebilir.";
            RememberCheckBox.AccessibleName = "Bu kelimeyi sonraki diktelerde düzelt";
            RememberCheckBox.AccessibleDescription = "Yalnız gösterilen yanlış duyuluş doğru kelimeye dönüştürülür; ses modeli eğitilmez.";
            Editor.TextChanged += (_, _) => UpdateSuggestion();
            UpdateSuggestion();
        }
        if (enableUnchangedSamples) {
            Text = AccessibleName = "Son dikteyi incele / düzelt";
            ExplanationLabel.Text = "Yanlışsa metni düzelt. Doğruysa aşağıdaki örnek seçeneğini işaretle. Kaydet, ses ve metni yalnız bu bilgisayarda şifreli saklar; değerlendirme için ayrıca dinleyip onaylamak gerekir.";
            // Any edit clears the "already correct" confirmation before recomputing, so it must be
            // re-ticked against the new text.
            Editor.TextChanged += (_, _) => { UnchangedCheckBox.Checked = false; UpdateSampleOption(); };
            UnchangedCheckBox.CheckedChanged += (_, _) => UpdateSampleOption();
            UpdateSampleOption();
        }
        if (dailyCorrection) {
            Font = appearance!.Type(11);
            BackColor = appearance.Canvas; ForeColor = appearance.Ink; Icon = BrandIdentity.CreateIcon();
            // The icon and appearance are owned by this form and released when it is disposed.
            Disposed += (_,_) => { Icon?.Dispose(); appearance.Dispose(); };
            // Only the title-bar painting waits for HandleCreated; FollowTheme runs immediately
            // during construction.
            HandleCreated += (_,_) => DesktopTheme.PaintTitleBar(Handle, appearance.Palette); DesktopTheme.FollowTheme(this, appearance);
            Text = "KarıncaAI · Metni düzelt"; if(historyProposal!=null)AccessibleName="Bu dikteyi düzelt"; Editor.BackColor=appearance.Surface; Editor.ForeColor=appearance.Ink; Editor.Font=appearance.Type(12);
            // Accent colours for the enabled primary button, muted colours while it is disabled;
            // re-run whenever Enabled changes.
            void ApplyPrimary()=>(SaveAndCopyButton.BackColor,SaveAndCopyButton.ForeColor)=SaveAndCopyButton.Enabled?(appearance.Accent,appearance.AccentText):(appearance.Soft,appearance.Muted);
            foreach (var button in new[] { SaveAndCopyButton, SaveButton, CancelActionButton }) { button.FlatStyle=FlatStyle.Flat; button.FlatAppearance.BorderColor=appearance.Border; button.UseVisualStyleBackColor=false; button.BackColor=button==SaveAndCopyButton?appearance.Accent:appearance.Surface; button.ForeColor=button==SaveAndCopyButton?appearance.AccentText:appearance.Ink; button.Padding=new Padding(12,4,12,4); button.MinimumSize=new Size(104,34); }
            SaveAndCopyButton.EnabledChanged += (_,_)=>ApplyPrimary(); ApplyPrimary();
            AccessibleDescription = "Son metni düzenler. Kalite örneği saklama ve kelime öğretme ayrı seçimlerdir.";
            MinimumSize=new Size(660,580); ClientSize=new Size(760,600);
            ExplanationLabel.Text="Metni düzenle. Kaydet ve kopyala ile panoya al; yazacağın yerde Ctrl+V ile yapıştır. Yalnız güncellemek için Metni kaydet (Ctrl+Enter). Bu dikteden bir kurtarma yedeği varsa düzeltmen de ona kaydedilir; sonuçta bildirilir."; ExplanationLabel.AccessibleDescription=ExplanationLabel.Text;
            SaveButton.Text="Metni &kaydet"; SaveButton.AccessibleName=SaveButton.AccessibleDescription="Düzeltilmiş metni kaydet"; SaveAndCopyButton.TabIndex=3; SaveButton.TabIndex=4; CancelActionButton.TabIndex=5;
            // In history mode the checkbox is shown only after at least one proposal has produced
            // a box; TabStop follows term learning alone.
            RememberCheckBox.Visible = enableTermLearning && (historyProposal==null || _historyBoxes.Count>0); RememberCheckBox.TabStop = enableTermLearning;
            QualitySampleCheckBox.AutoSize = true; QualitySampleCheckBox.Dock = DockStyle.Top; QualitySampleCheckBox.Text = "Ses ve metni yerel kalite örneği olarak da sakla";
            QualitySampleCheckBox.AccessibleName = QualitySampleCheckBox.Text;
            QualitySampleCheckBox.AccessibleDescription = "İsteğe bağlıdır. Ses ve metin yalnız bu bilgisayarda şifreli saklanır; araştırma kullanım izni vermez.";
            QualitySampleCheckBox.Enabled = qualitySampleAvailable; QualitySampleCheckBox.Checked = false;
            QualitySampleCheckBox.TabIndex = 2; QualitySampleCheckBox.Margin = new Padding(0,0,0,6);
            var sampleExplanation = new Label { AutoSize = true, Dock = DockStyle.Top, TabStop = false,
                Margin = new Padding(0,0,0,12),
                Text = (qualitySampleAvailable ? "" : "Bu dikteyle eşleşen geçici ses yok; metni yine düzeltebilirsin. ") + "Ses örneği isteğe bağlıdır. Ses örnekleri'nde dinledikten sonra iki ayrı onay gerekir: sesin size ait ve metnin doğru olması; bu cihazda kalite incelemesine izin. Buradan buluta ses gönderilmez." };
            sampleExplanation.AccessibleName = "İsteğe bağlı ses örneği ve iki inceleme onayı";
            sampleExplanation.AccessibleDescription = sampleExplanation.Text;
            layout.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            layout.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            layout.Controls.Add(QualitySampleCheckBox, 0, 3);
            layout.Controls.Add(sampleExplanation, 0, 4);
            // As with unchanged samples, editing clears the quality-sample choice so it must be
            // confirmed against the final text.
            Editor.TextChanged += (_, _) => { QualitySampleCheckBox.Checked = false; UpdateDailyOptions(); };
            QualitySampleCheckBox.CheckedChanged += (_, _) => UpdateDailyOptions();
            // Re-caps label widths on every resize so long texts wrap inside the window.
            Resize += (_, _) => ApplyDailyLayout(sampleExplanation);
            ApplyDailyLayout(sampleExplanation);
            UpdateDailyOptions();
            // History mode hides the quality-sample controls and builds the proposal list here;
            // the list is rebuilt on later edits only if term learning attached UpdateSuggestion
            // to TextChanged.
            if(historyProposal!=null){SaveButton.Text="&Kaydet"; ExplanationLabel.Text="Metni Önceki dikteler'de güncelle. İşaretli kelime çifti hemen Kelimelerim'e eklenir. Program şöyle yazıyor → Doğrusu. Kaydet ve kopyala ile düzeltilmiş metni panoya alabilirsin."; ExplanationLabel.AccessibleDescription=ExplanationLabel.Text; AccessibleDescription="Seçilen geçmiş kaydını düzeltir; hedef pencereye yazmaz."; QualitySampleCheckBox.Visible=false; sampleExplanation.Visible=false; UpdateSuggestion();}
        }
        AcceptButton = SaveButton;
        CancelButton = CancelActionButton;
        // Any close other than OK, including the title-bar close button, clears EditResult so
        // callers never see a half-accepted edit.
        FormClosing += (_, _) => { if (DialogResult != DialogResult.OK) { EditResult = null; } };
    }

    internal TextBox Editor { get; }
    internal CheckBox RememberCheckBox { get; }
    internal CheckBox UnchangedCheckBox { get; }
    internal CheckBox QualitySampleCheckBox { get; }
    internal Label ExplanationLabel { get; }
    internal Button SaveButton { get; }
    internal Button SaveAndCopyButton { get; }
    internal Button CancelActionButton { get; }
    internal CorrectionEditResult? EditResult { get; private set; }
    /// <summary>Ctrl+Enter is the explicit save accelerator.</summary>
    protected override bool ProcessCmdKey(ref Message msg, Keys keyData) {
        // Splits keyData so modifier combinations can be matched independently of the key.
        var key = keyData & Keys.KeyCode;
        var modifiers = keyData & Keys.Modifiers;
        // Ctrl+Enter always saves without copying, even in daily mode.
        if (key == Keys.Enter && (modifiers & Keys.Control) == Keys.Control) {
            AcceptEdit(); return true;
        }
        if (key == Keys.Escape) { CancelEdit(); return true; }
        // Plain Enter inside the editor is passed on to the TextBox, so it inserts a line break
        // instead of triggering AcceptButton; Enter elsewhere falls through to the base handling
        // and the default button.
        if (key == Keys.Enter && modifiers == Keys.None && (ActiveControl == Editor || Editor.ContainsFocus))
            return false; // TextBox accepts a literal new line.
        return base.ProcessCmdKey(ref msg, keyData);
    }
    private static CorrectionDialogButton ActionButton(string text, string accessibleName, int tabIndex, DialogResult dialogResult) =>
        new() {
            AutoSize = true,
            Text = text,
            AccessibleName = accessibleName,
            AccessibleDescription = accessibleName,
            AccessibleRole = AccessibleRole.PushButton,
            TabIndex = tabIndex,
            TabStop = true,
            DialogResult = dialogResult,
            UseVisualStyleBackColor = true,
            Margin = new Padding(8,0,0,0),
            Padding = new Padding(8,4,8,4)
        };
    private void AcceptEdit(bool copyRequested = false) {
        // Enter, Ctrl+Enter or AcceptButton can reach here while Save is disabled; setting None
        // keeps the dialog open without recording a result.
        if (!SaveButton.Enabled) {
            DialogResult = DialogResult.None;
            return;
        }
        // Each flag is gated by its mode: the learned term only with term learning and the box
        // checked, the unchanged flag only in unchanged-sample mode, the quality sample only in
        // daily mode with audio available, and copy only in daily mode.
        var result = new CorrectionEditResult(Editor.Text, RememberCheckBox.Checked,
            _enableTermLearning && RememberCheckBox.Checked ? _suggestion : null,
            _enableUnchangedSamples && UnchangedCheckBox.Checked,
            _dailyCorrection && _qualitySampleAvailable && QualitySampleCheckBox.Checked,
            _dailyCorrection && copyRequested) {
            HistoryTerms = _historyProposal==null?null:_historyBoxes.Where(p=>p.Check.Checked && p.Check.Enabled).Select(p=>p.Term).ToArray()
        };
        if (_tryDailyCommit != null) {
            string? error;
            // The callback returns null on success or a message to show; non-critical exceptions
            // become a generic retry message, while critical ones propagate.
            try { error = _tryDailyCommit(result); }
            catch (Exception ex) when (!AudioEndpointExceptionPolicy.IsCritical(ex)) {
                error = "Metin kaydedilemedi. Taslağın burada korunuyor; yeniden deneyebilirsin.";
            }
            if (error != null) {
                // On failure the draft stays in the editor, the error replaces the explanation,
                // and Save is re-enabled through _dailyCommitFailed.
                _dailyCommitFailed = true;
                ExplanationLabel.Text = error; ExplanationLabel.AccessibleDescription = error;
                EditResult = null; DialogResult = DialogResult.None; UpdateDailyOptions();
                return;
            }
        }
        EditResult = result;
        DialogResult = DialogResult.OK;
    }

    private void UpdateSampleOption() {
        // Ordinal comparison, so any change, even in case or whitespace, counts as an edit.
        var unchanged = string.Equals(Editor.Text, _initialText, StringComparison.Ordinal);
        // "Already correct" can only be confirmed for the untouched, non-blank original text.
        UnchangedCheckBox.Enabled = unchanged && !string.IsNullOrWhiteSpace(Editor.Text);
        if (!UnchangedCheckBox.Enabled) UnchangedCheckBox.Checked = false;
        // The two intents exclude each other: confirming the text as correct clears the learning
        // choice.
        if (UnchangedCheckBox.Checked) RememberCheckBox.Checked = false;
        // Learning needs an actual edit and, with term learning on, a single-word suggestion.
        RememberCheckBox.Enabled = !unchanged && (!_enableTermLearning || _suggestion != null);
        // Example: with initial "merhaba" and no edit, Save stays disabled until UnchangedCheckBox
        // is ticked; after any edit it is enabled while the text is not blank.
        SaveButton.Enabled = !string.IsNullOrWhiteSpace(Editor.Text)
            && (!unchanged || UnchangedCheckBox.Checked);
        // Keeps the checkbox text wrapping within the window, never narrower than 250 px.
        UnchangedCheckBox.MaximumSize = new Size(Math.Max(250, ClientSize.Width - 48), 0);
    }
    private void UpdateDailyOptions() {
        // Defensive reset: the quality box cannot stay checked when no audio matches this
        // dictation.
        if (!_qualitySampleAvailable && QualitySampleCheckBox.Checked)
            QualitySampleCheckBox.Checked = false;
        var unchanged = string.Equals(Editor.Text, _initialText, StringComparison.Ordinal);
        // Save needs non-blank text plus a reason to save: an edit, a failed earlier commit to
        // retry, or a requested quality sample for unchanged text.
        SaveButton.Enabled = !string.IsNullOrWhiteSpace(Editor.Text)
            && (!unchanged || _dailyCommitFailed ||
                (_qualitySampleAvailable && QualitySampleCheckBox.Checked));
        if (SaveAndCopyButton != null)
            SaveAndCopyButton.Enabled = SaveButton.Enabled;
    }
    private void UpdateSuggestion() {
        // Saves current checked states, then empties the panel, disposing every removed control
        // except RememberCheckBox, which is reused as the first box.
        if (_historyProposal != null) { foreach (var old in _historyBoxes) _historySelections[old.Check.Name]=old.Check.Checked; _historyBoxes.Clear(); foreach (var control in _historyOptions!.Controls.Cast<Control>().ToArray()) { _historyOptions.Controls.Remove(control); if (control!=RememberCheckBox) control.Dispose(); }
            // Uses the Choices list when the callback supplies one, else the single choice if it
            // has a term, else nothing.
            var choice=_historyProposal(Editor.Text); IReadOnlyList<HistoryLearningChoice> proposals=choice.Choices ?? (choice.Term==null?Array.Empty<HistoryLearningChoice>():new[]{choice});
            // Only the first five proposals are considered and entries without a term are skipped,
            // so fewer than five boxes can appear; a box's checked state prefers the remembered
            // selection and is forced off when the proposal is disabled.
            foreach(var item in proposals.Take(5)){ if(item.Term==null)continue;var check = _historyBoxes.Count==0 ? RememberCheckBox : _historyAppearance!.Check(string.Empty);var name=_historyBoxes.Count + "\n" + item.Term.Variants[0] + "\n" + item.Term.Canonical;check.Name=name;check.AutoSize=true;check.Dock=DockStyle.Top;check.Margin=new Padding(0,0,0,8);check.MaximumSize=new Size(Math.Max(250,ClientSize.Width-48),0);check.Text=check.AccessibleName=item.Text;check.Enabled=item.Enabled;check.Checked=item.Enabled && (_historySelections.TryGetValue(name,out var old)?old:item.Checked);_historyBoxes.Add((check,item.Term));_historyOptions.Controls.Add(check);}
            // Example: seven proposals show up to five boxes plus "ve 2 değişiklik daha".
            if(proposals.Count>5)_historyOptions.Controls.Add(new Label{AutoSize=true,Text=$"ve {proposals.Count-5} değişiklik daha",ForeColor=ForeColor,BackColor=BackColor});
            // With no usable proposal the reused checkbox is hidden, unchecked and disabled so
            // AcceptEdit cannot report a stale choice.
            RememberCheckBox.Visible=_historyBoxes.Count>0; if(_historyBoxes.Count==0){RememberCheckBox.Checked=false;RememberCheckBox.Enabled=false;}
            // The default tuple has a null Term, so an empty list leaves _suggestion null.
            _suggestion=_historyBoxes.FirstOrDefault().Term; return; }
        // Every edit recomputes the suggestion against the original text and unchecks the box, so
        // a previous mapping is never learned for different text.
        _suggestion = CorrectionTermLearning.Suggest(_initialText, Editor.Text);
        RememberCheckBox.Checked = false;
        RememberCheckBox.Enabled = _suggestion != null;
        RememberCheckBox.MaximumSize = new Size(Math.Max(250,ClientSize.Width-48),0);
        RememberCheckBox.Text = _suggestion == null
            ? "Öğretmek için yalnız yanlış duyulan bir kelimeyi düzelt."
            : "Sonraki diktelerde öğret: " + _suggestion.Variants[0] + " → " + _suggestion.Canonical;
    }

    /// <summary>
    /// Caps every wrapping control at the client width minus 48, minimum 250; for example, a 760 px
    /// wide client gives 712.
    /// </summary>
    private void ApplyDailyLayout(Label sampleExplanation){int limit=Math.Max(250,ClientSize.Width-48);ExplanationLabel.MaximumSize=new Size(limit,0);sampleExplanation.MaximumSize=new Size(limit,0);QualitySampleCheckBox.MaximumSize=new Size(limit,0);RememberCheckBox.MaximumSize=new Size(limit,0);}
    /// <summary>
    /// Clears any result before closing so a cancelled dialog never exposes one.
    /// </summary>
    private void CancelEdit() { EditResult = null; DialogResult = DialogResult.Cancel; }
}
