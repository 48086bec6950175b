namespace TypistCore;

/// <summary>按 UTF-16 偏移截取与计数的字符串辅助方法。</summary>
public static class StringUtf16Extensions
{
    /// <summary>取 [start, end) 这段 UTF-16 单元；越界的坐标先收进字符串范围内。</summary>
    public static string Utf16Slice(this string s, int start, int end)
    {
        start = Math.Clamp(start, 0, s.Length);
        // Clamping end to at least start makes a reversed range return an empty string instead of
        // throwing.
        end = Math.Clamp(end, start, s.Length);
        return s.Substring(start, end - start);
    }

    public static int Utf16Count(this string s) => s.Length;
}
