/*
 * Forwards the review form's clicks, key presses, resizes, paints and timer ticks to methods on
 * the form, through small handler objects that each hold a form reference plus only the state
 * their view needs. The end of playback passes from a PlayerSession to a PlaybackEnd, which is
 * marshalled onto the UI thread and applied only while the session's captured version still equals
 * the form's current play version. Each stats reset choice carries its own flag into the shared
 * _statsClearAll field before the reset view refreshes. A custom bar control paints the microphone
 * level, clamped to the range 0 to 1.
 */
using System;
using System.Diagnostics;
using System.Drawing;
using System.Windows.Forms;
using GalvaRa.Core;

namespace GalvaRa.Shell.Win;

/// <summary>
/// Desktop workspace for recent dictation, voice sample review, settings with
/// a microphone check, and usage statistics.
/// </summary>
internal partial class QualityReviewForm : Form
{
    private enum RecentStatusAct { None, ClearSearch, Undo, UndoCorrection }
    internal enum StatsRange { Today, Week, Month, Year, All, Custom }
    private sealed partial class HomeRecentHandlers
    {
        /// <summary>
        /// Clicks on empty space or on items that are not RecentListItem are ignored; otherwise the
        /// horizontal position picks between copying and opening the entry.
        /// </summary>
        internal void OnRecentMouseClick(object sender, MouseEventArgs e)
        {
            var index = form._homeRecent.IndexFromPoint(e.Location);
            RecentDictationEntry entry;
            if (index >= 0 && form._homeRecent.Items[index] is RecentListItem item)
            {
                entry = item.Entry;
            }
            else
            {
                return;
            }

            // The rightmost 110 logical pixels, scaled by DPI, form a copy zone: at 192 DPI that
            // is 220 device pixels, so on a 600-pixel-wide list a click at X 380 or more copies,
            // and a click further left opens the entry and moves to the recent page.
            if (e.X >= form._homeRecent.ClientSize.Width - form.LogicalToDeviceUnits(110))
            {
                form.CopyRecentEntry(entry.Id);
            }
            else
            {
                form.OpenRecent(entry);
                form.NavigateDesktop("recent");
            }
        }

        /// <summary>
        /// Keyboard counterparts of the two mouse zones: F2 copies and Enter opens. Setting Handled
        /// keeps the list from also acting on those keys, and other keys, or no RecentListItem
        /// selected, pass through untouched.
        /// </summary>
        internal void OnRecentKeyDown(object sender, KeyEventArgs e)
        {
            RecentDictationEntry entry;
            if (form._homeRecent.SelectedItem is RecentListItem li)
            {
                entry = li.Entry;
            }
            else
            {
                return;
            }

            if (e.KeyCode == Keys.F2)
            {
                form.CopyRecentEntry(entry.Id);
                e.Handled = true;
            }
            else if (e.KeyCode == Keys.Enter)
            {
                form.OpenRecent(entry);
                form.NavigateDesktop("recent");
                e.Handled = true;
            }
        }

        internal void FitRecent(object sender, EventArgs e)
        {
            form.FitHomeRecent(page, card);
        }
    }

    private sealed class LearnView
    {
        public QualityReviewForm form;
        public DesktopCard detail;

        /// <summary>
        /// Owner-draws one entry on two lines, the local save time and then a label with the first
        /// six hex digits of the Id. The "N" format gives 32 digits with no hyphens, so the slice
        /// is always valid.
        /// </summary>
        internal void DrawEntry(object sender, DrawItemEventArgs e)
        {
            // DrawItem can be raised with index -1, for example on an empty list, so indexes
            // outside the items are skipped.
            if (e.Index < 0 || e.Index >= form.Entries.Items.Count)
            {
                return;
            }
            using var back = new SolidBrush((e.State & DrawItemState.Selected) != 0 ? form._appearance.Soft : form._appearance.Canvas);
            e.Graphics.FillRectangle(back, e.Bounds);
            if (form.Entries.Items[e.Index] is QualityReviewEntry entry)
            {
                var bounds = System.Drawing.Rectangle.Inflate(e.Bounds, -10, -7);
                TextRenderer.DrawText(e.Graphics, entry.SavedUtc.ToLocalTime().ToString("dd MMMM · HH:mm:ss"), form.Font, bounds, form._appearance.Ink, TextFormatFlags.EndEllipsis);
                // The second line sits 20 logical pixels lower, which is 30 device pixels at 144
                // DPI.
                bounds.Y += (int)(20 * form.DeviceDpi / 96f);
                TextRenderer.DrawText(e.Graphics, "Sesli örnek · " + entry.Id.ToString("N")[..6], form.Font, bounds, form._appearance.Muted, TextFormatFlags.EndEllipsis);
            }
            e.DrawFocusRectangle();
        }

