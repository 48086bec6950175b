using TypistCore;

namespace TypistWin.Native;

internal static partial class WordRichCompatibilityPreflight
{
    private static WordCompatibilityStyle? Preview(
        object document, RichCompatibilityContext context, RichDocumentDraft draft, int firstRow, int firstColumn,
        bool wholeExisting, object? targetNormalStyle, Action check, Func<bool> proceed)
    {
        var scratch = document;
        var paragraphs = new List<object>();
        WordCompatibilityStyle? style = null;
        if (context.InExistingTable)
        {
            var model = (RichTableBlock)draft.Blocks[0];
            var table = Retain(new Func<object>(() => OpenHost(document, context.AnchorParagraphOrdinal, scratch)));
            if (wholeExisting) WordRichStructureFormat.ApplyTable(table, model, proceed);
            for (var row = 0; row < model.Rows.Count; row++)
            for (var column = 0; column < model.Rows[row].Count; column++)
            {
                var cell = Retain(new Func<object>(() => WordRichHostOpening.Cell(table, firstRow + row, firstColumn + column, scratch)));
                var source = model.Rows[row][column];
                if (!wholeExisting) WordRichStructureFormat.ApplyCellPresentation(cell, source, proceed);
                RetainCellRanges(cell, source.Paragraphs.Count);
                for (var index = 1; index <= source.Paragraphs.Count; index++)
                {
                    var p = index;
                    paragraphs.Add(Retain(new Func<object>(() => WordRichHostOpening.Paragraph(cell, p, scratch))));
                }
            }
            RequireTablePresentation(table, model, firstRow, firstColumn, check);
        }
        else
        {
            var cursor = Retain(new Func<int>(() => WordRichHostPosition.Cursor(document, context.AnchorParagraphOrdinal, scratch)));
            for (var block = 0; block < draft.Blocks.Count; block++)
            {
                check();
                if (draft.Blocks[block] is RichParagraphBlock)
                {
                    if (block != draft.Blocks.Count - 1)
                    {
                        var insert = Retain(new Func<object>(() => WordRichHostInsertion.Safe(document, cursor, false, scratch)));
                        WordRichFormat.Mutate(proceed, () => WordRichHostInsertion.Insert(insert, "\r"));
                    }
                    var paragraph = Retain(new Func<object>(() => WordRichHostPosition.Paragraph(document, cursor, scratch)));
                    paragraphs.Add(paragraph);
                    cursor = Retain(new Func<int>(() => WordRichHostPosition.After(paragraph)));
                    continue;
                }
                var model = draft.Blocks[block] as RichTableBlock;
                if (model is null) continue;
                var nativeTables = Retain(new Func<object>(() => WordRichHostTables.Collection(scratch)));
                var insertRange = Retain(new Func<object>(() => WordRichHostInsertion.Safe(document, cursor, false, scratch)));
                object? createdTable = null;
                WordRichFormat.Mutate(proceed, () => createdTable = WordRichHostTable.Insert(nativeTables, insertRange, model.Rows.Count, model.Rows[0].Count));
                check();
                var table = createdTable ?? throw Unknown(280);
                var styles = Retain(new Func<object>(() => WordRichHostStyles.Collection(scratch)));
                var normal = Retain(new Func<object>(() => WordRichHostStyles.Normal(styles)));
                ApplyNeutralTableStyle(table, normal, proceed);
                if (style is null) style = ResolveAppliedNewTableStyle(document, table, targetNormalStyle ?? throw Unknown(283), context, draft, check);
                else if (Retain(new Func<string>(() => WordRichHostStyles.NamedLocal(table))) != style.NativeName) throw Unknown(284);
                RequireAppliedNewTableStyle(document, table, style.NativeName, check);
                WordRichStructureFormat.ApplyTable(table, model, proceed);
                for (var row = 0; row < model.Rows.Count; row++)
                for (var column = 0; column < model.Rows[row].Count; column++)
                {
                    var cell = Retain(new Func<object>(() => WordRichHostTable.Cell(table, row + 1, column + 1)));
                    var count = model.Rows[row][column].Paragraphs.Count;
                    RetainCellRanges(cell, count);
                    for (var index = 1; index <= count; index++)
                    {
                        var p = index;
                        paragraphs.Add(Retain(new Func<object>(() => WordRichHostTableCells.Paragraph(cell, p))));
                    }
                }
                RequireTablePresentation(table, model, 1, 1, check);
                cursor = Retain(new Func<int>(() => WordRichHostPosition.After(table)));
            }
        }
        if (paragraphs.Count != draft.Segments.Count) throw Unknown(297);
        for (var index = 0; index < paragraphs.Count; index++)
        {
            check();
            var paragraph = paragraphs[index];
            var range = Retain(new Func<object>(() => WordRichHostParagraphs.Range(paragraph)));
            var source = draft.Segments[index].Content;
            if (WordRichFormat.ParagraphText(range, check) != "") throw Unknown(301);
            var paragraphFormat = Retain(new Func<object>(() => WordRichHostParagraphs.Format(paragraph)));
            WordRichFormat.ApplyParagraphStyle(paragraphFormat, source.Style, proceed);
            if (!WordRichFormat.SameParagraph(source.Style, WordRichFormat.ReadParagraphStyle(paragraphFormat, check))
                || Retain(new Func<int>(() => WordRichHostParagraphs.SpaceBefore(paragraphFormat))) != 0
                || Retain(new Func<int>(() => WordRichHostParagraphs.SpaceAfter(paragraphFormat))) != 0) throw Unknown(305);
            var initial = RichInitialTypingFont.Select(source);
            WordRichFormat.ApplyFont(Retain(new Func<object?>(() => WordRichHostParagraphs.Font(paragraph))), initial.Font, proceed, initial.Evidence, initial.SourceText, initial.EmptyParagraph, range, true);
            if (!WordRichFormat.MatchesPreparationFont(range, initial.Font, initial.Evidence, initial.SourceText, initial.EmptyParagraph, check)) throw Unknown(308);
            var previousInitial = initial;
            foreach (var run in source.Runs)
            {
                check();
                if (!run.Font.FontNamesAreAdvisory || previousInitial.EmptyParagraph || !(run.Font == previousInitial.Font) || !ReferenceEquals(run.AsciiFontEvidence, previousInitial.Evidence) || !string.Equals(run.Text, previousInitial.SourceText, StringComparison.Ordinal))
                    WordRichFormat.ApplyFont(Retain(new Func<object?>(() => WordRichHostParagraphs.Font(paragraph))), run.Font, proceed, run.AsciiFontEvidence, run.Text, false, range, true);
                if (!WordRichFormat.MatchesPreparationFont(range, run.Font, run.AsciiFontEvidence, run.Text, false, check)) throw Unknown(324);
                previousInitial = new RichInitialFontChoice(run.Font, run.AsciiFontEvidence, run.Text, false);
            }
            WordRichFormat.ApplyParagraphStyle(paragraphFormat, source.Style, proceed);
            check();
            var terminalFont = source.TerminalFont;
            if (terminalFont is not null)
            {
                var segment = draft.Segments[index];
                var lastCellParagraph = segment.InTable
                    && segment.Paragraph == ((RichTableBlock)draft.Blocks[segment.Block]).Rows[segment.Row][segment.Column].Paragraphs.Count - 1;
                WordRichTerminalFont.Apply(document, paragraph, "", lastCellParagraph, terminalFont, proceed, check);
                if (!WordRichTerminalFont.Matches(document, paragraph, "", lastCellParagraph, terminalFont, check)) throw Unknown(333);
            }
        }
        check();
        return style;

        void RetainCellRanges(object cell, int count) => RequireCellProofDominance(scratch, cell, count, proceed, check);
    }

