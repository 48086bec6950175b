// Stand-in for Microsoft Word (stubs/WordStandIn, see README.md "Stand-ins"): formatting kept per
// character position. Every position holds its run (character) format; a paragraph's end mark
// ('\r' or a cell's end mark) also holds the paragraph format, a cell's end mark the cell format and
// a row's end mark the row format; each table keeps its table format. A format holds only what is
// set directly, as WordprocessingML's rPr, pPr, tcPr, trPr and tblPr do; a property reads it over
// what the paragraph style, the numbering level and the document defaults give (Styles.cs).
// Values keep Word's types: float for measurements in points, int for flags (-1 true, 0 false),
// enumerations and colours (0x00BBGGRR, -16777216 automatic).
global using Fmt = System.Collections.Immutable.ImmutableDictionary<string, object>;
using System.Globalization;
using System.Runtime.InteropServices;

namespace WordStandIn;

/// <summary>One position's formats: its run, and for a paragraph's end its paragraph, for a cell's
/// or row's end mark its cell or row.</summary>
internal sealed record Cp(Fmt Run, Fmt Para, Fmt Cell)
{
    internal static readonly Cp Plain = new(Fmt.Empty, Fmt.Empty, Fmt.Empty);
}

/// <summary>A border as Word's Border object reads it: WdLineStyle, WdLineWidth (eighths of a
/// point), colour.</summary>
internal sealed record Border(int Style, int Width, int Color);

internal static class Wd
{
    internal const int Auto = -16777216, Undefined = 9999999, Toggle = 9999998;

    internal static bool Same(Fmt a, Fmt b)
        => ReferenceEquals(a, b) || a.Count == b.Count && a.All(kv => b.TryGetValue(kv.Key, out var v) && Equals(v, kv.Value));

    internal static Fmt Over(this Fmt below, Fmt above) => above.Count == 0 ? below : below.Count == 0 ? above : below.SetItems(above);

    /// <summary>What a property reads where nothing sets it.</summary>
    internal static object Fallback(string key) => key switch
    {
        "ascii" or "hAnsi" or "eastAsia" or "cs" => "Times New Roman",
        "size" => 10f,
        "line" => 12f,
        "spacing" or "before" or "after" or "left" or "right" or "first" or "ind" or "top" or "bottom"
            or "leftPad" or "rightPad" or "tblSpacing" or "height" => 0f,
        "color" or "uColor" or "shd" or "shdColor" => Auto,
        "scaling" => 100,
        "borders" => new Border(0, 4, Auto),
        _ => 0,
    };

    /// <summary>A VARIANT coerced to a measurement in points, kept as Word keeps it (twips).</summary>
    internal static float Points(object value) => MathF.Round(Single(value) * 20) / 20;
    internal static float HalfPoints(object value) => MathF.Round(Single(value) * 2) / 2;

    internal static float Single(object value)
    {
        try { return Convert.ToSingle(value, CultureInfo.InvariantCulture); }
        catch (Exception e) when (e is InvalidCastException or FormatException or OverflowException)
        { throw TypeMismatch(); }
    }

    /// <summary>A Word boolean as it is stored: -1 true, 0 false.</summary>
    internal static int Flag(int value, object? current) => value == Toggle ? (current is -1 ? 0 : -1) : value == 0 ? 0 : -1;

    internal static COMException Missing()
        => new("The requested member of the collection does not exist.", unchecked((int)0x800A1735));

    internal static COMException TypeMismatch() => new("Type mismatch.", unchecked((int)0x80020005));

    internal static COMException Nested() => new("The stand-in keeps no nested tables.", unchecked((int)0x80004001));
}

public sealed partial class Document
{
    internal readonly List<Cp> Props = [];
    /// <summary>Each table's direct format, by its range in <see cref="TableRanges"/>.</summary>
    internal readonly Dictionary<Range, Fmt> TableFormats = [];
    /// <summary>A table made here (Tables.Add or the document file) as Word's default table
    /// behaviour makes one: single borders, fixed column widths, the usual table look.</summary>
    internal static readonly Fmt NewTable = Fmt.Empty.Add("borders", new Border(1, 4, Wd.Auto)).Add("fixed", -1).Add("look", 0x04A0);

    internal static bool EndsParagraph(char c) => c == '\r' || IsMark(c);

