/*
 * Applies a RichFont to a Word font object through dynamic COM calls and resets every other
 * explicit styling attribute to a neutral value. Each property write goes through Mutate with the
 * same proceed and beforeMutation arguments, in a fixed order: names, size, weight and slant,
 * underline, color, then the resets. Whether the East Asian name is written depends on advisory
 * names, ASCII evidence for the source text, the target range and whether an empty paragraph is
 * being styled.
 */
using System;
using System.Runtime.InteropServices;
using TypistCore;

namespace TypistWin.Native;

/// <summary>
/// Reset-then-set of every explicit-styling attribute on a Word Font.
/// </summary>
public static partial class WordRichFormat
{
    public static void ApplyFont(
        dynamic obj,
        RichFont font,
        Func<bool>? proceed = null,
        RichAsciiFontEvidence? asciiEvidence = null,
        string? sourceText = null,
        bool emptyParagraph = false,
        object? targetRange = null,
        bool trimParagraphMark = false,
        Action? beforeMutation = null)
    {
        // All five conditions must hold; for example a null sourceText or targetRange leaves this
        // false, so NameFarEast is still written.
        bool verifiedSinglePlainAscii = !font.FontNamesAreAdvisory
            && sourceText is not null
            && asciiEvidence?.Matches(sourceText, font) == true
            && targetRange is not null
            && TargetHasKnownDefaultRouting(targetRange, trimParagraphMark);
        // True only for an empty paragraph whose source text is exactly the empty string, not
        // null.
        bool preserveHiddenEastAsianName = emptyParagraph && sourceText == "";
        dynamic item = obj;
        if (font.FontNamesAreAdvisory)
        {
            Mutate(proceed, () => {
                // With advisory names, a COMException from a rejected name is swallowed so the
                // remaining attributes still apply, and NameFarEast is never written.
                try { item.Name = font.Name; } catch (COMException) { }
            }, beforeMutation);
        }
        else
        {
            Mutate(proceed, () => { item.Name = font.Name; }, beforeMutation);
            if (!verifiedSinglePlainAscii && !preserveHiddenEastAsianName
                && !string.IsNullOrEmpty(font.EastAsianName))
                Mutate(proceed, () => { item.NameFarEast = font.EastAsianName; }, beforeMutation);
        }
        Mutate(proceed, () => { item.Size = font.Size; }, beforeMutation);
        // Word takes -1 for true and 0 for false here.
        Mutate(proceed, () => { item.Bold = font.Bold ? -1 : 0; }, beforeMutation);
        Mutate(proceed, () => { item.Italic = font.Italic ? -1 : 0; }, beforeMutation);
        Mutate(proceed, () => { item.Underline = font.Underline; }, beforeMutation);
        Mutate(proceed, () => { item.Color = font.Color; }, beforeMutation);
        // Underline color is set only when some underline style is applied.
        if (font.Underline != 0)
        {
            Mutate(proceed, () => { item.UnderlineColor = AutomaticColor; }, beforeMutation);
        }
        // These attributes are cleared whatever the RichFont holds, and Scaling goes back to 100.
        Mutate(proceed, () => { item.StrikeThrough = 0; }, beforeMutation);
        Mutate(proceed, () => { item.DoubleStrikeThrough = 0; }, beforeMutation);
        Mutate(proceed, () => { item.Superscript = 0; }, beforeMutation);
        Mutate(proceed, () => { item.Subscript = 0; }, beforeMutation);
        Mutate(proceed, () => { item.Hidden = 0; }, beforeMutation);
        Mutate(proceed, () => { item.AllCaps = 0; }, beforeMutation);
        Mutate(proceed, () => { item.SmallCaps = 0; }, beforeMutation);
        Mutate(proceed, () => { item.Outline = 0; }, beforeMutation);
        Mutate(proceed, () => { item.Shadow = 0; }, beforeMutation);
        Mutate(proceed, () => { item.Spacing = 0; }, beforeMutation);
        Mutate(proceed, () => { item.Position = 0; }, beforeMutation);
        Mutate(proceed, () => { item.Scaling = 100; }, beforeMutation);
    }
}
