/*
 * Translates interface text through a replaceable lookup function, falling back to the given text
 * when no lookup is set or it returns null, and formats with a settable culture.
 */
using System;
using System.Globalization;

namespace TypistCore;

/// <summary>
/// 界面文本本地化入口；未设置查找函数或查不到时退回原文。
/// </summary>
public static class Loc
{
    public static Func<string, string?>? Lookup { get; set; }

    public static CultureInfo Culture { get; set; } = CultureInfo.CurrentCulture;

    public static string T(string source) => Lookup?.Invoke(source) ?? source;

    public static string T(string key, string fallback) => Lookup?.Invoke(key) ?? fallback;

    public static string F(string source, params object[] args)
        => string.Format(Culture, T(source), args);

    // 仅标记待提取的文本，原样返回。
    public static string N(string source) => source;
}
