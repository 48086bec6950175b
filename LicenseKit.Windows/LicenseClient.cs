/*
 * Talks to a licensing web service, checks each returned signed token against the configured
 * public key, the device hash and the product, and keeps the results in a storage object. All
 * network calls go through PostAsync. It retries once after a connection failure when allowed, and
 * it turns any JSON body not marked ok into a ServiceException. Redeem, verify-code and refresh
 * hand their tokens to Save, which does not write directly but passes the write to the shared
 * operations object along with an operation number and the expected current token. Free-use calls
 * learn from the status reply whether request-id consumption is available. The task methods need a
 * storage that also implements IFreeUseTaskStorage, and they recheck the product and device scope
 * after awaits. Orders are tracked under stored keys and settled through OrderSettlement, which
 * may redeem a purchased code.
 */
using System.Net.Http.Json;
using System.Text;
using System.Text.Json;
using LicenseKit;

namespace LicenseKit.Windows;

public sealed class LicenseClient
{
    private readonly Config _config;
    /// <summary>
    /// Shared by every public call. It holds the consume-once support flag set by
    /// RequestFreeUseStatusAsync, the activation operation numbers used by Save, and the refresh
    /// snapshots.
    /// </summary>
    private readonly LicenseClientOperations _operations = new();
    private readonly ILicenseClientStorage _store;
    private readonly HttpClient _http;
    /// <summary>
    /// Called on every read of DeviceHash with no caching. The hash can therefore differ between
    /// two reads, and RequireTaskScope compares against it for that reason.
    /// </summary>
    private readonly Func<string> _identifyDevice;

    public LicenseClient(Config config, LicenseStore? store = null)
    {
        _config = config;
        // The lambda captures the concrete LicenseStore, so DeviceIdentity.Hash receives it even
        // though the field is typed as the interface.
        var realStore = store ?? new LicenseStore(config.StorageName);
        _store = realStore;
        _identifyDevice = () => DeviceIdentity.Hash(config.Product, realStore);
        // Cookies are off and requests time out after 15 seconds. A timeout shows up as
        // TaskCanceledException, which PostAsync reports as an offline error.
        _http = new HttpClient(new HttpClientHandler { UseCookies = false })
        { Timeout = TimeSpan.FromSeconds(15) };
    }

    /// <summary>
    /// Takes any storage, HTTP client and device function. _operations is still created fresh by
    /// its field initializer.
    /// </summary>
    internal LicenseClient(Config config, ILicenseClientStorage store,
        HttpClient http, Func<string> identifyDevice)
    {
        _config = config;
        _store = store;
        _http = http;
        _identifyDevice = identifyDevice;
    }

    public Config Configuration => _config;

    private FreeUseTaskJournal? TaskJournal()
    {
        // Returns null when the store lacks task support, so callers that use ?. simply skip the
        // journal.
        if (_store is not IFreeUseTaskStorage storage) return null;
        return new FreeUseTaskJournal(storage, _config.Product, DeviceHash);
    }
    public FreeUseTaskOperation OpenFreeUseTask(string bindingHash)
    {
        // CanConsumeOnce depends on an earlier status request having reported the capability, so a
        // free-use status call must come first.
        if (!_operations.CanConsumeOnce()) throw new InvalidOperationException("consume_once_required");
        if (_store is not IFreeUseTaskStorage storage) throw new InvalidOperationException("protected_task_storage_required");
        var identity = _config.Product; var device = DeviceHash;
        var journal = new FreeUseTaskJournal(storage, identity, device);
        // The product and device are read once and passed along, so the operation can later detect
        // that either has changed.
        return new FreeUseTaskOperation(this, journal, journal.Open(bindingHash), identity, device);
    }
    public PendingFreeUseTaskInfo? PendingFreeUseTask()
    {
        var identity = _config.Product; var device = DeviceHash;
        // The pending task is read before the scope check. If the device hash changed meanwhile,
        // the method throws instead of returning a task from another scope.
        var task = TaskJournal()?.Pending();
        RequireTaskScope(identity, device);
        return task;
    }
    public FreeUseTaskOperation RecoverFreeUseTask(string taskID, string bindingHash)
    {
        if (!_operations.CanConsumeOnce()) throw new InvalidOperationException("consume_once_required");
        if (_store is not IFreeUseTaskStorage storage) throw new InvalidOperationException("protected_task_storage_required");
        var identity = _config.Product; var device = DeviceHash;
        var journal = new FreeUseTaskJournal(storage, identity, device);
        var task = journal.Recover(taskID, bindingHash);
        RequireTaskScope(identity, device);
        return new FreeUseTaskOperation(this, journal, task, identity, device);
    }
    /// <summary>
    /// For example, product "demo" and device hash "ab12" give "demo:ab12".
    /// </summary>
    public string FreeUseTaskScope => $"{_config.Product}:{DeviceHash}";

