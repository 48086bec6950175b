// Stand-in for Microsoft Word (stubs/WordStandIn, see README.md "Stand-ins"): a document's body as
// paragraphs and tables with their formats, as the readers of an opened file (FlatOpcReader.cs,
// HtmlReader.cs) find it, and how it becomes the document's character positions: each paragraph's
// text and mark, a cell's last paragraph ended by the cell's end mark, each row by its end mark, an
// empty paragraph between two tables and after a closing table, as Word keeps them.
using System.Collections.Immutable;

namespace WordStandIn;

internal sealed class PBlock
{
    internal readonly List<(string Text, Fmt Run)> Runs = [];
    /// <summary>Runs without text, kept so that a package reads back as it was written.</summary>
    internal readonly List<Fmt> EmptyRuns = [];
    internal Fmt Para = Fmt.Empty, Mark = Fmt.Empty;
    internal bool HasText => Runs.Any(r => r.Text.Length > 0);
}

internal sealed class CBlock
{
    internal Fmt Cell = Fmt.Empty;
    internal readonly List<PBlock> Paragraphs = [];
}

internal sealed class TBlock
{
    internal Fmt Table = Fmt.Empty;
    internal readonly List<(Fmt Row, List<CBlock> Cells)> Rows = [];
}

internal static class Blocks
{
    /// <summary>Fills an empty document with the blocks.</summary>
    internal static void Build(Document doc, IEnumerable<object> blocks)
    {
        bool afterTable = true, first = true;
        foreach (var block in blocks)
        {
            switch (block)
            {
                case PBlock paragraph:
                    Append(doc, paragraph, '\r', Fmt.Empty);
                    afterTable = false;
                    break;
                case TBlock table when table.Rows.Count > 0:
                    if (afterTable && !first) Append(doc, new PBlock(), '\r', Fmt.Empty);
                    int start = doc.Chars.Length;
                    foreach (var (row, cells) in table.Rows)
                    {
                        foreach (var cell in cells)
                        {
                            if (cell.Paragraphs.Count == 0) cell.Paragraphs.Add(new PBlock());
                            for (int i = 0; i < cell.Paragraphs.Count; i++)
                                Append(doc, cell.Paragraphs[i], i == cell.Paragraphs.Count - 1 ? Document.CellMark : '\r', cell.Cell);
                        }
                        doc.Chars.Append(Document.RowMark);
                        doc.Props.Add(new Cp(Fmt.Empty, Fmt.Empty, row));
                    }
                    var extent = new Range(doc, start, doc.Chars.Length);
                    doc.TableRanges.Add(extent);
                    doc.TableFormats[extent] = table.Table;
                    afterTable = true;
                    break;
            }
            first = false;
        }
        if (afterTable) Append(doc, new PBlock(), '\r', Fmt.Empty);
    }

    private static void Append(Document doc, PBlock paragraph, char end, Fmt cell)
    {
        foreach (var (text, run) in paragraph.Runs)
            foreach (char c in text)
            {
                if (Document.EndsParagraph(c)) continue;
                doc.Chars.Append(c);
                doc.Props.Add(new Cp(run, Fmt.Empty, Fmt.Empty));
            }
        var para = paragraph.EmptyRuns.Count == 0 ? paragraph.Para : paragraph.Para.SetItem("emptyRuns", paragraph.EmptyRuns.ToImmutableArray());
        doc.Chars.Append(end);
        doc.Props.Add(new Cp(paragraph.Mark, para, end == Document.CellMark ? cell : Fmt.Empty));
    }
}
