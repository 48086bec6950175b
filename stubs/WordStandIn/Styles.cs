// Stand-in for Microsoft Word (stubs/WordStandIn, see README.md "Stand-ins"): the document's styles
// as WordprocessingML keeps them (its styles part, read as written: document defaults, then each
// style over the one it is based on), what a paragraph inherits from them and from its numbering
// level, and the Styles collection with Word's built-in indexes (wdStyleNormal -1,
// wdStyleNormalTable -106), NameLocal, Type and BuiltIn. A document that comes from
// the document file starts from the styles below, as a new Word document starts from its template.
using System.Xml.Linq;
using static WordStandIn.Ox;

namespace WordStandIn;

public sealed partial class Document
{
    private XElement? _styles;
    private readonly Dictionary<(string, string), Fmt> _styleCache = [];

    /// <summary>The styles part's root (w:styles).</summary>
    internal XElement StylesRoot
    {
        get => _styles ??= XElement.Parse(DefaultStyles);
        set { _styles = value; _styleCache.Clear(); }
    }

    internal XElement Settings { get; set; } = XElement.Parse(DefaultSettings);
    internal XElement FontTable { get; set; } = XElement.Parse(DefaultFontTable);
    internal XElement? Numbering { get; set; }

    internal string DefaultStyleId(string type)
        => (string?)StylesRoot.Elements(W + "style").FirstOrDefault(s => (string?)s.Attribute(W + "type") == type
            && IsOn((string?)s.Attribute(W + "default")))?.Attribute(W + "styleId") ?? "";

    internal XElement? StyleElement(string id) => StylesRoot.Elements(W + "style").FirstOrDefault(s => (string?)s.Attribute(W + "styleId") == id);

    /// <summary>The style's chain of properties of one kind over the document defaults.</summary>
    private Fmt Chain(string id, string kind, Func<XElement?, Fmt> read)
    {
        if (_styleCache.TryGetValue((id, kind), out var cached)) return cached;
        var chain = new List<XElement>();
        for (var style = StyleElement(id); style is not null && chain.Count < 64 && !chain.Contains(style);
             style = StyleElement((string?)style.Element(W + "basedOn")?.Attribute(W + "val") ?? "\0"))
            chain.Insert(0, style);
        var defaults = kind is "rPr" or "pPr" ? read(StylesRoot.Element(W + "docDefaults")?.Element(W + kind + "Default")?.Element(W + kind)) : Fmt.Empty;
        var result = chain.Aggregate(defaults, (f, style) => f.Over(read(style.Element(W + kind))));
        return _styleCache[(id, kind)] = result;
    }

    internal Fmt StyleRun(string id) => Chain(id, "rPr", ReadRun);
    internal Fmt StylePara(string id) => Chain(id, "pPr", ReadPara);
    internal Fmt StyleTable(string id) => Chain(id, "tblPr", ReadTable);

    /// <summary>The paragraph properties a numbering level gives.</summary>
    internal Fmt LevelPara(int numId, int ilvl) => ReadPara(Level(Numbering, numId, ilvl)?.Element(W + "pPr"));

    public Styles Styles => new(this);

    private const string DefaultSettings =
        """<w:settings xmlns:w="http://schemas.openxmlformats.org/wordprocessingml/2006/main"/>""";

    private const string DefaultFontTable =
        """<w:fonts xmlns:w="http://schemas.openxmlformats.org/wordprocessingml/2006/main"><w:font w:name="Calibri"/><w:font w:name="SimSun"/><w:font w:name="Times New Roman"/><w:font w:name="Calibri Light"/></w:fonts>""";

    private static string Heading(int n, int size, string color, int before, bool italic = false) =>
        $"""<w:style w:type="paragraph" w:styleId="Heading{n}"><w:name w:val="heading {n}"/><w:basedOn w:val="Normal"/><w:pPr><w:keepNext/><w:keepLines/><w:spacing w:before="{before}" w:after="0"/></w:pPr><w:rPr><w:rFonts w:ascii="Calibri Light" w:hAnsi="Calibri Light"/>{(italic ? "<w:i/>" : "")}<w:color w:val="{color}"/>{(size > 0 ? $"<w:sz w:val=\"{size}\"/>" : "")}</w:rPr></w:style>""";

