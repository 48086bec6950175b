/*
 * Manages one task's prepaid free-use grant from its purchase through to the start of its
 * mutation. ObtainAsync checks the journal record, consumes a grant and records the receipt and
 * status. It keeps the grant only if nothing paused or closed the task meanwhile and the client's
 * product and device still match. BeginMutation durably claims the record before giving the grant
 * to the caller's callback. Pause, discard, abandon and finish each bump an in-memory generation
 * and drop any held grant, so an ObtainAsync still in flight cannot store a stale grant.
 */
using System.Collections.Concurrent;
using System.Security.Cryptography;

namespace LicenseKit.Windows;

public sealed record FreeUseTaskResult(
    bool CanWrite,
    bool PrepaidForSameTask,
    FreeUseStatus LastKnownStatus,
    bool BalanceRefreshPending,
    FreeUseGrant? PreparationGrant);

/// <summary>Owns a directly prepared non-resumable mutation; no-op results are retryable outside it.</summary>
public sealed class FreeUseTaskOperation
{
    private readonly LicenseClient _client;
    private readonly FreeUseTaskJournal _journal;
    private readonly FreeUseTaskRecord _identity;
    private readonly string _product;
    private readonly string _device;
    private readonly object _sync = new();
    private FreeUseGrant? _grant;
    /// <summary>
    /// Bumped by every pause or close; ObtainAsync compares its snapshot to detect interruption
    /// across its awaits.
    /// </summary>
    private long _generation;
    /// <summary>
    /// Journal generation the held grant was obtained under; BeginMutation passes it to
    /// ClaimMutation.
    /// </summary>
    private long _grantGeneration;
    internal Func<DateTimeOffset> Now { get; set; } = () => DateTimeOffset.UtcNow;

    internal FreeUseTaskOperation(LicenseClient client, FreeUseTaskJournal journal,
        FreeUseTaskRecord identity, string product, string device)
    { _client = client; _journal = journal; _identity = identity; _product = product; _device = device; }

    public bool IsCurrentScope => _client.FreeUseTaskScope == _product + ":" + _device;
    public string TaskID => FreeUseTaskJournal.PublicTaskID(_identity);

    /// <summary>
    /// Throws if the stored binding hash differs from this operation's identity or the journal
    /// marks the record as possibly mutated; otherwise returns the record.
    /// </summary>
    private FreeUseTaskRecord RequireUnused()
    {
        var current = _journal.Read(_identity.RequestId);
        if (current.BindingHash != _identity.BindingHash)
            throw new InvalidOperationException("task_binding_changed");
        if (current.MayHaveMutated)
            throw new InvalidOperationException("mutation_or_landing_unknown_no_reuse");
        return current;
    }

    /// <summary>
    /// Timestamps must be ordered IssuedAt &lt;= RefreshBy &lt;= EntitlementEnd, the grant must
    /// allow now, and now must be strictly before RefreshBy, so a token whose RefreshBy equals now
    /// is already invalid.
    /// </summary>
    private bool Valid(FreeUseGrant grant)
    {
        var now = Now();
        return grant.Token.IssuedAt <= grant.Token.RefreshBy
            && grant.Token.RefreshBy <= grant.Token.EntitlementEnd
            && grant.Allows(now) && now < grant.Token.RefreshBy;
    }

    public async Task<FreeUseTaskResult> ObtainAsync()
    {
        long generation;
        long persistedGeneration;
        lock (_sync)
        {
            RequireUnused(); persistedGeneration = _journal.BeginRequest(_identity.RequestId).Generation;
            _grant = null; generation = _generation;
        }
        // The lock is released across the network calls, so PausePreparation or a close can run
        // meanwhile.
        var grant = await _client.ConsumeTaskAsync(_identity, _product, _device);
        _journal.RecordReceipt(_identity.RequestId, grant.Status);
        var pending = false;
        // A failed status refresh does not fail the obtain; it is only reported as
        // BalanceRefreshPending.
        try { var status = await _client.TaskStatusAsync(_product, _device); _journal.RecordStatus(status); }
        catch (Exception) { pending = true; }
        lock (_sync)
        {
            FreeUseTaskRecord? current;
            // A record that cannot be read counts as not prepaid, so no grant is kept.
            try { current = _journal.Read(_identity.RequestId); } catch (InvalidOperationException) { current = null; }
            var prepayment = current is not null && !current.MayHaveMutated && Valid(grant);
            // PrepaidForSameTask can be true while CanWrite is false, for example when a pause
            // bumped the generation during the awaits.
            var usable = prepayment && generation == _generation
                && current!.Generation == persistedGeneration
                && _client.Configuration.Product == _product && _client.DeviceHash == _device;
            _grant = usable ? grant : null;
            if (usable) _grantGeneration = persistedGeneration;
            return new FreeUseTaskResult(usable, prepayment, _journal.Balance(), pending, usable ? grant : null);
        }
    }

    public void PausePreparation()
    {
        lock (_sync) { _generation++; _grant = null; _journal.Pause(_identity.RequestId); }
    }

    public void BeginMutation(string bindingHash, Action<FreeUseGrant> invokeOwnedNativeSession)
    {
        ArgumentNullException.ThrowIfNull(invokeOwnedNativeSession);
        lock (_sync)
        {
            RequireUnused();
            if (bindingHash != _identity.BindingHash)
                throw new InvalidOperationException("task_binding_changed");
            if (_client.Configuration.Product != _product || _client.DeviceHash != _device)
                throw new InvalidOperationException("task_scope_changed");
            var grant = _grant;
            if (grant is null || !Valid(grant)) throw new InvalidOperationException("no_current_task_grant");
            // Durable claim happens before the prepayment can be used.
            _journal.ClaimMutation(_identity.RequestId, bindingHash, _grantGeneration);
            _grant = null;
            // The callback runs inside the lock, so every other method on this operation waits
            // until it returns.
            invokeOwnedNativeSession(grant);
        }
    }

    public void DiscardUnsentTask()
    { lock (_sync) { _journal.DiscardUnsent(_identity.RequestId); _generation++; _grant = null; } }

    public void AbandonKnownPrepaidTask()
    { lock (_sync) { _journal.Close(_identity.RequestId, false); _generation++; _grant = null; } }

    /// <summary>Close only after the final mutation action has durably succeeded.</summary>
    public void Finish()
    { lock (_sync) { _journal.Close(_identity.RequestId, true); _generation++; _grant = null; } }
}
