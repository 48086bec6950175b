/*
 * Types a draft into a Word document one paragraph at a time through late-bound COM calls.
 * EnterSegment requires the target paragraph to be empty, applies the segment's paragraph style
 * and an initial font, places the caret at the paragraph start, and returns a reader for that
 * paragraph. FinishSegment, called once the paragraph is typed, reapplies per-run fonts, the
 * paragraph style and any terminal font. Each step polls shouldProceed and throws
 * OperationCanceledException when it returns false.
 */
using TypistCore;

namespace TypistWin.Native;

public sealed partial class WordRichTarget : IRichTypingTarget
{
    public IDocumentReader EnterSegment(int index, Func<bool> shouldProceed)
    {
        Prepare(shouldProceed); CheckDocument();
        dynamic para = Paragraph(index);
        dynamic r = para.Range;
        // Existing text is never overwritten: any content in the target paragraph stops the
        // segment before anything is changed.
        if (WordRichFormat.ParagraphText(r) != "") throw new InvalidOperationException(Loc.T("目标段落已有内容，已停止，未覆盖。"));
        if (!shouldProceed()) throw new OperationCanceledException();
        WordRichFormat.ApplyParagraphStyle(para.Range.ParagraphFormat,
            _draft.Segments[index].Content.Style, shouldProceed, BeforeMutation);
        var fontChoice = RichInitialTypingFont.Select(_draft.Segments[index].Content);
        dynamic font = para.Range.Font;
        WordRichFormat.ApplyFont(font, fontChoice.Font, shouldProceed,
            fontChoice.Evidence, fontChoice.SourceText, fontChoice.EmptyParagraph,
            para.Range, true, BeforeMutation);
        if (!shouldProceed()) throw new OperationCanceledException();
        int start = (int)para.Range.Start;
        dynamic selection = _word.Selection;
        WordRichFormat.Mutate(shouldProceed, () => selection.SetRange(start, start), BeforeSelection);
        if (!shouldProceed()) throw new OperationCanceledException();
        return new ParagraphReader(this, index);
    }

    public void FinishSegment(int index, Func<bool> shouldProceed)
    {
        CheckDocument();
        dynamic para = Paragraph(index);
        RichParagraph paragraph = _draft.Segments[index].Content;
        string text = WordRichFormat.ParagraphText(para.Range);
        // Run offsets are only valid against matching text, so a mismatch or a failed mapping
        // silently skips all run formatting.
        if (!FinalContentComparator.CanonicallyEqual(paragraph.Text, text)) return;
        IReadOnlyList<RichRunRange> ranges;
        try { ranges = RichRunCoordinates.Map(paragraph, text); }
        catch { return; }
        int start = (int)para.Range.Start;
        foreach (RichRunRange range in ranges)
        {
            if (!shouldProceed()) throw new OperationCanceledException();
            // Run offsets are paragraph-relative; a run at 3 with length 4 in a paragraph starting
            // at 100 covers document positions 103 to 107.
            dynamic font = _doc.Range(start + range.Start, start + range.Start + range.Length).Font;
            WordRichFormat.ApplyFont(font, range.Font, shouldProceed, range.AsciiFontEvidence,
                text.Substring(range.Start, range.Length), false,
                _doc.Range(start + range.Start, start + range.Start + range.Length), false, BeforeMutation);
        }
        if (!shouldProceed()) throw new OperationCanceledException();
        // The paragraph style is applied again after the run fonts.
        WordRichFormat.ApplyParagraphStyle(para.Range.ParagraphFormat, paragraph.Style, shouldProceed, BeforeMutation);
        if (paragraph.TerminalFont is { } terminal)
            WordRichTerminalFont.Apply((object)_doc, (object)para, text, IsFinalCellParagraph(index), terminal, shouldProceed,
                () =>
                {
                    if (!shouldProceed()) throw new OperationCanceledException();
                    // Between terminal-font steps, the document is rechecked, with cancellation
                    // polled before and during the check.
                    CheckDocument(() =>
                    {
                        if (!shouldProceed()) throw new OperationCanceledException();
                    });
                }, BeforeMutation);
    }

    private bool IsFinalCellParagraph(int index)
    {
        RichSegment segment = _draft.Segments[index];
        // Only table-cell segments qualify; a segment at paragraph index 2 of a three-paragraph
        // cell is the final one.
        if (!segment.InTable) return false;
        return segment.Paragraph == ((RichTableBlock)_draft.Blocks[segment.Block]).Rows[segment.Row][segment.Column]
            .Paragraphs.Count - 1;
    }

    /// <summary>
    /// This overload never cancels.
    /// </summary>
    public RichReadback ReadResult() => ReadResult(() => true);
}
