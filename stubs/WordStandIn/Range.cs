// Stand-in for Microsoft Word (stubs/WordStandIn, see README.md "Stand-ins"): Range, Selection and
// Paragraphs with the members the program calls. Ranges are live: they move with edits as Word's do.
using System.Runtime.InteropServices;

namespace WordStandIn;

public sealed partial class Range
{
    internal readonly Document Doc;
    internal int StartPosition, EndPosition;

    internal Range(Document doc, int start, int end)
    {
        Doc = doc; StartPosition = start; EndPosition = end;
        lock (doc.App.Gate) doc.Track(this);
    }

    public int Start => StartPosition;
    public int End => EndPosition;
    public string Text => Doc.TextOf(StartPosition, EndPosition);
    /// <summary>
    /// Always the main text story in this stub, here and in Selection; Word reports the story the
    /// range is actually in, such as a header or footnote.
    /// </summary>
    public int StoryType => 1; // wdMainTextStory
    public Document Document => Doc;
    public Range Duplicate => new(Doc, StartPosition, EndPosition);
    public Paragraphs Paragraphs => new(this);
    public Tables Tables => new(Doc, this);
    public Cells Cells => new(Doc, this);

    public void SetRange(int Start, int End)
    {
        lock (Doc.App.Gate)
        {
            StartPosition = Math.Clamp(Start, 0, Doc.Chars.Length);
            EndPosition = Math.Clamp(End, StartPosition, Doc.Chars.Length);
        }
    }
}

public sealed class Selection
{
    internal readonly Range Here;
    internal Selection(Range here) => Here = here;

    public int Start => Here.StartPosition;
    public int End => Here.EndPosition;
    public int StoryType => 1;
    public Range Range => Here.Duplicate;
    public Tables Tables => Here.Tables;
    public Cells Cells => Here.Cells;
    public Paragraphs Paragraphs => Here.Paragraphs;
    public Information Information => new(this);

    /// <summary>As in Word, a collapsed selection cannot stand after the last paragraph mark.</summary>
    public void SetRange(int Start, int End)
    {
        lock (Here.Doc.App.Gate)
        {
            Here.SetRange(Start, End);
            if (Here.StartPosition == Here.Doc.Chars.Length) Here.StartPosition = Here.EndPosition = Here.StartPosition - 1;
        }
        Here.Doc.App.Changed(Here.Doc);
    }
}

/// <summary>Selection.Information[type]; the stand-in answers wdWithInTable (12).</summary>
public sealed class Information
{
    private readonly Selection _selection;
    internal Information(Selection selection) => _selection = selection;

    public object this[int type] => type == 12
        ? _selection.Here.Doc.TableAt(_selection.Start) is not null
        : throw new COMException("The stand-in answers Information only for wdWithInTable (12).", unchecked((int)0x80004001));
}

/// <summary>The paragraphs a range touches; each ends at a paragraph, cell or row mark.</summary>
public sealed class Paragraphs
{
    private readonly List<Paragraph> _items = [];

    internal Paragraphs(Range range)
    {
        var doc = range.Doc;
        lock (doc.App.Gate)
        {
            int start = doc.ParaStart(range.StartPosition);
            int last = Math.Max(range.StartPosition, range.EndPosition - 1);
            for (int i = start; i < doc.Chars.Length; i++)
            {
                if (!Document.EndsParagraph(doc.Chars[i])) continue;
                _items.Add(new Paragraph(new Range(doc, start, i + 1)));
                start = i + 1;
                if (i >= last) break;
            }
        }
    }

    public int Count => _items.Count;
    [System.Runtime.CompilerServices.IndexerName("Indexed")] public Paragraph this[int index] => Item(index);
    public Paragraph Item(int index) => index >= 1 && index <= _items.Count ? _items[index - 1] : throw Wd.Missing();
}

public sealed class Paragraph
{
    private readonly Range _range;
    internal Paragraph(Range range) => _range = range;
    public Range Range => _range.Duplicate;
}
