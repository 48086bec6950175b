/*
 * Small accessor methods read single properties of Word font and range objects through late-bound
 * dynamic calls, so each read can be handed as a delegate to the shared Read helper together with
 * the context's check action. Each context keeps its COM objects and check in public fields that
 * the caller fills before any read.
 */
using TypistCore;

namespace TypistWin.Native;

public static partial class WordRichFormat
{
    /// <summary>Reads the formatting of a Word font object, with the inherited rich font as reference.</summary>
    private sealed partial class FontReadContext
    {
        internal int ReadBold()
            => (int)((dynamic)f).Bold;

        internal int ReadItalic()
            => (int)((dynamic)f).Italic;

        /// <summary>
        /// Picks the reading path by the inherited font: when its names are advisory the optional
        /// reader is used, otherwise the plain checked Read; that result and the fallback then go
        /// to NonEmptyOr.
        /// </summary>
        internal string ReadFontName(Func<string> read, string fallback)
            => NonEmptyOr(
                inherited.FontNamesAreAdvisory
                    ? ReadOptionalFontName(read, check)
                    : Read<string>(check, read),
                fallback);

        internal string ReadName()
            => (string)((dynamic)f).Name;

        internal string ReadNameFarEast()
            => (string)((dynamic)f).NameFarEast;

        internal double ReadSize()
            => (double)((dynamic)f).Size;

        internal int ReadUnderline()
            => (int)((dynamic)f).Underline;

        internal int ReadColor()
            => (int)((dynamic)f).Color;
    }

    /// <summary>Reads the text, positions and structure of a Word range and its paragraphs.</summary>
    private sealed partial class RangeReadContext
    {
        public Action check;
        /// <summary>
        /// Each dynamic field must be assigned before the methods that read it, since a member
        /// lookup on a null dynamic value throws at runtime.
        /// </summary>
        public dynamic range;
        public dynamic paragraphs;
        public dynamic textRange;
        public dynamic finalParagraphs;

        /// <summary>
        /// Binds this context's check, so callers pass only the read delegate.
        /// </summary>
        internal T Read<T>(Func<T> read)
            => WordRichFormat.Read<T>(check, read);

        internal int ReadRangeStoryType()
            => (int)range.StoryType;

        internal dynamic ReadRangeParagraphs()
            => range.Paragraphs;

        internal int ReadParagraphCount()
            => (int)paragraphs.Count;

        internal string ReadRangeText()
            => (string)range.Text;

        internal int ReadTextRangeStart()
            => (int)textRange.Start;

        internal int ReadTextRangeEnd()
            => (int)textRange.End;

        internal int ReadTextRangeStoryType()
            => (int)textRange.StoryType;

        internal string ReadTextRangeText()
            => (string)textRange.Text;

        internal string ReadRangeWordOpenXml()
            => (string)range.WordOpenXML;

        internal int ReadRangeStart()
            => (int)range.Start;

        internal int ReadRangeEnd()
            => (int)range.End;
    }
}

public static partial class WordRichFormat
{
    private sealed partial class FontReadContext
    {
        /// <summary>
        /// The late-bound Word font object that each font Read method casts to dynamic.
        /// </summary>
        public object f;
        public RichFont inherited;
        public Action check;
    }
}
