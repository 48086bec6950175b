// Stand-in for Microsoft Word (stubs/WordStandIn, see README.md "Stand-ins"): tables, rows, columns
// and cells, read from the cell and row marks of the document's text.
using System.Collections;
using System.Runtime.InteropServices;

namespace WordStandIn;

public sealed partial class Tables : IEnumerable
{
    private readonly Document _doc;
    private readonly List<Table> _items;

    internal Tables(Document doc, Range range)
    {
        _doc = doc;
        lock (doc.App.Gate)
            _items = doc.TableRanges.Where(t => Touches(range.StartPosition, range.EndPosition, t.StartPosition, t.EndPosition))
                .OrderBy(t => t.StartPosition).Select(t => new Table(doc, t)).ToList();
    }

    public int Count => _items.Count;
    [System.Runtime.CompilerServices.IndexerName("Indexed")] public Table this[int index] => Item(index);
    public Table Item(int index) => index >= 1 && index <= _items.Count ? _items[index - 1] : throw Wd.Missing();
    public IEnumerator GetEnumerator() => _items.GetEnumerator();

    /// <summary>
    /// Both behavior arguments are ignored in this stub, while Word uses them to set the new
    /// table's borders and autofit.
    /// </summary>
    public Table Add(Range Range, int NumRows, int NumColumns, object? DefaultTableBehavior = null, object? AutoFitBehavior = null)
        => _doc.AddTable(Range, NumRows, NumColumns);

    /// <summary>Whether the range [start, end) touches [from, to): overlaps it, or collapsed, stands in it.</summary>
    internal static bool Touches(int start, int end, int from, int to) => end > start ? from < end && start < to : from <= start && start < to;
}

public sealed partial class Table
{
    private readonly Document _doc;
    internal readonly Range Extent;

    internal Table(Document doc, Range extent) { _doc = doc; Extent = extent; }

    public Range Range => Extent.Duplicate;
    public Rows Rows => new(this);
    public Columns Columns => new(_doc.RowsOf(Extent).Max(r => r.Count));
    /// <summary>
    /// Always 1 in this stub, so nested tables are not modelled; Word reports the real nesting
    /// depth.
    /// </summary>
    public int NestingLevel => 1;
    public bool Uniform => _doc.RowsOf(Extent).Select(r => r.Count).Distinct().Count() == 1;

    public Cell Cell(int Row, int Column)
    {
        lock (_doc.App.Gate)
        {
            var rows = _doc.RowsOf(Extent);
            if (Row < 1 || Row > rows.Count || Column < 1 || Column > rows[Row - 1].Count) throw Wd.Missing();
            var (start, end) = rows[Row - 1][Column - 1];
            return new Cell(new Range(_doc, start, end), Row, Column);
        }
    }
}

public sealed partial class Rows
{
    internal Rows(Table table) { Table = table; Count = table.Doc.RowsOf(table.Extent).Count; }
    private Table Table { get; }
    public int Count { get; }
}

public sealed class Columns
{
    internal Columns(int count) => Count = count;
    public int Count { get; }
}

/// <summary>The cells a range touches, row by row.</summary>
public sealed partial class Cells
{
    private readonly List<Cell> _items = [];

    internal Cells(Document doc, Range range)
    {
        lock (doc.App.Gate)
        {
            var tables = new Tables(doc, range);
            if (tables.Count == 0) throw new COMException("This is not a valid action outside a table.", unchecked((int)0x800A1713));
            foreach (Table table in tables)
            {
                var rows = doc.RowsOf(table.Extent);
                for (int r = 0; r < rows.Count; r++)
                    for (int c = 0; c < rows[r].Count; c++)
                    {
                        var (start, end) = rows[r][c];
                        if (Tables.Touches(range.StartPosition, range.EndPosition, start, end)) _items.Add(new Cell(new Range(doc, start, end), r + 1, c + 1));
                    }
            }
        }
    }

    public int Count => _items.Count;
    [System.Runtime.CompilerServices.IndexerName("Indexed")] public Cell this[int index] => Item(index);
    public Cell Item(int index) => index >= 1 && index <= _items.Count ? _items[index - 1] : throw Wd.Missing();
}

public sealed partial class Cell
{
    private readonly Range _range;

    internal Cell(Range range, int row, int column) { _range = range; RowIndex = row; ColumnIndex = column; }

    public Range Range => _range.Duplicate;
    public int RowIndex { get; }
    public int ColumnIndex { get; }
    public int NestingLevel => 1;
}
