/*
 * Keeps the license token, subject, last-seen time, free-use task value and any other keyed
 * strings as encrypted files, one per key, in a single directory. Token and subject normally live
 * together in a versioned JSON activation record. They fall back to separate per-key files only
 * when no activation file exists. Reads and writes of these keys serialize on one lock object
 * shared by every instance that points at the same canonical directory. All writes go through
 * WriteAtomic. Free-use task access also takes an exclusive lock file, which excludes other
 * processes too.
 */
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace LicenseKit.Windows;

/// <summary>
/// DPAPI-backed, per-Windows-account local state. Each value is stored encrypted in its own file
/// and written atomically through a temporary file. Implements the portable
/// <see cref="ILicenseClientStorage"/> directly.
/// </summary>
public sealed class LicenseStore : ILicenseClientStorage, IFreeUseTaskStorage {

    /// <summary>
    /// The directory as given; every file path is built from it, while the canonical form is used
    /// only as the gate key.
    /// </summary>
    private readonly string _dir;
    /// <summary>
    /// Comes from DirectoryGates, so two instances opened on the same folder in this process lock
    /// each other out.
    /// </summary>
    private readonly object _sync;

    // One live lock per canonical state directory, shared by separate LicenseStore instances.
    private static readonly System.Collections.Concurrent.ConcurrentDictionary<string, object>
        DirectoryGates = new(
            OperatingSystem.IsWindows()
                ? StringComparer.OrdinalIgnoreCase
                : StringComparer.Ordinal);

    /// <summary>
    /// Crypto and file primitives are delegates so the internal constructor can replace them; the
    /// public constructor supplies DPAPI in CurrentUser scope with the fixed Entropy.
    /// </summary>
    private readonly Func<byte[], byte[]> _protect;
    private readonly Func<byte[], byte[]> _unprotect;
    private readonly Action<Stream, byte[]> _write;
    private readonly Action<string, string> _replace;
    private readonly Action<string> _delete;

    private const string ActivationKey = "activation";
    private const int ActivationVersion = 1;
    private static readonly byte[] Entropy = Encoding.UTF8.GetBytes("LicenseKit.license.v1");
    /// <summary>
    /// The property names double as the JSON keys that ReadActivation checks, so renaming one
    /// changes the file format.
    /// </summary>
    private sealed record Activation(int Version, string? Token, string? Subject);
    /// <summary>
    /// Set by SignOut and cleared only by SaveLicense; while set, Get returns null for token and
    /// subject even if files survive, for this instance only.
    /// </summary>
    private bool _authorizationSuppressed;

    /// <param name="directory">Explicit state folder. Skips the per-product base path.</param>
    public LicenseStore(
        string storageName,
        string? directory = null
    ) : this(
        directory ?? Path.Combine(LocalAppData(), storageName, "license"),
        value => ProtectedData.Protect(value, Entropy, DataProtectionScope.CurrentUser),
        value => ProtectedData.Unprotect(value, Entropy, DataProtectionScope.CurrentUser)) { }

    internal LicenseStore(
        string directory,
        Func<byte[], byte[]> protect,
        Func<byte[], byte[]> unprotect,
        // Inject the two commit primitives for failure/race tests. Defaults: write bytes, then
        // move over the target, retrying transient failures on Windows only.
        Action<Stream, byte[]>? write = null,
        Action<string, string>? replace = null,
        Action<string>? delete = null)
    {
        _dir = directory;
        // Full path with any trailing separator trimmed, so "state" and "state\" map to the same
        // gate.
        var canonical = Path.TrimEndingDirectorySeparator(Path.GetFullPath(directory));
        _sync = DirectoryGates.GetOrAdd(canonical, _ => new object());
        _protect = protect;
        _unprotect = unprotect;
        _write = write ?? ((Stream stream, byte[] bytes) => stream.Write(bytes));
        _replace = replace ?? ((source, target) => ExecuteMoveWithRetry(
            () => File.Move(source, target, true), Thread.Sleep, OperatingSystem.IsWindows()));
        _delete = delete ?? File.Delete;
    }

