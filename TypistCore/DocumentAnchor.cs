using System.Diagnostics.CodeAnalysis;

namespace TypistCore;

/// <summary>
/// Fresh details needed to verify or position the document before a UI action.
/// Offsets are editable-story UTF-16 offsets in the preserved body/table stream
/// where noted; they exclude headers, footers, footnotes, and comments.
/// </summary>
public sealed record DocumentAnchor
{
    /// <summary>The editable document text immediately before the base region.</summary>
    public required string Before { get; init; }

    /// <summary>The editable document text immediately after the base region.</summary>
    public required string After { get; init; }

    /// <summary>Typing unit whose edit position the editor should be at (0-based). Completed 0..BaseUnit form the base region.</summary>
    public required int BaseUnit { get; init; }

    /// <summary>Logical editable offset where the base region begins; replacement ranges end at their cursor offset.</summary>
    public required int RegionStart { get; init; }

    /// <summary>
    /// For object initializers, where the compiler requires all four required members to be set.
    /// </summary>
    public DocumentAnchor()
    {
    }

    /// <summary>
    /// Lets this constructor be called without an initializer, since it assigns every required
    /// member itself.
    /// </summary>
    [SetsRequiredMembers]
    public DocumentAnchor(string before, string after, int baseUnit, int regionStart)
    {
        Before = before;
        After = after;
        BaseUnit = baseUnit;
        RegionStart = regionStart;
    }

    /// <summary>
    /// Before is content up to the insertion offset and After is the rest. Nothing is typed yet, so
    /// the base unit is 0 and the region starts at the insertion point.
    /// </summary>
    public static DocumentAnchor Initial(string content, int insertionOffset)
        => new(content.Utf16Slice(0, insertionOffset),
               content.Utf16Slice(insertionOffset, StringUtf16Extensions.Utf16Count(content)),
               baseUnit: 0, regionStart: insertionOffset);

    /// <summary>Current editable offset corresponding to prepared unit j.</summary>
    public int CursorOffset(PreparedText text, int j)
        => Before.Length + text.Offsets[j] - text.Offsets[BaseUnit];

    /// <summary>Exact editable document content expected for this anchor at prepared unit j.</summary>
    public string ExpectedDocument(PreparedText text, int j, string extra = "")
        => Before + text.WordString(BaseUnit, j) + extra + After;

    /// <summary>The region written by one insert action and checked in its result.</summary>
    public (int Start, int End) InsertionRange(PreparedText text, int j)
        => (RegionStart, CursorOffset(text, j));
}

/// <summary>A saved RESUME position and the typo state pending at that position.</summary>
public sealed record ResumeCandidate(int Units, string PendingTypo = "");
