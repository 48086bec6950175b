/*
 * Validates where rich content is about to be typed in Word before any typing starts, and throws
 * InvalidOperationException with a localized message on the first mismatch. After checking the
 * bridge state, the constructor takes one of two paths. If Selection.Information[12] is true, the
 * draft is narrowed to a single table to fill an existing Word table, and each target cell's list
 * and inline formatting are checked. Partial overlays must also match layout, width and borders.
 * Otherwise the cursor must sit in an empty plain body paragraph. Both paths rebuild _draft with
 * the preflight limitations they collect.
 */
using System.IO.Compression;
using System.Xml.Linq;
using TypistCore;

namespace TypistWin.Native;

public sealed partial class WordRichTarget : IRichTypingTarget
{
    readonly List<object> _paragraphs = new();
    readonly Dictionary<int, object> _tables = new();
    readonly Dictionary<int, object> _bodyParagraphs = new();
    /// <summary>
    /// 1-based Word row and column of the overlay's top-left cell; they keep their default of 1 on
    /// the paragraph path.
    /// </summary>
    readonly int _firstRow = 1, _firstColumn = 1;
    readonly Dictionary<int, int> _blockStartCache = new();

    WordRichTarget(object word, nint hwnd, string documentId,
        RichDocumentDraft draft, int anchor, bool precheckOnly)
    { _precheckOnly = precheckOnly; _word = word; _doc = _word.ActiveDocument;
      _hwnd = hwnd; DocumentId = documentId; _draft = draft; _anchor = anchor;
      _bridge = new WordDocumentBridge(word, hwnd, documentId); CheckDocument();
      var state = _bridge.State();
      // The selection must be collapsed exactly at anchor in the main story, with revision
      // tracking off and no protection.
      if (state.SelectionStart != anchor || state.SelectionEnd != anchor || !state.InMainStory
          || state.TrackRevisions || state.Protected)
          throw new InvalidOperationException(Loc.T("请关闭修订，把光标放在表格外的空白正文段落中。"));
      if ((bool)_word.Selection.Information[12])
      {
          var blocks = draft.Blocks.OfType<RichTableBlock>().ToArray();
          // Exactly one table block is allowed, and paragraph blocks only when their text is
          // empty.
          if (blocks.Length != 1 || draft.Blocks.OfType<RichParagraphBlock>().Any(b => b.Paragraph.Text.Length > 0))
              throw new InvalidOperationException(Loc.T("填入已有表格时，请只复制一张表格；包含正文的内容请在表格外开始。"));
          var source = blocks[0];
          // Only the table is kept, so empty paragraph blocks are dropped while the source
          // limitations carry over.
          _draft = new RichDocumentDraft([source], draft.SourceFormatLimitations);
          // Each cell is flattened by joining its paragraph texts with newlines, e.g. paragraphs
          // "a" and "b" become "a\nb".
          var plain = new TableDraft(source.Rows.Select(row => row.Select(cell =>
              string.Join("\n", cell.Paragraphs.Select(p => p.Text)))));
          // In precheck mode this stays null.
          _existingValidator = precheckOnly ? null : new WordTableTarget(
              word, hwnd, documentId, plain, false, anchor);
          var table = _word.Selection.Tables[1];
          var firstCell = _word.Selection.Cells[1];
          _firstRow = firstCell.RowIndex; _firstColumn = firstCell.ColumnIndex;
          _existingRows = table.Rows.Count; _existingColumns = table.Columns.Count;
          _existingStart = table.Range.Start;
          // True only when the source starts at cell (1,1) and its row count and first-row column
          // count equal the table's, e.g. a 3x4 source at (1,1) in a 3x4 table.
          _wholeExisting = _firstRow == 1 && _firstColumn == 1
              && _existingRows == source.Rows.Count && _existingColumns == source.Rows[0].Count;
          _tables[0] = table; _existing = true;
          var limitations = new List<string>(_draft.SourceFormatLimitations);
          for (var r = 0; r < source.Rows.Count; r++)
              for (var c = 0; c < source.Rows[r].Count; c++)
              {
                  // Source cell (r,c) maps to table cell (_firstRow+r, _firstColumn+c).
                  var cellRange = table.Cell(_firstRow + r, _firstColumn + c).Range;
                  if (((int)cellRange.ListFormat.ListType) != 0)
                      throw new InvalidOperationException(Loc.T("目标空段落带有编号或项目符号，请选择普通空白段落。"));
                  var inlineXml = (string)cellRange.WordOpenXML;
                  limitations.AddRange(RichPresentationPreflight.AssessEmptyTarget(
                      inlineXml, (string)cellRange.Text, true));
                  // Only shd directly under pPr is rejected here, so shd elsewhere in the cell XML
                  // passes.
                  if (WordRichFormat.Body(inlineXml).Descendants().Any(e => e.Name.LocalName is
                      "pBdr" or "framePr" or "tabs" or "textDirection"
                      || (e.Name.LocalName == "shd" && e.Parent?.Name.LocalName == "pPr")))
                      throw new InvalidOperationException(Loc.T("目标空段落带有暂不支持的边框、底纹或制表格式，请选择普通空白段落。"));
              }
          // A partial overlay leaves cells outside the region untouched, so the table's layout
          // must already match the source.
          if (!_wholeExisting)
          {
              if (table.AllowAutoFit)
                  throw new InvalidOperationException(Loc.T("已有表格会随内容自动调整列宽，请先在 Word 中固定列宽，避免影响区域外单元格。"));
              if (!SameTableLayout(table, source))
                  throw new InvalidOperationException(Loc.T("已有表格的对齐或内边距与来源不同。为保护区域外内容，请使用格式一致的空表，或在正文中新建。"));
              for (var r = 0; r < source.Rows.Count; r++)
                  for (var c = 0; c < source.Rows[r].Count; c++)
                  {
                      var cell = table.Cell(_firstRow + r, _firstColumn + c);
                      var cellData = source.Rows[r][c];
                      // Widths may differ by less than 0.3, e.g. 72.0 against 72.25 passes.
                      var widthMatch = Math.Abs((double)cell.Width - cellData.Width) < .3;
                      for (var edge = 0; edge < 4; edge++)
                      {
                          var to = cell.Borders[-1 - edge];
                          var from = cellData.Borders[edge];
                          // For an edge with source style None, only the line style is compared,
                          // not width or color.
                          var styleOnlyMatch = (int)to.LineStyle == from.Style
                              && (from.Style == RichBorderStyle.None || ((int)to.LineWidth == from.Width
                                  && (int)to.Color == from.Color));
                          widthMatch &= styleOnlyMatch;
                      }
                      if (!widthMatch)
                          throw new InvalidOperationException(Loc.T("已有表格的列宽或边框与来源不同。为保护区域外单元格，请使用格式一致的空表，或在正文中新建。"));
                  }
          }
          // Limitations gathered from every cell replace the draft's list, and the return skips
          // the paragraph checks.
          _draft = new RichDocumentDraft(_draft.Blocks, limitations);
          return;
      }
      var paragraph = _word.Selection.Paragraphs[1];
      if (((int)paragraph.Range.ListFormat.ListType) != 0)
          throw new InvalidOperationException(Loc.T("目标空段落带有编号或项目符号，请选择普通空白段落。"));
      // The paragraph's text must be exactly the paragraph mark "\r" and must start at anchor.
      if ((string)paragraph.Range.Text != "\r" || (int)paragraph.Range.Start != anchor)
          throw new InvalidOperationException(Loc.T("请在新的 Word 文档或空白正文段落中开始，以免改变已有文字的格式。"));
      var inline = (string)paragraph.Range.WordOpenXML;
      var text = (string)paragraph.Range.Text;
      var paragraphLimitations = RichPresentationPreflight.AssessEmptyTarget(inline, text, false);
      // Unlike the table path, any shd element here is rejected.
      if (WordRichFormat.Body(inline).Descendants().Any(e => e.Name.LocalName is
          "pBdr" or "shd" or "framePr" or "tabs" or "textDirection"))
          throw new InvalidOperationException(Loc.T("目标空段落带有暂不支持的边框、底纹或制表格式，请选择普通空白段落。"));
      WordRichFormat.ReadFont(paragraph.Range.Font);
      // The empty-paragraph limitations are appended after the source's own.
      _draft = new RichDocumentDraft(_draft.Blocks,
          _draft.SourceFormatLimitations.Concat(paragraphLimitations).ToArray());
    }
}
