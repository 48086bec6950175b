namespace TypistCore;

/// <summary>按最小编辑（Myers）比对两段文字，再把差异归类为插入/删除。
/// 两边的公共前后缀会先被剥掉，只对中间一段做比对。</summary>
public static class ContentComparator
{
    public static ComparisonReport Compare(string expected, string actual, (int Start, int End)? insertion = null, int maxHunks = 50)
    {
        var e = expected.ToCharArray();
        var a = actual.ToCharArray();
        // Identical input returns an empty report without running the diff.
        if (e.AsSpan().SequenceEqual(a))
        {
            return new ComparisonReport { ExpectedLength = e.Length, ActualLength = a.Length, Hunks = [], Truncated = false };
        }

        // 两边都剥掉公共前后缀，只对中间一段跑 Myers
        var prefix = 0;
        // Example: "hello world" against "hello World" gives prefix 6 and suffix 4, leaving "w"
        // against "W" as the middle.
        while (prefix < e.Length && prefix < a.Length && e[prefix] == a[prefix]) { prefix++; }
        var suffix = 0;
        // The suffix is bounded by what remains after the prefix on each side, so the prefix and
        // suffix never overlap.
        while (suffix < e.Length - prefix && suffix < a.Length - prefix
            && e[e.Length - 1 - suffix] == a[a.Length - 1 - suffix]) { suffix++; }
        // 不要把一个代理对从中间劈开：
        while (prefix > 0 && prefix < e.Length && char.IsLowSurrogate(e[Math.Min(prefix, e.Length - 1)])) { prefix--; }
        while (suffix > 0 && char.IsLowSurrogate(e[e.Length - suffix])) { suffix--; }
        var expMiddle = e[prefix..(e.Length - suffix)];
        var actMiddle = a[prefix..(a.Length - suffix)];

        var truncated = false;
        // 内存/算力闸门：差量足够大时退化为整段替换，绝不对数万字长文做二次方路径表
        List<(int Off1, int Len1, int Off2, int Len2)> offsets;
        // Middles over 40,000 code units combined, or with more than 400 edits, become one
        // whole-span replacement, and the report is marked truncated.
        if (expMiddle.Length + actMiddle.Length <= 40_000)
        {
            var raw = Myers(expMiddle, actMiddle, 400);
            if (raw is not null)
            {
                // Myers sees only the middle, so its offsets are shifted by prefix back into
                // full-text positions.
                offsets = [.. raw.Select(o => (o.Off1 + prefix, o.Len1, o.Off2 + prefix, o.Len2))];
            }
            else
            {
                offsets = [(prefix, expMiddle.Length, prefix, actMiddle.Length)];
                truncated = true;
            }
        }
        else
        {
            offsets = [(prefix, expMiddle.Length, prefix, actMiddle.Length)];
            truncated = true;
        }

        // 同时含引号替换与大小写变化的等长替换，拆成相邻的小 hunk 分别判定
        offsets = [.. offsets.SelectMany(h => SplitQuoteAndCase(e, a, h))];

        // Only the first maxHunks hunks are kept, and Truncated is set.
        if (offsets.Count > maxHunks)
        {
            offsets = [.. offsets.Take(maxHunks)];
            truncated = true;
        }

        var hunks = offsets
            .Select(t =>
            {
                var (expOff, expLen, actOff, actLen) = t;
                var expectedText = new string(e, expOff, expLen);
                var actualText = new string(a, actOff, actLen);
                // 差异是否从段落开头开始（文首或紧跟 \r）
                var atParagraphStart = expOff == 0 || e[expOff - 1] == '\r';
                var kind = Classify(expectedText, actualText, atParagraphStart);
                var outside = false;
                if (insertion is { } range)
                {
                    var (iStart, iEnd) = range;
                    var lo = expOff;
                    var hi = expOff + expLen;
                    // The insertion range is in expected positions. A pure insertion counts as
                    // inside when it lands anywhere in [Start, End], ends included. A deletion or
                    // replacement counts as inside only when it lies wholly within [Start, End).
                    // Example: with range (10, 15), a hunk at 12 of length 5 ends at 17, so it is
                    // outside.
                    outside = expLen == 0 ? lo < iStart || lo > iEnd : (hi <= iStart || lo >= iEnd);
                    if (!outside && expLen > 0) { outside = lo < iStart || hi > iEnd; }
                }
                return new DifferenceHunk
                {
                    ExpectedStart = expOff,
                    ExpectedLength = expLen,
                    ActualStart = actOff,
                    ActualLength = actLen,
                    Kind = kind,
                    OutsideInsertion = outside,
                };
            })
            .ToList();

        return new ComparisonReport
        {
            ExpectedLength = e.Length,
            ActualLength = a.Length,
            Hunks = hunks,
            Truncated = truncated,
        };
    }

