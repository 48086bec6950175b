using TypistCore;
using TypistWin.Native;

namespace TypistWin.Tests;

/// <summary>
/// type and the job's controls through the program's own WordJobs and CommandLoop, on the Word and Win32
/// stand-ins; the licence gate is the test's own (the program's admission reaches the real licence client).
/// </summary>
[Collection(Win32StandInCollection.Name)]
public sealed class TypingJobTests : IDisposable
{
    private const string Sample = "你好，世界😀\tTab one\n第二段 abc, English words.\n";
    /// <summary>
    /// 150 characters, long enough that a hold at about the fifth unit lands well inside the text.
    /// </summary>
    private static readonly string Long = string.Concat(Enumerable.Repeat("一二三四五六七八九十", 15));
    private readonly string _dir = Directory.CreateTempSubdirectory("typejob-").FullName;
    private readonly List<string> _lines = [];
    private readonly List<TypingRequest> _requests = [];
    private WordStandIn.Application _word = null!;
    private WordJobs _jobs = null!;
    private CommandLoop _loop = null!;
    private readonly TestGate _gate = new();
    private Func<ILicenseGate>? _admit;

    private string Receipt => Path.Combine(_dir, "word-options.json");
    private string Content => _word.ActiveDocument.Content.Text;
    private EngineSnapshot Snapshot => _jobs.Session!.Snapshot;

    public void Dispose()
    {
        _jobs?.QuitAsync().Wait(TimeSpan.FromSeconds(10));
        Directory.Delete(_dir, true);
    }

    /// <summary>Opens the document in the Word stand-in and registers the job's commands as Program does.</summary>
    private void Open(string document, bool leftoverReceipt = false)
    {
        var file = Path.Combine(_dir, "doc.txt");
        File.WriteAllText(file, document);
        _word = new WordStandIn.Application(file);
        if (leftoverReceipt)
        {
            // What a run that ended while typing leaves behind: Word's option switched off, its value in the receipt.
            _word.Options.AutoFormatAsYouTypeReplaceQuotes = false;
            // The receipt keeps Word's value from before typing, which must be put back.
            File.WriteAllText(Receipt, """{"Options.AutoFormatAsYouTypeReplaceQuotes":true}""");
        }
        // Lines arrive from the job's threads; Printed takes the same lock.
        _jobs = new WordJobs(() => _word, line => { lock (_lines) _lines.Add(line); }, (request, _) =>
        {
            _requests.Add(request);
            // _admit, when set, replaces the shared gate for that admission.
            return Task.FromResult(new TypingAdmission(_admit?.Invoke() ?? _gate, null, 7));
        }, new WordAutoFormatSuspension(Receipt));
        _loop = new CommandLoop(TextReader.Null, TextWriter.Null);
        _jobs.Register(_loop);
    }

    private Task Run(params string[] words) => _loop.ExecuteAsync(words);

    private Task Type(string text, string mode = "stable")
    {
        var file = Path.Combine(_dir, "text.txt");
        File.WriteAllText(file, text);
        return Run("type", file, mode, "60000");
    }

    /// <summary>Waits until the engine is still and the end of the job (free use, Word's options) is done.</summary>
    private async Task<EngineSnapshot> Quiet()
    {
        // First the engine must be still, then the job's own ending, which ends free use and puts
        // Word's options back, must finish before the test looks at options or the receipt.
        await _jobs.Session!.WaitForQuiescenceAsync().WaitAsync(TimeSpan.FromSeconds(20));
        await _jobs.WhenIdle.WaitAsync(TimeSpan.FromSeconds(10));
        return Snapshot;
    }

    private async Task<EngineSnapshot> Command(string command)
    {
        await Run(command);
        return await Quiet();
    }

