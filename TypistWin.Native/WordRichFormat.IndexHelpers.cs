namespace TypistWin.Native;

public static partial class WordRichFormat
{
    /// <summary>A 1-based collection index as Word's late-bound Item takes it.</summary>
    internal static object IndexArgument(int index) => index;

    /// <summary>A table's range ends after its last end-of-row mark, so at a position past 0.</summary>
    internal static bool IsFinal(int end, Action check)
    {
        check();
        return end > 0;
    }
}
