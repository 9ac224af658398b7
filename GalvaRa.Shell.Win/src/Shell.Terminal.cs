/*
 * Reads pasted text back through UI Automation from the focused control of a target window, so
 * that later edits to it can be seen, and works out which console shell process a terminal window
 * belongs to. Open checks the focused element and returns a TerminalLearningField over
 * NativeVisibleText wrapped in BoundedLearningText. Each Read finds the pasted text in the visible
 * ranges once, pins that region, and for terminals compares folded text against the context
 * captured on the first read. NativeRange adapts UIA text ranges. TerminalShellResolver picks one
 * shell from candidate process ids by caption, with one optional retry.
 */
using System;
using System.Buffers;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Text;
using GalvaRa.NativeUiaInterop;

namespace GalvaRa.Shell.Win;

/// <summary>Target-pinned UIA capability; all failures prove noncommittal.</summary>
sealed class TerminalLearningField(
	IVisibleLearningText source,
	string pasted,
	bool terminal = true
) : IPastedField
{
	/// <summary>
	/// Region text longer than this makes Read return null.
	/// </summary>
	internal const int MaximumLength = 8 * 1024;
	/// <summary>
	/// Set by the first Read that finds exactly one match and reused afterwards, so the search runs
	/// only once; Dispose clears it.
	/// </summary>
	ILearningRegion? _region;
	bool _disposed;
	/// <summary>
	/// Folded text before and after the pasted text on the first terminal read; later reads require
	/// both to be unchanged.
	/// </summary>
	string? _before;
	string? _after;

	/// <summary>
	/// Returns null when the result cannot be checked, an empty string when the pasted text is
	/// missing or appears more than once, and otherwise the current text of the pasted span.
	/// </summary>
	public string? Read()
	{
		if (_disposed)
		{
			return null;
		}

		if (_region is null)
		{
			List<ILearningRegion> matches = [];
			foreach (ILearningVisibleRange range in source.GetVisibleRanges())
			{
				matches.AddRange(range.Find(pasted));
				// Stops as soon as a second match appears, so a paste that occurs twice on screen
				// is never pinned.
				if (matches.Count > 1)
					return string.Empty;
			}

			if (matches.Count == 0)
				return string.Empty;
			_region = matches[0];
		}

		string? raw = _region.Read();
		if (raw is null || raw.Length > MaximumLength)
			// Deliberately unverifiable rather than a positive empty correction.
			return null;
		if (!terminal)
			return raw;
		// Terminal text is folded so line wrapping and box borders do not split the pasted text.
		string folded = Fold(raw);
		if (_before is null)
		{
			// First read: the pasted text must occur exactly once in the folded text; the second
			// search starts one character later, so overlapping repeats also count as duplicates.
			int occurrence = folded.IndexOf(pasted, StringComparison.Ordinal);
			if (occurrence < 0
				|| folded.IndexOf(pasted, occurrence + 1, StringComparison.Ordinal) >= 0
			)
				return null;
			_before = folded[..occurrence];
			_after = folded[(occurrence + pasted.Length)..];
			return pasted;
		}
		// Later reads: if either captured edge changed, the span can no longer be located and null
		// is returned.
		if (folded.Length < _before.Length + _after!.Length
			|| !folded.StartsWith(_before, StringComparison.Ordinal)
			|| !folded.EndsWith(_after, StringComparison.Ordinal)
		)
			return null;
		// For example, with _before "$ " and _after "" and folded text "$ hello world", the result
		// is "hello world".
		return folded[_before.Length..^_after.Length].Trim();
	}

	/// <summary>
	/// Drops carriage returns and box-drawing characters U+2500–U+257F, trims each line and joins
	/// the lines with no separator; "│ab │\r\n cd" becomes "abcd".
	/// </summary>
	internal static string Fold(string text) =>
		new StringBuilder()
			.Append(
				string.Concat(
						text.Replace("\r", "", StringComparison.Ordinal)
							.Split('\n')
							.Select(line =>
								new string(line.Where(c => c is < '\u2500' or > '\u257F').ToArray())
							)
							.Select(line => line.Trim())
					)
			)
			.ToString();

	/// <summary>
	/// Removes all whitespace and box-drawing characters, so "│ a b │" becomes "ab".
	/// </summary>
	internal static string Compact(string text) =>
		new string(
			text.Where(c => !char.IsWhiteSpace(c) && c is < '\u2500' or > '\u257F').ToArray()
		);

	/// <summary>
	/// After this, Read always returns null.
	/// </summary>
	public void Dispose()
	{
		_disposed = true;
		_region = null;
	}

	/// <summary>
	/// Returns null on refusal. refusal still holds NotField when a field is returned, so the
	/// return value, not refusal, shows success.
	/// </summary>
	internal static IPastedField? Open(
		IUIAutomation automation,
		IUIAutomationElement focused,
		ForegroundTarget target,
		string pasted,
		out PastedFieldOutcome refusal,
		bool terminal = true
	)
	{
		refusal = PastedFieldOutcome.NotField;
		if (
			pasted.Length > 4096
			|| focused.CurrentProcessId != (int)target.ProcessId
			|| focused.CurrentIsPassword != 0
			|| focused.CurrentIsEnabled == 0
			|| focused.GetCurrentPattern(UIA_PatternIds.UIA_TextPatternId)
				is not IUIAutomationTextPattern pattern
		)
			return null;
		// Terminals must offer TextPattern2 because CaretWithin relies on its caret range.
		if (terminal)
		{
			try
			{
				if (
					focused.GetCurrentPattern(UIA_PatternIds.UIA_TextPattern2Id)
					is not IUIAutomationTextPattern2
				)
				{
					refusal = PastedFieldOutcome.NoCaret;
					return null;
				}
			}
			catch (Exception ex) when (!AudioEndpointExceptionPolicy.IsCritical(ex))
			{
				refusal = PastedFieldOutcome.NoCaret;
				return null;
			}
		}
		return new TerminalLearningField(
			new BoundedLearningText(
				new NativeVisibleText(automation, focused, pattern, target, terminal)
			),
			pasted,
			terminal
		);
	}

	sealed class NativeVisibleText(
		IUIAutomation automation,
		IUIAutomationElement element,
		IUIAutomationTextPattern pattern,
		ForegroundTarget target,
		bool terminal
	) : ILearningVisibleProvider
	{
		/// <summary>
		/// The class selector ignores its argument and always reports console.
		/// </summary>
		readonly LearningConsoleSafety _safety = new(null, _ => LearningTargetClass.console);

		public PastedFieldOutcome? BeforeText() =>
			!CorrectionLearningPreference.Enabled
				? PastedFieldOutcome.Off
				: !terminal
					? null
					: _safety.Check(target);

		/// <summary>
		/// True when the caret range starts at or after the start of range and ends before its end;
		/// false when the caret is inactive, missing or unreadable.
		/// </summary>
		public bool CaretWithin(ILearningRawRange range)
		{
			if (!terminal)
				return true;
			try
			{
				if (
					element.GetCurrentPattern(UIA_PatternIds.UIA_TextPattern2Id)
					is not IUIAutomationTextPattern2 caretPattern
				)
					return false;
				IUIAutomationTextRange? caret = caretPattern.GetCaretRange(out int active);
				return active != 0
					&& caret is not null
					&& new NativeRange(caret) is ILearningRawRange caretRange
					&& caretRange.Compare(
						LearningEndpoint.Start,
						range,
						LearningEndpoint.Start
					)
						>= 0
					&& caretRange.Compare(LearningEndpoint.End, range, LearningEndpoint.End) < 0;
			}
			catch (Exception ex) when (!AudioEndpointExceptionPolicy.IsCritical(ex))
			{
				return false;
			}
		}

		/// <summary>
		/// Rechecks that the window's owning process still matches the target and the element, that
		/// the element is enabled and not a password field, and that it still has focus.
		/// </summary>
		public bool Current()
		{
			BackgroundWindows.Native.GetWindowThreadProcessId(target.WindowHandle, out uint owner);
			if (
				owner != target.ProcessId
				|| element.CurrentProcessId != (int)owner
				|| element.CurrentIsPassword != 0
				|| element.CurrentIsEnabled == 0
			)
				return false;
			IUIAutomationElement? focused = automation.GetFocusedElement();
			return focused is not null && automation.CompareElements(focused, element) != 0;
		}

		public IReadOnlyList<ILearningRawRange> Visible()
		{
			if (!Current())
				return [];
			IUIAutomationTextRangeArray? ranges = pattern.GetVisibleRanges();
			// Zero ranges or more than 32 count as nothing visible.
			if (ranges is null || ranges.Length <= 0 || ranges.Length > 32)
				return [];
			List<ILearningRawRange> values = [];
			for (int index = 0; index < ranges.Length; index++)
				values.Add(new NativeRange(ranges.GetElement(index)));
			return values;
		}

		sealed class NativeRange(IUIAutomationTextRange native) : ILearningRawRange
		{
			IUIAutomationTextRange Native => native;

			static TextPatternRangeEndpoint Endpoint(LearningEndpoint end) =>
				end == LearningEndpoint.Start
					? TextPatternRangeEndpoint.TextPatternRangeEndpoint_Start
					: TextPatternRangeEndpoint.TextPatternRangeEndpoint_End;

			public ILearningRawRange Clone() => new NativeRange(native.Clone());

			public ILearningRawRange? FindText(string text)
			{
				// Per the UIA signature, the zeros mean a forward search that respects case.
				IUIAutomationTextRange? match = native.FindText(text, 0, 0);
				return match is null ? null : new NativeRange(match);
			}

			/// <summary>
			/// other must also be a NativeRange, or the cast throws.
			/// </summary>
			public int Compare(
				LearningEndpoint end,
				ILearningRawRange other,
				LearningEndpoint otherEnd
			) =>
				native.CompareEndpoints(
					Endpoint(end),
					((NativeRange)other).Native,
					Endpoint(otherEnd)
				);

			public void Set(
				LearningEndpoint end,
				ILearningRawRange other,
				LearningEndpoint otherEnd
			) =>
				native.MoveEndpointByRange(
					Endpoint(end),
					((NativeRange)other).Native,
					Endpoint(otherEnd)
				);

			/// <summary>
			/// Any unit other than Character is moved by line.
			/// </summary>
			public void Move(LearningEndpoint end, LearningUnit unit, int count) =>
				native.MoveEndpointByUnit(
					Endpoint(end),
					unit == LearningUnit.Character
						? TextUnit.TextUnit_Character
						: TextUnit.TextUnit_Line,
					count
				);

			public void ExpandLine() =>
				native.ExpandToEnclosingUnit(TextUnit.TextUnit_Line);

			/// <summary>
			/// Null when the attribute value is not a single bool, such as a mixed value across the
			/// range.
			/// </summary>
			public bool? ReadOnly =>
				native.GetAttributeValue(UIA_PatternIds.UIA_IsReadOnlyAttributeId) as bool?;

			/// <summary>
			/// Flattened UIA rectangles, four doubles each: left, top, width, height.
			/// </summary>
			public double[]? Rectangles() =>
				native.GetBoundingRectangles() is Array values
					? [.. values.Cast<double>()]
					: null;

			public string GetText(int maximum) => native.GetText(maximum);
		}
	}
}

