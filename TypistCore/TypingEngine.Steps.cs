namespace TypistCore;

/// <summary>工作线程上的步骤：输入、节奏、打错字、核对、继续时的重新定位。</summary>
public sealed partial class TypingEngine
{
    private const int BlockUnits = 16;
    private const double TypoRate = 0.04;
    private static readonly string[] KeyRows = ["qwertyuiop", "asdfghjkl", "zxcvbnm"];

    // 以下字段只由工作线程读写（同一时刻至多一个工作线程）。
    private int _segment, _unit, _entered = -1;
    private IDocumentReader? _reader;
    private DocumentAnchor _anchor;
    private string _pendingTypo = "";
    private bool _mutated;
    private readonly FastProgressAccumulator _progress = new();
    private int _generation;
    private bool _childOpen;
    private double _childStart;
    private long _childUnits;

    private bool ShouldProceed() => !_cancel && _pauseRequest is null;

    private void Check()
    {
        if (_cancel) throw new Halt(new StopReason.UserCancel());
        if (_pauseRequest is { } reason) throw new Halt(reason);
    }

    private void StartBody()
    {
        _guard.BeginSending();
        NewChild();
        TypeRemaining();
    }

    private void ResumeBody()
    {
        BeforeResume?.Invoke(ShouldProceed);
        Check();
        _guard.BeginSending();
        if (_segment < _texts.Length && _entered == _segment) Realign();
        NewChild();
        TypeRemaining();
    }

    private void ReverifyBody()
    {
        if (_segment >= _texts.Length) { FinalVerify(); return; }
        ComparisonReport? report = null;
        if (_entered == _segment)
        {
            var text = _texts[_segment];
            string content = Read(r => r.ReadAllForResume());
            if (Match(text, content) is null) throw new Halt(new StopReason.ContentMismatch(Mismatch(text, content)));
            report = ContentComparator.Compare(content, content);
        }
        Update(s => s with { State = EngineState.Paused, Activity = EngineActivity.Idle, Reason = null, Report = report });
    }

    private void AcceptBody()
    {
        _guard.BeginSending();
        if (_segment >= _texts.Length)
        {
            if (_plainReader is null)
            {
                Update(s => s with { State = EngineState.Finished, Activity = EngineActivity.Idle, Reason = null });
                return;
            }
            _segment = _entered; _unit = _texts[_segment].Count;
        }
        if (_entered == _segment)
        {
            string content = Read(r => r.ReadAllForResume());
            int caret = Read(r => r.StateForResume()).SelectionStart;
            if (caret < 0 || caret > content.Length) throw new Halt(new StopReason.CaretMoved());
            _anchor = new DocumentAnchor(content[..caret], content[caret..], _unit, Math.Min(_anchor.RegionStart, caret));
            _pendingTypo = "";
        }
        NewChild();
        TypeRemaining();
    }

    private void ContinueBody(int? fromUnit)
    {
        _guard.BeginSending();
        if (_segment >= _texts.Length && _entered >= 0) _segment = _entered;
        if (_entered == _segment)
        {
            var text = _texts[_segment];
            string content = Read(r => r.ReadAllForResume());
            int caret = Read(r => r.StateForResume()).SelectionStart;
            int? unit = fromUnit ?? text.UnitCount(caret - _anchor.CursorOffset(text, 0));
            if (unit is not int u || u < 0 || u > text.Count || caret < 0 || caret > content.Length)
                throw new Halt(new StopReason.CaretNotOnUnit());
            _anchor = new DocumentAnchor(content[..caret], content[caret..], u, Math.Min(_anchor.RegionStart, caret));
            _unit = u;
            _pendingTypo = "";
        }
        NewChild();
        TypeRemaining();
    }

    private void TypeRemaining()
    {
        while (_segment < _texts.Length)
        {
            if (_entered != _segment) EnterSegment();
            var text = _texts[_segment];
            while (_unit < text.Count) TypeBlock(text);
            if (_rich is not null)
            {
                Allowed(Anywhere);
                _rich.FinishSegment(_segment, ShouldProceed);
            }
            _segment++;
            _unit = 0;
            Progress(EngineActivity.Typing);
        }
        FinalVerify();
    }

