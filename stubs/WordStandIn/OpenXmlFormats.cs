// Stand-in for Microsoft Word (stubs/WordStandIn, see README.md "Stand-ins"): the formats of
// Formats.cs as WordprocessingML's property elements (rPr, pPr, tcPr, trPr, tblPr, sectPr), both
// ways: written into WordOpenXML and read back from a package that Documents.Open opens, so that
// what one writes the other reads again.
using System.Collections.Immutable;
using System.Globalization;
using System.Xml.Linq;

namespace WordStandIn;

internal static class Ox
{
    internal static readonly XNamespace W = "http://schemas.openxmlformats.org/wordprocessingml/2006/main";

    private static readonly string[] Toggles = ["b", "i", "caps", "smallCaps", "strike", "dstrike", "outline", "shadow", "emboss", "vanish"];
    private static readonly Dictionary<int, string> Underlines = new()
    {
        [0] = "none", [1] = "single", [2] = "words", [3] = "double", [4] = "dotted", [6] = "thick", [7] = "dash",
        [9] = "dotDash", [10] = "dotDotDash", [11] = "wave", [20] = "dottedHeavy", [23] = "dashedHeavy",
        [25] = "dashDotHeavy", [26] = "dashDotDotHeavy", [27] = "wavyHeavy", [39] = "dashLong", [43] = "wavyDouble",
        [55] = "dashLongHeavy",
    };
    private static readonly string[] LineStyles =
    [
        "nil", "single", "dotted", "dashSmallGap", "dashed", "dotDash", "dotDotDash", "double", "triple",
        "thinThickSmallGap", "thickThinSmallGap", "thinThickThinSmallGap", "thinThickMediumGap", "thickThinMediumGap",
        "thinThickThinMediumGap", "thinThickLargeGap", "thickThinLargeGap", "thinThickThinLargeGap", "wave",
        "doubleWave", "dashDotStroked", "threeDEmboss", "threeDEngrave", "outset", "inset",
    ];
    private static readonly string[] Alignments = ["left", "center", "right", "both", "distribute"];
    /// <summary>A cell's border sides, in WdBorderType's order (wdBorderTop -1 ... wdBorderRight -4).</summary>
    internal static readonly string[] Sides = ["top", "left", "bottom", "right"];
    /// <summary>The table cell margins (tblCellMar): format key and side.</summary>
    private static readonly (string Key, string Side)[] CellMargins = [("top", "top"), ("leftPad", "left"), ("bottom", "bottom"), ("rightPad", "right")];
    /// <summary>The tblLook switches and their bits in the look value.</summary>
    private static readonly (string Name, int Mask)[] LookBits =
        [("firstRow", 0x20), ("lastRow", 0x40), ("firstColumn", 0x80), ("lastColumn", 0x100), ("noHBand", 0x200), ("noVBand", 0x400)];

    private static string Str(object value) => Convert.ToString(value, CultureInfo.InvariantCulture)!;
    private static int Twips(object points) => (int)MathF.Round((float)points * 20);
    private static XAttribute A(string name, object value) => new(W + name, value is string s ? s : Str(value));
    private static string? V(XElement? e, string name = "val") => (string?)e?.Attribute(W + name);
    private static int Int(string? s, int fallback = 0) => int.TryParse(s, NumberStyles.Integer, CultureInfo.InvariantCulture, out var v) ? v : fallback;
    private static float FromTwips(string? s) => Int(s) / 20f;
    /// <summary>Whether an on/off value (ST_OnOff) is on.</summary>
    internal static bool IsOn(string? value) => value is "1" or "true" or "on";
    private static bool On(XElement e) => V(e) is not { } value || IsOn(value);

    internal static string Hex(int color) => color == Wd.Auto ? "auto" : $"{color & 0xFF:X2}{(color >> 8) & 0xFF:X2}{(color >> 16) & 0xFF:X2}";

    internal static int Color(string? hex)
        => hex is { Length: 6 } && int.TryParse(hex, NumberStyles.HexNumber, CultureInfo.InvariantCulture, out var rgb)
            ? ((rgb >> 16) & 0xFF) | (rgb & 0xFF00) | ((rgb & 0xFF) << 16) : Wd.Auto;