sealed record TerminalShellResolution(uint Shell, int Shells, string Match, string? Reason = null, int? NativeError = null)
{
	internal nint ConsoleWindow { get; init; }

	internal string? ShellVia { get; init; }

	internal int CandidateCount { get; init; }

	internal long ResolveMs { get; init; }
};

sealed record ConsoleFailure(string Reason, int? NativeError = null);

readonly record struct ConsoleCaption(string Caption, ConsoleFailure? Failure = null);

static class TerminalShellResolver
{
	/// <summary>
	/// Checks run in order: a zero shell id, then the first caption failure, then blank captions,
	/// then exact caption matches, then matches after OverlayTargetLine.Clean.
	/// </summary>
	internal static TerminalShellResolution Match(
		IReadOnlyList<(uint Shell, ConsoleCaption Caption)> tabs,
		string window
	)
	{
		int observed = tabs.Count;
		if (tabs.Any(tab => tab.Shell == 0))
			return new(
				0u,
				observed,
				"none",
				"client_unverified"
			);
		// With no failure, FirstOrDefault yields a default tuple whose Failure is null.
		ConsoleFailure? failure = tabs.FirstOrDefault(tab => tab.Caption.Failure is not null).Caption.Failure;
		if (failure is not null)
			return new(0, observed, "none", failure.Reason, failure.NativeError);
		if (string.IsNullOrWhiteSpace(window) || tabs.Any(tab => string.IsNullOrWhiteSpace(tab.Caption.Caption)))
			return new(0u, observed, "none", "caption_unread");
		(uint Shell, ConsoleCaption)[] exact =
		[
			.. tabs.Where(tab => string.Equals(tab.Caption.Caption, window, StringComparison.Ordinal))
		];
		// For example, tabs captioned "A" and "B" with window "B" resolve to the shell of "B"; two
		// tabs both captioned "B" are ambiguous.
		if (exact.Length > 1)
			return new(0u, observed, "two", "ambiguous");
		if (exact.Length == 1)
			return new(exact[0].Shell, observed, "exact");
		string cleaned = OverlayTargetLine.Clean(window);
		if (cleaned.Length == 0)
			return new(0u, observed, "none", "caption_unread");
		(uint Shell, ConsoleCaption Caption)[] cleanupMatches =
		[
			.. tabs.Where(tab => string.Equals(
				OverlayTargetLine.Clean(tab.Caption.Caption),
				cleaned,
				StringComparison.Ordinal
			))
		];
		return cleanupMatches.Length switch
		{
			1 => new(cleanupMatches[0].Shell, observed, "cleaned"),
			> 1 => new(0u, observed, "two", "ambiguous"),
			_ => new(0u, observed, "none", "no_match")
		};
	}