    internal Cp At(int i) => Props[Math.Clamp(i, 0, Props.Count - 1)];

    /// <summary>The end of the paragraph holding the position (its mark).</summary>
    internal int ParaEnd(int position)
    {
        for (int i = Math.Max(position, 0); i < Chars.Length; i++)
            if (EndsParagraph(Chars[i])) return i;
        return Chars.Length - 1;
    }

    internal int ParaStart(int position)
    {
        int i = Math.Clamp(position, 0, Chars.Length);
        while (i > 0 && !EndsParagraph(Chars[i - 1])) i--;
        return i;
    }

    /// <summary>The paragraph ends a range touches, in order (a collapsed range touches one).</summary>
    internal List<int> ParagraphEnds(int start, int end)
    {
        var ends = new List<int>();
        int last = ParaEnd(Math.Max(start, end - 1));
        for (int i = ParaEnd(start); i <= last && i < Chars.Length; i = ParaEnd(i + 1))
        {
            ends.Add(i);
            if (i == Chars.Length - 1) break;
        }
        return ends;
    }

    /// <summary>The position whose run format text typed at <paramref name="at"/> takes: the
    /// character before it in its paragraph, else the one at it.</summary>
    internal int InsertionSource(int at)
        => at > 0 && (at >= Chars.Length || !EndsParagraph(Chars[at - 1])) ? Math.Min(at - 1, Chars.Length - 1) : at;

    private void OnInsert(int at, string text)
    {
        Saved = false;
        var run = Props[InsertionSource(at)].Run;
        var para = Props[ParaEnd(Math.Min(at, Chars.Length - 1))].Para.Remove("emptyRuns");
        Props.InsertRange(at, text.Select(c => EndsParagraph(c) ? new Cp(run, para, Fmt.Empty) : new Cp(run, Fmt.Empty, Fmt.Empty)));
    }

    private void OnDelete(int i)
    {
        Saved = false;
        Props.RemoveAt(i);
    }

    /// <summary>Sets one run property at a position; a value the position inherits anyway is not
    /// kept as direct formatting, as Word keeps none.</summary>
    internal void SetRun(int position, string key, object value)
    {
        var cp = At(position);
        var inherited = InheritedRun(position).GetValueOrDefault(key) ?? Wd.Fallback(key);
        Props[position] = cp with { Run = Equals(inherited, value) ? cp.Run.Remove(key) : cp.Run.SetItem(key, value) };
        Saved = false;
    }

    internal void SetPara(int end, string key, object value)
    {
        var cp = At(end);
        var inherited = InheritedPara(end).GetValueOrDefault(key) ?? Wd.Fallback(key);
        Props[end] = cp with { Para = Equals(inherited, value) ? cp.Para.Remove(key) : cp.Para.SetItem(key, value) };
        Saved = false;
    }

    internal void SetCell(int mark, string key, object value)
    {
        var cp = At(mark);
        Props[mark] = cp with { Cell = cp.Cell.SetItem(key, value) };
        Saved = false;
    }

    internal Fmt TableDirect(Range table) => TableFormats.GetValueOrDefault(table) ?? NewTable;

    internal Fmt TableEffective(Range table)
    {
        var direct = TableDirect(table);
        return StyleTable(direct.GetValueOrDefault("style") as string ?? DefaultStyleId("table")).Over(direct);
    }

    internal void SetTable(Range table, string key, object value)
    {
        TableFormats[table] = TableDirect(table).SetItem(key, value);
        Saved = false;
    }

    internal Fmt EffectiveRun(int position) => InheritedRun(position).Over(At(position).Run);

    internal Fmt InheritedRun(int position) => StyleRun(StyleOf(ParaEnd(position)));

    internal Fmt EffectivePara(int end) => InheritedPara(end).Over(At(end).Para);

    /// <summary>What a paragraph inherits: its style, then its numbering level.</summary>
    internal Fmt InheritedPara(int end)
    {
        var style = StylePara(StyleOf(end));
        var own = style.Over(At(end).Para);
        return own.GetValueOrDefault("numId") is int numId and not 0
            ? style.Over(LevelPara(numId, own.GetValueOrDefault("ilvl") as int? ?? 0)) : style;
    }

    internal string StyleOf(int end) => At(end).Para.GetValueOrDefault("style") as string ?? DefaultStyleId("paragraph");
}
