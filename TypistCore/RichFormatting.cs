/*
 * Checks that formatting read from a Word paragraph still lines up with the text actually on
 * screen, and checks paragraph-end marks. Map walks the canonical and displayed strings one text
 * element at a time, building an offset table that moves each run's range onto the displayed
 * string. Prove accepts an end-of-paragraph range only when its position and its native text both
 * fit the expected shapes. CopiedMarks rebuilds plain text from an OOXML body and compares it with
 * a plain-text read from the same snapshot. Map and Prove throw with a localized message on
 * mismatch, while CopiedMarks returns an empty set.
 */
namespace TypistCore;

public sealed record RichRunRange(int Start, int Length, RichFont Font)
{
    public RichAsciiFontEvidence? AsciiFontEvidence { get; init; }
}

public static class RichRunCoordinates
{
    /// <summary>
    /// Runs are laid end to end in canonical offsets, and each run's start and end are translated
    /// through the boundary table. When both strings are identical, the offsets pass through
    /// unchanged.
    /// </summary>
    public static IReadOnlyList<RichRunRange> Map(RichParagraph paragraph, string actual)
    {
        var canonical = paragraph.Text;
        if (!FinalContentComparator.CanonicallyEqual(canonical, actual))
            throw new InvalidOperationException(Loc.T("文字范围已改变，本次无法核实格式。"));
        // Keys are canonical offsets at text-element ends, and values are the matching displayed
        // offsets. If one element is a single char in canonical but two chars in actual, the first
        // entry after 0 is [1] = 2.
        var boundaries = new Dictionary<int, int> { [0] = 0 };
        if (canonical != actual)
        {
            var source = 0;
            var displayed = 0;
            var sourceElements = System.Globalization.StringInfo.GetTextElementEnumerator(canonical);
            var displayedElements = System.Globalization.StringInfo.GetTextElementEnumerator(actual);
            while (sourceElements.MoveNext())
            {
                // Running out of displayed elements before canonical ones means the two strings
                // were not split the same way.
                if (!displayedElements.MoveNext())
                    throw new InvalidOperationException(Loc.T("文字范围已改变，本次无法核实格式。"));
                var sourceText = sourceElements.GetTextElement();
                var displayedText = displayedElements.GetTextElement();
                if (!FinalContentComparator.CanonicallyEqual(sourceText, displayedText))
                    throw new InvalidOperationException(Loc.T("文字范围已改变，本次无法核实格式。"));
                source += sourceText.Length;
                displayed += displayedText.Length;
                boundaries[source] = displayed;
            }
        }
        var result = new List<RichRunRange>();
        var start = 0;
        foreach (var run in paragraph.Runs)
        {
            // An empty run covers no text, so it adds no range and leaves start unchanged.
            if (run.Text.Length == 0) continue;
            var displayedStart = start; var displayedEnd = start + run.Text.Length;
            // A run edge that falls inside a text element has no table entry, so the run can't be
            // mapped and the method throws.
            if (canonical != actual && (!boundaries.TryGetValue(start, out displayedStart) || !boundaries.TryGetValue(start + run.Text.Length, out displayedEnd)))
                throw new InvalidOperationException(Loc.T("文字范围已改变，本次无法核实格式。"));
            // Font evidence is kept only when it still matches the displayed slice the run now
            // covers; otherwise it is dropped to null.
            result.Add(new(displayedStart, displayedEnd - displayedStart, run.Font)
            {
                AsciiFontEvidence = run.AsciiFontEvidence?.Matches(actual[displayedStart..displayedEnd], run.Font) == true
                    ? run.AsciiFontEvidence : null
            });
            start += run.Text.Length;
        }
        return result;
    }
}

public sealed record RichTerminalRangeProof(
    int ParagraphStart,
    int ParagraphEnd,
    int Start,
    int End,
    string NativeText,
    bool FinalCell);

public static class RichTerminalBoundary
{
    public static RichTerminalRangeProof Prove(
        int paragraphStart,
        int paragraphEnd,
        int glyphEnd,
        int rangeStart,
        int rangeEnd,
        string nativeText,
        bool finalCell)
    {
        // Widened to long so the subtraction cannot overflow for extreme int inputs.
        var length = (long)rangeEnd - rangeStart;
        // The mark must begin exactly where the glyphs end and finish exactly at the paragraph
        // end, and the range must be non-empty.
        var positionProven = paragraphStart >= 0 && paragraphStart <= glyphEnd && glyphEnd == rangeStart
            && rangeStart < rangeEnd && rangeEnd == paragraphEnd;
        // A plain mark is a lone "\r" of length 1. In a final table cell "\r\a" is accepted with a
        // reported length of 1 or 2.
        var contentProven = (length == 1 && nativeText == "\r")
            || (finalCell && nativeText == "\r\a" && length is 1 or 2);
        if (!positionProven || !contentProven)
            throw new FormatException(Loc.T("段落结束符的位置或内容无法可靠证明，请重新从 Word 复制。"));
        return new(paragraphStart, paragraphEnd, rangeStart, rangeEnd, nativeText, finalCell);
    }
}

