using TypistCore;

namespace TypistWin.Native;

public sealed partial class WordRichTarget : IRichTypingTarget
{
    // Builds the empty skeleton once, before the first segment: one empty paragraph per body
    // paragraph from the anchor on, the new tables with their structure, presentation and the
    // table style the preflight mapped, and in every cell as many empty paragraphs as its
    // source has. A stopped preparation goes on at _nextBlock.
    private void Prepare(Func<bool> shouldProceed)
    {
        // Only a completed preparation is skipped. A stopped one runs again and resumes at
        // _nextBlock.
        if (_prepared) return;
        CheckDocument();
        // The flag is set only after validation succeeds, so a failed validation is retried on the
        // next call.
        if (!_compatibilityPreparationBegun)
        {
            ValidateCompatibilityStillCurrent(shouldProceed);
            _compatibilityPreparationBegun = true;
        }
        if (_existing)
        {
            // An existing target has a single table block at index 0. Table-wide formatting is
            // applied only when the whole table is targeted.
            var model = (RichTableBlock)_draft.Blocks[0];
            if (_wholeExisting) WordRichStructureFormat.ApplyTable(_tables[0], model, shouldProceed, BeforeMutation);
            PrepareCells(_tables[0], model, shouldProceed);
        }
        else
        {
            int cursor = _anchor;
            for (int block = 0; block < _draft.Blocks.Count; block++)
            {
                if (!shouldProceed()) throw new OperationCanceledException();
                if (_draft.Blocks[block] is RichTableBlock model)
                {
                    // Blocks below _nextBlock were built by an earlier stopped run. The loop only
                    // walks the cursor past them.
                    if (block >= _nextBlock) PrepareTable(block, cursor, model, shouldProceed);
                    object table = _tables[block];
                    cursor = (int)((dynamic)table).Range.End;
                }
                else
                {
                    // The last paragraph block uses the paragraph already at the cursor. Three
                    // paragraph blocks therefore insert two paragraphs.
                    if (block >= _nextBlock && block != _draft.Blocks.Count - 1) InsertParagraph(cursor, shouldProceed);
                    dynamic paragraph = Paragraph(Range(cursor, cursor + 1), 1);
                    cursor = (int)paragraph.Range.End;
                }
                // Math.Max keeps a resumed run from lowering the progress recorded earlier.
                _nextBlock = Math.Max(_nextBlock, block + 1);
            }
        }
        _expectedParagraphCount = (int)_doc.Paragraphs.Count;
        _prepared = true;
    }

    // A new empty paragraph at `at`, in the style of the paragraph there.
    private void InsertParagraph(int at, Func<bool> shouldProceed)
    {
        // The style is read before the insertion, so the new paragraph takes the style of the
        // paragraph that was at `at`.
        dynamic style = Range(at, at + 1).Style;
        dynamic range = Range(at, at);
        WordRichFormat.Mutate(shouldProceed, () => range.InsertParagraphAfter(), BeforeMutation);
        // The range is narrowed back to the single character at `at`, the inserted mark, before it
        // is styled.
        range.SetRange(at, at + 1);
        WordRichFormat.Mutate(shouldProceed, () => range.Style = style, BeforeMutation);
    }

    private void PrepareTable(int block, int cursor, RichTableBlock model, Func<bool> shouldProceed)
    {
        // Fails before any document change if the preflight did not supply a table style.
        WordCompatibilityStyle style = _normalTableStyle
            ?? throw new InvalidOperationException(Loc.T("目标格式尚未完成预检，请重新开始。"));
        // A table created by an earlier stopped run is reused, not added again.
        if (!_tables.ContainsKey(block))
        {
            dynamic tables = _doc.Tables;
            dynamic at = Range(cursor, cursor);
            object? created = null;
            WordRichFormat.Mutate(shouldProceed,
                () => created = tables.Add(at, model.Rows.Count, model.Rows[0].Count), BeforeMutation);
            _tables[block] = created ?? throw new InvalidOperationException(Loc.T("表格结构已改变。"));
        }
        object table = _tables[block];
        WordRichCompatibilityPreflight.ApplyNeutralTableStyle(table, style.NativeStyle, shouldProceed, BeforeMutation);
        WordRichStructureFormat.ApplyTable(table, model, shouldProceed, BeforeMutation);
        PrepareCells(table, model, shouldProceed);
    }

    private void PrepareCells(object table, RichTableBlock model, Func<bool> shouldProceed)
    {
        for (int row = 0; row < model.Rows.Count; row++)
            for (int column = 0; column < model.Rows[row].Count; column++)
            {
                RichCell source = model.Rows[row][column];
                // Word cells are 1-based. The offsets shift draft coordinates into the target
                // area.
                int r = row + _firstRow, c = column + _firstColumn;
                object cell = (object)((dynamic)table).Cell(r, c);
                if (_existing && !_wholeExisting)
                    WordRichStructureFormat.ApplyCellPresentation(cell, source, shouldProceed, BeforeMutation);
                // Paragraphs are inserted at the cell start until the count reaches the source.
                // Existing extra paragraphs are never removed.
                while ((int)((dynamic)cell).Range.Paragraphs.Count < source.Paragraphs.Count)
                {
                    int start = (int)((dynamic)cell).Range.Start;
                    dynamic at = Range(start, start);
                    WordRichFormat.Mutate(shouldProceed, () => at.InsertParagraphBefore(), BeforeMutation);
                }
            }
    }
}
