/*
 * Checks Word Open XML, given either as a flat package of pkg:part elements or as bare
 * WordprocessingML, for content and formatting that the copy path cannot reproduce. Text is parsed
 * with DTDs off. Each paragraph, run, table row and cell then gets effective properties by
 * layering document defaults, the table style and its conditional blocks, paragraph and character
 * style chains, and direct formatting, with later layers overriding earlier ones. Two modes share
 * the checks. With no limitations list, every doubtful feature throws a FormatException. The
 * import assessment instead records presentation-only losses as messages and throws for the rest.
 */
using System.Globalization;
using System.Xml;
using System.Xml.Linq;

namespace TypistCore;

/// <summary>Structural checks for rich Word publication.</summary>
public static class RichPresentationPreflight
{
    /// <summary>
    /// Strict entry point: it validates with no limitations list, so every presentation difference
    /// throws instead of being recorded.
    /// </summary>
    public static void Validate(string wordOpenXml) => Validate(Parse(wordOpenXml));

    /// <summary>
    /// Runs the element scan first and then the full property walk, both filling one shared list.
    /// Duplicate messages are removed with ordinal comparison and a read-only array is returned. An
    /// empty list means neither pass recorded a limitation.
    /// </summary>
    public static IReadOnlyList<string> AssessForImport(string wordOpenXml)
    {
        XDocument document = Parse(wordOpenXml);
        // The body is required before the scan, because ValidateImportStructure takes a non-null
        // element.
        XElement? body = Part(document, "/word/document.xml", "body");
        if (body == null) throw Unsupported(Loc.T("无法确认的 Word 格式结构"));
        List<string> limitations = [];
        ValidateImportStructure(body, limitations);
        Validate(document, limitations);
        return Array.AsReadOnly(limitations.Distinct(StringComparer.Ordinal).ToArray());
    }

    public static IReadOnlyList<string> AssessEmptyTarget(
        string wordOpenXml, string nativeRangeText, bool inCell)
    {
        // Accepts only a target whose native text is just "\r", or "\r\a" when inCell is true. Any
        // other text, even one extra space, stops with InvalidOperationException before the XML is
        // parsed.
        if (nativeRangeText != (inCell ? "\r\a" : "\r"))
            throw new InvalidOperationException(Loc.T("目标段落已有内容，已停止，未覆盖。"));
        return AssessForImport(wordOpenXml);
    }

    /// <summary>
    /// Builds the table the caller plans to insert, with the chosen style and a fixed tblLook, and
    /// puts it in place of the parsed body. It then runs strict Validate, so the style's effect on
    /// those exact cells is checked. Nothing is returned; any doubt throws.
    /// </summary>
    public static void ValidateNewTablePresentation(
        string fullWordOpenXml, string selectedStyleId, RichTableBlock plannedTable)
    {
        if (string.IsNullOrWhiteSpace(selectedStyleId))
            throw Unsupported(Loc.T("无法确认的新表格样式"));
        XDocument document = Parse(fullWordOpenXml);
        XElement body = Part(document, "/word/document.xml", "body")
            ?? throw Unsupported(Loc.T("无法确认的 Word 格式结构"));
        // Called only so that a duplicated settings part or element throws; the returned element
        // is not needed.
        Part(document, "/word/settings.xml", "settings");
        Styles styles = new(Part(document, "/word/styles.xml", "styles"));
        // Resolving a synthetic tblStyle reference throws when the id is absent from the styles
        // part, is not a table style, or has a basedOn chain that loops or breaks.
        styles.Resolve(new XElement(W + "tblStyle",
            new XAttribute(W + "val", selectedStyleId)), "table");
        int rowCount = plannedTable.Rows.Count;
        // Rows must number 1 to 200, and the first row sets the column count, which must be 1 to
        // 63.
        if (rowCount is < 1 or > 200 ||
            plannedTable.Rows[0].Count is < 1 or > 63)
            throw Unsupported(Loc.T("无法确认的新表格结构"));
        int columnCount = plannedTable.Rows[0].Count;
        // The long product caps cells at 2000, so 200 rows of 11 columns (2200) fail even though
        // each bound alone passes. Rows of unequal length are rejected.
        if ((long)rowCount * columnCount > 2000 ||
            plannedTable.Rows.Any(row => row.Count != columnCount))
            throw Unsupported(Loc.T("无法确认的新表格结构"));
        // tblLook val 0600 sets only the 0x200 and 0x400 bits that TableLayers reads as noHBand
        // and noVBand, and the explicit attributes agree. Only the wholeTable conditional block is
        // therefore selected for every planned cell.
        XElement table = new(W + "tbl",
            new XElement(W + "tblPr",
                new XElement(W + "tblStyle", new XAttribute(W + "val", selectedStyleId)),
                new XElement(W + "tblLook",
                new XAttribute(W + "val", "0600"),
                    new XAttribute(W + "firstRow", "0"),
                    new XAttribute(W + "lastRow", "0"),
                    new XAttribute(W + "firstColumn", "0"),
                    new XAttribute(W + "lastColumn", "0"),
                    new XAttribute(W + "noHBand", "1"),
                    new XAttribute(W + "noVBand", "1"))));
        // Both counters run across the whole table: more than 4000 paragraphs or 500,000
        // characters in total throws.
        int paragraphCount = 0;
        long characterCount = 0;
        foreach (IReadOnlyList<RichCell> plannedRow in plannedTable.Rows)
        {
            XElement row = new(W + "tr");
            table.Add(row);
            foreach (RichCell plannedCell in plannedRow)
            {
                if (plannedCell.Paragraphs.Count == 0)
                    throw Unsupported(Loc.T("无法确认的新表格结构"));
                XElement cell = new(W + "tc");
                row.Add(cell);
                foreach (RichParagraph paragraph in plannedCell.Paragraphs)
                {
                    string text = paragraph.Text;
                    // The character total is only added while the paragraph count is in bounds;
                    // either overflow stops with the same structure message.
                    if (++paragraphCount > 4000 ||
                        (characterCount += text.Length) > 500_000)
                        throw Unsupported(Loc.T("无法确认的新表格结构"));
                    // Each planned paragraph becomes one w:p holding one run without properties.
                    // Its look comes from document defaults, the default paragraph style and the
                    // table style.
                    XElement run = new(W + "r");
                    AppendPlannedText(run, text);
                    cell.Add(new XElement(W + "p", run));
                }
            }
        }
        // ReplaceNodes drops everything that was in the body, including any closing sectPr, so
        // Validate sees this table alone.
        body.ReplaceNodes(table);
        Validate(document);
    }

