/*
 * Turns pasted clipboard content into a checked, rectangular grid of cell strings. Parse picks one
 * route: HTML containing a table tag goes through a tokenizer and a tag-driven state machine, text
 * whose second line is a Markdown separator row is split on unescaped pipes, and other text goes
 * through a quote-aware tab scanner. Each route ends in the constructor, which enforces size and
 * shape limits and prepares every cell in row-major order, so the index-based accessors line up
 * with Rows. ToTsv writes the grid back using the same quoting rules the tab scanner reads.
 */
using System.Net;
using System.Text;
using System.Text.RegularExpressions;

namespace TypistCore;

/// <summary>由制表符等分隔的文本（支持引号）、标准 Markdown 表格或 HTML 表格解析出的表格。</summary>
public sealed class TableDraft
{
    public IReadOnlyList<IReadOnlyList<string>> Rows { get; }
    /// <summary>
    /// Sum of the unit counts of every prepared cell; the constructor rejects a table where this is
    /// zero.
    /// </summary>
    public int TotalUnits { get; }
    public int RowCount => Rows.Count;
    /// <summary>
    /// Safe to read row 0 because the constructor rejects empty tables and rows of unequal length.
    /// </summary>
    public int ColumnCount => Rows[0].Count;
    public int CellCount => RowCount * ColumnCount;
    /// <summary>
    /// Prepared cells flattened row by row, in the same order the indexer uses.
    /// </summary>
    private readonly PreparedText[] _prepared;

    public TableDraft(IEnumerable<IEnumerable<string>> rows)
    {
        // Materialising each row once lets the checks below count and compare cells without
        // enumerating the caller's sequences again.
        var copy = rows.Select(r => Array.AsReadOnly(r.ToArray())).ToArray();
        if (copy.Length == 0 || copy[0].Count == 0) throw new FormatException(Loc.T("请先粘贴一个表格。"));
        // For example, 32 rows of 63 columns is 2016 cells and fails, even though both the row and
        // column limits pass.
        if (copy.Length > 200 || copy[0].Count > 63 || copy.Sum(r => r.Count) > 2000)
            throw new FormatException(Loc.T("表格最多支持 200 行、63 列和 2000 个单元格。"));
        if (copy.Any(r => r.Count != copy[0].Count)) throw new FormatException(Loc.T("每一行的列数必须相同；请检查空单元格或分隔符。"));
        // Summed as long so the total length cannot overflow int before the comparison.
        if (copy.SelectMany(r => r).Sum(c => (long)c.Length) > 500_000)
            throw new FormatException(Loc.T("表格内容过大，请分成较小的表格。"));
        _prepared = copy.SelectMany(r => r).Select(TextPreparer.Prepare).ToArray();
        TotalUnits = _prepared.Sum(p => p.Count);
        if (TotalUnits == 0) throw new FormatException(Loc.T("表格中至少需要一个有内容的单元格。"));
        Rows = Array.AsReadOnly(copy);
    }

    /// <summary>
    /// Row-major index: with 3 columns, index 7 is row 2, column 1.
    /// </summary>
    public string this[int index] => Rows[index / ColumnCount][index % ColumnCount];
    public PreparedText Prepared(int index) => _prepared[index];

    /// <summary>
    /// Cells containing a tab, CR, LF or quote are wrapped in quotes with inner quotes doubled, so
    /// a"b becomes "a""b".
    /// </summary>
    public string ToTsv() => string.Join("\n", Rows.Select(r =>
        string.Join("\t", r.Select(c => c.IndexOfAny(new[] { '\t', '\r', '\n', '"' }) >= 0
            ? "\"" + c.Replace("\"", "\"\"") + "\"" : c))));

    public static TableDraft Parse(string text, string? html = null)
    {
        if (text.Length > 1_000_000 || (html?.Length ?? 0) > 4_000_000)
            throw new FormatException(Loc.T("表格内容过大，请分成较小的表格。"));
        // HTML is used only if it contains a table tag; otherwise the plain text is parsed.
        if (!string.IsNullOrEmpty(html) && Regex.IsMatch(html, "<table\\b", RegexOptions.IgnoreCase))
            return ParseHtml(html);
        var normalized = text.Replace("\r\n", "\n").Replace('\r', '\n');
        var lines = normalized.TrimEnd('\n').Split('\n');
        // Matches a separator row such as "| --- | :--: |"; every column needs at least three
        // dashes.
        if (lines.Length > 1 && Regex.IsMatch(lines[1], @"^\s*\|?\s*:?-{3,}:?\s*(\|\s*:?-{3,}:?\s*)*\|?\s*$"))
        {
            static IEnumerable<string> SplitMarkdown(string line)
            {
                var t = line.Trim();
                if (t.StartsWith('|')) t = t[1..];
                // An escaped trailing pipe is cell content, not the closing border.
                if (t.EndsWith('|') && !t.EndsWith("\\|")) t = t[..^1];
                // Splits only on pipes not preceded by a backslash, then unescapes \| and turns br
                // tags into newlines.
                return Regex.Split(t, @"(?<!\\)\|")
                    .Select(c => Regex.Replace(c.Trim().Replace("\\|", "|"), @"<br\s*/?>", "\n", RegexOptions.IgnoreCase));
            }
            // Drops the separator row at index 1.
            return new TableDraft(lines.Where((_, i) => i != 1).Select(SplitMarkdown));
        }
        return ParseDelimited(normalized, '\t');
    }

