// Stand-in for Microsoft Word (stubs/WordStandIn, see README.md "Stand-ins"): Documents.Open of an
// RTF file, turned into HTML by RtfPipe and read here (parsed by HtmlAgilityPack) as far as RtfPipe
// writes it: paragraph blocks (p, div, h1-h6 in Word's heading styles, li), inline formats from tags
// and inline CSS (strong, em, u, s, sub, sup, span: font-weight, text-decoration, font-size,
// font-family, color, background, text-transform, font-variant), paragraph formats (text-align,
// margin, text-indent, line-height, page-break-before), lists (ul/ol as numbering: bullets,
// numbers), and tables (rows, cells, column widths, borders, background, vertical alignment,
// colspan as a merged cell). An RTF \moMath counts as an equation (OMaths); the program refuses the
// other control words of what Word counts (\pict, \field, \footnote ...) before Word opens the file.
using System.Globalization;
using System.Text;
using System.Text.RegularExpressions;
using System.Xml.Linq;
using HtmlAgilityPack;
using static WordStandIn.Ox;

namespace WordStandIn;

internal sealed partial class HtmlReader
{
    private List<object> _container = [];
    private readonly List<object> _body;
    private PBlock? _current;
    /// <summary>The run format of the block being read, which its paragraph mark takes.</summary>
    private Fmt _blockRun = Fmt.Empty;
    private readonly List<string[]> _lists = [];

    private HtmlReader() => _body = _container;

    internal static void ReadHtml(Document doc, string html)
    {
        var page = new HtmlDocument();
        page.LoadHtml(html);
        var reader = new HtmlReader();
        reader.Walk(page.DocumentNode, Fmt.Empty, Fmt.Empty);
        reader.EndParagraph(false);
        Blocks.Build(doc, reader._body);
        if (reader._lists.Count > 0) doc.Numbering = reader.NumberingPart();
    }

    internal static void ReadRtf(Document doc, string rtf)
    {
        Encoding.RegisterProvider(CodePagesEncodingProvider.Instance);
        foreach (var token in new RtfPipe.Parser(rtf).Tokens())
            if (token is RtfPipe.IWord { Name: "moMath" }) Add(doc, "OMaths", 1);
        ReadHtml(doc, RtfPipe.Rtf.ToHtml(rtf));
    }

    private static void Add(Document doc, string what, int n) => doc.Counts[what] = doc.Counts.GetValueOrDefault(what) + n;

    // ---- walking ----------------------------------------------------------------------------

    private void Walk(HtmlNode node, Fmt run, Fmt para)
    {
        foreach (var child in node.ChildNodes) Node(child, run, para);
    }

    private void Node(HtmlNode node, Fmt run, Fmt para)
    {
        if (node is HtmlTextNode text) { Text(HtmlEntity.DeEntitize(text.Text), run, para); return; }
        if (node.NodeType != HtmlNodeType.Element) return;
        var css = Css(node.GetAttributeValue("style", ""));
        string name = node.Name.ToLowerInvariant();
        run = Inline(name, css, run);
        switch (name)
        {
            case "br": Append("\v", run, para); return;
            case "table": Table(node, run, para); return;
            case "ul" or "ol": List(node, run, para, 0, null); return;
        }
        if (IsBlock(name))
        {
            EndParagraph(false);
            int before = _container.Count;
            var outer = _blockRun;
            _blockRun = run;
            var blockPara = Block(name, css, para);
            Walk(node, run, blockPara);
            EndParagraph(name != "div" && _container.Count == before, blockPara);
            _blockRun = outer;
        }
        else Walk(node, run, para);
    }

    private static bool IsBlock(string name) => name is "p" or "div" or "h1" or "h2" or "h3" or "h4" or "h5" or "h6" or "li";

    private void Text(string text, Fmt run, Fmt para)
    {
        text = Regex.Replace(text, "[ \t\r\n\f]+", " ");
        if (_current is null || !_current.HasText || _current.Runs[^1].Text.EndsWith(' ')) text = text.TrimStart(' ');
        if (text.Length > 0) Append(text, run, para);
    }

    private void Append(string text, Fmt run, Fmt para)
    {
        if (_current is null) { _current = new PBlock { Para = para, Mark = _blockRun }; _container.Add(_current); }
        if (_current.Runs.Count > 0 && Wd.Same(_current.Runs[^1].Run, run))
            _current.Runs[^1] = (_current.Runs[^1].Text + text, run);
        else _current.Runs.Add((text, run));
    }

