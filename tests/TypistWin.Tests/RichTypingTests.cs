using System.Text;
using System.Xml.Linq;
using TypistCore;
using TypistWin.Native;

namespace TypistWin.Tests;

/// <summary>
/// Rich content: `type` of an .rtf file (the clipboard's RTF) through the program's own WordJobs on the Word and Win32
/// stand-ins — import, precheck, compatibility preflight, the engine's rich run, read-back — behind the test's own licence
/// gate, and the refusal of an .html file (HTML and no RTF); and WordRichTarget itself: its preflight, the table style it
/// maps, a context that changed, a preflight cancelled while its copy is open.
/// </summary>
[Collection(Win32StandInCollection.Name)]
public sealed class RichTypingTests : IDisposable
{
    private const string Borders = @"\clbrdrt\brdrs\brdrw10\clbrdrl\brdrs\brdrw10\clbrdrb\brdrs\brdrw10\clbrdrr\brdrs\brdrw10";
    private const string Row = @"\trowd" + Borders + @"\cellx2000" + Borders + @"\cellx4000";
    private const string RtfTable = Row + "\n" + @"\pard\intbl\plain\f0\fs22 A1\cell B1\cell\row" + "\n" + Row + "\n" + @"\pard\intbl\plain\f0\fs22 A2\cell B2\cell\row" + "\n";
    /// <summary>
    /// Sizes are half-points: fs22 is 11 pt and fs32 is 16 pt, as the assertions on Arial expect.
    /// </summary>
    private const string Rtf = @"{\rtf1\ansi\deff0{\fonttbl{\f0 Calibri;}{\f1 Arial;}}" + "\n"
        + @"\pard\plain\f0\fs22 Hello \b bold\b0  and \i italic\i0 .\par" + "\n" + @"\pard\plain\f1\fs32 Big text\par" + "\n"
        + RtfTable + @"\pard\plain\f0\fs22 End.\par" + "\n}";

    private readonly string _dir = Directory.CreateTempSubdirectory("richjob-").FullName;
    private readonly List<string> _lines = [];
    private readonly List<TypingRequest> _requests = [];
    private WordStandIn.Application _word = null!;
    private WordJobs _jobs = null!;
    private CommandLoop _loop = null!;

    private dynamic Doc => _word.ActiveDocument;
    private string Content => _word.ActiveDocument.Content.Text;

    public void Dispose()
    {
        // A bounded wait, so Dispose cannot hang on a stuck job before the folder is deleted.
        _jobs?.QuitAsync().Wait(TimeSpan.FromSeconds(10));
        Directory.Delete(_dir, true);
    }

    /// <summary>Opens the document in the Word stand-in and registers the job's commands as Program does, with the test's gate.</summary>
    private void Open(string document)
    {
        // A | in the document text marks the caret. The later content lacks it, and the selection
        // sits at its index.
        var file = Path.Combine(_dir, "doc.txt");
        File.WriteAllText(file, document);
        _word = new WordStandIn.Application(file);
        _jobs = new WordJobs(() => _word, line => { lock (_lines) _lines.Add(line); }, (request, _) =>
        {
            _requests.Add(request);
            // The gate always admits. Requests are kept so the tests can inspect the imported
            // draft.
            return Task.FromResult(new TypingAdmission(new TestGate(), null, 7));
        }, new WordAutoFormatSuspension(Path.Combine(_dir, "word-options.json")));
        _loop = new CommandLoop(TextReader.Null, new Lines(_lines));
        _jobs.Register(_loop);
    }

    /// <summary>type of the content as a file: RTF byte for byte (the clipboard's RTF is 8-bit), HTML as UTF-8.</summary>
    private Task Type(string content, string extension)
    {
        var file = Path.Combine(_dir, "clip" + extension);
        File.WriteAllBytes(file, extension == ".rtf" ? Encoding.Latin1.GetBytes(content) : Encoding.UTF8.GetBytes(content));
        return _loop.ExecuteAsync(["type", file, "fast", "60000"]);
    }

    private async Task<EngineSnapshot> Quiet()
    {
        // The engine goes quiet first, then the jobs go idle, so the job's closing lines are
        // printed before anything is asserted.
        await _jobs.Session!.WaitForQuiescenceAsync().WaitAsync(TimeSpan.FromSeconds(30));
        await _jobs.WhenIdle.WaitAsync(TimeSpan.FromSeconds(10));
        return _jobs.Session.Snapshot;
    }

