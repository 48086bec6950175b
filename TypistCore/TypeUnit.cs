/*
 * Describes one prepared unit: its kind, its text as written into the document, and the keystrokes
 * that type it.
 */
namespace TypistCore;

public sealed record TypeUnit
{
    public required UnitKind Kind { get; init; }

    public required string WordText { get; init; }

    public required IReadOnlyList<KeyStroke> Strokes { get; init; }

    public bool IsAsciiLetter => Kind == UnitKind.Text && WordText.Length == 1 && WordText[0] is >= 'a' and <= 'z' or >= 'A' and <= 'Z';

    public bool IsTypoableHanzi => Kind == UnitKind.Text && WordText.Length == 1 && Homophones.HasAlternatives(WordText[0]);

    public const int MaxUnicodeLength = 16;
}
