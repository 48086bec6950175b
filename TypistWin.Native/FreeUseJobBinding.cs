/*
 * Binds a free-use typing job to a SHA-256 fingerprint of its input and coordinates the job's
 * claim on a free-use grant. Hash serializes the text, draft blocks, settings, trigger and table
 * flag to JSON, rewrites that JSON with sorted property names and UTF-16-based string encoding,
 * and hashes the bytes. Seed and CanRecover work from that hex result. FreeUseJobAdmission checks
 * scope, a caller-supplied currency check and grant expiry before each phase (preparation,
 * mutation, claim, finish), and holds a lock around claiming and finishing. FreeUseJobRetirement
 * finishes an admission only once its typing session is quiescent, and FreeUseRecoveryGate lets
 * one recovery hold it at a time.
 */
using System.Buffers.Binary;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using LicenseKit;
using LicenseKit.Windows;
using TypistCore;

namespace TypistWin.Native;

public static class FreeUseJobBinding
{
    private const int Version = 1;

    /// <summary>
    /// Works only for serialization, since reading throws. Each string value is written as Base64
    /// of its raw UTF-16 code units, so the hash depends on the exact code units, including
    /// unpaired surrogates, and not on JSON escaping.
    /// </summary>
    private sealed class ExactStringConverter : JsonConverter<string>
    {
        public override string Read(ref Utf8JsonReader reader, Type type, JsonSerializerOptions options) => throw new NotSupportedException();
        public override void Write(Utf8JsonWriter writer, string value, JsonSerializerOptions options) => writer.WriteStringValue(Convert.ToBase64String(ExactUTF16(value)));
    }

    public static string Hash(
        string text,
        RichDocumentDraft? draft,
        ModeSettings settings,
        object target,
        bool plainTable)
    {
        JsonSerializerOptions options = new();
        options.Converters.Add(new ExactStringConverter());
        // Each block is serialized by its runtime type, so properties of derived block types are
        // included. A null draft gives a null blocks value.
        JsonElement[]? blocks = draft?.Blocks
            .Select(b => JsonSerializer.SerializeToElement(b, b.GetType(), options))
            .ToArray();
        // The version is part of the hashed object, so changing Version changes every hash.
        JsonElement value = JsonSerializer.SerializeToElement(
            new
            {
                version = Version,
                text,
                blocks,
                settings,
                trigger = target,
                plainTable,
            },
            options);
        using MemoryStream stream = new();
        // The writer is disposed before ToArray, so its buffered output has been flushed into the
        // stream.
        using (Utf8JsonWriter writer = new(stream))
            Write(writer, value);
        // The result is 64 lowercase hex characters, the form that Seed and CanRecover expect.
        return Convert.ToHexString(SHA256.HashData(stream.ToArray())).ToLowerInvariant();
    }

    /// <summary>
    /// Object properties are sorted ordinally, so property order does not affect the hash. Arrays
    /// keep their order. String values are encoded again as Base64 of UTF-16, while property names
    /// are written unchanged. Numbers, booleans and nulls are copied as they are.
    /// </summary>
    private static void Write(Utf8JsonWriter w, JsonElement e)
    {
        switch (e.ValueKind)
        {
            case JsonValueKind.Object:
                w.WriteStartObject();
                foreach (JsonProperty p in e.EnumerateObject().OrderBy(x => x.Name, StringComparer.Ordinal))
                {
                    w.WritePropertyName(p.Name);
                    Write(w, p.Value);
                }
                w.WriteEndObject();
                break;
            case JsonValueKind.Array:
                w.WriteStartArray();
                foreach (JsonElement x in e.EnumerateArray()) Write(w, x);
                w.WriteEndArray();
                break;
            case JsonValueKind.String:
                string s = e.GetString()!;
                w.WriteStringValue(Convert.ToBase64String(ExactUTF16(s)));
                break;
            default: e.WriteTo(w); break;
        }
    }

    public static byte[] ExactUTF16(string text)
    {
        byte[] bytes = new byte[text.Length * 2];
        for (int i = 0; i < text.Length; i++) BinaryPrimitives.WriteUInt16LittleEndian(bytes.AsSpan(i * 2, 2), text[i]);
        return bytes;
    }

    /// <summary>
    /// Takes the first 8 decoded bytes (the first 16 hex characters) as a little-endian number. Hex
    /// that decodes to fewer than 8 bytes throws.
    /// </summary>
    public static ulong Seed(string binding) => BinaryPrimitives.ReadUInt64LittleEndian(Convert.FromHexString(binding).AsSpan(0, 8));

    /// <summary>
    /// Recovery is allowed only for a pending task that never declared mutation intent and whose
    /// stored binding equals this one by ordinal comparison.
    /// </summary>
    public static bool CanRecover(PendingFreeUseTaskInfo? p, string binding) =>
        p is not null && !p.MutationIntent && binding is not null && p.BindingHash == binding;

    public sealed record Publication(FreeUseStatus? Status, PendingFreeUseTaskInfo? Pending);

    public static Publication? ProjectCurrentPublication(
        LicenseClient client,
        string scope,
        FreeUseStatus? old,
        FreeUseStatus status)
    {
        // The scope is read before and after fetching the pending task. If it changed in between,
        // null is returned, so a pending task from another scope is never paired with this status.
        if (client.FreeUseTaskScope != scope) return null;
        PendingFreeUseTaskInfo? pending = client.PendingFreeUseTask();
        if (client.FreeUseTaskScope != scope) return null;
        return new Publication(Monotonic(old, status), pending);
    }