    /// <summary>把每个 supplementary-plane 字符（代理对）换成两个占位码元 '1' '2'，
    /// UTF-16 码元数量与原串一致。</summary>
    public static string LossyAstral(string s)
    {
        var sb = new System.Text.StringBuilder(s.Length);
        for (var i = 0; i < s.Length; i++)
        {
            // A lone surrogate is copied unchanged. Only a well-formed pair becomes '1' '2', so
            // the length is kept.
            if (char.IsHighSurrogate(s[i]) && i + 1 < s.Length && char.IsLowSurrogate(s[i + 1]))
            {
                sb.Append('1'); sb.Append('2'); // 占位两个码元
                i++;
            }
            else
            {
                sb.Append(s[i]);
            }
        }
        return sb.ToString();
    }

    // ---------------------------
    // 替换点判定

    /// <summary>两段等长文字是否一致：表情类字符（supplementary-plane 字符或类表情的 BMP 字符）所在位置
    /// 允许读出的是占位码元 '1' / '2'，其余位置必须逐码元相同。</summary>
    public static bool ScriptPlaceholderMatch(string expected, string actual)
    {
        var e = expected.ToCharArray();
        var a = actual.ToCharArray();
        if (e.Length != a.Length) { return false; }
        if (e.AsSpan().SequenceEqual(a)) { return true; }
        var isPh = new bool[e.Length];
        for (var i = 0; i < e.Length;)
        {
            // A lone high surrogate counts as one unit. Its value is in none of the emoji-like
            // ranges, so it must match exactly.
            var len = char.IsHighSurrogate(e[i]) && i + 1 < e.Length && char.IsLowSurrogate(e[i + 1]) ? 2 : 1;
            var cp = len == 2 ? char.ConvertToUtf32(e[i], e[i + 1]) : e[i];
            var ph = cp > 0xFFFF || (cp > 127 && IsEmojiLikeBmp(cp));
            for (var k = 0; k < len && i + k < isPh.Length; k++) { isPh[i + k] = ph; }
            i += len;
        }
        // Example: "a😀" against "a12" matches. "a" against "1" does not, because plain letters are
        // never placeholders.
        for (var i = 0; i < e.Length; i++)
        {
            if (e[i] == a[i]) { continue; }
            if (!isPh[i]) { return false; }
            // 高代理（或单个 BMP 字符）处应为 '1'，低代理处应为 '2'
            if (char.IsHighSurrogate(e[i]) || !char.IsLowSurrogate(e[i]))
            {
                if (a[i] != '1') { return false; }
                continue;
            }
            if (a[i] != '2') { return false; }
        }
        return true;
    }

    internal static bool IsEmojiLikeBmp(int c)
        => c is 0x203C or 0x2049 or 0x2122 or 0x2139 or 0x24C2 or 0x2B50 or 0x2B55 or 0x3030 or 0x303D or 0x3297 or 0x3299
            || c is (>= 0x2194 and <= 0x21AA) or (>= 0x231A and <= 0x231B)
            || c is 0x2328 or 0x23CF
            || c is (>= 0x23E9 and <= 0x23FA) or (>= 0x25AA and <= 0x25FE)
            or (>= 0x2600 and <= 0x27BF) or (>= 0x2934 and <= 0x2935) or (>= 0x2B05 and <= 0x2B07) or (>= 0x2B1B and <= 0x2B1C);