    private static readonly string DefaultStyles =
        """<w:styles xmlns:w="http://schemas.openxmlformats.org/wordprocessingml/2006/main"><w:docDefaults><w:rPrDefault><w:rPr><w:rFonts w:ascii="Calibri" w:eastAsia="SimSun" w:hAnsi="Calibri" w:cs="Times New Roman"/><w:sz w:val="22"/><w:lang w:val="en-US" w:eastAsia="zh-CN" w:bidi="ar-SA"/></w:rPr></w:rPrDefault><w:pPrDefault><w:pPr><w:spacing w:after="160" w:line="259" w:lineRule="auto"/></w:pPr></w:pPrDefault></w:docDefaults>"""
        + """<w:style w:type="paragraph" w:default="1" w:styleId="Normal"><w:name w:val="Normal"/></w:style>"""
        + Heading(1, 32, "2F5496", 240) + Heading(2, 26, "2F5496", 40) + Heading(3, 24, "1F3763", 40)
        + Heading(4, 0, "2F5496", 40, italic: true) + Heading(5, 0, "2F5496", 40) + Heading(6, 0, "1F3763", 40)
        + """<w:style w:type="table" w:default="1" w:styleId="TableNormal"><w:name w:val="Normal Table"/><w:tblPr><w:tblInd w:w="0" w:type="dxa"/><w:tblCellMar><w:top w:w="0" w:type="dxa"/><w:left w:w="108" w:type="dxa"/><w:bottom w:w="0" w:type="dxa"/><w:right w:w="108" w:type="dxa"/></w:tblCellMar></w:tblPr></w:style>"""
        + """<w:style w:type="numbering" w:default="1" w:styleId="NoList"><w:name w:val="No List"/></w:style>"""
        + """</w:styles>""";
}

/// <summary>Document.Styles: by WdBuiltinStyle (wdStyleNormal -1, wdStyleNormalTable -106) or by NameLocal.</summary>
public sealed class Styles
{
    private static readonly Dictionary<int, string> BuiltIn = new() { [-1] = "Normal", [-106] = "Normal Table" };
    private readonly Document _doc;
    internal Styles(Document doc) => _doc = doc;

    private List<Style> All() => _doc.StylesRoot.Elements(W + "style").Select(e => new Style(e)).ToList();

    [System.Runtime.CompilerServices.IndexerName("Indexed")] public Style this[object index] => Item(index);

    public Style Item(object index)
    {
        var all = All();
        return index switch
        {
            Style style => Item(style.NameLocal),
            int i when i < 0 => all.FirstOrDefault(s => BuiltIn.TryGetValue(i, out var name) && s.XmlName == name),
            string name => all.FirstOrDefault(s => string.Equals(s.NameLocal, name, StringComparison.OrdinalIgnoreCase)),
            _ => null,
        } ?? throw Wd.Missing();
    }
}

public sealed class Style
{
    internal readonly XElement Element;
    internal Style(XElement element) => Element = element;

    internal string Id => (string?)Element.Attribute(W + "styleId") ?? "";
    internal string XmlName => (string?)Element.Element(W + "name")?.Attribute(W + "val") ?? Id;

    /// <summary>The name Word shows; a built-in style's WordprocessingML name is its English one in
    /// lower case ("heading 1") or, for the plain table, "Normal Table".</summary>
    public string NameLocal => XmlName switch
    {
        "Normal Table" => "Table Normal",
        var n when n.StartsWith("heading ", StringComparison.Ordinal) => "Heading " + n[8..],
        var n => n,
    };

    /// <summary>WdStyleType: paragraph 1, character 2, table 3, list 4.</summary>
    public int Type => (string?)Element.Attribute(W + "type") switch { "character" => 2, "table" => 3, "numbering" => 4, _ => 1 };

    public bool BuiltIn => !IsOn((string?)Element.Attribute(W + "customStyle"));
}
