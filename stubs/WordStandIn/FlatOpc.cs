// Stand-in for Microsoft Word (stubs/WordStandIn, see README.md "Stand-ins"): WordOpenXML, a range
// as Word's flat-OPC package (pkg:package with pkg:part/pkg:xmlData): /_rels/.rels,
// /word/document.xml, its relationships, /word/styles.xml, /word/settings.xml,
// /word/fontTable.xml, and /word/numbering.xml where the document has lists. The body holds the
// paragraphs the range touches (a paragraph cut by the range keeps its properties and the
// range's part of its text) and, where the range takes in a cell's or row's end mark, the rows it
// touches as a w:tbl with the cells it touches, whole; a body that would end in a table gets the
// empty paragraph Word writes after one; the section's properties close it.
using System.Xml.Linq;
using static WordStandIn.Ox;

namespace WordStandIn;

internal static class FlatOpc
{
    internal static readonly XNamespace Pkg = "http://schemas.microsoft.com/office/2006/xmlPackage";
    internal static readonly XNamespace Rel = "http://schemas.openxmlformats.org/package/2006/relationships";
    internal const string Relationships = "http://schemas.openxmlformats.org/officeDocument/2006/relationships/";
    internal const string RelsType = "application/vnd.openxmlformats-package.relationships+xml";
    internal const string Ml = "application/vnd.openxmlformats-officedocument.wordprocessingml.";

    internal static string Write(Document doc, int start, int end)
    {
        // Only these parts are written, where Word's WordOpenXML also carries others, such as the
        // theme, web settings and document properties.
        var parts = new List<(string Name, string ContentType, string Relationship, XElement Root)>
        {
            ("/word/styles.xml", Ml + "styles+xml", "styles", doc.StylesRoot),
            ("/word/settings.xml", Ml + "settings+xml", "settings", doc.Settings),
            ("/word/fontTable.xml", Ml + "fontTable+xml", "fontTable", doc.FontTable),
        };
        if (doc.Numbering is { } numbering) parts.Add(("/word/numbering.xml", Ml + "numbering+xml", "numbering", numbering));
        var package = new XElement(Pkg + "package", new XAttribute(XNamespace.Xmlns + "pkg", Pkg),
            Part("/_rels/.rels", RelsType, Rels([("officeDocument", "word/document.xml")])),
            Part("/word/document.xml", Ml + "document.main+xml",
                new XElement(W + "document", new XAttribute(XNamespace.Xmlns + "w", W), Body(doc, start, end))),
            Part("/word/_rels/document.xml.rels", RelsType, Rels(parts.Select(p => (p.Relationship, p.Name["/word/".Length..])))),
            parts.Select(p => Part(p.Name, p.ContentType, new XElement(p.Root))));
        return "<?xml version=\"1.0\" standalone=\"yes\"?>\r\n<?mso-application progid=\"Word.Document\"?>\r\n"
            + package.ToString(SaveOptions.DisableFormatting);
    }

    private static XElement Part(string name, string contentType, XElement root)
        => new(Pkg + "part", new XAttribute(Pkg + "name", name), new XAttribute(Pkg + "contentType", contentType), new XElement(Pkg + "xmlData", root));

    private static XElement Rels(IEnumerable<(string Type, string Target)> relationships)
        => new(Rel + "Relationships", relationships.Select((r, i) => new XElement(Rel + "Relationship",
            new XAttribute("Id", "rId" + (i + 1)), new XAttribute("Type", Relationships + r.Type), new XAttribute("Target", r.Target))));

