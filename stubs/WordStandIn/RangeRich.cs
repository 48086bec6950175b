// Stand-in for Microsoft Word (stubs/WordStandIn, see README.md "Stand-ins"): the Range members of
// rich typing: Font, ParagraphFormat, ListFormat, Style, the insertions that add paragraphs
// (InsertParagraphAfter/Before, InsertAfter), Select, Rows and WordOpenXML.
namespace WordStandIn;

public sealed partial class Range
{
    /// <summary>The positions whose formatting the range reads: its characters, or where it is
    /// collapsed, the one whose format typing there would take.</summary>
    private List<int> Reads() => EndPosition > StartPosition ? Enumerable.Range(StartPosition, EndPosition - StartPosition).ToList() : [Doc.InsertionSource(StartPosition)];

    public Font Font
    {
        get
        {
            var r = Duplicate;
            return new Font(Doc.App.Gate, () => r.Reads().Select(Doc.EffectiveRun).ToList(), (key, value) =>
            {
                for (int p = r.StartPosition; p < r.EndPosition; p++) Doc.SetRun(p, key, value);
            });
        }
    }

    public ParagraphFormat ParagraphFormat
    {
        get
        {
            var r = Duplicate;
            return new ParagraphFormat(Doc.App.Gate, () => Doc.ParagraphEnds(r.StartPosition, r.EndPosition).Select(Doc.EffectivePara).ToList(), (key, value) =>
            {
                foreach (var end in Doc.ParagraphEnds(r.StartPosition, r.EndPosition)) Doc.SetPara(end, key, value);
            });
        }
    }

    public ListFormat ListFormat
    {
        get { lock (Doc.App.Gate) return new ListFormat(Doc, Doc.ParaEnd(StartPosition)); }
    }

    /// <summary>The paragraph style of the range's first paragraph; set, a paragraph style (a Style,
    /// its NameLocal or a WdBuiltinStyle) on every paragraph of the range, which then keeps no
    /// paragraph formatting of its own, as Word does.</summary>
    public object Style
    {
        get { lock (Doc.App.Gate) return Doc.StyleElement(Doc.StyleOf(Doc.ParaEnd(StartPosition))) is { } e ? new Style(e) : Doc.Styles.Item(-1); }
        set
        {
            lock (Doc.App.Gate)
            {
                var style = Doc.Styles.Item(value);
                if (style.Type != 1) throw new System.Runtime.InteropServices.COMException("The stand-in applies paragraph styles to ranges only.", unchecked((int)0x80004001));
                foreach (var end in Doc.ParagraphEnds(StartPosition, EndPosition))
                {
                    var cp = Doc.At(end);
                    var keep = cp.Para.GetValueOrDefault("emptyRuns");
                    var para = style.Id == Doc.DefaultStyleId("paragraph") ? Fmt.Empty : Fmt.Empty.Add("style", style.Id);
                    Doc.Props[end] = cp with { Para = keep is null ? para : para.Add("emptyRuns", keep) };
                }
                Doc.Saved = false;
            }
        }
    }

    /// <summary>A paragraph mark after the range, which then takes it in.</summary>
    public void InsertParagraphAfter() => InsertAfter("\r");

    /// <summary>A paragraph mark before the range, which then takes it in.</summary>
    public void InsertParagraphBefore() => InsertBefore("\r");

    public void InsertAfter(string Text)
    {
        lock (Doc.App.Gate)
        {
            int at = EndPosition;
            if (Doc.TableAt(at) is { } table && Doc.Chars[at] == Document.RowMark)
                throw new System.Runtime.InteropServices.COMException("The stand-in keeps text out of a row's end mark.", unchecked((int)0x80004001));
            Doc.Insert(at, Text);
            EndPosition = at + Text.Length;
        }
    }

    public void InsertBefore(string Text)
    {
        lock (Doc.App.Gate)
        {
            int at = StartPosition, end = EndPosition;
            Doc.Insert(at, Text);
            StartPosition = at;
            EndPosition = end + Text.Length;
        }
    }

    /// <summary>Makes the range the selection of the document's window.</summary>
    public void Select()
    {
        if (!Doc.IsShown)
            throw new System.Runtime.InteropServices.COMException("The stand-in selects in the shown document only.", unchecked((int)0x80004001));
        Doc.App.Selection.SetRange(StartPosition, EndPosition);
    }

    /// <summary>The rows of the table the range starts in.</summary>
    public Rows Rows
    {
        get
        {
            lock (Doc.App.Gate)
            {
                var extent = Doc.TableAt(StartPosition) ?? throw new System.Runtime.InteropServices.COMException("This is not a valid action outside a table.", unchecked((int)0x800A1713));
                return new Table(Doc, extent).Rows;
            }
        }
    }

    /// <summary>The range as a flat-OPC package (FlatOpc.cs).</summary>
    public string WordOpenXML
    {
        get { lock (Doc.App.Gate) return FlatOpc.Write(Doc, StartPosition, EndPosition); }
    }
}
