using System.Diagnostics;
using TypistCore;

namespace TypistWin.Tests;

/// <summary>输入引擎的规则，对着内存里的假文档（带光标，按键即改文字）。</summary>
public class TypingEngineTests
{
    private const string Sample = "你好，世界😀\tTab one\r第二段 abc";

    /// <summary>假文档：文字 + 光标；Return → '\r'，Tab → '\t'（单元格里没有表格上下文时 Tab 跳格，不留字），退格删光标前一字。</summary>
    private sealed class Doc(string text = "", int caret = 0, string tail = "") : IDocumentReader, IKeyStrokeSender, IRichContextKeySink
    {
        public string Text = text;
        public int Caret = caret, Sent;
        public bool InTable;
        public bool ReadsAreFaithful => true;
        public DocState State() => new() { DocumentId = "d", InMainStory = true, SelectionStart = Caret, SelectionEnd = Caret };
        public string Read(int start, int end) => ReadAll()[start..end];
        public string ReadAll() => Text + tail;
        public DocumentReadSnapshot ReadVerificationSnapshot(string id) => new("d", ReadAll(), true);
        public void SetTableContext(bool inTable) => InTable = inTable;

        public StopReason? Send(KeyStroke k)
        {
            // Interlocked, because another thread reads Sent while the engine sends.
            Interlocked.Increment(ref Sent);
            // Backspace moves the caret back first and then removes the character now at it, which
            // is the one that stood before the caret.
            if (k.Kind == KeyStrokeKind.Backspace) Text = Text.Remove(--Caret, 1);
            else if (k.Kind != KeyStrokeKind.Tab || tail == "" || InTable) Edit(k.Text);
            return null;
        }

        public void Edit(string s, int at = -1)
        {
            int p = at < 0 ? Caret : at;
            Text = Text.Insert(p, s);
            // An insert at or before the caret pushes the caret along. Doc("[]", 1) with Edit("X",
            // 0) gives "X[]" with the caret at 2, still just after '['.
            if (p <= Caret) Caret += s.Length;
        }
    }

    /// <summary>假表格/富文本目标：每格（每段）一个假文档，按键落在当前格。</summary>
    private sealed class Cells(int n) : ITableTypingTarget, IRichTypingTarget, IKeyStrokeSender, IRichContextKeySink
    {
        /// <summary>
        /// Every cell ends in "\r", so reads of a cell see that ending, while ReadCells returns
        /// only the typed Text.
        /// </summary>
        private readonly Doc[] _cells = [.. Enumerable.Range(0, n).Select(_ => new Doc(tail: "\r"))];
        private int _at;
        public string DocumentId => "d";
        public bool ReadsAreFaithful => true;
        /// <summary>
        /// Remembers the entered cell so Send lands there.
        /// </summary>
        public IDocumentReader EnterCell(int index, Func<bool>? shouldProceed = null) => _cells[_at = index];
        public IDocumentReader EnterSegment(int index, Func<bool> shouldProceed) => EnterCell(index);
        public void FinishSegment(int index, Func<bool> shouldProceed) { }
        public IReadOnlyList<string> ReadCells() => [.. _cells.Select(c => c.Text)];
        public RichReadback ReadResult() => new(ReadCells(), []);
        public int AbsoluteCursor(int index, int offset) => offset;
        public StopReason? Send(KeyStroke stroke) => _cells[_at].Send(stroke);
        public void SetTableContext(bool inTable) { foreach (var c in _cells) c.InTable = inTable; }
    }

    /// <summary>每第 StopEvery 次检查报告一次真实用户操作。</summary>
    private sealed class Guard : ITargetGuard
    {
        public int StopEvery, Checks;
        public void BeginSending() { }
        public void BeginReadOnlyVerification() { }
        public bool ReadOnlyVerificationWasInterrupted() => false;
        public StopReason? QuickCheck(TargetExpectation expect)
            => StopEvery > 0 && ++Checks % StopEvery == 0 ? new StopReason.UserActivity("键盘操作") : null;
    }

    /// <summary>每次读数都向前跳，节奏等待因此为零。</summary>
    private sealed class Clock : IEngineClock
    {
        private double _t;
        /// <summary>
        /// Each reading is 100 later than the one before, so any pacing deadline has already passed
        /// when it is checked.
        /// </summary>
        public double Now() => _t += 100;
    }

    /// <summary>
    /// Typos are switched on only in Natural mode.
    /// </summary>
    private static ModeSettings Mode(TypingMode mode, double cpm = 600) => new(mode, cpm, mode == TypingMode.Natural);

    private static TypingEngine Plain(Doc doc, string text, Guard guard, TypingMode mode = TypingMode.Stable,
        IEngineClock? clock = null, double cpm = 600)
        => new(TextPreparer.Prepare(text), doc, doc.State(), doc.ReadAll(), doc, guard, new TestGate(), null,
            Mode(mode, cpm), seed: 7, clock: clock ?? new Clock());

    private static EngineSnapshot Run(TypingEngine engine, Action action)
    {
        action();
        // Bounded wait, so an engine that never settles fails the test instead of hanging it.
        Assert.True(engine.WaitForQuiescenceAsync().Wait(5000));
        return engine.Snapshot;
    }

    private static EngineSnapshot ResumeUntilDone(TypingEngine engine, EngineSnapshot s, Action? atPause = null)
    {
        // Capped at 1000 resumes so a guard that keeps stopping cannot loop forever. Every pause
        // must come from the guard's user activity.
        for (int i = 0; i < 1000 && s.State == EngineState.Paused; i++)
        {
            Assert.IsType<StopReason.UserActivity>(s.Reason);
            atPause?.Invoke();
            s = Run(engine, engine.Resume);
        }
        return s;
    }

