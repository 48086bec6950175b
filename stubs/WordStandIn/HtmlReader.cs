// Stand-in for Microsoft Word (stubs/WordStandIn, see README.md "Stand-ins"): Documents.Open of an
// HTML file (parsed by HtmlAgilityPack) or an RTF file (turned into HTML by RtfPipe). Paragraph
// blocks (p, div, h1-h6 in Word's heading styles, li ...), inline formats from tags and inline CSS
// (b, i, u, s, sub, sup, font, span: font-weight, font-style, text-decoration, font-size,
// font-family, color, background, vertical-align), paragraph formats (text-align, margins,
// text-indent, line-height, page-break-before), lists (ul/ol as numbering: bullets, numbers), and
// tables (rows, cells, widths, borders, background, vertical alignment, padding, colspan as a
// merged cell). What Word would keep in its counted collections is counted: img (InlineShapes, or
// Shapes when floated or positioned), MathML (OMaths), links and Word's field markup (Fields),
// ins/del (Revisions), Word's comment, footnote and endnote markup (Comments, Footnotes,
// Endnotes), w:sdt (ContentControls). For RTF those counts come from its control words instead:
// \pict, \shp, \field, \annotation, \footnote (\ftnalt for an endnote), \revised, \deleted, \moMath.
using System.Globalization;
using System.Text;
using System.Text.RegularExpressions;
using System.Xml.Linq;
using HtmlAgilityPack;
using static WordStandIn.Ox;

namespace WordStandIn;

internal sealed partial class HtmlReader
{
    private readonly Document _doc;
    private readonly bool _count;
    private List<object> _container = [];
    private readonly List<object> _body;
    private PBlock? _current;
    /// <summary>The run format of the block being read, which its paragraph mark takes.</summary>
    private Fmt _blockRun = Fmt.Empty;
    private readonly List<string[]> _lists = [];

    private HtmlReader(Document doc, bool count) { _doc = doc; _count = count; _body = _container; }

    internal static void ReadHtml(Document doc, string html, bool count = true)
    {
        var page = new HtmlDocument();
        page.LoadHtml(html);
        var reader = new HtmlReader(doc, count);
        reader.Walk(page.DocumentNode.SelectSingleNode("//body") ?? page.DocumentNode, Fmt.Empty, Fmt.Empty);
        reader.EndParagraph(false);
        Blocks.Build(doc, reader._body);
        if (reader._lists.Count > 0) doc.Numbering = reader.NumberingPart();
    }

    internal static void ReadRtf(Document doc, string rtf)
    {
        Encoding.RegisterProvider(CodePagesEncodingProvider.Instance);
        int depth = 0, footnoteDepth = -1;
        foreach (var token in new RtfPipe.Parser(rtf).Tokens())
        {
            if (token is RtfPipe.Group) depth++;
            else if (token is RtfPipe.GroupEnd) { if (depth-- == footnoteDepth) footnoteDepth = -1; }
            else if (token is RtfPipe.IWord word)
            {
                string? what = word.Name switch
                {
                    "pict" or "object" => "InlineShapes", "shp" => "Shapes", "field" => "Fields", "annotation" => "Comments",
                    "revised" or "deleted" => "Revisions", "moMath" or "mmath" => "OMaths", "footnote" => "Footnotes", _ => null,
                };
                if (word.Name == "footnote") footnoteDepth = depth;
                if (word.Name == "ftnalt" && footnoteDepth == depth) { Add(doc, "Footnotes", -1); what = "Endnotes"; }
                if (what is not null) Add(doc, what, 1);
            }
        }
        ReadHtml(doc, RtfPipe.Rtf.ToHtml(rtf), count: false);
    }

    private static void Add(Document doc, string what, int n) => doc.Counts[what] = doc.Counts.GetValueOrDefault(what) + n;
    private void Count(string what) { if (_count) Add(_doc, what, 1); }

    // ---- walking ----------------------------------------------------------------------------

