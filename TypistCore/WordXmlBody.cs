/*
 * Splits a WordprocessingML body into its top-level paragraph, table and section-property
 * elements, and rejects anything else with a FormatException.
 */
using System.Xml.Linq;
using static TypistCore.Loc;

namespace TypistCore;

/// <summary>把 Word XML 正文拆成顶层块（段落、表格、节属性）；遇到不支持的结构就报错。</summary>
public static class WordXmlBody
{
    public static IReadOnlyList<XElement> Blocks(XElement body)
    {
        System.FormatException Unsupported() => new(T("正文包含暂不支持的结构，请先转换为普通段落和矩形表格。"));

        if (body.Name != W + "body") throw Unsupported();
        // Bookmark starts and ends anywhere in the body must be empty; top-level ones are then
        // skipped, so a body of p, bookmarkStart, tbl yields two blocks.
        foreach (var boundary in body.Descendants().Where(IsBookmarkBoundary))
        {
            if (boundary.HasElements || boundary.Value.Length != 0) throw Unsupported();
        }
        var blocks = new List<XElement>();
        foreach (var child in body.Elements())
        {
            if (IsBookmarkBoundary(child)) continue;
            string name = child.Name.LocalName;
            if (name is not ("p" or "tbl" or "sectPr") || child.Name.Namespace != W) throw Unsupported();
            blocks.Add(child);
        }
        return blocks;
    }

    private static bool IsBookmarkBoundary(XElement element)
        => element.Name == W + "bookmarkStart" || element.Name == W + "bookmarkEnd";
    private static readonly XNamespace W = "http://schemas.openxmlformats.org/wordprocessingml/2006/main";
}