    public async Task<FreeUseStatus> ReconciledFreeUseStatusAsync()
    {
        var identity = _config.Product; var device = DeviceHash;
        // The status request runs before the storage check, so it reaches the network and updates
        // consume-once support even when the method then throws.
        var status = await TaskStatusAsync(identity, device);
        if (_store is not IFreeUseTaskStorage storage) throw new InvalidOperationException("protected_task_storage_required");
        var journal = new FreeUseTaskJournal(storage, identity, device);
        return journal.RecordStatus(status);
    }
    internal async Task<FreeUseStatus> TaskStatusAsync(string product, string device)
    {
        // The scope is checked both before and after the await, because the device hash may change
        // while the request is in flight.
        RequireTaskScope(product, device);
        var status = await RequestFreeUseStatusAsync(device);
        RequireTaskScope(product, device);
        return status;
    }
    private void RequireTaskScope(string product, string device)
    {
        if (_config.Product != product || DeviceHash != device)
            throw new InvalidOperationException("task_scope_changed");
    }
    internal async Task<FreeUseGrant> ConsumeTaskAsync(FreeUseTaskRecord task, string product, string device)
    {
        if (!_operations.CanConsumeOnce()) throw new InvalidOperationException("pending_protocol_unavailable");
        RequireTaskScope(product, device);
        // Retrying is allowed because a retry resends the same stored RequestId instead of a new
        // one.
        var j = await PostAsync("free-use", new
        {
            op = "consume-once",
            product,
            deviceHash = device,
            requestId = task.RequestId,
        }, canRetry: true);
        // The reply counts only if it echoes this task's exact RequestId, carries a string token
        // and parses as a status. Anything else is a BadResponse.
        if (j.TryGetProperty("requestId", out var requestID)
            && requestID.ValueKind == JsonValueKind.String
            && requestID.GetString() == task.RequestId
            && j.TryGetProperty("token", out var tokenProperty)
            && tokenProperty.ValueKind == JsonValueKind.String
            && FreeUseStatus.FromJson(j) is { } status)
        {
            var token = LicenseVerifier.Verify(tokenProperty.GetString()!, _config.PublicKey, device, product);
            RequireTaskScope(product, device);
            return FreeUseGrant.From(token, status) ?? throw ServiceException.BadResponse();
        }
        throw ServiceException.BadResponse();
    }

    public string DeviceHash => _identifyDevice();

    public RedeemCode.Parsed ParseRedeemCode(string raw) => RedeemCode.Parse(raw, _config.CodePrefix);
    public string RedeemPlaceholder => RedeemCode.Placeholder(_config.CodePrefix);
    public string? SavedSubject => _store.Subject();
    /// <summary>
    /// True only for a saved subject with the exact, case-sensitive prefix "redeem:", such as
    /// "redeem:ABC".
    /// </summary>
    public bool IsRedeemCode => SavedSubject is { } s && s.StartsWith("redeem:", StringComparison.Ordinal);

