/*
 * Two nested helpers read values from Word through late-bound dynamic objects. ParagraphProbe
 * reads a scratch document's content or one paragraph as Open XML through a ReadScope.
 * FormatCapture holds a document, paragraph ordinal, anchor and layout objects, and records each
 * value it reads as an invariant-culture string.
 */
using System;
using System.Collections.Generic;
using System.Globalization;

namespace TypistWin.Native;

internal static partial class WordRichCompatibilityPreflight
{
    sealed class ParagraphProbe
    {
        public dynamic scratch;
        public int ordinal;
        public ReadScope scope;

        internal string ReadContentXml()
        {
            return scope.Read<string>(() => (string)scratch.Content.WordOpenXML);
        }

        internal dynamic ParagraphRange()
        {
            // Inside an existing table, the whole of the paragraph's first table is used instead
            // of the paragraph alone; Word collections are 1-based, so Tables[1] is the first
            // table.
            if (!scope.context.InExistingTable)
            {
                return scope.Read<object>(() => scratch.Paragraphs[ordinal].Range);
            }

            return scope.Read<object>(() => scratch.Paragraphs[ordinal].Range.Tables[1].Range);
        }

        internal string ParagraphXml()
        {
            // Only the range lookup goes through the scope; reading WordOpenXML does not.
            return (string)ParagraphRange().WordOpenXML;
        }

        internal int ParagraphCount()
        {
            return (int)scratch.Paragraphs.Count;
        }
    }

    sealed partial class FormatCapture
    {
        public Action check;
        public List<string> values;
        public dynamic doc;
        public int ordinal;
        public dynamic anchor;
        public dynamic range;
        public dynamic section;
        public dynamic page;
        public dynamic columns;
        public int firstRow;
        public int firstColumn;

        internal T Read<T>(Func<T> read)
        {
            return WordRichFormat.Read<T>(check, read);
        }

        internal void Record<T>(Func<T> read)
        {
            // A null result adds "", so each call adds exactly one entry; 12.5 becomes "12.5"
            // under any locale.
            values.Add(Convert.ToString((object)Read(read), CultureInfo.InvariantCulture) ?? "");
        }

        internal dynamic CurrentParagraph()
        {
            return doc.Paragraphs[ordinal];
        }

        internal dynamic AnchorRange()
        {
            return anchor.Range;
        }

        internal dynamic DocumentStyles()
        {
            return doc.Styles;
        }
    }
}