    // ---- run properties -------------------------------------------------------------------

    internal static XElement? RunProps(Fmt f, XName? name = null)
    {
        var e = new XElement(name ?? W + "rPr");
        if (f.ContainsKey("rStyle")) e.Add(new XElement(W + "rStyle", A("val", f["rStyle"])));
        var fonts = new[] { "ascii", "hAnsi", "eastAsia", "cs" }.Where(f.ContainsKey).Select(k => A(k, f[k])).ToArray();
        if (fonts.Length > 0) e.Add(new XElement(W + "rFonts", fonts));
        foreach (var toggle in Toggles)
            if (f.TryGetValue(toggle, out var on)) e.Add(new XElement(W + toggle, (int)on == 0 ? A("val", "0") : null));
        if (f.TryGetValue("color", out var color)) e.Add(new XElement(W + "color", A("val", Hex((int)color))));
        if (f.TryGetValue("spacing", out var spacing)) e.Add(new XElement(W + "spacing", A("val", Twips(spacing))));
        if (f.TryGetValue("scaling", out var scaling)) e.Add(new XElement(W + "w", A("val", scaling)));
        if (f.TryGetValue("position", out var position)) e.Add(new XElement(W + "position", A("val", (int)position * 2)));
        if (f.TryGetValue("size", out var size)) e.Add(new XElement(W + "sz", A("val", (int)MathF.Round((float)size * 2))));
        if (f.TryGetValue("u", out var u))
            e.Add(new XElement(W + "u", A("val", Underlines.GetValueOrDefault((int)u, "single")),
                f.TryGetValue("uColor", out var uColor) ? A("color", Hex((int)uColor)) : null));
        if (f.TryGetValue("shd", out var fill)) e.Add(new XElement(W + "shd", A("val", "clear"), A("color", "auto"), A("fill", Hex((int)fill))));
        if (f.TryGetValue("vert", out var vert))
            e.Add(new XElement(W + "vertAlign", A("val", (int)vert switch { 1 => "superscript", 2 => "subscript", _ => "baseline" })));
        return e.HasElements ? e : null;
    }

    internal static Fmt ReadRun(XElement? rPr)
    {
        var f = Fmt.Empty.ToBuilder();
        foreach (var e in rPr?.Elements() ?? [])
        {
            string n = e.Name.LocalName;
            if (e.Name.Namespace != W) continue;
            if (Toggles.Contains(n)) { f[n] = On(e) ? -1 : 0; continue; }
            switch (n)
            {
                case "rStyle": f[n] = V(e) ?? ""; break;
                case "rFonts":
                    foreach (var k in new[] { "ascii", "hAnsi", "eastAsia", "cs" })
                        if (V(e, k) is { } font) f[k] = font;
                    break;
                case "color": f["color"] = Color(V(e)); break;
                case "spacing": f["spacing"] = FromTwips(V(e)); break;
                case "w": f["scaling"] = Int(V(e), 100); break;
                case "position": f["position"] = Int(V(e)) / 2; break;
                case "sz": f["size"] = Int(V(e)) / 2f; break;
                case "u":
                    f["u"] = Underlines.FirstOrDefault(kv => kv.Value == V(e), new(1, "")).Key;
                    if (V(e, "color") is { } uColor) f["uColor"] = Color(uColor);
                    break;
                case "shd": f["shd"] = Color(V(e, "fill")); break;
                case "vertAlign": f["vert"] = V(e) switch { "superscript" => 1, "subscript" => 2, _ => 0 }; break;
            }
        }
        return f.ToImmutable();
    }

    // ---- paragraph properties -------------------------------------------------------------

