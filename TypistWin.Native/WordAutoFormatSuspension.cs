/*
 * Turns off Word's as-you-type AutoFormat, AutoCorrect, Overtype and optionally tab-related
 * options through late-bound COM reflection, and later puts them back. Suspend first saves the
 * current values to a JSON receipt on disk, then sets each saved key to false. Restore writes the
 * receipt's values back and deletes the file. An exclusive ".lease" file stream guards each run.
 * Once any setter has been dispatched, the lease and the receipt's exact bytes are kept from
 * Suspend until Restore, and every later step checks that the receipt on disk still holds those
 * bytes.
 */
using System.Diagnostics;
using System.Text.Json;

namespace TypistWin.Native;

public sealed class WordAutoFormatSuspension
{
    /// <summary>
    /// Full path of the receipt this instance writes; Save always targets it, so any newly saved
    /// state lands here.
    /// </summary>
    private readonly string _statePath;
    /// <summary>
    /// Second receipt path that is read and moved to _statePath when present; null when the caller
    /// gave an explicit path.
    /// </summary>
    private readonly string? _legacyStatePath;
    /// <summary>
    /// Probe for other running instances; a true result or a thrown error blocks any use of the
    /// second receipt path.
    /// </summary>
    private readonly Func<bool> _hasOtherInstances;
    private readonly Action<string> _deleteReceipt;
    private readonly object _lock = new();
    /// <summary>
    /// Open, unshared ".lease" stream; while non-null this instance holds the lease, and
    /// AcquireLease then returns false instead of reopening it.
    /// </summary>
    private FileStream? _lease;
    /// <summary>
    /// Path and exact bytes of the receipt this instance loaded or wrote; RequireOwnedReceipt
    /// compares the file against these bytes.
    /// </summary>
    private string? _ownedReceiptPath;
    private byte[]? _ownedReceiptBytes;
    /// <summary>
    /// Set once a Word setter is about to be dispatched; from then on the finally blocks keep the
    /// lease so the receipt stays owned until Restore.
    /// </summary>
    private bool _leaseMayOwnMutation;
    /// <summary>
    /// Property names read from and written to Word's Options object; each saved key is "Options."
    /// plus one of these names.
    /// </summary>
    internal static readonly string[] OptionsProperties =
    [
        "AutoFormatAsYouTypeApplyBorders",
        "AutoFormatAsYouTypeApplyBulletedLists",
        "AutoFormatAsYouTypeApplyClosings",
        "AutoFormatAsYouTypeApplyDates",
        "AutoFormatAsYouTypeApplyFirstIndents",
        "AutoFormatAsYouTypeApplyHeadings",
        "AutoFormatAsYouTypeApplyNumberedLists",
        "AutoFormatAsYouTypeApplyTables",
        "AutoFormatAsYouTypeAutoLetterWizard",
        "AutoFormatAsYouTypeDefineStyles",
        "AutoFormatAsYouTypeDeleteAutoSpaces",
        "AutoFormatAsYouTypeFormatListItemBeginning",
        "AutoFormatAsYouTypeInsertClosings",
        "AutoFormatAsYouTypeInsertOvers",
        "AutoFormatAsYouTypeMatchParentheses",
        "AutoFormatAsYouTypeReplaceFarEastDashes",
        "AutoFormatAsYouTypeReplaceFractions",
        "AutoFormatAsYouTypeReplaceHyperlinks",
        "AutoFormatAsYouTypeReplaceOrdinals",
        "AutoFormatAsYouTypeReplacePlainTextEmphasis",
        "AutoFormatAsYouTypeReplaceQuotes",
        "AutoFormatAsYouTypeReplaceSymbols",
    ];

    /// <summary>
    /// Property names on Word's AutoCorrect object; saved under the "AutoCorrect." prefix.
    /// </summary>
    internal static readonly string[] AutoCorrectProperties =
    [
        "CorrectDays",
        "CorrectInitialCaps",
        "CorrectSentenceCaps",
        "CorrectTableCells",
        "ReplaceText",
        "ReplaceTextFromSpellingChecker",
        "CorrectCapsLock",
    ];
    /// <summary>
    /// Only included when literal tabs are required, so a receipt holds "Options.TabIndentKey" only
    /// in that case; Write and Restore use that key to decide whether to handle it.
    /// </summary>
    private static readonly string[] LiteralTabOptionsProperties = ["TabIndentKey"];
    /// <summary>
    /// Always read with the other Options names, so Suspend sets Overtype to false, which means
    /// Insert mode.
    /// </summary>
    internal static readonly string[] TypingModeOptionsProperties = ["Overtype"];

