// Stand-in for Microsoft Word (stubs/WordStandIn, see README.md "Stand-ins"): the Application the
// program attaches to where COM is missing (TYPISTWIN_WORD names this assembly), with its documents,
// window and options. Its window is registered with the Win32 stand-in (user32.dll), and the
// keystrokes that window receives are applied at the selection as Word applies them.
// Settings: TYPISTWIN_WORD_DOCUMENT (the document file it loads), TYPISTWIN_WORD_OUTPUT (where it
// writes the document after each change), TYPISTWIN_WORD_CONTROL (the control file, see Control.cs).
using System.Runtime.InteropServices;

namespace WordStandIn;

public sealed partial class Application
{
    internal readonly object Gate = new();
    private readonly Documents _documents;
    private readonly Window _window;
    private readonly string? _output;
    private readonly Win32.InputSink _sink; // kept alive for the Win32 stand-in
    private readonly Control? _control;
    private bool _shift, _ctrl;

    public Application() : this(Setting("TYPISTWIN_WORD_DOCUMENT"), Setting("TYPISTWIN_WORD_OUTPUT"), Setting("TYPISTWIN_WORD_CONTROL")) { }

    public Application(string? documentFile, string? outputFile = null, string? controlFile = null)
    {
        _output = outputFile;
        _documents = new(this);
        Document? doc = null;
        int caret = 0;
        if (documentFile is not null)
        {
            doc = new Document(this, documentFile);
            caret = doc.Load(documentFile);
            _documents.Items.Add(doc);
        }
        _sink = Key;
        _window = new Window(Win32.StandInRegisterWindow((uint)Environment.ProcessId, _sink), doc, caret);
        if (doc is not null) Changed(doc);
        if (controlFile is not null) _control = new Control(this, controlFile);
    }

    private static string? Setting(string name) => Environment.GetEnvironmentVariable(name) is { Length: > 0 } v ? v : null;

    public Documents Documents => _documents;
    public Document ActiveDocument => _window.Document;
    public Window ActiveWindow => _window;
    public Selection Selection => _window.Selection;
    public Options Options { get; } = new();
    public AutoCorrect AutoCorrect { get; } = new();

    /// <summary>A switch for tests: opening a document puts the person's selection at the start of the shown one, as
    /// Word may do when it opens a hidden document (the importer and the preview put it back).</summary>
    public bool ResetsSelectionOnOpen { get; set; }

    /// <summary>Word quits: its window goes and the document with it.</summary>
    internal void Quit()
    {
        _control?.Dispose();
        lock (Gate) _documents.Items.Clear();
        Win32.StandInUnregisterWindow(_window.Hwnd);
    }

    /// <summary>Writes the document, with '|' at the selection, to the output file.</summary>
    internal void Changed(Document doc)
    {
        if (_output is null || _window?.Selection is not { } selection || !doc.IsShown) return;
        lock (Gate) File.WriteAllText(_output, doc.Render(selection.Start, selection.End));
    }

    /// <summary>One key event delivered to Word's window (a KEYBDINPUT).</summary>
    private void Key(ushort vk, ushort scan, uint flags)
    {
        bool up = (flags & 2) != 0;
        if ((flags & 4) != 0) { if (!up) Type(((char)scan).ToString()); return; }
        switch (vk)
        {
            case 0x10: _shift = !up; return;
            case 0x11: _ctrl = !up; return;
        }
        if (up || _documents.Count == 0) return;
        switch (vk)
        {
            case 0x0D: Type(_shift ? "\v" : "\r"); break;
            case 0x09 when _ctrl || ActiveDocument.TableAt(Selection.Start) is null: Type("\t"); break;
            case 0x09: NextCell(); break;
            case 0x08: Backspace(); break;
        }
    }

    private void Type(string text)
    {
        if (_documents.Count == 0) return;
        var doc = ActiveDocument;
        var here = Selection.Here;
        lock (Gate)
        {
            if (here.EndPosition > here.StartPosition) doc.Delete(here.StartPosition, here.EndPosition);
            int at = here.StartPosition;
            if (doc.Chars[at] == Document.RowMark) return; // the stand-in keeps text out of a row's end mark
            doc.Insert(at, text);
            here.StartPosition = here.EndPosition = at + text.Length;
        }
        Changed(doc);
    }

    private void Backspace()
    {
        var doc = ActiveDocument;
        var here = Selection.Here;
        lock (Gate)
        {
            if (here.EndPosition > here.StartPosition) doc.Delete(here.StartPosition, here.EndPosition);
            else if (doc.TableAt(here.StartPosition) is not { } table || (here.StartPosition != table.StartPosition && !Document.IsMark(doc.Chars[here.StartPosition - 1])))
                doc.Delete(here.StartPosition - 1, here.StartPosition);
        }
        Changed(doc);
    }