    /// <summary>
    /// Turns one line of planned text into run content. Paragraph breaks are refused. A tab becomes
    /// w:tab, and a vertical tab or U+2028 becomes w:br. The pieces in between become w:t with
    /// xml:space preserve, so leading and trailing spaces survive. For "a\tb\vc" the run gets t(a),
    /// tab, t(b), br, t(c).
    /// </summary>
    private static void AppendPlannedText(XElement run, string text)
    {
        if (text.Contains('\r') || text.Contains('\n') || text.Contains('\u2029'))
            throw Unsupported(Loc.T("无法确认的新表格文字结构"));
        int start = 0;
        // Emits text[start..end]. It is called at each break and once after the loop. Empty
        // pieces, such as between two adjacent tabs, add no w:t.
        void Text(int end)
        {
            if (end == start) return;
            string value = text[start..end];
            // VerifyXmlChars throws on characters XML cannot hold, such as most control characters
            // below U+0020; that becomes an unsupported text structure message.
            try { XmlConvert.VerifyXmlChars(value); }
            catch (XmlException) { throw Unsupported(Loc.T("无法确认的新表格文字结构")); }
            run.Add(new XElement(W + "t",
                new XAttribute(XNamespace.Xml + "space", "preserve"), value));
        }
        for (int index = 0; index < text.Length; index++)
        {
            char character = text[index];
            if (character is not ('\t' or '\v' or '\u2028')) continue;
            Text(index);
            run.Add(new XElement(W + (text[index] == '\t' ? "tab" : "br")));
            // Moves past the break character so that it never lands in a w:t.
            start = index + 1;
        }
        Text(text.Length);
    }

    /// <summary>
    /// Parses with DTDs prohibited, no resolver and a 12,000,000 character ceiling. Any
    /// XmlException, including one raised by a DTD or by the size limit, becomes the generic
    /// unsupported-structure FormatException.
    /// </summary>
    private static XDocument Parse(string wordOpenXml)
    {
        try
        {
            using StringReader input = new(wordOpenXml);
            XmlReaderSettings settings = new()
            {
                DtdProcessing = DtdProcessing.Prohibit,
                XmlResolver = null,
                MaxCharactersInDocument = 12_000_000
            };
            using XmlReader reader = XmlReader.Create(input, settings);
            return XDocument.Load(reader);
        }
        catch (XmlException) { throw Unsupported(Loc.T("无法确认的 Word 格式结构")); }
    }