    /// <summary>
    /// Rejects inconsistent counts and keeps Used from moving backwards. The sum is taken as long,
    /// so values near int.MaxValue cannot overflow. Example: with Total 10 on both, an old Used of
    /// 4 against a current Used of 3 returns old, while a current Used of 5 returns current. A
    /// changed Total throws instead of merging.
    /// </summary>
    public static FreeUseStatus Monotonic(FreeUseStatus? old, FreeUseStatus current)
    {
        if (current.Total < 0 || current.Used < 0 || current.Remaining < 0 || (long)current.Used + current.Remaining != current.Total)
            throw new InvalidDataException("invalid_free_use_status");
        if (old is not null && old.Total != current.Total)
            throw new InvalidDataException("free_use_policy_changed_reconcile");
        return old is not null && old.Used > current.Used ? old : current;
    }
}

/// <summary>
/// Gates one job's use of a free-use grant. The volatile flags allow lock-free reads in the checks.
/// _claimed is set by BeginMutation's callback, _revoked stops later phases, and _finished makes
/// finishing happen once.
/// </summary>
public sealed class FreeUseJobAdmission
{
    private readonly FreeUseTaskOperation _operation;
    private readonly FreeUseGrant _grant;
    private readonly string _binding;
    private readonly Func<bool> _current;
    private readonly object _sync = new();
    private volatile bool _claimed;
    private volatile bool _revoked;
    private volatile bool _finished;

    public FreeUseJobAdmission(
        FreeUseTaskOperation operation,
        FreeUseGrant grant,
        string binding,
        Func<bool> current)
    {
        _operation = operation; _grant = grant; _binding = binding; _current = current;
    }

    public bool MutationIntent { get { lock (_sync) return _claimed; } }

    /// <summary>
    /// Runs without the lock. Scope, currency and revocation problems raise a cancellation, while a
    /// grant that disallows now, or a time at or past RefreshBy, raises task_grant_expired.
    /// </summary>
    public void RequirePreparation()
    {
        if (_revoked || _finished || !_current() || !_operation.IsCurrentScope)
            throw new OperationCanceledException();
        DateTimeOffset now = DateTimeOffset.UtcNow;
        if (!_grant.Allows(now) || now >= _grant.Token.RefreshBy)
            throw new InvalidOperationException("task_grant_expired");
    }

    /// <summary>
    /// Runs under _sync, so claiming cannot interleave with revocation or finishing. BeginMutation
    /// is called only while unclaimed, and its callback sets _claimed. The checks are repeated
    /// after the call, so a revocation or scope change during it still cancels.
    /// </summary>
    public void BeforeMutation()
    {
        lock (_sync)
        {
            if (_revoked || _finished || !_operation.IsCurrentScope || !_current()) throw new OperationCanceledException();
            DateTimeOffset now = DateTimeOffset.UtcNow;
            if (!_grant.Allows(now) || now >= _grant.Token.RefreshBy) throw new InvalidOperationException("task_grant_expired");
            if (!_claimed) _operation.BeginMutation(_binding, _ => _claimed = true);
            if (_revoked || !_operation.IsCurrentScope || !_current()) throw new OperationCanceledException();
        }
    }

    /// <summary>
    /// Requires an existing claim. Unlike the other checks, this one does not test operation scope.
    /// </summary>
    public void RequireClaim()
    {
        if (!_claimed || _revoked || _finished || !_current()) throw new OperationCanceledException();
        DateTimeOffset now = DateTimeOffset.UtcNow;
        if (!_grant.Allows(now) || now >= _grant.Token.RefreshBy) throw new InvalidOperationException("task_grant_expired");
    }

    /// <summary>
    /// Only sets the flag: it takes no lock and does not pause the operation.
    /// </summary>
    public void ClosePreparation() => _revoked = true;

    /// <summary>
    /// Pauses preparation only when nothing was claimed or finished. A claimed job is left for
    /// FinishAfterQuiescence.
    /// </summary>
    public void RevokePreparation()
    {
        ClosePreparation();
        lock (_sync)
        {
            _revoked = true;
            if (!_claimed && !_finished) _operation.PausePreparation();
        }
    }

    /// <summary>
    /// Calling this again does nothing. An unclaimed admission is left unfinished, so a call made
    /// after a later claim can still finish it.
    /// </summary>
    public void FinishAfterQuiescence()
    {
        lock (_sync)
        {
            if (_finished) return;
            if (_claimed)
            {
                _operation.Finish();
                _finished = true;
                _revoked = true;
            }
        }
    }
}

/// <summary>
/// _busy is 0 when free and 1 when held. TryEnter succeeds for a single caller until Exit resets
/// the flag, and Exit does not check who entered.
/// </summary>
public sealed class FreeUseRecoveryGate
{
    private int _busy;
    public bool IsBusy => Volatile.Read(ref _busy) != 0;
    public bool TryEnter() => Interlocked.CompareExchange(ref _busy, 1, 0) == 0;
    public void Exit() => Interlocked.Exchange(ref _busy, 0);
}

public sealed class FreeUseJobRetirement
{
    private readonly TypistCore.ITypingSession _session;
    private readonly FreeUseJobAdmission? _owner;

    public FreeUseJobRetirement(TypistCore.ITypingSession session, FreeUseJobAdmission? owner)
    {
        _session = session; _owner = owner;
    }

    /// <summary>
    /// With no owner, this only waits for quiescence.
    /// </summary>
    public async System.Threading.Tasks.Task FinishAfterQuiescenceAsync()
    {
        await _session.WaitForQuiescenceAsync().ConfigureAwait(false);
        _owner?.FinishAfterQuiescence();
    }
}
