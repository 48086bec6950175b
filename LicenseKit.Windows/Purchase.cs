using System.Text.Json;

namespace LicenseKit;

/// <summary>What the server offers: the price as shown, the payment methods for an order, the plan and a contact.</summary>
public sealed record PurchaseInfo(string? Price, IReadOnlyList<string> Methods, string? Plan, string? Contact)
{
    public static PurchaseInfo FromJson(JsonElement body)
    {
        var methods = body.ValueKind == JsonValueKind.Object && body.TryGetProperty("methods", out var m)
            && m.ValueKind == JsonValueKind.Array
            ? m.EnumerateArray().Where(x => x.ValueKind == JsonValueKind.String).Select(x => x.GetString()!).ToArray()
            : [];
        return new PurchaseInfo(Wire.Text(body, "price"), methods, Wire.Text(body, "plan"), Wire.Text(body, "contact"));
    }
}

/// <summary>
/// An order as the server reports it. Status: pending, claimed (the buyer says a manual payment was
/// made), paid (Code carries the redeem code once issued), expired, cancelled or refunded.
/// </summary>
public sealed record PurchaseOrder(string Id, string Status, string? Method, string? Amount,
    string? Instructions, string? Code)
{
    public bool IsPaid => Status == "paid" && Code is { Length: > 0 };
    public bool IsOpen => Status is "pending" or "claimed" || Status == "paid" && !IsPaid;
}

public static class OrderSettlement
{
    public sealed record Result(PurchaseOrder Order, string? Contact, bool Activated, string? RedeemError);

    private static readonly string[] KnownStatuses = ["pending", "claimed", "paid", "expired", "cancelled", "refunded"];

    /// <summary>
    /// Applies an order reply: remembers the open order's id ("order.id") and forgets it once the order
    /// is final; for a paid order keeps its code ("order.code") and redeems it, unless a lifetime
    /// licence is already held. A failed redeem is reported in RedeemError, the code stays saved.
    /// Null when the reply is not an order of this product.
    /// </summary>
    public static async Task<Result?> SettleAsync(JsonElement body, string product, Func<bool> isLifetime,
        Action<string?, string> store, Func<string, Task<LicenseToken>> redeem)
    {
        if (body.ValueKind != JsonValueKind.Object
            || Wire.Text(body, "product") is { } p && p != product
            || Wire.Text(body, "orderId") is not { Length: > 0 } id
            || Wire.Text(body, "status") is not { } status || !KnownStatuses.Contains(status))
            return null;
        var order = new PurchaseOrder(id, status, Wire.Text(body, "method"), Wire.Text(body, "amount"),
            Wire.Text(body, "instructions"), Wire.Text(body, "code"));
        var contact = Wire.Text(body, "contact");
        if (order.IsOpen) { store(id, "order.id"); return new Result(order, contact, false, null); }
        if (!order.IsPaid) { store(null, "order.id"); return new Result(order, contact, false, null); }

        store(order.Code, "order.code");
        store(null, "order.id");
        if (isLifetime()) return new Result(order, contact, false, null);
        try
        {
            await redeem(order.Code!).ConfigureAwait(false);
            return new Result(order, contact, true, null);
        }
        catch (Exception e) { return new Result(order, contact, false, e.Message); }
    }
}

public static class PurchaseText
{
    /// <summary>
    /// A checkout page opens in the browser, so only an https address with a host and no user info
    /// passes; with allowLocal also http on this computer.
    /// </summary>
    public static bool IsSafeCheckoutUrl(Uri url, bool allowLocal) =>
        url.IsAbsoluteUri && url.Host.Length > 0 && url.UserInfo.Length == 0
        && (url.Scheme == Uri.UriSchemeHttps || allowLocal && url.Scheme == Uri.UriSchemeHttp && url.IsLoopback);
}

internal static class Wire
{
    /// <summary>A string property, or a number as written; null otherwise.</summary>
    public static string? Text(JsonElement e, string name) =>
        e.ValueKind == JsonValueKind.Object && e.TryGetProperty(name, out var v)
            ? v.ValueKind switch
            {
                JsonValueKind.String => v.GetString(),
                JsonValueKind.Number => v.GetRawText(),
                _ => null,
            }
            : null;
}