    /// <summary>Starts or restarts the engine with the gate holding it at its `checks`-th question (about one a unit),
    /// acts on the job there, lets it go on and waits until it is still.</summary>
    private async Task<EngineSnapshot> Held(Func<Task> start, Func<Task> act, int checks = 5)
    {
        // Arms the hold before starting so the count starts from this moment.
        _gate.Hold(checks);
        await start();
        // Acts only once the engine is parked inside the gate, at a known unit.
        _gate.WaitHeld();
        await act();
        // Without Release the engine waits out the gate's 10-second timeout.
        _gate.Release();
        return await Quiet();
    }

    private Task<EngineSnapshot> PausedAt(Func<Task> start, int checks = 5) => Held(start, () => Run("pause"), checks);

    private bool Printed(string part) { lock (_lines) return _lines.Any(l => l.Contains(part)); }

    private void AssertOptionsRestored()
    {
        // Every suspended option must be back on.
        Assert.True(_word.Options.AutoFormatAsYouTypeReplaceQuotes && _word.Options.TabIndentKey && _word.AutoCorrect.ReplaceText);
        Assert.False(File.Exists(Receipt));
    }

    [Theory]
    [InlineData("stable")]
    [InlineData("fast")]
    [InlineData("natural")]
    public async Task PlainText_LandsExactlyInEachMode_AndWordOptionsComeBack(string mode)
    {
        // The '|' marks where the caret stands; it does not appear in the content read back.
        Open("前|后\n");
        // Natural mode gets five copies so that typos occur and have to be corrected.
        var text = string.Concat(Enumerable.Repeat(Sample, mode == "natural" ? 5 : 1));
        await Type(text, mode);
        var s = await Quiet();
        Assert.Equal(EngineState.Finished, s.State);
        // Each typed '\n' lands as '\r'. The text's last newline is not expected in the content.
        Assert.Equal("前" + text.TrimEnd('\n').Replace('\n', '\r') + "后\r", Content);
        Assert.True(Printed("完全一致"));
        var request = Assert.Single(_requests);
        Assert.False(request.PlainTable);
        Assert.Equal(mode == "natural", request.Settings.Typos);
        AssertOptionsRestored();
    }

    [Fact]
    public async Task RealInputPausesIt_ResumeFinishesIt_AndReverifyLaterSeesAChange()
    {
        Open("|\n");
        var s = await Held(() => Type(Long), () =>
        {
            // A click that comes as real input, not injected, is what pauses the job.
            Win32StandIn.StandInSimulateMouse((uint)NativeMethods.WM_LBUTTONDOWN);
            return Task.CompletedTask;
        });
        Assert.IsType<StopReason.UserActivity>(s.Reason);
        Assert.True(Printed("已暂停") && Printed("检测到真实的键盘或鼠标操作"));

        s = await Command("resume");
        Assert.Equal(EngineState.Finished, s.State);
        Assert.Equal(Long + "\r", Content);

        s = await Command("reverify");
        Assert.Equal(EngineState.Finished, s.State);
        // Typed as real input after the job finished, so only reverify can see it.
        Win32StandIn.TypeReally("Z");
        s = await Command("reverify");
        Assert.IsType<StopReason.ContentMismatch>(s.Reason);
        Assert.True(Printed("发现 1 处差异"));
    }

    [Fact]
    public async Task Paused_ResumePutsTheCaretBack_AChangeStopsItWithItsDifferencesAndAcceptContinues_ContinueFromTheCaret()
    {
        Open("前|后\n");
        Assert.IsType<StopReason.UserPaused>((await PausedAt(() => Type(Long))).Reason);
        // The caret is moved away while paused; resume must put it back where typing left off.
        _word.Selection.SetRange(0, 0);
        await PausedAt(() => Run("resume"));

        Win32StandIn.TypeReally("X");
        var s = await Command("resume");
        Assert.IsType<StopReason.ContentMismatch>(s.Reason);
        Assert.True(Printed("文档内容与预期不一致：发现 1 处差异") && Printed("accept"));
        await PausedAt(() => Run("accept"));
        // The two backspaces change the text again, so the next resume stops on a mismatch and
        // continue carries on from the caret.
        Win32StandIn.Press(NativeMethods.VK_BACK);
        Win32StandIn.Press(NativeMethods.VK_BACK);
        Assert.IsType<StopReason.ContentMismatch>((await Command("resume")).Reason);
        s = await Command("continue");

        Assert.Equal(EngineState.Finished, s.State);
        Assert.Equal("前" + Long + "后\r", Content.Replace("X", ""));
        // Only the X typed by hand remains; no keystroke of the job was lost or doubled.
        Assert.Equal(1, Content.Count(c => c == 'X'));
    }

