/*
 * Copies table and cell formatting from a RichTableBlock model onto a late-bound Word table
 * object. Every property write goes through WordRichFormat.Mutate, together with the caller's
 * proceed check and optional beforeMutation hook. ApplyTable sets table-wide layout first, then
 * walks the model's rows and cells, and sets the row left indent last.
 */
using System;
using System.Runtime.Versioning;
using TypistCore;

namespace TypistWin.Native;

[SupportedOSPlatform("windows")]
internal static class WordRichStructureFormat
{
    internal static void ApplyCellPresentation(
        dynamic cell,
        RichCell model,
        Func<bool> proceed,
        Action? beforeMutation = null)
    {
        // The texture is reset before the background colour is written.
        WordRichFormat.Mutate(proceed, () => cell.Shading.Texture = 0, beforeMutation);
        WordRichFormat.Mutate(proceed, () => cell.Shading.BackgroundPatternColor = model.Shading, beforeMutation);
        WordRichFormat.Mutate(proceed, () => cell.VerticalAlignment = model.VerticalAlignment, beforeMutation);
    }

    internal static void ApplyTable(
        dynamic table,
        RichTableBlock model,
        Func<bool> proceed,
        Action? beforeMutation = null)
    {
        // Autofit is switched off before any cell widths are set below.
        WordRichFormat.Mutate(proceed, () => table.AllowAutoFit = false, beforeMutation);
        WordRichFormat.Mutate(proceed, () => table.Rows.Alignment = model.Alignment, beforeMutation);
        WordRichFormat.Mutate(proceed, () => table.TopPadding = model.TopPadding, beforeMutation);
        WordRichFormat.Mutate(proceed, () => table.BottomPadding = model.BottomPadding, beforeMutation);
        WordRichFormat.Mutate(proceed, () => table.LeftPadding = model.LeftPadding, beforeMutation);
        WordRichFormat.Mutate(proceed, () => table.RightPadding = model.RightPadding, beforeMutation);

        for (var rowIndex = 0; rowIndex < model.Rows.Count; rowIndex++)
        {
            for (var columnIndex = 0; columnIndex < model.Rows[rowIndex].Count; columnIndex++)
            {
                // Checked once per cell, so cancelling stops partway through the table and leaves
                // the earlier cells already changed.
                if (!proceed())
                {
                    throw new OperationCanceledException();
                }

                // Word cells are 1-based, so model row 0, column 2 maps to Cell(1, 3).
                dynamic cell = table.Cell(rowIndex + 1, columnIndex + 1);
                var source = model.Rows[rowIndex][columnIndex];
                WordRichFormat.Mutate(proceed, () => cell.SetWidth(source.Width, 0), beforeMutation);
                ApplyCellPresentation(cell, source, proceed, beforeMutation);
                for (var borderIndex = 0; borderIndex < 4; borderIndex++)
                {
                    RichBorder valueBorder = source.Borders[borderIndex];
                    // The model's four borders are read in order and mapped to negative indices:
                    // borderIndex 0 gives -1, and 3 gives -4.
                    dynamic border = cell.Borders[-1 - borderIndex];
                    WordRichFormat.Mutate(proceed, () => border.LineStyle = valueBorder.Style, beforeMutation);
                    // Width and colour are written only for borders whose style is not None.
                    if (valueBorder.Style != RichBorderStyle.None)
                    {
                        WordRichFormat.Mutate(proceed, () => border.LineWidth = valueBorder.Width, beforeMutation);
                        WordRichFormat.Mutate(proceed, () => border.Color = valueBorder.Color, beforeMutation);
                    }
                }
            }
        }

        WordRichFormat.Mutate(proceed, () => table.Rows.LeftIndent = model.LeftIndent, beforeMutation);
    }
}