    private bool Printed(string part) { lock (_lines) return _lines.Any(l => l.Contains(part)); }

    private string AllPrinted() { lock (_lines) return string.Join("\n", _lines); }

    [Fact]
    public async Task TheFile_ImportsIntoTheDraft_LandsWithItsFormats_AndAFontChangedAfterwardsIsReported()
    {
        Open("|\n");
        await Type(Rtf, ".rtf");
        Assert.True(_jobs.Session is not null, AllPrinted());
        var s = await Quiet();
        Assert.True(s.State == EngineState.Finished, AllPrinted());
        Assert.Empty(s.FormatDifferences);
        Assert.True(Printed("输入富文本") && Printed("完全一致"));

        var draft = Assert.Single(_requests).Draft!;
        // Each table cell becomes its own segment, in reading order.
        Assert.Equal(["Hello bold and italic.", "Big text", "A1", "B1", "A2", "B2", "End."], draft.Segments.Select(g => g.Content.Text));
        // Five runs in the first paragraph: "Hello ", "bold", " and ", "italic", ".".
        Assert.Equal([(false, false), (true, false), (false, false), (false, true), (false, false)],
            draft.Segments[0].Content.Runs.Select(r => (r.Font.Bold, r.Font.Italic)));
        Assert.Equal(("Arial", 16d), (draft.Segments[1].Content.Runs[0].Font.Name, draft.Segments[1].Content.Runs[0].Font.Size));
        var table = Assert.Single(draft.Blocks.OfType<RichTableBlock>());
        Assert.Equal((2, 2), (table.Rows.Count, table.Rows[0].Count));
        Assert.All(table.Rows.SelectMany(r => r).SelectMany(c => c.Borders), b => Assert.Equal(1, b.Style));

        // Paragraphs end in \r, each cell in \r\a, and each row adds one more \r\a.
        Assert.Equal("Hello bold and italic.\rBig text\rA1\r\aB1\r\a\r\aA2\r\aB2\r\a\r\aEnd.\r", Content);
        // Offsets 6 to 10 hold "bold", after the six characters of "Hello ". A Bold value of -1 is
        // Word's true.
        Assert.Equal((-1, 0, 11d), ((int)Doc.Range(6, 10).Font.Bold, (int)Doc.Range(6, 10).Font.Italic, (double)Doc.Range(6, 10).Font.Size));
        Assert.Equal(-1, (int)Doc.Range(15, 21).Font.Italic);
        // "Big text" starts at 23: the 22 characters of the first paragraph plus its \r.
        Assert.Equal(("Arial", 16d), ((string)Doc.Range(23, 31).Font.Name, (double)Doc.Range(23, 31).Font.Size));
        Assert.Equal(1, (int)Doc.Tables[1].Cell(2, 2).Borders[-3].LineStyle);

        Doc.Range(0, 5).Font.Size = 20d; // the person changes a font; the read-back of reverify reports it
        // This range spans the 20 pt and 11 pt sizes, so it cannot be read as one font.
        Assert.Throws<FormatException>(() => WordRichFormat.ReadFont(Doc.Range(0, 6).Font)); // two sizes: no font
        await _loop.ExecuteAsync(["reverify"]);
        s = await Quiet();
        Assert.Equal(EngineState.Finished, s.State);
        Assert.Equal(["第 1 段：文字格式有差异。"], s.FormatDifferences);
        Assert.True(Printed("格式差异：第 1 段：文字格式有差异。"));
    }

