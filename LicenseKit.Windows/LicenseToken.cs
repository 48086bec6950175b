using System.Buffers.Text;
using System.Text;
using System.Text.Json;
using Org.BouncyCastle.Crypto.Parameters;
using Org.BouncyCastle.Crypto.Signers;

namespace LicenseKit;

/// <summary>What a token grants: a time-limited licence, a lifetime licence, or one free use.</summary>
public enum LicenseKind { Subscription, Lifetime, FreeUse }

/// <summary>
/// A verified licence token (a compact JWS signed with Ed25519). A lifetime licence has no end:
/// its EntitlementEnd is DateTimeOffset.MaxValue.
/// </summary>
public sealed record LicenseToken(
    string Subject,
    string Product,
    string DeviceHash,
    LicenseKind Kind,
    DateTimeOffset IssuedAt,
    DateTimeOffset RefreshBy,
    DateTimeOffset EntitlementEnd)
{
    public bool IsFreeUse => Kind == LicenseKind.FreeUse;
    public bool IsLifetime => Kind == LicenseKind.Lifetime;
}

public sealed class LicenseException(string message) : Exception(message);

/// <summary>
/// Checks a compact JWS: header alg "EdDSA", an Ed25519 signature over ASCII "header.payload" with the
/// 32-byte public key, then the product and device claims. Payload claims: sub, product, deviceHash,
/// kind ("subscription" | "lifetime" | "free-use"), iat, refreshBy and exp (NumericDate seconds; exp
/// may be left out for a lifetime licence). Time is not judged here; LicenseEvaluator does that.
/// </summary>
public static class LicenseVerifier
{
    public static LicenseToken Verify(string jwt, byte[] publicKey, string deviceHash, string product)
    {
        var parts = (jwt ?? "").Split('.');
        if (parts.Length != 3 || publicKey is not { Length: 32 }) throw Malformed();
        byte[] signature;
        JsonElement header, payload;
        try
        {
            header = JsonSerializer.Deserialize<JsonElement>(Base64Url.DecodeFromChars(parts[0]));
            payload = JsonSerializer.Deserialize<JsonElement>(Base64Url.DecodeFromChars(parts[1]));
            signature = Base64Url.DecodeFromChars(parts[2]);
        }
        catch (Exception e) when (e is FormatException or JsonException) { throw Malformed(); }
        if (header.ValueKind != JsonValueKind.Object || Text(header, "alg") != "EdDSA"
            || signature.Length != 64 || payload.ValueKind != JsonValueKind.Object)
            throw Malformed();

        if (!Signed(publicKey, Encoding.ASCII.GetBytes(parts[0] + "." + parts[1]), signature))
            throw new LicenseException(LicenseLoc.T("授权签名不对"));

        if (Text(payload, "product") != product) throw new LicenseException(LicenseLoc.T("授权不属于本产品"));
        if (Text(payload, "deviceHash") != deviceHash) throw new LicenseException(LicenseLoc.T("授权不属于这台电脑"));
        LicenseKind? kind = Text(payload, "kind") switch
        {
            "subscription" => LicenseKind.Subscription,
            "lifetime" => LicenseKind.Lifetime,
            "free-use" => LicenseKind.FreeUse,
            _ => null,
        };
        if (Text(payload, "sub") is not { Length: > 0 } subject || kind is not { } k
            || Time(payload, "iat") is not { } issuedAt || Time(payload, "refreshBy") is not { } refreshBy)
            throw Malformed();
        var end = Time(payload, "exp");
        if (end is null && k != LicenseKind.Lifetime) throw Malformed();
        return new LicenseToken(subject, product, deviceHash, k, issuedAt, refreshBy,
            k == LicenseKind.Lifetime ? DateTimeOffset.MaxValue : end!.Value);
    }

    private static LicenseException Malformed() => new(LicenseLoc.T("授权信息格式不对"));

    /// <summary>An Ed25519 signature over data with the 32-byte public key (update manifests too).</summary>
    internal static bool Signed(byte[] publicKey, byte[] data, byte[] signature)
    {
        try
        {
            var signer = new Ed25519Signer();
            signer.Init(false, new Ed25519PublicKeyParameters(publicKey, 0));
            signer.BlockUpdate(data, 0, data.Length);
            return signer.VerifySignature(signature);
        }
        catch (Exception) { return false; }
    }

    internal static string? Text(JsonElement e, string name) =>
        e.TryGetProperty(name, out var v) && v.ValueKind == JsonValueKind.String ? v.GetString() : null;

    private static DateTimeOffset? Time(JsonElement e, string name)
    {
        if (!e.TryGetProperty(name, out var v) || v.ValueKind != JsonValueKind.Number || !v.TryGetInt64(out var s))
            return null;
        try { return DateTimeOffset.FromUnixTimeSeconds(s); }
        catch (ArgumentOutOfRangeException) { return null; }
    }
}
