using System.Drawing.Imaging;
using System.IO.Compression;
using System.Text.Json;
using System.Text.Json.Nodes;
using GalvaRa.AsrProductProtocol;
using GalvaRa.NativeUiaInterop;
using GalvaRa.Text;
using WinFormsKeyEventArgs = System.Windows.Forms.KeyEventArgs;
using WinFormsKeys = System.Windows.Forms.Keys;
using WinFormsTextBoxBase = System.Windows.Forms.TextBoxBase;
using Microsoft.Win32;
using System.Security.Principal;
using Velopack;
using Velopack.Sources;

namespace GalvaRa.Shell.Win;

internal partial class QualityReviewForm : Form
{
    /// <summary>One option on the Options page: the row, its read and its action, and how a switch change is described.</summary>
    private sealed partial record OptionRow
    {
    }

    /// <summary>One line on a settings page: the name of the setting, a sentence on what happens while it
    /// is on, and a label that states the state next to its action.</summary>
    internal sealed class SettingLine : System.Windows.Forms.Panel {
        private readonly DesktopAppearance _appearance;
        private (int Width, int Height)? _measured;

        internal Label Title { get; }
        internal Control Description { get; }
        internal Label Word { get; }
        internal Control? Action { get; }

        internal SettingLine(
            DesktopAppearance appearance,
            Label title, Control description, Control? action, Label word)
        {
            _appearance = appearance;
            Title = title;
            Description = description;
            Action = action;
            Word = word;
            // Double buffering and redraw on resize keep the top rule and the parts from
            // flickering or leaving stale lines when the width changes.
            DoubleBuffered = true;
            ResizeRedraw = true;
            Controls.Add(title);
            Controls.Add(description);
            // The word is checked for null although the parameter is not nullable, so a null word
            // is left out of Controls.
            if (word is not null)
                Controls.Add(word);
            if (action is not null)
                Controls.Add(action);
        }

        private readonly List<Control> _below = new();

        /// <summary>Whether the line draws the rule that separates it from the line above it. The first
        /// visible line in its parent never draws one.</summary>
        internal bool Ruled { get; init; } = true;

        /// <summary>Puts a part under this line's description and keeps the rest in their place.
        /// The line's measure covers the part and is taken again once the part's text or visibility changes.</summary>
        internal void AddBelow(Control part)
        {
            _below.Add(part);
            Controls.Add(part);
            part.TextChanged += Changed;
            part.VisibleChanged += Changed;
            // Clearing the measure before the layout makes the new part count in the height.
            _measured = null;
            PerformLayout();
        }

        /// <summary>Measures the line again once the text or visibility of its title, description, word
        /// or action changes.</summary>
        internal void Watch()
        {
            // Action may be null, so the parts are filtered before the handlers are attached.
            foreach (var part in new Control?[] { Title, Description, Word, Action })
                if (part is not null)
                {
                    part.TextChanged += Changed;
                    part.VisibleChanged += Changed;
                }
        }

        private void Changed(object? sender, EventArgs e)
        {
            _measured = null;
            // The parent lays out again because this line's height may change, and a stacked
            // parent must move the lines after it.
            Parent?.PerformLayout(this, "Height");
            PerformLayout();
        }

        protected override void OnControlAdded(ControlEventArgs e)
        {
            base.OnControlAdded(e);
            // Any added control can change the height, so the kept measure no longer holds.
            _measured = null;
        }

        /// <summary>Lays the parts out at the current width and takes the measured height, unless the line
        /// fills its parent.</summary>
        protected override void OnLayout(LayoutEventArgs levent)
        {
            // The cache is dropped first, because the height taken here may differ from a measure
            // kept for another width.
            _measured = null;
            int lineHeight = Arrange(Width, apply: true);
            // A line docked to fill its parent gets its height from the parent, so setting it here
            // would fight that layout.
            if (Height != lineHeight && Dock != DockStyle.Fill)
                Height = lineHeight;
        }

        /// <summary>The height the line takes at the proposed width, or at its current width when the
        /// proposal is not a usable width; the measure is kept for the width it was taken at.</summary>
        public override Size GetPreferredSize(Size proposedSize)
        {
            // A proposal of 0 or 1, or an unbounded one near int.MaxValue, is not a width the
            // parts can wrap to, so the line's own width is used instead; for example a proposal
            // of int.MaxValue measures at the current Width.
            int width = proposedSize.Width > 1 && proposedSize.Width < int.MaxValue / 2
                ? proposedSize.Width : Width;
            // The cached measure is reused only for the same width; any other width measures again
            // without moving the parts.
            if (_measured?.Width != width)
                _measured = (width, Arrange(width, apply: false));
            return new Size(width, _measured.Value.Height);
        }

