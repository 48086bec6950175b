using System.Text.Json;

namespace TypistWin.Native
{
    internal static partial class WordRichCompatibilityPreflight
    {
        private static void WriteTableStyleCompatibility(dynamic document, dynamic table, Action check)
        {
            T Read<T>(Func<T> read) => WordRichFormat.Read(check, read);
            var tableText = RangeText(table.Range);
            var style = Read(() => table.Style);
            if (style != null)
            {
                var headingRows = Read(() => (bool)table.ApplyStyleHeadingRows);
                var lastRow = Read(() => (bool)table.ApplyStyleLastRow);
                var firstColumn = Read(() => (bool)table.ApplyStyleFirstColumn);
                var lastColumn = Read(() => (bool)table.ApplyStyleLastColumn);
                var rowBands = Read(() => (bool)table.ApplyStyleRowBands);
                var columnBands = Read(() => (bool)table.ApplyStyleColumnBands);
                if (headingRows || lastRow || firstColumn
                    || lastColumn || rowBands || columnBands)
                {
                    AddCompatibilityNode(
                        "table", TableNodeId(document, table), "tableStyle",
                        "specific_table_style_state_requires_review",
                        "A table has specific visible conditional-style flags over a preserved named style; the Typst recipe still uses generic table markup.",
                        local: tableText,
                        details: new Dictionary<string, object?>
                        {
                            ["style"] = StyleName(style),
                            ["rendersInWord"] = true, ["rendersInTypst"] = true,
                            ["rendersInPdf"] = false, ["convertedLossless"] = false,
                            ["whyNotLossless"] = "Conditional header rows, first/last columns, and banding can alter widths, repetition, orientation, shading, and overflow behavior.",
                            ["headingRowsApplied"] = headingRows,
                            ["lastRowApplied"] = lastRow,
                            ["firstColumnApplied"] = firstColumn,
                            ["lastColumnApplied"] = lastColumn,
                            ["rowBandingApplied"] = rowBands,
                            ["columnBandingApplied"] = columnBands
                        },
                        note: "Use explicit rows/cells for fixed-column, padded-cell, banded-header, repeated-header, and landscape-overflow geometry.",
                        traceAction: "preserve-table-style-flags", evidenceQuote: tableText);
                }
            }
            var openXml = Read(() => (string)table.Range.WordOpenXML);
            string styleName; string styleId; string evidence;
            if (!WordRichFormat.TryReadTableStyle(openXml,
                out styleName, out styleId, out evidence))
            {
                AddWordRichnessWarning(
                    Escape($"A document contains an unread preserved table style in {tableText}."),
                    "tableStyle", TableNodeId(document, table), sourceQuote: tableText,
                    reason: "assignment or reading the table's named style or conditional-style flags did not complete");
            }
            var fallback = new List<string> { styleName, styleId }.Where(v => !string.IsNullOrWhiteSpace(v)).Distinct().Cast<object?>().ToList();
            AddNodeSequence("table", TableNodeId(document, table), "styleFallbackNames",
                fallback, $"{tableText} {evidence}", "table-style-fallback-name");
        }

        private static void WriteRichTableCompatibility(dynamic document, dynamic table, bool includeOuter, Action check)
        {
            T Read<T>(Func<T> read) => WordRichFormat.Read(check, read);
            if (includeOuter) WriteTableStyleCompatibility(document, table, check);
            var tableText = RangeText(table.Range);
            var rows = Read(() => table.Rows);
            var autoFit = Read(() => (bool)table.AllowAutoFit);
            var alignment = Read(() => (int)rows.Alignment);
            var leftIndent = Read(() => (double)rows.LeftIndent);
            var grid = ReadTableGrid(check, table, rows);
            if (autoFit || alignment > 0 || leftIndent > 0)
                AddCompatibilityNode(
                    "table", TableNodeId(document, table), "tableLayout",
                    "specific_table_layout_requires_review",
                    "A table has specific safe AutoFit/shading, alignment, or indent state beyond the narrower preview recipe.",
                    local: tableText,
                    details: new Dictionary<string, object?>
                    {
                        ["rendersInWord"] = true, ["rendersInTypst"] = true,
                        ["rendersInPdf"] = false,
                        ["convertedLossless"] = false,
                        ["whyNotLossless"] = "Exact fixed-column and padded-cell geometry is required before preview or main-column export can match Word.",
                        ["autoFitBehavior"] = autoFit ? "window" : "fixed",
                        ["alignment"] = alignment,
                        ["leftIndentWords"] = leftIndent,
                        ["rowCount"] = grid.RowCount,
                        ["columnCount"] = grid.ColumnCount,
                        ["uniformColumns"] = grid.Uniform
                    },
                    note: "Apply the Layout-tab AutoFit, shading, alignment, and indent/cell-margin combination explicitly.",
                    traceAction: "preserve-table-layout-state",
                    evidenceQuote: tableText);
        }

        private static (int RowCount, int ColumnCount, bool Uniform) ReadTableGrid(Action check, dynamic table, dynamic rows)
        {
            T Read<T>(Func<T> read) => WordRichFormat.Read(check, read);
            var columns = Read(() => table.Columns);
            var rowCount = Read(() => (int)rows.Count);
            var columnCount = Read(() => (int)columns.Count);
            var uniform = Read(() => (bool)table.Uniform);
            return (rowCount, columnCount, uniform);
        }
    }
}
