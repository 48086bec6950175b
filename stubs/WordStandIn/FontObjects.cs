// Stand-in for Microsoft Word (stubs/WordStandIn, see README.md "Stand-ins"): Range.Font,
// Range.ParagraphFormat and Range.ListFormat over the formats of Formats.cs. A read gives the value
// every character (or paragraph) of the range has, or wdUndefined (9999999; "" for a font name)
// where they differ; a write sets it on every character (paragraph). Measurements are VARIANTs as
// through IDispatch: they read as float and take any number.
using System.Globalization;

namespace WordStandIn;

public sealed class Font
{
    private readonly object _gate;
    private readonly Func<IReadOnlyList<Fmt>> _read;
    private readonly Action<string, object>? _write;
    private readonly bool _unsetIsUndefined;

    /// <param name="read">What each character reads.</param>
    /// <param name="write">Sets one property on every character; null where the font is read-only here.</param>
    /// <param name="unsetIsUndefined">A list level's font: what it does not set reads wdUndefined.</param>
    internal Font(object gate, Func<IReadOnlyList<Fmt>> read, Action<string, object>? write, bool unsetIsUndefined = false)
    {
        _gate = gate; _read = read; _write = write; _unsetIsUndefined = unsetIsUndefined;
    }

    private object? Value(string key)
    {
        lock (_gate)
        {
            var values = _read().Select(f => f.GetValueOrDefault(key) ?? (_unsetIsUndefined ? null : Wd.Fallback(key))).Distinct().ToList();
            return values.Count == 1 ? values[0] : null;
        }
    }

    private void Write(string key, object value)
    {
        if (_write is null) throw new System.Runtime.InteropServices.COMException("This property is read-only here.", unchecked((int)0x800A11FD));
        lock (_gate) _write(key, value);
    }

    private string FontName(string key) => Value(key) as string ?? "";
    private int Int(string key) => Value(key) as int? ?? Wd.Undefined;
    private object Float(string key) => Value(key) as float? ?? (float)Wd.Undefined;
    private int On(string key) => Int(key);
    private void SetOn(string key, int value) => Write(key, Wd.Flag(value, Value(key)));

    public string Name { get => FontName("ascii"); set { Write("ascii", value); Write("hAnsi", value); } }
    public string NameAscii => FontName("ascii");
    public string NameFarEast { get => FontName("eastAsia"); set => Write("eastAsia", value); }
    public object Size { get => Float("size"); set => Write("size", Wd.HalfPoints(value)); }
    public int Bold { get => On("b"); set => SetOn("b", value); }
    public int Italic { get => On("i"); set => SetOn("i", value); }
    public int StrikeThrough { get => On("strike"); set => SetOn("strike", value); }
    public int DoubleStrikeThrough { get => On("dstrike"); set => SetOn("dstrike", value); }
    public int Hidden { get => On("vanish"); set => SetOn("vanish", value); }
    public int SmallCaps { get => On("smallCaps"); set => SetOn("smallCaps", value); }
    public int AllCaps { get => On("caps"); set => SetOn("caps", value); }
    public int Shadow { get => On("shadow"); set => SetOn("shadow", value); }
    public int Outline { get => On("outline"); set => SetOn("outline", value); }
    /// <summary>
    /// Read-only here, though Word's Font.Emboss can also be set.
    /// </summary>
    public int Emboss => On("emboss");
    /// <summary>WdUnderline.</summary>
    public int Underline { get => Int("u"); set => Write("u", value); }
    public int UnderlineColor { get => Int("uColor"); set => Write("uColor", value); }
    public int Color { get => Int("color"); set => Write("color", value); }

    /// <summary>WdColorIndex: wdUndefined where the colours differ, else wdAuto (0); the stand-in keeps no index.</summary>
    public int ColorIndex => Int("color") is var c && c == Wd.Undefined ? c : 0;

    public int Superscript { get => Int("vert") is var v && v == Wd.Undefined ? v : v == 1 ? -1 : 0; set => Vertical(1, value); }
    public int Subscript { get => Int("vert") is var v && v == Wd.Undefined ? v : v == 2 ? -1 : 0; set => Vertical(2, value); }

    private void Vertical(int which, int on)
    {
        if (Wd.Flag(on, Value("vert") is int v && v == which ? -1 : 0) != 0) Write("vert", which);
        else if (Value("vert") is int current && current == which) Write("vert", 0);
    }

    public object Spacing { get => Float("spacing"); set => Write("spacing", Wd.Points(value)); }
    public int Position { get => Int("position"); set => Write("position", value); }
    public int Scaling { get => Int("scaling"); set => Write("scaling", value); }
}

