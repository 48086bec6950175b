namespace TypistWin.Native;

/// <summary>Word line styles that <see cref="TypistCore.RichBorder.Style"/> holds (wdLineStyle).</summary>
internal static class RichBorderStyle
{
    /// <summary>wdLineStyleNone: no line, so no width or colour.</summary>
    internal const int None = 0;
}