    /// <summary>A paragraph's pPr: its direct format (the line spacing written from what the
    /// paragraph reads, as the two go together) and its mark's run format.</summary>
    internal static XElement? ParaProps(Fmt f, Fmt effective, Fmt mark)
    {
        var e = new XElement(W + "pPr");
        if (f.ContainsKey("style")) e.Add(new XElement(W + "pStyle", A("val", f["style"])));
        foreach (var (key, name) in new[] { ("keepNext", "keepNext"), ("keepLines", "keepLines"), ("pageBreak", "pageBreakBefore") })
            if (f.TryGetValue(key, out var on)) e.Add(new XElement(W + name, (int)on == 0 ? A("val", "0") : null));
        if (f.ContainsKey("numId"))
            e.Add(new XElement(W + "numPr", new XElement(W + "ilvl", A("val", f.GetValueOrDefault("ilvl") ?? 0)), new XElement(W + "numId", A("val", f["numId"]))));
        var spacing = new XElement(W + "spacing");
        if (f.TryGetValue("before", out var before)) spacing.Add(A("before", Twips(before)));
        if (f.TryGetValue("beforeAuto", out var beforeAuto)) spacing.Add(A("beforeAutospacing", (int)beforeAuto == 0 ? "0" : "1"));
        if (f.TryGetValue("after", out var after)) spacing.Add(A("after", Twips(after)));
        if (f.TryGetValue("afterAuto", out var afterAuto)) spacing.Add(A("afterAutospacing", (int)afterAuto == 0 ? "0" : "1"));
        if (f.ContainsKey("line") || f.ContainsKey("lineRule"))
        {
            var line = (float)(effective.GetValueOrDefault("line") ?? 12f);
            var (twentieths, rule) = (int)(effective.GetValueOrDefault("lineRule") ?? 0) switch
            {
                0 => (240, "auto"), 1 => (360, "auto"), 2 => (480, "auto"),
                3 => (Twips(line), "atLeast"), 4 => (Twips(line), "exact"), _ => (Twips(line), "auto"),
            };
            spacing.Add(A("line", twentieths), A("lineRule", rule));
        }
        if (spacing.HasAttributes) e.Add(spacing);
        var ind = new XElement(W + "ind");
        if (f.TryGetValue("left", out var left)) ind.Add(A("left", Twips(left)));
        if (f.TryGetValue("right", out var right)) ind.Add(A("right", Twips(right)));
        if (f.TryGetValue("first", out var first))
            ind.Add((float)first < 0 ? A("hanging", Twips(-(float)first)) : A("firstLine", Twips(first)));
        if (ind.HasAttributes) e.Add(ind);
        if (f.TryGetValue("jc", out var jc)) e.Add(new XElement(W + "jc", A("val", Alignments.ElementAtOrDefault((int)jc) ?? "left")));
        if (RunProps(mark) is { } markProps) e.Add(markProps);
        return e.HasElements ? e : null;
    }

    internal static Fmt ReadPara(XElement? pPr)
    {
        var f = Fmt.Empty.ToBuilder();
        foreach (var e in pPr?.Elements() ?? [])
        {
            if (e.Name.Namespace != W) continue;
            switch (e.Name.LocalName)
            {
                case "pStyle": f["style"] = V(e) ?? ""; break;
                case "keepNext": f["keepNext"] = On(e) ? -1 : 0; break;
                case "keepLines": f["keepLines"] = On(e) ? -1 : 0; break;
                case "pageBreakBefore": f["pageBreak"] = On(e) ? -1 : 0; break;
                case "numPr":
                    f["numId"] = Int(V(e.Element(W + "numId")));
                    f["ilvl"] = Int(V(e.Element(W + "ilvl")));
                    break;
                case "spacing":
                    if (V(e, "before") is { } before) f["before"] = FromTwips(before);
                    if (V(e, "beforeAutospacing") is { } beforeAuto) f["beforeAuto"] = IsOn(beforeAuto) ? -1 : 0;
                    if (V(e, "after") is { } after) f["after"] = FromTwips(after);
                    if (V(e, "afterAutospacing") is { } afterAuto) f["afterAuto"] = IsOn(afterAuto) ? -1 : 0;
                    if (V(e, "line") is { } line)
                    {
                        int value = Int(line);
                        int rule = V(e, "lineRule") switch
                        {
                            "atLeast" => 3, "exact" => 4, _ => value switch { 240 => 0, 360 => 1, 480 => 2, _ => 5 },
                        };
                        f["lineRule"] = rule;
                        f["line"] = rule switch { 0 => 12f, 1 => 18f, 2 => 24f, _ => value / 20f };
                    }
                    break;
                case "ind":
                    if ((V(e, "left") ?? V(e, "start")) is { } left) f["left"] = FromTwips(left);
                    if ((V(e, "right") ?? V(e, "end")) is { } right) f["right"] = FromTwips(right);
                    if (V(e, "firstLine") is { } firstLine) f["first"] = FromTwips(firstLine);
                    if (V(e, "hanging") is { } hanging) f["first"] = -FromTwips(hanging);
                    break;
                case "jc":
                    f["jc"] = V(e) switch { "center" => 1, "right" or "end" => 2, "both" => 3, "distribute" => 4, _ => 0 };
                    break;
            }
        }
        return f.ToImmutable();
    }

