/*
 * Builds a checked, normalized rich-text document from paragraph and table blocks and flattens it
 * into segments: one per body paragraph and one per paragraph in every table cell. The constructor
 * normalizes runs, checks table shape, size limits, line breaks and fonts, then caches prepared
 * text so that Prepared(i) matches Segments[i]. IRichTypingTarget works on segments by index.
 * RichInitialTypingFont picks the font for the first text typed into a paragraph, skipping the
 * runs of a frozen list marker.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;

namespace TypistCore;

public sealed class RichDocumentDraft
{
    private readonly PreparedText[] _prepared;
    public IReadOnlyList<RichBlock> Blocks { get; }
    public IReadOnlyList<RichSegment> Segments { get; }
    public int TotalUnits { get; }

    /// <summary>
    /// Segments are joined with one carriage return each, so table-cell paragraphs appear in
    /// row-major order among body paragraphs, with no separate cell marker.
    /// </summary>
    public string PlainText => string.Join('\r', Segments.Select(s => s.Content.Text));
    public int TableCount => Blocks.OfType<RichTableBlock>().Count();
    public bool HasFrozenLists => Segments.Any(s => s.Content.HasFrozenListMarker);
    public bool HasUnprovenTerminalFonts => Segments.Any(s => s.Content.TerminalFontUnproven);
    public bool HasAdvisoryFontNames => Segments.Any(s =>
        s.Content.EmptyFont.FontNamesAreAdvisory ||
        s.Content.TerminalFont?.FontNamesAreAdvisory == true ||
        s.Content.Runs.Any(r => r.Font.FontNamesAreAdvisory));
    public IReadOnlyList<string> SourceFormatLimitations { get; }

    public RichDocumentDraft(IEnumerable<RichBlock> blocks) : this(blocks, null) { }

    public RichDocumentDraft(IEnumerable<RichBlock> blocks, IReadOnlyList<string>? sourceFormatLimitations)
    {
        // A null list becomes empty, and blank entries and ordinal duplicates are dropped.
        SourceFormatLimitations = Array.AsReadOnly((sourceFormatLimitations ?? Array.Empty<string>())
            .Where(s => !string.IsNullOrWhiteSpace(s))
            .Distinct(StringComparer.Ordinal)
            .ToArray());
        // Each paragraph, including every cell paragraph, is normalized. A table is copied with
        // `with`, so its other properties are kept. Any other block type is rejected.
        Blocks = blocks.Select(block => block switch
        {
            RichParagraphBlock paragraph => (RichBlock)new RichParagraphBlock(NormalizeParagraph(paragraph.Paragraph)),
            RichTableBlock table => table with
            {
                Rows = table.Rows.Select(row => (IReadOnlyList<RichCell>)row.Select(cell => cell with
                {
                    Paragraphs = cell.Paragraphs.Select(NormalizeParagraph).ToArray()
                }).ToArray()).ToArray()
            },
            _ => throw new FormatException(Loc.T("段落结构不完整，请重新从 Word 复制。"))
        }).ToArray();

        var segments = new List<RichSegment>();
        int cells = 0;
        for (int i = 0; i < Blocks.Count; i++)
        {
            switch (Blocks[i])
            {
                case RichParagraphBlock paragraph:
                    // Body paragraphs are recorded with row and column -1 and paragraph index 0.
                    segments.Add(new RichSegment(i, -1, -1, 0, paragraph.Paragraph));
                    break;
                case RichTableBlock table:
                    // The first row sets the width that every other row must match, which allows
                    // 1–200 rows and 1–63 columns.
                    if (table.Rows.Count is < 1 or > 200 || table.Rows[0].Count is < 1 or > 63 ||
                        table.Rows.Any(r => r.Count != table.Rows[0].Count))
                        throw new FormatException(Loc.T("表格必须是最多 200 行、63 列的普通矩形表格。"));
                    // Cells are counted across all tables, so two 10x10 tables add 200 toward the
                    // limit of 2,000.
                    cells += table.Rows.Count * table.Rows[0].Count;
                    for (int r = 0; r < table.Rows.Count; r++)
                    for (int c = 0; c < table.Rows[r].Count; c++)
                    {
                        // A cell needs at least one paragraph, and each of its paragraphs becomes
                        // its own segment indexed by p.
                        if (table.Rows[r][c].Paragraphs.Count == 0)
                            throw new FormatException(Loc.T("表格单元格缺少段落。"));
                        for (int p = 0; p < table.Rows[r][c].Paragraphs.Count; p++)
                            segments.Add(new RichSegment(i, r, c, p, table.Rows[r][c].Paragraphs[p]));
                    }
                    break;
            }
        }
        const long characterBudget = 500_000;
        const int segmentLimit = 4_000, cellLimit = 2_000;
        // The limits apply after flattening, so cell paragraphs count as segments. Characters are
        // summed as long.
        if (cells > cellLimit || segments.Count > segmentLimit || segments.Sum(s => (long)s.Content.Text.Length) > characterBudget)
            throw new FormatException(Loc.T("内容太大：最多 500,000 字符、4,000 段和 2,000 个单元格。"));
        // A document made only of empty paragraphs is rejected.
        if (!segments.Any(s => s.Content.Text.Length > 0))
            throw new FormatException(Loc.T("请先粘贴包含文字的内容。"));
        foreach (var segment in segments)
        {
            // Forbidding CR, LF and U+2029 inside a segment keeps each '\r' in PlainText at
            // exactly one segment boundary.
            if (segment.Content.Text.Contains('\r') || segment.Content.Text.Contains('\n') ||
                segment.Content.Text.Contains('\u2029'))
                throw new FormatException(Loc.T("段落结构不完整，请重新从 Word 复制。"));
            foreach (var run in segment.Content.Runs)
            {
                double runSize = run.Font.Size;
                // Every run needs a size from 1 to 1638 and a non-blank font name.
                if (runSize < 1 || runSize > 1638 || string.IsNullOrWhiteSpace(run.Font.Name))
                    throw new FormatException(Loc.F(
                        "无法识别字体或字号（字体：{0}，字号：{1}）。",
                        run.Font.Name, run.Font.Size));
            }
            var terminator = segment.Content.TerminalFont;
            // The terminal font is optional. When it is present, it must have a finite size in the
            // same range and a name.
            if (terminator is not null && (!double.IsFinite(terminator.Size) || terminator.Size < 1 ||
                terminator.Size > 1638 || string.IsNullOrWhiteSpace(terminator.Name)))
                throw new FormatException(Loc.T("段落结束符的字体无法可靠读取，请重新从 Word 复制。"));
        }
        Segments = segments;
        // Prepared texts are stored in segment order, and TotalUnits is the sum of their counts.
        _prepared = segments.Select(s => TextPreparer.Prepare(s.Content.Text)).ToArray();
        TotalUnits = _prepared.Sum(p => p.Count);
    }

    public PreparedText Prepared(int segment) => _prepared[segment];

    public string Location(int segment)
    {
        var s = Segments[segment];
        // Table segments report a 1-based row and column. Other segments report a 1-based index
        // over all segments, so index 4 is shown as 5 even when earlier segments are table cells.
        return s?.InTable == true ? Loc.F("表格第 {0} 行、第 {1} 列", s.Row + 1, s.Column + 1) : Loc.F("第 {0} 段", segment + 1);
    }

    /// <summary>
    /// Empty runs are removed. Runs containing U+2028 have it replaced by U+000B and lose their
    /// ASCII font evidence.
    /// </summary>
    internal static RichParagraph NormalizeParagraph(RichParagraph paragraph) => paragraph with
    {
        Runs = paragraph.Runs
            .Where(run => run.Text.Length != 0)
            .Select(run => run.Text.Contains('\u2028')
                ? run with { Text = run.Text.Replace('\u2028', '\u000b'), AsciiFontEvidence = null }
                : run)
            .ToArray()
    };

    public static RichDocumentDraft FromPlainTable(TableDraft table)
    {
        // One fixed font and paragraph style are shared by every cell in the generated table.
        var font = new RichFont("Arial", "SimSun", 11, false, false, 0, unchecked((int)0xff000000));
        var style = new RichParagraphStyle(0, 0, 0, 0, 0, 0, 0, 12, false, false, false);
        return new RichDocumentDraft([new RichTableBlock(table.Rows.Select(row
            => (IReadOnlyList<RichCell>)row.Select(text => new RichCell(
                TextPreparer.Prepare(text).FullWordString.Split('\r').Select(p => new RichParagraph([new RichRun(p, font)], style, font)).ToArray(),
                Math.Min(180d, 450d / table.ColumnCount), unchecked((int)0xff000000), 0,
                [new RichBorder(1, 4, unchecked((int)0xff000000)), new RichBorder(1, 4, unchecked((int)0xff000000)),
                 new RichBorder(1, 4, unchecked((int)0xff000000)), new RichBorder(1, 4, unchecked((int)0xff000000))])).ToArray())
            .ToArray(), 0, 0, 0, 0, 5.4, 5.4)]);
    }
}

public sealed record RichReadback(IReadOnlyList<string> Text, IReadOnlyList<string> FormatDifferences)
{
    public IReadOnlyList<string> FormatLimitations { get; init; } = [];
    public bool FormatLimitationsAreKnownSourceLimits { get; init; }
}

public interface IRichTypingTarget
{
    string DocumentId { get; }
    IDocumentReader EnterSegment(int index, Func<bool> shouldProceed);
    void FinishSegment(int index, Func<bool> shouldProceed);
    RichReadback ReadResult();
    /// <summary>
    /// This default checks shouldProceed before and after ReadResult and throws
    /// OperationCanceledException if either check fails. A cancellation that arrives during the
    /// read therefore discards the readback.
    /// </summary>
    RichReadback ReadResult(Func<bool> shouldProceed)
    {
        if (!shouldProceed()) throw new OperationCanceledException();
        var readback = ReadResult();
        if (!shouldProceed()) throw new OperationCanceledException();
        return readback;
    }
    int AbsoluteCursor(int index, int offset);
}

public sealed record RichInitialFontChoice(
    RichFont Font,
    RichAsciiFontEvidence? Evidence,
    string SourceText,
    bool EmptyParagraph);

public static class RichInitialTypingFont
{
    public static RichInitialFontChoice Select(RichParagraph paragraph)
    {
        int marker = paragraph.FrozenListPrefixLength;
        if (!paragraph.HasFrozenListMarker)
        {
            // A nonzero prefix length without a frozen marker is inconsistent and rejected.
            // Otherwise the first non-empty run supplies the font; if there is none, EmptyFont is
            // used with EmptyParagraph true.
            if (marker != 0) throw RichListMarker.Unavailable();
            var visible = paragraph.Runs.FirstOrDefault(run => run.Text.Length > 0);
            return visible is null
                ? new(paragraph.EmptyFont, null, "", true)
                : new(visible.Font, visible.AsciiFontEvidence, visible.Text, false);
        }

        // The marker must lie within the text, and whole runs are consumed until it is reached.
        // With runs of lengths 2 and 3, a marker of 2 stops after the first run, while a marker of
        // 3 throws because the count jumps to 5.
        if (marker <= 0 || marker > paragraph.Text.Length) throw RichListMarker.Unavailable();
        int units = 0, runIndex = 0;
        while (runIndex < paragraph.Runs.Count && units < marker)
        {
            units += paragraph.Runs[runIndex++].Text.Length;
            if (units > marker) throw RichListMarker.Unavailable();
        }
        if (units != marker) throw RichListMarker.Unavailable();
        // The font comes from the first non-empty run after the marker. Without one, EmptyFont is
        // used but EmptyParagraph stays false, since the marker itself is text.
        var source = paragraph.Runs.Skip(runIndex).FirstOrDefault(run => run.Text.Length > 0);
        return source is null
            ? new(paragraph.EmptyFont, null, "", false)
            : new(source.Font, source.AsciiFontEvidence, source.Text, false);
    }
}