    public void NoteRun(DateTimeOffset? now = null)
    {
        var t = now ?? DateTimeOffset.UtcNow;
        var last = _store.LastSeen();
        // The last-seen time never moves backward. If 10:00 is stored and t is 09:00, nothing is
        // written.
        if (last is { } l && l > t) return;
        _store.RecordLastSeen(t);
    }

    public (LicenseState State, LicenseToken? Token) CurrentState(DateTimeOffset? now = null)
    {
        var jwt = _store.Token();
        if (jwt is null) return (new LicenseState.None(), null);
        try
        {
            // Any failure here, in verification or in evaluation, yields NeedsRefresh with a null
            // token instead of an exception.
            var tok = LicenseVerifier.Verify(jwt, _config.PublicKey, DeviceHash, _config.Product);
            return (LicenseEvaluator.State(tok, now ?? DateTimeOffset.UtcNow, _store.LastSeen()), tok);
        }
        catch (Exception)
        {
            return (new LicenseState.NeedsRefresh(LicenseLoc.T("许可信息无效，请重新激活")), null);
        }
    }

    public async Task<LicenseToken> RedeemAsync(string raw)
    {
        switch (ParseRedeemCode(raw))
        {
            case RedeemCode.Parsed.Invalid i: throw ServiceException.License(i.Reason);
            case RedeemCode.Parsed.Valid v:
                // The activation starts before the request and ends in finally, even when the
                // request or Save throws. Its number lets Save tie the commit to this activation.
                var operation = _operations.BeginActivation();
                try
                {
                    return Save(await PostAsync("redeem",
                        new { product = _config.Product, code = v.Body, deviceHash = DeviceHash }), operation);
                }
                finally { _operations.EndActivation(operation); }
            default: throw ServiceException.License(LicenseLoc.T("兑换码格式不对"));
        }
    }

    public async Task<string?> RequestCodeAsync(string email)
    {
        var j = await PostAsync("request-code", new { product = _config.Product, email });
        return j.TryGetProperty("devCode", out var dev) ? dev.GetString() : null;
    }

    public async Task<LicenseToken> VerifyCodeAsync(string email, string code)
    {
        var operation = _operations.BeginActivation();
        try
        {
            var j = await PostAsync("verify-code",
                new { product = _config.Product, email, code, deviceHash = DeviceHash });
            return Save(j, operation);
        }
        finally { _operations.EndActivation(operation); }
    }

    public async Task<LicenseToken> RefreshAsync()
    {
        // The snapshot pairs a generation with the token read through the store accessor. When
        // there is none, the call is treated as cancelled.
        var bound = _operations.RefreshSnapshot(_store.Token);
        if (bound is not { } snapshot) throw new OperationCanceledException();
        return await RefreshAsync(snapshot);
    }

    private async Task<LicenseToken> RefreshAsync((long Generation, string Token) snapshot)
    {
        var j = await PostAsync("refresh", new { token = snapshot.Token, deviceHash = DeviceHash });
        // Passing the snapshot token as expectedToken lets the commit compare it with whatever is
        // stored by the time the reply arrives.
        return Save(j, snapshot.Generation, snapshot.Token);
    }

    public async Task<string?> RefreshIfNeededAsync(DateTimeOffset? now = null)
    {
        var t = now ?? DateTimeOffset.UtcNow;
        var (state, tok) = CurrentState(t);
        // None and Expired never refresh. NeedsRefresh and OfflineGrace always try. Other states
        // wait until 24 hours before RefreshBy, so with RefreshBy at noon on day 10 the refresh
        // starts at noon on day 9.
        switch (state)
        {
            case LicenseState.None:
            case LicenseState.Expired:
                return null;
            case LicenseState.NeedsRefresh or LicenseState.OfflineGrace:
                break;
            default:
                if (tok is null || t < tok.RefreshBy.AddHours(-24)) return null;
                break;
        }
        var snapshot = _operations.RefreshSnapshot(_store.Token);
        if (snapshot is not { } bound) return null;
        // A null return means there is nothing to show the user, whether the refresh succeeded or
        // was skipped.
        try { await RefreshAsync(bound); return null; }
        catch (ServiceException e) when (e.IsDefinitiveRejection)
        {
            try
            {
                // After a definitive rejection, the stored license is cleared through
                // RejectRefresh. The server message is returned only when that call reports true.
                return _operations.RejectRefresh(bound.Generation, bound.Token, _store.Token, _store.SignOut)
                    ? e.Message : null;
            }
            catch (IOException)
            {
                // Cleanup failed with an I/O error, so the rejection message is returned with a
                // note that local records remain.
                return e.Message + " " + LicenseLoc.T("授权已失效，但本机记录未能完全清理。请检查文件夹权限后重试。");
            }
        }
        catch (Exception) { return null; }
    }

