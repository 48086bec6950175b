/*
 * Lays a rich draft into a Word document ahead of typing, then checks that the host reports
 * exactly the requested structure and formatting, throwing through Unknown at the first mismatch.
 * Preview first produces one host paragraph per draft segment. It does this either inside cells of
 * an existing table or by inserting paragraph breaks and new tables at a moving cursor. It then
 * formats those paragraphs in segment order. The check callback runs between steps and proceed is
 * passed to every mutating helper, while RequireAppliedNewTableStyle serves both Preview and
 * RequireNewTablePresentation.
 */
using TypistCore;

namespace TypistWin.Native;

internal static partial class WordRichCompatibilityPreflight
{
    /// <summary>
    /// Returns the style resolved for the first new table, or null when the draft creates no table
    /// or targets an existing one. firstRow and firstColumn are one-based host coordinates of the
    /// top-left target cell, and wholeExisting picks table-wide formatting over per-cell
    /// presentation.
    /// </summary>
    private static WordCompatibilityStyle? Preview(
        object document, RichCompatibilityContext context, RichDocumentDraft draft, int firstRow, int firstColumn,
        bool wholeExisting, object? targetNormalStyle, Action check, Func<bool> proceed)
    {
        var scratch = document;
        var paragraphs = new List<object>();
        WordCompatibilityStyle? style = null;
        if (context.InExistingTable)
        {
            // In an existing table only the first block is used, and it must be a table block or
            // this cast fails.
            var model = (RichTableBlock)draft.Blocks[0];
            var table = ExistingTable(document, context.AnchorParagraphOrdinal, scratch);
            if (wholeExisting) WordRichStructureFormat.ApplyTable(table, model, proceed);
            for (var row = 0; row < model.Rows.Count; row++)
            for (var column = 0; column < model.Rows[row].Count; column++)
            {
                // Draft indices are zero-based and host cells are one-based offsets from the start
                // cell, so with firstRow 2 and firstColumn 3, draft cell [0][1] maps to host cell
                // (2, 4).
                var cell = WordRichHostOpening.Cell(table, firstRow + row, firstColumn + column, scratch);
                var source = model.Rows[row][column];
                if (!wholeExisting) WordRichStructureFormat.ApplyCellPresentation(cell, source, proceed);
                // The cell is prepared for the source paragraph count before host paragraphs 1 to
                // count are collected, keeping paragraphs in row, column, paragraph order to line
                // up with draft.Segments.
                EnsureParagraphs(cell, source.Paragraphs.Count);
                for (var index = 1; index <= source.Paragraphs.Count; index++)
                {
                    paragraphs.Add(WordRichHostOpening.Paragraph(cell, index, scratch));
                }
            }
            RequireTablePresentation(table, model, firstRow, firstColumn, check);
        }
        else
        {
            var cursor = WordRichHostPosition.Cursor(document, context.AnchorParagraphOrdinal, scratch);
            for (var block = 0; block < draft.Blocks.Count; block++)
            {
                check();
                if (draft.Blocks[block] is RichParagraphBlock)
                {
                    // A paragraph block inserts a carriage return at the cursor unless it is the
                    // draft's final block, which reuses the paragraph already at the cursor.
                    if (block != draft.Blocks.Count - 1)
                    {
                        var insert = WordRichHostInsertion.CollapsedRange(document, cursor, false, scratch);
                        WordRichFormat.Mutate(proceed, () => WordRichHostInsertion.Insert(insert, "\r"));
                    }
                    var paragraph = WordRichHostPosition.Paragraph(document, cursor, scratch);
                    paragraphs.Add(paragraph);
                    // Moving the cursor past this paragraph makes the next block land after it.
                    cursor = WordRichHostPosition.After(paragraph);
                    continue;
                }
                var model = draft.Blocks[block] as RichTableBlock;
                if (model is null) continue;
                var nativeTables = WordRichHostTables.Collection(scratch);
                var insertRange = WordRichHostInsertion.CollapsedRange(document, cursor, false, scratch);
                object? createdTable = null;
                // The column count is taken from the first model row. createdTable stays null if
                // Mutate does not run the insertion, and the next step turns that into an error.
                WordRichFormat.Mutate(proceed, () => createdTable = WordRichHostTable.Insert(nativeTables, insertRange, model.Rows.Count, model.Rows[0].Count));
                check();
                var table = createdTable ?? throw Unknown(280);
                var styles = WordRichHostStyles.Collection(scratch);
                var normal = WordRichHostStyles.Normal(styles);
                // The table is neutralised against the Normal style before its applied style is
                // resolved or compared.
                ApplyNeutralTableStyle(table, normal, proceed);
                // The first new table fixes the returned style, and every later table must report
                // the same local style name or Preview throws.
                if (style is null) style = ResolveAppliedNewTableStyle(document, table, targetNormalStyle ?? throw Unknown(283), context, draft, check);
                else if (WordRichHostStyles.StyleNameLocal(table) != style.NativeName) throw Unknown(284);
                RequireAppliedNewTableStyle(document, table, style.NativeName, check);
                WordRichStructureFormat.ApplyTable(table, model, proceed);
                for (var row = 0; row < model.Rows.Count; row++)
                for (var column = 0; column < model.Rows[row].Count; column++)
                {
                    var cell = WordRichHostTable.Cell(table, row + 1, column + 1);
                    var count = model.Rows[row][column].Paragraphs.Count;
                    EnsureParagraphs(cell, count);
                    for (var index = 1; index <= count; index++)
                    {
                        paragraphs.Add(WordRichHostTableCells.Paragraph(cell, index));
                    }
                }
                RequireTablePresentation(table, model, 1, 1, check);
                cursor = WordRichHostPosition.After(table);
            }
        }
        // Segments are matched to collected paragraphs by index, so the two counts must be equal.
        if (paragraphs.Count != draft.Segments.Count) throw Unknown(297);
        for (var index = 0; index < paragraphs.Count; index++)
        {
            check();
            var paragraph = paragraphs[index];
            var range = WordRichHostParagraphs.Range(paragraph);
            var source = draft.Segments[index].Content;
            // Each target paragraph must still be empty before any formatting is applied.
            if (WordRichFormat.ParagraphText(range, check) != "") throw Unknown(301);
            var paragraphFormat = WordRichHostParagraphs.Format(paragraph);
            WordRichFormat.ApplyParagraphStyle(paragraphFormat, source.Style, proceed);
            // The style is confirmed by reading it back, and both automatic spacing values must be
            // zero.
            if (!WordRichFormat.SameParagraph(source.Style, WordRichFormat.ReadParagraphStyle(paragraphFormat, check))
                || WordRichHostParagraphs.SpaceBeforeAuto(paragraphFormat) != 0
                || WordRichHostParagraphs.SpaceAfterAuto(paragraphFormat) != 0) throw Unknown(305);
            // The initial typing font is applied to the whole paragraph range and verified before
            // any run font.
            var initial = RichInitialTypingFont.Select(source);
            WordRichFormat.ApplyFont(WordRichHostParagraphs.Font(paragraph), initial.Font, proceed, initial.Evidence, initial.SourceText, initial.EmptyParagraph, range, true);
            if (!WordRichFormat.MatchesPreparationFont(range, initial.Font, initial.Evidence, initial.SourceText, initial.EmptyParagraph, check)) throw Unknown(308);
            var previousInitial = initial;
            foreach (var run in source.Runs)
            {
                check();
                // A run font is reapplied unless its names are advisory and it repeats the
                // previous choice exactly: a non-empty previous paragraph, an equal font, the same
                // evidence object and ordinal-equal text. The font is verified for every run
                // either way.
                if (!run.Font.FontNamesAreAdvisory || previousInitial.EmptyParagraph || !(run.Font == previousInitial.Font) || !ReferenceEquals(run.AsciiFontEvidence, previousInitial.Evidence) || !string.Equals(run.Text, previousInitial.SourceText, StringComparison.Ordinal))
                    WordRichFormat.ApplyFont(WordRichHostParagraphs.Font(paragraph), run.Font, proceed, run.AsciiFontEvidence, run.Text, false, range, true);
                if (!WordRichFormat.MatchesPreparationFont(range, run.Font, run.AsciiFontEvidence, run.Text, false, check)) throw Unknown(324);
                previousInitial = new RichInitialFontChoice(run.Font, run.AsciiFontEvidence, run.Text, false);
            }
            // The paragraph style is applied a second time after the run fonts have been set.
            WordRichFormat.ApplyParagraphStyle(paragraphFormat, source.Style, proceed);
            check();
            var terminalFont = source.TerminalFont;
            if (terminalFont is not null)
            {
                var segment = draft.Segments[index];
                // Segment.Paragraph is zero-based, so in a cell with three paragraphs the last has
                // index 2. A segment outside a table is never treated as last in its cell.
                var lastCellParagraph = segment.InTable
                    && segment.Paragraph == ((RichTableBlock)draft.Blocks[segment.Block]).Rows[segment.Row][segment.Column].Paragraphs.Count - 1;
                WordRichTerminalFont.Apply(document, paragraph, "", lastCellParagraph, terminalFont, proceed, check);
                if (!WordRichTerminalFont.Matches(document, paragraph, "", lastCellParagraph, terminalFont, check)) throw Unknown(333);
            }
        }
        check();
        return style;

        // Binds the shared scratch document and both callbacks, so each call supplies only the
        // cell and paragraph count.
        void EnsureParagraphs(object cell, int count) => EnsureCellParagraphs(scratch, cell, count, proceed, check);
    }