    private static TargetExpectation Anywhere => new() { DocumentLength = (0, int.MaxValue), Cursor = (0, int.MaxValue) };

    private void EnterSegment()
    {
        Allowed(Anywhere);
        _reader = _table is not null ? _table.EnterCell(_segment, ShouldProceed) : _rich!.EnterSegment(_segment, ShouldProceed);
        Check();
        _anchor = DocumentAnchor.Initial(_reader.ReadAll(), _reader.State().SelectionStart);
        _entered = _segment;
        _unit = 0;
        _pendingTypo = "";
    }

    /// <summary>一串单位：至多 BlockUnits 个，遇到段落结束就收住。快速模式整串连发，之后按整串的时长等待。</summary>
    private void TypeBlock(PreparedText text)
    {
        int start = _unit, end = start;
        while (end < text.Count && end - start < BlockUnits && text.Units[end++].Kind != UnitKind.ParagraphBreak) { }
        SetTableContext();
        double blockStart = _clock.Now();
        double interval = 60d / Math.Max(1d, _settings.CharactersPerMinute);
        for (int k = start; k < end; k++)
        {
            double stepStart = _clock.Now();
            var unit = text.Units[k];
            BeforeStep(text);
            if (k == start || _settings.Mode == TypingMode.Stable) CheckState(text);
            if (_settings.Mode == TypingMode.Natural && _settings.Typos && _random.NextDouble() < TypoRate && TypoFor(unit) is char typo)
                Typo(text, typo, interval);
            foreach (var stroke in unit.Strokes) Send(stroke);
            _unit++;
            _childUnits++;
            Progress(EngineActivity.Typing);
            if (_settings.Mode != TypingMode.Fast) Pace(stepStart, Delay(unit, interval));
        }
        if (_settings.Mode == TypingMode.Fast) Pace(blockStart, (end - start) * interval);
        if (Policy == ContentVerificationPolicy.Checkpoints && text.Units[end - 1].Kind == UnitKind.ParagraphBreak)
        {
            Progress(EngineActivity.Checking);
            string content = Read(r => r.ReadAll());
            if (!Same(_anchor.ExpectedDocument(text, _unit, _pendingTypo), content))
                throw new Halt(new StopReason.ContentMismatch(Mismatch(text, content)));
        }
    }

    private double Delay(TypeUnit unit, double interval)
    {
        if (_settings.Mode == TypingMode.Stable) return interval;
        double delay = interval * (0.5 + _random.NextDouble());
        if (unit.Kind == UnitKind.ParagraphBreak) delay *= 4;
        else if (unit.WordText is "，" or "。" or "！" or "？" or "；" or "," or "." or "!" or "?" or ";") delay *= 2.5;
        if (_random.NextDouble() < 0.02) delay += interval * 6;
        return delay;
    }

    /// <summary>打错字：先输入错字（同音字或相邻键），停一下，再退格删除。</summary>
    private void Typo(PreparedText text, char typo, double interval)
    {
        BeforeStep(text);
        Progress(EngineActivity.TypoTyped);
        Send(KeyStroke.OfText(typo.ToString()));
        _pendingTypo = typo.ToString();
        Pace(_clock.Now(), interval * (1.5 + _random.NextDouble()));
        FixTypo(text);
        Pace(_clock.Now(), interval);
        BeforeStep(text);
    }

    private void FixTypo(PreparedText text)
    {
        BeforeStep(text);
        Progress(EngineActivity.TypoFixing);
        Send(KeyStroke.Backspace);
        _pendingTypo = "";
        Progress(EngineActivity.Typing);
    }

    private char? TypoFor(TypeUnit unit)
    {
        if (unit.IsTypoableHanzi)
        {
            var alternatives = Homophones.Alternatives(unit.WordText[0]);
            return alternatives[_random.Next(alternatives.Count)];
        }
        if (!unit.IsAsciiLetter) return null;
        char c = unit.WordText[0], lower = char.ToLowerInvariant(c);
        string row = KeyRows.First(r => r.Contains(lower));
        int i = row.IndexOf(lower);
        char near = i == 0 ? row[1] : i == row.Length - 1 ? row[i - 1] : row[i + (_random.Next(2) * 2 - 1)];
        return char.IsUpper(c) ? char.ToUpperInvariant(near) : near;
    }

