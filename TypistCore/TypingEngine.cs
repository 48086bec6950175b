using System.Diagnostics;

namespace TypistCore;

/// <summary>
/// 输入引擎：在专用线程上按模式发送准备好的文字单位。每一步之前检查授权与目标防护，
/// 输入中按核对策略比对，结束时用 FinalContentComparator 做最终核对；暂停后可继续、
/// 重新核对、接受差异后继续或从光标处继续。纯文本是一段（IDocumentReader），
/// 表格是一串单元格（ITableTypingTarget），富文本是一串段落（IRichTypingTarget）。
/// </summary>
public sealed partial class TypingEngine : ITypingSession
{
    private readonly PreparedText[] _texts;
    private readonly int[] _unitsBefore;
    private readonly IDocumentReader? _plainReader;
    private readonly bool _plainInTable;
    private readonly ITableTypingTarget? _table;
    private readonly int _tableColumns;
    private readonly RichDocumentDraft? _richDraft;
    private readonly IRichTypingTarget? _rich;
    private readonly string _documentId;
    private readonly bool _baselineFaithful;
    private readonly IKeyStrokeSender _sender;
    private readonly ITargetGuard _guard;
    private readonly ILicenseGate _gate;
    private readonly IEngineObserver? _observer;
    private readonly ModeSettings _settings;
    private readonly IEngineClock _clock;
    private readonly Random _random;

    private readonly object _lock = new();
    private readonly object _publishLock = new();
    private readonly ManualResetEventSlim _wake = new(false);
    private Thread? _worker;
    private TaskCompletionSource _quiet = Quiet();
    private volatile bool _cancel;
    private volatile StopReason? _pauseRequest;
    private bool _emergency;
    private EngineSnapshot _snapshot;

    /// <summary>
    /// 纯文本：在 reader 所读文档的 start.SelectionStart 处输入 text；documentText 是开始前读到的全文
    /// （reader.ReadAll()），由它建立 DocumentAnchor。inTable 为插入点是否在 Word 表格里
    /// （由 LiteralTabInput.ReadTableContext 得出），决定 Tab 是否按 Ctrl+Tab 发送。
    /// seed 取自 FreeUseJobBinding.Seed；clock 缺省为 Stopwatch。
    /// </summary>
    public TypingEngine(PreparedText text, IDocumentReader reader, DocState start, string documentText,
        IKeyStrokeSender sender, ITargetGuard guard, ILicenseGate gate, IEngineObserver? observer,
        ModeSettings settings, ulong? seed = null, IEngineClock? clock = null, bool inTable = false)
        : this([text], start.DocumentId, reader.ReadsAreFaithful, sender, guard, gate, observer, settings, seed, clock)
    {
        _plainReader = _reader = reader;
        _plainInTable = inTable;
        _entered = 0;
        _anchor = DocumentAnchor.Initial(documentText, start.SelectionStart);
        Policy = ContentVerificationPolicy.Checkpoints;
    }

    /// <summary>表格：逐个单元格 EnterCell 后输入，结束时用 ReadCells 核对。</summary>
    public TypingEngine(TableDraft draft, ITableTypingTarget target,
        IKeyStrokeSender sender, ITargetGuard guard, ILicenseGate gate, IEngineObserver? observer,
        ModeSettings settings, ulong? seed = null, IEngineClock? clock = null)
        : this([.. Enumerable.Range(0, draft.CellCount).Select(draft.Prepared)], target.DocumentId,
            target.ReadsAreFaithful, sender, guard, gate, observer, settings, seed, clock)
    {
        _table = target;
        _tableColumns = draft.ColumnCount;
        Policy = ContentVerificationPolicy.TableCellDeferred;
    }

    /// <summary>富文本：逐段 EnterSegment、输入、FinishSegment，结束时用 ReadResult 核对文字并报告格式差异。</summary>
    public TypingEngine(RichDocumentDraft draft, IRichTypingTarget target,
        IKeyStrokeSender sender, ITargetGuard guard, ILicenseGate gate, IEngineObserver? observer,
        ModeSettings settings, ulong? seed = null, IEngineClock? clock = null)
        : this([.. Enumerable.Range(0, draft.Segments.Count).Select(draft.Prepared)], target.DocumentId,
            true, sender, guard, gate, observer, settings, seed, clock)
    {
        _richDraft = draft;
        _rich = target;
        Policy = ContentVerificationPolicy.AfterTyping;
    }

    private TypingEngine(PreparedText[] texts, string documentId, bool baselineFaithful,
        IKeyStrokeSender sender, ITargetGuard guard, ILicenseGate gate, IEngineObserver? observer,
        ModeSettings settings, ulong? seed, IEngineClock? clock)
    {
        _texts = texts;
        _unitsBefore = new int[texts.Length + 1];
        for (int i = 0; i < texts.Length; i++) _unitsBefore[i + 1] = _unitsBefore[i] + texts[i].Count;
        _documentId = documentId;
        _baselineFaithful = baselineFaithful;
        _sender = sender; _guard = guard; _gate = gate; _observer = observer; _settings = settings;
        _clock = clock ?? new StopwatchEngineClock();
        _random = seed is ulong s ? new Random(unchecked((int)(s ^ (s >> 32)))) : new Random();
        _anchor = DocumentAnchor.Initial("", 0);
        _snapshot = new EngineSnapshot { TotalUnits = _unitsBefore[^1] };
    }

    /// <summary>输入中的核对方式；纯文本缺省为 Checkpoints（每段结束时比对），表格为 TableCellDeferred，富文本为 AfterTyping。</summary>
    public ContentVerificationPolicy Policy { get; init; }