    [Fact]
    public async Task Refusals_TextAtTheCaret_HtmlOnly_AComment_EachWithItsMessage_AndTheSelectionAsBefore()
    {
        Open("前|后\n");
        // Opening a document moves the selection. The refusal must still leave it where it was.
        _word.ResetsSelectionOnOpen = true;
        await Type(Rtf, ".rtf");
        Assert.True(Printed("请在新的 Word 文档或空白正文段落中开始，以免改变已有文字的格式。"), AllPrinted());
        // The caret stays at 1 and no extra document is left open.
        Assert.Equal((1, 1, 1), (_word.Selection.Start, _word.Selection.End, _word.Documents.Count));

        _word.Selection.SetRange(1, 2);
        await Type("<html><body><p>Hello <b>bold</b></p></body></html>", ".html");
        Assert.True(Printed("这次剪贴板只有 HTML，无法安全保留格式。请从 Word 重新复制，确保带有 RTF 格式。"), AllPrinted());
        // An annotation group added to otherwise valid RTF must be refused before any typing.
        await Type(Rtf.Replace(@"bold\b0", @"bold\b0{\*\atnid x}{\*\annotation 批注}"), ".rtf");
        Assert.True(Printed("暂不支持图片、公式、对象、域、脚注、批注或修订，请先移除后重新复制。"));
        Assert.Equal((1, 2, 1), (_word.Selection.Start, _word.Selection.End, _word.Documents.Count));
        // No request was made, no session started and the text is unchanged.
        Assert.Empty(_requests);
        Assert.Null(_jobs.Session);
        Assert.Equal("前后\r", Content);
    }

    [Fact]
    public async Task AnExistingTable_IsFilledFromItsFirstCell()
    {
        Open("前\n|¤¤¤\n¤¤¤\n后\n");
        // The caret sits in the first cell, so the cells are filled without adding a table.
        await Type(@"{\rtf1\ansi\deff0{\fonttbl{\f0 Calibri;}}" + "\n" + RtfTable + "}", ".rtf");
        Assert.True(_jobs.Session is not null, AllPrinted());
        var s = await Quiet();
        Assert.True(s.State == EngineState.Finished, AllPrinted());
        Assert.Empty(s.FormatDifferences);
        Assert.Equal("前\rA1\r\aB1\r\a\r\aA2\r\aB2\r\a\r\a后\r", Content);
        Assert.Equal(1, (int)Doc.Tables.Count);
    }

    private static readonly RichFont Font = new("Arial", "SimSun", 11, false, false, 0, unchecked((int)0xff000000));
    private static readonly RichParagraphStyle Plain = new(0, 0, 0, 0, 0, 0, 0, 12, false, false, false);

    [Fact]
    public void Target_PreflightPassesAndLeavesSelectionAndSaved_TheTypedTableCarriesTheMappedStyle_AChangedContextIsRefused()
    {
        Open("前\n|\n");
        var table = RichDocumentDraft.FromPlainTable(TableDraft.Parse("名称\t数量\n苹果\t3")).Blocks[0];
        var draft = new RichDocumentDraft([
            new RichParagraphBlock(new RichParagraph([new RichRun("Hello ", Font), new RichRun("bold", Font with { Bold = true })], Plain, Font)),
            table, new RichParagraphBlock(new RichParagraph([], Plain, Font))]);
        var hwnd = (IntPtr)_word.ActiveWindow.Hwnd;
        string id = _word.ActiveDocument.FullName;
        bool saved = _word.ActiveDocument.Saved;
        _word.ResetsSelectionOnOpen = true;
        // Precheck returns null when the target is acceptable. Index 2 is just after "前\r".
        Assert.Null(WordRichTarget.Precheck(_word, hwnd, id, draft, 2));
        var target = new WordRichTarget(_word, hwnd, id, draft, 2);
        target.PreflightCompatibility(() => true);
        // Preflight leaves the selection, the Saved flag and the document count as they were.
        Assert.Equal((2, 2, saved, 1), (_word.Selection.Start, _word.Selection.End, (bool)_word.ActiveDocument.Saved, _word.Documents.Count));

        // A caret moved since preflight must be refused. The caret is put back before the next
        // check.
        _word.Selection.SetRange(0, 0);
        Assert.Equal("插入位置在确认后发生了变化，请重新检测并确认。",
            Assert.Throws<InvalidOperationException>(() => target.ValidateCompatibilityStillCurrent(() => true)).Message);
        _word.Selection.SetRange(2, 2);
        // So must a paragraph format changed since preflight. It is restored before typing.
        Doc.Range(2, 2).ParagraphFormat.Alignment = 1;
        Assert.StartsWith("无法可靠预检目标的样式和字体环境，请在普通新文档中重试。（C-EQ-F",
            Assert.Throws<FormatException>(() => target.ValidateCompatibilityStillCurrent(() => true)).Message);
        Doc.Range(2, 2).ParagraphFormat.Alignment = 0;

        // The engine re-runs the same validation before every resume.
        var engine = new TypingEngine(draft, target, new KeyboardInput(), new Guard(), new TestGate(), null, new ModeSettings(TypingMode.Fast, 60000, false))
        {
            BeforeResume = target.ValidateCompatibilityStillCurrent,
        };
        engine.Start();
        Assert.True(engine.WaitForQuiescenceAsync().Wait(TimeSpan.FromSeconds(30)));
        Assert.True(engine.Snapshot.State == EngineState.Finished, engine.Snapshot.Reason?.Message);
        Assert.Empty(engine.Snapshot.FormatDifferences);
        Assert.Equal("前\rHello bold\r名称\r\a数量\r\a\r\a苹果\r\a3\r\a\r\a\r", Content);
        Assert.Equal((string)Doc.Styles[-106].NameLocal, (string)Doc.Tables[1].Style.NameLocal);
        Assert.Equal(1, (int)Doc.Tables[1].Cell(1, 1).Borders[-1].LineStyle);
    }

