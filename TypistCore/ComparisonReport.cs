using System.Text.RegularExpressions;

namespace TypistCore;

/// <summary>两段文字的比对结果（比较发生在 UTF-16 码元层面，与 Word 的内部表示一致）。</summary>
public sealed record ComparisonReport
{
    public required int ExpectedLength { get; init; }
    public required int ActualLength { get; init; }
    public required IReadOnlyList<DifferenceHunk> Hunks { get; init; }

    /// <summary>差异较多或比对规模超出上限，只给出前若干处（或整段替换）。</summary>
    public required bool Truncated { get; init; }

    /// <summary>由调用方确认两段文字等价时设置；没有差异处时，长度不同也视作一致。</summary>
    public bool CanonicallyEquivalent { get; init; }

    /// <summary>
    /// With no hunks but different lengths, the texts count as equal only when the caller has set
    /// CanonicallyEquivalent.
    /// </summary>
    public bool IsEqual => Hunks.Count == 0 && (ExpectedLength == ActualLength || CanonicallyEquivalent);

    /// <summary>插入区域之前或之后的既有内容发生了变化（说明不只是插入单一字符，提醒人工核对）。</summary>
    public bool OutsideContentChanged => Hunks.Any(h => h.OutsideInsertion);

    /// <summary>存在 Word/输入法自动改样式的嫌疑（符号、自动列表、引号替换等）。</summary>
    public bool LikelyAutocorrect => Hunks.Any(h =>
        h.Kind is DifferenceKind.SmartQuotes or DifferenceKind.Dash or DifferenceKind.Ellipsis
            or DifferenceKind.Symbol or DifferenceKind.Fraction or DifferenceKind.ListAutoFormat or DifferenceKind.Capitalization);

    public string Summary
    {
        get
        {
            if (IsEqual) { return "完全一致。"; }
            // Lengths are UTF-16 code units, so a character outside the BMP counts as two.
            // LocalizedSummary parses this exact sentence, so its wording must stay in step with
            // the pattern there.
            var parts = new List<string> { $"发现 {Hunks.Count} 处差异（预期 {ExpectedLength} / 实际 {ActualLength} 个 UTF-16 码元）" };
            if (OutsideContentChanged) { parts.Add("插入区域之外的既有内容也发生了变化"); }
            // Kinds are sorted by their description with ordinal comparison, so the same set of
            // kinds always yields the same text.
            var kinds = Hunks.Select(h => h.Kind).Distinct().OrderBy(k => k.Description(), StringComparer.Ordinal);
            if (Hunks.Count > 0) { parts.Add(string.Join("；", kinds.Select(k => k.Description()))); }
            if (Truncated) { parts.Add("差异较多，仅列出前若干处"); }
            return string.Join("。", parts) + "。";
        }
    }

    /// <summary>把 <see cref="Summary"/> 给出的中文摘要按当前界面语言重新拼出：
    /// 解析出差异数与两边长度，其余各段（插入区域之外的变化、差异类别、差异较多）逐段本地化；
    /// 无法识别的摘要原样返回。</summary>
    public static string LocalizedSummary(string canonical)
    {
        if (canonical == "完全一致。") { return Loc.T("完全一致。"); }
        // Only summaries that open with the exact sentence built by Summary are recognised.
        // Anything else is returned unchanged.
        var m = Regex.Match(canonical, @"^发现 (\d+) 处差异（预期 (\d+) / 实际 (\d+) 个 UTF-16 码元）");
        if (!m.Success) { return canonical; }
        var segs = new List<string>
        {
            Loc.F("发现 {0} 处差异（预期 {1} / 实际 {2} 个 UTF-16 码元）",
                int.Parse(m.Groups[1].Value), int.Parse(m.Groups[2].Value), int.Parse(m.Groups[3].Value)),
        };
        if (canonical.Contains("插入区域之外的既有内容也发生了变化")) { segs.Add(Loc.T("插入区域之外的既有内容也发生了变化")); }
        var present = Enum.GetValues<DifferenceKind>()
            .Where(k => canonical.Contains(k.Description()))
            .OrderBy(k => canonical.IndexOf(k.Description(), StringComparison.Ordinal));
        if (present.Any())
        {
            segs.Add(string.Join(Loc.T("summary.kindSeparator", "；"), present.Select(k => Loc.T(k.Description()))));
        }
        if (canonical.Contains("差异较多，仅列出前若干处")) { segs.Add(Loc.T("差异较多，仅列出前若干处")); }
        return string.Join(Loc.T("summary.sentenceSeparator", "。"), segs) + Loc.T("summary.sentenceEnd", "。");
    }
}