    private void BeforeStep(PreparedText text)
    {
        int caret = _anchor.CursorOffset(text, _unit) + _pendingTypo.Length, length = caret + _anchor.After.Length;
        Allowed(new TargetExpectation { DocumentLength = (length, length), Cursor = (caret, caret) });
    }

    private void Allowed(TargetExpectation expectation)
    {
        Check();
        if (!_gate.AllowsTyping(DateTimeOffset.UtcNow)) throw new Halt(new StopReason.LicenseRequired());
        if (_guard.QuickCheck(expectation) is { } reason) throw new Halt(reason);
    }

    private void CheckState(PreparedText text)
    {
        DocState state = Read(r => r.State());
        if (state.DocumentId != _documentId || !state.InMainStory || state.Protected || state.TrackRevisions)
            throw new Halt(new StopReason.TargetChanged(""));
        if (!IsCaretAt(state, _anchor.CursorOffset(text, _unit) + _pendingTypo.Length)) throw new Halt(new StopReason.CaretMoved());
    }

    private static bool IsCaretAt(DocState? state, int caret) => state is not null && state.SelectionStart == caret && state.SelectionEnd == caret;

    private void Send(KeyStroke stroke)
    {
        Check();
        if (!_mutated)
        {
            BeforeMutation?.Invoke();
            _mutated = true;
            Check();
        }
        StopReason? refused;
        try { refused = _sender.Send(stroke); }
        catch (Exception e) { throw new Halt(new StopReason.SendFailed(e is InvalidOperationException ? e.Message : CrashText.Describe(e))); }
        if (refused is not null) throw new Halt(refused);
    }

    private void SetTableContext()
    {
        if (_sender is IRichContextKeySink sink)
            sink.SetTableContext(_table is not null || (_richDraft?.Segments[_segment].InTable ?? _plainInTable));
    }

    /// <summary>等到 from + seconds；暂停或取消会立即唤醒。</summary>
    private void Pace(double from, double seconds)
    {
        while (true)
        {
            Check();
            double left = from + seconds - _clock.Now();
            if (left <= 0) return;
            _wake.Wait(TimeSpan.FromSeconds(Math.Min(left, 1)));
        }
    }

    private T Read<T>(Func<IDocumentReader, T> read)
    {
        Check();
        T value = read(_reader!);
        Check();
        return value;
    }

    private bool Same(string expected, string actual)
        => expected == actual || !_reader!.ReadsAreFaithful && ContentComparator.ScriptPlaceholderMatch(expected, actual);

    private ResumeCandidate? Match(PreparedText text, string content)
    {
        ResumeCandidate[] candidates = _pendingTypo.Length > 0 ? [new(_unit, _pendingTypo), new(_unit)] : [new(_unit)];
        return candidates.FirstOrDefault(c => Same(_anchor.ExpectedDocument(text, c.Units, c.PendingTypo), content));
    }

    private ComparisonReport Mismatch(PreparedText text, string content)
        => ContentComparator.Compare(_anchor.ExpectedDocument(text, _unit, _pendingTypo), content, _anchor.InsertionRange(text, _unit));

    /// <summary>继续前：文档须与暂停时的某个保存位置一致，光标须在该处（可用 MoveCaret 放回），挂起的错字先删掉。</summary>
    private void Realign()
    {
        var text = _texts[_segment];
        string content = Read(r => r.ReadAllForResume());
        if (Match(text, content) is not { } match) throw new Halt(new StopReason.ContentMismatch(Mismatch(text, content)));
        _pendingTypo = match.PendingTypo;
        int caret = _anchor.CursorOffset(text, _unit) + _pendingTypo.Length;
        DocState? state;
        try { state = Read(r => r.StateForResume()); }
        catch (InvalidOperationException) { state = null; }
        if (!IsCaretAt(state, caret))
        {
            if (MoveCaret is null) throw new Halt(new StopReason.CaretMoved());
            Check();
            MoveCaret(_table is not null ? _table.AbsoluteCursor(_segment, caret)
                : _rich is not null ? _rich.AbsoluteCursor(_segment, caret) : caret);
            if (!IsCaretAt(Read(r => r.State()), caret)) throw new Halt(new StopReason.CaretMoved());
        }
        if (_pendingTypo.Length > 0)
        {
            SetTableContext();
            FixTypo(text);
        }
    }