        /// <summary>
        /// As an async void handler, the click returns at the first incomplete await and the
        /// correction carries on afterwards.
        /// </summary>
        internal async void SaveCorrection(object sender, EventArgs e)
        {
            await form.RunDesktopCorrectionAsync();
        }

        internal void FitDetail()
        {
            // Usable width for the detail card, never below 220: a 400-pixel client area with 24
            // pixels of horizontal padding gives 368.
            int width = Math.Max(220, detail.ClientSize.Width - detail.Padding.Horizontal - 8);
            // A maximum height of 0 leaves height unbounded, so the status text wraps at this
            // width instead of widening the card.
            form._status.MaximumSize = new Size(width, 0);
            foreach (var check in new[] { form.Reviewed, form.Consent })
            {
                // DesktopCheck reports its own wrapped height plus 8; any other check is measured
                // with word wrap at width minus 28 (at least 80) plus 12, so at width 368 the text
                // is measured at 340.
                check.Height = check is DesktopCheck ? check.GetPreferredSize(new Size(width, 0)).Height + 8 : TextRenderer.MeasureText(check.Text, check.Font, new Size(Math.Max(80, width - 28), int.MaxValue), TextFormatFlags.WordBreak).Height + 12;
            }
        }

        /// <summary>
        /// Both resize and layout refit, so the heights follow both size changes and content
        /// changes.
        /// </summary>
        internal void RefitOnResize(object sender, EventArgs e)
        {
            FitDetail();
        }

        internal void RefitOnLayout(object sender, EventArgs e)
        {
            FitDetail();
        }
    }

    private sealed class SettingsView
    {
        public PictureBox mark;
        public QualityReviewForm form;
        public Func<string> copyVersionCommand;

        /// <summary>
        /// The image is disposed on its own, apart from the PictureBox that shows it.
        /// </summary>
        internal void DisposeMark(object sender, EventArgs e)
        {
            mark.Image?.Dispose();
        }

        /// <summary>
        /// Styles a non-primary button to read as a link, with canvas background, copper text, bold
        /// size 10 type and a 28-pixel minimum height.
        /// </summary>
        internal Button LinkButton(string text, string name, string description)
        {
            var button = form._appearance.Button(text, false);
            button.Name = name;
            button.AccessibleDescription = description;
            button.BackColor = form._appearance.Canvas;
            button.ForeColor = form._appearance.CopperText;
            button.MinimumSize = new Size(0, 28);
            button.Padding = new(6, 0, 6, 0);
            button.Margin = new(0, 0, 4, 0);
            button.Font = form._appearance.Type(10, FontStyle.Bold);
            return button;
        }

        internal async void CheckUpdates(object sender, EventArgs e)
        {
            await form.CheckUpdatesAsync();
        }

        internal void CopyVersionClick(object sender, EventArgs e)
        {
            // The delegate is created on the first click and cached with ??=, so later clicks
            // reuse the same instance.
            form.RunDesktopCommand(copyVersionCommand ??= CopyVersion, false);
        }

        internal string CopyVersion()
        {
            // The fixed message is returned when the actions object or its CopyVersion delegate is
            // null, or when the delegate returns null.
            return form._desktopActions?.CopyVersion?.Invoke() ?? "Sürüm bilgisi bu kopyada kopyalanamıyor.";
        }