    /// <summary>第一次按键之前调用一次（例如占用免费次数）；抛出异常时暂停，继续时再调用。</summary>
    public Action? BeforeMutation { get; init; }

    /// <summary>
    /// 继续时文档一致但光标不在原处，用它把光标放回：纯文本传读取器坐标，表格与富文本传
    /// AbsoluteCursor(序号, 偏移) 得出的 Word 位置。未设置时暂停并给出 CaretMoved。
    /// </summary>
    public Action<int>? MoveCaret { get; init; }

    /// <summary>继续之前在工作线程上调用（例如富文本目标的 ValidateCompatibilityStillCurrent）。</summary>
    public Action<Func<bool>>? BeforeResume { get; init; }

    public EngineSnapshot Snapshot
    {
        get { lock (_lock) return _snapshot; }
    }

    public Task WaitForQuiescenceAsync()
    {
        lock (_lock) return _quiet.Task;
    }

    public void Start() => Launch(s => s.State == EngineState.Idle, StartBody);

    public void Resume() => Launch(s => s.CanResume, ResumeBody);

    public void Reverify() => Launch(s => s.CanReverify, ReverifyBody);

    public void ContinueFromCursor(int? fromUnit) => Launch(s => s.CanResume, () => ContinueBody(fromUnit));

    public void AcceptDifferencesAndContinue() => Launch(s => s.State == EngineState.Paused, AcceptBody);

    public void RequestPause(StopReason? reason = null)
    {
        lock (_lock)
        {
            if (_worker is null || _cancel) return;
            _pauseRequest ??= reason ?? new StopReason.UserPaused();
            _wake.Set();
        }
    }

    /// <summary>结束任务；emergency（退出程序）时界面不再提供重新开始。等待会立即醒来，之后不再按键或读写 Word。</summary>
    public void RequestCancel(bool emergency = false)
    {
        lock (_lock)
        {
            _emergency |= emergency;
            _cancel = true;
            _wake.Set();
            if (_worker is not null || _snapshot.State is EngineState.Finished or EngineState.Cancelled) return;
        }
        Update(s => s with { State = EngineState.Cancelled, Activity = EngineActivity.Idle, Reason = new StopReason.UserCancel(), CanRestart = !_emergency });
    }

    private void Launch(Func<EngineSnapshot, bool> allowed, Action body)
    {
        lock (_publishLock)
        {
            TaskCompletionSource quiet;
            lock (_lock)
            {
                if (_worker is not null || _cancel || !allowed(_snapshot)) return;
                _pauseRequest = null;
                _wake.Reset();
                quiet = _quiet = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
                _worker = new Thread(() => Work(body, quiet)) { IsBackground = true, Name = "TypingEngine" };
                if (OperatingSystem.IsWindows()) _worker.SetApartmentState(ApartmentState.STA);
                _snapshot = _snapshot with
                {
                    State = EngineState.Typing, Activity = EngineActivity.Checking, Reason = null, Report = null, Location = null,
                };
            }
            _observer?.EngineDidUpdate(Snapshot);
            _worker.Start();
        }
    }

    private void Work(Action body, TaskCompletionSource quiet)
    {
        try
        {
            body();
        }
        catch (Exception e)
        {
            Stopped(ReasonOf(e));
        }
        finally
        {
            EndChild();
            bool cancelled;
            lock (_lock)
            {
                _worker = null;
                cancelled = _cancel && _snapshot.State is not (EngineState.Cancelled or EngineState.Finished);
            }
            if (cancelled) Stopped(new StopReason.UserCancel());
            quiet.TrySetResult();
        }
    }

    private void Stopped(StopReason reason)
    {
        bool end = _cancel || reason is StopReason.UserCancel or StopReason.WordTerminated;
        if (_cancel && reason is not StopReason.WordTerminated) reason = new StopReason.UserCancel();
        Update(s => s with
        {
            State = end ? EngineState.Cancelled : EngineState.Paused,
            Activity = EngineActivity.Idle,
            Reason = reason,
            Report = reason is StopReason.ContentMismatch m ? m.Report : s.Report,
            CanRestart = !_emergency,
        });
    }

    private StopReason ReasonOf(Exception e) => e switch
    {
        Halt h => h.Reason,
        _ when _cancel => new StopReason.UserCancel(),
        OperationCanceledException => _pauseRequest ?? new StopReason.UserPaused(),
        ReadError r => new StopReason.ReadbackFailed(r.Message),
        System.Runtime.InteropServices.ExternalException x when x.HResult is unchecked((int)0x800706BA)
            or unchecked((int)0x800706BE) or unchecked((int)0x80010108) => new StopReason.WordTerminated(),
        InvalidOperationException or FormatException => new StopReason.TargetChanged(e.Message),
        _ => new StopReason.ReadbackFailed(CrashText.Describe(e)),
    };

    private void Update(Func<EngineSnapshot, EngineSnapshot> change)
    {
        lock (_publishLock)
        {
            EngineSnapshot snapshot;
            lock (_lock) snapshot = _snapshot = change(_snapshot);
            _observer?.EngineDidUpdate(snapshot);
        }
    }

    private static TaskCompletionSource Quiet()
    {
        var done = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
        done.SetResult();
        return done;
    }

    /// <summary>工作线程内部的停止：带着原因退出当前命令。</summary>
    private sealed class Halt(StopReason reason) : Exception(reason.GetType().Name)
    {
        public StopReason Reason { get; } = reason;
    }
}

/// <summary>以 Stopwatch 计时的单调时钟（秒）。</summary>
public sealed class StopwatchEngineClock : IEngineClock
{
    public double Now() => Stopwatch.GetTimestamp() / (double)Stopwatch.Frequency;
}
