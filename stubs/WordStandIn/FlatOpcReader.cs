// Stand-in for Microsoft Word (stubs/WordStandIn, see README.md "Stand-ins"): Documents.Open of a
// flat-OPC package (what WordOpenXML gives, as the program writes it to a .xml file): the body's
// paragraphs, runs and tables with their formats, the styles, settings, font table and numbering
// parts, and the section's page setup.
using System.Runtime.InteropServices;
using System.Xml.Linq;
using static WordStandIn.Ox;

namespace WordStandIn;

internal static class FlatOpcReader
{
    private static readonly string[] NotText = ["del", "moveFrom", "drawing", "pict", "object", "txbxContent", "fldChar", "instrText"];

    internal static void Read(Document doc, XDocument package)
    {
        var parts = package.Root?.Elements(FlatOpc.Pkg + "part").ToDictionary(p => (string?)p.Attribute(FlatOpc.Pkg + "name") ?? "", StringComparer.OrdinalIgnoreCase)
            ?? throw Corrupt();
        XElement? Root(string name) => parts.GetValueOrDefault(name)?.Element(FlatOpc.Pkg + "xmlData")?.Elements().FirstOrDefault();
        var body = Root("/word/document.xml")?.Element(W + "body") ?? throw Corrupt();
        if (Root("/word/styles.xml") is { } styles) doc.StylesRoot = new XElement(styles);
        if (Root("/word/settings.xml") is { } settings) doc.Settings = new XElement(settings);
        if (Root("/word/fontTable.xml") is { } fonts) doc.FontTable = new XElement(fonts);
        if (Root("/word/numbering.xml") is { } numbering) doc.Numbering = new XElement(numbering);
        doc.Page = ReadSection(body.Element(W + "sectPr"));
        Blocks.Build(doc, ReadBlocks(body));
    }

    private static COMException Corrupt() => new("Word found unreadable content in the file.", unchecked((int)0x800A1066));

    private static IEnumerable<object> ReadBlocks(XElement container)
    {
        foreach (var e in container.Elements())
        {
            if (e.Name == W + "p") yield return ReadParagraph(e);
            else if (e.Name == W + "tbl") yield return ReadTable(e);
            else if (e.Name == W + "sdt" || e.Name == W + "customXml" || e.Name == W + "sdtContent")
                foreach (var inner in ReadBlocks(e.Name == W + "sdt" ? e.Element(W + "sdtContent") ?? e : e)) yield return inner;
        }
    }

    private static PBlock ReadParagraph(XElement p)
    {
        var pPr = p.Element(W + "pPr");
        var block = new PBlock { Para = ReadPara(pPr), Mark = ReadRun(pPr?.Element(W + "rPr")) };
        foreach (var r in p.Descendants(W + "r").Where(r => !r.Ancestors().TakeWhile(a => a != p).Any(a => NotText.Contains(a.Name.LocalName))))
        {
            var text = string.Concat(r.Elements().Select(e => e.Name.LocalName switch
            {
                "t" => e.Value, "tab" => "\t", "br" or "cr" => "\v", "noBreakHyphen" => "\u2011", "softHyphen" => "\u00AD", _ => "",
            }));
            var format = ReadRun(r.Element(W + "rPr"));
            if (text.Length == 0) block.EmptyRuns.Add(format);
            else block.Runs.Add((text, format));
        }
        return block;
    }

    private static TBlock ReadTable(XElement tbl)
    {
        var table = new TBlock { Table = Ox.ReadTable(tbl.Element(W + "tblPr")) };
        foreach (var tr in tbl.Elements(W + "tr"))
        {
            var cells = new List<CBlock>();
            foreach (var tc in tr.Elements(W + "tc"))
            {
                // A cell that holds a table throws here, though Word opens nested tables.
                if (tc.Descendants(W + "tbl").Any()) throw Wd.Nested();
                var cell = new CBlock { Cell = ReadCell(tc.Element(W + "tcPr")) };
                cell.Paragraphs.AddRange(ReadBlocks(tc).OfType<PBlock>());
                cells.Add(cell);
            }
            table.Rows.Add((ReadRow(tr.Element(W + "trPr")), cells));
        }
        return table;
    }
}