    [Fact]
    public void Target_PreflightCancelledOrOutOfTimeWhileItsCopyIsOpen_PutsWordsOpenSettingsBack()
    {
        Open("|\n");
        var draft = new RichDocumentDraft([new RichParagraphBlock(new RichParagraph([new RichRun("Hello", Font)], Plain, Font))]);
        var target = new WordRichTarget(_word, (IntPtr)_word.ActiveWindow.Hwnd, _word.ActiveDocument.FullName, draft, 0);
        // The person cancels once the preflight has opened its copy with macros force-disabled.
        Assert.Throws<OperationCanceledException>(() => target.PreflightCompatibility(() => _word.AutomationSecurity != 3));
        // After cancelling, Word's open settings are back and the copy is closed.
        Assert.Equal((1, -1, true, 1), (_word.AutomationSecurity, _word.DisplayAlerts, _word.Options.UpdateLinksAtOpen, _word.Documents.Count));
        // Or Word takes the whole 30 s budget while the copy is open.
        var slow = true;
        Assert.Throws<TimeoutException>(() => target.PreflightCompatibility(() =>
        {
            // Sleeps once, for the whole budget, and only while the copy is open.
            if (_word.AutomationSecurity == 3 && slow) { slow = false; Thread.Sleep(TimeSpan.FromSeconds(30)); }
            return true;
        }));
        Assert.Equal((1, -1, true, 1), (_word.AutomationSecurity, _word.DisplayAlerts, _word.Options.UpdateLinksAtOpen, _word.Documents.Count));
    }

    [Fact]
    public void AContextWithoutBodyStructure_LeavesOutTheSectionsHeaderReference()
    {
        Open("|\n");
        XNamespace w = "http://schemas.openxmlformats.org/wordprocessingml/2006/main", r = "http://schemas.openxmlformats.org/officeDocument/2006/relationships";
        var full = XDocument.Parse((string)Doc.WordOpenXML);
        // Adds a header reference with a relationship id the context does not carry. The package
        // built without body structure must drop it.
        full.Descendants(w + "sectPr").Single().AddFirst(new XElement(w + "headerReference", new XAttribute(w + "type", "default"), new XAttribute(r + "id", "rId9")));
        var context = RichCompatibilityContext.Create(full.ToString(), (string)Doc.Paragraphs[1].Range.WordOpenXML, false);
        Assert.DoesNotContain("headerReference", context.Package);
    }

    private sealed class Guard : ITargetGuard
    {
        public void BeginSending() { }
        public void BeginReadOnlyVerification() { }
        public bool ReadOnlyVerificationWasInterrupted() => false;
        public StopReason? QuickCheck(TargetExpectation expect) => null;
    }

    /// <summary>The command loop's output (a crash text from a command, too) into the printed lines.</summary>
    private sealed class Lines(List<string> lines) : StringWriter
    {
        /// <summary>
        /// Same lock as the job's own line callback, since both write to one list.
        /// </summary>
        public override void WriteLine(string? value) { lock (lines) lines.Add(value ?? ""); }
    }
}