    /// <summary>等长替换里若每处差异不是直引号→弯引号就是 ASCII 大小写变化，且两类都出现，
    /// 就按类别拆成相邻的小 hunk；否则原样返回。</summary>
    internal static IEnumerable<(int Off1, int Len1, int Off2, int Len2)> SplitQuoteAndCase(
        char[] e, char[] a, (int Off1, int Len1, int Off2, int Len2) h)
    {
        var (expOff, expLen, actOff, actLen) = h;
        // Only equal-length replacements of two or more units can mix both kinds.
        if (expLen != actLen || expLen <= 1) { return [h]; }
        var types = new DifferenceKind?[expLen];
        for (var k = 0; k < expLen; k++)
        {
            var c1 = e[expOff + k]; var c2 = a[actOff + k];
            if (c1 == c2) { continue; }
            if (c1 == '"' && c2 is '“' or '”' || c1 == '\'' && c2 is '‘' or '’') { types[k] = DifferenceKind.SmartQuotes; }
            else if (c1 < 128 && c2 < 128 && (c1 | 0x20) == (c2 | 0x20) && (c1 | 0x20) is >= 'a' and <= 'z') { types[k] = DifferenceKind.Capitalization; }
            else { return [h]; } // 其他差异：当作一个整体
        }
        if (!types.Contains(DifferenceKind.SmartQuotes) || !types.Contains(DifferenceKind.Capitalization)) { return [h]; }
        var outs = new List<(int, int, int, int)>();
        // Consecutive positions of the same kind form one hunk. Unchanged positions end a run and
        // are not emitted.
        var s = 0;
        while (s < expLen)
        {
            if (types[s] is not { } c) { s++; continue; }
            var t = s + 1;
            while (t < expLen && types[t] == c) { t++; }
            outs.Add((expOff + s, t - s, actOff + s, t - s));
            s = t;
        }
        return outs;
    }

    internal static DifferenceKind Classify(string expected, string actual, bool atParagraphStart)
    {
        // Order matters here: quote checks run before capitalisation, and the list-marker check
        // runs before Missing, so the more specific kind wins.
        if (QuoteMap.TryGetValue(expected, out var curly) && curly.Contains(actual)) { return DifferenceKind.SmartQuotes; }
        // Covers multi-unit spans where every differing unit is a straight-to-curly quote, e.g.
        // "\"a\"" against "“a”".
        if (expected.Length > 0 && expected.Length == actual.Length
            && expected.Zip(actual).All(p => p.First == p.Second || (QuoteMap.TryGetValue(p.First.ToString(), out var c2) && c2.Contains(p.Second.ToString()))))
        {
            // 逐字符比对：所有不同之处都是直引号换成了弯引号
            return DifferenceKind.SmartQuotes;
        }
        if ((expected == "--" || expected == "-") && (actual == "—" || actual == "–")) { return DifferenceKind.Dash; }
        if (expected == "..." && actual == "…") { return DifferenceKind.Ellipsis; }
        if (Symbols.TryGetValue(expected, out var sym) && sym == actual) { return DifferenceKind.Symbol; }
        if (Fractions.TryGetValue(expected, out var frac) && frac == actual) { return DifferenceKind.Fraction; }
        // Only letter case differs. This is reached only after the quote, dash, symbol and
        // fraction checks have failed.
        if (expected.Length > 0 && string.Equals(expected, actual, StringComparison.OrdinalIgnoreCase)) { return DifferenceKind.Capitalization; }
        // 段首的列表标记被改成了自动列表：
        if (actual.Length == 0 && atParagraphStart && IsListMarker(expected)) { return DifferenceKind.ListAutoFormat; }
        if (actual.Length == 0) { return DifferenceKind.Missing; }
        if (expected.Length == 0) { return DifferenceKind.Extra; }
        return DifferenceKind.Replaced;
    }

    internal static bool IsListMarker(string s)
    {
        // Surrounding whitespace is ignored. Accepts "-", "*", "•" and ">", or letters or digits
        // followed by ')', '.' or '、', such as "1." or "a)". A bare ")" is rejected.
        var t = s.Trim();
        if (t is "-" or "*" or "•" or ">") { return true; }
        if (t.Length == 0) { return false; }
        var num = t[..^1];
        return num.Length > 0 && num.All(c => char.IsDigit(c) || char.IsLetter(c)) && t[^1] is ')' or '.' or '、';
    }

    // ---------------------------
    // Myers（最小编辑）

