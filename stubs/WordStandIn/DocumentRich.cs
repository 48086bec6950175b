// Stand-in for Microsoft Word (stubs/WordStandIn, see README.md "Stand-ins"): the Document members
// of rich typing, preview and import: Saved, Windows, WordOpenXML, Sections[1].PageSetup, Close,
// and the counted collections (InlineShapes, Shapes, OMaths, Fields, Comments, Revisions,
// Footnotes, Endnotes, ContentControls) of what an opened file holds.
namespace WordStandIn;

public sealed partial class Document
{
    private Window? _hiddenWindow;
    /// <summary>How many of each counted thing (InlineShapes, Fields ...) the document holds.</summary>
    internal readonly Dictionary<string, int> Counts = [];
    internal Fmt Page { get; set; } = Ox.LetterPage;

    /// <summary>False once the document changes, as Word's dirty flag.</summary>
    public bool Saved { get; set; } = true;

    /// <summary>The document as a flat-OPC package.</summary>
    public string WordOpenXML
    {
        get { lock (App.Gate) return FlatOpc.Write(this, 0, Chars.Length); }
    }

    /// <summary>Whether it is the document Word's window shows.</summary>
    internal bool IsShown => ReferenceEquals(App.ActiveWindow.Shown, this);

    /// <summary>The document's window: Word's own for the shown document, a hidden one otherwise.</summary>
    public Windows Windows => new(IsShown ? App.ActiveWindow : _hiddenWindow ??= new Window(0, this, 0));

    public Sections Sections => new(this);

    /// <summary>Closes the document; Word's SaveChanges argument (wdDoNotSaveChanges 0 ...) is taken
    /// and nothing is saved, as the stand-in writes only the shown document's text.</summary>
    public void Close(object? SaveChanges = null, object? OriginalFormat = null, object? RouteDocument = null)
    {
        lock (App.Gate) App.Documents.Items.Remove(this);
    }

    private Counted Count(string what) => new(Counts.GetValueOrDefault(what));
    public Counted InlineShapes => Count(nameof(InlineShapes));
    public Counted Shapes => Count(nameof(Shapes));
    public Counted OMaths => Count(nameof(OMaths));
    public Counted Fields => Count(nameof(Fields));
    public Counted Comments => Count(nameof(Comments));
    public Counted Revisions => Count(nameof(Revisions));
    public Counted Footnotes => Count(nameof(Footnotes));
    public Counted Endnotes => Count(nameof(Endnotes));
    public Counted ContentControls => Count(nameof(ContentControls));

    /// <summary>The width between the page margins, which a new table's columns share.</summary>
    internal float TextWidth => (float)Page["width"] - (float)Page["left"] - (float)Page["right"];

    /// <summary>The width of the cell whose end mark is at <paramref name="mark"/>: its own, else its
    /// share of <see cref="TextWidth"/> among the cells of its row.</summary>
    internal float CellWidth(int mark, int cellsInRow) => At(mark).Cell.GetValueOrDefault("width") as float? ?? TextWidth / cellsInRow;
}

/// <summary>A collection the stand-in only counts: what an opened file holds of a kind Word lists
/// (pictures, fields, comments ...), which the program refuses to import.</summary>
public sealed class Counted
{
    internal Counted(int count) => Count = count;
    public int Count { get; }
    public object Item(int index) => throw Wd.Missing();
}

public sealed class Windows
{
    private readonly Window _window;
    internal Windows(Window window) => _window = window;
    public int Count => 1;
    [System.Runtime.CompilerServices.IndexerName("Indexed")] public Window this[int index] => Item(index);
    public Window Item(int index) => index == 1 ? _window : throw Wd.Missing();
}

public sealed partial class Window
{
    /// <summary>The document the window shows.</summary>
    internal Document? Shown => _document;
}

public sealed class Sections
{
    private readonly Document _doc;
    internal Sections(Document doc) => _doc = doc;
    public int Count => 1;
    [System.Runtime.CompilerServices.IndexerName("Indexed")] public Section this[int index] => Item(index);
    public Section Item(int index) => index == 1 ? new Section(_doc) : throw Wd.Missing();
}

/// <summary>The document's one section (its body's w:sectPr).</summary>
public sealed class Section
{
    private readonly Document _doc;
    internal Section(Document doc) => _doc = doc;
    public PageSetup PageSetup => new(_doc);
}

public sealed class PageSetup
{
    private readonly Document _doc;
    internal PageSetup(Document doc) => _doc = doc;

    private object Get(string key) { lock (_doc.App.Gate) return _doc.Page[key]; }

    public object TopMargin => Get("top");
    public object BottomMargin => Get("bottom");
    public object LeftMargin => Get("left");
    public object RightMargin => Get("right");
    public object HeaderDistance => Get("header");
    public object FooterDistance => Get("footer");
    public TextColumns TextColumns => new(_doc);
}

/// <summary>PageSetup.TextColumns: the section's text, in one column.</summary>
public sealed class TextColumns
{
    private readonly Document _doc;
    internal TextColumns(Document doc) => _doc = doc;
    public int Count => 1;
    public int EvenlySpaced => -1;
    public object Spacing => _doc.Page["colSpace"];
    [System.Runtime.CompilerServices.IndexerName("Indexed")] public TextColumn this[int index] => Item(index);
    public TextColumn Item(int index) => index >= 1 && index <= Count ? new TextColumn(this) : throw Wd.Missing();
    internal float Width => _doc.TextWidth;
}

public sealed class TextColumn
{
    private readonly TextColumns _columns;
    internal TextColumn(TextColumns columns) => _columns = columns;
    public object Width => _columns.Width;
}
