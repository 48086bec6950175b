using System;
using TypistCore.Documents;

namespace TypistWin.Native;

public static partial class WordRichFormat
{
    static WdFontInfo ReadFont(dynamic f, bool fontNamesAreAdvisory, Action check)
    {
        Func<Func<string>, string> readFontName = read =>
        {
            if (!fontNamesAreAdvisory)
                return Read<string>(check, read);
            return ReadOptionalFontName(read, check);
        };

        return new WdFontInfo
        {
            DoubleStrikeThrough = Read(check, () => (int)f.DoubleStrikeThrough),
            Superscript = Read(check, () => (int)f.Superscript),
            Subscript = Read(check, () => (int)f.Subscript),
            Hidden = Read(check, () => (int)f.Hidden),
            AllCaps = Read(check, () => (int)f.AllCaps),
            SmallCaps = Read(check, () => (int)f.SmallCaps),
            Outline = Read(check, () => (int)f.Outline),
            Shadow = Read(check, () => (int)f.Shadow),
            Spacing = Read(check, () => (double)f.Spacing),
            Position = Read(check, () => (double)f.Position),
            Scaling = Read(check, () => (int)f.Scaling),
            Bold = Read(check, () => (int)f.Bold),
            Italic = Read(check, () => (int)f.Italic),
            Underline = Read(check, () => (int)f.Underline),
            Name = readFontName(() => (string)f.Name),
            NameAscii = readFontName(() => (string)f.NameAscii),
            NameFarEast = readFontName(() => (string)f.NameFarEast),
        };
    }
}
