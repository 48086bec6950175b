// Stand-in for DPAPI (System.Security.Cryptography.ProtectedData) on systems without Windows.
// CurrentUser protection is AES-256-GCM under a random per-user key kept in the user's config folder
// (~/.config/TypistWin/protected-data.key, readable by the owner only); the optional entropy is bound
// in as associated data, so data protected with other entropy, or for another user, does not open.
namespace System.Security.Cryptography;

public enum DataProtectionScope
{
    CurrentUser = 0,
    LocalMachine = 1,
}

public static class ProtectedData
{
    private const byte FormatVersion = 1;
    private const int NonceSize = 12, TagSize = 16, KeySize = 32;
    private static readonly Lock KeyGate = new();
    private static byte[]? _key;

    public static byte[] Protect(byte[] userData, byte[]? optionalEntropy, DataProtectionScope scope)
    {
        ArgumentNullException.ThrowIfNull(userData);
        using var aes = new AesGcm(Key(scope), TagSize);
        // The result is a version byte, nonce, tag and ciphertext (29 bytes over the input), not a
        // DPAPI blob, so data protected by Windows DPAPI does not open here.
        var result = new byte[1 + NonceSize + TagSize + userData.Length];
        result[0] = FormatVersion;
        var nonce = result.AsSpan(1, NonceSize);
        RandomNumberGenerator.Fill(nonce);
        aes.Encrypt(nonce, userData, result.AsSpan(1 + NonceSize + TagSize), result.AsSpan(1 + NonceSize, TagSize),
            optionalEntropy ?? []);
        return result;
    }

    public static byte[] Unprotect(byte[] encryptedData, byte[]? optionalEntropy, DataProtectionScope scope)
    {
        ArgumentNullException.ThrowIfNull(encryptedData);
        if (encryptedData.Length < 1 + NonceSize + TagSize || encryptedData[0] != FormatVersion)
            throw new CryptographicException("The data is invalid.");
        using var aes = new AesGcm(Key(scope), TagSize);
        var plain = new byte[encryptedData.Length - 1 - NonceSize - TagSize];
        aes.Decrypt(encryptedData.AsSpan(1, NonceSize), encryptedData.AsSpan(1 + NonceSize + TagSize),
            encryptedData.AsSpan(1 + NonceSize, TagSize), plain, optionalEntropy ?? []);
        return plain;
    }

    private static byte[] Key(DataProtectionScope scope)
    {
        // Windows DPAPI also takes LocalMachine; here it throws.
        if (scope != DataProtectionScope.CurrentUser)
            throw new PlatformNotSupportedException("Only DataProtectionScope.CurrentUser is available here.");
        lock (KeyGate) return _key ??= LoadOrCreateKey();
    }

    private static byte[] LoadOrCreateKey()
    {
        var config = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData);
        if (config.Length == 0)
            config = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), ".config");
        if (!Path.IsPathRooted(config))
            throw new CryptographicException("No per-user folder is available for the protection key.");
        var dir = Path.Combine(config, "TypistWin");
        var path = Path.Combine(dir, "protected-data.key");
        if (TryRead(path) is { } existing) return existing;
        if (OperatingSystem.IsWindows()) Directory.CreateDirectory(dir);
        else Directory.CreateDirectory(dir, UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute);
        // Written whole under a temporary name, then moved in without overwriting: a process that
        // loses the race reads the winner's key.
        var temp = Path.Combine(dir, $".protected-data-{Guid.NewGuid():N}.tmp");
        var options = new FileStreamOptions { Mode = FileMode.CreateNew, Access = FileAccess.Write };
        if (!OperatingSystem.IsWindows()) options.UnixCreateMode = UnixFileMode.UserRead | UnixFileMode.UserWrite;
        try
        {
            using (var stream = new FileStream(temp, options))
            {
                stream.Write(RandomNumberGenerator.GetBytes(KeySize));
                stream.Flush(true);
            }
            try { File.Move(temp, path, overwrite: false); }
            catch (IOException) when (File.Exists(path)) { }
        }
        finally { File.Delete(temp); }
        return TryRead(path) ?? throw new CryptographicException("The protection key could not be read.");
    }

    private static byte[]? TryRead(string path)
    {
        try
        {
            var bytes = File.ReadAllBytes(path);
            return bytes.Length == KeySize ? bytes
                : throw new CryptographicException("The protection key file is damaged: " + path);
        }
        catch (FileNotFoundException) { return null; }
        catch (DirectoryNotFoundException) { return null; }
    }
}
