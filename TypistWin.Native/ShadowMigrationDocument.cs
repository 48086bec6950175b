using System.Text;

namespace TypistWin.Native;

// The result of WordRichImporter.ImportWithOffice: what it reads of a
// .docx through its own hidden Word, with the members it sets and reads.

public sealed class ShadowMigrationDocument
{
    /// <summary>
    /// All six collections are get-only and created empty, so callers fill them in place. A
    /// document from which nothing was read still has empty lists rather than nulls.
    /// </summary>
    public List<ListNumIdDto> ListNumIds { get; } = [];
    public List<ListAbstractDefDto> ListAbstractDefs { get; } = [];
    public List<(int absId, int levelIndex, string listType, int startValue)> AbstractStartValues { get; } = [];
    public List<BlockDto> Blocks { get; } = [];
    public List<NativePartDto> RawParts { get; } = [];
    public List<OutlineEntryDto> OutlineEntries { get; } = [];
    public bool IsSmartQuotes { get; set; }
}

public sealed class ListNumIdDto
{
    public int NumId { get; set; }
    public int AbstractNumId { get; set; }
    /// <summary>
    /// Settable, unlike the document's lists, but starts as an empty dictionary rather than null.
    /// </summary>
    public Dictionary<int, int> StartOverrides { get; set; } = [];
}

public sealed class ListAbstractDefDto
{
    public int AbstractNumId { get; set; }
    public int LevelIndex { get; set; }
    public string ListType { get; set; } = "";
    public int StartValue { get; set; }
}

public sealed class BlockDto
{
    public AnchorKind Kind { get; set; }
    public bool IsTableBlock { get; set; }
    public TableBlockDto? Table { get; set; }
    public string? FallbackTableXml { get; set; }
    public string? PreservationMarker { get; set; }
    public List<InlineSegmentDto> Segments { get; } = [];
    public ParagraphStyleDto? Style { get; set; }
}

public sealed class TableBlockDto
{
    public List<TableRowDto> Rows { get; } = [];
    public List<int> ColumnWidths { get; } = [];
}

public sealed class TableRowDto
{
    public string HorizontalAlignment { get; set; } = "";
    public double LeftIndent { get; set; }
    public double TopPadding { get; set; }
    public double BottomPadding { get; set; }
    public double LeftPadding { get; set; }
    public double RightPadding { get; set; }
    public List<TableCellDto> Cells { get; } = [];
}

public sealed class TableCellDto
{
    public List<BlockDto> Blocks { get; } = [];
}

public sealed class InlineSegmentDto
{
    public PartType PartType { get; set; }
    public InlineSegmentKind Kind { get; set; }
    public string Text { get; set; } = "";
    public bool IsBold { get; set; }
    public bool IsItalic { get; set; }
    public string Underline { get; set; } = "";
    public string ForegroundColorHex { get; set; } = "";
    public string HighlightHex { get; set; } = "";
    public string VerticalAlign { get; set; } = "";
    public bool UsesSmartQuotes { get; set; }
    public string LinkTarget { get; set; } = "";
    public string? HoverText { get; set; }
    public string ExpectedMimeType { get; set; } = "";
    public string MarkerTokenId { get; set; } = "";
    public int IslandWidth { get; set; }
    public int IslandHeight { get; set; }
}

public sealed class ParagraphStyleDto
{
    public string Alignment { get; set; } = "";
    public double Spacing { get; set; }
    public string ListType { get; set; } = "";
    public int ListStart { get; set; }
    public int ListIndentLevel { get; set; }
    public string FormatMode { get; set; } = "";
    public bool AllowsAutoNumbering { get; set; }
    public int ListAbstractNumId { get; set; }
    public double ListIndentMm { get; set; }
    public double ListContentIndentMm { get; set; }
    public string ListTrailingCharacter { get; set; } = "";
    public string ListMarkerFont { get; set; } = "";
    public string ListMarkerText { get; set; } = "";
    public string ListReinstalledFont { get; set; } = "";
    public bool NewPageBeforeBlock { get; set; }
}

public sealed class OutlineEntryDto
{
    public string DisplayText { get; set; } = "";
    public OutlineKind Kind { get; set; }
    public PartType PartType { get; set; }
    public string NormalizedLocation { get; set; } = "";
}

public sealed class NativePartDto
{
    public PackagePartType PartType { get; set; }
    public string TargetPath { get; set; } = "";
    public string RelationshipFileName { get; set; } = "";
    /// <summary>
    /// Starts as an empty array rather than null.
    /// </summary>
    public byte[] RawXml { get; set; } = [];
}

public enum AnchorKind { TopLevelBlock }

public enum PartType { Body, Table }

public enum PackagePartType { Header, Footer, Body }

public enum OutlineKind { Heading1 }

public enum InlineSegmentKind { TextRun, HyperlinkIsland, DiagnosticIsland, ImageIsland }

public static class BookmarkNormalizer
{
    /// <summary>
    /// A name Word accepts for a bookmark: letters, digits and underscores, beginning with a
    /// letter, at most 40 characters.
    /// </summary>
    public static string NormalizeAnchorName(string name, bool mainStory)
    {
        // Output has the same number of UTF-16 units as the input until the prefix and cut below.
        // For example "Intro 2.1" becomes "Intro_2_1".
        var result = new StringBuilder();
        // char.IsLetterOrDigit accepts non-ASCII letters, so "Résumé" is kept unchanged. Each half
        // of a surrogate pair fails the test, so one emoji becomes "__".
        foreach (char c in name)
            result.Append(char.IsLetterOrDigit(c) || c == '_' ? c : '_');
        // Empty input gives "a", "2nd" gives "a2nd" and "_x" gives "a_x". The prefix goes in
        // before the cut, so it counts toward the 40.
        if (result.Length == 0 || !char.IsLetter(result[0])) result.Insert(0, 'a');
        // Keeps at most the first 40 characters. A 45-character result loses its last 5; shorter
        // results are returned whole.
        return result.ToString(0, Math.Min(40, result.Length));
    }
}