        internal void OpenLicencesClick(object sender, EventArgs e)
        {
            form.RunDesktopCommand(OpenLicences);
        }

        internal void OpenAccountClick(object sender, EventArgs e)
        {
            // The static lambda captures nothing. It opens the account page in the default browser
            // through shell execute and returns the status text to show.
            form.RunDesktopCommand(static () =>
            {
                Process.Start(new ProcessStartInfo("https://x.com/ZensaVik") { UseShellExecute = true });
                return "CysaVio hesabı tarayıcıda açılıyor.";
            });
        }
    }

    private sealed class MicrophoneCheckView
    {
        public QualityReviewForm form;
        public TableLayoutPanel page;
        public QualityReviewForm.SettingLine sectionHeading;
        public System.Windows.Forms.Timer timer;

        /// <summary>
        /// Does nothing while the start button is disabled or when DesktopCommandRefused(false) is
        /// true.
        /// </summary>
        internal void StartCheck(object sender, EventArgs e)
        {
            if (!form._startMicrophoneCheck.Enabled || form.DesktopCommandRefused(false))
            {
                return;
            }

            try
            {
                form.StopSelection();
                // A false or null result, including having no actions object, leaves a message
                // asking the user to finish the current work first.
                if (form._desktopActions?.MicrophoneCheck?.TryStart() != true)
                {
                    form._desktopMessage.Text = "Önce devam eden işlemi bitir, ardından mikrofonu dene.";
                }
            }
            catch (Exception exception)
            {
                // Any exception sets the failure message, and exceptions classed as critical are
                // also passed to ReportCriticalFailure.
                if (AudioEndpointExceptionPolicy.IsCritical(exception))
                {
                    form._desktopActions?.Input?.ReportCriticalFailure?.Invoke(exception);
                }
                form._desktopMessage.Text = "Mikrofon kontrolü başlatılamadı.";
            }
            // The state is refreshed whether or not the start succeeded, and the section heading
            // is scrolled into view only when the check became active.
            form.RefreshDesktopState();
            if (form._desktopActions?.MicrophoneCheck?.IsActive == true)
            {
                ((page.Parent as ScrollableControl) ?? page).ScrollControlIntoView(sectionHeading);
            }
        }

        internal void StopCheck(object sender, EventArgs e)
        {
            form._desktopActions?.MicrophoneCheck?.Stop();
            form.RefreshDesktopState();
        }

        /// <summary>
        /// Timer tick: the check is refreshed only while the form is visible, not closing, and
        /// showing the settings page.
        /// </summary>
        internal void RefreshCheck(object sender, EventArgs e)
        {
            if (form.Visible && !form._closing && form.DesktopPage == "settings")
            {
                form.RefreshMicrophoneCheck(form._microphoneCheckDesktopState);
            }
        }

        internal void StartTimer(object sender, EventArgs e)
        {
            timer.Start();
        }

        /// <summary>
        /// The timer is disposed first so no tick can follow, and then any running check is
        /// stopped.
        /// </summary>
        internal void DisposeTimer(object sender, EventArgs e)
        {
            timer.Dispose();
            form._desktopActions?.MicrophoneCheck?.Stop();
        }
    }

    private sealed class PlayerSession
    {
        public QualityReviewForm form;
        public long version;

        /// <summary>
        /// May be called off the UI thread. Once the handle exists, the work is posted with
        /// BeginInvoke, and an InvalidOperationException from a handle torn down in the meantime is
        /// swallowed. Without a handle, it applies on the calling thread.
        /// </summary>
        internal void PlaybackEnded(bool completed)
        {
            var picked = new PlaybackEnd();
            picked.session = this;
            picked.completed = completed;
            if (form._closing)
            {
                return;
            }
            if (form.IsHandleCreated && form.InvokeRequired)
            {
                try { form.BeginInvoke(picked.Apply); }
                catch (InvalidOperationException) { }
                return;
            }
            picked.Apply();
        }
    }

