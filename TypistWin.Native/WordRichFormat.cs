/*
 * Reads paragraph text and character formatting from Word automation objects and the flat-package
 * XML they export, and rejects content or formatting it cannot represent. Most Word property reads
 * go through Read, which runs the optional check callback before and after each sample.
 * ParagraphText takes a paragraph's text from its exported XML without the paragraph mark. When
 * that XML text is shorter than the range, ReadProvenTrailingSpaces accepts Word's own text only
 * if the extra characters are spaces and two snapshots of the ranges agree. ReadFont and
 * ReadListFont turn Word font objects into RichFont; the list version fills undefined values from
 * an inherited font.
 */
using System;
using System.Linq;
using System.Runtime.InteropServices;
using System.Xml.Linq;
using TypistCore;
using static TypistCore.Loc;
namespace TypistWin.Native;
public static partial class WordRichFormat
{
    private const int AutomaticColor = -16777216;
    /// <summary>
    /// Prefers the w:body inside the package part named /word/document.xml, then any w:body in the
    /// document, and otherwise throws FormatException.
    /// </summary>
    public static XElement Body(string xml)
    {
        var doc = XDocument.Parse(xml, LoadOptions.PreserveWhitespace);
        return doc.Descendants(Pkg + "part").Where(p => (string?)p.Attribute(Pkg + "name") == "/word/document.xml").Descendants(W + "body").FirstOrDefault() ?? doc.Descendants(W + "body").FirstOrDefault() ?? throw new FormatException(T("Word 未提供可读取的正文结构。"));
    }
    /// <summary>
    /// Runs check on both sides of the sample, so if the check throws after the read, the sampled
    /// value is never returned.
    /// </summary>
    public static T Read<T>(Action? check, Func<T> sample) { check?.Invoke(); var value = sample(); check?.Invoke(); return value; }
    // Checks after Word publishes ownership, before later work can abandon the object.
    public static T ReadOwned<T>(Action? check, Func<T> acquire, Action<T> captureOwnership) { check?.Invoke(); var value = acquire(); captureOwnership(value); check?.Invoke(); return value; }
    public static string ParagraphText(dynamic paragraphRange, Action? check = null)
    {
        // A duplicate is shrunk instead, so the caller's paragraph range does not move.
        var range = paragraphRange; var textRange = Read<dynamic>(check, () => range.Duplicate);
        int start = Read<int>(check, () => (int)range.Start), end = Read<int>(check, () => (int)range.End);
        if (start < 0 || end <= start) throw new FormatException(T("Word 段落结构已改变。"));
        // Drops the last character, the paragraph mark; for Start 10 and End 16 the text range
        // becomes 10..15, which holds five characters.
        check?.Invoke(); textRange.SetRange(start, end - 1); check?.Invoke();
        var paragraphs = Body(Read<string>(check, () => (string)textRange.WordOpenXML)).Descendants(W + "p").ToArray();
        check?.Invoke();
        // Exactly one w:p must come out of the shrunk range, or the structure is treated as
        // changed.
        if (paragraphs.Length != 1) throw new FormatException(T("Word 段落结构已改变。"));
        var xmlText = XmlText(paragraphs[0]);
        // The expected text length is end - start - 1. XML text at least that long is used as is;
        // a shorter result goes to the slower path.
        return end - start - 1 <= xmlText.Length
               ? xmlText
               : ReadProvenTrailingSpaces(range, textRange, start, end, xmlText, check);
    }
    /// <summary>
    /// Takes a first snapshot of both ranges, validates it, re-exports the XML, and then takes a
    /// second snapshot that must equal the first.
    /// </summary>
    private static string ReadProvenTrailingSpaces(
        dynamic range, dynamic textRange, int start, int end, string croppedXmlText, Action? check)
    {
        void Fail() => throw new FormatException(T("Word 段落结构已改变。"));

        int firstParagraphs = Read<int>(check, () => (int)textRange.Paragraphs.Count);
        dynamic paragraphs = Read<dynamic>(check, () => range.Paragraphs);
        int firstRangeParagraphs = Read<int>(check, () => (int)paragraphs.Count);
        string paragraphText = Read<string>(check, () => (string)range.Text);
        int firstStart = Read<int>(check, () => (int)textRange.Start);
        int firstEnd = Read<int>(check, () => (int)textRange.End);
        int firstStory = Read<int>(check, () => (int)textRange.StoryType);
        string includedText = Read<string>(check, () => (string)textRange.Text);
        // The text range must still be one paragraph in the main text story (StoryType 1), and its
        // bounds and text length must match the shrink done by the caller.
        if (start < 0 || end <= start || firstParagraphs != 1 || firstStory != 1 || firstRangeParagraphs != 1
            || firstStart != start || firstEnd != end - 1 || includedText.Length != end - start - 1)
            Fail();

        // The paragraph text must be the included text plus either "\r" with length end - start,
        // or "\r\a" with length one more than that.
        bool oneMark = paragraphText == includedText + "\r" && paragraphText.Length == end - start;
        bool twoMarks = paragraphText == includedText + "\r\a" && paragraphText.Length == end - start + 1;
        // The XML text must be a strict prefix of Word's text, so only a missing tail is
        // tolerated.
        if ((!oneMark && !twoMarks)
            || !includedText.StartsWith(croppedXmlText, StringComparison.Ordinal)
            || includedText.Length <= croppedXmlText.Length)
            Fail();
        // Every character past the XML text must be a plain space; "ab  " against XML "ab" passes,
        // while "ab\t" fails.
        for (int i = croppedXmlText.Length; i < includedText.Length; i++)
            if (includedText[i] != ' ') Fail();

        // The XML is exported again, and it must still give exactly one paragraph with the same
        // cropped text.
        var noParagraphMark = Body(Read<string>(check, () => (string)textRange.WordOpenXML)).Descendants(W + "p").ToArray();
        check?.Invoke();
        if (noParagraphMark.Length != 1 || XmlText(noParagraphMark[0]) != croppedXmlText) Fail();

        // The second snapshot is compared field by field with the first, so Word's text is
        // returned only if nothing moved during these reads.
        int lastStart = Read<int>(check, () => (int)range.Start);
        int lastEnd = Read<int>(check, () => (int)range.End);
        int lastTextParagraphs = Read<int>(check, () => (int)textRange.Paragraphs.Count);
        string lastText = Read<string>(check, () => (string)range.Text);
        dynamic lastParagraphs = Read<dynamic>(check, () => range.Paragraphs);
        int lastRangeParagraphs = Read<int>(check, () => (int)lastParagraphs.Count);
        int lastTextStart = Read<int>(check, () => (int)textRange.Start);
        int lastTextEnd = Read<int>(check, () => (int)textRange.End);
        int lastStory = Read<int>(check, () => (int)textRange.StoryType);
        string lastIncludedText = Read<string>(check, () => (string)textRange.Text);
        if (lastStart != start || lastEnd != end || lastTextParagraphs != firstParagraphs
            || lastText != paragraphText || lastRangeParagraphs != firstRangeParagraphs
            || lastTextStart != firstStart || lastTextEnd != firstEnd
            || lastStory != firstStory || lastIncludedText != includedText)
            Fail();
        check?.Invoke();
        return includedText;
    }
    public static string XmlText(XElement p) => WordXmlText.Read(p);
    /// <summary>
    /// Walks every element and checks the running totals after each one, so it throws as soon as
    /// any limit is passed instead of after the whole walk.
    /// </summary>
    public static void ValidateSourceComplexity(XElement body, Action? check = null)
    {
        int paragraphs = 0, cells = 0; long chars = 0;
        foreach (var e in body.Descendants())
        {
            check?.Invoke();
            // Characters are counted from each paragraph's extracted XML text.
            if (e.Name == W + "p") { paragraphs++; chars += XmlText(e).Length; }
            if (e.Name == W + "tc") cells++;
            if (paragraphs > 4000 || cells > 2000 || chars > 500000) throw new FormatException(T("内容太大：最多 500,000 字符、4,000 段和 2,000 个单元格。"));
            // Only direct w:tr and w:tc children are counted. Take(64) stops counting a row once
            // it has one cell more than the limit of 63.
            if (e.Name == W + "tbl") { var rows = e.Elements(W + "tr").ToArray(); if (rows.Length > 200 || rows.Any(row => row.Elements(W + "tc").Take(64).Count() > 63)) throw new FormatException(T("表格必须是最多 200 行、63 列的普通矩形表格。")); }
        }
        check?.Invoke();
    }
    public static RichFont ReadFont(dynamic obj, Action? check = null, bool fontNamesAreAdvisory = false)
    {
        // Any of these effects being set, or being reported with a value other than 0, rejects the
        // font. Spacing and position allow a tolerance of 0.01 points.
        if (Read<int>(check, () => (int)obj.StrikeThrough) != 0 || Read<int>(check, () => (int)obj.DoubleStrikeThrough) != 0 || Read<int>(check, () => (int)obj.Subscript) != 0 || Read<int>(check, () => (int)obj.Superscript) != 0
            || Read<int>(check, () => (int)obj.Hidden) != 0 || Read<int>(check, () => (int)obj.Emboss) != 0 || Read<int>(check, () => (int)obj.SmallCaps) != 0
            || Read<int>(check, () => (int)obj.AllCaps) != 0 || Read<int>(check, () => (int)obj.Shadow) != 0
            || Math.Abs(Read<double>(check, () => (double)obj.Spacing)) > 0.01 || Math.Abs(Read<double>(check, () => (double)obj.Position)) > 0.01
            || Read<int>(check, () => (int)obj.Scaling) != 100)
            throw new FormatException(T("暂不支持删除线、上下标、隐藏文字、特殊字形或字符间距，请先调整这些格式。"));
        int boldValue = Read<int>(check, () => (int)obj.Bold), italicValue = Read<int>(check, () => (int)obj.Italic);
        double size = Read<double>(check, () => (double)obj.Size); int underline = Read<int>(check, () => (int)obj.Underline);
        // Bold and italic must be exactly -1 or 0, and the undefined value 9999999 for color
        // index, size or underline means the range has mixed formatting.
        if (boldValue is not (-1 or 0) || italicValue is not (-1 or 0) || Read<int>(check, () => (int)obj.ColorIndex) == 9999999
            || size == 9999999 || underline == 9999999)
            throw new FormatException(T("文字片段的格式边界不明确，请重新从 Word 复制。"));
        // An empty Name falls back to NameAscii. Advisory reads then use Calibri if both are
        // empty.
        var name = ReadOptionalFontName(() => (string)obj.Name, check);
        if (string.IsNullOrWhiteSpace(name)) name = ReadOptionalFontName(() => (string)obj.NameAscii, check);
        if (fontNamesAreAdvisory && string.IsNullOrWhiteSpace(name)) name = "Calibri";
        var eastAsian = ReadOptionalFontName(() => (string)obj.NameFarEast, check) ?? "";
        return new(name ?? "", eastAsian,
            size, boldValue == -1, italicValue == -1, underline,
            Read<int>(check, () => (int)obj.Color)) { FontNamesAreAdvisory = fontNamesAreAdvisory };
    }
    /// <summary>
    /// Three specific COM error codes from the read become "no name". Other exceptions propagate.
    /// </summary>
    private static string? ReadOptionalFontName(Func<string> read, Action? check)
    {
        check?.Invoke();
        string? value;
        try { value = read(); }
        catch (COMException ex) when (unchecked((uint)ex.ErrorCode) is 0x80004001
            or unchecked((uint)-2147352573)
            or unchecked((uint)-2147352570)) { value = null; }
        check?.Invoke();
        // Whitespace and the undefined value "9999999" are both reported as null.
        return string.IsNullOrWhiteSpace(value) || value == "9999999" ? null : value;
    }
    internal static RichFont ReadListFont(dynamic value, RichFont inherited, Action? check = null)
    {
        static int I(int i, int fallback) => i == 9_999_999 ? fallback : i;
        static double D(double d, double fallback) => d == 9_999_999d ? fallback : d;
        string Run(Func<string> read, string fallback) => ReadOptionalFontName(read, check) ?? fallback;
        if (I(Read<int>(check, () => (int)value.StrikeThrough), 0) != 0
            || I(Read<int>(check, () => (int)value.DoubleStrikeThrough), 0) != 0
            || I(Read<int>(check, () => (int)value.Subscript), 0) != 0
            || I(Read<int>(check, () => (int)value.Superscript), 0) != 0
            || I(Read<int>(check, () => (int)value.Hidden), 0) != 0
            || I(Read<int>(check, () => (int)value.Emboss), 0) != 0
            || I(Read<int>(check, () => (int)value.SmallCaps), 0) != 0
            || I(Read<int>(check, () => (int)value.AllCaps), 0) != 0
            || I(Read<int>(check, () => (int)value.Shadow), 0) != 0
            || Math.Abs(D(Read<double>(check, () => (double)value.Spacing), 0)) > 0.01
            || Math.Abs(D(Read<double>(check, () => (double)value.Position), 0)) > 0.01
            || I(Read<int>(check, () => (int)value.Scaling), 100) != 100)
            throw RichListMarker.Unavailable();
        // An undefined Bold or Italic takes the inherited value. For example, 9999999 with
        // inherited.Bold true becomes -1, so the marker is bold.
        int b = I(Read<int>(check, () => (int)value.Bold),
            inherited.Bold ? -1 : 0), i = I(Read<int>(check, () => (int)value.Italic),
            inherited.Italic ? -1 : 0);
        if (b is not (-1 or 0) || i is not (-1 or 0)) throw RichListMarker.Unavailable();
        // Names, size, underline and color also fall back to the inherited font when Word leaves
        // them undefined or unreadable.
        return new RichFont(Run(() => (string)value.Name, inherited.Name),
            Run(() => (string)value.NameFarEast, inherited.EastAsianName),
            D(Read<double>(check, () => (double)value.Size), inherited.Size),
            b == -1, i == -1,
            I(Read<int>(check, () => (int)value.Underline), inherited.Underline),
            I(Read<int>(check, () => (int)value.Color), inherited.Color))
        { FontNamesAreAdvisory = inherited.FontNamesAreAdvisory };
    }

    /// <summary>
    /// A null proceed skips the checks. Otherwise proceed is asked before anything runs and asked
    /// again after beforeMutation, because that step may take time or change state. A false answer
    /// throws OperationCanceledException before mutation runs.
    /// </summary>
    public static void Mutate(Func<bool> proceed, Action mutation, Action? beforeMutation = null)
    {
        if (proceed is not null && !proceed()) throw new OperationCanceledException();
        if (beforeMutation is not null) { beforeMutation(); if (proceed is not null && !proceed()) throw new OperationCanceledException(); }
        mutation();
    }
}