    [Fact]
    public async Task TheGateRefusing_StopsTheJobBeforeAnyKeystroke()
    {
        Open("前|后\n");
        // Admission throwing means no session starts and Word's options are never switched off.
        _admit = () => throw new InvalidOperationException("本地授权服务替身不提供授权");
        await Type(Sample);
        Assert.Null(_jobs.Session);
        Assert.True(Printed("授权或免费次数未通过，输入没有开始：本地授权服务替身不提供授权"));
        Assert.True(_word.Options.AutoFormatAsYouTypeReplaceQuotes);

        // A gate that refuses lets the session start but pause at 0 units, asking for a licence.
        _admit = () => new TestGate(false);
        await Type(Sample);
        var s = await Quiet();
        Assert.Equal((EngineState.Paused, 0), (s.State, s.UnitsTyped));
        Assert.IsType<StopReason.LicenseRequired>(s.Reason);
        Assert.Equal("前后\r", Content);
        Assert.Equal(EngineState.Cancelled, (await Command("cancel")).State);
        AssertOptionsRestored();
    }

    [Fact]
    public async Task Cancel_ReachesQuiescence_Quit_CancelsThroughInFlightWork_AndALeftoverReceiptIsRestoredAtStart()
    {
        // Opening restores the options left in the receipt and deletes the receipt.
        Open("|\n", leftoverReceipt: true);
        Assert.True(Printed("已还原上次输入中断时没有还原的 Word 选项"));
        AssertOptionsRestored();

        var s = await Held(() => Type(Long), () => Run("cancel"));
        Assert.Equal(EngineState.Cancelled, s.State);
        // A cancelled run leaves a prefix of the text, never anything else.
        Assert.StartsWith(Content.TrimEnd('\r'), Long);
        AssertOptionsRestored();

        var quit = Task.CompletedTask;
        await Held(() => Type(Long), () =>
        {
            // The receipt exists while typing, proof the options are switched off at that point.
            Assert.True(File.Exists(Receipt));
            quit = _jobs.QuitAsync();
            return Task.CompletedTask;
        });
        await quit.WaitAsync(TimeSpan.FromSeconds(10));
        Assert.Equal(EngineState.Cancelled, Snapshot.State);
        // A quit is final: the session cannot be restarted.
        Assert.False(Snapshot.CanRestart);
        AssertOptionsRestored();
    }

    [Theory]
    [InlineData("名称\t数量\n苹果\t3\n", "名称|数量|苹果|3")]
    [InlineData("| 名称 | 说明 |\n| --- | --- |\n| 苹果 | 红\t甜<br>脆 |\n", "名称|说明|苹果|红\t甜\r脆")]
    public async Task APastedTable_LandsCellForCellInANewTable(string text, string cells)
    {
        Open("前\n|\n后\n");
        await Type(text, "fast");
        var s = await Quiet();

        Assert.Equal(EngineState.Finished, s.State);
        Assert.True(Assert.Single(_requests).PlainTable);
        var table = _word.ActiveDocument.Tables[1];
        // Each cell reads back with Word's "\r\a" end mark. Index i is row i / 2 + 1, column i % 2
        // + 1, so i = 3 is row 2, column 2.
        Assert.Equal(cells.Split('|').Select(c => c + "\r\a"),
            Enumerable.Range(0, 4).Select(i => table.Cell(i / 2 + 1, i % 2 + 1).Range.Text));
        Assert.StartsWith("前\r", Content);
        Assert.EndsWith("\r\a\r后\r", Content);
        AssertOptionsRestored();
    }