    /// <summary>The Word typing mode. True means Word Overtype is ON,
    /// false means Insert mode. Null means the Options object or the
    /// Overtype setting could not be read.</summary>
    public static bool? IsOvertypeOn(object word)
    {
        try
        {
            var options = word.GetType().InvokeMember(
                "Options",
                System.Reflection.BindingFlags.GetProperty,
                null,
                word,
                null);
            // A non-bool result gives null, the same as a failed read.
            return options.GetType().InvokeMember(
                "Overtype",
                System.Reflection.BindingFlags.GetProperty,
                null,
                options,
                null) is bool enabled ? enabled : null;
        }
        catch (Exception)
        {
            return null;
        }
    }

    /// <summary>
    /// Saved means the file parsed and holds only known keys; Unreadable covers parse failures, an
    /// empty object or any unknown key.
    /// </summary>
    internal enum SavedState { None, Saved, Unreadable }
    public static string DefaultStatePath =>
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "WordTypist", "word-autoformat-saved-v2.json");
    private static string LegacyStatePath =>
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "WordTypist", "word-autoformat-saved.json");

    /// <summary>
    /// An explicit statePath turns off the second receipt path and makes the instance probe always
    /// report no other instances.
    /// </summary>
    public WordAutoFormatSuspension(string? statePath = null) : this(
        statePath ?? DefaultStatePath,
        statePath == null ? LegacyStatePath : null,
        statePath == null ? HasOtherInstances : () => false) { }

    internal WordAutoFormatSuspension(
        string statePath,
        string? legacyStatePath,
        Func<bool> hasOtherInstances,
        Action<string>? deleteReceipt = null)
    {
        // Both paths are made full so the equality check below compares real locations.
        _statePath = Path.GetFullPath(statePath);
        _legacyStatePath = legacyStatePath == null ? null : Path.GetFullPath(legacyStatePath);
        _hasOtherInstances = hasOtherInstances;
        _deleteReceipt = deleteReceipt ?? File.Delete;
        if (_legacyStatePath == _statePath)
            throw new ArgumentException("distinct receipt paths required");
    }

    /// <summary>
    /// True while this instance holds the lease or either receipt file exists, so a receipt left by
    /// another run also counts.
    /// </summary>
    public bool IsSuspended => Volatile.Read(ref _lease) != null || File.Exists(_statePath)
        || (_legacyStatePath != null && File.Exists(_legacyStatePath));

    private static bool HasOtherInstances()
    {
        try
        {
            // Looks for processes with this name and ignores the current process id.
            var processes = Process.GetProcessesByName("WordTypist");
            try
            {
                return processes.Any(process => process.Id != Environment.ProcessId);
            }
            finally
            {
                // Each Process handle is disposed even when Any stops early.
                foreach (var process in processes) process.Dispose();
            }
        }
        catch
        {
            // If the process list cannot prove there is no second owner, keep
            // the receipt and fail closed rather than migrating it away.
            return true;
        }
    }

    private bool AcquireLease()
    {
        // Returns false when the lease is already held, so callers know not to release it
        // themselves.
        if (_lease != null) return false;
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(_statePath)!);
            // FileShare.None makes a second opener fail; that IO error turns into an ownership
            // exception.
            _lease = new FileStream(_statePath + ".lease", FileMode.OpenOrCreate,
                FileAccess.ReadWrite, FileShare.None);
            return true;
        }
        catch (Exception error) when (error is IOException or UnauthorizedAccessException)
        {
            throw new AutoFormatOwnershipUnavailableException("lease-busy-or-unavailable", error);
        }
    }

    /// <summary>
    /// Clears ownership along with the lease, so the next call starts by choosing a receipt path
    /// again.
    /// </summary>
    private void ReleaseLease()
    {
        _lease?.Dispose();
        _lease = null;
        _ownedReceiptPath = null;
        _ownedReceiptBytes = null;
        _leaseMayOwnMutation = false;
    }

    private string ReceiptPath()
    {
        // Once a receipt is owned, its path is reused only after its bytes are checked again.
        if (_ownedReceiptPath != null)
        {
            RequireOwnedReceipt();
            return _ownedReceiptPath;
        }
        // With no file at the second path, the main path is used even when it does not exist yet.
        if (_legacyStatePath == null || !File.Exists(_legacyStatePath))
            return _statePath;
        bool otherInstances;
        // A probe that throws counts as another instance being present.
        try { otherInstances = _hasOtherInstances(); }
        catch { otherInstances = true; }
        if (otherInstances)
            throw new AutoFormatOwnershipUnavailableException("legacy-owner-uncertain");
        // Files at both paths would leave two sets of original values, so neither is picked.
        if (File.Exists(_statePath))
            throw new AutoFormatOwnershipUnavailableException("conflicting-receipts");
        return _legacyStatePath;
    }

    private void RequireOwnedReceipt()
    {
        // Nothing is checked before a receipt is owned.
        if (_ownedReceiptPath == null || _ownedReceiptBytes == null) return;
        try
        {
            // Any change in the file, even a single byte, means another writer touched it, so the
            // call stops.
            if (!File.ReadAllBytes(_ownedReceiptPath).AsSpan().SequenceEqual(_ownedReceiptBytes))
                throw new AutoFormatOwnershipUnavailableException("owned-receipt-changed");
        }
        catch (Exception error) when (error is IOException or UnauthorizedAccessException)
        {
            throw new AutoFormatOwnershipUnavailableException("owned-receipt-unavailable", error);
        }
    }

    /// <summary>
    /// Checks the file right away, so owning a path whose contents already differ throws.
    /// </summary>
    private void OwnReceipt(string path, byte[] bytes)
    {
        _ownedReceiptPath = path;
        _ownedReceiptBytes = bytes;
        RequireOwnedReceipt();
    }

    private void RequireLegacyDispatchSafe()
    {
        bool otherInstances;
        try { otherInstances = _hasOtherInstances(); }
        catch { otherInstances = true; }
        // Throws if the second path has reappeared as a file or directory, if it is null, or if
        // another instance is running.
        if (otherInstances || _legacyStatePath == null
            || File.Exists(_legacyStatePath) || Directory.Exists(_legacyStatePath))
            throw new AutoFormatOwnershipUnavailableException("legacy-owner-or-receipt-reappeared");
    }

    /// <summary>
    /// Returns the main path; a path that already equals _statePath is returned unchanged.
    /// </summary>
    private string MigrateLegacyReceipt(string path, byte[] bytes)
    {
        if (path == _statePath) return path;
        // Own the legacy snapshot before proving no other instance owns it.
        OwnReceipt(path, bytes);
        bool otherInstances;
        // Checked again after ownership so a second instance starting between the two steps is
        // still caught.
        try { otherInstances = _hasOtherInstances(); }
        catch { otherInstances = true; }
        if (otherInstances)
            throw new AutoFormatOwnershipUnavailableException("legacy-owner-uncertain");
        // overwrite false makes the move fail if a receipt appeared at the main path after
        // ReceiptPath looked.
        try { File.Move(path, _statePath, overwrite: false); }
        catch (Exception error) when (error is IOException or UnauthorizedAccessException)
        {
            throw new AutoFormatOwnershipUnavailableException("legacy-migration-unavailable", error);
        }
        // Confirms the moved file at the new path still holds the same bytes.
        OwnReceipt(_statePath, bytes);
        RequireLegacyDispatchSafe();
        return _statePath;
    }

    /// <summary>
    /// Returns a callback for Write; checks run once before the first setter, then each call only
    /// marks the lease as owning a change.
    /// </summary>
    private Action BeforeFirstSetter(bool migratedLegacy)
    {
        var checkedReceipt = false;
        return () =>
        {
            if (!checkedReceipt)
            {
                if (migratedLegacy) RequireLegacyDispatchSafe();
                RequireOwnedReceipt();
                checkedReceipt = true;
            }
            _leaseMayOwnMutation = true;
        };
    }

    /// <summary>
    /// On success the lease stays held, because the first setter sets _leaseMayOwnMutation; Restore
    /// releases it.
    /// </summary>
    public void Suspend(object word, bool requireLiteralTabs = false)
    {
        lock (_lock)
        {
            // ownedLease is false when a previous Suspend still holds the lease, so the finally
            // block will not release that lease.
            var ownedLease = AcquireLease();
            try
            {
                var path = ReceiptPath();
                // A path other than the main one means the receipt came from the second path and
                // will be moved.
                var migratedLegacy = path != _statePath;
                var (savedState, saved, receiptBytes) = LoadReceipt(path);
                if (savedState == SavedState.Unreadable)
                {
                    if (migratedLegacy)
                        throw new AutoFormatOwnershipUnavailableException("legacy-receipt-unreadable");
                    // An unreadable main receipt is moved aside so the next call starts clean; the
                    // second-path receipt is left in place.
                    Quarantine(path);
                    throw new SavedStateUnreadableException();
                }
                // With no receipt, current Word values are captured and saved before anything is
                // changed, so Restore always has originals.
                if (savedState == SavedState.None)
                {
                    saved = Read(word);
                    if (requireLiteralTabs) foreach (var (k, v) in ReadLiteralTabOptions(word)) saved[k] = v;
                    receiptBytes = Save(saved);
                    path = _statePath;
                }
                else if (migratedLegacy)
                {
                    // An existing receipt keeps the first saved originals; values read now could
                    // already be suspended ones.
                    path = MigrateLegacyReceipt(path, receiptBytes!);
                }
                OwnReceipt(path, receiptBytes!);
                // A receipt saved without literal tabs lacks the tab keys, so current values are
                // added; TryAdd keeps any value already saved.
                if (requireLiteralTabs && LiteralTabInput.RequiredOptions.Any(name => !saved!.ContainsKey("Options." + name)))
                {
                    var current = ReadLiteralTabOptions(word);
                    var merged = new Dictionary<string, bool>(saved!);
                    foreach (var item in current) merged.TryAdd(item.Key, item.Value);
                    RequireOwnedReceipt();
                    receiptBytes = Save(merged);
                    saved = merged;
                    OwnReceipt(path, receiptBytes);
                }
                // Every saved key is written as false; the tab keys are written only when they are
                // in the receipt.
                Write(word, saved!.Keys.ToDictionary(k => k, _ => false),
                    BeforeFirstSetter(migratedLegacy));
                // Reads the tab options back, and any option still true means the suspension did
                // not take.
                if (requireLiteralTabs)
                {
                    var values = ReadLiteralTabOptions(word);
                    if (values.Values.Any(value => value))
                        throw new AutoFormatOwnershipUnavailableException("literal-tab-protection-not-applied");
                }
                RequireOwnedReceipt();
            }
            catch (Exception error)
                when (error is not SavedStateUnreadableException
                    and not AutoFormatOwnershipUnavailableException && !_leaseMayOwnMutation)
            {
                // Failures before any setter ran are reported as ownership errors, and the lease
                // is released in finally.
                throw new AutoFormatOwnershipUnavailableException("suspension-not-owned-before-setter", error);
            }
            finally
            { if (ownedLease && !_leaseMayOwnMutation) ReleaseLease(); }
        }
    }

    /// <summary>
    /// The Word object is only needed once a receipt is found, so the factory form lets callers
    /// defer creating it.
    /// </summary>
    public void Restore(object word) => Restore(() => word);

    public void Restore(Func<object> wordFactory)
    {
        lock (_lock)
        {
            bool ownedLease;
            // A busy lease makes Restore return silently without touching Word.
            try { ownedLease = AcquireLease(); }
            catch (AutoFormatOwnershipUnavailableException) { return; }
            try
            {
                var path = ReceiptPath();
                var migratedLegacy = path != _statePath;
                var (savedState, saved, receiptBytes) = LoadReceipt(path);
                // With no receipt there is nothing to restore; the lease is released whether or
                // not it was newly opened.
                if (savedState == SavedState.None) { ReleaseLease(); return; }
                if (savedState == SavedState.Unreadable)
                {
                    if (migratedLegacy) throw new AutoFormatOwnershipUnavailableException("legacy-receipt-unreadable");
                    Quarantine(path);
                    throw new SavedStateUnreadableException();
                }
                // The receipt is moved to the main path before Word is touched.
                if (migratedLegacy) path = MigrateLegacyReceipt(path, receiptBytes!);
                OwnReceipt(path, receiptBytes!);
                // The factory is only called once a valid owned receipt exists.
                var word = wordFactory();
                Write(word, saved!, BeforeFirstSetter(migratedLegacy));
                // A receipt holding the tab key must also hold every required tab option, and each
                // restored value must match it.
                if (saved!.ContainsKey("Options.TabIndentKey"))
                {
                    RequireLiteralTabOptions(saved);
                    var restored = ReadLiteralTabOptions(word);
                    if (restored.Any(value => saved[value.Key] != value.Value))
                        throw new AutoFormatOwnershipUnavailableException("literal-tab-original-settings-not-restored");
                }
                RequireOwnedReceipt();
                // The receipt is deleted only after all checks pass; on failure after a setter
                // ran, the receipt and the lease are both kept.
                _deleteReceipt(path);
                ReleaseLease();
            }
            finally { if (ownedLease && !_leaseMayOwnMutation) ReleaseLease(); }
        }
    }

    /// <summary>
    /// Properties that fail to read or convert are skipped, so the result holds only readable keys
    /// such as "Options.AutoFormatAsYouTypeApplyBorders".
    /// </summary>
    public static Dictionary<string, bool> Read(
        object word, bool includeLiteralTabOptions = false)
    {
        var values = new Dictionary<string, bool>();
        foreach (var (group, target, names) in Groups(word, includeLiteralTabOptions))
            foreach (var name in names)
                try
                {
                    values[$"{group}.{name}"] = Convert.ToBoolean(
                        target.GetType().InvokeMember(name, System.Reflection.BindingFlags.GetProperty,
                            null, target, null));
                }
                catch (Exception) { }
        // Fails only when none of the properties could be read.
        if (values.Count == 0)
            throw new InvalidOperationException(TypistCore.Loc.T("读不到 Word 的自动更正设置"));
        return values;
    }

    /// <summary>
    /// Checks that every required literal-tab option has a value under the "Options." prefix.
    /// </summary>
    private static void RequireLiteralTabOptions(Dictionary<string, bool> values)
    {
        if (LiteralTabInput.RequiredOptions.Any(name => !values.ContainsKey("Options." + name)))
            throw new AutoFormatOwnershipUnavailableException("literal-tab-option-unavailable");
    }

    private static Dictionary<string, bool> ReadLiteralTabOptions(object word)
    {
        try
        {
            var options = word.GetType().InvokeMember("Options", System.Reflection.BindingFlags.GetProperty, null, word, null)!;
            // A non-bool value for any required option throws at once rather than saving a guess.
            var values = LiteralTabInput.RequiredOptions.ToDictionary(
                name => "Options." + name,
                name => options.GetType().InvokeMember(name, System.Reflection.BindingFlags.GetProperty, null, options, null) is bool enabled
                    ? enabled : throw new AutoFormatOwnershipUnavailableException("literal-tab-option-unavailable"));
            RequireLiteralTabOptions(values);
            return values;
        }
        catch (AutoFormatOwnershipUnavailableException) { throw; }
        catch (Exception error) { throw new AutoFormatOwnershipUnavailableException("literal-tab-option-unavailable", error); }
    }

    /// <summary>
    /// Tries every matching setter, then rethrows the first error, so one failed property does not
    /// stop the others.
    /// </summary>
    private static void Write(object word, Dictionary<string, bool> values, Action? beforeSetter = null)
    {
        Exception? first = null;
        // The tab key is only enumerated when the values include it.
        foreach (var (group, target, names) in Groups(
            word,
            includeLiteralTabOptions: values.ContainsKey("Options.TabIndentKey")))
            foreach (var name in names)
                if (values.TryGetValue($"{group}.{name}", out var enabled))
                {
                    // Checked immediately before each Setter dispatch.
                    beforeSetter?.Invoke();
                    try { target.GetType().InvokeMember(name, System.Reflection.BindingFlags.SetProperty, null, target, [enabled]); }
                    catch (Exception error) { first ??= error; }
                }
        if (first != null) throw first;
    }
    /// <summary>
    /// A lazy iterator, so Options and AutoCorrect are fetched from Word only as the caller
    /// enumerates them.
    /// </summary>
    private static IEnumerable<(string, object, string[])> Groups(
        object word, bool includeLiteralTabOptions = false)
    {
        var type = word.GetType();
        var options = type.InvokeMember("Options", System.Reflection.BindingFlags.GetProperty, null, word, null)!;
        yield return ("Options", options, includeLiteralTabOptions
            ? [.. OptionsProperties, .. TypingModeOptionsProperties, .. LiteralTabOptionsProperties]
            : [.. OptionsProperties, .. TypingModeOptionsProperties]);
        yield return ("AutoCorrect", type.InvokeMember("AutoCorrect", System.Reflection.BindingFlags.GetProperty, null, word, null)!,
            AutoCorrectProperties);
    }
    /// <summary>
    /// Writes to a ".tmp" file with write-through, then replaces the receipt, so a crash leaves the
    /// old or the new file whole; returns the bytes for ownership checks.
    /// </summary>
    private byte[] Save(Dictionary<string, bool> values)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(_statePath)!);
        var tmp = _statePath + ".tmp";
        var bytes = JsonSerializer.SerializeToUtf8Bytes(values);
        using (var file = new FileStream(tmp, FileMode.Create, FileAccess.Write,
            FileShare.None, 4096, FileOptions.WriteThrough))
        {
            file.Write(bytes);
            // Flush(true) pushes the data to disk before the move.
            file.Flush(true);
        }
        File.Move(tmp, _statePath, true);
        return bytes;
    }
    /// <summary>
    /// Reads only the main path and drops the raw bytes.
    /// </summary>
    internal (SavedState State, Dictionary<string, bool>? Values) LoadState()
    {
        var (state, values, _) = LoadReceipt(_statePath);
        return (state, values);
    }

    /// <summary>
    /// Bytes are returned even for unknown-key content, so the file can be owned or compared; they
    /// are null on a read or parse failure.
    /// </summary>
    private static (SavedState State, Dictionary<string, bool>? Values,
        byte[]? Bytes) LoadReceipt(string path)
    {
        if (!File.Exists(path)) return (SavedState.None, null, null);
        try
        {
            var bytes = File.ReadAllBytes(path);
            var values = JsonSerializer.Deserialize<Dictionary<string, bool>>(bytes);
            // The known set has 31 keys: 22 AutoFormat, TabIndentKey, Overtype and 7 AutoCorrect
            // names, each with its prefix.
            var known = OptionsProperties.Concat(LiteralTabOptionsProperties)
                .Concat(TypingModeOptionsProperties).Select(n => "Options." + n)
                .Concat(AutoCorrectProperties.Select(n => "AutoCorrect." + n))
                .ToHashSet(StringComparer.Ordinal);
            // An empty object "{}" or a single unknown key makes the whole receipt Unreadable.
            return values is { Count: > 0 } && values.Keys.All(known.Contains)
                ? (SavedState.Saved, values, bytes)
                : (SavedState.Unreadable, null, bytes);
        }
        catch (Exception) { return (SavedState.Unreadable, null, null); }
    }
    private static void Quarantine(string path)
    {
        // ChangeExtension swaps ".json", so "word-autoformat-saved-v2.json" becomes
        // "word-autoformat-saved-v2.unreadable-<seconds>.json".
        var quarantine = Path.ChangeExtension(path, $"unreadable-{DateTimeOffset.UtcNow.ToUnixTimeSeconds()}.json");
        try { File.Move(path, quarantine, true); }
        catch (Exception)
        {
            // The unreadable receipt cannot be normalized into usable state,
            // so remove it if moving it aside fails.
            try { File.Delete(path); } catch (Exception) { }
        }
    }
}

/// <summary>
/// Thrown after an unreadable receipt has been moved aside or deleted.
/// </summary>
public sealed class SavedStateUnreadableException : Exception
{
    public SavedStateUnreadableException()
        : base("saved Word AutoCorrect settings are unreadable") { }
}

public sealed class AutoFormatOwnershipUnavailableException : Exception
{
    /// <summary>
    /// Short reason code such as "lease-busy-or-unavailable"; the message is always the same
    /// localized text, so callers tell cases apart by this value.
    /// </summary>
    public string FixedReason { get; }
    public AutoFormatOwnershipUnavailableException(string reason, Exception? inner = null)
        : base(TypistCore.Loc.T("读不到 Word 的自动更正设置"), inner) => FixedReason = reason;
}
