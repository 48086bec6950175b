/*
 * Checks a table object, read through late binding, against a rich table model, and adds
 * paragraphs to a table cell. Each property read goes through WordRichFormat.Read with the check
 * callback, and the one edit goes through WordRichFormat.Mutate with proceed. Any presentation
 * mismatch throws the result of Unknown with a numeric code.
 */
using System.Xml.Linq;

namespace TypistWin.Native;

internal static partial class WordRichCompatibilityPreflight
{
    private static readonly XNamespace W = "http://schemas.openxmlformats.org/wordprocessingml/2006/main";

    /// <summary>
    /// Matching is exact and case-sensitive, so null, "0" and "True" all return false.
    /// </summary>
    internal static bool IsOnOffTrue(string? v) => v is "1" or "true" or "on";

    /// <summary>
    /// Accepts an absent value or any of the six listed spellings; any other value, such as "yes",
    /// returns false.
    /// </summary>
    internal static bool IsOnOffOrAbsent(string? v) => v is null or "0" or "false" or "off" or "1" or "true" or "on";

    private static void RequireTablePresentation(
        object? value, TypistCore.RichTableBlock model,
        int firstRow, int firstColumn, Action check)
    {
        dynamic? table = value;
        dynamic? rows = WordRichFormat.Read<object?>(check, () => table?.Rows);
        // Auto-fit must be off and alignment must match exactly, while indent and paddings may
        // drift by less than 0.1 (model 5.0 passes at 5.08 and fails at 5.1).
        if (WordRichFormat.Read<bool>(check, () => table?.AllowAutoFit) ||
            WordRichFormat.Read<int>(check, () => rows?.Alignment) != model.Alignment ||
            Math.Abs(WordRichFormat.Read<double>(check, () => rows?.LeftIndent) - model.LeftIndent) >= 0.1 ||
            Math.Abs(WordRichFormat.Read<double>(check, () => table?.TopPadding) - model.TopPadding) >= 0.1 ||
            Math.Abs(WordRichFormat.Read<double>(check, () => table?.BottomPadding) - model.BottomPadding) >= 0.1 ||
            Math.Abs(WordRichFormat.Read<double>(check, () => table?.LeftPadding) - model.LeftPadding) >= 0.1 ||
            Math.Abs(WordRichFormat.Read<double>(check, () => table?.RightPadding) - model.RightPadding) >= 0.1)
            throw Unknown(365);
        // Model rows may differ in length; each row checks only its own cells, offset by firstRow
        // and firstColumn.
        for (var row = 0; row < model.Rows.Count; row++)
        for (var column = 0; column < model.Rows[row].Count; column++)
        {
            var cell = WordRichFormat.Read<dynamic?>(check, () => rows?[firstRow + row].Cells[firstColumn + column]);
            var shading = WordRichFormat.Read<dynamic?>(check, () => cell!.Shading);
            var borders = WordRichFormat.Read<dynamic?>(check, () => cell!.Borders);
            var expected = model.Rows[row][column];
            // Width allows less than 0.3 of drift; texture must be 0, while shading colour and
            // vertical alignment must match exactly.
            if (Math.Abs(WordRichFormat.Read<double>(check, () => (double)cell!.Width) - expected.Width) >= 0.3 ||
                WordRichFormat.Read<int>(check, () => (int)shading!.Texture) != 0 ||
                WordRichFormat.Read<int>(check, () => (int)shading!.BackgroundPatternColor) != expected.Shading ||
                WordRichFormat.Read<int>(check, () => (int)cell!.VerticalAlignment) != expected.VerticalAlignment)
                throw Unknown(369);
            for (var which = -1; which >= -4; which--)
            {
                var border = WordRichFormat.Read<dynamic?>(check, () => borders![which]);
                // Border indexes -1 to -4 map to model slots 0 to 3, since -1 - (-1) is 0 and -1 -
                // (-4) is 3.
                var expectedBorder = expected.Borders[-1 - which];
                // Line style is always compared, but width and colour only when a border is
                // expected.
                if (WordRichFormat.Read<int>(check, () => (int)border!.LineStyle) != expectedBorder.Style ||
                    expectedBorder.Style != RichBorderStyle.None && (
                        WordRichFormat.Read<int>(check, () => (int)border!.LineWidth) != expectedBorder.Width ||
                        WordRichFormat.Read<int>(check, () => (int)border!.Color) != expectedBorder.Color))
                    throw Unknown(373);
            }
        }
    }

    private static void EnsureCellParagraphs(
        object? scratch, object? cell, int paragraphs, Func<bool> proceed, Action check)
    {
        dynamic? document = scratch;
        dynamic? target = cell;
        // The count is read again on each pass, so the loop stops once it reaches the requested
        // number; extra paragraphs are never removed.
        while (WordRichFormat.Read<int>(check,
                 () => (int)target!.Range.Paragraphs.Count) < paragraphs)
        {
            var start = WordRichFormat.Read<int>(check,
                () => (int)target!.Range.Start);
            // A collapsed range at the cell's start marks where each new paragraph is inserted.
            dynamic insert = WordRichFormat.Read<object?>(check,
                () => (object)document!.Range(start, start))!;
            WordRichFormat.Mutate(proceed, () => insert.InsertParagraphBefore(), null);
            check();
        }
    }
}
