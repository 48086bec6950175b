using System.Xml.Linq;
using System.IO.Compression;
using TypistCore;

namespace TypistWin.Native;

/// <summary>Lossless Word Flat OPC package import/export plus exact Win32/TOM run formatting.</summary>
public static partial class WordRichFormat
{
    static readonly XNamespace W = "http://schemas.openxmlformats.org/wordprocessingml/2006/main";
    static readonly XNamespace Pkg = "http://schemas.microsoft.com/office/2006/xmlPackage";

    internal static string NonEmptyOr(string? value, string fallback)
    {
        return string.IsNullOrEmpty(value) ? fallback : value;
    }

    /// <summary>Reports whether the target range, optionally without its paragraph mark, is a single paragraph whose runs all use known default font routing.</summary>
    public static bool TargetHasKnownDefaultRouting(dynamic range, bool trimParagraphMark = false)
    {
        dynamic subject = range;
        if (trimParagraphMark) { subject = subject.Duplicate; subject.SetRange(subject.Start, Math.Max((int)subject.Start, (int)subject.End - 1)); }
        return KnownDefaultTargetRouting((string)subject.WordOpenXML);
    }

    /// <summary>True when the package holds exactly one paragraph (with the expected text, if given) and every run in it, or an empty run when there is none, uses known default font routing.</summary>
    static bool KnownDefaultTargetRouting(string package, string? actual = null)
    {
        var paragraphs = Body(package).Descendants(W + "p").ToArray();
        if (paragraphs.Length != 1 || (actual != null && XmlText(paragraphs[0]) != actual)) return false;
        var routing = new RichFontRouting(XDocument.Parse(package).Descendants(W + "styles").SingleOrDefault());
        return paragraphs[0].Elements(W + "r").DefaultIfEmpty(new XElement(W + "r")).All(x => routing.IsKnownDefault(paragraphs[0], x));
    }

    /// <summary>Checks that a range holds the run's text in the run's font. Without reliable ASCII font evidence only the range font is compared; otherwise the range must be a single default-routed paragraph and every character is checked one by one.</summary>
    public static bool MatchesRun(dynamic range, RichRunRange run, string actual, Action? check = null)
    {
        check?.Invoke();
        if (run.Font.FontNamesAreAdvisory || run.AsciiFontEvidence?.Matches(actual, run.Font) != true)
            return MatchesFont(Read(check, () => range.Font), run.Font, check);
        dynamic subject = range;
        int start = Read(check, () => (int)subject.Start);
        string package = Read(check, () => (string)subject.WordOpenXML);
        var paragraphs = Body(package).Descendants(W + "p").ToArray(); check?.Invoke();
        if (paragraphs.Length != 1 || XmlText(paragraphs[0]) != actual) return false;
        if (!KnownDefaultTargetRouting(package)) throw new InvalidOperationException(Loc.T("目标文字的字体设置暂时无法可靠核对，请在普通文字格式中重试。"));
        check?.Invoke(); if (Read(check, () => (int)subject.End) - start != actual.Length) return false; for (int d = 0; d < actual.Length; d++)
        {
            dynamic glyph = Read(check, () => subject.Duplicate); check?.Invoke(); glyph.SetRange(start + d, start + d + 1); check?.Invoke(); dynamic font = Read<dynamic>(check, () => glyph.Font);
            if (Read<string?>(check, () => glyph.Text) != actual[d].ToString()
                || Read<string?>(check, () => font.Name) != run.Font.Name
                || Read<string?>(check, () => font.NameAscii) != run.Font.Name
                || !MatchesFontProperties(font, run.Font, true, check)) return false;
        }
        check?.Invoke(); return true;
    }

    public static bool MatchesEmptyParagraphFont(dynamic obj, RichFont expected, Action? check = null) { return MatchesFontProperties(obj, expected, true, check); }

    public static bool SameFont(RichFont a, RichFont b) { return a.Name == b.Name && a.EastAsianName == b.EastAsianName && Math.Abs(a.Size - b.Size) < .05 && a.Bold == b.Bold && a.Italic == b.Italic && a.Underline == b.Underline && a.Color == b.Color; }
    public static bool SameParagraph(RichParagraphStyle a, RichParagraphStyle b) { return a.Alignment == b.Alignment && Math.Abs(a.SpaceBefore - b.SpaceBefore) < .1 && Math.Abs(a.SpaceAfter - b.SpaceAfter) < .1 && Math.Abs(a.LeftIndent - b.LeftIndent) < .1 && Math.Abs(a.RightIndent - b.RightIndent) < .1 && Math.Abs(a.FirstLineIndent - b.FirstLineIndent) < .1 && a.LineSpacingRule == b.LineSpacingRule && Math.Abs(a.LineSpacing - b.LineSpacing) < .1 && a.KeepTogether == b.KeepTogether && a.KeepWithNext == b.KeepWithNext && a.PageBreakBefore == b.PageBreakBefore; }
}