    [Fact]
    public void GuardPausesFallingInsideTyposResumeToExactlyTheText()
    {
        // Six copies give Natural mode enough text to make typos, so some pause falls between a
        // wrong character and its backspace.
        string text = string.Concat(Enumerable.Repeat(Sample + "\r", 6)), full = TextPreparer.Prepare(text).FullWordString;
        var doc = new Doc("前后", 1);
        var engine = Plain(doc, text, new Guard { StopEvery = 5 }, TypingMode.Natural);
        bool insideTypo = false; // 暂停时文档里留着还没退格的错字

        // [1..^1] drops the "前" and "后" around the typed text. Anything that is not a prefix of
        // the expected text is an uncorrected typo left on screen at that pause.
        var s = ResumeUntilDone(engine, Run(engine, engine.Start), () => insideTypo |= !full.StartsWith(doc.Text[1..^1], StringComparison.Ordinal));

        Assert.True(insideTypo);
        Assert.Equal(EngineState.Finished, s.State);
        Assert.Equal("前" + full + "后", doc.Text);
        Assert.True(s.Report!.IsEqual);
        Assert.Equal(s.TotalUnits, s.UnitsTyped);
    }

    [Fact]
    public void DocumentChangedWhilePausedStopsWithDifferencesAndAcceptContinues()
    {
        var doc = new Doc("[]", 1);
        var guard = new Guard { StopEvery = 4 };
        var engine = Plain(doc, "abcdef", guard);
        var s = Run(engine, engine.Start);
        // The fourth check stops, after three units: "[abc]" with 3 typed.
        Assert.Equal((EngineState.Paused, "[abc]", 3), (s.State, doc.Text, s.UnitsTyped));

        guard.StopEvery = 0;
        // Inserted before the caret, so the caret still follows "c" and only content outside the
        // typed text has changed.
        doc.Edit("X", 0);
        s = Run(engine, engine.Resume);
        var mismatch = Assert.IsType<StopReason.ContentMismatch>(s.Reason);
        Assert.True(mismatch.Report.OutsideContentChanged);
        Assert.True(s.CanAcceptDifferences);
        Assert.Equal("X[abc]", doc.Text);

        s = Run(engine, engine.AcceptDifferencesAndContinue);
        Assert.Equal((EngineState.Finished, "X[abcdef]"), (s.State, doc.Text));
    }

    [Fact]
    public void MovedCaretStopsResumeAndContinueFromCursorReanchors()
    {
        var doc = new Doc();
        var guard = new Guard { StopEvery = 4 };
        var engine = Plain(doc, "abcdef", guard);
        Run(engine, engine.Start);
        guard.StopEvery = 0;
        doc.Caret = 1;

        var s = Run(engine, engine.Resume);
        Assert.IsType<StopReason.CaretMoved>(s.Reason);
        Assert.Equal("abc", doc.Text);

        // Caret stays at 1, just after "a", the place typing is re-anchored to.
        doc.Text = "a"; // 用户删掉了 "bc"，光标停在 a 之后
        s = Run(engine, () => engine.ContinueFromCursor(null));
        Assert.Equal((EngineState.Finished, "abcdef"), (s.State, doc.Text));
    }

    [Fact]
    public void CancelWakesTheWaitAndNothingFollowsQuiescence()
    {
        var doc = new Doc();
        // A real clock at 6 characters a minute means a 10-second wait before each character,
        // which the cancel has to cut short.
        var engine = Plain(doc, "abcdef", new Guard(), clock: new StopwatchEngineClock(), cpm: 6);
        Assert.True(engine.WaitForQuiescenceAsync().IsCompleted);
        engine.Start();
        // Waits for the first keystroke so the engine is inside its long wait when cancelled.
        Assert.True(SpinWait.SpinUntil(() => Volatile.Read(ref doc.Sent) > 0, 3000));

        var clock = Stopwatch.StartNew();
        engine.RequestCancel(emergency: true);
        Assert.True(engine.WaitForQuiescenceAsync().Wait(3000));
        Assert.True(clock.ElapsedMilliseconds < 2000); // 每字 10 秒的等待被立即唤醒
        int sent = doc.Sent;
        // After an emergency cancel a Resume must send nothing more, and the job cannot be
        // restarted.
        engine.Resume();
        Thread.Sleep(50);
        var s = engine.Snapshot;
        Assert.Equal((EngineState.Cancelled, false, sent), (s.State, s.CanRestart, doc.Sent));
    }

    [Theory]
    [InlineData(false)]
    [InlineData(true)]
    public void TableRunsAsCellsAndRichAsSegmentsWithTabsInTableContext(bool rich)
    {
        // Two by two, with a Tab inside a cell and a surrogate pair, to check each reaches its own
        // cell unchanged.
        var table = new TableDraft(new[] { new[] { "甲\t乙", "b" }, new[] { "c", "你好😀" } });
        var cells = new Cells(4);
        var guard = new Guard { StopEvery = 3 };
        var engine = rich
            ? new TypingEngine(RichDocumentDraft.FromPlainTable(table), cells, cells, guard, new TestGate(true), null, Mode(TypingMode.Stable), 1, new Clock())
            : new TypingEngine(table, cells, cells, guard, new TestGate(true), null, Mode(TypingMode.Fast), 1, new Clock());

        var s = ResumeUntilDone(engine, Run(engine, engine.Start));

        Assert.Equal(EngineState.Finished, s.State);
        Assert.Equal(["甲\t乙", "b", "c", "你好😀"], cells.ReadCells());
    }
}
