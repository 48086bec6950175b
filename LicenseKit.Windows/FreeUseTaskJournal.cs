/*
 * Keeps at most one active free-use task per product and device, plus a floor holding the
 * highest-Used status seen. Both are stored as JSON through IFreeUseTaskStorage. Every public call
 * runs inside one storage transaction that decodes and validates the stored JSON, applies a pure
 * state change and writes the result back. A task is created by Open and marked sent by
 * BeginRequest. RecordReceipt marks it prepaid, ClaimMutation marks it possibly mutated, and Close
 * or DiscardUnsent clears it. Pause bumps a generation so that a ClaimMutation prepared earlier is
 * refused.
 */
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
namespace LicenseKit.Windows;
/// <summary>
/// TaskID is the SHA-256 hex of the internal request id, so callers never see the raw id.
/// MutationIntent mirrors MayHaveMutated and GrantKnown mirrors KnownPrepaid.
/// </summary>
public sealed record PendingFreeUseTaskInfo(
    string TaskID,
    string BindingHash,
    bool MutationIntent,
    bool RequestStarted,
    bool GrantKnown);
internal sealed record FreeUseTaskRecord(
    string RequestId,
    string BindingHash,
    bool KnownPrepaid = false,
    bool MayHaveMutated = false,
    long Generation = 0,
    bool RequestStarted = false);
internal sealed record FreeUseTaskState(int Version, string Product, string Device,
    FreeUseTaskRecord? Active = null, FreeUseStatus? Floor = null);
