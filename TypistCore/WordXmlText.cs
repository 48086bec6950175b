/*
 * Flattens WordprocessingML into plain text by reading only the direct children of w:r runs, in
 * document order. Text, tabs, breaks and hyphens map to characters; other run children contribute
 * nothing.
 */
using System.Xml.Linq;

namespace TypistCore;

/// <summary>Word XML 的文本读取:纯字符串解析,不依赖 Windows/COM。</summary>
public static class WordXmlText
{
    private static readonly XNamespace W = "http://schemas.openxmlformats.org/wordprocessingml/2006/main";

    public static string Read(XElement container)
    {
        return string.Concat(container.Descendants()
            .Where(e => e.Name.Namespace == W && e.Parent?.Name == W + "r")
            .Select(e => e.Name.LocalName switch
            {
                "t" => e.Value,
                "tab" => "\t",
                "br" or "cr" => "\v",
                "noBreakHyphen" => "\u2011",
                "softHyphen" => "\u00ad",
                _ => "",
            }));
    }
}