    /// <summary>最终核对：纯文本读核对快照，表格读全部单元格，富文本读回每段文字与格式差异。</summary>
    private void FinalVerify()
    {
        Check();
        Progress(EngineActivity.Checking);
        _guard.BeginReadOnlyVerification();
        string expected, actual;
        ComparisonReport report;
        string? location = null;
        IReadOnlyList<string> formats = [];
        try
        {
            if (_plainReader is not null)
            {
                var text = _texts[0];
                var snapshot = _plainReader.ReadVerificationSnapshot(_documentId);
                if (snapshot.DocumentId != _documentId) throw new Halt(new StopReason.TargetChanged(""));
                expected = _anchor.ExpectedDocument(text, text.Count);
                actual = snapshot.Content;
                report = FinalContentComparator.Compare(expected, actual, _anchor.InsertionRange(text, text.Count));
                if (!snapshot.IsFaithful && !report.IsEqual)
                    report = FinalContentComparator.CertainModelDifferences(expected, actual, report, _baselineFaithful).Item1;
            }
            else
            {
                string[] cells = [.. _texts.Select(t => t.FullWordString)];
                IReadOnlyList<string> read;
                if (_table is not null) read = _table.ReadCells();
                else
                {
                    var readback = _rich!.ReadResult(ShouldProceed);
                    read = readback.Text;
                    formats = readback.FormatDifferences;
                }
                string separator = _table is not null ? "\a" : "\r";
                expected = string.Join(separator, cells);
                actual = string.Join(separator, read);
                report = FinalContentComparator.Compare(expected, actual);
                if (!_baselineFaithful && !report.IsEqual)
                    report = FinalContentComparator.CertainModelDifferences(expected, actual, report, false).Item1;
                int first = Enumerable.Range(0, cells.Length)
                    .FirstOrDefault(i => i >= read.Count || !FinalContentComparator.CanonicallyEqual(cells[i], read[i]), -1);
                if (first >= 0 && report.Hunks.Count > 0)
                    location = _table is not null
                        ? Loc.F("表格第 {0} 行、第 {1} 列", first / _tableColumns + 1, first % _tableColumns + 1)
                        : _richDraft!.Location(first);
            }
        }
        catch (Exception e) when (e is ReadError or InvalidOperationException)
        {
            throw new Halt(new StopReason.VerificationIncomplete(e.Message));
        }
        Check();
        if (_guard.ReadOnlyVerificationWasInterrupted())
            throw new Halt(new StopReason.VerificationIncomplete(Loc.T("核对期间检测到键盘或鼠标操作，本次核对暂未完成，请重新核对。")));
        bool equal = report.Hunks.Count == 0;
        Update(s => s with
        {
            State = equal ? EngineState.Finished : s.State,
            Activity = equal ? EngineActivity.Idle : s.Activity,
            Reason = null, Report = report, Location = location, FormatDifferences = formats,
        });
        if (!equal) throw new Halt(new StopReason.ContentMismatch(report));
    }

    private void NewChild()
    {
        _progress.BeginChild(++_generation);
        _childOpen = true;
        _childStart = _clock.Now();
        _childUnits = 0;
    }

    private void EndChild()
    {
        if (!_childOpen) return;
        _childOpen = false;
        _progress.Update(new FastProgressMeasurement(_childUnits, _clock.Now() - _childStart), _generation, completed: true);
    }

    private void Progress(EngineActivity activity)
    {
        var measured = _childOpen
            ? _progress.Update(new FastProgressMeasurement(_childUnits, _clock.Now() - _childStart), _generation, completed: false)
            : _progress.Measurement;
        int typed = _unitsBefore[Math.Min(_segment, _texts.Length)] + _unit;
        var estimate = new FastProgressEstimate(measured, _unitsBefore[^1] - typed);
        Update(s => s with
        {
            Activity = activity, UnitsTyped = typed,
            UnitsPerSecond = estimate.UnitsPerSecond, EtaSeconds = estimate.EtaSeconds,
        });
    }
}