    /// <summary>
    /// Validates a newly created table. The host row count must equal the model rows, the column
    /// count must equal the first model row's width, and the rows must report a heading row. Only
    /// then are the style and cell presentation checked.
    /// </summary>
    internal static void RequireNewTablePresentation(object document, object value, RichTableBlock model, string expectedStyleName, Action check)
    {
        var rows = WordRichHostPresentation.Rows(value);
        var columns = WordRichHostPresentation.Columns(value);
        if (WordRichHostPresentation.RowCount(rows) != model.Rows.Count
            || WordRichHostPresentation.ColumnCount(columns) != model.Rows[0].Count
            || !WordRichHostPresentation.HeadingRow(rows)) throw Unknown(342);
        RequireAppliedNewTableStyle(document, value, expectedStyleName, check);
        RequireTablePresentation(value, model, 1, 1, check);
        check();
    }

    /// <summary>
    /// Accepts only a built-in style whose local name equals expectedStyleName, with heading rows,
    /// last row, first and last column, and row and column bands all off. The table style XML then
    /// goes to RichPresentationPreflight.Validate.
    /// </summary>
    private static void RequireAppliedNewTableStyle(object document, object value, string expectedStyleName, Action check)
    {
        var identity = ReadTableStyleIdentity(document, WordRichHostTables.Style(value), check);
        if (!identity.BuiltIn || identity.NameLocal != expectedStyleName
            || WordRichHostTables.HeadingRows(value) || WordRichHostTables.LastRow(value)
            || WordRichHostTables.FirstColumn(value) || WordRichHostTables.LastColumn(value)
            || WordRichHostTables.RowBands(value) || WordRichHostTables.ColumnBands(value)) throw Unknown(354);
        RichPresentationPreflight.Validate(WordRichHostStyles.TableXml(value));
        check();
    }
}
