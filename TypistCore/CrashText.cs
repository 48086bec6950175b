using System.Text;
using System.Text.RegularExpressions;

namespace TypistCore;

/// <summary>把异常整理成可以写入诊断日志的文字：本软件自己抛的异常略去消息原文，
/// 其他来源的消息（文档路径等）先换掉用户名/电脑名/用户目录再写入。</summary>
public static class CrashText
{
    /// <summary>写入日志的异常消息最大长度。</summary>
    public const int MaxMessageLength = 300;

    public static string Describe(Exception e)
    {
        var type = e.GetType().FullName ?? e.GetType().Name;
        // Own exceptions may carry document text in their messages, so only the type name is
        // written.
        if (IsOwn(e))
        {
            return $"{type}（本软件自己的异常，消息可能含文章内容，已略去）";
        }
        var message = Sanitize(e.Message, MaxMessageLength);
        // An empty or all-whitespace message yields the type name alone.
        return message.Length == 0 ? type : $"{type}: {message}";
    }

    /// <summary>异常及其内层异常的完整链条（含调用栈），便于定位是哪一步、哪一行抛的错。</summary>
    public static string DescribeChain(Exception? e)
    {
        if (e is null) { return "（没有异常对象）"; }
        var sb = new StringBuilder();
        // Follows InnerException only, outermost first, and gives each exception its own stack
        // trace.
        for (var cur = e; cur is not null; cur = cur.InnerException)
        {
            sb.AppendLine(Describe(cur));
            if (!string.IsNullOrWhiteSpace(cur.StackTrace)) { sb.AppendLine(cur.StackTrace); }
            if (cur.InnerException is not null) { sb.AppendLine("---- 内层异常 ----"); }
        }
        return sb.ToString().TrimEnd();
    }

    /// <summary>本软件自己的异常（其消息可能原样拼入了文章内容），按类型名判定。</summary>
    public static bool IsOwn(Exception e)
    {
        var name = e.GetType().Name;
        foreach (var ownName in OwnExceptionNames)
        {
            // Matches the short type name exactly, so the namespace plays no part.
            if (name == ownName) { return true; }
        }
        return false;
    }

    /// <summary>把消息里的用户目录、用户名、电脑名以及 X:\Users\… 路径换成占位文字，
    /// 换行改为空格，超过长度上限时截断。</summary>
    public static string Sanitize(string? message, int maxLength = MaxMessageLength)
    {
        if (string.IsNullOrEmpty(message)) { return ""; }
        var text = message;
        foreach (var (raw, safe) in Replacements())
        {
            // Values under three characters are skipped, so a short user or machine name cannot
            // blank out ordinary words. The home directory is replaced first, because replacing
            // the user name first would break the full-path match.
            if (raw.Length >= 3) { text = text.Replace(raw, safe, StringComparison.OrdinalIgnoreCase); }
        }
        // Catches profile paths on any drive and for any user, including ones the exact
        // replacements missed.
        text = Regex.Replace(text, @"[A-Za-z]:\\Users\\[^""'<>|\r\n]*", @"C:\Users\<用户>", RegexOptions.IgnoreCase);
        text = text.Replace("\r", " ").Replace("\n", " ").Trim();
        // The result can be one character longer than maxLength because of the added ellipsis.
        return text.Length > maxLength ? text[..maxLength] + "…" : text;
    }

    private static IEnumerable<(string Raw, string Safe)> Replacements()
    {
        var home = SafeGet(() => Environment.GetFolderPath(Environment.SpecialFolder.UserProfile));
        if (home.Length > 0) { yield return (home, "<用户目录>"); }
        yield return (SafeGet(() => Environment.UserName), "<用户>");
        yield return (SafeGet(() => Environment.MachineName), "<电脑名>");
    }

    private static string SafeGet(Func<string> f)
    {
        try
        {
            // A lookup that throws gives an empty string, which the length check in Sanitize then
            // skips.
            return f() ?? "";
        }
        catch (Exception)
        {
            return "";
        }
    }

    private static readonly string[] OwnExceptionNames = [
        "PreparationException", "UpdateException", "LicenseException", "ServiceException", "ReadError",
    ];
}
