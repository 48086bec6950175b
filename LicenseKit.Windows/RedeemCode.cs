using System.Globalization;
using System.Text;

namespace LicenseKit;

/// <summary>
/// Redeem codes look like PREFIX-XXXX-XXXX-XXXX-XXXX, sixteen characters of the Crockford base-32
/// alphabet after the product prefix. Input is forgiving about case, spaces, full-width characters
/// and the kind of dash; a valid code's Body is the canonical form sent to the server.
/// </summary>
public static class RedeemCode
{
    private const string Alphabet = "0123456789ABCDEFGHJKMNPQRSTVWXYZ";
    private const int Groups = 4, GroupLength = 4;

    public abstract record Parsed
    {
        private Parsed() { }
        public sealed record Valid(string Body) : Parsed;
        public sealed record Invalid(string Reason) : Parsed;
    }

    public static string Placeholder(string prefix) =>
        prefix + string.Concat(Enumerable.Repeat("-" + new string('X', GroupLength), Groups));

    public static Parsed Parse(string raw, string prefix)
    {
        var compact = new string((raw ?? "").Normalize(NormalizationForm.FormKC).ToUpperInvariant()
            .Where(c => !char.IsWhiteSpace(c) && char.GetUnicodeCategory(c) != UnicodeCategory.DashPunctuation)
            .ToArray());
        if (compact.Length == 0) return new Parsed.Invalid(LicenseLoc.T("请输入兑换码"));
        if (compact.Length != prefix.Length + Groups * GroupLength)
            return new Parsed.Invalid(LicenseLoc.F("兑换码长度不对，应为 {0}", Placeholder(prefix)));
        if (!compact.StartsWith(prefix, StringComparison.Ordinal))
            return new Parsed.Invalid(LicenseLoc.F("这不是本产品的兑换码（应以 {0}- 开头）", prefix));
        var body = compact[prefix.Length..];
        if (body.Any(c => !Alphabet.Contains(c)))
            return new Parsed.Invalid(LicenseLoc.T("兑换码里有无效的字符"));
        return new Parsed.Valid(prefix + "-" + string.Join('-', body.Chunk(GroupLength).Select(g => new string(g))));
    }
}
