using System.Globalization;
using TypistCore;

namespace TypistWin.Tests;

public class CoreRulesTests
{
    [Fact]
    public void PrepareTurnsEveryBreakIntoOneDocumentBreak()
    {
        // Only U+2028 becomes a line break (\v, sent as Shift+Return). \r\n, U+2029 and \n each
        // become one paragraph mark, so three marks make four paragraphs.
        var text = TextPreparer.Prepare("a\r\nb\u2029c\u2028d\ne");
        Assert.Equal("a\rb\rc\vd\re", text.FullWordString);
        Assert.Equal([0, 1, 2, 3, 4, 5, 6, 7, 8, 9], text.Offsets);
        Assert.Equal(new TextStats(Graphemes: 5, Paragraphs: 4, Units: 9), text.Stats);
        Assert.Equal([KeyStroke.Return], text.Units[1].Strokes);
        Assert.Equal(UnitKind.LineBreak, text.Units[5].Kind);
        Assert.Equal([KeyStroke.ShiftReturnStroke], text.Units[5].Strokes);
    }

    /// <summary>
    /// U+0085 is rejected too, not taken as a break.
    /// </summary>
    [Theory]
    [InlineData("ok\u0007")]
    [InlineData("x\u007F")]
    [InlineData("\u0085y")]
    public void PrepareRejectsOtherControlCharacters(string raw)
    {
        var error = Assert.Throws<PreparationException>(() => TextPreparer.Prepare(raw));
        Assert.Equal(PreparationErrorKind.ControlCharacter, error.Kind);
    }

    [Fact]
    public void LongGraphemeIsSentInStrokesOfAtMostSixteenWithoutSplittingSurrogates()
    {
        // One grapheme of 40 chars goes out as 16 + 16 + 8, and the pieces join back to the
        // original.
        var plain = "e" + new string('\u0301', 39);
        var unit = Assert.Single(TextPreparer.Prepare(plain).Units);
        Assert.Equal([16, 16, 8], unit.Strokes.Select(s => s.Text.Length));
        Assert.Equal(plain, string.Concat(unit.Strokes.Select(s => s.Text)));

        // U+1D165 (a combining stem) would straddle the 16th char, so the first piece drops to 15.
        var astral = "e" + new string('\u0301', 14) + "\U0001D165" + new string('\u0301', 10);
        Assert.Equal(1, new StringInfo(astral).LengthInTextElements);
        var strokes = Assert.Single(TextPreparer.Prepare(astral).Units).Strokes;
        // 15 + 12 = 27 chars, which is 1 + 14 + 2 + 10.
        Assert.Equal([15, 12], strokes.Select(s => s.Text.Length));
        Assert.StartsWith("\U0001D165", strokes[1].Text);
    }

    [Fact]
    public void StraightToCurlyQuotesCountAsAutocorrect()
    {
        // The opening and the closing quote each make a hunk, so there are two.
        var report = ContentComparator.Compare("He said \"hi\".", "He said “hi”.");
        Assert.False(report.IsEqual);
        Assert.Equal(2, report.Hunks.Count);
        Assert.All(report.Hunks, h => Assert.Equal(DifferenceKind.SmartQuotes, h.Kind));
        Assert.True(report.LikelyAutocorrect);
        Assert.False(report.OutsideContentChanged);
        Assert.Contains(DifferenceKind.SmartQuotes.Description(), report.Summary);
    }

    [Fact]
    public void ChangeOutsideTheInsertionRangeIsReported()
    {
        const string expected = "Hello world";
        // (6, 11) covers "world"; the change from "H" to "J" at offset 0 lies before it.
        var outside = ContentComparator.Compare(expected, "Jello world", (6, 11));
        Assert.True(Assert.Single(outside.Hunks).OutsideInsertion);
        Assert.True(outside.OutsideContentChanged);
        Assert.Contains("插入区域之外的既有内容也发生了变化", outside.Summary);

        var inside = ContentComparator.Compare(expected, "Hello worlD", (6, 11));
        Assert.False(inside.OutsideContentChanged);
        Assert.DoesNotContain("插入区域之外", inside.Summary);
        // A pure insertion at the range end is still inside; a replacement straddling the start is not.
        Assert.False(ContentComparator.Compare(expected, expected + "!", (6, 11)).OutsideContentChanged);
        Assert.True(ContentComparator.Compare(expected, "HellXXXorld", (6, 11)).OutsideContentChanged);
    }