    private void Walk(HtmlNode node, Fmt run, Fmt para)
    {
        foreach (var child in node.ChildNodes) Node(child, run, para);
    }

    private void Node(HtmlNode node, Fmt run, Fmt para)
    {
        if (node is HtmlCommentNode comment)
        {
            if (_count) Add(_doc, "Fields", Regex.Matches(comment.Comment, "mso-element:\\s*field-begin").Count);
            return;
        }
        if (node is HtmlTextNode text) { Text(HtmlEntity.DeEntitize(text.Text), run, para, Pre(node)); return; }
        if (node.NodeType != HtmlNodeType.Element) return;
        var css = Css(node.GetAttributeValue("style", ""));
        string name = node.Name.ToLowerInvariant();
        switch (css.GetValueOrDefault("mso-element"))
        {
            case "comment": Count("Comments"); return;
            case "footnote" or "endnote" or "comment-list" or "footnote-list" or "endnote-list": return;
        }
        if (css.ContainsKey("mso-footnote-id")) { Count("Footnotes"); return; }
        if (css.ContainsKey("mso-endnote-id")) { Count("Endnotes"); return; }
        if (css.ContainsKey("mso-field-code")) Count("Fields");
        run = Inline(name, node, css, run);
        switch (name)
        {
            case "script" or "style" or "head" or "title" or "meta" or "link" or "noscript" or "template" or "xml": return;
            case "br": Append("\v", run, para); return;
            case "img":
                Count(css.GetValueOrDefault("float") is "left" or "right" || css.GetValueOrDefault("position") is "absolute" or "fixed"
                    || node.GetAttributeValue("align", "") is "left" or "right" ? "Shapes" : "InlineShapes");
                return;
            case "math": Count("OMaths"); return;
            case "hr": EndParagraph(false); return;
            case "table": Table(node, run, para); return;
            case "ul" or "ol": List(node, run, para, 0, null); return;
            case "w:sdt": Count("ContentControls"); break;
            case "a" when node.GetAttributeValue("href", "") is { Length: > 0 }: Count("Fields"); break;
            case "ins" or "del": Count("Revisions"); break;
        }
        if (IsBlock(name))
        {
            EndParagraph(false);
            int before = _container.Count;
            var outer = _blockRun;
            _blockRun = run;
            var blockPara = Block(name, node, css, para, run);
            Walk(node, run, blockPara);
            EndParagraph(name != "div" && _container.Count == before, blockPara);
            _blockRun = outer;
        }
        else Walk(node, run, para);
    }

    private static bool IsBlock(string name) => name is "p" or "div" or "h1" or "h2" or "h3" or "h4" or "h5" or "h6" or "li"
        or "blockquote" or "pre" or "address" or "center" or "dt" or "dd" or "dl" or "section" or "article" or "header"
        or "footer" or "main" or "nav" or "aside" or "figure" or "figcaption" or "form" or "fieldset" or "caption";

    private static bool Pre(HtmlNode node) => node.Ancestors().Any(a => a.Name is "pre" or "xmp" or "textarea");

