namespace TypistCore;

/// <summary>
/// Record equality covers every member, so fonts that differ only in FontNamesAreAdvisory compare
/// unequal.
/// </summary>
public sealed record RichFont(
    string Name, string EastAsianName, double Size,
    bool Bold, bool Italic, int Underline, int Color)
{
    // Portability is adapter-specific. A named-but-unverified Microsoft font
    // (for example Word's ordinary Calibri) must not be encoded as System.Drawing
    // Calibri on Linux, where the metric-compatible Carlito substitute is the
    // physically inspectable font. Windows keeps the exact reopenable leaf so a
    // valid but unprobed installed Calibri remains exact.
    public bool FontNamesAreAdvisory { get; init; }
};

// Adapter-neutral projection of the OOXML DOM. Rich formatting is visible here;
// only WordRichFormat translates the runs into Word's Range.Font properties.
public sealed record RichRun(string Text, RichFont Font)
{
    public RichAsciiFontEvidence? AsciiFontEvidence { get; init; }
}

public sealed record RichParagraphStyle(
    int Alignment, double SpaceBefore, double SpaceAfter,
    double LeftIndent, double RightIndent, double FirstLineIndent,
    int LineSpacingRule, double LineSpacing,
    bool KeepTogether, bool KeepWithNext, bool PageBreakBefore);

/// <summary>
/// Record equality compares the Runs list by reference, so two paragraphs whose identical runs sit
/// in separate lists are unequal.
/// </summary>
public sealed record RichParagraph(
    IReadOnlyList<RichRun> Runs, RichParagraphStyle Style, RichFont EmptyFont)
{
    /// <summary>
    /// Joins run texts in order with no separator; a paragraph with no runs yields an empty string.
    /// </summary>
    public string Text => string.Concat(Runs.Select(r => r.Text));

    // Exact Word character leaf to be used for the terminating mark when the
    // authored empty paragraph is committed. A non-empty value is the
    // validated leaf; inspection-lost paragraphs fall back to EmptyFont.
    public RichFont? TerminalFont { get; init; }

    // Boolean so the neutral model remains portable. The mutable adapter fills
    // this by replaying Word's read-only editing-language path.
    public bool TerminalFontUnproven { get; init; }

    // List paragraphs arrive with InsertBefore's non-editable marker/tab already
    // in place. They are not the author's paragraph style and must not be replaced.
    public bool HasFrozenListMarker { get; init; }
    public int FrozenListPrefixLength { get; init; }
}

public sealed record RichBorder(int Style, int Width, int Color);