    /// <summary>Ends the paragraph being filled; with <paramref name="always"/>, makes an empty one
    /// where none is open.</summary>
    private void EndParagraph(bool always, Fmt? para = null)
    {
        if (_current is null)
        {
            if (always) _container.Add(new PBlock { Para = para ?? Fmt.Empty, Mark = _blockRun });
            return;
        }
        if (_current.Runs.Count > 0)
        {
            // A block's closing <br> ends its line, as a browser shows it, and adds no break of its own.
            var (text, run) = _current.Runs[^1];
            text = text.TrimEnd(' ');
            if (text.EndsWith('\v')) text = text[..^1];
            if (text.Length > 0) _current.Runs[^1] = (text, run);
            else _current.Runs.RemoveAt(_current.Runs.Count - 1);
        }
        _current = null;
    }

    // ---- formats ----------------------------------------------------------------------------

    private static Dictionary<string, string> Css(string style)
        => style.Split(';').Select(d => d.Split(':', 2)).Where(d => d.Length == 2)
            .GroupBy(d => d[0].Trim().ToLowerInvariant(), d => d[1].Trim().Trim('\'', '"'))
            .ToDictionary(g => g.Key, g => g.Last());

    private static Fmt Inline(string name, Dictionary<string, string> css, Fmt run)
    {
        run = name switch
        {
            "strong" or "th" => run.SetItem("b", -1),
            "em" => run.SetItem("i", -1),
            "u" => run.SetItem("u", 1),
            "s" => run.SetItem("strike", -1),
            "sup" => run.SetItem("vert", 1),
            "sub" => run.SetItem("vert", 2),
            _ => run,
        };
        foreach (var (key, value) in css)
        {
            switch (key)
            {
                case "font-weight": run = run.SetItem("b", value == "bold" ? -1 : 0); break;
                case "text-decoration":
                    if (value.Contains("underline")) run = run.SetItem("u", 1);
                    if (value == "none") run = run.SetItem("u", 0).SetItem("strike", 0);
                    break;
                case "font-size" when Length(value) is { } size: run = run.SetItem("size", Wd.HalfPoints(size)); break;
                case "font-family": run = Fonts(run, value.Split(',')[0].Trim().Trim('\'', '"')); break;
                case "color" when ColorValue(value) is { } color: run = run.SetItem("color", color); break;
                case "background" when ColorValue(value.Split(' ')[0]) is { } fill && !IsBlock(name) && name is not ("td" or "th" or "table" or "tr"):
                    run = run.SetItem("shd", fill);
                    break;
                case "text-transform" when value == "uppercase": run = run.SetItem("caps", -1); break;
                case "font-variant" when value == "small-caps": run = run.SetItem("smallCaps", -1); break;
            }
        }
        return run;
    }

    private static Fmt Fonts(Fmt run, string family)
    {
        run = run.SetItem("ascii", family).SetItem("hAnsi", family);
        return family.Any(c => c > 0x2E80) ? run.SetItem("eastAsia", family) : run;
    }

    private Fmt Block(string name, Dictionary<string, string> css, Fmt para)
    {
        if (name.Length == 2 && name[0] == 'h' && char.IsDigit(name[1])) para = para.SetItem("style", "Heading" + name[1]);
        foreach (var (key, value) in css)
        {
            switch (key)
            {
                case "text-align" when Alignment(value) is { } jc: para = para.SetItem("jc", jc); break;
                case "margin":
                    var sides = value.Split(' ', StringSplitOptions.RemoveEmptyEntries).Select(v => Length(v)).ToArray();
                    if (sides.Length == 0) break;
                    float?[] four = sides.Length switch
                    {
                        1 => [sides[0], sides[0], sides[0], sides[0]], 2 => [sides[0], sides[1], sides[0], sides[1]],
                        3 => [sides[0], sides[1], sides[2], sides[1]], _ => [sides[0], sides[1], sides[2], sides[3]],
                    };
                    foreach (var (side, v) in new[] { "before", "right", "after", "left" }.Zip(four))
                        if (v is { } points) para = para.SetItem(side, Wd.Points(points));
                    break;
                case "text-indent" when Length(value) is { } first: para = para.SetItem("first", Wd.Points(first)); break;
                case "line-height":
                    if (float.TryParse(value, NumberStyles.Float, CultureInfo.InvariantCulture, out var lines))
                        para = para.SetItem("lineRule", 5).SetItem("line", Wd.Points(lines * 12));
                    else if (Length(value) is { } exactly) para = para.SetItem("lineRule", 4).SetItem("line", Wd.Points(exactly));
                    break;
                case "page-break-before" when value == "always": para = para.SetItem("pageBreak", -1); break;
            }
        }
        return para;
    }