    public void SignOut() => _operations.SignOut(_store.SignOut);

    public Task<FreeUseStatus> FreeUseStatusAsync() => RequestFreeUseStatusAsync(DeviceHash);

    private async Task<FreeUseStatus> RequestFreeUseStatusAsync(string device)
    {
        var j = await PostAsync("free-use", new { op = "status", product = _config.Product, deviceHash = device });
        if (FreeUseStatus.FromJson(j) is not { } status) throw ServiceException.BadResponse();
        // Consume-once is supported only if capabilities is an array containing the exact string
        // "consume-request-id-v1". Any other shape clears the flag.
        var supportsConsumeOnce = j.TryGetProperty("capabilities", out var capabilities)
            && capabilities.ValueKind == JsonValueKind.Array
            && capabilities.EnumerateArray().Any(x => x.ValueKind == JsonValueKind.String && x.GetString() == "consume-request-id-v1");
        _operations.SetConsumeOnceSupported(supportsConsumeOnce);
        return status;
    }

    public async Task<FreeUseGrant> ConsumeFreeUseAsync()
    {
        // Null when the store has no task support. Otherwise the guard is disposed when the method
        // exits, whether it returns or throws.
        using var taskGuard = TaskJournal()?.GuardDefaultConsume();
        var once = _operations.CanConsumeOnce();
        // A 32-character hex id without dashes, sent only in consume-once mode.
        var requestId = Guid.NewGuid().ToString("N");
        object payload = once
            ? new { op = "consume-once", product = _config.Product, deviceHash = DeviceHash, requestId }
            : new { op = "consume", product = _config.Product, deviceHash = DeviceHash };
        // Only consume-once may retry, since the plain consume payload carries no request id to
        // match a repeated call.
        var j = await PostAsync("free-use", payload, canRetry: once);
        if (once && (!j.TryGetProperty("requestId", out var echoedRequestId) || echoedRequestId.ValueKind != JsonValueKind.String || echoedRequestId.GetString() != requestId))
            throw ServiceException.BadResponse();
        string jwt;
        if (j.TryGetProperty("token", out var tokenProperty)
            && tokenProperty.GetString() is { } tokenValue
            && FreeUseStatus.FromJson(j) is { } status)
        { jwt = tokenValue; }
        else { throw ServiceException.BadResponse(); }
        LicenseToken token;
        // A failed verification becomes a license-type ServiceException, so callers see a single
        // exception type.
        try { token = LicenseVerifier.Verify(jwt, _config.PublicKey, DeviceHash, _config.Product); }
        catch (LicenseException e) { throw ServiceException.License(e.Message); }
        return FreeUseGrant.From(token, status) ?? throw ServiceException.BadResponse();
    }

    public async Task<PurchaseInfo> PurchaseInfoAsync()
        => PurchaseInfo.FromJson(await PostAsync("purchase", new { product = _config.Product }));

    /// <summary>
    /// The in-progress order id and the purchased code are kept under the store keys "order.id" and
    /// "order.code".
    /// </summary>
    public string? SavedOrderId => _store.Get("order.id");
    public string? PurchasedCode => _store.Get("order.code");

    public async Task<OrderUpdate> CreateOrderAsync()
    {
        // This overload sends op = "create", while the overload that takes a payment method sends
        // action = "create".
        var j = await PostAsync("order", new { op = "create", product = _config.Product, deviceHash = DeviceHash });
        return await ApplyOrderAsync(j);
    }