        /// <summary>Lays the line out for the given width and returns its height. GetPreferredSize asks
        /// for it too and must not move anything, so it measures with apply false.</summary>
        private int Arrange(int width, bool apply)
        {
            int left = Padding.Left;
            // The right edge stays at least one pixel past the left edge, so the widths below are
            // never negative.
            int right = Math.Max(left + 1, width - Padding.Right);
            int gap = LogicalToDeviceUnits(16);
            int reserved = LogicalToDeviceUnits(10);
            var action = Action is { Visible: true } a ? (a.AutoSize ? a.GetPreferredSize(Size.Empty) : a.Size) : Size.Empty;
            var word = Word is { Visible: true, Text.Length: > 0 } w ? w.GetPreferredSize(Size.Empty) : Size.Empty;
            // The word takes the reserved gap only when it has a width; with no word the action
            // alone sits at the right edge.
            int reservedRight = action.Width + (word.Width > 0 ? word.Width + reserved : 0);
            // The text column never gets narrower than the device-scaled value of
            // SearchWaitMilliseconds, even when the word and action leave less room, so a narrow
            // line overflows instead of squeezing the title to nothing.
            int contentWidth = Math.Max(LogicalToDeviceUnits(QualityReviewForm.SearchWaitMilliseconds), right - left - (reservedRight > 0 ? reservedRight + gap : 0));
            int top = Padding.Top;
            var titleSize = Title.GetPreferredSize(new Size(contentWidth, 0));
            if (apply)
                Title.SetBounds(left, top, contentWidth, titleSize.Height);
            top += titleSize.Height + Title.Margin.Bottom;
            int bodyBottom;
            if (Description.Visible && Description.Text.Length > 0)
            {
                var size = Description.GetPreferredSize(new Size(contentWidth, 0));
                if (apply)
                    Description.SetBounds(left, top, contentWidth, size.Height);
                top += size.Height;
            }
            else if (apply)
                Description.SetBounds(left, top, contentWidth, 0);
            bodyBottom = top;

            // The word and action are centred on the title and description only, not on the parts
            // added below.
            int center = Padding.Top + (bodyBottom - Padding.Top) / 2;
            if (apply)
            {
                if (Action is { Visible: true } ac)
                    ac.SetBounds(right - action.Width, center - action.Height / 2, action.Width, action.Height);
                if (Word is { } wd)
                    wd.SetBounds(right - action.Width - reserved - word.Width, center - word.Height / 2, word.Width, word.Height);
            }
            // The parts below start under whichever is taller, the text or the word and action, so
            // a tall action never overlaps them.
            top = Math.Max(bodyBottom, Padding.Top + Math.Max(action.Height, word.Height));

            foreach (var part in _below)
                if (part.Visible)
                {
                    top += part.Margin.Top;
                    // Parts docked Top or Fill span the full text width; the others keep their
                    // preferred or fixed width, capped at it.
                    bool dockFill = part.Dock is DockStyle.Top or DockStyle.Fill;
                    int partWidth = dockFill ? right - left
                        : Math.Min(right - left, part.AutoSize ? part.GetPreferredSize(Size.Empty).Width : part.Width);
                    int partHeight = (part.AutoSize || dockFill
                        ? part.GetPreferredSize(new Size(partWidth, 0)).Height
                        : part.Height);
                    if (apply)
                        part.SetBounds(left, top, partWidth, partHeight);
                    top += partHeight + part.Margin.Bottom;
                }

            return top + Padding.Bottom;
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            base.OnPaint(e);
            if (Parent is null || !Ruled)
                return;
            // Only the first visible child skips the rule, so hiding the top line moves its rule
            // away from the next line.
            var first = Parent.Controls.Cast<Control>().FirstOrDefault(c => c.Visible);
            if (ReferenceEquals(first, this))
                return;
            // The rule is drawn in the appearance's border colour along the top edge, separating
            // this line from the line above.
            using var pen = new Pen(_appearance.Border);
            e.Graphics.DrawLine(pen, 0, 0, Width, 0);
        }
    }

    /// <summary>One bar of the Voice Pulse chart: the words and dictations counted from First to Last.
    /// Current marks the bar of the present period.</summary>
    internal sealed record StatsBar(string Label, string Tip, int Words, int Dictations, bool Current, DateOnly First, DateOnly Last);

    /// <summary>One application's row on the Voice Pulse page: its dictation count, its word count and its kind.</summary>
    internal sealed record StatsApp(string Name, int Dictations, int Words, string Kind);

    /// <summary>One kind of text on the Voice Pulse page: the kind, examples of it, and the words and
    /// dictations filed under it.</summary>
    internal sealed record StatsKind(string Kind, string Examples, int Words, int Dictations);

    internal sealed partial record StatsSummary(StatsRange Range, string RangeText, int Dictations, int Words, double Seconds,
        int Written, int Clipboard, int Cancelled, int DayCount, IReadOnlyList<StatsBar> Bars,
        string BarsLabel, IReadOnlyList<StatsApp> Apps, IReadOnlyList<StatsKind> Kinds)
    {
        /// <summary>The typing speed, in words a minute, the Voice Pulse page compares dictation speed against.</summary>
        internal const int TypingWordsPerMinute = 40;
    }
}
