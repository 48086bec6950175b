using System.Globalization;

namespace LicenseKit;

/// <summary>
/// Text for LicenseKit, the portable twin of the program's Loc: the source text is used as it is.
/// </summary>
public static class LicenseLoc
{
    public static string T(string source) => source;

    public static string F(string source, params object[] args)
        => string.Format(CultureInfo.CurrentCulture, T(source), args);

    // Codes the client acts on or makes itself get our own wording; any other code shows the
    // server's message.
    private static readonly Dictionary<string, string> CodeTexts = new(StringComparer.Ordinal)
    {
        ["revoked"] = "授权已被撤销",
        ["refunded"] = "订单已退款，授权已收回",
        ["license_not_found"] = "授权服务找不到这份授权",
        ["invalid_token"] = "许可信息无效，请重新激活",
        ["device_mismatch"] = "授权不属于这台电脑",
        ["product_mismatch"] = "授权不属于本产品",
        ["code_disabled"] = "这个兑换码已停用",
        ["wrong_method_claim"] = "这个订单的付款方式不需要手动确认付款",
    };

    public static string ServerMessage(string code, string serverMessage)
        => CodeTexts.TryGetValue(code, out var text) ? T(text)
            : serverMessage.Length > 0 ? serverMessage
            : F("授权服务拒绝了请求（{0}）", code);
}

/// <summary>Which refusals of the licence server are final: a refresh refused so signs the licence out.</summary>
public static class LicenseRejection
{
    private static readonly HashSet<string> Definitive = new(StringComparer.Ordinal)
    {
        "revoked", "refunded", "license_not_found", "invalid_token",
        "device_mismatch", "product_mismatch", "code_disabled",
    };

    public static bool IsDefinitive(string code) => Definitive.Contains(code);
}
