using System;
using TypistCore;

namespace TypistWin.Native;

/// <summary>
/// Late-bound access to paragraph and font formatting through
/// Microsoft Word COM IDispatch. No compile-time dependency on the
/// Microsoft.Office.Interop assemblies.
/// </summary>
public static partial class WordRichFormat
{
    /// <summary>
    /// Applies alignment, space before/after, indents, line spacing and the
    /// keep/page-break flags, one write per Mutate step. Auto spacing is
    /// switched off before assigning space before/after.
    /// </summary>
    public static void ApplyParagraphStyle(
        dynamic? obj,
        RichParagraphStyle s,
        Func<bool>? proceed = null,
        Action? beforeMutation = null)
    {
        Mutate(proceed, () => obj.Alignment = s.Alignment, beforeMutation);
        Mutate(proceed, () => obj.SpaceBeforeAuto = 0, beforeMutation);
        Mutate(proceed, () => obj.SpaceAfterAuto = 0, beforeMutation);
        Mutate(proceed, () => obj.SpaceBefore = s.SpaceBefore, beforeMutation);
        Mutate(proceed, () => obj.SpaceAfter = s.SpaceAfter, beforeMutation);
        Mutate(proceed, () => obj.LeftIndent = s.LeftIndent, beforeMutation);
        Mutate(proceed, () => obj.RightIndent = s.RightIndent, beforeMutation);
        Mutate(proceed, () => obj.FirstLineIndent = s.FirstLineIndent, beforeMutation);
        Mutate(proceed, () => obj.LineSpacingRule = s.LineSpacingRule, beforeMutation);
        Mutate(proceed, () => obj.LineSpacing = s.LineSpacing, beforeMutation);
        Mutate(proceed, () => obj.KeepTogether = s.KeepTogether ? -1 : 0, beforeMutation);
        Mutate(proceed, () => obj.KeepWithNext = s.KeepWithNext ? -1 : 0, beforeMutation);
        Mutate(proceed, () => obj.PageBreakBefore = s.PageBreakBefore ? -1 : 0, beforeMutation);
    }

    /// <summary>
    /// Compares a Word font object against the expected font.
    /// </summary>
    public static bool MatchesFont(object? obj, RichFont expected, Action? check = null)
        => MatchesFontProperties(obj, expected, false, check);

    /// <summary>
    /// Verifies the font of a prepared range. The font name only counts as
    /// proven for an empty paragraph or when the evidence recorded for the
    /// source text matches; an empty paragraph has no character atom and
    /// therefore no ASCII evidence.
    /// </summary>
    internal static bool MatchesPreparationFont(object? range, RichFont expected,
        RichAsciiFontEvidence? evidence, string sourceText, bool emptyParagraph,
        Action check)
    {
        check();
        // The name is trusted for an empty paragraph or for the exact atom
        // evidence recorded when the source was captured.
        bool provedByDefault =
            expected.FontNamesAreAdvisory
            || (emptyParagraph && sourceText == "")
            || (evidence?.Matches(sourceText, expected) == true
                && TargetHasKnownDefaultRouting(range, true));
        check();
        var font = Read<object?>(check, () => ((dynamic?)range).Font);
        return MatchesFontProperties(font, expected, provedByDefault, check);
    }
}
