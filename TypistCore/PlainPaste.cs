/*
 * Classifies clipboard text as a Markdown table, a tab-separated table or neither, testing in that
 * order after line endings are made uniform. A quoted tab parse is the final fallback.
 */
using System.Text.RegularExpressions;

namespace TypistCore;

/// <summary>Deterministic plain-text clipboard classification.</summary>
public static class PlainPaste
{
    private static readonly TimeSpan Timeout = TimeSpan.FromSeconds(1);
    /// <summary>
    /// This matches a separator row such as "| --- | :---: |", which needs at least two cells of
    /// three or more dashes.
    /// </summary>
    private static readonly Regex MarkdownSeparator = new(@"^\s*\|?\s*:?-{3,}:?\s*(\|\s*:?-{3,}:?\s*)+\|?\s*$", RegexOptions.None, Timeout);
    /// <summary>
    /// This matches a first cell that holds only a list marker, such as "1.", "(a)", "iv)" or a
    /// bullet.
    /// </summary>
    private static readonly Regex ListMarker = new(@"^\s*([(（]([0-9]{1,3}|[a-zA-Z]|[ivxlcIVXLC]{1,5}|[一二三四五六七八九十百]{1,4})[)）]|([0-9]{1,3}|[a-zA-Z]|[ivxlcIVXLC]{1,5}|[一二三四五六七八九十百]{1,4})[)）.．、]|[•·●○◦▪■□◆◇►‣\-–—*])\s*$", RegexOptions.None, TimeSpan.FromMilliseconds(100));

    /// <summary>
    /// Only one line ending is removed: CRLF, LF, CR or U+2029.
    /// </summary>
    public static string TrimTrailingNewline(string text)
        => text.EndsWith("\r\n", StringComparison.Ordinal) ? text[..^2] : text.EndsWith('\n') || text.EndsWith('\r') || text.EndsWith('\u2029') ? text[..^1] : text;

    public static PlainTableKind Classify(string text)
    {
        if (text.Length == 0) return PlainTableKind.None;
        var lines = text.Replace("\r\n", "\n").Replace('\r', '\n').Split('\n');
        if (lines.Length < 2) return PlainTableKind.None;
        try
        {
            // A regex timeout here yields None and not a table.
            if (lines[0].Contains('|') && MarkdownSeparator.IsMatch(lines[1]) && lines.All(l => l.Contains('|'))) return PlainTableKind.Markdown;
        }
        catch (RegexMatchTimeoutException) { return PlainTableKind.None; }
        if (IsRegularTabTable(lines)) return PlainTableKind.Tab;
        // Quoted fields may hold tabs or line breaks, which leaves lines with uneven tab counts,
        // so the text is parsed as delimited data.
        if (text.Contains('"') && text.Contains('\t') && !lines.Any(l => l.StartsWith('\t')))
        {
            try
            {
                var table = TableDraft.ParseDelimited(text.Replace("\r\n", "\n").Replace('\r', '\n'), '\t');
                if (table.RowCount >= 2 && table.ColumnCount >= 2) return PlainTableKind.Tab;
            }
            catch (FormatException) { }
            catch (PreparationException) { }
        }
        return PlainTableKind.None;
    }

    private static bool IsRegularTabTable(string[] lines)
    {
        // Any empty line, including one left by a trailing newline, rejects the table.
        if (lines.Any(l => l.Length == 0 || l.StartsWith('\t'))) return false;
        int tabs = lines[0].Count(c => c == '\t');
        if (tabs < 1 || !lines.All(l => l.Count(c => c == '\t') == tabs)) return false;
        // One tab column where every first cell is a list marker counts as a list:
        // "1.\tApple\n2.\tPear" returns false.
        return tabs > 1 || !lines.All(l => ListMarker.IsMatch(l[..l.IndexOf('\t')]));
    }
}
