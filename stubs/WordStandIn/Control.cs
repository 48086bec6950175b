// Stand-in for Microsoft Word (stubs/WordStandIn, see README.md "Stand-ins"): the control file, in
// which the person trying the program acts as Word's user. When Word starts and then every 200 ms,
// the stand-in takes the lines written to the file (appended or overwritten), empties it and carries
// them out:
//   caret <start> [<end>]   put the selection at Word character positions
//   type <text>             type the text as real keyboard input (the activity monitor sees it)
//   key <name>              press return, shift+return, tab, ctrl+tab or backspace as real input
//   front other | front word   put another program's window, or Word's, in front
//   track on | track off    switch tracked changes
//   close                   Word quits: its window and document go
namespace WordStandIn;

internal sealed class Control : IDisposable
{
    private readonly Application _word;
    private readonly string _file;
    private readonly Timer _timer;

    internal Control(Application word, string file)
    {
        _word = word;
        _file = file;
        _timer = new Timer(_ => Poll(), null, Timeout.Infinite, Timeout.Infinite);
        Poll();
    }

    public void Dispose() => _timer.Dispose();

    private void Poll()
    {
        try
        {
            var text = File.Exists(_file) ? File.ReadAllText(_file) : "";
            if (text.Length > 0)
            {
                File.WriteAllText(_file, "");
                foreach (var line in text.Split('\n').Select(l => l.TrimStart().TrimEnd('\r')).Where(l => l.Trim().Length > 0))
                    Run(line); // type keeps its text's spaces
            }
        }
        catch (Exception e) when (e is IOException or FormatException or System.Runtime.InteropServices.COMException)
        {
            Console.Error.WriteLine($"WordStandIn: {e.Message}");
        }
        if (_word.Documents.Count > 0) _timer.Change(200, Timeout.Infinite);
    }

    private void Run(string line)
    {
        var (verb, rest) = line.IndexOf(' ') is var space and > 0 ? (line[..space], line[(space + 1)..]) : (line, "");
        switch (verb, rest.Trim())
        {
            case ("caret", var at):
                var ends = at.Split(' ', StringSplitOptions.RemoveEmptyEntries).Select(int.Parse).ToArray();
                _word.Selection.SetRange(ends[0], ends.Length > 1 ? ends[1] : ends[0]);
                break;
            case ("type", _):
                foreach (var c in rest)
                {
                    Win32.StandInSimulateKeyboard(0, c, 4);
                    Win32.StandInSimulateKeyboard(0, c, 4 | 2);
                }
                break;
            case ("key", var name):
                Press(name switch
                {
                    "return" => [0x0D], "shift+return" => [0x10, 0x0D], "tab" => [0x09], "ctrl+tab" => [0x11, 0x09],
                    "backspace" => [0x08], _ => throw new FormatException($"unknown key: {name}"),
                });
                break;
            case ("front", "other"): Win32.StandInBringToFront(Win32.StandInOtherWindow()); break;
            case ("front", "word"): Win32.StandInBringToFront(_word.ActiveWindow.Hwnd); break;
            case ("track", "on" or "off"): _word.ActiveDocument.TrackRevisions = rest.Trim() == "on"; break;
            case ("close", ""): _word.Quit(); break;
            default: throw new FormatException($"unknown control line: {line}");
        }
    }

    private static void Press(ushort[] keys)
    {
        foreach (var key in keys) Win32.StandInSimulateKeyboard(key, 0, 0);
        foreach (var key in Enumerable.Reverse(keys)) Win32.StandInSimulateKeyboard(key, 0, 2);
    }
}
