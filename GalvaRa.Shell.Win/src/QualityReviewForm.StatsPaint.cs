/*
 * Paints a statistics panel and handles the home page's recent-dictation list, its hover state,
 * copying and term picking. OnPaint lays the panel out from top to bottom with a running y:
 * summary tiles, an explanatory line, an optional bar chart, a list of kinds with share bars, then
 * a table of programs. During each paint it refills _barRects and _kindRects with the bar and kind
 * row rectangles, so those lists only ever match the last painted layout. The home handlers share
 * _homeRecentHover, _pickedWord and _displayedRecentId with the rest of the form.
 */
using System.Drawing.Drawing2D;
using System.Globalization;
using GalvaRa.Core;

namespace GalvaRa.Shell.Win;

internal partial class QualityReviewForm : Form
{
    internal sealed partial class StatsView : Control
    {
        /// <summary>
        /// Paints nothing beyond the background when there is no summary or it has no dictations,
        /// and both rectangle lists stay empty in that case.
        /// </summary>
        protected override void OnPaint(PaintEventArgs e)
        {
            const TextFormatFlags Fit = TextFormatFlags.NoPadding | TextFormatFlags.SingleLine;
            const TextFormatFlags Line = Fit | TextFormatFlags.EndEllipsis | TextFormatFlags.NoPrefix;
            var graphics = e.Graphics;
            // The parent's colour is used when there is one, so the control blends into its
            // container; otherwise the canvas colour is used.
            graphics.Clear(Parent?.BackColor ?? _appearance.Canvas);
            // Cleared before the early return so stale rectangles from an earlier, fuller paint
            // never outlive it.
            _barRects.Clear();
            _kindRects.Clear();
            var summary = _summary;
            if (summary is null || summary.Dictations <= 0) return;
            graphics.SmoothingMode = SmoothingMode.AntiAlias;
            var y = 0;
            var gap = S(12);
            var previous = summary.Previous;

            var tiles = Tiles(summary);
            // The tiles share the width minus one gap between each pair; integer division can
            // leave a few pixels unused at the right edge.
            var tileWidth = (Width - gap * (tiles.Length - 1)) / tiles.Length;
            var tileHeight = S(TileHeight);
            for (var index = 0; index < tiles.Length; index++)
            {
                var (caption, value, unit, tray, away, detail, featured) = tiles[index];
                // The longer tray text is kept only if it fits the tile's inner width; otherwise
                // the shorter away text is drawn.
                var awayText = TextRenderer.MeasureText(graphics, tray, _small, Size.Empty, Fit).Width <= tileWidth - S(24) ? tray : away;
                // When the value overflows even in the small value font, ShortValue supplies a
                // shorter text for this tile index.
                if (TextRenderer.MeasureText(graphics, value, _valueSmall, Size.Empty, Fit).Width
                    > tileWidth - S(28)) value = ShortValue(summary, index, value);
                // Only the featured tile can swap its caption for SavedShortLabel when the caption
                // is too wide.
                if (featured && TextRenderer.MeasureText(graphics, caption, _label, Size.Empty, Fit).Width > tileWidth - S(24))
                    caption = SavedShortLabel;
                var bounds = new RectangleF(index * (tileWidth + gap) + 0.5f, y + 0.5f,
                    tileWidth - 1, tileHeight - 1);
                using (var path = DesktopShapes.Rounded(bounds, S(12)))
                {
                    // Kart zeminleri piksele hizalanırsa dolgu ile çerçeve
                    // farklı karelere düşüp bir sınır sütunu kalıyordu.
                    graphics.PixelOffsetMode = PixelOffsetMode.Half;
                    using var background = new SolidBrush(featured ? _appearance.AccentSoft : _appearance.Surface);
                    graphics.FillPath(background, path);
                    using var pen = new Pen(featured ? _appearance.AccentSoft : _appearance.Border);
                    graphics.DrawPath(pen, path);
                    // Restored so the text and shapes drawn after the tile are not shifted by the
                    // half-pixel offset.
                    graphics.PixelOffsetMode = PixelOffsetMode.Default;
                }
                var left = (int)bounds.X + S(16);
                var captionColor = featured ? _appearance.CopperText : _appearance.Faint;
                TextRenderer.DrawText(graphics, caption, _label,
                    new Rectangle(left, y + S(14), tileWidth - S(24), S(16)), captionColor,
                    Line);
                var valueColor = featured ? _appearance.CopperText : _appearance.Ink;
                // The large value font is used unless the text would overflow; the small one is
                // then drawn S(4) lower in the rectangle below.
                var valueFont = TextRenderer.MeasureText(graphics, value, _value, Size.Empty, Fit).Width
                    > tileWidth - S(28) ? _valueSmall : _value;
                // Measured with the font actually chosen, so the unit text starts just after the
                // drawn value plus S(4).
                var valueSize = TextRenderer.MeasureText(graphics, value, valueFont, Size.Empty, Fit);
                TextRenderer.DrawText(graphics, value, valueFont,
                    new Rectangle(left, y + S(34) + (valueFont == _value ? 0 : S(4)), tileWidth - S(24), S(32)), valueColor,
                    Line);
                if (unit.Length > 0)
                    TextRenderer.DrawText(graphics, unit, _small,
                        new Rectangle(left + valueSize.Width + S(4), y + S(46), tileWidth, S(18)), _appearance.Muted,
                        Line);
                TextRenderer.DrawText(graphics, awayText, _small,
                        new Rectangle(left, y + S(70), tileWidth - S(24), S(18)),
                        featured ? _appearance.CopperText : _appearance.Muted,
                    Line);
                if (detail is not null)
                    TextRenderer.DrawText(graphics, detail, _small,
                        new Rectangle(left, y + S(88), tileWidth - S(24), S(18)),
                        featured ? _appearance.CopperText : _appearance.Faint,
                        Line);
            }

            y += tileHeight + gap;
            // The previous-period comparison is prefixed only when a previous summary exists with
            // dictations; the fixed sentence defines saved time as typing the same words at 40
            // words per minute minus speaking time.
            var claim = (previous is not null && previous.Dictations > 0
                ? "↑ ↓ " + summary.PreviousText + ". " : "")
                + "Kazandığın zaman: aynı kelimeleri klavyede dakikada 40 kelimeyle yazma süresi, eksi konuşma süren.";
            TextRenderer.DrawText(graphics, claim, _small,
                new Rectangle(0, y, Width, S(18)), _appearance.Faint, Line);
            y += S(18) + S(26);

            if (summary.Bars.Count > 0)
            {
                Section(graphics, summary.BarsLabel, y);
                y += S(28);
                var plotTop = y;
                var plotHeight = S(SearchingNoteMilliseconds);
                var axisHeight = S(22);
                // Clamped to at least 1 so an all-zero chart does not divide by zero; a bar's
                // height is its words over this maximum, so with a maximum of 200 a 50-word bar
                // gets a quarter of the plot height.
                var maximum = Math.Max(1, summary.Bars.Max(b => b.Words));

                var columnWidth = (float)Width / summary.Bars.Count;
                var barWidth = Math.Min(S(44), columnWidth * 0.62f);
                // Sixteen bars or fewer get every label, up to 31 every second one, more every
                // fourth; with 30 bars, indexes 0, 2, 4… are labelled, plus the current bar.
                var labelEvery = summary.Bars.Count <= 16 ? 1 : summary.Bars.Count <= 31 ? 2 : 4;
                for (var index = 0; index < summary.Bars.Count; index++)
                {
                    var bar = summary.Bars[index];
                    var height = (plotHeight - axisHeight - S(6)) * bar.Words / (float)maximum;
                    var left = index * columnWidth + (columnWidth - barWidth) / 2;
                    // The current bar uses the accent colour and turns copper when hovered; other
                    // bars use BarInk and turn muted when hovered.
                    using (var brush = new SolidBrush(bar.Current
                        ? (index == _hoverBar ? _appearance.CopperText : _appearance.Accent)
                        : (index == _hoverBar ? _appearance.Muted : _appearance.BarInk)))
                    {
                        // Bars under half a pixel tall are skipped, but their hit rectangle below
                        // is still recorded.
                        if (height > 0.5f)
                            graphics.FillRectangle(brush, left, plotTop + plotHeight - axisHeight - height, barWidth, height);
                        // Each rectangle spans the whole column above the axis, not just the
                        // filled bar, and one is added for every bar, so a position in _barRects
                        // matches the bar index.
                        _barRects.Add(new RectangleF(index * columnWidth, plotTop, columnWidth, plotHeight - axisHeight));
                        // The bar focus ring appears only while the control is focused, the bars
                        // zone is active and this is the focused bar.
                        if (Focused && _barsZone && index == _focusBar)
                            using (var path = DesktopShapes.Rounded(
                                RectangleF.Inflate(new RectangleF(index * columnWidth, plotTop, columnWidth,
                                    plotHeight - axisHeight), -1, -1), S(6)))
                            using (var pen = new Pen(_appearance.Focus, S(2)))
                                graphics.DrawPath(pen, path);
                        // The current bar's label is always drawn, even when it falls between the
                        // labelEvery steps.
                        if (index % labelEvery == 0 || bar.Current)
                            TextRenderer.DrawText(graphics, bar.Label, _mono,
                                new Rectangle((int)(index * columnWidth) - S(12), plotTop + plotHeight - axisHeight + S(4),
                                    (int)columnWidth + S(24), axisHeight),
                                bar.Current ? _appearance.CopperText : _appearance.Faint,
                                Fit | TextFormatFlags.HorizontalCenter);
                    }
                }
                y += plotHeight + S(28);
            }

            Section(graphics, "Nereye yazdın", y);
            y += S(32);

            // The kinds take 36% of the width; the program table starts S(36) to the right of that
            // column.
            var kindWidth = (int)(Width * 0.36f);
            var appLeft = kindWidth + S(36);
            // Clamped to at least 1 so the share and bar divisions never divide by zero.
            var grand = Math.Max(1, summary.Words);
            var kyim = y;
            for (var index = 0; index < summary.Kinds.Count; index++)
            {
                var kind = summary.Kinds[index];
                var active = kind.Kind == _kind;
                // The row reaches S(8) left of the control's edge and is S(64) tall; rows are
                // added to _kindRects in list order, so indexes match Kinds.
                var row = new Rectangle(-S(8), kyim - S(6), kindWidth + S(16), S(64));
                if (active || index == _hoverKind)
                    using (var path = DesktopShapes.Rounded(row, S(6)))
                    using (var brush = new SolidBrush(active ? _appearance.Soft : _appearance.Surface))
                        graphics.FillPath(brush, path);
                // Odak halkası yalnızca klavye odağındaki türü gösterir;
                // ▸ imi ise seçili türü işaretler.
                if (Focused && ShowFocusCues && !_barsZone && index == _focusKind)
                    using (var path = DesktopShapes.Rounded(RectangleF.Inflate(row, -1, -1), S(6)))
                    using (var pen = new Pen(_appearance.Focus, S(2)))
                        graphics.DrawPath(pen, path);
                _kindRects.Add(row);
                // Rounded to a whole percent with the sign before the number; for 37 of 120 words,
                // 30.83 becomes "%31". Invariant culture keeps the digits free of locale
                // formatting.
                var share = "%" + (Math.Round(kind.Words * 100.0 / grand)
                    .ToString(CultureInfo.InvariantCulture));
                TextRenderer.DrawText(graphics, kind.Kind + (active ? "  ▸" : ""), active ? _strong : _body,
                    new Rectangle(0, kyim, kindWidth - S(50), S(22)), _appearance.Ink,
                    Line);
                TextRenderer.DrawText(graphics, share, _mono,
                    new Rectangle(0, kyim + S(2), kindWidth, S(20)), _appearance.Muted,
                    Line | TextFormatFlags.Right);
                // The track swaps colours with the row highlight, so it stays visible on the
                // active row's Soft background.
                using (var brush = new SolidBrush(active ? _appearance.Surface : _appearance.Soft))
                    graphics.FillRectangle(brush, 0, kyim + S(28), kindWidth, S(6));
                using (var brush = new SolidBrush(_appearance.Accent))
                    graphics.FillRectangle(brush, 0, kyim + S(28), kindWidth * kind.Words / (float)grand, S(6));
                TextRenderer.DrawText(graphics, kind.Examples, _small,
                    new Rectangle(0, kyim + S(40), kindWidth, S(18)), _appearance.Faint,
                    Line);
                // Rows step by S(68) while their highlight rectangles are S(64) tall, leaving a
                // small gap between highlights.
                kyim += S(68);
            }

            var apps = ShownApps;
            var appY = y;
            // The first listed program's word count is the full-length reference for every program
            // bar, clamped to at least 1.
            var topWords = Math.Max(1, apps.Count > 0 ? apps[0].Words : 1);
            // Columns run left to right: badge and name across barSpan, then the dictation count,
            // the word count, and the bar track from scroll to the right edge; barSpan has a lower
            // bound so the name column keeps some width on narrow controls.
            var barSpan = Math.Max(S(SearchWaitMilliseconds), Width - appLeft - S(270));
            var dikteteX = appLeft + S(34) + barSpan;
            var wordX = dikteteX + S(70);
            var scroll = wordX + S(80);
            // When a kind filter is active, the header names it in copper.
            TextRenderer.DrawText(graphics, _kind is null ? "Program" : "Program · " + _kind, _small,
                new Rectangle(appLeft, appY, barSpan + S(30), S(18)),
                _kind is null ? _appearance.Faint : _appearance.CopperText,
                Line);
            TextRenderer.DrawText(graphics, "Dikte", _small,
                new Rectangle(dikteteX, appY, S(60), S(18)), _appearance.Faint,
                Line | TextFormatFlags.Right);
            TextRenderer.DrawText(graphics, "Kelime", _small,
                new Rectangle(wordX, appY, S(70), S(18)), _appearance.Faint,
                Line | TextFormatFlags.Right);
            appY += S(26);
            // At most ShownAppRows programs are drawn; MoreApps returns null when nothing is left
            // over, and otherwise its text is drawn below the rows.
            foreach (var app in apps.Take(ShownAppRows))
            {
                var badge = new RectangleF(appLeft + 0.5f, appY + S(4) + 0.5f, S(22), S(22));
                using (var path = DesktopShapes.Rounded(badge, S(8)))
                using (var background = new SolidBrush(_appearance.Soft))
                {
                    graphics.FillPath(background, path);
                }
                // The initial is upper-cased with Turkish rules, so a lowercase dotted i becomes a
                // dotted capital İ.
                TextRenderer.DrawText(graphics, app.Name[..1].ToUpper(
                    CultureInfo.GetCultureInfo("tr-TR")), _mono,
                    Rectangle.Round(badge), _appearance.Muted,
                    Fit | TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter);
                TextRenderer.DrawText(graphics, app.Name, _strong,
                    new Rectangle(appLeft + S(34), appY + S(6), barSpan - S(8), S(22)),
                    _appearance.Ink, Line);
                TextRenderer.DrawText(graphics, StatsSummary.Number(app.Dictations), _mono,
                    new Rectangle(dikteteX, appY + S(8), S(60), S(20)), _appearance.Muted,
                    Line | TextFormatFlags.Right);
                TextRenderer.DrawText(graphics, StatsSummary.Number(app.Words), _mono,
                    new Rectangle(wordX, appY + S(8), S(70), S(20)), _appearance.Ink,
                    Line | TextFormatFlags.Right);
                // Clamped at zero so a narrow control does not produce a negative track width.
                var wide = Math.Max(0, Width - scroll - S(4));
                using (var brush = new SolidBrush(_appearance.Soft))
                    graphics.FillRectangle(brush, scroll, appY + S(14), wide, S(6));
                // Only the first listed program's bar is drawn in the accent colour.
                using (var brush = new SolidBrush(ReferenceEquals(app, apps[0])
                    ? _appearance.Accent : _appearance.BarInk))
                    graphics.FillRectangle(brush, scroll, appY + S(14), wide * app.Words / (float)topWords, S(6));
                appY += S(36);
            }
            var more = MoreApps(apps);
            if (more is not null)
            {
                TextRenderer.DrawText(graphics, more, _small,
                    new Rectangle(appLeft + S(34), appY + S(4), Width - appLeft - S(34), S(18)),
                    _appearance.Faint, Line);
                appY += S(26);
            }

            // The hint appears only while a kind filter is active, and it adds a note on terminal
            // tabs when a program named "Terminal" is listed.
            if (_kind is not null)
            {
                var box = apps.Any(app => app.Name == "Terminal")
                    ? "Terminal: Claude Code dışındaki terminal sekmeleri (Codex CLI, PowerShell…). Bütün programlar için türe yeniden tıkla."
                    : "Bütün programlar için türe yeniden tıkla.";
                TextRenderer.DrawText(graphics, box, _small,
                    new Rectangle(appLeft, appY + S(6), Width - appLeft, S(18)), _appearance.Faint,
                    Line);
            }
        }

