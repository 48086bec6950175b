using System.Text.Json;
using TypistCore;
using TypistWin;
using TypistWin.Native;

namespace TypistWin.Tests;

/// <summary>The Word layer (detect, document bridge, cursor mover, AutoFormat suspension, table target)
/// on the Word stand-in, which registers its window with the Win32 stand-in.</summary>
[Collection(Win32StandInCollection.Name)]
public sealed class WordLayerTests : IDisposable
{
    private readonly string _dir = Directory.CreateTempSubdirectory("wordlayer-").FullName;

    public void Dispose() => Directory.Delete(_dir, true);

    private WordStandIn.Application Word(string document, string name = "doc.txt")
    {
        var file = Path.Combine(_dir, name);
        File.WriteAllText(file, document);
        return new WordStandIn.Application(file);
    }

    [Fact]
    public void Detect_ShowsTheDocumentTheCaretAndWhetherItCanBeTypedInto()
    {
        var word = Word("第一段\nab|c\n");
        var lines = new List<string>();
        new WordJobs(() => word, lines.Add).Detect([]);
        Assert.Equal("文档：doc.txt", lines[0]);
        // 第一段 plus its paragraph mark take positions 0 to 3, and "ab" brings the caret to 6.
        Assert.Equal("光标：位置 6", lines[1]);
        Assert.Equal("光标前后：第一段¶ab|c¶", lines[2]);
        Assert.Equal("可以在此输入。", lines[3]);
        Assert.Contains("  直引号替换为弯引号：开", lines);

        word.ActiveDocument.TrackRevisions = true;
        lines.Clear();
        new WordJobs(() => word, lines.Add).Detect([]);
        Assert.Equal("不能在此输入：修订已打开。", lines[3]);

        lines.Clear();
        new WordJobs(() => new WordStandIn.Application(null), lines.Add).Detect([]);
        Assert.Equal([ReadError.NoDocument().Message], lines);
    }

    [Fact]
    public void Attach_WithoutTheSettingSaysWordIsNotInstalled_WithItCreatesOneWord()
    {
        var missing = Assert.Throws<WordUnavailableException>(() => WordConnection.StandIn(null));
        Assert.Equal(WordAvailability.NotInstalledMessage, missing.Message);
        var path = typeof(WordStandIn.Application).Assembly.Location;
        var word = WordConnection.StandIn(path);
        Assert.Equal("WordStandIn.Application", word.GetType().FullName);
        // Repeated calls with the same path hand back the same instance.
        Assert.Same(word, WordConnection.StandIn(path));
    }

    [Fact]
    public void Bridge_ReadsStateTextAndTextOffsetsAcrossParagraphAndCellMarks()
    {
        var word = Word("ab\ncd|e\nA¤B¤¤\nyz\n");
        var bridge = new WordDocumentBridge(word);
        var state = bridge.State();
        Assert.Equal(Path.Combine(_dir, "doc.txt"), state.DocumentId);
        Assert.Equal("doc.txt", state.DocumentName);
        // The "|" in the source text marks the caret and takes no position, so the caret after
        // "cd" sits at 5.
        Assert.Equal((5, 5), (state.SelectionStart, state.SelectionEnd));
        Assert.True(state.InMainStory && !state.Protected && !state.TrackRevisions);

        // Each newline becomes a \r paragraph mark, and each ¤ becomes a two-character \r\a end
        // mark.
        Assert.Equal("ab\rcde\rA\r\aB\r\a\r\ayz\r", bridge.ReadAll());
        Assert.Equal("b\rc", bridge.Read(1, 4));
        Assert.Equal("A\r\aB", bridge.Read(7, 10));
        // Positions: a b ¶ c d e ¶ A ¤ B ¤ row y — the cell and row marks are one position, two chars.
        Assert.Equal([0, 3, 10, 15, 17], new[] { 0, 3, 9, 12, 14 }.Select(bridge.TextOffsetOf));

        // Selection position 13 follows three cell or row marks, so its text offset is 16. Mapping
        // back, text offset 10 is position 9 and 15 is position 12.
        var offsets = new TextOffsetDocumentReader(bridge, 12, 15);
        word.Selection.SetRange(13, 13);
        Assert.Equal(16, offsets.State().SelectionStart);
        Assert.Equal(9, offsets.CpOf(10));
        Assert.Equal(12, offsets.CpOf(15));
    }