    private static int? Alignment(string value) => value.ToLowerInvariant() switch
    {
        "left" => 0, "center" => 1, "right" => 2, "justify" => 3, _ => null,
    };

    /// <summary>A CSS length (pt, or px as 96 an inch) in points; null for anything else.</summary>
    private static float? Length(string value)
    {
        var m = Regex.Match(value.Trim().ToLowerInvariant(), @"^(-?[0-9]*\.?[0-9]+)(pt|px)?$");
        if (!m.Success) return null;
        float n = float.Parse(m.Groups[1].Value, CultureInfo.InvariantCulture);
        return m.Groups[2].Value == "pt" ? n : n * 0.75f;
    }

    /// <summary>A CSS colour (#RRGGBB or #RGB) as Word's (0x00BBGGRR); null for anything else.</summary>
    private static int? ColorValue(string value)
    {
        value = value.Trim().ToLowerInvariant();
        int? rgb = null;
        if (value.StartsWith('#') && value.Length is 4 or 7 && int.TryParse(value[1..], NumberStyles.HexNumber, CultureInfo.InvariantCulture, out var hex))
            rgb = value.Length == 7 ? hex : ((hex >> 8) & 0xF) * 0x110000 + ((hex >> 4) & 0xF) * 0x1100 + (hex & 0xF) * 0x11;
        return rgb is { } c ? Color($"{c:X6}") : null;
    }

    /// <summary>A CSS border ("1px solid #000") as Word's: line style, width in eighths of a point
    /// (the nearest of Word's widths), colour.</summary>
    private static Border? BorderValue(string value)
    {
        int style = -1, width = 4, color = Wd.Auto;
        foreach (var part in value.ToLowerInvariant().Split(' ', StringSplitOptions.RemoveEmptyEntries))
        {
            if (part is "none") style = 0;
            else if (part is "solid" or "dotted" or "dashed" or "double" or "groove" or "ridge" or "inset" or "outset")
                style = part switch { "solid" => 1, "dotted" => 2, "dashed" => 3, "double" => 7, "groove" => 22, "ridge" => 21, "inset" => 24, _ => 23 };
            else if (Length(part) is { } points)
                width = new[] { 2, 4, 6, 8, 12, 18, 24, 36, 48 }.MinBy(w => Math.Abs(w - points * 8));
            else if (ColorValue(part) is { } c) color = c;
        }
        return style < 0 ? null : new Border(style, width, color);
    }

    // ---- lists ------------------------------------------------------------------------------

    private void List(HtmlNode list, Fmt run, Fmt para, int depth, int? numId)
    {
        EndParagraph(false);
        if (numId is null)
        {
            _lists.Add(new string[9]);
            numId = _lists.Count;
        }
        var kinds = _lists[numId.Value - 1];
        if (depth < 9) kinds[depth] ??= list.Name.Equals("ol", StringComparison.OrdinalIgnoreCase) ? "decimal" : "bullet";
        foreach (var item in list.ChildNodes.Where(n => n.NodeType == HtmlNodeType.Element))
        {
            var name = item.Name.ToLowerInvariant();
            if (name is "ul" or "ol") { List(item, run, para, depth + 1, numId); continue; }
            if (name != "li") { Node(item, run, para); continue; }
            var css = Css(item.GetAttributeValue("style", ""));
            var itemPara = Block("li", css, para).SetItem("numId", numId.Value).SetItem("ilvl", Math.Min(depth, 8));
            var itemRun = Inline("li", css, run);
            EndParagraph(false);
            int before = _container.Count;
            var outer = _blockRun;
            _blockRun = itemRun;
            foreach (var child in item.ChildNodes)
            {
                if (child.NodeType == HtmlNodeType.Element && child.Name.ToLowerInvariant() is "ul" or "ol")
                    List(child, run, para, depth + 1, numId);
                else Node(child, itemRun, itemPara);
            }
            if (_container.Count == before) EndParagraph(true, itemPara);
            EndParagraph(false);
            _blockRun = outer;
        }
    }