        /// <summary>
        /// Draws the title, then a rule from S(12) past its measured width to the right edge at
        /// mid-title height.
        /// </summary>
        private void Section(Graphics graphics, string title, int headY)
        {
            var width = TextRenderer.MeasureText(graphics, title, _label, Size.Empty,
                TextFormatFlags.NoPadding | TextFormatFlags.SingleLine).Width;
            TextRenderer.DrawText(graphics, title, _label, new Point(0, headY), _appearance.Faint,
                TextFormatFlags.NoPadding | TextFormatFlags.NoPrefix);
            using var pen = new Pen(_appearance.Border);
            graphics.DrawLine(pen, width + S(12), headY + S(8), Width, headY + S(8));
        }

        /// <summary>
        /// Forwards to StatsSummary.Change with the same arguments.
        /// </summary>
        internal static string? Change(double now, double? then) => StatsSummary.Change(now, then);
    }

    private Task<string> RetryHomeAsr() => _desktopActions.RetryAsr();

    private void ToggleTipWhy(object? sender, EventArgs e) => _tipWhy.Visible = !_tipWhy.Visible;

    private void FitLastText(object? sender, EventArgs e) => FitTextScroll(_lastText);

    /// <summary>
    /// Does nothing unless a recent entry's id is currently displayed.
    /// </summary>
    private void CopyDisplayedRecent(object? sender, EventArgs e)
    {
        if (_displayedRecentId is Guid id)
            CopyRecentEntry(id);
    }

