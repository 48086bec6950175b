/*
 * Builds proof that a non-empty printable-ASCII run was rendered wholly in one font by comparing
 * each character's observed font triple with the run's font. Prove is the only way to create the
 * evidence. Matches later accepts only the same text with the same font name.
 */
using System;
using System.Linq;

namespace TypistCore;

/// <summary>Observed `w:rFonts` triple for one rendered run.</summary>
public sealed record RichAsciiGlyph(string Text, string Name, string NameAscii);

/// <summary>Immutable proof that this exact rendered ASCII run may borrow PostScript metrics.</summary>
public sealed class RichAsciiFontEvidence
{
    public string SourceText { get; }
    public string PrimaryName { get; }
    /// <summary>
    /// Private, so a run's evidence can exist only after Prove has checked every glyph.
    /// </summary>
    private RichAsciiFontEvidence(string text, string name) => (SourceText, PrimaryName) = (text, name);

    public bool Matches(string text, RichFont font) => text == SourceText && font.Name == PrimaryName && IsPrintableAscii(text);
    public static bool IsPrintableAscii(string text) => text.Length > 0 && text.All(c => c >= 0x20 && c <= 0x7E);

    public static RichAsciiFontEvidence? Prove(
        string text,
        RichFont font,
        bool knownDefaultRouting,
        Func<int, RichAsciiGlyph> read)
    {
        // Fails before reading any glyph if routing is unknown, the text is empty or leaves
        // 0x20–0x7E (a tab or 'é' rejects it), or the font name is blank.
        if (!knownDefaultRouting || !IsPrintableAscii(text) || string.IsNullOrWhiteSpace(font.Name))
            return null;
        for (var i = 0; i < text.Length; i++)
        {
            var g = read(i);
            // Position i must report exactly that character, with the font name in both name
            // fields; one mismatch anywhere discards the whole run.
            if (g.Text != text[i].ToString() || g.Name != font.Name || g.NameAscii != font.Name)
                return null;
        }
        return new RichAsciiFontEvidence(text, font.Name);
    }
}