    private XElement NumberingPart()
    {
        var root = new XElement(W + "numbering", new XAttribute(XNamespace.Xmlns + "w", W));
        for (int n = 1; n <= _lists.Count; n++)
        {
            var kinds = _lists[n - 1];
            var top = kinds.FirstOrDefault(k => k is not null) ?? "bullet";
            root.Add(new XElement(W + "abstractNum", new XAttribute(W + "abstractNumId", n - 1),
                new XElement(W + "multiLevelType", new XAttribute(W + "val", "hybridMultilevel")),
                Enumerable.Range(0, 9).Select(level =>
                {
                    var kind = kinds[level] ?? top;
                    return new XElement(W + "lvl", new XAttribute(W + "ilvl", level),
                        new XElement(W + "start", new XAttribute(W + "val", 1)),
                        new XElement(W + "numFmt", new XAttribute(W + "val", kind)),
                        new XElement(W + "lvlText", new XAttribute(W + "val", kind == "bullet" ? "•" : $"%{level + 1}.")),
                        new XElement(W + "lvlJc", new XAttribute(W + "val", "left")),
                        new XElement(W + "pPr", new XElement(W + "ind", new XAttribute(W + "left", 720 * (level + 1)), new XAttribute(W + "hanging", 360))));
                })));
        }
        for (int n = 1; n <= _lists.Count; n++)
            root.Add(new XElement(W + "num", new XAttribute(W + "numId", n), new XElement(W + "abstractNumId", new XAttribute(W + "val", n - 1))));
        return root;
    }

    // ---- tables -----------------------------------------------------------------------------

    private void Table(HtmlNode node, Fmt run, Fmt para)
    {
        EndParagraph(false);
        // A table inside a table cell throws here, unlike Word, which opens nested tables.
        if (!ReferenceEquals(_container, _body)) throw Wd.Nested();
        var css = Css(node.GetAttributeValue("style", ""));
        var table = new TBlock { Table = Fmt.Empty.Add("fixed", 0).Add("look", 0x04A0).Add("borders", new Border(0, 4, Wd.Auto)) };
        if (css.GetValueOrDefault("border") is { } border && BorderValue(border) is { } all) table.Table = table.Table.SetItem("borders", all);
        var columns = node.Descendants("col").Select(c => Length(Css(c.GetAttributeValue("style", "")).GetValueOrDefault("width") ?? "")).ToList();
        var rows = node.ChildNodes.Where(n => n.Name is "tr").Select(r => (Row: r, Head: false))
            .Concat(node.ChildNodes.Where(n => n.Name is "thead" or "tbody").SelectMany(g => g.ChildNodes.Where(r => r.Name == "tr").Select(r => (Row: r, Head: g.Name == "thead"))));
        foreach (var (tr, head) in rows)
        {
            var rowFmt = head ? Fmt.Empty.Add("header", -1) : Fmt.Empty;
            var cells = new List<CBlock>();
            int column = 0;
            foreach (var td in tr.ChildNodes.Where(n => n.Name is "td" or "th"))
            {
                var cell = Cell(td, run, para, columns.ElementAtOrDefault(column));
                cells.Add(cell);
                column += cell.Cell.GetValueOrDefault("gridSpan") as int? ?? 1;
            }
            if (cells.Count > 0) table.Rows.Add((rowFmt, cells));
        }
        _body.Add(table);
    }

    private CBlock Cell(HtmlNode td, Fmt run, Fmt para, float? columnWidth)
    {
        var css = Css(td.GetAttributeValue("style", ""));
        var cell = new CBlock();
        if (((css.TryGetValue("width", out var w) ? Length(w) : null) ?? columnWidth) is { } width)
            cell.Cell = cell.Cell.SetItem("width", Wd.Points(width));
        var background = css.GetValueOrDefault("background");
        if ((background is null ? null : ColorValue(background.Split(' ')[0])) is { } fill)
            cell.Cell = cell.Cell.SetItem("shd", fill).SetItem("texture", 0);
        if (css.GetValueOrDefault("vertical-align") is { } vAlign)
            cell.Cell = cell.Cell.SetItem("vAlign", vAlign.ToLowerInvariant() switch { "middle" => 1, "bottom" => 3, _ => 0 });
        if (css.TryGetValue("border", out var all) && BorderValue(all) is { } every)
            foreach (var side in Sides) cell.Cell = cell.Cell.SetItem("b" + side, every);
        foreach (var side in Sides)
            if (css.TryGetValue("border-" + side, out var one) && BorderValue(one) is { } border) cell.Cell = cell.Cell.SetItem("b" + side, border);
        if (td.GetAttributeValue("colspan", 1) is var span and > 1) cell.Cell = cell.Cell.SetItem("gridSpan", span);
        var outer = _container;
        var outerRun = _blockRun;
        _container = [];
        var cellPara = Block(td.Name, css, para);
        if (td.Name == "th" && !cellPara.ContainsKey("jc")) cellPara = cellPara.SetItem("jc", 1);
        _blockRun = Inline(td.Name, css, run);
        Walk(td, _blockRun, cellPara);
        EndParagraph(false);
        _blockRun = outerRun;
        cell.Paragraphs.AddRange(_container.OfType<PBlock>());
        _container = outer;
        return cell;
    }
}