    private static XElement Body(Document doc, int start, int end)
    {
        var body = new XElement(W + "body");
        int count = doc.Chars.Length, at = doc.ParaStart(start), last = doc.ParaEnd(Math.Max(start, end - 1));
        bool endsInTable = false;
        while (at <= last && at < count)
        {
            if (doc.TableAt(at) is { } table && CoversMark(doc, table, start, end))
            {
                var rows = doc.RowsOf(table);
                var tbl = new XElement(W + "tbl", TableProps(doc.TableDirect(table)),
                    new XElement(W + "tblGrid", rows[0].Select(c => new XElement(W + "gridCol", new XAttribute(W + "w", (int)MathF.Round(doc.CellWidth(c.End - 1, rows[0].Count) * 20))))));
                foreach (var row in rows)
                {
                    int rowEnd = row[^1].End;
                    if (row[0].Start >= end && end > start || rowEnd < at) continue;
                    var cells = row.Where(c => Tables.Touches(start, end, c.Start, c.End)).ToList();
                    if (cells.Count == 0) continue;
                    tbl.Add(new XElement(W + "tr", RowProps(doc.At(rowEnd).Cell),
                        cells.Select(c => new XElement(W + "tc", CellProps(doc.At(c.End - 1).Cell, doc.CellWidth(c.End - 1, row.Count)),
                            doc.ParagraphEnds(c.Start, c.End).Select(pe => Paragraph(doc, doc.ParaStart(pe), pe, c.Start, c.End))))));
                }
                body.Add(tbl);
                at = table.EndPosition;
                endsInTable = true;
                continue;
            }
            int paragraphEnd = doc.ParaEnd(at);
            if (doc.Chars[paragraphEnd] != Document.RowMark) body.Add(Paragraph(doc, at, paragraphEnd, start, end));
            at = paragraphEnd + 1;
            endsInTable = false;
        }
        if (endsInTable) body.Add(new XElement(W + "p"));
        body.Add(SectionProps(doc.Page));
        return body;
    }

    /// <summary>Whether the range takes in one of the table's cell or row end marks.</summary>
    private static bool CoversMark(Document doc, Range table, int start, int end)
    {
        for (int i = Math.Max(start, table.StartPosition); i < Math.Min(end, table.EndPosition); i++)
            if (Document.IsMark(doc.Chars[i])) return true;
        return false;
    }

    private static XElement Paragraph(Document doc, int paragraphStart, int paragraphEnd, int start, int end)
    {
        var mark = doc.At(paragraphEnd);
        var p = new XElement(W + "p", ParaProps(mark.Para.Remove("emptyRuns"), doc.EffectivePara(paragraphEnd), mark.Run));
        foreach (var empty in EmptyRuns(mark.Para)) p.Add(new XElement(W + "r", RunProps(empty)));
        int from = Math.Max(paragraphStart, start), to = Math.Min(paragraphEnd, end);
        for (int i = from; i < to;)
        {
            var run = doc.At(i).Run;
            int j = i + 1;
            while (j < to && Wd.Same(doc.At(j).Run, run)) j++;
            p.Add(Run(run, doc.Chars.ToString(i, j - i)));
            i = j;
        }
        return p;
    }

    private static XElement Run(Fmt format, string text)
    {
        var run = new XElement(W + "r", RunProps(format));
        var plain = new System.Text.StringBuilder();
        void Flush()
        {
            if (plain.Length == 0) return;
            var t = new XElement(W + "t", plain.ToString());
            if (char.IsWhiteSpace(t.Value[0]) || char.IsWhiteSpace(t.Value[^1])) t.Add(new XAttribute(XNamespace.Xml + "space", "preserve"));
            run.Add(t);
            plain.Clear();
        }
        foreach (char c in text)
        {
            XName? special = c switch { '\t' => W + "tab", '\v' => W + "br", '\u2011' => W + "noBreakHyphen", '\u00AD' => W + "softHyphen", _ => null };
            // Other control characters are dropped here, the page break (12) among them, which
            // Word writes as a w:br of type page.
            if (special is null) { if (c >= ' ' || c == '\n') plain.Append(c); continue; }
            Flush();
            run.Add(new XElement(special));
        }
        Flush();
        return run;
    }
}