    private void Text(string text, Fmt run, Fmt para, bool pre)
    {
        if (pre)
        {
            var lines = text.Replace("\r\n", "\n").Split('\n');
            for (int i = 0; i < lines.Length; i++)
            {
                if (i > 0) EndParagraph(true);
                Append(lines[i], run, para);
            }
            return;
        }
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
            .GroupBy(d => d[0].Trim().ToLowerInvariant(), d => d[1].Replace("!important", "").Trim().Trim('\'', '"'))
            .ToDictionary(g => g.Key, g => g.Last());

    private static Fmt Inline(string name, HtmlNode node, Dictionary<string, string> css, Fmt run)
    {
        run = name switch
        {
            "b" or "strong" or "th" => run.SetItem("b", -1),
            "i" or "em" or "cite" or "dfn" or "var" or "address" => run.SetItem("i", -1),
            "u" => run.SetItem("u", 1),
            "s" or "strike" => run.SetItem("strike", -1),
            "sup" => run.SetItem("vert", 1),
            "sub" => run.SetItem("vert", 2),
            "code" or "tt" or "kbd" or "samp" or "pre" => Fonts(run, "Courier New"),
            _ => run,
        };
        if (name == "font")
        {
            if (node.GetAttributeValue("face", "") is { Length: > 0 } face) run = Fonts(run, face.Split(',')[0].Trim());
            if (int.TryParse(node.GetAttributeValue("size", ""), out var size))
                run = run.SetItem("size", new[] { 7.5f, 10f, 12f, 13.5f, 18f, 24f, 36f }[Math.Clamp(size, 1, 7) - 1]);
            if (ColorValue(node.GetAttributeValue("color", "")) is { } color) run = run.SetItem("color", color);
        }
        foreach (var (key, value) in css)
        {
            switch (key)
            {
                case "font-weight": run = run.SetItem("b", value is "bold" or "bolder" || int.TryParse(value, out var w) && w >= 600 ? -1 : 0); break;
                case "font-style": run = run.SetItem("i", value is "italic" or "oblique" ? -1 : 0); break;
                case "text-decoration" or "text-decoration-line":
                    if (value.Contains("underline")) run = run.SetItem("u", 1);
                    if (value.Contains("line-through")) run = run.SetItem("strike", -1);
                    if (value == "none") run = run.SetItem("u", 0).SetItem("strike", 0);
                    break;
                case "font-size" when FontSize(value, run.GetValueOrDefault("size") as float? ?? 12f) is { } size: run = run.SetItem("size", Wd.HalfPoints(size)); break;
                case "font-family": run = Fonts(run, value.Split(',')[0].Trim().Trim('\'', '"')); break;
                case "mso-fareast-font-family": run = run.SetItem("eastAsia", value.Split(',')[0].Trim().Trim('\'', '"')); break;
                case "color" when ColorValue(value) is { } color: run = run.SetItem("color", color); break;
                case "background" or "background-color" or "mso-highlight" when ColorValue(value.Split(' ')[0]) is { } fill && !IsBlock(name) && name is not ("td" or "th" or "table" or "tr" or "body" or "html"):
                    run = run.SetItem("shd", fill);
                    break;
                case "vertical-align" when value is "super" or "sub": run = run.SetItem("vert", value == "super" ? 1 : 2); break;
                case "display" when value == "none": run = run.SetItem("vanish", -1); break;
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

    private Fmt Block(string name, HtmlNode node, Dictionary<string, string> css, Fmt para, Fmt run)
    {
        if (name.Length == 2 && name[0] == 'h' && char.IsDigit(name[1])) para = para.SetItem("style", "Heading" + name[1]);
        if (name == "center") para = para.SetItem("jc", 1);
        if (name == "blockquote") para = para.SetItem("left", 36f);
        if (Alignment(node.GetAttributeValue("align", "")) is { } align) para = para.SetItem("jc", align);
        float fontSize = run.GetValueOrDefault("size") as float? ?? 12f;
        foreach (var (key, value) in css)
        {
            switch (key)
            {
                case "text-align" when Alignment(value) is { } jc: para = para.SetItem("jc", jc); break;
                case "margin":
                    var sides = value.Split(' ', StringSplitOptions.RemoveEmptyEntries).Select(v => Length(v, fontSize)).ToArray();
                    if (sides.Length == 0) break;
                    float?[] four = sides.Length switch
                    {
                        1 => [sides[0], sides[0], sides[0], sides[0]], 2 => [sides[0], sides[1], sides[0], sides[1]],
                        3 => [sides[0], sides[1], sides[2], sides[1]], _ => [sides[0], sides[1], sides[2], sides[3]],
                    };
                    foreach (var (side, v) in new[] { "before", "right", "after", "left" }.Zip(four))
                        if (v is { } points) para = para.SetItem(side, Wd.Points(points));
                    break;
                case "margin-top" when Length(value, fontSize) is { } top: para = para.SetItem("before", Wd.Points(top)); break;
                case "margin-bottom" when Length(value, fontSize) is { } bottom: para = para.SetItem("after", Wd.Points(bottom)); break;
                case "margin-left" when Length(value, fontSize) is { } left: para = para.SetItem("left", Wd.Points(left)); break;
                case "margin-right" when Length(value, fontSize) is { } right: para = para.SetItem("right", Wd.Points(right)); break;
                case "text-indent" when Length(value, fontSize) is { } first: para = para.SetItem("first", Wd.Points(first)); break;
                case "line-height":
                    if (value.EndsWith('%') && float.TryParse(value[..^1], NumberStyles.Float, CultureInfo.InvariantCulture, out var percent))
                        para = para.SetItem("lineRule", 5).SetItem("line", Wd.Points(percent / 100 * 12));
                    else if (float.TryParse(value, NumberStyles.Float, CultureInfo.InvariantCulture, out var lines))
                        para = para.SetItem("lineRule", 5).SetItem("line", Wd.Points(lines * 12));
                    else if (Length(value, fontSize) is { } exactly) para = para.SetItem("lineRule", 4).SetItem("line", Wd.Points(exactly));
                    break;
                case "page-break-before" when value == "always": para = para.SetItem("pageBreak", -1); break;
            }
        }
        return para;
    }

    private static int? Alignment(string value) => value.ToLowerInvariant() switch
    {
        "left" => 0, "center" or "middle" => 1, "right" => 2, "justify" => 3, _ => null,
    };

    /// <summary>A CSS length in points (px as 96 a inch); null for what is relative to a box.</summary>
    private static float? Length(string value, float fontSize)
    {
        var m = Regex.Match(value.Trim().ToLowerInvariant(), @"^(-?[0-9]*\.?[0-9]+)(pt|px|em|in|cm|mm|pc)?$");
        if (!m.Success) return value.Trim() is "0" or "auto" ? 0f : null;
        float n = float.Parse(m.Groups[1].Value, CultureInfo.InvariantCulture);
        return m.Groups[2].Value switch
        {
            "pt" => n, "em" => n * fontSize, "in" => n * 72, "cm" => n * 72 / 2.54f, "mm" => n * 72 / 25.4f, "pc" => n * 12, _ => n * 0.75f,
        };
    }

    private static float? FontSize(string value, float current) => value switch
    {
        "xx-small" => 7f, "x-small" => 7.5f, "small" => 10f, "medium" => 12f, "large" => 13.5f, "x-large" => 18f, "xx-large" => 24f,
        _ when value.EndsWith('%') && float.TryParse(value[..^1], NumberStyles.Float, CultureInfo.InvariantCulture, out var p) => current * p / 100,
        _ => Length(value, current),
    };

    private static readonly Dictionary<string, int> Named = new(StringComparer.OrdinalIgnoreCase)
    {
        ["black"] = 0x000000, ["white"] = 0xFFFFFF, ["red"] = 0xFF0000, ["green"] = 0x008000, ["blue"] = 0x0000FF,
        ["yellow"] = 0xFFFF00, ["gray"] = 0x808080, ["grey"] = 0x808080, ["silver"] = 0xC0C0C0, ["maroon"] = 0x800000,
        ["navy"] = 0x000080, ["olive"] = 0x808000, ["purple"] = 0x800080, ["teal"] = 0x008080, ["aqua"] = 0x00FFFF,
        ["cyan"] = 0x00FFFF, ["fuchsia"] = 0xFF00FF, ["magenta"] = 0xFF00FF, ["lime"] = 0x00FF00, ["orange"] = 0xFFA500,
    };

    /// <summary>A CSS colour as Word's (0x00BBGGRR); automatic for windowtext; null for none.</summary>
    private static int? ColorValue(string value)
    {
        value = value.Trim().ToLowerInvariant();
        int? rgb = null;
        if (value is "windowtext" or "auto") return Wd.Auto;
        if (Named.TryGetValue(value, out var named)) rgb = named;
        else if (value.StartsWith('#') && value.Length is 4 or 7 && int.TryParse(value[1..], NumberStyles.HexNumber, CultureInfo.InvariantCulture, out var hex))
            rgb = value.Length == 7 ? hex : ((hex >> 8) & 0xF) * 0x110000 + ((hex >> 4) & 0xF) * 0x1100 + (hex & 0xF) * 0x11;
        else if (Regex.Match(value, @"^rgba?\(\s*(\d+)\s*,\s*(\d+)\s*,\s*(\d+)") is { Success: true } m)
            rgb = int.Parse(m.Groups[1].Value) << 16 | int.Parse(m.Groups[2].Value) << 8 | int.Parse(m.Groups[3].Value);
        return rgb is { } c ? Color($"{c:X6}") : null;
    }

    /// <summary>A CSS border ("1px solid #000") as Word's: line style, width in eighths of a point
    /// (the nearest of Word's widths), colour.</summary>
    private static Border? BorderValue(string value)
    {
        int style = -1, width = 4, color = Wd.Auto;
        foreach (var part in value.ToLowerInvariant().Split(' ', StringSplitOptions.RemoveEmptyEntries))
        {
            if (part is "none" or "hidden") style = 0;
            else if (part is "solid" or "dotted" or "dashed" or "double" or "groove" or "ridge" or "inset" or "outset")
                style = part switch { "solid" => 1, "dotted" => 2, "dashed" => 3, "double" => 7, "groove" => 22, "ridge" => 21, "inset" => 24, _ => 23 };
            else if ((part switch { "thin" => 0.75f, "medium" => 2.25f, "thick" => 3.75f, _ => Length(part, 12) }) is { } points)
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
            var itemPara = Block("li", item, css, para, run).SetItem("numId", numId.Value).SetItem("ilvl", Math.Min(depth, 8));
            var itemRun = Inline("li", item, css, run);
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
        if (!ReferenceEquals(_container, _body)) throw Blocks.Nested();
        var css = Css(node.GetAttributeValue("style", ""));
        var table = new TBlock { Table = Fmt.Empty.Add("fixed", 0).Add("look", 0x04A0) };
        int frame = node.GetAttributeValue("border", 0);
        table.Table = table.Table.SetItem("borders", frame > 0 ? new Border(1, 4, Wd.Auto) : new Border(0, 4, Wd.Auto));
        if (css.GetValueOrDefault("border") is { } border && BorderValue(border) is { } all) table.Table = table.Table.SetItem("borders", all);
        if (Length(node.GetAttributeValue("cellpadding", "x"), 12) is { } padding)
            foreach (var side in new[] { "top", "bottom", "leftPad", "rightPad" }) table.Table = table.Table.SetItem(side, Wd.Points(padding));
        if (Length(node.GetAttributeValue("cellspacing", "x"), 12) is { } spacing && spacing > 0) table.Table = table.Table.SetItem("tblSpacing", Wd.Points(spacing));
        if ((Alignment(node.GetAttributeValue("align", "")) ?? (css.GetValueOrDefault("margin-left") == "auto" ? 1 : null)) is { } jc) table.Table = table.Table.SetItem("jc", jc);
        if (css.GetValueOrDefault("margin-left") is { } indent && Length(indent, 12) is { } ind && indent != "auto") table.Table = table.Table.SetItem("ind", Wd.Points(ind));
        var pending = new Dictionary<int, (int Rows, Fmt Cell)>();
        var columns = node.Descendants("col").Select(c => Length(Css(c.GetAttributeValue("style", "")).GetValueOrDefault("width") ?? c.GetAttributeValue("width", "x"), 12)).ToList();
        var rows = node.ChildNodes.Where(n => n.Name is "tr").Select(r => (Row: r, Head: false))
            .Concat(node.ChildNodes.Where(n => n.Name is "thead" or "tbody" or "tfoot").SelectMany(g => g.ChildNodes.Where(r => r.Name == "tr").Select(r => (Row: r, Head: g.Name == "thead"))));
        foreach (var (tr, head) in rows)
        {
            var rowFmt = head ? Fmt.Empty.Add("header", -1) : Fmt.Empty;
            if (Length(tr.GetAttributeValue("height", "x"), 12) is { } height) rowFmt = rowFmt.SetItem("height", Wd.Points(height)).SetItem("heightRule", 1);
            var cells = new List<CBlock>();
            int column = 0;
            void Continue()
            {
                while (pending.TryGetValue(column, out var span))
                {
                    cells.Add(new CBlock { Cell = span.Cell.SetItem("vMerge", "continue") });
                    pending[column] = (span.Rows - 1, span.Cell);
                    if (span.Rows <= 1) pending.Remove(column);
                    column += span.Cell.GetValueOrDefault("gridSpan") as int? ?? 1;
                }
            }
            foreach (var td in tr.ChildNodes.Where(n => n.Name is "td" or "th"))
            {
                Continue();
                var cell = Cell(td, run, para, columns.ElementAtOrDefault(column));
                int rowSpan = td.GetAttributeValue("rowspan", 1);
                if (rowSpan > 1)
                {
                    cell.Cell = cell.Cell.SetItem("vMerge", "restart");
                    pending[column] = (rowSpan - 1, cell.Cell.Remove("vMerge"));
                }
                cells.Add(cell);
                column += cell.Cell.GetValueOrDefault("gridSpan") as int? ?? 1;
            }
            Continue();
            if (cells.Count > 0) table.Rows.Add((rowFmt, cells));
        }
        _body.Add(table);
    }

    private CBlock Cell(HtmlNode td, Fmt run, Fmt para, float? columnWidth)
    {
        var css = Css(td.GetAttributeValue("style", ""));
        var cell = new CBlock();
        if ((Length(td.GetAttributeValue("width", "x"), 12) ?? (css.TryGetValue("width", out var w) ? Length(w, 12) : null) ?? columnWidth) is { } width)
            cell.Cell = cell.Cell.SetItem("width", Wd.Points(width));
        var background = css.GetValueOrDefault("background-color") ?? css.GetValueOrDefault("background");
        if ((ColorValue(td.GetAttributeValue("bgcolor", "")) ?? (background is null ? null : ColorValue(background.Split(' ')[0]))) is { } fill)
            cell.Cell = cell.Cell.SetItem("shd", fill).SetItem("texture", 0);
        if ((td.GetAttributeValue("valign", "") is { Length: > 0 } valign ? valign : css.GetValueOrDefault("vertical-align")) is { } vAlign)
            cell.Cell = cell.Cell.SetItem("vAlign", vAlign.ToLowerInvariant() switch { "middle" or "center" => 1, "bottom" => 3, _ => 0 });
        if (css.TryGetValue("border", out var all) && BorderValue(all) is { } every)
            foreach (var side in new[] { "top", "left", "bottom", "right" }) cell.Cell = cell.Cell.SetItem("b" + side, every);
        foreach (var side in new[] { "top", "left", "bottom", "right" })
            if (css.TryGetValue("border-" + side, out var one) && BorderValue(one) is { } border) cell.Cell = cell.Cell.SetItem("b" + side, border);
        if (td.GetAttributeValue("colspan", 1) is var span and > 1) cell.Cell = cell.Cell.SetItem("gridSpan", span);
        var outer = _container;
        var outerRun = _blockRun;
        _container = [];
        var cellPara = Block(td.Name, td, css, para, run);
        if (td.Name == "th" && !cellPara.ContainsKey("jc")) cellPara = cellPara.SetItem("jc", 1);
        _blockRun = Inline(td.Name, td, css, run);
        Walk(td, _blockRun, cellPara);
        EndParagraph(false);
        _blockRun = outerRun;
        if (_container.OfType<TBlock>().Any()) throw Blocks.Nested();
        cell.Paragraphs.AddRange(_container.OfType<PBlock>());
        _container = outer;
        return cell;
    }
}
