using System.Buffers.Text;
using System.Net;
using System.Net.Http.Json;
using System.Text;
using System.Text.Json;
using LicenseKit;
using LicenseKit.Windows;
using Org.BouncyCastle.Crypto.Generators;
using Org.BouncyCastle.Crypto.Parameters;
using Org.BouncyCastle.Crypto.Signers;
using Org.BouncyCastle.Security;
using TypistCore;
using TypistWin;
using TypistWin.Native;

namespace TypistWin.Tests;

// Tokens here are signed with the test's own key pair; the clients under test are built with its public
// half through LicenseClient's internal constructor. Nothing in the program accepts this key.
public sealed class LicensingTests
{
    private const string Device = "0123456789abcdef0123456789abcdef";
    private const string Code = "WT-ABCD-EFGH-JKMN-PQRS";
    /// <summary>
    /// A fresh key pair each run, so tokens minted in one run never verify in another.
    /// </summary>
    private static readonly Ed25519PrivateKeyParameters Key = NewKey();

    private static Ed25519PrivateKeyParameters NewKey()
    {
        var generator = new Ed25519KeyPairGenerator();
        generator.Init(new Ed25519KeyGenerationParameters(new SecureRandom()));
        return (Ed25519PrivateKeyParameters)generator.GenerateKeyPair().Private;
    }

    /// <summary>
    /// The client gets only the public half: it can verify tokens, and only this test can sign
    /// them.
    /// </summary>
    private static LicenseClient.Config Config(Uri baseUrl) =>
        new("wordtypist", "WT", baseUrl, Key.GeneratePublicKey().GetEncoded(), "WordTypist");

    /// <summary>
    /// A null endIn leaves exp null, and Mint drops null claims, so that token has no exp at all.
    /// With iat at day 0 and refreshIn of 10 days, refreshBy is iat plus 864000 seconds.
    /// </summary>
    private static Dictionary<string, object?> Claims(string kind, DateTimeOffset iat, TimeSpan refreshIn, TimeSpan? endIn,
        string sub = "redeem:42") => new()
    {
        ["sub"] = sub, ["product"] = "wordtypist", ["deviceHash"] = Device, ["kind"] = kind,
        ["iat"] = iat.ToUnixTimeSeconds(), ["refreshBy"] = (iat + refreshIn).ToUnixTimeSeconds(),
        ["exp"] = endIn is { } e ? (iat + e).ToUnixTimeSeconds() : null,
    };

    private static string Licence(DateTimeOffset iat, TimeSpan refreshIn, TimeSpan endIn, string kind = "subscription") =>
        Mint(Claims(kind, iat, refreshIn, endIn));

    /// <summary>
    /// The signature covers the ASCII text "header.payload" exactly as it appears in the token. Any
    /// change to either part after signing breaks verification.
    /// </summary>
    private static string Mint(Dictionary<string, object?> claims, string alg = "EdDSA")
    {
        static string B(byte[] bytes) => Base64Url.EncodeToString(bytes);
        var signed = B(JsonSerializer.SerializeToUtf8Bytes(new { alg, typ = "JWT" })) + "."
            + B(JsonSerializer.SerializeToUtf8Bytes(claims.Where(c => c.Value is not null).ToDictionary()));
        var signer = new Ed25519Signer();
        signer.Init(true, Key);
        var data = Encoding.ASCII.GetBytes(signed);
        signer.BlockUpdate(data, 0, data.Length);
        return signed + "." + B(signer.GenerateSignature());
    }

