// Stand-in for Microsoft Word (stubs/WordStandIn, see README.md "Stand-ins"): the table members of
// rich typing: a table's style, ApplyStyle* switches (its tblLook), AllowAutoFit, paddings and
// spacing; Rows (Alignment, LeftIndent, HeadingFormat, Rows[r].Cells[c]); a cell's Width and
// SetWidth, VerticalAlignment, Shading and Borders[-1..-4] (wdBorderTop, Left, Bottom, Right).
// A table's format is kept per table, a cell's on its end mark, a row's on the row's end mark.
using System.Runtime.InteropServices;

namespace WordStandIn;

public sealed partial class Tables
{
    /// <summary>Add as through IDispatch, where the range comes as a VARIANT.</summary>
    public Table Add(object Range, int NumRows, int NumColumns, object? DefaultTableBehavior = null, object? AutoFitBehavior = null)
        => Add(Range as Range ?? throw Wd.TypeMismatch(), NumRows, NumColumns, DefaultTableBehavior, AutoFitBehavior);
}

public sealed partial class Table
{
    private Fmt Effective { get { lock (_doc.App.Gate) return _doc.TableEffective(Extent); } }
    private object Get(string key) => Effective.GetValueOrDefault(key) ?? Wd.Fallback(key);
    internal void Set(string key, object value) { lock (_doc.App.Gate) _doc.SetTable(Extent, key, value); }

    /// <summary>The table's style (a Style); set, a Style, its NameLocal or a WdBuiltinStyle.</summary>
    public object Style
    {
        get
        {
            lock (_doc.App.Gate)
            {
                var id = _doc.TableDirect(Extent).GetValueOrDefault("style") as string ?? _doc.DefaultStyleId("table");
                return _doc.StyleElement(id) is { } e ? new Style(e) : throw Wd.Missing();
            }
        }
        set
        {
            var style = _doc.Styles.Item(value);
            if (style.Type != 3) throw new COMException("This is not a table style.", unchecked((int)0x800A1200));
            Set("style", style.Id);
        }
    }

    private bool Look(int mask) => ((int)Get("look") & mask) != 0;
    private void Look(int mask, bool on) => Set("look", on ? (int)Get("look") | mask : (int)Get("look") & ~mask);

    public bool ApplyStyleHeadingRows { get => Look(0x20); set => Look(0x20, value); }
    public bool ApplyStyleLastRow { get => Look(0x40); set => Look(0x40, value); }
    public bool ApplyStyleFirstColumn { get => Look(0x80); set => Look(0x80, value); }
    public bool ApplyStyleLastColumn { get => Look(0x100); set => Look(0x100, value); }
    public bool ApplyStyleRowBands { get => !Look(0x200); set => Look(0x200, !value); }
    public bool ApplyStyleColumnBands { get => !Look(0x400); set => Look(0x400, !value); }

    /// <summary>Whether columns resize to their content (tblLayout autofit).</summary>
    public bool AllowAutoFit { get => (int)Get("fixed") == 0; set => Set("fixed", value ? 0 : -1); }
    public object TopPadding { get => Get("top"); set => Set("top", Wd.Points(value)); }
    public object BottomPadding { get => Get("bottom"); set => Set("bottom", Wd.Points(value)); }
    public object LeftPadding { get => Get("leftPad"); set => Set("leftPad", Wd.Points(value)); }
    public object RightPadding { get => Get("rightPad"); set => Set("rightPad", Wd.Points(value)); }
    /// <summary>The spacing between cells.</summary>
    public object Spacing { get => Get("tblSpacing"); set => Set("tblSpacing", Wd.Points(value)); }

    internal int Alignment { get => (int)Get("jc"); set => Set("jc", value); }
    internal object Indent { get => Get("ind"); set => Set("ind", Wd.Points(value)); }
    internal Border DefaultBorder => (Border)Get("borders");
    internal Document Doc => _doc;
}

public sealed partial class Rows
{
    /// <summary>WdRowAlignment: left 0, center 1, right 2 (the table's w:jc).</summary>
    public int Alignment { get => Table.Alignment; set => Table.Alignment = value; }
    public object LeftIndent { get => Table.Indent; set => Table.Indent = value; }

    private List<int> Marks()
    {
        var doc = Table.Doc;
        lock (doc.App.Gate)
            return Enumerable.Range(Table.Extent.StartPosition, Table.Extent.EndPosition - Table.Extent.StartPosition).Where(i => doc.Chars[i] == Document.RowMark).ToList();
    }

    /// <summary>Whether the rows repeat as heading rows: -1 all, 0 none, wdUndefined mixed.</summary>
    public int HeadingFormat
    {
        get
        {
            lock (Table.Doc.App.Gate)
            {
                var values = Marks().Select(m => Table.Doc.At(m).Cell.GetValueOrDefault("header") as int? ?? 0).Distinct().ToList();
                return values.Count == 1 ? values[0] : Wd.Undefined;
            }
        }
        set
        {
            lock (Table.Doc.App.Gate)
                foreach (var mark in Marks()) Table.Doc.SetCell(mark, "header", Wd.Flag(value, null));
        }
    }