	/// <summary>One delayed, bounded retry for a shell that moved between the kernel query and caption read.</summary>
	internal static TerminalShellResolution Resolve(
		Func<IReadOnlyList<uint>> shellsOf,
		Func<uint, ConsoleCaption> read,
		Func<string> captionOf,
		Action? retry = null
	)
	{
		// A single nonzero shell is returned without reading any caption.
		TerminalShellResolution Attempt()
		{
			IReadOnlyList<uint> shells = shellsOf();
			if (shells.Count == 0)
				return new(0u, 0, "none", "no_shell");
			if (shells.All(shell => shell == 0))
				return new(0u, 0, "none", "no_shell");
			if (shells.Any(shell => shell == 0))
				return new(0u, shells.Count, "none", "client_unverified");
			if (shells.Count == 1)
				return new(shells[0], 1, "exact");
			string caption = captionOf();
			return Match(
				[.. shells.Select(shell => (shell, read(shell)))],
				caption
			);
		}

		TerminalShellResolution first = Attempt();
		// Only a failed, non-ambiguous first attempt is retried, once, after retry runs.
		if (first.Shell != 0 || first.Match == "two" || retry is null)
			return first;

		retry();
		TerminalShellResolution second = Attempt();
		// A successful second attempt is labeled "retry"; a failed one is returned unchanged.
		return second.Shell != 0 ? second with { Match = "retry" } : second;
	}
}