    public async Task<OrderUpdate> CreateOrderAsync(string method)
    {
        var j = await PostAsync("order", new
        { action = "create", product = _config.Product, deviceHash = DeviceHash, method });
        return await ApplyOrderAsync(j);
    }

    public async Task<Uri> CardCheckoutAsync()
    {
        // Both checkout and the order actions require an order id saved by an earlier create or
        // settlement.
        var id = SavedOrderId ?? throw ServiceException.License(LicenseLoc.T("没有进行中的订单"));
        JsonElement j;
        try
        {
            j = await PostAsync("checkout",
            new { product = _config.Product, deviceHash = DeviceHash, orderId = id });
        }
        catch (ServiceException e) when (e.Code == "order_not_found") { ForgetOrder(); throw; }
        // The URL must be an absolute string URI accepted by IsSafeCheckoutUrl, which is given the
        // AllowLocalCheckout setting.
        if (!j.TryGetProperty("url", out var u) || u.ValueKind != JsonValueKind.String
            || !Uri.TryCreate(u.GetString(), UriKind.Absolute, out var result)
            || !PurchaseText.IsSafeCheckoutUrl(result, _config.AllowLocalCheckout)) throw ServiceException.BadResponse();
        return result;
    }

    public async Task<OrderUpdate> ClaimOrderPaidAsync()
    {
        // A wrong_method error is re-raised under the code wrong_method_claim, so callers can tell
        // it apart from other order errors.
        try { return await OrderRequestAsync("claim"); }
        catch (ServiceException e) when (e.Code == "wrong_method")
        { throw ServiceException.Server("wrong_method_claim", e.Message); }
    }

    public Task<OrderUpdate> SyncOrderAsync() => OrderRequestAsync("status");

    /// <summary>Drop any in-progress order.</summary>
    public void ForgetOrder() => _store.Remove("order.id");

    private async Task<OrderUpdate> OrderRequestAsync(string action)
    {
        var id = SavedOrderId ?? throw ServiceException.License(LicenseLoc.T("没有进行中的订单"));
        try
        {
            var j = await PostAsync("order",
                new { action, product = _config.Product, deviceHash = DeviceHash, orderId = id });
            return await ApplyOrderAsync(j);
        }
        catch (ServiceException e) when (e.Code == "order_not_found") { ForgetOrder(); throw; }
    }

    private async Task<OrderUpdate> ApplyOrderAsync(JsonElement body)
    {
        // The settlement gets a lifetime-license check, a key writer in which a null value removes
        // the key, and a redeem callback for purchased codes.
        var settlement = await OrderSettlement.SettleAsync(
            body,
            _config.Product,
            () => CurrentState().State is LicenseState.Lifetime,
            (value, key) => { if (value is null) _store.Remove(key); else _store.Set(key, value); },
            code => RedeemAsync(code))
            ?? throw ServiceException.BadResponse();
        return new OrderUpdate(settlement.Order, settlement.Contact, settlement.Activated)
        { RedeemError = settlement.RedeemError };
    }

    private LicenseToken Save(JsonElement body, long operation, string? expectedToken = null)
    {
        string jwt;
        // The token must be a JSON string. A missing or null token is a BadResponse.
        if (body.TryGetProperty("token", out var tokenProperty) && tokenProperty.GetString() is { } tokenValue)
        { jwt = tokenValue; }
        else { throw ServiceException.BadResponse(); }

        LicenseToken tok;
        try { tok = LicenseVerifier.Verify(jwt, _config.PublicKey, DeviceHash, _config.Product); }
        catch (LicenseException e) { throw ServiceException.License(e.Message); }
        // The write runs inside Commit with the operation number or generation and the expected
        // token, so _operations sees the current stored token before the save and NoteRun run.
        _operations.Commit(operation, expectedToken, _store.Token, () =>
        {
            _store.SaveLicense(jwt, tok.Subject);
            NoteRun();
        });
        return tok;
    }