public sealed class ParagraphFormat
{
    private readonly object _gate;
    private readonly Func<IReadOnlyList<Fmt>> _read;
    private readonly Action<string, object> _write;

    internal ParagraphFormat(object gate, Func<IReadOnlyList<Fmt>> read, Action<string, object> write)
    {
        _gate = gate; _read = read; _write = write;
    }

    private object? Value(string key)
    {
        lock (_gate)
        {
            var values = _read().Select(f => f.GetValueOrDefault(key) ?? Wd.Fallback(key)).Distinct().ToList();
            return values.Count == 1 ? values[0] : null;
        }
    }

    private void Write(string key, object value) { lock (_gate) _write(key, value); }
    private int Int(string key) => Value(key) as int? ?? Wd.Undefined;
    private object Float(string key) => Value(key) as float? ?? (float)Wd.Undefined;

    /// <summary>WdParagraphAlignment: left 0, center 1, right 2, justify 3, distribute 4.</summary>
    public int Alignment { get => Int("jc"); set => Write("jc", value); }
    public object SpaceBefore { get => Float("before"); set { Write("beforeAuto", 0); Write("before", Wd.Points(value)); } }
    public object SpaceAfter { get => Float("after"); set { Write("afterAuto", 0); Write("after", Wd.Points(value)); } }
    public int SpaceBeforeAuto { get => Int("beforeAuto"); set => Write("beforeAuto", Wd.Flag(value, Value("beforeAuto"))); }
    public int SpaceAfterAuto { get => Int("afterAuto"); set => Write("afterAuto", Wd.Flag(value, Value("afterAuto"))); }
    public object LeftIndent { get => Float("left"); set => Write("left", Wd.Points(value)); }
    public object RightIndent { get => Float("right"); set => Write("right", Wd.Points(value)); }
    public object FirstLineIndent { get => Float("first"); set => Write("first", Wd.Points(value)); }

    /// <summary>WdLineSpacing: single 0, 1.5 lines 1, double 2, at least 3, exactly 4, multiple 5;
    /// the first three fix LineSpacing at 12, 18 and 24 points.</summary>
    public int LineSpacingRule
    {
        get => Int("lineRule");
        set
        {
            Write("lineRule", value);
            if (value is 0 or 1 or 2) Write("line", 12f + 6 * value);
        }
    }

    public object LineSpacing
    {
        get => Float("line");
        set
        {
            var points = Wd.Points(value);
            if (Value("lineRule") is int rule and (0 or 1 or 2) && points != 12f + 6 * rule) Write("lineRule", 5);
            Write("line", points);
        }
    }

    public int KeepTogether { get => Int("keepLines"); set => Write("keepLines", Wd.Flag(value, Value("keepLines"))); }
    public int KeepWithNext { get => Int("keepNext"); set => Write("keepNext", Wd.Flag(value, Value("keepNext"))); }
    public int PageBreakBefore { get => Int("pageBreak"); set => Write("pageBreak", Wd.Flag(value, Value("pageBreak"))); }
}

/// <summary>Range.ListFormat of the range's first paragraph, from its numbering (numPr and the
/// numbering part's level definitions).</summary>
public sealed class ListFormat
{
    private readonly Document _doc;
    private readonly int _end;
    internal ListFormat(Document doc, int paragraphEnd) { _doc = doc; _end = paragraphEnd; }

    private (int NumId, int Level) Numbering()
    {
        Fmt f;
        lock (_doc.App.Gate) f = _doc.EffectivePara(_end);
        return (f.GetValueOrDefault("numId") as int? ?? 0, f.GetValueOrDefault("ilvl") as int? ?? 0);
    }

    private System.Xml.Linq.XElement? Level(int ilvl) => Ox.Level(_doc.Numbering, Numbering().NumId, ilvl);

    /// <summary>WdListType: none 0, bullets 2, simple numbering 3, outline numbering 4.</summary>
    public int ListType
    {
        get
        {
            lock (_doc.App.Gate)
            {
                var (numId, ilvl) = Numbering();
                if (numId == 0 || Level(ilvl) is not { } level) return 0;
                // Only 0, 2, 3 and 4 come from here. Word's WdListType also has list-number-only
                // (1), mixed numbering (5) and picture bullets (6).
                return Ox.LevelNumbering(level).Format == "bullet" ? 2 : ilvl == 0 ? 3 : 4;
            }
        }
    }

    public int ListLevelNumber => Numbering().Level + 1;

