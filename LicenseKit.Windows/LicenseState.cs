namespace LicenseKit;

/// <summary>Where the saved licence stands; only the states that AllowsUse let the program type.</summary>
public abstract record LicenseState
{
    private LicenseState() { }

    public virtual bool AllowsUse => false;

    /// <summary>No licence is saved.</summary>
    public sealed record None : LicenseState;

    /// <summary>A time-limited licence, valid until its entitlement ends.</summary>
    public sealed record Active(DateTimeOffset Until) : LicenseState
    { public override bool AllowsUse => true; }

    /// <summary>Past RefreshBy without a refresh: still usable offline until Until.</summary>
    public sealed record OfflineGrace(DateTimeOffset Until) : LicenseState
    { public override bool AllowsUse => true; }

    public sealed record NeedsRefresh(string Message) : LicenseState;

    public sealed record Expired(DateTimeOffset Ended) : LicenseState;

    public sealed record Lifetime : LicenseState
    { public override bool AllowsUse => true; }
}

/// <summary>
/// Judges a verified token at a moment. LastSeen is the latest time the program has run (a high-water
/// mark), and the later of it and now is the time judged, so turning the clock back gains nothing.
/// </summary>
public static class LicenseEvaluator
{
    /// <summary>How long a licence stays usable after RefreshBy while no refresh succeeds.</summary>
    public static readonly TimeSpan OfflineGracePeriod = TimeSpan.FromDays(7);

    public static LicenseState State(LicenseToken tok, DateTimeOffset now, DateTimeOffset? lastSeen)
    {
        if (tok.IsFreeUse) return new LicenseState.NeedsRefresh(LicenseLoc.T("许可信息无效，请重新激活"));
        var at = lastSeen is { } seen && seen > now ? seen : now;
        if (!tok.IsLifetime && at >= tok.EntitlementEnd) return new LicenseState.Expired(tok.EntitlementEnd);
        if (at < tok.RefreshBy)
            return tok.IsLifetime ? new LicenseState.Lifetime() : new LicenseState.Active(tok.EntitlementEnd);
        var graceEnd = tok.RefreshBy > DateTimeOffset.MaxValue - OfflineGracePeriod
            ? DateTimeOffset.MaxValue : tok.RefreshBy + OfflineGracePeriod;
        if (graceEnd > tok.EntitlementEnd) graceEnd = tok.EntitlementEnd;
        return at < graceEnd
            ? new LicenseState.OfflineGrace(graceEnd)
            : new LicenseState.NeedsRefresh(LicenseLoc.T("授权已超过可离线使用的期限，请联网刷新"));
    }
}
