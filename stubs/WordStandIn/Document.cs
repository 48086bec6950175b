// Stand-in for Microsoft Word (stubs/WordStandIn, see README.md "Stand-ins"): the document model.
// The main story is kept as Word counts character positions: one char per position, '\r' ends a
// paragraph (the last one too), and a table is its cells' text, each cell ended by a cell mark and
// each row by a row mark; both marks are one position and read "\r\a" as in Word.
using System.Runtime.InteropServices;
using System.Text;

namespace WordStandIn;

public sealed partial class Document
{
    internal const char CellMark = '\a', RowMark = '\uE000';
    internal readonly Application App;
    internal readonly StringBuilder Chars = new();
    private readonly List<WeakReference<Range>> _live = [];
    internal readonly List<Range> TableRanges = [];

    internal Document(Application app, string fullName)
    {
        App = app;
        FullName = System.IO.Path.GetFullPath(fullName);
    }

    public string Name => System.IO.Path.GetFileName(FullName);
    public string Path => System.IO.Path.GetDirectoryName(FullName) ?? "";
    public string FullName { get; }
    public int ProtectionType => -1; // wdNoProtection
    public bool TrackRevisions { get; set; }
    public Range Content => new(this, 0, Chars.Length);
    public Paragraphs Paragraphs => Content.Paragraphs;
    public Tables Tables => Content.Tables;

    public Range Range(int Start = 0, int End = int.MaxValue)
    {
        lock (App.Gate)
        {
            int s = Math.Clamp(Start, 0, Chars.Length), e = Math.Clamp(End, 0, Chars.Length);
            return e < s ? throw new COMException("The end of the range is before its start.", unchecked((int)0x800A1200)) : new(this, s, e);
        }
    }

    internal void Track(Range range)
    {
        if (_live.Count % 1024 == 1023) _live.RemoveAll(w => !w.TryGetTarget(out _));
        _live.Add(new(range));
    }

    internal string TextOf(int start, int end)
    {
        lock (App.Gate)
        {
            var text = new StringBuilder();
            for (int i = start; i < end && i < Chars.Length; i++)
                text.Append(Chars[i] is CellMark or RowMark ? "\r\a" : Chars[i].ToString());
            return text.ToString();
        }
    }

    internal static bool IsMark(char c) => c is CellMark or RowMark;

    /// <summary>Inserts text at a position; ranges after it move, a range that starts or ends there stays.</summary>
    internal void Insert(int at, string text)
    {
        OnInsert(at, text);
        Chars.Insert(at, text);
        Adjust(p => p > at ? p + text.Length : p);
        App.Changed(this);
    }

    /// <summary>Deletes what may be deleted in [start, end): marks, the last paragraph mark and the
    /// paragraph mark before a table stay, as Word keeps them.</summary>
    internal void Delete(int start, int end)
    {
        for (int i = Math.Min(end, Chars.Length) - 1; i >= start; i--)
        {
            if (!CanDelete(i)) continue;
            OnDelete(i);
            Chars.Remove(i, 1);
            int at = i;
            Adjust(p => p > at ? p - 1 : p);
        }
        App.Changed(this);
    }

    internal bool CanDelete(int i)
        => i >= 0 && i < Chars.Length - 1 && !IsMark(Chars[i]) && !(Chars[i] == '\r' && TableAt(i + 1)?.StartPosition == i + 1);

    private void Adjust(Func<int, int> move)
    {
        _live.RemoveAll(w => !w.TryGetTarget(out _));
        foreach (var w in _live)
            if (w.TryGetTarget(out var r)) { r.StartPosition = move(r.StartPosition); r.EndPosition = move(r.EndPosition); }
    }

    /// <summary>The table whose range holds the position (a row's end mark is inside its table).</summary>
    internal Range? TableAt(int position)
        => TableRanges.FirstOrDefault(t => t.StartPosition <= position && position < t.EndPosition);