    /// <summary>
    /// Walks every paragraph, then every table. Properties are built in rising precedence: document
    /// defaults, table style layers, the paragraph style chain, then direct formatting. With
    /// limitations null, every doubtful item throws. With a list, presentation-only items are
    /// recorded, and the extra import checks in CheckRun and CheckSpacing switch on.
    /// </summary>
    private static void Validate(
        XDocument document, List<string>? limitations = null)
    {
        XElement body = Part(document, "/word/document.xml", "body")
            ?? throw Unsupported(Loc.T("无法确认的 Word 格式结构"));
        // A missing styles part gives a resolver over null, which supplies no defaults or styles.
        // Any explicit style reference then fails to resolve and throws.
        Styles resolver = new(Part(document, "/word/styles.xml", "styles"));

        // Descendants reaches paragraphs inside table cells too. For those, the nearest tbl, tr
        // and tc ancestors decide which conditional blocks apply.
        foreach (XElement paragraph in body.Descendants(W + "p"))
        {
            XElement? enclosingTable = paragraph.Ancestors(W + "tbl").FirstOrDefault();
            IReadOnlyList<XElement> layers = enclosingTable == null ? [] : TableLayers(enclosingTable,
                paragraph.Ancestors(W + "tr").FirstOrDefault(),
                paragraph.Ancestors(W + "tc").FirstOrDefault(), resolver, limitations);
            // Without a pStyle, the style marked as the paragraph default is used, if there is
            // one.
            IReadOnlyList<XElement> styleLayers = resolver.Resolve(
                paragraph.Element(W + "pPr")?.Element(W + "pStyle"), "paragraph");
            // Apply order sets precedence: a later property with the same name replaces the
            // earlier one, apart from the toggles and merges in Properties.Apply.
            Properties paragraphProperties = new();
            paragraphProperties.Apply(resolver.Default("pPr"));
            Apply(paragraphProperties, layers, "pPr");
            Apply(paragraphProperties, styleLayers, "pPr");
            paragraphProperties.Apply(paragraph.Element(W + "pPr"));
            // An on bidi always throws; contextualSpacing is only a presentation limit.
            CheckToggle(paragraphProperties, "bidi", Loc.T("段落阅读方向"));
            CheckPresentationToggle(paragraphProperties, "contextualSpacing",
                Loc.T("同样式段落间距"), limitations);
            // The paragraph mark's run properties are checked as a terminal run with empty text.
            // Toggles, import-mode vertAlign and a cs font hint are checked, while the underline
            // and script checks see no text.
            XElement? paragraphRunProperties = paragraph.Element(W + "pPr")?.Element(W + "rPr");
            Properties paragraphRunDefaults = new();
            paragraphRunDefaults.Apply(resolver.Default("rPr"));
            Apply(paragraphRunDefaults, layers, "rPr");
            Apply(paragraphRunDefaults, styleLayers, "rPr");
            Apply(paragraphRunDefaults, resolver.Resolve(
                paragraphRunProperties?.Element(W + "rStyle"), "character"), "rPr");
            paragraphRunDefaults.Apply(paragraphRunProperties);
            CheckRun(paragraphRunDefaults, "", terminal: true, limitations: limitations);
            // Runs nested in other inline containers are reached too. A paragraph with no runs
            // still gets one pass through a synthetic empty run, and only then are the paragraph
            // mark properties layered in as run formatting.
            XElement[] paragraphRuns = paragraph.Descendants(W + "r").ToArray();
            foreach (XElement run in paragraphRuns.DefaultIfEmpty(new XElement(W + "r")))
            {
                Properties effective = new();
                effective.Apply(resolver.Default("rPr"));
                Apply(effective, layers, "rPr");
                Apply(effective, styleLayers, "rPr");
                Apply(effective, resolver.Resolve(
                    run.Element(W + "rPr")?.Element(W + "rStyle"), "character"), "rPr");
                if (paragraphRuns.Length == 0)
                    effective.Apply(paragraph.Element(W + "pPr")?.Element(W + "rPr"));
                effective.Apply(run.Element(W + "rPr"));
                CheckRun(effective, WordXmlText.Read(run), limitations: limitations);
            }
        }

        // This second pass checks table, row and cell properties that the paragraph pass cannot
        // see.
        foreach (XElement table in body.Descendants(W + "tbl"))
        {
            XElement[] rows = table.Elements(W + "tr").ToArray();
            // A table with no rows never reaches the row loop, so its cell spacing is checked here
            // from the style layers and the direct tblPr.
            if (rows.Length == 0)
            {
                Properties tableProperties = new();
                Apply(tableProperties, TableLayers(table, null, null, resolver, limitations),
                    "tblPr");
                tableProperties.Apply(table.Element(W + "tblPr"));
                CheckSpacing(tableProperties, limitations);
            }
            foreach (XElement row in rows)
            {
                // Row properties merge tblPr before trPr, and style before direct, so a row-level
                // tblCellSpacing overrides the table's. Row height is only recorded in import
                // mode; strict mode does not check it here.
                IReadOnlyList<XElement> rowLayers = TableLayers(
                    table, row, null, resolver, limitations);
                Properties rowProperties = new();
                Apply(rowProperties, rowLayers, "tblPr");
                rowProperties.Apply(table.Element(W + "tblPr"));
                Apply(rowProperties, rowLayers, "trPr");
                rowProperties.Apply(row.Element(W + "trPr"));
                CheckSpacing(rowProperties, limitations);
                CheckPresentationToggle(rowProperties, "tblHeader",
                    Loc.T("重复表格标题行"), limitations);
                CheckPresentationToggle(rowProperties, "cantSplit",
                    Loc.T("禁止表格行跨页拆分"), limitations);
                if (limitations != null && rowProperties.Get("trHeight") != null)
                    AddLimitation(limitations, Loc.T("指定的表格行高"));
                foreach (XElement cell in row.Elements(W + "tc"))
                {
                    Properties cellProperties = new();
                    // Cell layers include the conditional tcPr chosen for this cell's position.
                    // tcBorders merges edge by edge, so a direct tcBorders without diagonals keeps
                    // a diagonal from the style, and the loop below still sees it.
                    Apply(cellProperties, TableLayers(
                        table, row, cell, resolver, limitations), "tcPr");
                    cellProperties.Apply(cell.Element(W + "tcPr"));
                    if (limitations != null && cellProperties.Get("tcMar") != null)
                        AddLimitation(limitations, Loc.T("单独设置的单元格内边距"));
                    foreach (string edge in new[] { "tl2br", "tr2bl" })
                    {
                        XElement? diagonal = cellProperties.Get("tcBorders")?.Element(W + edge);
                        if (diagonal != null &&
                            Value(diagonal) is not ("nil" or "none" or "0"))
                            PresentationLimit(Loc.T("单元格对角边框"), limitations);
                    }
                }
            }
        }
    }

