/*
 * Types a draft table into a Word document through late-bound COM calls, either into a new table
 * added at the caret or into the empty cells of the table that holds the caret. The constructor
 * checks the foreground window, the document identity, the caret and the fit and emptiness of the
 * target cells before anything is typed. It also records the table's start, row count and column
 * count so ValidateStructure can later detect any change. EnterCell re-checks the table, moves the
 * selection into one cell and returns a CellReader, which reports selection and text relative to
 * that cell. Cells are addressed by a row-major draft index starting at zero.
 */
using TypistCore;

namespace TypistWin.Native;

public sealed class WordTableTarget : ITableTypingTarget
{
    private readonly dynamic _word, _table; private readonly WordDocumentBridge _document;
    /// <summary>
    /// _tableStart, _rows and _columns are a snapshot taken at construction that ValidateStructure
    /// compares against; _firstRow and _firstColumn are the 1-based Word indices where draft index
    /// 0 lands.
    /// </summary>
    private readonly IntPtr _hwnd; private readonly int _tableStart, _rows, _columns, _firstRow, _firstColumn;
    private readonly TableDraft _draft;
    public string DocumentId { get; }
    public bool ReadsAreFaithful => false;
    public Action BeforeMutation { get; set; }
    public Action BeforeSelection { get; set; }
    public WordTableTarget(dynamic word, IntPtr hwnd, string documentId, TableDraft draft, bool create,
        int? expectedCursor = null, Func<bool> shouldProceed = null, Action beforeMutation = null)
    {
        BeforeMutation = beforeMutation;
        _word = word; _hwnd = hwnd; DocumentId = documentId; _draft = draft; _document = new WordDocumentBridge(word, hwnd, documentId);
        CheckDocument();
        DocState s = _document.State();
        // shouldProceed is polled before each step that changes Word state and again after each
        // callback, so a cancel raised during a callback stops before the change.
        if (shouldProceed is not null && !shouldProceed()) throw new OperationCanceledException();
        // expectedCursor demands a collapsed selection at exactly that position.
        if (expectedCursor is { } cursor && (s.SelectionStart != cursor || s.SelectionEnd != cursor))
            throw new InvalidOperationException(Loc.T("插入位置在确认后发生了变化，请重新检测并确认。"));
        if (s.SelectionStart != s.SelectionEnd || !s.InMainStory || s.Protected || s.TrackRevisions)
            throw new InvalidOperationException(Loc.T("请关闭修订，并把插入光标放在可编辑正文中。"));
        dynamic selection = _word.Selection;
        if (create)
        {
            if ((bool)selection.Information[12]) throw new InvalidOperationException(Loc.T("新建表格请把光标放在现有表格外，不支持嵌套表格。"));
            dynamic range = _word.ActiveDocument.Range(s.SelectionStart, s.SelectionStart);
            dynamic tables = _word.ActiveDocument.Tables;
            if (shouldProceed is not null && !shouldProceed()) throw new OperationCanceledException();
            if (BeforeMutation is not null) { BeforeMutation(); if (shouldProceed is not null && !shouldProceed()) throw new OperationCanceledException(); }
            _table = tables.Add(range, draft.RowCount, draft.ColumnCount);
            // A new table is always filled from its top-left cell.
            _firstRow = _firstColumn = 1;
        }
        else
        {
            if (!(bool)selection.Information[12] || (int)selection.Tables.Count != 1)
                throw new InvalidOperationException(Loc.T("请把光标放进要填入的第一个空单元格。"));
            if (shouldProceed is not null && !shouldProceed()) throw new OperationCanceledException();
            _table = selection.Tables[1];
            // The first cell of the selection becomes draft index 0.
            dynamic cell = selection.Cells[1];
            _firstRow = (int)cell.RowIndex;
            _firstColumn = (int)cell.ColumnIndex;
        }
        _tableStart = (int)_table.Range.Start;
        _rows = (int)_table.Rows.Count;
        _columns = (int)_table.Columns.Count;
        ValidateStructure(true);
        // Example: a 3-row draft starting at row 2 of a 4-row table needs rows 2 to 4, and 2+3-1=4
        // does not exceed 4, so it passes.
        if (_firstRow + draft.RowCount - 1 > _rows || _firstColumn + draft.ColumnCount - 1 > _columns)
            throw new InvalidOperationException(Loc.T("目标表格剩余的行列不够；请先增加空白行列，或选择新建表格。"));
        // Every target cell must be empty. The message gives the 1-based draft position; for
        // example, index 5 in a 2-column draft is row 3, column 2.
        for (int i = 0; i < draft.CellCount; i++) if ((string)CellText(Cell(i)) != "") throw new InvalidOperationException(Loc.F("第 {0} 行、第 {1} 列已有内容，未覆盖。请选择空白区域。", i / draft.ColumnCount + 1, i % draft.ColumnCount + 1));
    }

    private void CheckDocument()
    {
        // Both the foreground window and Word's active window must match the handle before the
        // document id is compared; otherwise the not-in-foreground error is thrown.
        if (WindowsInterop.GetForegroundWindow() == _hwnd && (int)_word.ActiveWindow.Hwnd == _hwnd) { if (_document.State().DocumentId != DocumentId) throw new InvalidOperationException(Loc.T("活动文档不是目标文档")); return; }
        throw new InvalidOperationException(Loc.T("Word 不在前台，本次核对暂未完成。"));
    }