    /// <summary>The label Word shows: the level's text with each %n replaced by that level's count
    /// among the list's paragraphs before this one.</summary>
    public string ListString
    {
        get
        {
            lock (_doc.App.Gate)
            {
                var (numId, ilvl) = Numbering();
                if (numId == 0 || Level(ilvl) is not { } level) return "";
                var counts = new int[9];
                foreach (var end in _doc.ParagraphEnds(0, _end + 1))
                {
                    var f = _doc.EffectivePara(end);
                    if (f.GetValueOrDefault("numId") as int? != numId) continue;
                    int at = Math.Clamp(f.GetValueOrDefault("ilvl") as int? ?? 0, 0, 8);
                    counts[at] = counts[at] == 0 ? (Level(at) is { } l ? Ox.LevelNumbering(l).Start : 1) : counts[at] + 1;
                    for (int deeper = at + 1; deeper < 9; deeper++) counts[deeper] = 0;
                }
                var (format, text, _, _) = Ox.LevelNumbering(level);
                if (format == "bullet") return text;
                for (int n = 1; n <= 9; n++)
                    text = text.Replace("%" + n, Label(Level(n - 1) is { } l ? Ox.LevelNumbering(l).Format : "decimal", Math.Max(counts[n - 1], 1)));
                return text;
            }
        }
    }

    /// <summary>
    /// Letters wrap after 26 here, so 27 gives "a" where Word doubles them to "aa". Formats not
    /// listed, such as ordinal or cardinalText, read as plain decimal here rather than as Word
    /// spells them.
    /// </summary>
    private static string Label(string format, int n) => format switch
    {
        "lowerLetter" => ((char)('a' + (n - 1) % 26)).ToString(),
        "upperLetter" => ((char)('A' + (n - 1) % 26)).ToString(),
        "lowerRoman" => Roman(n).ToLowerInvariant(),
        "upperRoman" => Roman(n),
        _ => n.ToString(CultureInfo.InvariantCulture),
    };

    private static string Roman(int n)
    {
        var text = new System.Text.StringBuilder();
        foreach (var (value, digits) in new[] { (1000, "M"), (900, "CM"), (500, "D"), (400, "CD"), (100, "C"), (90, "XC"), (50, "L"), (40, "XL"), (10, "X"), (9, "IX"), (5, "V"), (4, "IV"), (1, "I") })
            for (; n >= value; n -= value) text.Append(digits);
        return text.ToString();
    }

    public ListTemplate? ListTemplate => Numbering().NumId == 0 ? null : new ListTemplate(this);

    internal ListLevel LevelObject(int number)
        => Level(number - 1) is { } level ? new ListLevel(_doc, level) : throw Wd.Missing();
}

public sealed class ListTemplate
{
    private readonly ListFormat _list;
    internal ListTemplate(ListFormat list) => _list = list;
    public ListLevels ListLevels => new(_list);
}

public sealed class ListLevels
{
    private readonly ListFormat _list;
    internal ListLevels(ListFormat list) => _list = list;
    [System.Runtime.CompilerServices.IndexerName("Indexed")] public ListLevel this[int index] => Item(index);
    public ListLevel Item(int index) => _list.LevelObject(index);
}

/// <summary>One level of a list (a numbering part's w:lvl).</summary>
public sealed class ListLevel
{
    private readonly Document _doc;
    private readonly System.Xml.Linq.XElement _level;
    internal ListLevel(Document doc, System.Xml.Linq.XElement level) { _doc = doc; _level = level; }

    private Fmt Para => Ox.ReadPara(_level.Element(Ox.W + "pPr"));

    /// <summary>
    /// TextPosition, TabPosition and TrailingCharacter are read-only here, though in Word they can
    /// also be set.
    /// </summary>
    public object TextPosition => Para.GetValueOrDefault("left") as float? ?? 0f;
    /// <summary>The level's tab stop, wdUndefined where it sets none.</summary>
    public object TabPosition => (float?)_level.Element(Ox.W + "pPr")?.Element(Ox.W + "tabs")?.Elements(Ox.W + "tab")
        .Select(t => int.TryParse((string?)t.Attribute(Ox.W + "pos"), out var p) ? p / 20f : (float?)null).FirstOrDefault() ?? Wd.Undefined;
    /// <summary>WdTrailingCharacter: tab 0, space 1, nothing 2.</summary>
    public int TrailingCharacter => Ox.LevelNumbering(_level).Suffix;
    /// <summary>
    /// Read-only here, so a write throws, though Word lets a list level's font be set.
    /// </summary>
    public Font Font => new(_doc.App.Gate, () => [Ox.ReadRun(_level.Element(Ox.W + "rPr"))], null, unsetIsUndefined: true);
}