    /// <summary>
    /// Finds the one w:element inside the package part with the given pkg:name. When the input has
    /// no part of that name, the whole document is searched, so bare WordprocessingML also works.
    /// Two same-named parts or two matches throw. No match returns null, which callers treat as an
    /// error for body and as allowed for styles.
    /// </summary>
    private static XElement? Part(XDocument document, string name, string element)
    {
        XElement[] parts = [.. document.Descendants(Pkg + "part")
            .Where(p => (string?)p.Attribute(Pkg + "name") == name)];
        XElement[] matches = [.. (parts.Length > 0
            ? parts.SelectMany(p => p.Descendants(W + element))
            : document.Descendants(W + element))];
        if (matches.Length > 1 || parts.Length > 1)
            throw Unsupported(Loc.T("无法确认的 Word 格式结构"));
        return matches.SingleOrDefault();
    }

    /// <summary>
    /// Checks one run's effective properties. An on rtl or cs always throws. Import mode also
    /// rejects any on hidden, strike or caps toggle, and any vertAlign other than baseline. The
    /// underline and script checks need text, except that terminal checks still read the rFonts
    /// hint.
    /// </summary>
    private static void CheckRun(Properties r, string text, bool terminal = false,
        List<string>? limitations = null)
    {
        CheckToggle(r, "rtl", Loc.T("文字阅读方向"));
        CheckToggle(r, "cs", Loc.T("复杂脚本文字格式"));
        if (limitations != null)
        {
            foreach (string property in new[] { "vanish", "webHidden", "specVanish",
                "strike", "dstrike", "caps", "smallCaps" })
                CheckToggle(r, property, Loc.T("隐藏文字、删除线或特殊字形"));
            XElement? align = r.Get("vertAlign");
            if (align != null && Value(align) != "baseline")
                throw Unsupported(Loc.T("上下标"));
        }
        XElement? underline = r.Get("u");
        if (text.Length > 0 && underline != null && Value(underline) is not ("none" or "0"))
        {
            // A words-only underline on whitespace-only text has no words to underline, so its
            // colour is skipped.
            if (Value(underline) != "words" || !string.IsNullOrWhiteSpace(text))
            {
                string? color = (string?)underline.Attribute(W + "color");
                // An underline colour counts as inherited when it is six hex digits matching the
                // run's plain colour, ignoring case. So u color FF0000 with a run colour of ff0000
                // passes. 00FF00 against FF0000, a themeColor on u, or a themed run colour is
                // recorded or thrown.
                bool inheritedColor = color is { Length: 6 }
                    && color.All(Uri.IsHexDigit)
                    && r.Get("color")?.Attribute(W + "themeColor") == null
                    && string.Equals(color, Value(r.Get("color")),
                        StringComparison.OrdinalIgnoreCase);
                if (underline.Attribute(W + "themeColor") != null ||
                    (color != null && !color.Equals("auto",
                        StringComparison.OrdinalIgnoreCase) && !inheritedColor))
                    PresentationLimit(Loc.T("下划线颜色"), limitations);
            }
        }
        // Empty non-terminal runs stop here. For the rest, a cs font hint or any complex-script
        // code point throws in both modes.
        if (text.Length == 0 && !terminal) return;
        if ((string?)r.Get("rFonts")?.Attribute(W + "hint") == "cs")
            throw Unsupported(Loc.T("复杂脚本字体路由"));
        if (text.EnumerateRunes().Any(c => IsComplexScript(c.Value)))
            throw Unsupported(Loc.T("复杂脚本文字格式"));
    }

    /// <summary>
    /// The bounds are inclusive decimal code points compared with Rune.Value. A character above
    /// U+FFFF, stored as a surrogate pair, is tested as one value.
    /// </summary>
    private static bool IsComplexScript(int c) =>
        c is >= 1424 and <= 4255 or >= 6016 and <= 6319 or >= 7376 and <= 7423
        or >= 43008 and <= 43263 or >= 43392 and <= 43743
        or >= 64285 and <= 65023 or >= 65136 and <= 65279
        or >= 125184 and <= 125279 or >= 126464 and <= 126719;

    /// <summary>
    /// Throws whenever the toggle is on, whether or not a limitations list exists.
    /// </summary>
    private static void CheckToggle(Properties properties, string property, string name)
    {
        if (On(properties.Get(property))) throw Unsupported(name);
    }

    private static void CheckPresentationToggle(Properties properties, string property,
        string name, List<string>? limitations)
    {
        if (On(properties.Get(property))) PresentationLimit(name, limitations);
    }

    /// <summary>
    /// Switches between the two modes: without a list the feature is a hard error, and with a list
    /// it becomes a recorded message.
    /// </summary>
    private static void PresentationLimit(string name, List<string>? limitations)
    {
        if (limitations == null) throw Unsupported(name);
        AddLimitation(limitations, name);
    }

    private static void AddLimitation(List<string> limitations, string name) => limitations.Add(
        Loc.F("部分原始版式不会复制：{0}。文字和表格结构仍单独核对。", name));

