using System.Runtime.InteropServices;
using TypistCore;

namespace TypistWin.Native;

// The read wrappers and Word accessors the preview (NativeScope, TableStyle, Preview, ParagraphProbe)
// calls. Each accessor is one Word call on an object of the opened copy (`scratch`); where a scope
// class of StrictPreview, TableScopes or StyleScopes already makes that call, the accessor goes
// through it.
internal static partial class WordRichCompatibilityPreflight
{
    /// <summary>
    /// Wraps reads with the context's check before and after each call.
    /// </summary>
    private sealed class ReadScope
    {
        public Action check;
        public RichCompatibilityContext context;

        internal T Read<T>(Func<T> read) => WordRichFormat.Read(check, read);
    }

    // A read whose failure in Word counts as "nothing there"; the callers turn null into Unknown.
    private static T Try<T>(Func<T> read)
    {
        // Only COM failures are swallowed; binder and budget exceptions propagate. A value type
        // yields its default (0 or false), not null.
        try { return read(); }
        catch (COMException) { return default!; }
    }

    // The existing table of the copy, at the anchor paragraph.
    private static object ExistingTable(object document, int ordinal, object scratch) =>
        ((dynamic)scratch).Paragraphs[ordinal].Range.Tables[1];

    private static class WordRichHostOpening
    {
        internal static object Cell(object table, int row, int column, object scratch) => WordRichCompatibilityPreflight.Cell(table, row, column);
        internal static object Paragraph(object cell, int paragraph, object scratch) => ((dynamic)cell).Range.Paragraphs[paragraph];
    }

    private static class WordRichHostPosition
    {
        /// <summary>
        /// Reads from document, unlike the accessors that use scratch.
        /// </summary>
        internal static int Cursor(object document, int ordinal, object scratch) => (int)((dynamic)document).Paragraphs[ordinal].Range.Start;
        /// <summary>
        /// A collapsed range at the cursor; Paragraphs[1] is the paragraph that contains it.
        /// </summary>
        internal static object Paragraph(object document, int cursor, object scratch) => ((dynamic)document).Range(cursor, cursor).Paragraphs[1];
        internal static int After(object value) => (int)((dynamic)value).Range.End;
    }

    private static class WordRichHostInsertion
    {
        internal static object CollapsedRange(object document, int cursor, bool unused, object scratch) => ((dynamic)document).Range(cursor, cursor);
        /// <summary>
        /// In Word, InsertAfter expands the range to include the inserted text.
        /// </summary>
        internal static void Insert(object range, string text) => ((dynamic)range).InsertAfter(text);
    }

    private static class WordRichHostTables
    {
        internal static object Collection(object scratch) => ((dynamic)scratch).Tables;
        internal static object Style(object table) => ((dynamic)table).Style;
        internal static bool HeadingRows(object table) => (bool)((dynamic)table).ApplyStyleHeadingRows;
        internal static bool LastRow(object table) => (bool)((dynamic)table).ApplyStyleLastRow;
        internal static bool FirstColumn(object table) => (bool)((dynamic)table).ApplyStyleFirstColumn;
        internal static bool LastColumn(object table) => (bool)((dynamic)table).ApplyStyleLastColumn;
        internal static bool RowBands(object table) => (bool)((dynamic)table).ApplyStyleRowBands;
        internal static bool ColumnBands(object table) => (bool)((dynamic)table).ApplyStyleColumnBands;
    }

    private static class WordRichHostTable
    {
        /// <summary>
        /// Word's Tables.Add creates the table at the given range with the given rows and columns.
        /// </summary>
        internal static object Insert(object tables, object range, int rows, int columns) => ((dynamic)tables).Add(range, rows, columns);
        internal static object Cell(object table, int row, int column) => WordRichCompatibilityPreflight.Cell(table, row, column);
    }

    private static class WordRichHostStyles
    {
        internal static object Collection(object scratch) => new WordTableScope { doc = scratch }.GetStyles();
        internal static object Normal(object styles) => new WordTableScope { styles = styles }.GetNormalTableStyle();
        internal static string StyleNameLocal(object table) => new StyleReads { style = ((dynamic)table).Style }.NameLocal();
        internal static string TableXml(object table) => new WordTableScope { table = table }.GetTableXml();
    }

    private static class WordRichHostTableCells
    {
        internal static object Paragraph(object cell, int paragraph) => ((dynamic)cell).Range.Paragraphs[paragraph];
    }

    private static class WordRichHostParagraphs
    {
        internal static object Range(object paragraph) => ((dynamic)paragraph).Range;
        internal static object Format(object paragraph) => ((dynamic)paragraph).Range.ParagraphFormat;
        internal static int SpaceBeforeAuto(object format) => (int)((dynamic)format).SpaceBeforeAuto;
        internal static int SpaceAfterAuto(object format) => (int)((dynamic)format).SpaceAfterAuto;
        internal static object? Font(object paragraph) => ((dynamic)paragraph).Range.Font;
    }

    private static class WordRichHostPresentation
    {
        internal static object Rows(object table) => ((dynamic)table).Rows;
        internal static object Columns(object table) => new Table { table = table }.Columns();
        internal static int RowCount(object rows) => new Table { rows = rows }.RowCount();
        internal static int ColumnCount(object columns) => new Table { tableColumns = columns }.ColumnCount();
        /// <summary>
        /// Any nonzero HeadingFormat counts as a heading row, including Word's -1 for true.
        /// </summary>
        internal static bool HeadingRow(object rows) => Convert.ToInt32(((dynamic)rows).HeadingFormat) != 0;
    }
}