    /// <summary>The rows of a table, each a list of its cells' [start, end) with end past the cell mark.</summary>
    internal List<List<(int Start, int End)>> RowsOf(Range table)
    {
        var rows = new List<List<(int, int)>>();
        var row = new List<(int, int)>();
        int cellStart = table.StartPosition;
        for (int i = table.StartPosition; i < table.EndPosition; i++)
        {
            if (Chars[i] == CellMark) { row.Add((cellStart, i + 1)); cellStart = i + 1; }
            else if (Chars[i] == RowMark) { rows.Add(row); row = []; cellStart = i + 1; }
        }
        return rows;
    }

    internal Table AddTable(Range range, int rows, int columns)
    {
        lock (App.Gate)
        {
            if (rows < 1 || columns < 1 || columns > 63)
                throw new COMException("The number must be between 1 and 63.", unchecked((int)0x800A1200));
            if (TableAt(range.StartPosition) is not null)
                throw Wd.Nested();
            if (range.EndPosition > range.StartPosition) Delete(range.StartPosition, range.EndPosition);
            int at = range.StartPosition;
            if (at > 0 && Chars[at - 1] != '\r' && Chars[at - 1] != RowMark) Insert(at++, "\r");
            var marks = new StringBuilder();
            for (int r = 0; r < rows; r++) marks.Append(CellMark, columns).Append(RowMark);
            Insert(at, marks.ToString());
            var table = new Range(this, at, at + marks.Length);
            TableRanges.Add(table);
            App.Changed(this);
            return new Table(this, table);
        }
    }

    /// <summary>Reads a document file: one paragraph a line; a line ending in '¤' is a table row
    /// ('¤' ends each cell, the last one the row, '¶' is a paragraph mark in a cell); '↵' is a
    /// manual line break; the first '|' is the caret. Every position takes the plain format
    /// (<see cref="Cp.Plain"/>). Returns the caret.</summary>
    internal int Load(string file)
    {
        var text = File.ReadAllText(file).Replace("\r\n", "\n");
        if (text.EndsWith('\n')) text = text[..^1];
        int caret = -1, tableStart = -1;
        foreach (var rawLine in text.Split('\n'))
        {
            var line = rawLine;
            int bar = caret < 0 ? line.IndexOf('|') : -1;
            if (bar >= 0) line = line.Remove(bar, 1);
            bool row = line.EndsWith('¤');
            if (row && tableStart < 0) tableStart = Chars.Length;
            if (!row && tableStart >= 0) { TableRanges.Add(new Range(this, tableStart, Chars.Length)); tableStart = -1; }
            if (bar >= 0) caret = Chars.Length + bar;
            for (int i = 0; i < line.Length; i++)
                Chars.Append(line[i] switch
                {
                    '¤' when row => i == line.Length - 1 ? RowMark : CellMark,
                    '¶' when row => '\r',
                    '↵' => '\v',
                    var c => c,
                });
            if (!row) Chars.Append('\r');
        }
        if (tableStart >= 0) { TableRanges.Add(new Range(this, tableStart, Chars.Length)); Chars.Append('\r'); }
        Props.AddRange(Enumerable.Repeat(Cp.Plain, Chars.Length));
        return Math.Min(Math.Max(caret, 0), Chars.Length - 1);
    }

    /// <summary>The document in the format <see cref="Load"/> reads, with '|' at the selection's ends.</summary>
    internal string Render(int selectionStart, int selectionEnd)
    {
        lock (App.Gate)
        {
            var text = new StringBuilder();
            for (int i = 0; i < Chars.Length; i++)
            {
                if (i == selectionStart || i == selectionEnd) text.Append('|');
                bool inTable = TableAt(i) is not null;
                text.Append(Chars[i] switch
                {
                    CellMark => "¤",
                    RowMark => "¤\n",
                    '\r' => inTable ? "¶" : "\n",
                    '\v' => "↵",
                    var c => c.ToString(),
                });
            }
            return text.ToString();
        }
    }
}