    private void CorrectFromHome(object? sender, EventArgs e) => RequestDesktopCorrection();

    /// <summary>
    /// Stores the selection at mouse time; AddPickedTerm prefers this stored word.
    /// </summary>
    private void PickLastWord(object? sender, MouseEventArgs e) => _pickedWord = _lastText.SelectedText;

    /// <summary>
    /// Falls back to the current selection when no word was stored, then clears the stored word so
    /// a later add does not reuse it.
    /// </summary>
    private void AddPickedTerm(object? sender, EventArgs e)
    {
        AddTermFrom(_pickedWord ?? _lastText.SelectedText);
        _pickedWord = null;
    }

    /// <summary>
    /// The minimum height is the card and frame padding, room for three lines of the last text, and
    /// each other visible control's height and margins; the frame's own height is left out and
    /// replaced by that three-line allowance.
    /// </summary>
    private void FitHomeCard(DesktopCard card, Panel frame)
    {
        var height = card.Padding.Vertical + _lastText.Font.Height * 3 + frame.Padding.Vertical;
        foreach (Control control in card.Controls)
            if (control != frame && control.Visible)
                height += control.Height + control.Margin.Vertical;
        var minimum = new Size(0, height);
        // Assigned only when it changes, avoiding a layout pass on every call.
        if (card.MinimumSize != minimum)
            card.MinimumSize = minimum;
    }

