/*
 * Models document content as blocks, each either one paragraph or a table.
 */
namespace TypistCore;

public abstract record RichBlock;

public sealed record RichParagraphBlock(RichParagraph Paragraph) : RichBlock;

/// <summary>
/// Each row is its own list of cells.
/// </summary>
public sealed record RichTableBlock(
	System.Collections.Generic.IReadOnlyList<System.Collections.Generic.IReadOnlyList<RichCell>> Rows,
	int Alignment,
	double LeftIndent,
	double TopPadding,
	double BottomPadding,
	double LeftPadding,
	double RightPadding) : RichBlock;
