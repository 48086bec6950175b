/*
 * Reads, writes and compares the font of the text that follows a paragraph's glyph text in Word,
 * through late-bound COM calls. Each public method first calls Observe to build that range and
 * prove its boundary, acts on the range's Font, then calls RequireStable again, so a paragraph
 * that shifted meanwhile raises FormatException. Every COM read goes through WordRichFormat.Read
 * with a check delegate.
 */
using System;
using TypistCore;

namespace TypistWin.Native;

/// <summary>Word 段落终点字体的最小、带范围证明的读改证路径。</summary>
public static class WordRichTerminalFont
{
    private static Observed Observe(
        object document, object paragraph, string glyphText, bool finalCell, Action check)
    {
        dynamic doc = document;
        dynamic p = paragraph;
        dynamic whole = WordRichFormat.Read(check, () => p.Range);
        int paragraphStart = WordRichFormat.Read(check, () => (int)whole.Start);
        int end = WordRichFormat.Read(check, () => (int)whole.End);
        // checked turns an overflowing sum into OverflowException instead of wrapping; e.g.
        // paragraph start 100 and glyph text of length 5 give a mark range from 105 to the
        // paragraph end.
        int glyphEnd = checked(paragraphStart + glyphText.Length);
        dynamic mark = WordRichFormat.Read(check,
            () => doc.Range(glyphEnd, end));
        var proof = RichTerminalBoundary.Prove(paragraphStart, end, glyphEnd,
            WordRichFormat.Read(check, () => (int)mark.Start),
            WordRichFormat.Read(check, () => (int)mark.End),
            WordRichFormat.Read(check, () => (string)mark.Text), finalCell);
        var observed = new Observed(mark, proof);
        // Verifying at once makes a paragraph that changed during the initial reads fail before
        // any caller touches the range.
        RequireStable(paragraph, observed, check);
        return observed;
    }
    /// <summary>
    /// Rebuilds the proof from fresh paragraph bounds, the stored mark range, and the saved proof's
    /// Start and FinalCell, then throws unless it equals the saved proof; check runs once more
    /// after a match.
    /// </summary>
    private static void RequireStable(object paragraph, Observed observed, Action check)
    {
        dynamic p = paragraph;
        // The paragraph range is fetched anew, not reused, so edits that moved the paragraph are
        // seen.
        dynamic whole = WordRichFormat.Read(check, () => p.Range);
        dynamic mark = observed.Range;
        var proof = observed.Proof;
        var current = RichTerminalBoundary.Prove(
            WordRichFormat.Read(check, () => (int)whole.Start),
            WordRichFormat.Read(check, () => (int)whole.End),
            proof.Start,
            WordRichFormat.Read(check, () => (int)mark.Start),
            WordRichFormat.Read(check, () => (int)mark.End),
            WordRichFormat.Read(check, () => (string)mark.Text), proof.FinalCell);
        if (current != proof) {
            throw new FormatException(Loc.T("段落结束符的位置或内容无法可靠证明，请重新从 Word 复制。"));
        }
        check();
    }
    public static RichFont ReadSource(object document, object paragraph, string glyphText, bool finalCell,
        Action check, bool fontNamesAreAdvisory = false)
    {
        var observed = Observe(document, paragraph, glyphText, finalCell, check);
        dynamic mark = observed.Range;
        RichFont font = WordRichFormat.ReadFont(
            WordRichFormat.Read<object>(check, () => mark.Font), check, fontNamesAreAdvisory);
        // Proving again after the font read ties the font to the same proven range.
        RequireStable(paragraph, observed, check);
        // Size must be finite and within 1 to 1638, and the name non-blank; e.g. size 0, NaN, or
        // an empty name is rejected.
        if (!double.IsFinite(font.Size) || font.Size is < 1 or > 1638 ||
            string.IsNullOrWhiteSpace(font.Name)) {
            throw new FormatException(Loc.T("段落结束符的字体无法可靠读取，请重新从 Word 复制。"));
        }
        return font;
    }

    /// <summary>
    /// Each delegate built here calls proceed before and after the optional check, so proceed
    /// returning false surfaces as OperationCanceledException at any read.
    /// </summary>
    public static void Apply(object document, object paragraph,
        string glyphText, bool finalCell, RichFont font, Func<bool> proceed, Action check = null,
        Action beforeMutation = null)
    {
        var observed = Observe(document, paragraph, glyphText, finalCell, () => {
            if (!proceed()) {
                throw new OperationCanceledException();
            }
            check?.Invoke();
            if (!proceed()) {
                throw new OperationCanceledException();
            }
        });
        dynamic mark = observed.Range;
        WordRichFormat.ApplyFont(
            WordRichFormat.Read<object>(() => {
                if (!proceed()) {
                    throw new OperationCanceledException();
                }
                check?.Invoke();
                if (!proceed()) {
                    throw new OperationCanceledException();
                }
            }, () => mark.Font), font, () => {
                if (!proceed()) {
                    throw new OperationCanceledException();
                }
                check?.Invoke();
                if (!proceed()) {
                    throw new OperationCanceledException();
                }
                RequireStable(paragraph, observed, () => {
                    if (!proceed()) {
                        throw new OperationCanceledException();
                    }
                    check?.Invoke();
                    if (!proceed()) {
                        throw new OperationCanceledException();
                    }
                });
                if (!proceed()) {
                    throw new OperationCanceledException();
                }
                check?.Invoke();
                if (!proceed()) {
                    throw new OperationCanceledException();
                }
                return true;
            }, beforeMutation: beforeMutation);
        // A last proof after the write rejects a paragraph whose boundary changed while the font
        // was applied.
        RequireStable(paragraph, observed, () => {
            if (!proceed()) {
                throw new OperationCanceledException();
            }
            check?.Invoke();
            if (!proceed()) {
                throw new OperationCanceledException();
            }
        });
    }
    public static bool Matches(object document, object paragraph,
        string glyphText, bool finalCell, RichFont expected, Action check)
    {
        var observed = Observe(document, paragraph, glyphText, finalCell, check);
        dynamic mark = observed.Range;
        bool matches = WordRichFormat.MatchesEmptyParagraphFont(
            WordRichFormat.Read<object>(check, () => mark.Font), expected, () => {
                // The comparison's callback re-proves the range, and it is proven once more before
                // the result is returned.
                check();
                RequireStable(paragraph, observed, check);
            });
        RequireStable(paragraph, observed, check);
        return matches;
    }

    /// <summary>
    /// Keeps the COM range read in Observe with its proof so later checks reuse that same range
    /// object.
    /// </summary>
    private sealed record Observed(object Range, RichTerminalRangeProof Proof);
}