    /// <summary>The test's licence server: answers each POST through the given function.</summary>
    private sealed class Server(Func<string, JsonElement, (int Status, object Body)> answer) : HttpMessageHandler
    {
        public readonly List<(string Path, JsonElement Body)> Calls = [];
        protected override async Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken ct)
        {
            var body = JsonSerializer.Deserialize<JsonElement>(await request.Content!.ReadAsStringAsync(ct));
            // The endpoint name is whatever follows "/api/", so ".../api/redeem" gives "redeem".
            // Every request must sit under /api/.
            var path = request.RequestUri!.AbsolutePath["/api/".Length..];
            (int Status, object Body) reply;
            // Recording and answering share one lock. Answer functions that change captured state,
            // such as the grants map and the used counter, never run at the same time.
            lock (Calls) { Calls.Add((path, body)); reply = answer(path, body); }
            return new HttpResponseMessage((HttpStatusCode)reply.Status) { Content = JsonContent.Create(reply.Body) };
        }
    }

    private static (int, object) Ok(object body) => (200, body);
    /// <summary>
    /// A refusal is a 403 with ok=false and an error code. The refresh test depends on the code
    /// alone to decide whether to sign out.
    /// </summary>
    private static (int, object) Refuse(string code, string message) => (403, new { ok = false, error = code, message });

    /// <summary>A licence folder of its own (unprotected, as the internal store constructor allows) and a client over it.</summary>
    private sealed class Rig : IDisposable
    {
        public readonly string Dir = Directory.CreateTempSubdirectory("licensing-tests").FullName;
        public readonly Server Server;
        public LicenseStore Store;
        public LicenseClient Client;
        public Rig(Func<string, JsonElement, (int, object)> answer)
        {
            Server = new Server(answer);
            // Identity protect and unprotect functions, so the folder holds exactly the bytes
            // given.
            Store = new LicenseStore(Dir, b => b, b => b);
            Client = NewClient();
        }
        /// <summary>Another client over the same folder and server, as after a restart of the program.</summary>
        public LicenseClient NewClient() =>
            new(Config(new Uri("http://127.0.0.1:9/api/")), Store, new HttpClient(Server), () => Device);
        /// <summary>
        /// Writes a licence through the storage interface, with no server call.
        /// </summary>
        public void Save(string jwt, string subject = "redeem:42") => ((ILicenseClientStorage)Store).SaveLicense(jwt, subject);
        public int CallsTo(string path) { lock (Server.Calls) return Server.Calls.Count(c => c.Path == path); }
        public void Dispose() => Directory.Delete(Dir, true);
    }

    [Fact]
    public async Task RedeemCommandSavesTheLicenceAndLicenseShowsIt()
    {
        var now = DateTimeOffset.UtcNow;
        // Only the normalised code from this device is accepted; anything else is refused.
        using var rig = new Rig((path, body) => path == "redeem" && body.GetProperty("code").GetString() == Code
            && body.GetProperty("deviceHash").GetString() == Device
            ? Ok(new { ok = true, token = Licence(now, TimeSpan.FromDays(30), TimeSpan.FromDays(365)) })
            : Refuse("code_not_found", "no such code"));
        var output = new StringWriter();
        var loop = new CommandLoop(TextReader.Null, output);
        var jobs = new LicenseJobs(rig.Client, loop);
        await jobs.StartAsync();

        // The split, lower-case arguments must join into the one valid code. The short code on the
        // next line must be refused locally, and the single redeem call asserted below proves it.
        await loop.ExecuteAsync(["redeem", "wt-abcd", "efgh-jkmn-pqrs"]);
        await loop.ExecuteAsync(["redeem", "WT-ABCD"]);
        await loop.ExecuteAsync(["license"]);

        Assert.Equal(1, rig.CallsTo("redeem"));
        var text = output.ToString();
        Assert.Contains("兑换成功", text);
        Assert.Contains("兑换码长度不对", text);
        Assert.Contains("已授权，有效期到", text);
        Assert.Contains("激活方式：兑换码", text);
        Assert.IsType<LicenseState.Active>(rig.Client.CurrentState().State);
        Assert.True(new AppLicenseGate(rig.Client).AllowsTyping(now));
        // A new client over the same folder still allows use, so the licence was persisted, not
        // only held in memory.
        Assert.True(rig.NewClient().CurrentState().State.AllowsUse);
    }

    [Theory]
    [InlineData("tampered", "授权签名不对")]
    [InlineData("alg none", "授权信息格式不对")]
    [InlineData("product", "授权不属于本产品")]
    [InlineData("device", "授权不属于这台电脑")]
    public async Task ARedeemedTokenThatDoesNotVerifyIsRefusedAndNotSaved(string fault, string message)
    {
        var claims = Claims("subscription", DateTimeOffset.UtcNow, TimeSpan.FromDays(30), TimeSpan.FromDays(365));
        if (fault == "product") claims["product"] = "othertypist";
        if (fault == "device") claims["deviceHash"] = "ffffffffffffffffffffffffffffffff";
        // "alg none" keeps a valid EdDSA signature and only changes the header. The client must
        // refuse it on format alone.
        var jwt = Mint(claims, fault == "alg none" ? "none" : "EdDSA");
        if (fault == "tampered")
        {
            claims["kind"] = "lifetime";
            var parts = jwt.Split('.');
            jwt = parts[0] + "." + Mint(claims).Split('.')[1] + "." + parts[2];
        }
        using var rig = new Rig((_, _) => Ok(new { ok = true, token = jwt }));

        var e = await Assert.ThrowsAsync<LicenseClient.ServiceException>(() => rig.Client.RedeemAsync(Code));

        Assert.Equal(message, e.Message);
        // A refused token is never saved, whatever the fault.
        Assert.Null(rig.Store.Token());
        Assert.IsType<LicenseState.None>(rig.Client.CurrentState().State);
    }

    [Fact]
    public void EvaluatorHandlesExpiryOfflineGraceAndClockRollBack()
    {
        // A fixed start date keeps the day arithmetic exact.
        var t0 = new DateTimeOffset(2030, 1, 1, 0, 0, 0, TimeSpan.Zero);
        var day = TimeSpan.FromDays(1);
        LicenseToken Token(LicenseKind kind, int refreshDays, int endDays) => new("redeem:1", "wordtypist", Device, kind,
            t0, t0 + refreshDays * day, kind == LicenseKind.Lifetime ? DateTimeOffset.MaxValue : t0 + endDays * day);
        LicenseState At(LicenseToken tok, int days, int? lastSeenDays = null) =>
            LicenseEvaluator.State(tok, t0 + days * day, lastSeenDays is { } s ? t0 + s * day : null);
        var sub = Token(LicenseKind.Subscription, 10, 30);

        // Refresh at day 10 and end at day 30. Active up to day 10, then 7 days of grace (day 12
        // gives grace until 10 + 7 = 17), then a refresh is needed, and past day 30 it is expired.
        Assert.Equal(new LicenseState.Active(t0 + 30 * day), At(sub, 1));
        Assert.Equal(new LicenseState.OfflineGrace(t0 + 17 * day), At(sub, 12));
        Assert.IsType<LicenseState.NeedsRefresh>(At(sub, 18));
        Assert.Equal(new LicenseState.Expired(t0 + 30 * day), At(sub, 31));
        // Grace never outlasts the entitlement.
        Assert.Equal(new LicenseState.OfflineGrace(t0 + 12 * day), At(Token(LicenseKind.Subscription, 10, 12), 11));
        // The clock turned back: the last time seen is judged, not the clock.
        Assert.IsType<LicenseState.OfflineGrace>(At(sub, 1, lastSeenDays: 12));
        // A last-seen time of day 31 is past the end, so the licence is expired although the clock
        // says day 1.
        Assert.IsType<LicenseState.Expired>(At(sub, 1, lastSeenDays: 31));
        // When the last-seen time is earlier, the current time is judged.
        Assert.IsType<LicenseState.Active>(At(sub, 5, lastSeenDays: 1));
        // A lifetime licence never expires, but still has to be refreshed now and then.
        var life = Token(LicenseKind.Lifetime, 10, 0);
        Assert.IsType<LicenseState.Lifetime>(At(life, 1));
        Assert.IsType<LicenseState.NeedsRefresh>(At(life, 1000));
        // A free-use token does not allow use through the evaluator, even inside its window.
        Assert.False(At(Token(LicenseKind.FreeUse, 1, 1), 0).AllowsUse);

        // Through the client: LastSeen only moves forward, so running at a later date once is enough.
        using var rig = new Rig((_, _) => Refuse("x", "x"));
        rig.Save(Licence(DateTimeOffset.UtcNow, 10 * day, 30 * day));
        rig.Client.NoteRun(DateTimeOffset.UtcNow + 31 * day);
        // Noting an earlier run afterwards must not move LastSeen back, so the licence stays
        // expired.
        rig.Client.NoteRun(DateTimeOffset.UtcNow);
        Assert.IsType<LicenseState.Expired>(rig.Client.CurrentState().State);
    }

    [Theory]
    [InlineData("  WT ABCD EFGH JKMN PQRS ", Code, null)]
    [InlineData("ＷＴ－ＡＢＣＤ–EFGH—JKMN‐pqrs", Code, null)]
    [InlineData(" ", null, "请输入兑换码")]
    [InlineData("WT-ABCD-EFGH", null, "兑换码长度不对，应为 WT-XXXX-XXXX-XXXX-XXXX")]
    [InlineData("XY-ABCD-EFGH-JKMN-PQRS", null, "这不是本产品的兑换码")]
    [InlineData("WT-ABCD-EFGH-JKMN-PQRI", null, "兑换码里有无效的字符")]
    public void RedeemCodesAreNormalisedOrRefusedWithAReason(string raw, string? body, string? reason)
    {
        // Full-width letters, the various dashes and stray spaces all normalise to the same code
        // body.
        switch (RedeemCode.Parse(raw, "WT"))
        {
            case RedeemCode.Parsed.Valid v: Assert.Equal(body, v.Body); break;
            // The expected text is a prefix of the reason, so the reason may carry more after it.
            case RedeemCode.Parsed.Invalid i: Assert.NotNull(reason); Assert.StartsWith(reason, i.Reason); break;
        }
        // A second parse also fails the test if neither case above matched.
        Assert.Equal(body is null, RedeemCode.Parse(raw, "WT") is RedeemCode.Parsed.Invalid);
    }

    [Theory]
    [InlineData("revoked", true)]
    [InlineData("licensing_unavailable", false)]
    public async Task ARefusedRefreshSignsOutOnlyWhenTheRefusalIsDefinitive(string code, bool signsOut)
    {
        var now = DateTimeOffset.UtcNow;
        using var rig = new Rig((path, _) => Refuse(code, "refused"));
        // Issued 12 days ago with refresh due at day 10: 2 days into the 7-day grace.
        rig.Save(Licence(now - TimeSpan.FromDays(12), TimeSpan.FromDays(10), TimeSpan.FromDays(365)));
        Assert.IsType<LicenseState.OfflineGrace>(rig.Client.CurrentState(now).State);

        var shown = await rig.Client.RefreshIfNeededAsync(now);

        Assert.Equal(1, rig.CallsTo("refresh"));
        // Only a definitive refusal such as "revoked" signs out and returns a message.
        // "licensing_unavailable" keeps the licence and shows nothing.
        Assert.Equal(signsOut ? "授权已被撤销" : null, shown);
        Assert.Equal(signsOut, rig.Store.Token() is null);
        Assert.Equal(!signsOut, rig.Client.CurrentState(now).State.AllowsUse);
    }

    [Fact]
    public async Task AFreeUseIsClaimedBeforeTypingFinishedAndRecoveredWithoutASecondCharge()
    {
        var grants = new Dictionary<string, string>();
        var used = 0;
        // The server charges once per requestId. A repeated consume with the same id returns the
        // stored token without raising used.
        using var rig = new Rig((path, body) =>
        {
            if (path != "free-use") return Refuse("licensing_unavailable", "no");
            if (body.GetProperty("op").GetString() == "status")
                return Ok(new { ok = true, total = 3, used, remaining = 3 - used, capabilities = new[] { "consume-request-id-v1" } });
            var id = body.GetProperty("requestId").GetString()!;
            if (!grants.TryGetValue(id, out var token))
            {
                used++;
                // Issued a minute back so the token is already in force at the client's current
                // time.
                grants[id] = token = Mint(Claims("free-use", DateTimeOffset.UtcNow.AddMinutes(-1), TimeSpan.FromMinutes(30), TimeSpan.FromHours(1), "free:" + id));
            }
            return Ok(new { ok = true, requestId = id, token, total = 3, used, remaining = 3 - used });
        });
        // The binding hashes the text with the job settings, so the two jobs below bind
        // differently.
        string Binding(string text) => FreeUseJobBinding.Hash(text, null, new ModeSettings(TypingMode.Natural, 300, true), "doc", false);
        var client = rig.Client;
        Assert.Equal(new FreeUseStatus(3, 0, 3), await client.ReconciledFreeUseStatusAsync());

        // One job: obtain, claim durably before the first keystroke, finish once typing is done.
        var first = Binding("first");
        var op = client.OpenFreeUseTask(first);
        var result = await op.ObtainAsync();
        Assert.True(result.CanWrite);
        Assert.Equal(new FreeUseStatus(3, 1, 2), result.LastKnownStatus);
        var admission = new FreeUseJobAdmission(op, result.PreparationGrant!, first, () => true);
        // Preparation alone does not record an intent to type. BeforeMutation records it, after
        // which the unsent task can no longer be discarded.
        admission.RequirePreparation();
        Assert.False(client.PendingFreeUseTask()!.MutationIntent);
        Assert.True(new AppLicenseGate(client, result.PreparationGrant).AllowsTyping(DateTimeOffset.UtcNow));
        admission.BeforeMutation();
        Assert.True(client.PendingFreeUseTask()!.MutationIntent);
        Assert.Throws<InvalidOperationException>(() => op.DiscardUnsentTask());
        // Finishing after quiescence clears the pending task.
        admission.FinishAfterQuiescence();
        Assert.Null(client.PendingFreeUseTask());

        // A second job is paid for, then the program stops before typing: after a restart the same
        // job recovers the same request, and the server does not charge again.
        var second = Binding("second");
        // The second job is paid for and never begun.
        Assert.True((await client.OpenFreeUseTask(second).ObtainAsync()).CanWrite);
        var restarted = rig.NewClient();
        await restarted.ReconciledFreeUseStatusAsync();
        var pending = restarted.PendingFreeUseTask()!;
        Assert.True(pending.GrantKnown);
        // The pending task belongs to the second job only. While it is pending, opening a task for
        // any job throws.
        Assert.False(FreeUseJobBinding.CanRecover(pending, first));
        Assert.True(FreeUseJobBinding.CanRecover(pending, second));
        Assert.Throws<InvalidOperationException>(() => restarted.OpenFreeUseTask(first));
        var recovered = restarted.RecoverFreeUseTask(pending.TaskID, second);
        var again = await recovered.ObtainAsync();
        // The server returned the stored grant for the same requestId, so nothing new was charged.
        Assert.True(again.CanWrite && again.PrepaidForSameTask);
        recovered.BeginMutation(second, _ => { });
        recovered.Finish();

        // Three consume-once calls (first, second, recovery), but only two charges, because the
        // recovery reused its id.
        Assert.Equal(2, used);
        Assert.Equal(3, rig.Server.Calls.Count(c => c.Body.GetProperty("op").GetString() == "consume-once"));
        Assert.Null(restarted.PendingFreeUseTask());
        // Finished free uses leave no licence behind.
        Assert.IsType<LicenseState.None>(restarted.CurrentState().State);
    }

    [Theory]
    [InlineData("none")]
    [InlineData("lifetime")]
    [InlineData("redeem refused")]
    public async Task APaidOrderRedeemsItsCodeUnlessALifetimeLicenceIsHeld(string held)
    {
        var now = DateTimeOffset.UtcNow;
        var status = "pending";
        using var rig = new Rig((path, body) => path switch
        {
            "order" => Ok(new { ok = true, orderId = "o-1", product = "wordtypist", status, method = "bank",
                code = status == "paid" ? Code : null }),
            "redeem" when held != "redeem refused" => Ok(new { ok = true, token = Licence(now, TimeSpan.FromDays(30), TimeSpan.FromDays(365)) }),
            _ => Refuse("code_not_found", "这个兑换码不存在"),
        });
        // A lifetime token with no exp, saved under a subject different from the one the redeem
        // token carries.
        if (held == "lifetime") rig.Save(Mint(Claims("lifetime", now, TimeSpan.FromDays(30), null)), "email:a@example.com");

        var open = await rig.Client.CreateOrderAsync("bank");
        Assert.Equal("o-1", rig.Client.SavedOrderId);
        Assert.False(open.Activated);
        // The order turns paid between creation and sync.
        status = "paid";
        var paid = await rig.Client.SyncOrderAsync();

        Assert.Null(rig.Client.SavedOrderId);
        Assert.Equal(Code, rig.Client.PurchasedCode);
        Assert.Equal(held == "none", paid.Activated);
        // With a lifetime licence held, the purchased code is kept but never redeemed.
        Assert.Equal(held == "lifetime" ? 0 : 1, rig.CallsTo("redeem"));
        Assert.Equal(held == "redeem refused" ? "这个兑换码不存在" : null, paid.RedeemError);
        Assert.Equal(held != "redeem refused", rig.Client.CurrentState().State.AllowsUse);
        // The lifetime holder keeps its subject, a redeemed code takes the token's sub, and a
        // refused redeem leaves none.
        Assert.Equal(held == "lifetime" ? "email:a@example.com" : held == "none" ? "redeem:42" : null, rig.Client.SavedSubject);
    }
}
