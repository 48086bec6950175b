using System.Xml.Linq;
using TypistCore;

namespace TypistWin.Native;

public static partial class WordRichImporter
{
    // One source paragraph of the opened copy: its runs as the package splits them, each with
    // the font Word reports for its range and, for plain ASCII under known default routing,
    // per-glyph evidence; the paragraph format; the paragraph mark's font (the empty-paragraph
    // font, and the terminal font where the mark's formatting was copied); a list label frozen
    // into a literal first run; tab stops validated.
    private static RichParagraph ReadParagraph(object document, object paragraph, XElement sourceParagraph,
        RichFontRouting routing, Action check, bool copiedMark)
    {
        dynamic source = document, p = paragraph;
        T Read<T>(Func<T> read) => WordRichFormat.Read(check, read);
        dynamic range = Read(() => (object)p.Range);
        string text = WordRichFormat.ParagraphText(range, check);
        // Run offsets below are counted from the XML run text, so the Word range must hold exactly
        // the same characters. Otherwise each run's range would cover the wrong characters.
        if (text != WordRichFormat.XmlText(sourceParagraph))
            throw new FormatException(Loc.T("段落结构不完整，请重新从 Word 复制。"));
        int start = Read(() => (int)range.Start), offset = 0;
        var runs = new List<RichRun>();
        foreach (var run in sourceParagraph.Elements(W + "r"))
        {
            check();
            string runText = WordXmlText.Read(run);
            // An empty run adds no characters and leaves the offset unchanged, so it is dropped
            // rather than read as a zero-length range.
            if (runText.Length == 0) continue;
            int runStart = start + offset;
            // Runs are laid end to end from the paragraph start. With start 100 and runs "ab" and
            // "cde", the ranges are 100–102 and 102–105.
            offset += runText.Length;
            dynamic runRange = Read(() => (object)source.Range(runStart, runStart + runText.Length));
            RichFont font = WordRichFormat.ReadFont(Read(() => (object)runRange.Font), check);
            runs.Add(new RichRun(runText, font)
            {
                AsciiFontEvidence = RichAsciiFontEvidence.Prove(runText, font,
                    routing.IsKnownDefault(sourceParagraph, run), i =>
                    {
                        // Glyph i is read as the one-character range at runStart + i, so i must
                        // stay below the run length.
                        dynamic glyph = Read(() => (object)source.Range(runStart + i, runStart + i + 1));
                        dynamic glyphFont = Read(() => (object)glyph.Font);
                        return new RichAsciiGlyph(Read(() => (string)glyph.Text),
                            Read(() => (string)glyphFont.Name), Read(() => (string)glyphFont.NameAscii));
                    })
            });
        }
        RichParagraphStyle style = WordRichFormat.ReadParagraphStyle(Read(() => (object)range.ParagraphFormat), check);
        // This is the last w:p directly inside a w:tc, meaning the final paragraph of a table
        // cell.
        bool finalCell = sourceParagraph.Parent?.Name == W + "tc" && !sourceParagraph.ElementsAfterSelf(W + "p").Any();
        RichFont mark = WordRichTerminalFont.ReadSource(document, paragraph, text, finalCell, check);
        var result = new RichParagraph(runs, style, mark)
        {
            TerminalFont = copiedMark ? mark : null,
            TerminalFontUnproven = !copiedMark && RichTerminalSourceProof.HasExplicitFormatting(sourceParagraph)
        };
        dynamic list = Read(() => (object)range.ListFormat);
        int listType = Read(() => (int)list.ListType);
        double? textPosition = null, tabPosition = null;
        // A list type of 0 means no list. Both positions then stay null when the tabs are
        // validated.
        if (listType != 0)
        {
            int levelNumber = Read(() => (int)list.ListLevelNumber);
            dynamic level = Read(() => (object)list.ListTemplate.ListLevels[levelNumber]);
            textPosition = Read(() => (double)level.TextPosition);
            tabPosition = Read(() => (double)level.TabPosition);
            result = RichListMarker.Freeze(result, listType, Read(() => (string)list.ListString),
                ReadListFont(Read(() => (object)level.Font), mark, check), Read(() => (int)level.TrailingCharacter));
        }
        RichListMarker.ValidateParagraphTabs(sourceParagraph, textPosition, tabPosition);
        check();
        return result;
    }
}