    internal static void RequireNewTablePresentation(object document, object value, RichTableBlock model, string expectedStyleName, Action check)
    {
        var rows = Retain(new Func<object>(() => WordRichHostPresentation.Rows(value)));
        var columns = Retain(new Func<object>(() => WordRichHostPresentation.Columns(value)));
        if (Retain(new Func<int>(() => WordRichHostPresentation.RowCount(rows))) != model.Rows.Count
            || Retain(new Func<int>(() => WordRichHostPresentation.ColumnCount(columns))) != model.Rows[0].Count
            || !Retain(new Func<bool>(() => WordRichHostPresentation.HeadingRow(rows)))) throw Unknown(342);
        RequireAppliedNewTableStyle(document, value, expectedStyleName, check);
        RequireTablePresentation(value, model, 1, 1, check);
        check();
    }

    private static void RequireAppliedNewTableStyle(object document, object value, string expectedStyleName, Action check)
    {
        var identity = ReadTableStyleIdentity(document, Retain(new Func<object>(() => WordRichHostTables.Style(value))), check);
        if (!identity.BuiltIn || identity.NameLocal != expectedStyleName
            || Retain(new Func<bool>(() => WordRichHostTables.FirstRow(value))) || Retain(new Func<bool>(() => WordRichHostTables.LastRow(value)))
            || Retain(new Func<bool>(() => WordRichHostTables.FirstColumn(value))) || Retain(new Func<bool>(() => WordRichHostTables.LastColumn(value)))
            || Retain(new Func<bool>(() => WordRichHostTables.Banding(value))) || Retain(new Func<bool>(() => WordRichHostTables.ColumnBanding(value)))) throw Unknown(354);
        RichPresentationPreflight.Validate(Retain(new Func<string>(() => WordRichHostStyles.LatentId(value))));
        check();
    }
}