    private void ShowRecentPage(object? sender, EventArgs e) => NavigateDesktop("recent");

    /// <summary>
    /// Owner-draws one home recent row: time on the left, text in the middle, and an optional tag
    /// on the right.
    /// </summary>
    private void DrawHomeRecentItem(DrawItemEventArgs e, Font timeFont)
    {
        const TextFormatFlags Row = TextFormatFlags.EndEllipsis | TextFormatFlags.NoPrefix
            | TextFormatFlags.SingleLine | TextFormatFlags.VerticalCenter;
        // Out-of-range indexes and items that are not RecentListItem are skipped without drawing.
        if (e.Index < 0 || e.Index >= _homeRecent.Items.Count
            || _homeRecent.Items[e.Index] is not RecentListItem item)
            return;
        var entry = item.Entry;
        var hover = e.Index == _homeRecentHover;
        // The canvas colour is painted first so a previous hover background is erased when the row
        // is redrawn.
        using (var canvas = new SolidBrush(_appearance.Canvas))
            e.Graphics.FillRectangle(canvas, e.Bounds);
        if (hover)
        {
            e.Graphics.SmoothingMode = SmoothingMode.AntiAlias;
            using var path = DesktopShapes.Rounded(new RectangleF(e.Bounds.X, e.Bounds.Y + 2,
                e.Bounds.Width - 1, e.Bounds.Height - 4), LogicalToDeviceUnits(8));
            using var brush = new SolidBrush(_appearance.Hover);
            e.Graphics.FillPath(brush, path);
        }
        var pad = LogicalToDeviceUnits(10);
        var timeWidth = LogicalToDeviceUnits(56);
        // Tag priority: the copied label for the entry just copied, the copy label on hover, then
        // the canceled label, otherwise nothing.
        var tag = entry.Id == _copiedId ? CopiedLabel : hover ? CopyLabel : entry.Canceled ? "vazgeçildi" : "";
        // The tag's measured width plus LogicalToDeviceUnits(14) is reserved; the text column
        // shrinks by that amount and ends in an ellipsis if it is too long.
        var tagWidth = tag.Length == 0 ? 0
            : TextRenderer.MeasureText(tag, _homeRecent.Font, Size.Empty, TextFormatFlags.NoPadding).Width
                + LogicalToDeviceUnits(14);
        TextRenderer.DrawText(e.Graphics, RecentDictationLabel.When(entry.CapturedAt, DateTimeOffset.Now, false),
            timeFont, new Rectangle(e.Bounds.X + pad, e.Bounds.Y, timeWidth, e.Bounds.Height),
            _appearance.Faint, Row);
        // Line endings are replaced by spaces so multi-line entries fit on one row.
        TextRenderer.DrawText(e.Graphics, entry.Text.ReplaceLineEndings(" "), _homeRecent.Font,
            Rectangle.FromLTRB(e.Bounds.X + pad + timeWidth, e.Bounds.Y, e.Bounds.Right - pad - tagWidth, e.Bounds.Bottom),
            entry.Canceled ? _appearance.Faint : _appearance.Ink, Row);
        if (tag.Length > 0)
            TextRenderer.DrawText(e.Graphics, tag, _homeRecent.Font,
                Rectangle.FromLTRB(e.Bounds.Right - pad - tagWidth, e.Bounds.Y, e.Bounds.Right - pad, e.Bounds.Bottom),
                tag == CopyLabel || tag == CopiedLabel ? _appearance.CopperText : _appearance.Faint,
                Row | TextFormatFlags.Right);
    }

    private void SetHomeRecentHover(int index)
    {
        // Returns early when the index has not changed, so mouse moves within the same row do not
        // repaint the list.
        if (index == _homeRecentHover) return;
        _homeRecentHover = index;
        _homeRecent.Cursor = index >= 0 ? Cursors.Hand : Cursors.Default;
        _homeRecent.Invalidate();
    }

    /// <summary>
    /// IndexFromPoint returns -1 over empty space, which clears the hover and restores the default
    /// cursor.
    /// </summary>
    private void TrackHomeRecentHover(object? sender, MouseEventArgs e) =>
        SetHomeRecentHover(_homeRecent.IndexFromPoint(e.Location));

    /// <summary>
    /// Leaving the list always resets the hover to -1.
    /// </summary>
    private void ClearHomeRecentHover(object? sender, EventArgs e) => SetHomeRecentHover(-1);
}