    [Fact]
    public void UnfaithfulReadsLeavePlaceholderDifferencesUncertain()
    {
        // An emoji read back as the placeholder "12" is no difference at all.
        var emoji = FinalContentComparator.Compare("a😀b", "a12b");
        // The fourth argument decides what happens to the digit change below: false treats it as
        // uncertain, true keeps it as certain.
        var (dropped, unsure) = FinalContentComparator.CertainModelDifferences("a😀b", "a12b", emoji, false);
        Assert.Empty(dropped.Hunks);
        Assert.False(unsure);
        Assert.True(dropped.IsEqual);

        // A digit changed outside the insertion may be a placeholder from an unfaithful baseline.
        var digits = FinalContentComparator.Compare("x1y", "x2y", (2, 3));
        var (uncertain, flagged) = FinalContentComparator.CertainModelDifferences("x1y", "x2y", digits, false);
        Assert.True(flagged);
        Assert.Empty(uncertain.Hunks);
        // Dropping an uncertain hunk marks the report as truncated instead of leaving a silent
        // gap.
        Assert.True(uncertain.Truncated);
        var (certain, notFlagged) = FinalContentComparator.CertainModelDifferences("x1y", "x2y", digits, true);
        Assert.False(notFlagged);
        Assert.Single(certain.Hunks);

        // Beside an emoji, only a letter change is a certain difference.
        var (letter, _) = FinalContentComparator.CertainModelDifferences("a😀", "b12", FinalContentComparator.Compare("a😀", "b12"), false);
        Assert.Single(letter.Hunks);
        // The digit after the emoji's place may be part of its placeholder, so it is only flagged.
        var (_, maybe) = FinalContentComparator.CertainModelDifferences("😀", "1x", FinalContentComparator.Compare("😀", "1x"), false);
        Assert.True(maybe);
    }

    [Theory]
    [InlineData("a\tb\r\nc\td", PlainTableKind.Tab, 2, 2)]
    [InlineData("| h1 | h2 |\n| --- | :---: |\n| x | y |\n| z | w |", PlainTableKind.Markdown, 3, 2)]
    [InlineData("first line\nsecond line", PlainTableKind.None, 0, 0)]
    [InlineData("1.\tapples\n2.\tpears", PlainTableKind.None, 0, 0)]
    [InlineData("a\tb\nc", PlainTableKind.None, 0, 0)]
    public void PlainPasteRoutesOnlyRealTablesToTheTableParser(string text, PlainTableKind kind, int rows, int columns)
    {
        Assert.Equal(kind, PlainPaste.Classify(text));
        if (kind == PlainTableKind.None) return;
        var table = TableDraft.Parse(text);
        Assert.Equal((rows, columns), (table.RowCount, table.ColumnCount));
        // The last cell holds the last row's last column.
        Assert.Equal(kind == PlainTableKind.Tab ? "d" : "w", table[table.CellCount - 1]);
    }

    [Fact]
    public void AnchorGivesTheExpectedDocumentAndCaretForAUnit()
    {
        var text = TextPreparer.Prepare("ab\r😀");
        // The caret starts at 3, after "Hi " and before the final \r.
        var start = DocumentAnchor.Initial("Hi \r", 3);
        Assert.Equal("Hi \r", start.ExpectedDocument(text, 0));
        Assert.Equal("Hi ab\r", start.ExpectedDocument(text, 2));
        Assert.Equal("Hi abx\r", start.ExpectedDocument(text, 2, extra: "x"));
        // 8 = 3 + "ab\r" (3) + the emoji (2 UTF-16 chars).
        Assert.Equal(8, start.CursorOffset(text, 4));

        // Re-anchored after unit 2: Before already holds "ab", so offsets count from there.
        var later = new DocumentAnchor("Hi ab", "\r", baseUnit: 2, regionStart: 3);
        Assert.Equal("Hi ab\r😀\r", later.ExpectedDocument(text, 4));
        // 5 = 3 + "ab". After unit 4 it is 5 + "\r" + 2 = 8.
        Assert.Equal(5, later.CursorOffset(text, 2));
        Assert.Equal(8, later.CursorOffset(text, 4));
        // The range runs from regionStart to the caret.
        Assert.Equal((3, 8), later.InsertionRange(text, 4));
    }
}