    // ---- tables -----------------------------------------------------------------------------

    private static XElement BorderElement(string side, Border b) => b.Style == 0
        ? new XElement(W + side, A("val", "nil"))
        : new XElement(W + side, A("val", LineStyles.ElementAtOrDefault(b.Style) ?? "single"), A("sz", b.Width), A("space", 0), A("color", Hex(b.Color)));

    private static Border ReadBorder(XElement e) => V(e) is null or "nil" or "none"
        ? new Border(0, Int(V(e, "sz"), 4), Color(V(e, "color")))
        : new Border(Math.Max(1, Array.IndexOf(LineStyles, V(e))), Int(V(e, "sz"), 4), Color(V(e, "color")));

    /// <summary>A cell's tcPr; its width is written as the cell reads it, as Word always writes it.</summary>
    internal static XElement CellProps(Fmt f, float width)
    {
        var e = new XElement(W + "tcPr", new XElement(W + "tcW", A("w", Twips(width)), A("type", "dxa")));
        if (f.TryGetValue("gridSpan", out var span)) e.Add(new XElement(W + "gridSpan", A("val", span)));
        if (f.TryGetValue("vMerge", out var merge)) e.Add(new XElement(W + "vMerge", (string)merge == "restart" ? A("val", "restart") : null));
        var borders = Sides.Where(s => f.ContainsKey("b" + s)).Select(s => BorderElement(s, (Border)f["b" + s])).ToArray();
        if (borders.Length > 0) e.Add(new XElement(W + "tcBorders", borders));
        if (f.ContainsKey("shd") || f.ContainsKey("texture"))
            e.Add(new XElement(W + "shd", A("val", Texture((int)(f.GetValueOrDefault("texture") ?? 0))),
                A("color", Hex((int)(f.GetValueOrDefault("shdColor") ?? Wd.Auto))), A("fill", Hex((int)(f.GetValueOrDefault("shd") ?? Wd.Auto)))));
        if (f.TryGetValue("vAlign", out var vAlign)) e.Add(new XElement(W + "vAlign", A("val", (int)vAlign switch { 1 => "center", 3 => "bottom", _ => "top" })));
        return e;
    }

    private static string Texture(int texture) => texture switch { 0 => "clear", 1000 => "solid", _ => $"pct{texture / 10}" };

    internal static Fmt ReadCell(XElement? tcPr)
    {
        var f = Fmt.Empty.ToBuilder();
        foreach (var e in tcPr?.Elements() ?? [])
        {
            switch (e.Name.LocalName)
            {
                // Only a width in twentieths of a point (dxa, or no type) is read, so a cell width
                // given as pct or auto is dropped here, unlike Word, which keeps such widths.
                case "tcW" when V(e, "type") is null or "dxa": f["width"] = FromTwips(V(e, "w")); break;
                case "gridSpan": f["gridSpan"] = Int(V(e), 1); break;
                case "vMerge": f["vMerge"] = V(e) == "restart" ? "restart" : "continue"; break;
                case "tcBorders":
                    foreach (var side in e.Elements())
                        if (Array.IndexOf(Sides, side.Name.LocalName == "start" ? "left" : side.Name.LocalName == "end" ? "right" : side.Name.LocalName) is var i and >= 0)
                            f["b" + Sides[i]] = ReadBorder(side);
                    break;
                case "shd":
                    f["texture"] = V(e) switch { "solid" => 1000, { } p when p.StartsWith("pct") => Int(p[3..]) * 10, _ => 0 };
                    f["shd"] = Color(V(e, "fill"));
                    if (V(e, "color") is { } shdColor && shdColor != "auto") f["shdColor"] = Color(shdColor);
                    break;
                case "vAlign": f["vAlign"] = V(e) switch { "center" => 1, "bottom" => 3, _ => 0 }; break;
            }
        }
        return f.ToImmutable();
    }