    // On Windows, access-denied, sharing and lock violations are retried a few times with
    // short fixed delays; any other failure is thrown at once.
    private static readonly int[] MoveRetryDelaysMilliseconds = [10, 25, 50];
    /// <summary>
    /// Allows at most four calls to move: the first three transient failures wait 10, 25 and 50 ms,
    /// and the fourth failure propagates because attempt 3 is not below the array length; off
    /// Windows the first failure propagates.
    /// </summary>
    internal static void ExecuteMoveWithRetry(
        Action move, Action<int> delay, bool isWindows)
    {
        for (var attempt = 0; ; attempt++)
        {
            try { move(); return; }
            catch (Exception error) when (isWindows
                && attempt < MoveRetryDelaysMilliseconds.Length
                && IsTransientMoveError(error))
            {
                delay(MoveRetryDelaysMilliseconds[attempt]);
            }
        }
    }

    private static bool IsTransientMoveError(Exception error)
        => error is (IOException or UnauthorizedAccessException)
            && (unchecked((uint)error.HResult) is 0x80070005u
                or 0x80070020u or 0x80070021u);

    /// <summary>
    /// Returns the first candidate that SafePath accepts, in the listed order.
    /// </summary>
    private static string LocalAppData()
    {
        foreach (var candidate in new[]
        {
            SafePath(() => Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData)),
            SafePath(() => Environment.GetEnvironmentVariable("LOCALAPPDATA")),
            SafePath(() => Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), "AppData", "Local")),
            SafePath(Path.GetTempPath)
        })
        {
            if (candidate.Length > 0) return candidate;
        }
        // Reached only when every candidate was empty; this call is unguarded, so an exception
        // here reaches the constructor.
        return Path.GetTempPath();
    }

    /// <summary>
    /// Turns null, empty, relative or throwing lookups into an empty string so LocalAppData can
    /// skip them.
    /// </summary>
    private static string SafePath(Func<string?> f)
    {
        try
        {
            var p = f();
            return p is { Length: > 0 } && Path.IsPathRooted(p) ? p : "";
        }
        catch (Exception) { return ""; }
    }

    public string? Token() => Get("token");
    /// <summary>
    /// Goes into the activation record when one exists, otherwise into a separate token file.
    /// </summary>
    public void SaveToken(string token) => SetActivationField("token", token);
    public string? Subject() => Get("subject");
    public void SaveSubject(string subject) => SetActivationField("subject", subject);

    /// <summary>
    /// Writes both fields in one record, replacing even an unreadable record, and is the only path
    /// that lifts sign-out suppression.
    /// </summary>
    void ILicenseClientStorage.SaveLicense(string token, string subject)
    {
        lock (_sync)
        {
            WriteActivation(new Activation(ActivationVersion, token, subject));
            _authorizationSuppressed = false;
        }
    }

    /// <summary>
    /// Best effort: TrySet swallows failures. A time 100 seconds after the Unix epoch is stored as
    /// the text "100".
    /// </summary>
    public void RecordLastSeen(DateTimeOffset when) =>
        TrySet("lastSeen", when.ToUnixTimeSeconds().ToString());

    /// <summary>
    /// A missing, unreadable or non-numeric value gives null; sub-second precision is not kept.
    /// </summary>
    public DateTimeOffset? LastSeen() =>
        long.TryParse(Get("lastSeen"), out var s) ? DateTimeOffset.FromUnixTimeSeconds(s) : null;

    /// <summary>
    /// Suppression is set first so reads return null even if removal fails. The null-field record
    /// is written before any deletes so a surviving activation file holds no credentials. The
    /// activation file is deleted only after both separate files are gone, and a missing file
    /// counts as success.
    /// </summary>
    public void SignOut()
    {
        lock (_sync)
        {
            _authorizationSuppressed = true;
            try { WriteActivation(new Activation(ActivationVersion, null, null)); } catch { }
            var errors = new List<Exception>();
            foreach (var k in new[] { "token", "subject" })
            {
                try { DeleteFile(PathFor(k)); } catch (Exception ex) { errors.Add(ex); }
            }
            if (errors.Count == 0)
            {
                try { DeleteFile(PathFor(ActivationKey)); } catch (Exception ex) { errors.Add(ex); }
            }
            if (errors.Count > 0) throw new IOException(LicenseLoc.T("本机激活信息未能完全移除，请检查文件夹权限后重试。"), new AggregateException(errors));
        }
    }

    /// <summary>
    /// For token and subject, suppression wins; any present activation file then decides, and an
    /// unreadable one yields null, because the var pattern matches a null value. Only when no
    /// activation file exists does the separate file get read.
    /// </summary>
    public string? Get(string key)
    {
        lock (_sync)
        {
            if ((key == "token" || key == "subject") && _authorizationSuppressed) return null;
            if ((key == "token" || key == "subject")
                && ReadActivation() is (true, var activation))
                return key == "token" ? activation?.Token : activation?.Subject;
            return GetRaw(key);
        }
    }

    /// <summary>
    /// Any failure, whether the file is missing or decryption or decoding fails, becomes null.
    /// </summary>
    private string? GetRaw(string key)
    {
        try
        {
            var path = PathFor(key);
            var plain = _unprotect(ReadEncryptedFile(path));
            return Encoding.UTF8.GetString(plain);
        }
        catch (Exception) { return null; }
    }

    public void Set(string key, string value)
    {
        if (key == "token" || key == "subject")
            SetActivationField(key, value);
        else lock (_sync) SetRaw(key, value);
    }

    private void SetRaw(string key, string value)
    {
        WriteAtomic(key, Encoding.UTF8.GetBytes(value));
    }

    /// <summary>
    /// With no activation file it writes the separate file. An unreadable record throws rather than
    /// being overwritten. Otherwise one field is replaced and the record rewritten; suppression is
    /// left as it is.
    /// </summary>
    private void SetActivationField(string key, string value)
    {
        lock (_sync)
        {
            var read = ReadActivation();
            if (!read.Present) { SetRaw(key, value); return; }
            var current = read.Value ?? throw new InvalidDataException(
                "Saved activation is unreadable; reactivate to replace it.");
            var updated = key == "token" ? current with { Token = value } : current with { Subject = value };
            WriteActivation(updated);
        }
    }

    /// <summary>
    /// GetAttributes only probes existence: missing file or folder means absent, and any other
    /// error such as access denied counts as present but unusable.
    /// </summary>
    private (bool Present, Activation? Value) ReadActivation()
    {
        var path = PathFor(ActivationKey);
        try { File.GetAttributes(path); }
        catch (FileNotFoundException) { return (false, null); }
        catch (DirectoryNotFoundException) { return (false, null); }
        catch (Exception) { return (true, null); }

        // Present splits "missing" from "present but unusable"; a null Value means unusable.
        JsonElement tokenElement = default, subjectElement = default;
        try
        {
            var plain = _unprotect(ReadEncryptedFile(path));
            using var document = JsonDocument.Parse(plain);
            var root = document.RootElement;
            // The shape is checked before deserializing, so
            // {"Version":1,"Token":"a","Subject":null} passes, while a missing Subject, a numeric
            // Token or Version 2 yields (true, null).
            if (root.ValueKind != JsonValueKind.Object
                || !root.TryGetProperty(nameof(Activation.Version), out var version)
                || !version.TryGetInt32(out var versionNumber) || versionNumber != ActivationVersion
                || !root.TryGetProperty(nameof(Activation.Token), out tokenElement)
                || tokenElement.ValueKind is not (JsonValueKind.String or JsonValueKind.Null)
                || !root.TryGetProperty(nameof(Activation.Subject), out subjectElement)
                || subjectElement.ValueKind is not (JsonValueKind.String or JsonValueKind.Null))
                return (true, null);
            var activation = JsonSerializer.Deserialize<Activation>(plain);
            return (true, activation?.Version == ActivationVersion ? activation : null);
        }
        catch (Exception) { return (true, null); }
    }

    private void WriteActivation(Activation value) =>
        WriteAtomic(ActivationKey, JsonSerializer.SerializeToUtf8Bytes(value));

    /// <summary>
    /// Sharing ReadWrite and Delete keeps a concurrent writer or move from failing on this handle;
    /// the checked cast throws for files larger than int.MaxValue bytes.
    /// </summary>
    private static byte[] ReadEncryptedFile(string path)
    {
        using var stream = new FileStream(
            path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete);
        var buffer = new byte[checked((int)stream.Length)];
        stream.ReadExactly(buffer);
        return buffer;
    }

    /// <summary>
    /// Encrypts before touching disk and writes a uniquely named dot-prefixed temp file opened with
    /// CreateNew. The data is flushed to disk before the move, so the target holds either the old
    /// or the new content. The flag ensures only a temp file this call created is cleaned up; after
    /// a successful move it no longer exists.
    /// </summary>
    private void WriteAtomic(string key, byte[] plain)
    {
        Directory.CreateDirectory(_dir);
        var cipher = _protect(plain);
        var target = PathFor(key);
        var temp = Path.Combine(_dir, $".{key}-{Guid.NewGuid():N}.tmp");
        var tempInstalled = false;
        try
        {
            using (var stream = new FileStream(temp, FileMode.CreateNew, FileAccess.Write, FileShare.None))
            {
                tempInstalled = true;
                _write(stream, cipher);
                stream.Flush(true);
            }
            _replace(temp, target);
        }
        finally
        {
            if (tempInstalled) { try { File.Delete(temp); } catch (Exception) { } }
        }
    }

    /// <summary>
    /// Returns false instead of throwing, including on unreadable activation records.
    /// </summary>
    public bool TrySet(string key, string value)
    {
        try { Set(key, value); return true; }
        catch (Exception) { return false; }
    }

    /// <summary>
    /// A present activation record gets only the named field nulled, and an unreadable one throws.
    /// Otherwise the key's own file is deleted and any error is ignored.
    /// </summary>
    public void Remove(string key)
    {
        lock (_sync)
        {
            if (key == "token" || key == "subject")
            {
                var read = ReadActivation();
                if (read.Present)
                {
                    var current = read.Value ?? throw new InvalidDataException(
                        "Saved activation is unreadable; reactivate to replace it.");
                    WriteActivation(key == "token"
                        ? current with { Token = null } : current with { Subject = null });
                    return;
                }
            }
            try { DeleteFile(PathFor(key)); }
            catch (Exception) { }
        }
    }

    /// <summary>
    /// A missing file or folder counts as success; other errors propagate to the caller.
    /// </summary>
    private void DeleteFile(string path)
    {
        try { _delete(path); }
        catch (FileNotFoundException) { }
        catch (DirectoryNotFoundException) { }
    }


    /// <summary>
    /// Opens the lock file with FileShare.None and returns that stream as the handle, so the file
    /// lock outlives the in-process lock until the caller disposes it. Any failure in reading or
    /// validate closes the stream before rethrowing.
    /// </summary>
    IDisposable IFreeUseTaskStorage.GuardDefaultConsume(Action<string?> validate)
    {
        lock (_sync)
        {
            Directory.CreateDirectory(_dir);
            var stream = new FileStream(Path.Combine(_dir, ".free-use-task.lock"),
                FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None);
            try
            {
                string? currentValue;
                try { currentValue = Encoding.UTF8.GetString(_unprotect(ReadEncryptedFile(PathFor("free-use-task-v1")))); }
                catch (FileNotFoundException) { currentValue = null; }
                validate(currentValue);
                return stream;
            }
            catch { stream.Dispose(); throw; }
        }
    }

    /// <summary>
    /// Holds the same exclusive lock file for the whole read–change–write, so it throws while a
    /// GuardDefaultConsume handle on this directory is open. The value is written only when
    /// NextValue differs from what was read.
    /// </summary>
    T IFreeUseTaskStorage.Transaction<T>(Func<string?, (string NextValue, T Result)> change)
    {
        lock (_sync)
        {
            Directory.CreateDirectory(_dir);
            using var lockFile = new FileStream(Path.Combine(_dir, ".free-use-task.lock"),
                FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None);
            string? currentValue;
            try { currentValue = Encoding.UTF8.GetString(_unprotect(ReadEncryptedFile(PathFor("free-use-task-v1")))); }
            catch (FileNotFoundException) { currentValue = null; }
            var changed = change(currentValue);
            if (changed.NextValue != currentValue)
                WriteAtomic("free-use-task-v1", Encoding.UTF8.GetBytes(changed.NextValue));
            return changed.Result;
        }
    }

    /// <summary>
    /// The key is used unchanged, so "lastSeen" maps to lastSeen.bin inside the directory.
    /// </summary>
    private string PathFor(string key) => Path.Combine(_dir, key + ".bin");
}

/// <summary>
/// Contract for atomic free-use task updates and guarded reads; only LicenseStore implements it
/// here.
/// </summary>
internal interface IFreeUseTaskStorage
{
    T Transaction<T>(Func<string?, (string NextValue, T Result)> change);
    IDisposable GuardDefaultConsume(Action<string?> validate);
}
