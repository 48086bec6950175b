/*
 * Holds one table cell: its paragraphs, width, shading, vertical alignment and borders.
 */
namespace TypistCore;

public sealed record RichCell(
	System.Collections.Generic.IReadOnlyList<RichParagraph> Paragraphs,
	double Width,
	int Shading,
	int VerticalAlignment,
	System.Collections.Generic.IReadOnlyList<RichBorder> Borders);
