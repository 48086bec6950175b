/*
 * Reads a Word document back after rich typing and compares it with the draft, returning the text
 * seen in each paragraph with any formatting problems and source limitations. ReadResult checks
 * the document and structure at the start and end. Between those checks it walks each draft
 * paragraph, comparing list type, paragraph style, run fonts and terminal fonts. It then checks
 * each mapped table's shape, alignment, padding and per-cell formatting. Every native read
 * receives budget.Observe, and the budget is sized by ForParagraphs from the segment count and
 * shouldProceed. The nested preview selection site reads Word window, process and bridge state
 * through the same checked reads.
 */
using System.Diagnostics;
using TypistCore;

namespace TypistWin.Native;

public sealed partial class WordRichTarget : IRichTypingTarget {
	public RichReadback ReadResult(Func<bool>? shouldProceed) {
		var budget = new ReadOperationBudget(
			ReadOperationBudget.ForParagraphs(_draft.Segments.Count), shouldProceed);
		budget.Observe();
		CheckDocument(budget.Observe);
		budget.Observe();
		var actual = new List<string>();
		var problems = new List<string>();
		var limitations = new List<string>(_draft.SourceFormatLimitations);
		// Structure is required before paragraphs are located by index, and is required again
		// after the table pass.
		RequireStructure(budget.Observe);
		// Block starts are computed once and reused for every Paragraph lookup in the loop.
		var blockStarts = BlockStarts(budget.Observe);
		for (var paragraphIndex = 0; paragraphIndex < _draft.Segments.Count; paragraphIndex++) {
			object paragraph = Paragraph(paragraphIndex, budget.Observe, blockStarts);
			var range = WordRichFormat.Read<object>(budget.Observe, () => ((dynamic)paragraph).Range);
			var content = _draft.Segments[paragraphIndex].Content;
			var observedText = WordRichFormat.ParagraphText(range, budget.Observe);
			actual.Add(observedText);
			// An unproven terminal font adds a limitation rather than a problem, and EmptyFont is
			// assumed present here; the message chosen depends on whether its font names are
			// advisory.
			if (content.TerminalFontUnproven)
				limitations.Add(content.EmptyFont!.FontNamesAreAdvisory
					? Loc.T("部分段落结束符沿用了输入时的格式。")
					: Loc.T("部分段落结束符的字体来源未能完整证明，未作完整格式验证。"));
			dynamic list = WordRichFormat.Read<object>(budget.Observe, () => ((dynamic)paragraph).Range.ListFormat);
			// Any nonzero list type is reported, because a numbered or bulleted paragraph is not
			// expected here.
			if (WordRichFormat.Read<int>(budget.Observe, () => Convert.ToInt32(list.ListType)) != 0)
				problems.Add(Loc.F("{0}：出现了原文没有的编号或项目符号。", _draft.Location(paragraphIndex)));
			var style = WordRichFormat.ReadParagraphStyle(WordRichFormat.Read<object>(budget.Observe, () => ((dynamic)paragraph).Range.ParagraphFormat), budget.Observe);
			if (!WordRichFormat.SameParagraph(content.Style, style))
				problems.Add(Loc.F("{0}：段落格式有差异。", _draft.Location(paragraphIndex)));
			// Run and font checks run only when the text canonically matches, since otherwise
			// draft offsets would not line up with document text; a text mismatch still shows up
			// in actual.
			if (FinalContentComparator.CanonicallyEqual(observedText, content.Text)) {
				var position = WordRichFormat.Read<int>(budget.Observe, () => ((dynamic)paragraph).Range.Start);
				// An empty paragraph has no runs, so its font is read from a collapsed range at
				// the paragraph start.
				if (content.Text.Length == 0) {
					dynamic empty = WordRichFormat.Read<object>(budget.Observe, () => ((dynamic)_doc).Range(position, position));
					if (!WordRichFormat.MatchesEmptyParagraphFont(WordRichFormat.Read<object>(budget.Observe, () => empty.Font), content.EmptyFont!, budget.Observe))
						problems.Add(Loc.F("{0}：文字格式有差异。", _draft.Location(paragraphIndex)));
				}
				// Run coordinates are paragraph-relative: with position 120 and a run at start 3,
				// length 5, the range 123 to 128 is compared against observedText.Substring(3, 5).
				foreach (var run in RichRunCoordinates.Map(content, observedText)) {
					if (!WordRichFormat.MatchesRun(
						WordRichFormat.Read<object>(budget.Observe, () => ((dynamic)_doc).Range(position + run.Start, position + run.Start + run.Length)),
						run, observedText.Substring(run.Start, run.Length), budget.Observe))
						problems.Add(Loc.F("{0}：文字格式有差异。", _draft.Location(paragraphIndex)));
				}
				if (content.TerminalFont is { } terminalFont
					&& !WordRichTerminalFont.Matches(
						(object)_doc, paragraph, observedText, IsFinalCellParagraph(paragraphIndex), terminalFont,
						budget.Observe))
					problems.Add(Loc.F("{0}：段落结束符字体有差异。", _draft.Location(paragraphIndex)));
			}
		}
		foreach (var mapping in _tables) {
			budget.Observe();
			dynamic table = mapping.Value;
			var model = (RichTableBlock)_draft.Blocks[mapping.Key];
			dynamic rows = WordRichFormat.Read<object>(budget.Observe, () => table.Rows);
			dynamic columns = WordRichFormat.Read<object>(budget.Observe, () => table.Columns);
			dynamic tableRange = WordRichFormat.Read<object>(budget.Observe, () => table.Range);
			// A shape change throws instead of being reported: an existing table must keep its
			// recorded row count, column count and start, a new one must match the model, and
			// either must end where IsFinal holds.
			if (WordRichFormat.Read<int>(budget.Observe, () => rows.Count) != (_existing ? _existingRows : model.Rows.Count)
				|| WordRichFormat.Read<int>(budget.Observe, () => columns.Count) != (_existing ? _existingColumns : model.Rows[0].Count)
				|| !WordRichFormat.Read<bool>(budget.Observe, () => WordRichFormat.IsFinal((int)tableRange.End, budget.Observe))
				|| (_existing && WordRichFormat.Read<int>(budget.Observe, () => tableRange.Start) != _existingStart))
				throw new InvalidOperationException(Loc.T("表格结构已改变。"));
			// Alignment must match exactly, while indent and the four paddings may differ by less
			// than 0.1.
			bool padding = WordRichFormat.Read<int>(budget.Observe, () => Convert.ToInt32(table.Range.Rows.Alignment)) == model.Alignment
				&& Math.Abs(WordRichFormat.Read<double>(budget.Observe, () => Convert.ToDouble(table.Range.Rows.LeftIndent)) - model.LeftIndent) < .1
				&& Math.Abs(WordRichFormat.Read<double>(budget.Observe, () => Convert.ToDouble(table.TopPadding)) - model.TopPadding) < .1
				&& Math.Abs(WordRichFormat.Read<double>(budget.Observe, () => Convert.ToDouble(table.BottomPadding)) - model.BottomPadding) < .1
				&& Math.Abs(WordRichFormat.Read<double>(budget.Observe, () => Convert.ToDouble(table.LeftPadding)) - model.LeftPadding) < .1
				&& Math.Abs(WordRichFormat.Read<double>(budget.Observe, () => Convert.ToDouble(table.RightPadding)) - model.RightPadding) < .1;
			if (!padding)
				problems.Add(Loc.T("表格对齐或单元格内边距有差异。"));
			for (var row = 0; row < model.Rows.Count; row++)
				for (var column = 0; column < model.Rows[row].Count; column++) {
					// Model indices are shifted by _firstRow and _firstColumn to address the
					// matching native cell.
					dynamic cell = WordRichFormat.Read<object>(budget.Observe, () => table.Cell(row + _firstRow, column + _firstColumn));
					dynamic shading = WordRichFormat.Read<object>(budget.Observe, () => cell.Shading);
					dynamic borders = WordRichFormat.Read<object>(budget.Observe, () => cell.Borders);
					var modelCell = model.Rows[row][column];
					// Cell width allows a difference below 0.3, and shading and vertical alignment
					// must match exactly.
					bool matches = Math.Abs(WordRichFormat.Read<double>(budget.Observe, () => Convert.ToDouble(cell.Width)) - modelCell.Width) < .3
						&& WordRichFormat.Read<int>(budget.Observe, () => Convert.ToInt32(shading.BackgroundPatternColor)) == modelCell.Shading
						&& WordRichFormat.Read<int>(budget.Observe, () => Convert.ToInt32(cell.VerticalAlignment)) == modelCell.VerticalAlignment;
					for (var side = 0; side < 4; side++) {
						// Side 0 to 3 maps to Word border indexes -1 to -4 (top, left, bottom,
						// right), so modelCell.Borders uses that order.
						dynamic border = WordRichFormat.Read<object>(budget.Observe, () => borders[-1 - side]);
						var expected = modelCell.Borders[side];
						// Width and color are only compared when a border line is expected; a None
						// style needs only the style to match.
						matches &= WordRichFormat.Read<int>(budget.Observe, () => Convert.ToInt32(border.LineStyle)) == expected.Style
						&& (expected.Style == RichBorderStyle.None
							|| (WordRichFormat.Read<int>(budget.Observe, () => Convert.ToInt32(border.LineWidth)) == expected.Width
							&& WordRichFormat.Read<int>(budget.Observe, () => Convert.ToInt32(border.Color)) == expected.Color));
					}
					if (!matches)
						problems.Add(Loc.F("表格第 {0} 行、第 {1} 列：宽度、边框或底纹有差异。", row + 1, column + 1));
				}
		}
		RequireStructure(budget.Observe);
		if (_draft.HasAdvisoryFontNames)
			limitations.Add(Loc.T("字体名称可能与原文不同；文字、表格及其他支持的格式已单独核对。"));
		budget.Observe();
		CheckDocument(budget.Observe);
		budget.Observe();
		// Duplicates collapse, so several failing runs in one paragraph yield one message; the
		// limitation flag is true whenever any limitation was collected.
		var knownProblems = problems.Distinct().ToArray();
		var formatLimitations = limitations.Distinct().ToArray();
		return new RichReadback(actual, knownProblems) {
			FormatLimitations = formatLimitations, FormatLimitationsAreKnownSourceLimits = limitations.Count > 0
		};
	}
	// Absolute document offset of logical position `offset` within the
	// paragraph at `index`. Requires an attached native document.
	public int AbsoluteCursor(int index, int offset) {
		// Runs without a budget, passing null where ReadResult passes budget.Observe.
		CheckDocument(null);
		return (int)((dynamic)Paragraph(index, null, null)).Range.Start + offset;
	}

