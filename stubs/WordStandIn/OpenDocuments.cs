// Stand-in for Microsoft Word (stubs/WordStandIn, see README.md "Stand-ins"): Documents.Open, with
// the named optional arguments the program passes (taken, not acted on), of an .rtf file
// (HtmlReader.cs) or else a flat-OPC .xml package (FlatOpcReader.cs), told apart by content. The
// opened document joins Documents and is not shown: the active document stays as it was. The
// settings the program sets around opening (AutomationSecurity, DisplayAlerts,
// Options.UpdateLinksAtOpen) are kept as set.
using System.Runtime.InteropServices;
using System.Text;
using System.Xml;
using System.Xml.Linq;

namespace WordStandIn;

public sealed partial class Application
{
    /// <summary>MsoAutomationSecurity: low 1 (by UI) ... force disable 3.</summary>
    public int AutomationSecurity { get; set; } = 1;
    /// <summary>WdAlertLevel: all -1, messages -2, none 0.</summary>
    public int DisplayAlerts { get; set; } = -1;
}

public sealed partial class Options
{
    public bool UpdateLinksAtOpen { get; set; } = true;
}

public sealed partial class Documents
{
    internal Documents(Application app) => App = app;
    internal Application App { get; }

    public Document Open(object FileName, object? ConfirmConversions = null, object? ReadOnly = null, object? AddToRecentFiles = null,
        object? PasswordDocument = null, object? PasswordTemplate = null, object? Revert = null, object? WritePasswordDocument = null,
        object? WritePasswordTemplate = null, object? Format = null, object? Visible = null,
        object? OpenAndRepair = null, object? DocumentDirection = null, object? NoEncodingDialog = null)
    {
        string path = Path.GetFullPath(Convert.ToString(FileName) ?? "");
        if (!File.Exists(path)) throw new COMException($"Sorry, we couldn't find your file. ({path})", unchecked((int)0x800A1436));
        var doc = new Document(App, path);
        lock (App.Gate)
        {
            var bytes = File.ReadAllBytes(path);
            var latin1 = System.Text.Encoding.Latin1.GetString(bytes);
            if (latin1.TrimStart().StartsWith("{\\rtf", StringComparison.Ordinal)) HtmlReader.ReadRtf(doc, latin1);
            else FlatOpcReader.Read(doc, Xml(Decode(bytes)));
            doc.Saved = true;
            Items.Add(doc);
            if (App.ResetsSelectionOnOpen) App.Selection.SetRange(0, 0);
        }
        return doc;
    }

    private static string Decode(byte[] bytes)
    {
        using var reader = new StreamReader(new MemoryStream(bytes), new UTF8Encoding(false), detectEncodingFromByteOrderMarks: true);
        return reader.ReadToEnd();
    }

    private static XDocument Xml(string text)
    {
        try
        {
            using var reader = XmlReader.Create(new StringReader(text), new XmlReaderSettings { DtdProcessing = DtdProcessing.Prohibit, XmlResolver = null });
            return XDocument.Load(reader, LoadOptions.PreserveWhitespace);
        }
        catch (XmlException e) { throw new COMException("Word found unreadable content in the file. " + e.Message, unchecked((int)0x800A1066)); }
    }
}