    private sealed class PlaybackEnd
    {
        public bool completed;
        public QualityReviewForm.PlayerSession session;

        internal void Apply()
        {
            // Stale ends are dropped: an end from an earlier playback cannot change the controls
            // for a newer one.
            if (session.form._closing || session.version != session.form._playVersion)
            {
                return;
            }
            if (!session.form.CanStartReviewInteraction())
            {
                session.form.StopSelection();
                return;
            }
            // Bumping the version makes this the last end applied for the session: a session at
            // version 5 matches and moves the form to 6, so a duplicate callback still carrying 5
            // is ignored.
            session.form._playVersion++;
            session.form._playing = false;
            session.form._playedFully = completed;
            // Only a complete playback enables the reviewed check.
            session.form.Reviewed.Enabled = completed;
            session.form._play.Enabled = true;
            session.form._stop.Enabled = false;
            session.form._status.Text = completed ? "Dinleme bitti. Metin sesinle aynıysa iki onayı işaretleyip kaydet." : "Dinleme tamamlanamadı. Ses çıkışını kontrol edip yeniden dene.";
            session.form.UpdateApproval();
        }
    }

    internal sealed partial class StatsView
    {
        public QualityReviewForm form;
        public FlowLayoutPanel choices;

        /// <summary>
        /// Each button gets its own handler carrying its all flag and is exposed with a
        /// radio-button role. It is created with empty text.
        /// </summary>
        internal DesktopButton AddResetChoice(string name, bool all)
        {
            var choice = new ResetChoiceHandler();
            choice.stats = this;
            choice.all = all;
            var button = (DesktopButton)form._appearance.Button("", false);
            button.Name = name;
            button.Margin = new(0, 0, 2, 0);
            button.MinimumSize = new(0, 28);
            button.Padding = new(10, 0, 10, 0);
            button.AccessibleRole = AccessibleRole.RadioButton;
            button.Click += choice.Choose;
            choices.Controls.Add(button);
            return button;
        }

        internal void OpenResetClick(object sender, EventArgs e)
        {
            form.OpenStatsReset(false);
        }

        internal void ClearClick(object sender, EventArgs e)
        {
            form.ClearStats();
        }
    }

    private sealed class ResetChoiceHandler
    {
        public bool all;
        public QualityReviewForm.StatsView stats;

        /// <summary>
        /// Writes the chosen flag before refreshing, so the reset view redraws from the new choice.
        /// </summary>
        internal void Choose(object sender, EventArgs e)
        {
            stats.form._statsClearAll = all;
            stats.form.RefreshStatsReset();
        }
    }
}
/// <summary>
/// Paints the live microphone level as a bar filled in proportion to
/// <see cref="Level"/>.
/// </summary>
internal sealed class MicrophoneLevelBar : Control
{
    /// <summary>
    /// Always kept within 0 to 1 by the setter.
    /// </summary>
    private float _level;

    internal float Level
    {
        get => _level;
        set
        {
            // NaN and infinities become 0, and other values are clamped, so 1.4 becomes 1 and -0.2
            // becomes 0. An unchanged value skips Invalidate and avoids a repaint.
            var next = float.IsFinite(value) ? Math.Clamp(value, 0f, 1f) : 0f;
            if (_level == next)
            {
                return;
            }
            _level = next;
            Invalidate();
        }
    }

    public MicrophoneLevelBar()
    {
        // Double-buffered painting, with the whole paint done in OnPaint, avoids flicker as the
        // level updates.
        SetStyle(ControlStyles.UserPaint | ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true);
    }

    protected override void OnPaint(PaintEventArgs e)
    {
        e.Graphics.Clear(BackColor);
        using var fill = new SolidBrush(SystemInformation.HighContrast ? SystemColors.Highlight : ForeColor);
        // The filled width is Width times the level, so 200 pixels at 0.35 fills 70. High-contrast
        // mode uses the system highlight color instead of ForeColor.
        e.Graphics.FillRectangle(fill, 0, 0, Width * _level, Height);
    }
}