    /// <returns>连续的 (旧串偏移, 旧串长, 新串偏移, 新串长)；超出上限时返回 null。</returns>
    internal static List<(int Off1, int Len1, int Off2, int Len2)>? Myers(char[] a, char[] b, int maxD)
    {
        var n = a.Length;
        var m = b.Length;
        if (n == 0 && m == 0) { return []; }
        if (n == 0 || m == 0) { return [(0, n, 0, m)]; }

        // The search stops after maxD edits, and null means the texts differ by more than that.
        var max = Math.Min(n + m, maxD);
        var off = max + 1;
        // v is indexed by diagonal k plus off, so k ± 1 for any k in [-max, max] stays inside the
        // array.
        var v = new int[(2 * max) + 3];
        var trace = new List<int[]>();
        var dFinal = -1;

        for (var d = 0; d <= max; d++)
        {
            // The snapshot is taken before round d, so trace[d] holds the furthest points after d
            // − 1 edits, which is what backtracking reads.
            trace.Add((int[])v.Clone());
            var done = false;
            for (var k = -d; k <= d; k += 2)
            {
                int x;
                if (k == -d || (k != d && v[k - 1 + off] < v[k + 1 + off])) { x = v[k + 1 + off]; }
                else { x = v[k - 1 + off] + 1; }
                var y = x - k;
                while (x < n && y < m && a[x] == b[y]) { x++; y++; }
                v[k + off] = x;
                if (x >= n && y >= m)
                {
                    dFinal = d;
                    done = true;
                    break;
                }
            }
            if (done) { break; }
        }

        if (dFinal < 0)
        {
            return null; //  编辑距离超出上限 → 被截断的替换
        }

        // 路径回溯
        var ops = new List<int>(); //  0=匹配 1=被删 2=插入
        var x0 = n;
        var y0 = m;
        // Walks back from the end of both texts. Each round emits the trailing matches and then
        // one insertion or deletion.
        for (var d = dFinal; d > 0; d--)
        {
            var v0 = trace[d];
            var k = x0 - y0;
            int kPrev;
            if (k == -d || (k != d && v0[k - 1 + off] < v0[k + 1 + off])) { kPrev = k + 1; }
            else { kPrev = k - 1; }
            var xPrev = v0[kPrev + off];
            var yPrev = xPrev - kPrev;
            while (x0 > xPrev && y0 > yPrev) { ops.Add(0); x0--; y0--; }
            if (x0 == xPrev) { ops.Add(2); y0--; }
            else { ops.Add(1); x0--; }
        }
        while (x0 > 0 && y0 > 0) { ops.Add(0); x0--; y0--; }
        ops.Reverse();

        var offsets = new List<(int, int, int, int)>();
        var ex = 0;
        var ay = 0;
        var i = 0;
        // Adjacent non-match ops are grouped into one hunk. Example: "abc" against "abd" yields
        // the single hunk (2, 1, 2, 1).
        while (i < ops.Count)
        {
            if (ops[i] == 0) { ex++; ay++; i++; continue; }
            var sEx = ex;
            var sAy = ay;
            var lenA = 0;
            var lenB = 0;
            while (i < ops.Count && ops[i] != 0)
            {
                if (ops[i] == 1) { lenA++; ex++; }
                else { lenB++; ay++; }
                i++;
            }
            offsets.Add((sEx, lenA, sAy, lenB));
        }
        return offsets;
    }

    private static readonly Dictionary<string, string[]> QuoteMap = new()
    {
        ["\""] = ["“", "”"],
        ["'"] = ["‘", "’"],
    };

    private static readonly Dictionary<string, string> Symbols = new()
    {
        ["(c)"] = "©",
        ["(C)"] = "©",
        ["(r)"] = "®",
        ["(R)"] = "®",
        ["(tm)"] = "™",
        ["(TM)"] = "™",
        ["->"] = "→",
        ["<-"] = "←",
        ["=>"] = "⇒",
        ["-->"] = "→",
        ["<--"] = "←",
        [":)"] = "☺",
    };

    private static readonly Dictionary<string, string> Fractions = new()
    {
        ["1/2"] = "½",
        ["1/4"] = "¼",
        ["3/4"] = "¾",
    };
}
