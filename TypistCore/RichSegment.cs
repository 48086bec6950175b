/*
 * Locates a paragraph's content; a negative Row marks one outside any table.
 */
namespace TypistCore;

public sealed record RichSegment(int Block, int Row, int Column, int Paragraph, RichParagraph Content)
{
	public bool InTable => Row >= 0;
}
