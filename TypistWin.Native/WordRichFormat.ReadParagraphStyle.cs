/*
 * Copies paragraph formatting from a late-bound object into a RichParagraphStyle, reading each
 * property through Read with the optional check callback.
 */
using System;
using TypistCore;

namespace TypistWin.Native;

public static partial class WordRichFormat
{
    public static RichParagraphStyle ReadParagraphStyle(dynamic obj, Action? check = null)
    {
        // Arguments follow constructor order; the three keep and page-break flags become true only
        // when the read value equals -1, so any other value yields false.
        return new RichParagraphStyle(
            Read(check, () => (int)obj.Alignment),
            Read(check, () => (double)obj.SpaceBefore),
            Read(check, () => (double)obj.SpaceAfter),
            Read(check, () => (double)obj.LeftIndent),
            Read(check, () => (double)obj.RightIndent),
            Read(check, () => (double)obj.FirstLineIndent),
            Read(check, () => (int)obj.LineSpacingRule),
            Read(check, () => (double)obj.LineSpacing),
            Read(check, () => (int)obj.KeepTogether) == -1,
            Read(check, () => (int)obj.KeepWithNext) == -1,
            Read(check, () => (int)obj.PageBreakBefore) == -1);
    }
}