/// <summary>Explicit OOXML format and comparable text proof. Its caller must have a same-snapshot COM plain-text read.</summary>
public static class RichTerminalSourceProof
{
    private static readonly System.Xml.Linq.XNamespace W =
        "http://schemas.openxmlformats.org/wordprocessingml/2006/main";
    /// <summary>
    /// Local names of paragraph-mark properties that count as explicit formatting, matched only in
    /// the main namespace.
    /// </summary>
    private static readonly HashSet<string> Formatting = new(StringComparer.Ordinal)
    {
        "rFonts",
        "sz",
        "b",
        "i",
        "u",
        "color",
        "rStyle"
    };

    public static bool HasExplicitFormatting(System.Xml.Linq.XElement p)
    {
        if (p.Name != W + "p") return false;
        var paragraphProperties = p.Element(W + "pPr");
        if (paragraphProperties == null) return false;
        var paragraphMark = paragraphProperties.Element(W + "rPr");
        return paragraphMark?.Elements().Any(
            property => property.Name.Namespace == W && Formatting.Contains(property.Name.LocalName)) == true;
    }

    /// <summary>
    /// Returns the w:p elements whose paragraph mark has explicit formatting, compared by
    /// reference. The result is filled only if the declared text matches one of two rebuilt forms.
    /// </summary>
    public static IReadOnlySet<System.Xml.Linq.XElement> CopiedMarks(
        System.Xml.Linq.XElement body,
        string? declaredSameSnapshotPlainText)
    {
        var result = new HashSet<System.Xml.Linq.XElement>(
            System.Collections.Generic.ReferenceEqualityComparer.Instance);
        if (declaredSameSnapshotPlainText == null) return result;
        System.Collections.Generic.IReadOnlyList<System.Xml.Linq.XElement> blocks;
        try { blocks = WordXmlBody.Blocks(body); }
        catch (FormatException) { return result; }
        // Section properties carry no text, so they are left out of the rebuilt string and the
        // final-block check.
        var scope = blocks.Where(block => block.Name != W + "sectPr").ToArray();
        var declared = new System.Text.StringBuilder();
        var lines = new List<string>();
        var marks = new List<(System.Xml.Linq.XElement Element, bool CellEnd, bool Final)>();
        for (var blockIndex = 0; blockIndex < scope.Length; blockIndex++)
        {
            var block = scope[blockIndex];
            if (block.Name == W + "p")
            {
                var text = WordXmlText.Read(block);
                declared.Append(text).Append('\r');
                lines.Add(text);
                // Only a paragraph that is the last block in scope is flagged Final.
                marks.Add((block, false, blockIndex == scope.Length - 1));
                continue;
            }
            // Nested tables, or tables without rows, cells or cell paragraphs, can't be rebuilt,
            // so no marks are returned.
            if (block.Descendants(W + "tbl").Any()) return result;
            var rows = block.Elements(W + "tr").ToArray();
            if (rows.Length == 0) return result;
            var flattened = new List<string>();
            foreach (var row in rows)
            {
                var cells = row.Elements(W + "tc").ToArray();
                if (cells.Length == 0) return result;
                var rowText = new List<string>();
                foreach (var cell in cells)
                {
                    var paragraphs = cell.Elements(W + "p").ToArray();
                    if (paragraphs.Length == 0) return result;
                    var cellText = new List<string>();
                    for (var i = 0; i < paragraphs.Length; i++)
                    {
                        var p = paragraphs[i];
                        var text = WordXmlText.Read(p);
                        var final = i == paragraphs.Length - 1;
                        cellText.Add(text);
                        declared.Append(text).Append('\r');
                        // The last paragraph of a cell also gets "\a", matching a cell-end marker
                        // in the plain-text read.
                        if (final) declared.Append('\a');
                        marks.Add((p, final, false));
                    }
                    rowText.Add(string.Join('\r', cellText));
                }
                flattened.Add(string.Join('\t', rowText));
            }
            // The flat form joins cells with tabs and rows with "\r", and drops the cell markers.
            lines.Add(string.Join('\r', flattened));
        }
        var declaredNormalized = Normalize(declaredSameSnapshotPlainText);
        // A match on the form that includes cell markers confirms every collected mark.
        if (declaredNormalized == Normalize(declared.ToString()))
        {
            foreach (var mark in marks)
                if (HasExplicitFormatting(mark.Element)) result.Add(mark.Element);
            return result;
        }
        var flat = Normalize(string.Join('\r', lines));
        // A flat match may or may not carry one extra trailing "\r".
        var trailing = declaredNormalized == flat + "\r";
        if (!trailing && declaredNormalized != flat) return result;
        foreach (var mark in marks)
            if (!mark.CellEnd && (!mark.Final || trailing) && HasExplicitFormatting(mark.Element)) result.Add(mark.Element);
        return result;
    }

    /// <summary>
    /// "a\r\nb\n" becomes "a\rb\r", so every line break compares as a single CR.
    /// </summary>
    private static string Normalize(string text) => text.Replace("\r\n", "\r").Replace('\n', '\r');
}
