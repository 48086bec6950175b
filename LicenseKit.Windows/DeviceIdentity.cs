/*
 * Derives a per-product device id by hashing a product-specific salt joined with the registry
 * MachineGuid. If that value is missing, blank or unreadable, it hashes a random GUID kept in the
 * LicenseStore under "device.fallback" instead. Either way the id is the first 16 bytes of SHA-256
 * as 32 lowercase hex characters.
 */
using System.Security.Cryptography;
using System.Text;
using Microsoft.Win32;

namespace LicenseKit.Windows;

public static class DeviceIdentity
{
    internal static string Salt(string product) => "LicenseKit.device.v1:" + product;

    /// 读机器锚点（HKLM MachineGuid）派生设备 id；该项无权限/缺失时回退为首次生成并缓存的随机 id。
    public static string Hash(string product, LicenseStore store)
    {
        var guid = MachineGuid();
        if (string.IsNullOrWhiteSpace(guid)) return FallbackHash(product, store);
        return Digest(Salt(product) + guid);
    }

    private static string? MachineGuid()
    {
        try
        {
            using var k = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64);
            using var sub = k.OpenSubKey(@"SOFTWARE\Microsoft\Cryptography");
            return sub?.GetValue("MachineGuid") as string;
        }
        catch { return null; }
    }

    private static string FallbackHash(string product, LicenseStore store)
    {
        var fallback = store.Get("device.fallback");
        // The return value of TrySet is ignored, so if the value is not persisted the new GUID is
        // still used for this call, and a later call may yield a different id.
        if (fallback is null) store.TrySet("device.fallback", fallback = Guid.NewGuid().ToString());
        return Digest(Salt(product) + fallback);
    }

    internal static string Digest(string s) =>
        Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(s)), 0, 16).ToLowerInvariant();
}