    [Fact]
    public async Task ATableFillsTheExistingTableFromTheSelectedCell_AndANonEmptyCellIsRefusedBeforeAnyKeystroke()
    {
        // Each '¤' reads back as "\r\a", so each row has two cells and an end-of-row mark, and
        // typing starts at the '|' cell.
        Open("标题\n甲¤乙¤¤\n|¤¤¤\n¤¤¤\n");
        await Type("1\t2\n3\t4");
        Assert.Equal(EngineState.Finished, (await Quiet()).State);
        Assert.Equal("标题\r甲\r\a乙\r\a\r\a1\r\a2\r\a\r\a3\r\a4\r\a\r\a\r", Content);

        // Position 3 is just before "甲" ("标题\r" takes 0 to 2), a cell that already has content.
        _word.Selection.SetRange(3, 3);
        await Type("5\t6\n7\t8");
        Assert.True(Printed("输入没有开始：第 1 行、第 1 列已有内容，未覆盖。请选择空白区域。"));
        Assert.Equal("标题\r甲\r\a乙\r\a\r\a1\r\a2\r\a\r\a3\r\a4\r\a\r\a\r", Content);
        AssertOptionsRestored();
    }

    [Fact]
    public async Task ACellChangedWhilePaused_IsReportedWithItsPlace()
    {
        Open("|\n");
        // At about one check per unit, the 20th check falls after the first two 8-character cells.
        await PausedAt(() => Type("甲乙丙丁戊己庚辛\t子丑寅卯辰巳午未\n天地玄黄宇宙洪荒\t日月盈昃辰宿列张\n"), checks: 20); // in the third cell
        var first = _word.ActiveDocument.Tables[1].Cell(1, 1).Range.Start;
        _word.Selection.SetRange(first, first);
        Win32StandIn.TypeReally("X");

        var s = await Command("resume");
        Assert.IsType<StopReason.ContentMismatch>(s.Reason);
        Assert.Equal("表格第 1 行、第 1 列", s.Location);
        Assert.True(Printed("（表格第 1 行、第 1 列）"));
        Assert.Equal("日月盈昃辰宿列张\r\a", _word.ActiveDocument.Tables[1].Cell(2, 2).Range.Text);
    }
}

/// <summary>
/// The tests' own licence gate (the program's admission reaches the real licence client): it allows typing or refuses it.
/// The engine asks it before each unit; after Hold(n), the n-th question from then on waits until Release, so that a test
/// acts on a job at a known point however slowly this machine runs.
/// </summary>
internal sealed class TestGate(bool allow = true) : ILicenseGate
{
    private readonly SemaphoreSlim _held = new(0), _released = new(0);
    /// <summary>
    /// int.MaxValue means no hold is armed.
    /// </summary>
    private int _checks, _holdAt = int.MaxValue;

    public bool AllowsTyping(DateTimeOffset now)
    {
        // Only the caller that swaps _holdAt back to MaxValue parks, so one Hold parks exactly one
        // question even when threads race. After Hold(5) with 3 checks so far, the 8th call parks.
        if (Interlocked.Increment(ref _checks) >= Volatile.Read(ref _holdAt) && Interlocked.Exchange(ref _holdAt, int.MaxValue) != int.MaxValue)
        {
            _held.Release();
            // Bounded, so a test that never releases slows the run but cannot hang it.
            _released.Wait(TimeSpan.FromSeconds(10));
        }
        return allow;
    }

    /// <summary>
    /// n counts from the checks made so far.
    /// </summary>
    public void Hold(int n) => Volatile.Write(ref _holdAt, Volatile.Read(ref _checks) + n);

    public void WaitHeld() => Assert.True(_held.Wait(TimeSpan.FromSeconds(10)));

    public void Release() => _released.Release();
}