    public static TableDraft ParseDelimited(string text, char separator)
    {
        var rows = new List<List<string>>(); var row = new List<string>(); var cell = new StringBuilder();
        // A quote opens a quoted cell only at the start of a cell and is literal elsewhere;
        // afterQuote allows only a separator or newline after the closing quote.
        var inQuotes = false; var afterQuote = false; var atStart = true;
        for (int i = 0; i < text.Length; i++)
        {
            char c = text[i];
            if (inQuotes)
            {
                // A doubled quote inside a quoted cell yields one literal quote.
                if (c == '"') { if (i + 1 < text.Length && text[i + 1] == '"') { cell.Append('"'); i++; } else { inQuotes = false; afterQuote = true; } }
                else cell.Append(c);
            }
            else if (c == '"' && atStart) { inQuotes = true; atStart = false; }
            else if (c == separator) { row.Add(cell.ToString()); cell.Clear(); atStart = true; afterQuote = false; }
            else if (c == '\n') { row.Add(cell.ToString()); rows.Add(row); row = new(); cell.Clear(); atStart = true; afterQuote = false; }
            else { if (afterQuote) throw new FormatException(Loc.T("引号后的内容不是单元格分隔符。")); cell.Append(c); atStart = false; }
        }
        if (inQuotes) throw new FormatException(Loc.T("单元格的引号没有闭合。"));
        // Flushes a pending last cell. A single trailing newline adds no empty row, since row and
        // cell are empty and atStart is true; empty input still yields one row with one empty cell
        // for the constructor to check.
        if (cell.Length > 0 || row.Count > 0 || !atStart || rows.Count == 0) { row.Add(cell.ToString()); rows.Add(row); }
        return new TableDraft(rows);
    }

    /// <summary>
    /// Yields adjacent comment, tag and text tokens whose concatenation is the whole input.
    /// </summary>
    private static IEnumerable<string> HtmlTokens(string html)
    {
        for (int i = 0; i < html.Length;)
        {
            int end;
            if (html.AsSpan(i).StartsWith("<!--"))
            {
                end = html.IndexOf("-->", i + 4, StringComparison.Ordinal);
                if (end < 0) throw new FormatException(Loc.T("表格结构不完整。"));
                end += 3;
            }
            else if (html[i] == '<')
            {
                // 属性值里的 ">"（例如 a > b）不能把标签提前截断。
                char quote = '\0';
                for (end = i + 1; end < html.Length; end++)
                {
                    char c = html[end];
                    if (quote != '\0') { if (c == quote) quote = '\0'; }
                    else if (c is '"' or '\'') quote = c;
                    else if (c == '>') { end++; break; }
                }
                // A missing closing '>' or an unclosed quote, such as in <td title='a>, means the
                // tag has no end.
                if (quote != '\0' || end == 0 || html[end - 1] != '>')
                    throw new FormatException(Loc.T("表格结构不完整。"));
            }
            else
            {
                // A text run stops at the next '<' or at the end of the input.
                end = html.IndexOf('<', i);
                if (end < 0) end = html.Length;
            }
            yield return html[i..end];
            i = end;
        }
    }