    /// <summary>Tab in a cell selects the next cell's text; in the last cell it stays.</summary>
    private void NextCell()
    {
        var doc = ActiveDocument;
        lock (Gate)
        {
            var cells = doc.RowsOf(doc.TableAt(Selection.Start)!).SelectMany(r => r).ToList();
            int next = cells.FindIndex(c => c.Start > Selection.Start);
            if (next >= 0) Selection.SetRange(cells[next].Start, cells[next].End - 1);
        }
    }
}

public sealed partial class Documents
{
    internal readonly List<Document> Items = [];
    public int Count => Items.Count;
}

public sealed partial class Window
{
    private readonly Document? _document;
    private readonly Selection? _selection;

    internal Window(nint hwnd, Document? document, int caret)
    {
        Hwnd = checked((int)hwnd);
        _document = document;
        if (document is not null) _selection = new Selection(new Range(document, caret, caret));
    }

    public int Hwnd { get; }
    public Document Document => Open(_document);
    public Selection Selection => Open(_selection);

    private T Open<T>(T? value) where T : class => value is not null && _document is { } doc && doc.App.Documents.Count > 0 ? value
        : throw new COMException("This command is not available because no document is open.", unchecked((int)0x800A1098));
}

/// <summary>Word's Options: the AutoFormat-as-you-type switches, Overtype and TabIndentKey, as bool.</summary>
public sealed partial class Options
{
    public bool AutoFormatAsYouTypeApplyBorders { get; set; } = true;
    public bool AutoFormatAsYouTypeApplyBulletedLists { get; set; } = true;
    public bool AutoFormatAsYouTypeApplyClosings { get; set; }
    public bool AutoFormatAsYouTypeApplyDates { get; set; }
    public bool AutoFormatAsYouTypeApplyFirstIndents { get; set; } = true;
    public bool AutoFormatAsYouTypeApplyHeadings { get; set; }
    public bool AutoFormatAsYouTypeApplyNumberedLists { get; set; } = true;
    public bool AutoFormatAsYouTypeApplyTables { get; set; } = true;
    public bool AutoFormatAsYouTypeAutoLetterWizard { get; set; }
    public bool AutoFormatAsYouTypeDefineStyles { get; set; }
    public bool AutoFormatAsYouTypeDeleteAutoSpaces { get; set; }
    public bool AutoFormatAsYouTypeFormatListItemBeginning { get; set; } = true;
    public bool AutoFormatAsYouTypeInsertClosings { get; set; }
    public bool AutoFormatAsYouTypeInsertOvers { get; set; }
    public bool AutoFormatAsYouTypeMatchParentheses { get; set; } = true;
    public bool AutoFormatAsYouTypeReplaceFarEastDashes { get; set; } = true;
    public bool AutoFormatAsYouTypeReplaceFractions { get; set; } = true;
    public bool AutoFormatAsYouTypeReplaceHyperlinks { get; set; } = true;
    public bool AutoFormatAsYouTypeReplaceOrdinals { get; set; } = true;
    public bool AutoFormatAsYouTypeReplacePlainTextEmphasis { get; set; }
    public bool AutoFormatAsYouTypeReplaceQuotes { get; set; } = true;
    public bool AutoFormatAsYouTypeReplaceSymbols { get; set; } = true;
    public bool Overtype { get; set; }
    public bool TabIndentKey { get; set; } = true;
}

/// <summary>Word's AutoCorrect switches, as bool.</summary>
public sealed class AutoCorrect
{
    public bool CorrectDays { get; set; } = true;
    public bool CorrectInitialCaps { get; set; } = true;
    public bool CorrectSentenceCaps { get; set; } = true;
    public bool CorrectTableCells { get; set; } = true;
    public bool ReplaceText { get; set; } = true;
    public bool ReplaceTextFromSpellingChecker { get; set; } = true;
    public bool CorrectCapsLock { get; set; } = true;
}

/// <summary>The Win32 stand-in's calls (stubs/Win32, loaded as user32.dll from the app folder).</summary>
internal static class Win32
{
    // This assembly is loaded from its own folder; its user32.dll is the one next to the program.
    static Win32() => NativeLibrary.SetDllImportResolver(typeof(Win32).Assembly, (name, _, _) =>
        NativeLibrary.TryLoad(Path.Combine(AppContext.BaseDirectory, name), out var library) ? library : IntPtr.Zero);

    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    internal delegate void InputSink(ushort vk, ushort scan, uint flags);

    [DllImport("user32.dll", CallingConvention = CallingConvention.Cdecl)]
    internal static extern nint StandInRegisterWindow(uint processId, InputSink sink);
    [DllImport("user32.dll", CallingConvention = CallingConvention.Cdecl)]
    internal static extern void StandInUnregisterWindow(nint hwnd);
    [DllImport("user32.dll", CallingConvention = CallingConvention.Cdecl)]
    internal static extern int StandInBringToFront(nint hwnd);
    [DllImport("user32.dll", CallingConvention = CallingConvention.Cdecl)]
    internal static extern nint StandInOtherWindow();
    [DllImport("user32.dll", CallingConvention = CallingConvention.Cdecl)]
    internal static extern void StandInSimulateKeyboard(ushort vk, ushort scan, uint flags);
}
