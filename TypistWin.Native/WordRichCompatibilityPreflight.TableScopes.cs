/*
 * Wraps late-bound object reads in small scope classes so each property access is a single dynamic
 * call with an explicit cast, resolved at run time. Table holds the table, its rows and columns
 * objects and a region offset; Row points back to a Table and Column to a Row. StyleReads and
 * Props hold a check action that Read passes to WordRichFormat.Read together with each read.
 * Document looks styles up by the name held in its StyleReads scope.
 */
using System;

namespace TypistWin.Native;

internal static partial class WordRichCompatibilityPreflight
{
    private sealed partial class Table
    {
        public object Columns() => ((dynamic)table).Columns;
        /// <summary>
        /// Counts come from the separate rows and tableColumns fields, not from table, so those
        /// fields must be assigned before these calls.
        /// </summary>
        public int RowCount() => (int)((dynamic)rows).Count;
        public int ColumnCount() => (int)((dynamic)tableColumns).Count;
        public bool Uniform() => (bool)((dynamic)table).Uniform;
        public bool AllowAutoFit() => (bool)((dynamic)table).AllowAutoFit;
        public int RowAlignment() => (int)((dynamic)rows).Alignment;
        public double LeftIndent() => (double)((dynamic)rows).LeftIndent;
        public double TopPadding() => (double)((dynamic)table).TopPadding;
        public double BottomPadding() => (double)((dynamic)table).BottomPadding;
        public double LeftPadding() => (double)((dynamic)table).LeftPadding;
        public double RightPadding() => (double)((dynamic)table).RightPadding;
    }

    private sealed class Row
    {
        public int row;
        public Table owner;
    }

    private sealed class Column
    {
        public int column;
        public Row owner;

        /// <summary>
        /// Row and column indices are relative to the region; with region (2, 3), row 0 and column
        /// 1, this calls Cell(2, 4).
        /// </summary>
        public object Cell() => ((dynamic)owner.owner.table).Cell(owner.owner.region.firstRow + owner.row, owner.owner.region.firstColumn + column);
    }

    private sealed class StyleReads
    {
        public Action check;
        public dynamic style;
        public string lookupName;

        /// <summary>
        /// Passes the check action and the read delegate to WordRichFormat.Read.
        /// </summary>
        public T Read<T>(Func<T> read) => WordRichFormat.Read(check, read);
        public string NameLocal() => (string)style.NameLocal;
        public int Type() => (int)style.Type;
        public bool BuiltIn() => (bool)style.BuiltIn;
    }

    private sealed class Document
    {
        public dynamic doc;
        public dynamic styles;
        public StyleReads scope;

        public dynamic Styles() => doc.Styles;
        /// <summary>
        /// Indexes the styles field, not Styles(), so styles and scope must be set first.
        /// </summary>
        public dynamic Item() => styles[scope.lookupName];
    }

    private sealed partial class Props
    {
        public Action check;
        public dynamic doc;
        public dynamic styles;
        public dynamic table;

        public T Read<T>(Func<T> read) => WordRichFormat.Read(check, read);
    }
}

internal static partial class WordRichCompatibilityPreflight
{
    private sealed partial class Table
    {
        public object table;
        public object rows;
        public object tableColumns;
        /// <summary>
        /// Offset added in Column.Cell to turn region-relative indices into the indices passed to
        /// the table's Cell.
        /// </summary>
        public (int firstRow, int firstColumn) region;
    }
}