internal sealed class FreeUseTaskJournal
{
    private readonly IFreeUseTaskStorage storage;
    private readonly string product;
    private readonly string device;
    public FreeUseTaskJournal(IFreeUseTaskStorage storage, string product, string device)
    { this.storage = storage; this.product = product; this.device = device; }
    private FreeUseTaskState Decode(string? json)
    {
        FreeUseTaskState state;
        try
        {
            // A null JSON value means nothing has been stored yet and yields an empty version-1
            // state.
            state = json is null
                ? new FreeUseTaskState(1, product, device, null, null)
                : JsonSerializer.Deserialize<FreeUseTaskState>(json)
                    ?? throw new InvalidDataException("task_journal_unreadable");
        }
        catch (JsonException e) { throw new InvalidDataException("task_journal_unreadable", e); }
        // State written for another product, device or version is rejected rather than reused.
        if (state.Version != 1 || state.Product != product || state.Device != device)
            throw new InvalidDataException("task_journal_scope_or_version_changed");
        if (state.Active is { } a && (!Guid.TryParseExact(a.RequestId, "N", out _) || !ValidBinding(a.BindingHash) || a.Generation < 0))
            throw new InvalidDataException("task_journal_invalid_identity");
        if (state.Floor is { } floor) ValidateStatus(floor);
        return state;
    }
    /// <summary>
    /// Even read-only calls such as Pending and Read go through here, so they also write the state
    /// back.
    /// </summary>
    private T Update<T>(Func<FreeUseTaskState, (FreeUseTaskState State, T Value)> update) =>
        storage.Transaction(json =>
        {
            var result = update(Decode(json));
            return (JsonSerializer.Serialize(result.State), result.Value);
        });
    /// <summary>
    /// Requires exactly 64 lowercase hex characters, so an uppercase digest is rejected.
    /// </summary>
    internal static bool ValidBinding(string binding) =>
        binding is { Length: 64 } && binding.All(c => c is >= '0' and <= '9' or >= 'a' and <= 'f');
    private static void ValidateStatus(FreeUseStatus s)
    {
        // The sum is widened to long so large counts cannot wrap before being compared with Total.
        if (s.Total < 0 || s.Used < 0 || s.Remaining < 0 || (long)s.Used + s.Remaining != s.Total)
            throw new InvalidDataException("invalid_free_use_status");
    }
    private static FreeUseTaskState Apply(FreeUseTaskState s, FreeUseStatus status)
    {
        ValidateStatus(status);
        // The floor only moves forward. With a floor Used of 3, a status with Used 2 is ignored
        // and one with Used 5 replaces it. A changed Total throws instead.
        if (s.Floor is { } current && current.Total != status.Total) throw new InvalidDataException("free_use_policy_changed_reconcile");
        if (s.Floor is not null && status.Used <= s.Floor.Used) return s;
        return s with { Floor = status };
    }
    internal static string PublicTaskID(FreeUseTaskRecord a) =>
        Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(a.RequestId))).ToLowerInvariant();
    public PendingFreeUseTaskInfo? Pending() => Update(s =>
        (s, s.Active is { } a ? new PendingFreeUseTaskInfo(PublicTaskID(a), a.BindingHash, a.MayHaveMutated, a.RequestStarted, a.KnownPrepaid) : null));
    public FreeUseTaskRecord Recover(string taskID, string binding) => Update(s =>
    {
        var a = s.Active ?? throw new InvalidOperationException("task_abandoned_or_finished");
        if (PublicTaskID(a) != taskID || a.BindingHash != binding) throw new InvalidOperationException("task_binding_changed");
        return (s, a);
    });
    public IDisposable GuardDefaultConsume() => storage.GuardDefaultConsume(json =>
    {
        if (Decode(json).Active is not null) throw new InvalidOperationException("pending_task_must_reconcile");
    });
    public FreeUseTaskRecord Open(string binding) => Update(s =>
    {
        if (!ValidBinding(binding)) throw new ArgumentException("invalid_task_binding", nameof(binding));
        // Opening again with the same binding returns the existing record unchanged, while a
        // different binding is refused until the pending task is resolved.
        if (s.Active is { } a)
            return a.BindingHash == binding ? (s, a) : throw new InvalidOperationException("pending_task_must_reconcile");
        var a2 = new FreeUseTaskRecord(Guid.NewGuid().ToString("N"), binding);
        return (s with { Active = a2 }, a2);
    });
    public FreeUseTaskRecord Read(string id) => Update(s => (s, Require(s, id)));
    public FreeUseTaskRecord BeginRequest(string id) => Update(s =>
    {
        var a = Require(s, id);
        // Once a task may have mutated, its request id cannot be sent again.
        if (a.MayHaveMutated) throw new InvalidOperationException("mutation_or_landing_unknown_no_reuse");
        a = a with { RequestStarted = true };
        return (s with { Active = a }, a);
    });
    public void DiscardUnsent(string id) => Update<bool>(s =>
    {
        // A task can only be dropped before its request was started, since after that the outcome
        // is unknown.
        if (Require(s, id).RequestStarted) throw new InvalidOperationException("outcome_unknown_reconcile_same_id_first");
        return (s with { Active = null }, true);
    });
    private static FreeUseTaskRecord Require(FreeUseTaskState s, string id) =>
        s.Active is { } a && a.RequestId == id ? a : throw new InvalidOperationException("task_abandoned_or_finished");
    public FreeUseStatus RecordReceipt(string id, FreeUseStatus status) =>
        Update(s =>
        {
            s = Apply(s, status);
            // A receipt for a different id still advances the floor but sets no task flag.
            if (s.Active is { } a && a.RequestId == id) s = s with { Active = a with { KnownPrepaid = true } };
            return (s, s.Floor!);
        });
    public FreeUseStatus RecordStatus(FreeUseStatus status) =>
        Update(s => (s = Apply(s, status), s.Floor!));
    public FreeUseStatus Balance() => Update(s => (s, s.Floor!));
    public void Pause(string id) => Update<bool>(s =>
    {
        // Generation is checked arithmetic, so it throws OverflowException rather than wrapping.
        var a = Require(s, id); checked { a = a with { Generation = a.Generation + 1 }; }
        return (s with { Active = a }, true);
    });
    public void ClaimMutation(string id, string binding, long generation) => Update<bool>(s =>
    {
        var a = Require(s, id);
        if (a.BindingHash != binding) throw new InvalidOperationException("task_binding_changed");
        if (a.Generation != generation) throw new InvalidOperationException("preparation_generation_changed");
        // A mutation can be claimed only after a receipt and only once.
        if (!a.KnownPrepaid || a.MayHaveMutated) throw new InvalidOperationException("mutation_or_landing_unknown_no_reuse");
        return (s with { Active = a with { MayHaveMutated = true } }, true);
    });
    public void Close(string id, bool requireMutation) => Update<bool>(s =>
    {
        var a = Require(s, id);
        // With requireMutation the task must be marked as possibly mutated. Without it, the task
        // must be prepaid and not yet mutated.
        if (requireMutation ? !a.MayHaveMutated : !a.KnownPrepaid || a.MayHaveMutated) throw new InvalidOperationException("outcome_unknown_reconcile_same_id_first");
        return (s with { Active = null }, true);
    });
}
