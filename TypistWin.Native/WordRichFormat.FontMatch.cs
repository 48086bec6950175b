/*
 * Compares a dynamic font object with an expected RichFont, reading each property through Read
 * with the optional check callback. It returns true only when the name, size, style, underline,
 * colour and all listed effects agree.
 */
using System;
using TypistCore;

namespace TypistWin.Native;

public static partial class WordRichFormat
{

    private static bool MatchesFontProperties(object fontObj, RichFont expected, bool inactiveEastAsian, Action? check = null)
    {
        dynamic f = fontObj;
        bool matches = true;
        // When font names are advisory, the name comparison is skipped and matches stays true.
        if (!expected.FontNamesAreAdvisory)
        {
             string name = Read(check,
                                () => (string)f.Name);
             // A blank Name falls back to NameAscii.
             if (string.IsNullOrWhiteSpace(name)) name = Read(check, () => (string)f.NameAscii);
             // The East Asian name is compared only when inactiveEastAsian is false.
             matches = name == expected.Name
                      && (inactiveEastAsian || Read(check, () => (string)f.NameFarEast) == expected.EastAsianName);
        }
        // Size may differ by less than 0.05, so 12.04 against 12 matches. Bold and Italic are
        // expected as -1 for true and 0 for false.
        if (matches && Math.Abs(Read(check, () => (double)f.Size) - expected.Size) < 0.05
                && Read(check, () => (int)f.Bold) == (expected.Bold ? -1 : 0)
                && Read(check, () => (int)f.Italic) == (expected.Italic ? -1 : 0)
                && Read(check, () => (int)f.Underline) == expected.Underline
                && Read(check, () => (int)f.Color) == expected.Color)
        {
            if (expected.Underline != 0)
            {
                int underlineColor = Read(check, () => (int)f.UnderlineColor);
                // An underline colour passes only if it is AutomaticColor or equals the expected
                // text colour.
                if (underlineColor != AutomaticColor && underlineColor != expected.Color) return false;
            }
            // Every listed effect must be off, spacing and position must be within 0.01 of zero,
            // and scaling must be exactly 100.
            if (Read(check, () => (int)f.StrikeThrough) == 0
                && Read(check, () => (int)f.DoubleStrikeThrough) == 0
                && Read(check, () => (int)f.Superscript) == 0
                && Read(check, () => (int)f.Subscript) == 0
                && Read(check, () => (int)f.Hidden) == 0
                && Read(check, () => (int)f.AllCaps) == 0
                && Read(check, () => (int)f.SmallCaps) == 0
                && Read(check, () => (int)f.Outline) == 0
                && Read(check, () => (int)f.Shadow) == 0
                && Math.Abs(Read(check, () => (double)f.Spacing)) < 0.01 && Math.Abs(Read(check, () => (double)f.Position)) < 0.01)
                return Read(check, () => (int)f.Scaling) == 100;
        }
        // Reached whenever any earlier comparison fails.
        return false;
    }
}