    internal static XElement? RowProps(Fmt f)
    {
        var e = new XElement(W + "trPr");
        if (f.TryGetValue("height", out var height))
            e.Add(new XElement(W + "trHeight", A("val", Twips(height)), (int)(f.GetValueOrDefault("heightRule") ?? 1) == 2 ? A("hRule", "exact") : null));
        if (f.TryGetValue("header", out var header)) e.Add(new XElement(W + "tblHeader", (int)header == 0 ? A("val", "0") : null));
        return e.HasElements ? e : null;
    }

    internal static Fmt ReadRow(XElement? trPr)
    {
        var f = Fmt.Empty.ToBuilder();
        if (trPr?.Element(W + "trHeight") is { } height)
        {
            f["height"] = FromTwips(V(height));
            f["heightRule"] = V(height, "hRule") switch { "exact" => 2, "auto" => 0, _ => 1 };
        }
        if (trPr?.Element(W + "tblHeader") is { } header) f["header"] = On(header) ? -1 : 0;
        return f.ToImmutable();
    }

    internal static XElement TableProps(Fmt f)
    {
        var e = new XElement(W + "tblPr");
        if (f.ContainsKey("style")) e.Add(new XElement(W + "tblStyle", A("val", f["style"])));
        e.Add(new XElement(W + "tblW", A("w", 0), A("type", "auto")));
        if (f.TryGetValue("jc", out var jc)) e.Add(new XElement(W + "jc", A("val", (int)jc switch { 1 => "center", 2 => "right", _ => "left" })));
        if (f.TryGetValue("tblSpacing", out var spacing)) e.Add(new XElement(W + "tblCellSpacing", A("w", Twips(spacing)), A("type", "dxa")));
        if (f.TryGetValue("ind", out var ind)) e.Add(new XElement(W + "tblInd", A("w", Twips(ind)), A("type", "dxa")));
        if (f.TryGetValue("borders", out var borders))
            e.Add(new XElement(W + "tblBorders", new[] { "top", "left", "bottom", "right", "insideH", "insideV" }.Select(s => BorderElement(s, (Border)borders))));
        if (f.TryGetValue("fixed", out var layout)) e.Add(new XElement(W + "tblLayout", A("type", (int)layout == 0 ? "autofit" : "fixed")));
        var margins = CellMargins.Where(m => f.ContainsKey(m.Key)).Select(m => new XElement(W + m.Side, A("w", Twips(f[m.Key])), A("type", "dxa"))).ToArray();
        if (margins.Length > 0) e.Add(new XElement(W + "tblCellMar", margins));
        if (f.TryGetValue("look", out var look))
        {
            int bits = (int)look;
            e.Add(new XElement(W + "tblLook", A("val", bits.ToString("X4", CultureInfo.InvariantCulture)),
                LookBits.Select(l => A(l.Name, (bits & l.Mask) != 0 ? 1 : 0))));
        }
        return e;
    }