    [Fact]
    public void CursorMover_MovesTheCaret_AndRefusesAnotherDocument()
    {
        var word = Word("hello\nworld\n");
        var mover = new WordCursorMover(word);
        Assert.Equal(7, mover.MoveInsertionPoint("doc.txt", 7));
        Assert.Equal(7, word.Selection.Start);
        // A different document name returns -1 and leaves the caret untouched.
        Assert.Equal(-1, mover.MoveInsertionPoint("other.docx", 2));
        Assert.Equal(7, word.Selection.Start);
        // A callback that returns false abandons the move with OperationCanceledException.
        Assert.Throws<OperationCanceledException>(() => mover.MoveInsertionPoint("doc.txt", 2, () => false));
        Assert.Throws<ReadError>(() => new WordCursorMover(new WordStandIn.Application(null)).MoveInsertionPoint("doc.txt", 0));
    }

    [Fact]
    public void AutoFormatSuspension_TurnsOptionsOffWithAReceipt_AndRestoresThem()
    {
        var word = Word("x\n");
        var receipt = Path.Combine(_dir, "saved.json");
        var suspension = new WordAutoFormatSuspension(receipt);
        suspension.Suspend(word, requireLiteralTabs: true);

        var saved = JsonSerializer.Deserialize<Dictionary<string, bool>>(File.ReadAllBytes(receipt))!;
        Assert.True(saved["Options.AutoFormatAsYouTypeReplaceQuotes"] && saved["AutoCorrect.ReplaceText"] && saved["Options.TabIndentKey"]);
        // The receipt keeps each option's value from before suspension, including ones already
        // off, and Restore writes back exactly those values.
        Assert.False(saved["Options.AutoFormatAsYouTypeApplyClosings"]);
        Assert.All(WordAutoFormatSuspension.Read(word, includeLiteralTabOptions: true).Values, Assert.False);
        Assert.True(suspension.IsSuspended);

        suspension.Restore(word);
        Assert.Equal(saved, WordAutoFormatSuspension.Read(word, includeLiteralTabOptions: true));
        Assert.False(File.Exists(receipt));
        Assert.False(suspension.IsSuspended);
    }

    [Fact]
    public void TableTarget_CreatesATableAtTheCaret_EntersCells_AndRefusesFilledCells()
    {
        var word = Word("before\n|\nafter\n");
        var hwnd = (IntPtr)word.ActiveWindow.Hwnd;
        // The keystrokes sent below reach only the foreground window.
        Assert.True(WindowsInterop.SetForegroundWindow(hwnd));
        var draft = new TableDraft([["a", "b"], ["c", "d"]]);
        var target = new WordTableTarget(word, hwnd, word.ActiveDocument.FullName, draft, create: true);
        Assert.Equal("before\r" + string.Concat(Enumerable.Repeat("\r\a\r\a\r\a", 2)) + "\rafter\r", word.ActiveDocument.Content.Text);
        Assert.Equal(1, word.ActiveDocument.Tables.Count);

        var cell = target.EnterCell(3);
        Assert.Equal(0, cell.State().SelectionStart);
        var keyboard = new KeyboardInput();
        // With table context set, the Tab stroke ends up as a tab character inside the cell, as
        // the read-back shows.
        keyboard.SetTableContext(true);
        foreach (var stroke in new[] { KeyStroke.OfText("x"), KeyStroke.TabStroke, KeyStroke.OfText("y") })
            Assert.Null(keyboard.Send(stroke));
        Assert.Equal("x\ty\r", cell.ReadAll());
        Assert.Equal(["", "", "", "x\ty"], target.ReadCells());

        // A second entry into a cell that now holds text is refused rather than overwriting it.
        Assert.Equal("目标单元格已有内容，已停止，未覆盖。", Assert.Throws<InvalidOperationException>(() => target.EnterCell(3)).Message);
    }
}