    [System.Runtime.CompilerServices.IndexerName("Indexed")] public Row this[int index] => Item(index);

    public Row Item(int index)
    {
        lock (Table.Doc.App.Gate)
        {
            var rows = Table.Doc.RowsOf(Table.Extent);
            if (index < 1 || index > rows.Count) throw Wd.Missing();
            var row = rows[index - 1];
            return new Row(new Range(Table.Doc, row[0].Start, row[^1].End + 1));
        }
    }
}

public sealed class Row
{
    private readonly Range _range;
    internal Row(Range range) => _range = range;
    public Cells Cells => new(_range.Doc, _range.Duplicate);
}

public sealed partial class Cells
{
    /// <summary>The nesting level of these cells' table; the stand-in has no nested tables.</summary>
    public int NestingLevel => 1;
}

public sealed partial class Cell
{
    private Document Doc => _range.Doc;
    private int Mark => _range.EndPosition - 1;
    private Fmt Format { get { lock (Doc.App.Gate) return Doc.At(Mark).Cell; } }
    internal void Set(string key, object value) { lock (Doc.App.Gate) Doc.SetCell(Mark, key, value); }

    private Table Owner
    {
        get { lock (Doc.App.Gate) return new Table(Doc, Doc.TableAt(Mark) ?? throw Wd.Missing()); }
    }

    /// <summary>The cell's width; a new table's cells share the width between the margins.</summary>
    public object Width
    {
        get { lock (Doc.App.Gate) return Doc.CellWidth(Mark, Doc.RowsOf(Doc.TableAt(Mark)!).First(r => r.Any(c => c.End - 1 == Mark)).Count); }
        set => Set("width", Wd.Points(value));
    }

    /// <summary>Sets the width; the stand-in takes wdAdjustNone (0), which changes no other cell.</summary>
    public void SetWidth(object ColumnWidth, object RulerStyle)
    {
        if (Convert.ToInt32(RulerStyle) != 0) throw new COMException("The stand-in adjusts no other cells (wdAdjustNone only).", unchecked((int)0x80004001));
        Width = ColumnWidth;
    }

    /// <summary>WdCellVerticalAlignment: top 0, center 1, bottom 3.</summary>
    public int VerticalAlignment { get => Format.GetValueOrDefault("vAlign") as int? ?? 0; set => Set("vAlign", value); }
    public Shading Shading => new(this);
    public Borders Borders => new(this);

    internal object CellValue(string key) => Format.GetValueOrDefault(key) ?? Wd.Fallback(key);

    /// <summary>A side's border: the cell's own, else the table's.</summary>
    internal Border Side(string side) => Format.GetValueOrDefault("b" + side) as Border ?? Owner.DefaultBorder;
}

/// <summary>A cell's shading: WdTextureIndex (none 0, solid 1000, n percent n*10) and its background colour.</summary>
public sealed class Shading
{
    private readonly Cell _cell;
    internal Shading(Cell cell) => _cell = cell;
    public int Texture { get => (int)_cell.CellValue("texture"); set => _cell.Set("texture", value); }
    public int BackgroundPatternColor { get => (int)_cell.CellValue("shd"); set => _cell.Set("shd", value); }
}

/// <summary>A cell's borders by WdBorderType: top -1, left -2, bottom -3, right -4.</summary>
public sealed class Borders
{
    private readonly Cell _cell;
    internal Borders(Cell cell) => _cell = cell;
    public int Count => 4;
    [System.Runtime.CompilerServices.IndexerName("Indexed")] public Border this[int index] => Item(index);
    public Border Item(int index) => index is >= -4 and <= -1 ? new Border(_cell, Ox.Sides[-1 - index])
        : throw new COMException("The stand-in keeps a cell's top, left, bottom and right borders only.", unchecked((int)0x80004001));

    /// <summary>One side's border. Setting a width or colour on a side without a line gives it a
    /// single line, as Word does.</summary>
    public sealed class Border
    {
        private readonly Cell _cell;
        private readonly string _side;
        internal Border(Cell cell, string side) { _cell = cell; _side = side; }

        private WordStandIn.Border Value => _cell.Side(_side);
        private void Set(WordStandIn.Border value) => _cell.Set("b" + _side, value);

        /// <summary>WdLineStyle: none 0, single 1 ...</summary>
        public int LineStyle { get => Value.Style; set => Set(Value with { Style = value }); }
        /// <summary>WdLineWidth, in eighths of a point (wdLineWidth050pt 4 ...).</summary>
        public int LineWidth { get => Value.Width; set => Set(Value with { Width = value, Style = Value.Style == 0 ? 1 : Value.Style }); }
        public int Color { get => Value.Color; set => Set(Value with { Color = value, Style = Value.Style == 0 ? 1 : Value.Style }); }
    }
}
