/*
 * Rejects clipboard content before rich-text processing. There must be some rich content, the
 * total size is capped, RTF is required, and the RTF must begin with the rtf header and contain
 * none of the listed control words. Each failure becomes a FormatException carrying a localized
 * message.
 */
using System;
using System.Text.RegularExpressions;

namespace TypistCore;

public static class RichClipboardPreflight
{
    public static void Validate(string? rtf, string? html)
    {
        if (string.IsNullOrWhiteSpace(rtf) && string.IsNullOrWhiteSpace(html))
            throw new FormatException(Loc.T("剪贴板没有富文本。"));
        // Counts the characters of both strings together, and a null string counts as zero.
        if ((rtf?.Length ?? 0) + (html?.Length ?? 0) > 12_000_000)
            throw new FormatException(Loc.T("剪贴板内容太大，请分段复制。"));
        // An HTML-only clipboard cannot preserve formatting safely.
        if (string.IsNullOrWhiteSpace(rtf))
            throw new FormatException(Loc.T("这次剪贴板只有 HTML，无法安全保留格式。请从 Word 重新复制，确保带有 RTF 格式。"));
        try
        {
            // The lookahead stops matches inside longer words, so \field matches but \fieldx does
            // not; case is ignored.
            const string Forbidden = @"\\(?:object|objdata|pict|shp|shppict|nonshppict|field|mmath|footnote|annotation|revised|deleted|filetbl|fontemb|fontfile|datafield|htmltag)(?![A-Za-z])";
            if (rtf != null &&
                (!rtf.TrimStart().StartsWith("{\\rtf", StringComparison.Ordinal) ||
                 Regex.IsMatch(rtf, Forbidden, RegexOptions.IgnoreCase, TimeSpan.FromSeconds(1))))
                throw new FormatException(Loc.T("暂不支持图片、公式、对象、域、脚注、批注或修订，请先移除后重新复制。"));
        }
        catch (RegexMatchTimeoutException)
        {
            // A scan longer than one second is reported as overly complex content instead of
            // letting the timeout escape.
            throw new FormatException(Loc.T("剪贴板格式过于复杂，请重新复制较小的内容。"));
        }
    }
}