    internal static Fmt ReadTable(XElement? tblPr)
    {
        var f = Fmt.Empty.ToBuilder();
        foreach (var e in tblPr?.Elements() ?? [])
        {
            switch (e.Name.LocalName)
            {
                case "tblStyle": f["style"] = V(e) ?? ""; break;
                case "jc": f["jc"] = V(e) switch { "center" => 1, "right" or "end" => 2, _ => 0 }; break;
                case "tblCellSpacing": f["tblSpacing"] = FromTwips(V(e, "w")); break;
                case "tblInd": f["ind"] = FromTwips(V(e, "w")); break;
                // Only the top border of tblBorders is read, and it stands for all six sides,
                // unlike Word, which keeps left, bottom, right, insideH and insideV apart.
                case "tblBorders" when e.Element(W + "top") is { } top: f["borders"] = ReadBorder(top); break;
                case "tblLayout": f["fixed"] = V(e, "type") == "fixed" ? -1 : 0; break;
                case "tblCellMar":
                    foreach (var (key, side) in CellMargins)
                        if ((e.Element(W + side) ?? e.Element(W + (side == "left" ? "start" : side == "right" ? "end" : side))) is { } margin)
                            f[key] = FromTwips(V(margin, "w"));
                    break;
                case "tblLook":
                    int bits = int.TryParse(V(e), NumberStyles.HexNumber, CultureInfo.InvariantCulture, out var b) ? b : 0;
                    foreach (var (name, mask) in LookBits)
                        if (V(e, name) is { } flag) bits = IsOn(flag) ? bits | mask : bits & ~mask;
                    f["look"] = bits;
                    break;
            }
        }
        return f.ToImmutable();
    }

    // ---- section ----------------------------------------------------------------------------

    internal static readonly Fmt LetterPage = Fmt.Empty.AddRange(new Dictionary<string, object>
    {
        ["width"] = 612f, ["height"] = 792f, ["top"] = 72f, ["bottom"] = 72f, ["left"] = 72f, ["right"] = 72f,
        ["header"] = 36f, ["footer"] = 36f, ["colSpace"] = 36f,
    });

    internal static XElement SectionProps(Fmt page) => new(W + "sectPr",
        new XElement(W + "pgSz", A("w", Twips(page["width"])), A("h", Twips(page["height"]))),
        new XElement(W + "pgMar", A("top", Twips(page["top"])), A("right", Twips(page["right"])), A("bottom", Twips(page["bottom"])),
            A("left", Twips(page["left"])), A("header", Twips(page["header"])), A("footer", Twips(page["footer"])), A("gutter", 0)),
        new XElement(W + "cols", A("space", Twips(page["colSpace"]))),
        new XElement(W + "docGrid", A("linePitch", 360)));

    internal static Fmt ReadSection(XElement? sectPr)
    {
        var f = LetterPage.ToBuilder();
        void Take(XElement? e, string attribute, string key) { if (V(e, attribute) is { } v) f[key] = FromTwips(v); }
        var size = sectPr?.Element(W + "pgSz");
        Take(size, "w", "width"); Take(size, "h", "height");
        var margins = sectPr?.Element(W + "pgMar");
        foreach (var side in new[] { "top", "bottom", "left", "right", "header", "footer" }) Take(margins, side, side);
        var cols = sectPr?.Element(W + "cols");
        // Only the column spacing is read from cols, unlike Word, which also takes the number of
        // columns from its num attribute.
        Take(cols, "space", "colSpace");
        return f.ToImmutable();
    }

    // ---- numbering --------------------------------------------------------------------------

    /// <summary>The lvl element of a list, by its num id and level.</summary>
    internal static XElement? Level(XElement? numbering, int numId, int ilvl)
    {
        // A lvlOverride inside the num is not looked at, so the abstractNum's level is always the
        // one returned, unlike Word, which applies the override over that level.
        var num = numbering?.Elements(W + "num").FirstOrDefault(n => V(n, "numId") == numId.ToString(CultureInfo.InvariantCulture));
        var abstractId = V(num?.Element(W + "abstractNumId"));
        var definition = numbering?.Elements(W + "abstractNum").FirstOrDefault(a => V(a, "abstractNumId") == abstractId);
        return definition?.Elements(W + "lvl").FirstOrDefault(l => V(l, "ilvl") == ilvl.ToString(CultureInfo.InvariantCulture));
    }

    internal static (string Format, string Text, int Start, int Suffix) LevelNumbering(XElement level)
        => (V(level.Element(W + "numFmt")) ?? "decimal", V(level.Element(W + "lvlText")) ?? "",
            Int(V(level.Element(W + "start")), 1), V(level.Element(W + "suff")) switch { "space" => 1, "nothing" => 2, _ => 0 });

    internal static ImmutableArray<Fmt> EmptyRuns(Fmt para)
        => para.GetValueOrDefault("emptyRuns") is ImmutableArray<Fmt> runs ? runs : [];
}