    /// <summary>
    /// A missing element is off, and an element with no val is on. The values 0, false, off, 1,
    /// true and on are matched case-insensitively. Any other value, such as "2", throws rather than
    /// being guessed.
    /// </summary>
    private static bool On(XElement? element)
    {
        if (element == null) return false;
        return Value(element)?.ToLowerInvariant() switch
        {
            "0" or "false" or "off" => false,
            "1" or "true" or "on" or null => true,
            _ => throw Unsupported(Loc.T("无法确认的 Word 格式属性"))
        };
    }

    private static string? Value(XElement? element) => (string?)element?.Attribute(W + "val");

    /// <summary>
    /// Uses the invariant culture and requires a finite result, so "NaN" and "Infinity" fail while
    /// "1e3" passes.
    /// </summary>
    private static bool Number(string? value, out double number) =>
        double.TryParse(value, System.Globalization.NumberStyles.Float,
            System.Globalization.CultureInfo.InvariantCulture, out number) && double.IsFinite(number);

    /// <summary>
    /// An absent tblCellSpacing, or one with type nil, means no spacing. A w that is not a finite
    /// number always throws, and a negative w throws in import mode. Any nonzero width is a
    /// presentation limit, while w="0" passes.
    /// </summary>
    private static void CheckSpacing(Properties properties,
        List<string>? limitations = null)
    {
        XElement? spacing = properties.Get("tblCellSpacing");
        if (spacing == null || (string?)spacing.Attribute(W + "type") is "nil") return;
        if (!Number((string?)spacing.Attribute(W + "w"), out double width))
            throw Unsupported(Loc.T("表格单元格间距"));
        if (limitations != null && width < 0)
            throw Unsupported(Loc.T("无法确认的表格单元格间距"));
        if (width != 0) PresentationLimit(Loc.T("表格单元格间距"), limitations);
    }

    /// <summary>
    /// Import-only scan of every element under the body. A listed name throws with its
    /// UnsupportedName message, except a sectPr that is a direct child of body, which holds the
    /// closing section properties. Row heights, cell margins and floating table positions are only
    /// recorded.
    /// </summary>
    private static void ValidateImportStructure(
        XElement body, List<string> limitations)
    {
        WordXmlBody.Blocks(body);
        string[] disallowed = ["drawing", "pict", "object", "fldSimple", "fldChar",
            "instrText", "delInstrText", "ptab", "delText", "hyperlink", "sdt",
            "smartTag", "customXml", "altChunk", "ins", "del", "moveFrom", "moveTo",
            "footnoteReference", "endnoteReference", "commentReference", "sym",
            "ruby", "vMerge", "hMerge", "gridSpan", "sectPr", "textDirection",
            "tcFitText", "hideMark"];
        foreach (XElement node in body.Descendants())
        {
            if (node.Name.Namespace == W && disallowed.Contains(node.Name.LocalName) &&
                (node.Name.LocalName != "sectPr" || node.Parent != body))
                throw Unsupported(UnsupportedName(node.Name.LocalName));
            // Math elements are matched by local name in any namespace.
            if (node.Name.LocalName is "oMath" or "oMathPara") throw Unsupported(Loc.T("公式"));
            // A w:br without a type, or with textWrapping, passes; page and column breaks throw.
            if (node.Name == W + "br" &&
                (string?)node.Attribute(W + "type") is { } breakType &&
                breakType != "textWrapping") throw Unsupported(Loc.T("分页符和分栏符"));
            if (node.Name == W + "tbl" && node.Ancestors(W + "tbl").Any())
                throw Unsupported(Loc.T("嵌套表格"));
            if (node.Name.Namespace == W && node.Name.LocalName is "trHeight" or "tcMar" or "tblpPr")
                AddLimitation(limitations, UnsupportedName(node.Name.LocalName));
            if (node.Name == W + "pPr")
            {
                // framePr and textDirection inside pPr are matched by local name in any namespace.
                if (node.Elements().Any(p => p.Name.LocalName is "framePr" or "textDirection"))
                    throw Unsupported(Loc.T("文字方向或浮动段落"));
                if (node.Element(W + "pBdr") != null)
                    AddLimitation(limitations, Loc.T("段落边框"));
                if (node.Element(W + "shd") != null)
                    AddLimitation(limitations, Loc.T("段落底纹"));
            }
            if (node.Name == W + "rPr" && node.Elements().Any(p => p.Name.LocalName is
                "highlight" or "shd" or "bdr" or "em" or "effect" or "textOutline"
                or "textFill"))
                throw Unsupported(Loc.T("文字高亮、边框或特殊文字效果"));
        }
    }

