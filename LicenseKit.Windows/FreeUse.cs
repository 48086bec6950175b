using System.Text.Json;

namespace LicenseKit;

/// <summary>
/// The free-use balance. Read from the top level of a server reply as total / used / remaining; the
/// task journal stores it with default System.Text.Json options.
/// </summary>
public sealed record FreeUseStatus(int Total, int Used, int Remaining)
{
    /// <summary>Null when a count is missing, not a whole number, negative, or Used + Remaining != Total.</summary>
    public static FreeUseStatus? FromJson(JsonElement body)
    {
        if (body.ValueKind != JsonValueKind.Object
            || Count(body, "total") is not { } total
            || Count(body, "used") is not { } used
            || Count(body, "remaining") is not { } remaining
            || (long)used + remaining != total)
            return null;
        return new FreeUseStatus(total, used, remaining);
    }

    private static int? Count(JsonElement e, string name) =>
        e.TryGetProperty(name, out var v) && v.ValueKind == JsonValueKind.Number
            && v.TryGetInt32(out var n) && n >= 0 ? n : null;
}

/// <summary>
/// One free use: a short-lived, device-bound free-use token with the balance it left. It is never
/// saved as the licence.
/// </summary>
public sealed record FreeUseGrant(LicenseToken Token, FreeUseStatus Status)
{
    /// <summary>How far this computer's clock may run behind the server's at issue time.</summary>
    public static readonly TimeSpan ClockSkew = TimeSpan.FromMinutes(5);

    public bool Allows(DateTimeOffset now) => Token.IssuedAt - ClockSkew <= now && now < Token.EntitlementEnd;

    /// <summary>Null for a token that is not a free use, or whose times are out of order.</summary>
    public static FreeUseGrant? From(LicenseToken token, FreeUseStatus status) =>
        token.IsFreeUse && token.IssuedAt <= token.RefreshBy && token.RefreshBy <= token.EntitlementEnd
            ? new FreeUseGrant(token, status) : null;
}