	/// <summary>
	/// Native Word preview-selection site.
	/// </summary>
	private sealed partial class PreviewSelectionSite : IWordOwnedPreviewSelectionSite {
		private readonly WordRichTarget owner;
		private readonly Action check;

		public PreviewSelectionSite(WordRichTarget owner, Action check)
			=> (this.owner, this.check) = (owner, check);

		/// <summary>
		/// Every read on this site goes through the check action supplied by the owner.
		/// </summary>
		private T Read<T>(Func<T> read) => WordRichFormat.Read(check, read);

		public WordPreviewSelectionState ReadState() {
			owner.CheckDocument(check);
			var native = Read<object>(() => ((dynamic)owner._word).ActiveDocument);
			var window = Read<object>(() => ((dynamic)owner._word).ActiveWindow);
			var document = Read<object>(() => ((dynamic)window).Document);
			long hwnd = Read(() => (int)((dynamic)window).Hwnd);
			// The process id comes from the window handle, and the checked conversions throw on
			// overflow instead of wrapping.
			var pid = checked((int)Read(() => WindowsInterop.GetWindowProcessId(checked((IntPtr)hwnd))));
			using var process = Read(() => Process.GetProcessById(pid));
			// Pairing the id with the UTC start time distinguishes a later process that reuses the
			// same id.
			var processStart = Read(() => process.StartTime.ToUniversalTime().Ticks);
			// Document id, selection bounds, revision tracking, protection and main-story state
			// come from the bridge rather than from Word directly.
			var baseline = owner._bridge.State(check);
			var saved = Read(() => (bool)((dynamic)owner._doc).Saved);
			return new WordPreviewSelectionState(
				native, window, document, hwnd, pid, processStart,
				baseline.DocumentId, baseline.SelectionStart, baseline.SelectionEnd,
				saved, baseline.TrackRevisions, baseline.Protected, baseline.InMainStory);
		}

		/// <summary>
		/// Returns a duplicate of the window's selection range, so later selection moves do not
		/// move the returned range.
		/// </summary>
		public object DuplicateSelection(object originalWindow) {
			var selection = Read<object>(() => ((dynamic)originalWindow).Selection);
			var range = Read<object>(() => ((dynamic)selection).Range);
			return Read<object>(() => ((dynamic)range).Duplicate);
		}
	}
}