    /// <summary>
    /// Names that are not listed, such as sdt, smartTag or customXml, share the generic message.
    /// </summary>
    private static string UnsupportedName(string tag) => tag switch
    {
        "trHeight" => Loc.T("指定的表格行高"),
        "tcMar" => Loc.T("单独设置的单元格内边距"),
        "tblpPr" => Loc.T("浮动表格定位"),
        "gridSpan" or "vMerge" or "hMerge" => Loc.T("合并或拆分的单元格"),
        "fldSimple" or "instrText" or "fldChar" or "delInstrText"
            => Loc.T("自动更新的域"),
        "ptab" => Loc.T("绝对位置制表符"),
        "delText" => Loc.T("修订删除文字"),
        "object" or "drawing" or "pict" => Loc.T("图片或嵌入对象"),
        "moveFrom" or "moveTo" or "ins" or "del" => Loc.T("修订标记"),
        "footnoteReference" or "endnoteReference" => Loc.T("脚注或尾注"),
        "commentReference" => Loc.T("批注"),
        "sectPr" => Loc.T("正文中的分节符"),
        "hyperlink" => Loc.T("超链接"),
        "textDirection" => Loc.T("竖排或旋转文字"),
        "tcFitText" => Loc.T("单元格文字自动压缩"),
        "ruby" => Loc.T("拼音或注音"),
        _ => Loc.T("特殊内容控件、隐藏标记或非普通文字结构")
    };

    private static FormatException Unsupported(string name) => new(
        Loc.F("暂不支持的内容或格式：{0}。请先调整后重新复制。", Loc.T(name)));

    /// <summary>
    /// Keeps, for each element name, a copy of the last element applied. Because copies are stored,
    /// rewriting toggles or merging never alters the source XML.
    /// </summary>
    private sealed class Properties
    {
        private readonly Dictionary<XName, XElement> _values = [];

        public XElement? Get(string name) => _values.GetValueOrDefault(W + name);

        /// <summary>
        /// With style true, b, i, bCs and iCs toggle: an on value flips what lower layers gave, and
        /// an off value is skipped. So bold in both a base and a derived style gives val 0. Direct
        /// formatting replaces outright. rFonts merges per attribute, new ones winning: inherited
        /// ascii=A eastAsia=B plus ascii=C gives ascii=C eastAsia=B.
        /// </summary>
        public void Apply(XElement? properties, bool style = false)
        {
            if (properties == null) return;
            foreach (XElement property in properties.Elements()
                .Where(p => p.Name.Namespace == W))
            {
                XElement value = new(property);
                if (style && property.Name.LocalName is "b" or "i" or "bCs" or "iCs")
                {
                    if (!On(property)) continue;
                    value.SetAttributeValue(W + "val",
                        On(_values.GetValueOrDefault(property.Name)) ? "0" : "1");
                }
                if (_values.TryGetValue(property.Name, out XElement? inherited))
                {
                    if (property.Name == W + "rFonts")
                    {
                        foreach (XAttribute attribute in inherited.Attributes())
                            if (value.Attribute(attribute.Name) == null)
                                value.Add(new XAttribute(attribute));
                    }
                    else if (property.Name == W + "tcBorders")
                    {
                        foreach (XElement edge in inherited.Elements())
                            if (value.Element(edge.Name) == null) value.Add(new XElement(edge));
                    }
                }
                _values[property.Name] = value;
            }
        }
    }

    /// <summary>
    /// Resolves style chains against one styles element, which may be null. Results are cached per
    /// id and type, so a chain used by many paragraphs is walked once per instance.
    /// </summary>
    private sealed class Styles(XElement? styles)
    {
        private readonly Dictionary<(string, string), IReadOnlyList<XElement>> _cache = [];

        public XElement? Default(string property)
            => styles?.Element(W + "docDefaults")?.Element(W + property + "Default")
                ?.Element(W + property);

        /// <summary>
        /// A null reference means the type's default style: none gives an empty chain, and two or
        /// more throw. A reference without val throws. Each link needs exactly one style with that
        /// id and type. The walk stops on a repeated id or after 128 links. Reversal puts bases
        /// first, so Heading1 basedOn Normal gives [Normal, Heading1].
        /// </summary>
        public IReadOnlyList<XElement> Resolve(XElement? reference, string type)
        {
            string? id;
            if (reference != null)
                id = Value(reference) ?? throw Unsupported(Loc.T("无法确认的样式继承"));
            else
            {
                XElement[] defaults = [.. (styles?.Elements(W + "style") ?? [])
                    .Where(s => (string?)s.Attribute(W + "type") == type
                        && OnAttribute(s, "default"))];
                if (defaults.Length > 1)
                    throw Unsupported(Loc.T("无法确认的样式继承"));
                if (defaults.Length == 0) return [];
                id = (string?)defaults[0].Attribute(W + "styleId") ?? throw Unsupported(
                    Loc.T("无法确认的样式继承"));
            }
            if (_cache.TryGetValue((id, type), out IReadOnlyList<XElement>? cached))
                return cached;
            List<XElement> chain = [];
            HashSet<string> seen = [];
            // id is null once the walk ends, so the cache key is taken here.
            string checkedStyleId = id;
            while (id != null)
            {
                if (!seen.Add(id) || chain.Count >= 128)
                    throw Unsupported(Loc.T("无法确认的样式继承"));
                XElement[] matches = [.. (styles?.Elements(W + "style") ?? [])
                    .Where(s => (string?)s.Attribute(W + "styleId") == id)];
                if (matches.Length != 1 || (string?)matches[0].Attribute(W + "type") != type)
                    throw Unsupported(Loc.T("无法确认的样式继承"));
                XElement style = matches[0];
                chain.Add(style);
                XElement? basedOn = style.Element(W + "basedOn");
                id = basedOn == null ? null : Value(basedOn) ?? throw Unsupported(
                    Loc.T("无法确认的样式继承"));
            }
            chain.Reverse();
            _cache[(checkedStyleId, type)] = chain;
            return chain;
        }

