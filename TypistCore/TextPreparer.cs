/*
 * Turns raw text into a PreparedText. Line breaks are first normalized to \r and \v, and then the
 * string is walked one text element at a time. Each element becomes one unit: a paragraph break, a
 * manual line break, a tab, or text whose keystrokes may be split into chunks. The running UTF-16
 * offset after each unit is recorded. A disallowed control character aborts preparation with a
 * PreparationException.
 */
using System.Globalization;
using System.Text;

namespace TypistCore;

/// <summary>
/// 文章引擎：把原文变成文字单位顺序表。
/// </summary>
public static class TextPreparer
{
    public static PreparedText Prepare(string raw)
    {
        var normalized = NormalizeLineBreaks(raw);
        var units = new List<TypeUnit>();
        var offsets = new List<int> { 0 };
        // paragraphs starts at 1 because text with no \r is still one paragraph; each \r adds one.
        int offset = 0, paragraphs = 1;
        var enumerator = StringInfo.GetTextElementEnumerator(normalized);
        while (enumerator.MoveNext())
        {
            var element = (string)enumerator.Current;
            var first = element[0];
            TypeUnit unit;
            // Only a single-character element is treated as a break or tab; any other element
            // falls through to the text path.
            if (element.Length == 1 && first == '\r')
            {
                unit = new TypeUnit { Kind = UnitKind.ParagraphBreak, WordText = "\r", Strokes = [KeyStroke.Return] };
                paragraphs++;
            }
            else if (element.Length == 1 && first == '\v')
            {
                unit = new TypeUnit { Kind = UnitKind.LineBreak, WordText = "\v", Strokes = [KeyStroke.ShiftReturnStroke] };
            }
            else if (element.Length == 1 && first == '\t')
            {
                unit = new TypeUnit { Kind = UnitKind.Tab, WordText = "\t", Strokes = [KeyStroke.TabStroke] };
            }
            else
            {
                // The first char of the element is tested; for example, U+0007 throws with
                // "U+0007" formatted into the message.
                if (IsDisallowedControl(first))
                {
                    throw new PreparationException(PreparationErrorKind.ControlCharacter,
                        Loc.F("文章里含有不支持的控制字符（U+{0:X4}），请先删除后再试。", (int)first));
                }
                unit = new TypeUnit { Kind = UnitKind.Text, WordText = element, Strokes = SplitIntoStrokes(element) };
            }
            units.Add(unit);
            offset += element.Length;
            offsets.Add(offset);
        }
        // Graphemes counts only Text units, while Units also counts breaks and tabs.
        var stats = new TextStats(units.Count(u => u.Kind == UnitKind.Text), paragraphs, units.Count);
        return new PreparedText(units, offsets, stats);
    }

    private static IReadOnlyList<KeyStroke> SplitIntoStrokes(string grapheme)
    {
        // An element of up to MaxUnicodeLength UTF-16 units is sent as one stroke; a longer one is
        // cut into chunks of that size.
        if (grapheme.Length <= TypeUnit.MaxUnicodeLength) return [KeyStroke.OfText(grapheme)];
        var strokes = new List<KeyStroke>();
        int index = 0;
        while (index < grapheme.Length)
        {
            int length = Math.Min(TypeUnit.MaxUnicodeLength, grapheme.Length - index);
            // A chunk is shortened by one when it would end on a high surrogate with more text
            // after it, so a surrogate pair never straddles two strokes. With 17 units and a high
            // surrogate at index 15, the chunks are 15 and 2.
            if (index + length < grapheme.Length && char.IsHighSurrogate(grapheme[index + length - 1]))
                length--;
            strokes.Add(KeyStroke.OfText(grapheme.Substring(index, length)));
            index += length;
        }
        return strokes;
    }

    private static bool IsDisallowedControl(char c)
    {
        if (c is '\t' or '\v' or '\r') return false;
        // C0 controls, DEL and C1 controls (0x80–0x9F) are refused, except tab, \v and \r, which
        // get their own units.
        return c <= 0x1F || c == 0x7F || (c >= 0x80 && c <= 0x9F);
    }

    /// <summary>把各种换行统一成文档里真实存在的两种：\r 与 \v（Word 写进文档时都是这两个字符）。</summary>
    private static string NormalizeLineBreaks(string raw)
    {
        // Example trace: "a\r\nb\nc" becomes "a\rb\rc", so Prepare then counts three paragraphs.
        var sb = new StringBuilder(raw.Length);
        for (int i = 0; i < raw.Length; i++)
        {
            char c = raw[i];
            if (c == '\r')
            {
                sb.Append('\r');
                if (i + 1 < raw.Length && raw[i + 1] == '\n') i++; // CRLF → 一个硬回车
            }
            else if (c == '\n' || c == '\u2029') sb.Append('\r'); // 段落分隔符（U+2029）→ 硬回车
            else if (c == '\u2028') sb.Append('\v');              // 行分隔符（U+2028）→ 手动换行符（\v）
            else sb.Append(c);
        }
        return sb.ToString();
    }
}