    private static TableDraft ParseHtml(string html)
    {
        var rows = new List<List<string>>(); List<string>? row = null;
        StringBuilder? cell = null;
        // officeParagraphDepth counts open o:p elements; text inside them is dropped.
        int tableDepth = 0, tableCount = 0; int officeParagraphDepth = 0;
        bool skipping = false;
        // 段落或 div 结束时补上的换行；若它落在单元格末尾则去掉。
        bool trailingLayoutSpace = false;
        // pre 元素、white-space:pre 和 mso-spacerun 需要保留空格和换行；
        // mso-spacerun 中的非折行空格按普通空格处理。
        var whitespaceModes = new Stack<(string Name, bool Preserve, bool LayoutSpace)>();
        bool PreserveWhitespace() => whitespaceModes.Any(t => t.Preserve);
        foreach (var token in HtmlTokens(html))
        {
            // 注释先处理：Word 的条件注释里可能藏着图片或嵌入对象。
            if (token.StartsWith("<!--"))
            {
                // Only conditional comments inside a table are inspected, and only those that
                // contain image, drawing or embedded-object tags are rejected.
                if (tableDepth > 0 && Regex.IsMatch(token, @"^<!--\s*\[if\b", RegexOptions.IgnoreCase | RegexOptions.NonBacktracking)
                    && Regex.IsMatch(token, @"<\s*(?:v:|m:|w:drawing\b|img\b|object\b|iframe\b|svg\b|video\b|audio\b|math\b)", RegexOptions.IgnoreCase | RegexOptions.NonBacktracking))
                    throw new FormatException(Loc.T("表格仅支持文字，不支持图片或嵌入对象。"));
                continue;
            }
            if (!token.StartsWith('<'))
            {
                // Text counts only while a cell is open, outside script or style, and outside o:p.
                if (cell is not null && !skipping && officeParagraphDepth == 0)
                {
                    var decodedToken = WebUtility.HtmlDecode(token);
                    if (whitespaceModes.Any(t => t.LayoutSpace))
                        decodedToken = decodedToken.Replace('\u00A0', ' ');
                    if (!PreserveWhitespace())
                    {
                        // 单元格开头或段落换行之后的纯格式空白（缩进、源码换行）不计入内容。
                        if (decodedToken.All(c => c is '\t' or '\n' or '\r' or ' ') &&
                            (cell.Length == 0 || trailingLayoutSpace)) continue;
                    }
                    // Outside preserved whitespace, each run of tabs or line breaks plus the
                    // spaces after it becomes one space, so "a\n    b" becomes "a b".
                    cell.Append(PreserveWhitespace()
                        ? decodedToken.Replace("\r\n", "\n").Replace('\r', '\n')
                        : Regex.Replace(decodedToken, @"[\t\r\n]+[ ]*", " "));
                    trailingLayoutSpace = false;
                }
                continue;
            }
            // Tokens with no tag name, such as a doctype, fail this match and are ignored.
            var m = Regex.Match(token, @"^<\s*(/?)\s*([a-zA-Z0-9:]+)");
            if (!m.Success) continue;
            bool closing = m.Groups[1].Value == "/";
            string name = m.Groups[2].Value.ToLowerInvariant();
            // Script and style toggle a single flag; the content up to the next such tag is
            // skipped.
            if (name is "script" or "style") { skipping = !closing; continue; }
            if (skipping) continue;
            if (name == "o:p") { officeParagraphDepth += closing ? -1 : 1; continue; }
            if (name == "table")
            {
                // A second table fails even when it follows the first, because tableCount is never
                // reduced.
                if (!closing) { if (++tableDepth > 1 || ++tableCount > 1) throw new FormatException(Loc.T("请一次导入一个普通表格，不支持嵌套表格。")); }
                else tableDepth--;
            }
            if (tableDepth == 0) continue;
            if (!closing && name is "img" or "svg" or "object" or "iframe" or "video" or "audio" or "math" or "w:drawing"
                || !closing && (name.StartsWith("v:") || name.StartsWith("m:")))
                throw new FormatException(Loc.T("表格仅支持文字，不支持图片或嵌入对象。"));
            if (closing)
            {
                // Only pops when the top entry has the same name; a stray closing tag leaves the
                // stack unchanged.
                if (whitespaceModes.TryPeek(out var entered) && entered.Name == name) whitespaceModes.Pop();
            }
            else if (name is "pre" or "span" or "div" or "p" or "td" or "th")
                whitespaceModes.Push((name,
                    name == "pre" || Regex.IsMatch(token, @"white-space\s*:\s*(?:pre|break-spaces)\b|mso-spacerun\s*:\s*yes", RegexOptions.IgnoreCase),
                    Regex.IsMatch(token, @"mso-spacerun\s*:\s*yes", RegexOptions.IgnoreCase)));
            // Opening a row while one is still open fails; closing a row adds it.
            if (name == "tr") { if (!closing) { if (row is not null) throw new FormatException(Loc.T("表格行结构不完整。")); row = new(); } else { if (row is not null) rows.Add(row); row = null; } }
            if (name is "td" or "th")
            {
                if (!closing)
                {
                    // Any span value other than "1", such as colspan="2", is rejected.
                    foreach (Match m2 in Regex.Matches(token, @"(?:rowspan|colspan)\s*=\s*[""']?([^\s""'>]+)", RegexOptions.IgnoreCase))
                    {
                        if (m2.Groups[1].Value != "1") throw new FormatException(Loc.T("暂不支持合并单元格；请先拆分后再导入。"));
                    }
                    if (cell is not null || row is null) throw new FormatException(Loc.T("表格单元格结构不完整。"));
                    cell = new(); trailingLayoutSpace = false;
                }
                else
                {
                    // 去掉段落结束时补在单元格末尾的换行。
                    if (cell is null || row is null) throw new FormatException(Loc.T("表格单元格结构不完整。"));
                    // Removes the single newline that a closing p or div appended at the end of
                    // the cell.
                    row.Add(trailingLayoutSpace && cell.Length > 0 ? cell.ToString()[..^1] : cell.ToString());
                    cell = null; trailingLayoutSpace = false;
                }
            }
            // A br adds a content newline; a closing div or p adds a layout newline that later
            // whitespace skips and the cell end trims.
            if (cell is not null && (name == "br" && !closing || name is "div" or "p" && closing))
                { cell.Append('\n'); trailingLayoutSpace = name != "br"; }
        }
        // An unclosed table, row or cell means the markup ended early.
        if (tableDepth != 0 || row is not null || cell is not null) throw new FormatException(Loc.T("表格结构不完整。"));
        return new TableDraft(rows);
    }
}