        /// <summary>
        /// Wraps the attribute as a val so On's parsing, including its throw on unknown values,
        /// also covers w:default.
        /// </summary>
        private static bool OnAttribute(XElement element, string name)
        {
            XAttribute? value = element.Attribute(W + name);
            return value != null && On(new XElement(W + name,
                new XAttribute(W + "val", value.Value)));
        }
    }

    private static readonly XNamespace W =
        "http://schemas.openxmlformats.org/wordprocessingml/2006/main";
    private static readonly XNamespace Pkg =
        "http://schemas.microsoft.com/office/2006/xmlPackage";
    /// <summary>
    /// Later layers in the list override earlier ones, and every layer gets style-toggle handling.
    /// </summary>
    private static void Apply(Properties properties, IEnumerable<XElement> layers, string name)
    {
        foreach (XElement layer in layers) properties.Apply(layer.Element(W + name), true);
    }

    /// <summary>
    /// Returns the table style chain followed by the conditional blocks that apply at one position.
    /// A null row and cell mean table level, a row alone means row level, and both mean one cell.
    /// tblLook and band sizes come from the chain's tblPr merged with the table's own.
    /// </summary>
    private static IReadOnlyList<XElement> TableLayers(XElement table,
        XElement? row, XElement? cell, Styles resolver,
        List<string>? limitations = null)
    {
        IReadOnlyList<XElement> styleChain = resolver.Resolve(
            table.Element(W + "tblPr")?.Element(W + "tblStyle"), "table");
        List<XElement> layers = new(styleChain);
        XElement[] conditionals = [.. styleChain.SelectMany(s => s.Elements(W + "tblStylePr"))];
        if (conditionals.Length == 0)
        {
            return layers;
        }
        // A cnfStyle on the row or cell records a conditional choice that the computed position
        // may not match, so every block is then checked as uncertain.
        bool explicitConditionals = new[] {
            row?.Element(W + "trPr"), cell?.Element(W + "tcPr")
            }.Any(p => p?.Element(W + "cnfStyle") != null);
        string cellText = WordXmlText.Read(cell ?? row ?? table);
        if (explicitConditionals)
            CheckUncertainConditionals(conditionals, cellText, limitations);
        Properties props = new();
        Apply(props, styleChain, "tblPr");
        props.Apply(table.Element(W + "tblPr"));
        XElement? look = props.Get("tblLook");
        int bits = 0;
        // Flag prefers an explicit tblLook attribute and falls back to the hex bits. It captures
        // bits, which the hex parse below fills, so that parse must run before any call to Flag.
        bool Flag(string name, int mask)
        {
            string? value = (string?)look?.Attribute(W + name);
            if (value != null) return On(
                new XElement(W + name, new XAttribute(W + "val", value)));
            return (bits & mask) != 0;
        }
        // Band size defaults to 1; anything that is not a whole number of at least 1 throws.
        int Band(string name)
        {
            XElement? e = props.Get(name);
            return e == null ? 1 : int.TryParse(Value(e), out int v) && v >= 1
                ? v : throw Unsupported(Loc.T("无法确认的表格条件样式"));
        }

        string? tableLook = Value(look);
        // The val is hex. "04A0" gives 0x4A0, so the firstRow (0x20), firstColumn (0x80) and
        // noVBand (0x400) bits are on, and lastRow, lastColumn and noHBand are off unless
        // attributes say otherwise.
        if (tableLook != null && !int.TryParse(tableLook,
            NumberStyles.HexNumber, CultureInfo.InvariantCulture, out bits))
            throw Unsupported(Loc.T("无法确认的表格条件样式"));
        HashSet<string> selected = ["wholeTable"];
        XElement[] rows = [.. table.Elements(W + "tr")];
        XElement?[] rowCells = row == null ? [] : [.. row.Elements(W + "tc")];
        int rowIndex = row == null ? -1 : Array.IndexOf(rows, row);
        int cellIndex = cell == null ? -1 : Array.IndexOf(rowCells, cell);
        bool isFirstRow = rowIndex == 0 && Flag("firstRow", 0x20);
        bool isLastRow = rowIndex >= 0 && rowIndex == rows.Length - 1 && Flag("lastRow", 0x40);
        bool isFirstCol = cellIndex == 0 && Flag("firstColumn", 0x80);
        bool isLastCol = cellIndex >= 0 && cellIndex == rowCells.Length - 1
            && Flag("lastColumn", 0x100);
        // Banding skips the header row. With firstRow on and band size 1, rowIndex 1 gives (1-1)/1
        // = 0, band1Horz, and rowIndex 2 gives band2Horz. With band size 2, rows 1 and 2 are
        // band1Horz and rows 3 and 4 are band2Horz.
        if (rowIndex >= 0 && !isFirstRow && !isLastRow && !Flag("noHBand", 0x200))
            selected.Add((rowIndex - (Flag("firstRow", 0x20) ? 1 : 0))
                / Band("tblStyleRowBandSize") % 2 == 0 ? "band1Horz" : "band2Horz");
        if (cellIndex >= 0 && !isFirstCol && !isLastCol && !Flag("noVBand", 0x400))
            selected.Add((cellIndex - (Flag("firstColumn", 0x80) ? 1 : 0))
                / Band("tblStyleColBandSize") % 2 == 0 ? "band1Vert" : "band2Vert");
        if (isFirstRow) selected.Add("firstRow");
        if (isLastRow) selected.Add("lastRow");
        if (isFirstCol) selected.Add("firstCol");
        if (isLastCol) selected.Add("lastCol");
        if (isFirstRow && isFirstCol) selected.Add("nwCell");
        if (isFirstRow && isLastCol) selected.Add("neCell");
        if (isLastRow && isFirstCol) selected.Add("swCell");
        if (isLastRow && isLastCol) selected.Add("seCell");
        // Blocks are appended in this fixed order, so corner blocks override first and last row or
        // column blocks, which override banding and wholeTable.
        foreach (string type in new[] { "wholeTable", "band1Vert", "band2Vert",
            "band1Horz", "band2Horz", "firstCol", "lastCol", "firstRow", "lastRow",
            "nwCell", "neCell", "swCell", "seCell" })
            if (selected.Contains(type))
                layers.AddRange(conditionals.Where(s => (string?)s.Attribute(W + "type") == type));
        // Blocks without a type cannot be placed by position, so they go through the uncertainty
        // check.
        CheckUncertainConditionals(conditionals.Where(s => s.Attribute(W + "type") == null),
            cellText, limitations);
        return layers;
    }

