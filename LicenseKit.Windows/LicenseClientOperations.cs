/*
 * Orders activation, token refresh and sign-out through one generation counter under a lock.
 * BeginActivation bumps the generation and marks activation pending, which makes RefreshSnapshot
 * return null. Commit and RejectRefresh act only if the generation is unchanged since the snapshot
 * and the stored token still matches. RejectRefresh and SignOut bump the generation, voiding every
 * outstanding snapshot.
 */
namespace LicenseKit.Windows;

internal sealed class LicenseClientOperations
{
    private readonly object _sync = new();
    private long _generation;
    private bool _activationPending;
    private bool _consumeOnceSupported;

    public long BeginActivation()
    {
        lock (_sync)
        {
            _activationPending = true;
            return ++_generation;
        }
    }

    public void EndActivation(long operation)
    {
        // Pending is cleared only if no later activation, rejection or sign-out has bumped the
        // generation.
        lock (_sync) { if (_generation == operation) _activationPending = false; }
    }

    public (long Generation, string Token)? RefreshSnapshot(Func<string?> read)
    {
        lock (_sync)
        {
            var token = _activationPending ? null : read();
            return token is null ? null : (_generation, token);
        }
    }

    public void Commit(long operation, string? expectedToken, Func<string?> currentToken, Action write)
    {
        lock (_sync)
        {
            // A null expectedToken skips the token check; on any mismatch nothing is written.
            if (_generation != operation || expectedToken is not null && currentToken() != expectedToken)
                throw new OperationCanceledException();
            write();
        }
    }

    public bool RejectRefresh(long operation, string expectedToken, Func<string?> currentToken, Action remove)
    {
        lock (_sync)
        {
            // Unlike Commit, a stale request returns false instead of throwing.
            if (_generation != operation || currentToken() != expectedToken) return false;
            _generation++;
            remove();
            return true;
        }
    }

    public void SignOut(Action remove)
    {
        lock (_sync) { _generation++; _activationPending = false; remove(); }
    }

    public void SetConsumeOnceSupported(bool value)
    {
        lock (_sync) _consumeOnceSupported = value;
    }

    public bool CanConsumeOnce()
    {
        lock (_sync) return _consumeOnceSupported;
    }
}