    /// <summary>
    /// canRetry is true by default. Only the first HttpRequestException is retried, after 300 ms. A
    /// timeout on the first attempt, or any failure on the second, becomes an Offline error.
    /// </summary>
    private async Task<JsonElement> PostAsync(string path, object payload, bool canRetry = true)
    {
        HttpResponseMessage response;
        try { response = await _http.PostAsJsonAsync(new Uri(_config.BaseUrl, path), payload); }
        catch (HttpRequestException) when (canRetry)
        {
            await Task.Delay(300);
            try { response = await _http.PostAsJsonAsync(new Uri(_config.BaseUrl, path), payload); }
            catch (Exception e) when (e is HttpRequestException or TaskCanceledException)
            { throw ServiceException.Offline(e.Message); }
        }
        catch (HttpRequestException e) { throw ServiceException.Offline(e.Message); }
        catch (TaskCanceledException e) { throw ServiceException.Offline(e.Message); }

        using (response)
        {
            JsonElement body;
            // Bodies that are unreadable or not JSON, and JSON that is not an object, all map to
            // BadResponse.
            try { body = await response.Content.ReadFromJsonAsync<JsonElement>(); }
            catch (Exception) { throw ServiceException.BadResponse(); }
            if (body.ValueKind != JsonValueKind.Object) throw ServiceException.BadResponse();
            // Success requires "ok" to be the literal true. A string "true" or a missing field
            // counts as an error.
            if (!(body.TryGetProperty("ok", out var ok) && ok.ValueKind == JsonValueKind.True))
            {
                // The error code falls back to "unknown". The message falls back to a localized
                // text that includes the HTTP status code.
                var code = body.TryGetProperty("error", out var e) ? e.GetString() ?? "unknown" : "unknown";
                var msg = body.TryGetProperty("message", out var m) ? m.GetString() ?? ""
                    : LicenseLoc.F("授权服务返回了错误（HTTP {0}）", (int)response.StatusCode);
                throw ServiceException.Server(code, msg);
            }
            return body;
        }
    }

    public sealed record Config(string Product, string CodePrefix, Uri BaseUrl,
        byte[] PublicKey, string StorageName)
    {
        public bool AllowLocalCheckout { get; init; }
        /// <summary>
        /// A trailing slash is forced, because new Uri(base, path) replaces the last segment when
        /// it is missing. A base ending in "/v1" then yields "/v1/redeem" instead of "/redeem".
        /// </summary>
        public static Uri NormalizeBaseUrl(string url) => new(url.TrimEnd('/') + "/");
    }

    public sealed class ServiceException : Exception
    {
        public string? Code { get; }
        public bool IsOffline { get; }

        /// <summary>
        /// Code is set only for server errors. Offline, bad-response and license errors leave it
        /// null.
        /// </summary>
        private ServiceException(string message, string? code, bool offline)
            : base(message) { Code = code; IsOffline = offline; }

        public static ServiceException Offline(string m) => new(LicenseLoc.F("无法连接授权服务：{0}", m), null, true);
        public static ServiceException Server(string code, string message)
            => new(LicenseLoc.ServerMessage(code, message), code, false);
        public static ServiceException BadResponse() => new(LicenseLoc.T("授权服务返回了无法识别的内容"), null, false);
        public static ServiceException License(string message) => new(message, null, false);

        /// <summary>
        /// Only server errors can count as definitive, and only when LicenseRejection.IsDefinitive
        /// accepts the code.
        /// </summary>
        public bool IsDefinitiveRejection => Code is { } code && LicenseRejection.IsDefinitive(code);
    }

    /// <summary>
    /// The result of an order call. It carries the settled order, the contact, whether a license
    /// was activated, and any redeem error text.
    /// </summary>
    public sealed record OrderUpdate(PurchaseOrder Order, string? Contact, bool Activated)
    {
        public string? RedeemError { get; init; }
    }
}