    /// <summary>
    /// Strict mode throws when a block holds anything unmodeled for this text. Import mode throws
    /// for unmodeled content, on hidden, strike or caps toggles, non-baseline vertAlign, text
    /// direction, fit text, highlight and text effects. Presentation-only items add one limitation
    /// after each tblCellSpacing inside has been checked.
    /// </summary>
    private static void CheckUncertainConditionals(
        IEnumerable<XElement> conditionals, string text, List<string>? limitations)
    {
        foreach (XElement conditional in conditionals)
        {
            if (limitations == null)
            {
                if (HasUnmodeledFormatting(conditional, text))
                    throw Unsupported(Loc.T("无法确认的表格条件样式"));
                continue;
            }
            if (HasUnmodeledFormatting(conditional, text, false) ||
                conditional.Descendants().Any(e => e.Name.Namespace == W &&
                    (e.Name.LocalName is "vanish" or "strike" or "webHidden" or "smallCaps"
                    or "specVanish" or "dstrike" or "caps"
                        ? On(e)
                        : e.Name.LocalName == "vertAlign" && Value(e) != "baseline"
                    || e.Name.LocalName is "textDirection" or "tcFitText" or "highlight"
                    or "hideMark" or "textFill" or "framePr" or "effect" or "textOutline")))
                throw Unsupported(Loc.T("无法确认的表格条件样式"));
            if (HasUnmodeledFormatting(conditional, text) ||
                conditional.Descendants().Any(e => e.Name.Namespace == W &&
                    e.Name.LocalName is "trHeight" or "tcMar" or "tblpPr" or "pBdr"))
            {
                foreach (XElement spacing in conditional.Descendants(W + "tblCellSpacing"))
                {
                    Properties validation = new();
                    validation.Apply(new XElement(W + "tblPr", new XElement(spacing)));
                    CheckSpacing(validation, limitations);
                }
                AddLimitation(limitations, Loc.T("表格条件版式"));
            }
        }
    }

    /// <summary>
    /// Flags a subtree with formatting the checks above do not model. That means an on bidi, rtl or
    /// cs; any szCs, bCs or iCs when the text has a complex-script code point; or rFonts with a cs
    /// hint, or with cs or cstheme fonts for such text. With presentation true it also flags: an on
    /// contextualSpacing, tblHeader or cantSplit; nonzero or unreadable cell spacing; diagonal
    /// borders; and a coloured underline on non-empty text.
    /// </summary>
    private static bool HasUnmodeledFormatting(XElement root, string text,
        bool presentation = true) => root.Descendants().Any(e =>
            e.Name.Namespace == W && (e.Name.LocalName is "bidi" or "rtl" or "cs" && On(e) ||
            e.Name.LocalName is "contextualSpacing" or "tblHeader" or "cantSplit" &&
                On(e) && presentation ||
            e.Name.LocalName is "szCs" or "bCs" or "iCs" &&
                text.EnumerateRunes().Any(c => IsComplexScript(c.Value)) ||
            presentation && e.Name.LocalName == "tblCellSpacing" &&
                (string?)e.Attribute(W + "type") != "nil" &&
                (!Number((string?)e.Attribute(W + "w"), out double width) || width != 0) ||
            e.Name.LocalName is "tl2br" or "tr2bl" && presentation &&
                Value(e) is not ("none" or "nil" or "0") ||
            presentation && e.Name.LocalName == "u" && text.Length > 0 &&
                Value(e) is not ("none" or "0") &&
                (e.Attribute(W + "themeColor") != null ||
                    e.Attribute(W + "color") is { } color && color.Value != "auto") ||
            e.Name.LocalName == "rFonts" &&
                ((string?)e.Attribute(W + "hint") == "cs" ||
                text.EnumerateRunes().Any(c => IsComplexScript(c.Value)) &&
                    (e.Attribute(W + "cs") != null || e.Attribute(W + "cstheme") != null))));
}
