/*
 * Holds the result of text preparation: an ordered unit list, a table of unit start offsets that
 * ends with the total length, and counts. It can rebuild the text for a range of units and map an
 * offset back to a unit index. Expected preparation failures surface as PreparationException,
 * which carries a kind the caller can branch on.
 */
namespace TypistCore;

/// <summary>准备阶段的可预期失败；界面直接显示说明。</summary>
public sealed class PreparationException : System.Exception
{
    public PreparationException(PreparationErrorKind kind, string description)
        : base(description)
    {
        Kind = kind;
    }

    public PreparationErrorKind Kind { get; }
}

/// <summary>文章统计：文字单位里的字数、段落数、全部单位数。</summary>
public sealed record TextStats(int Graphemes, int Paragraphs, int Units);

/// <summary>
/// 准备好的文字：文字单位的顺序表，外加每个文字单位起点的文字坐标表；
/// 由文字坐标找文字单位序号用二分查找。
/// </summary>
public sealed class PreparedText
{
    public IReadOnlyList<TypeUnit> Units { get; }

    /// <summary>Offsets[k] = 第 k 个文字单位起点的文字坐标；最后一项 = 全文坐标长度。</summary>
    public IReadOnlyList<int> Offsets { get; }

    public TextStats Stats { get; }

    public int Count => Units.Count;

    internal PreparedText(IReadOnlyList<TypeUnit> units, IReadOnlyList<int> offsets, TextStats stats)
    {
        Units = units; Offsets = offsets; Stats = stats;
    }

    /// <summary>第 [start, end) 个文字单位的文字，还原成这段的单词字符串。</summary>
    public string WordString(int start, int end)
    {
        var sb = new System.Text.StringBuilder();
        // Units are appended in order, so WordString(0, Count) gives back the whole prepared text.
        for (int k = start; k < end; k++) sb.Append(Units[k].WordText);
        return sb.ToString();
    }

    public string FullWordString => WordString(0, Count);

    /// <summary>把「某一处 Word 文字坐标」换算成「第几个文字单位」（坐标必须落在单位起点上，否则返回 null）。</summary>
    public int? UnitCount(int offset)
    {
        // Binary search over Offsets, which rises strictly as TextPreparer builds it, because
        // every unit adds at least one UTF-16 unit. With offsets [0, 1, 3], offset 3 returns 2
        // (the end of the text), and offset 2 returns null.
        int lo = 0, hi = Offsets.Count - 1;
        while (lo <= hi)
        {
            int mid = (lo + hi) / 2;
            if (Offsets[mid] == offset) return mid;
            if (Offsets[mid] < offset) lo = mid + 1; else hi = mid - 1;
        }
        return null;
    }
}