    private void ValidateStructure(bool inspectEveryCell = false)
    {
        CheckDocument();
        // Requiring Uniform and a cell count of rows times columns rejects merged or split cells
        // that would break the index arithmetic.
        if ((int)_table.Range.Start != _tableStart ||
            (int)_table.Rows.Count != _rows ||
            (int)_table.Columns.Count != _columns ||
            (int)_table.NestingLevel != 1 ||
            !(bool)_table.Uniform ||
            (int)_table.Range.Cells.Count != _rows * _columns)
            throw new InvalidOperationException(Loc.T("表格结构已变化，或包含合并/嵌套单元格，已停止。"));
        if (!inspectEveryCell) return;
        // The per-cell scan makes one Word call per cell, so it runs only on request; EnterCell
        // checks just its own cell instead.
        for (int i = 1; i <= _rows; i++) for (int j = 1; j <= _columns; j++)
            {
                dynamic c = _table.Cell(i, j);
                if ((int)c.RowIndex != i || (int)c.ColumnIndex != j || (int)c.NestingLevel != 1 || (int)c.Range.Tables.Count != 1)
                    throw new InvalidOperationException(Loc.T("暂不支持合并或嵌套单元格，请先拆分。"));
            }
    }

    /// <summary>
    /// Row-major mapping: with 3 draft columns, index 4 maps to row _firstRow+1 and column
    /// _firstColumn+1.
    /// </summary>
    private dynamic Cell(int index) => _table.Cell(_firstRow + index / _draft.ColumnCount, _firstColumn + index % _draft.ColumnCount);
    private static string CellText(dynamic cell)
    {
        // The end-of-cell marker "\r\a" is stripped; if it is absent, the method throws rather
        // than guess where the cell ends.
        string raw = cell.Range.Text;
        if (!raw.EndsWith("\r\a", StringComparison.Ordinal)) throw new InvalidOperationException(Loc.T("无法确认单元格边界。"));
        return raw[..^2];
    }
    public IDocumentReader EnterCell(int index, Func<bool> shouldProceed = null)
    {
        ValidateStructure();
        dynamic c = Cell(index);
        if ((int)c.RowIndex != _firstRow + index / _draft.ColumnCount ||
            (int)c.ColumnIndex != _firstColumn + index % _draft.ColumnCount ||
            (int)c.NestingLevel != 1 ||
            (int)c.Range.Tables.Count != 1)
            throw new InvalidOperationException(Loc.T("表格结构已变化，或包含合并/嵌套单元格，已停止。"));
        if ((string)CellText(c) != "") throw new InvalidOperationException(Loc.T("目标单元格已有内容，已停止，未覆盖。"));
        // The caret goes to the cell's start, which in an empty cell is its only position.
        int start = (int)c.Range.Start;
        dynamic selection = _word.Selection;
        if (shouldProceed is not null && !shouldProceed()) throw new OperationCanceledException();
        if (BeforeSelection is not null) { BeforeSelection(); if (shouldProceed is not null && !shouldProceed()) throw new OperationCanceledException(); }
        selection.SetRange(start, start);
        // Re-checking after the move confirms that Word kept focus and the same document.
        CheckDocument();
        return new CellReader(this, index);
    }

    public IReadOnlyList<string> ReadCells()
    {
        ValidateStructure(true);
        var result = Enumerable.Range(0, _draft.CellCount).Select(i => (string)CellText(Cell(i))).ToArray();
        CheckDocument();
        return result;
    }

    /// <summary>
    /// Converts an offset within a cell to a document position, without any structure check.
    /// </summary>
    public int AbsoluteCursor(int index, int offset) { CheckDocument(); return (int)Cell(index).Range.Start + offset; }

    private sealed class CellReader : IDocumentReader
    {
        private readonly WordTableTarget _owner; private readonly int _index;
        public CellReader(WordTableTarget owner, int index) { _owner = owner; _index = index; }
        public bool ReadsAreFaithful => false;
        /// <summary>
        /// The cell range end minus one excludes the end-of-cell marker, so the caret may sit at
        /// the text end. Positions come back relative to the cell start, so a caret at 1005 in a
        /// cell starting at 1000 becomes 5.
        /// </summary>
        public DocState State() { _owner.CheckDocument(); DocState s = _owner._document.State(); var c = _owner.Cell(_index); int start = (int)c.Range.Start, end = (int)c.Range.End - 1; if (s.SelectionStart < start || s.SelectionEnd > end || !s.InMainStory || s.TrackRevisions || s.Protected) throw new InvalidOperationException(Loc.T("光标离开了当前单元格或文档不可编辑，已停止。")); return s with { SelectionStart = s.SelectionStart - start, SelectionEnd = s.SelectionEnd - start }; }
        /// <summary>
        /// The trailing "\r" makes the cell text end like a paragraph; Read and the snapshot both
        /// use this string.
        /// </summary>
        public string ReadAll() { _owner.CheckDocument(); return CellText(_owner.Cell(_index)) + "\r"; }
        /// <summary>
        /// Any range outside the current text throws instead of clamping.
        /// </summary>
        public string Read(int start, int end) { string s = ReadAll(); return start >= 0 && end >= start && end <= s.Length ? s[start..end] : throw new InvalidOperationException(Loc.T("单元格读回范围已改变。")); }
        public DocumentReadSnapshot ReadVerificationSnapshot(string expectedDocumentId)
            => new(expectedDocumentId, ReadAll(), false);
    }
}
