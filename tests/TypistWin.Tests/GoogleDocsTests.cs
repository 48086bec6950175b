using System.Net;
using System.Text;
using System.Text.Json;
using TypistCore.GoogleDocs;
using TypistWin;

namespace TypistWin.Tests;

public sealed class GoogleDocsTests : IDisposable
{
    private const string Document = """{"id":"DOC1","tabId":1,"windowId":1,"url":"https://docs.google.com/document/d/DOC1/edit","title":"T"}""";
    private readonly StringWriter _output = new();
    private readonly CommandLoop _loop;
    private readonly DocsJobs _docs;
    private readonly string _file = Path.GetTempFileName();
    private readonly string _log = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N") + ".jsonl");
    private Func<CancellationToken, Task> _admit = _ => Task.CompletedTask;
    private int _finished;

    public GoogleDocsTests()
    {
        _loop = new CommandLoop(TextReader.Null, _output);
        // Tests may replace _admit before StartAsync. Each call of the third callback adds one to
        // _finished.
        _docs = new DocsJobs(_loop, (_, _, _) => new(t => _admit(t), () => true, () => _finished++), _log);
        _docs.Register();
        _docs.Connect();
        // The \r\n is sent as \n. The count is 8 text elements: H, é, the emoji, \n and "line".
        File.WriteAllText(_file, "Hé😀\r\nline");
    }

    public void Dispose()
    {
        _docs.Dispose();
        File.Delete(_file);
        File.Delete(_log);
    }

    private static HttpClient Client(Uri connect, string? token = null, string origin = GoogleDocsSession.ExtensionOrigin,
        string client = "0123456789abcdef0123456789abcdef")
    {
        // Requests go to loopback on the connect URI's port. The token is taken from its fragment,
        // after "token=".
        var http = new HttpClient { BaseAddress = new Uri($"http://127.0.0.1:{connect.Port}/"), Timeout = TimeSpan.FromSeconds(10) };
        http.DefaultRequestHeaders.Add("Origin", origin);
        http.DefaultRequestHeaders.Add("Authorization", "Bearer " + (token ?? connect.Fragment.Split("token=")[1]));
        http.DefaultRequestHeaders.Add(GoogleDocsLoopbackBridge.ClientHeader, client);
        return http;
    }

    private static async Task<HttpStatusCode> Post(HttpClient http, string json, string path = "events") =>
        (await http.PostAsync(path, new StringContent(json, Encoding.UTF8, "application/json"))).StatusCode;

    /// <summary>
    /// sessionId and sentCharacters are left out when null. more is spliced in just before the
    /// closing brace.
    /// </summary>
    private static Task<HttpStatusCode> Event(HttpClient http, string kind, string? id, int? sent, string more = "") =>
        Post(http, $"{{\"protocol\":1,\"kind\":\"{kind}\"{(id is null ? "" : $",\"sessionId\":\"{id}\"")}{(sent is null ? "" : $",\"sentCharacters\":{sent}")}{more}}}");

    private static async Task<JsonElement> Get(HttpClient http, string path) =>
        JsonDocument.Parse(await http.GetStringAsync(path)).RootElement;

    /// <summary>Targets DOC1, runs `docs type` and sends `ready`; returns the client and the job id.</summary>
    private async Task<(HttpClient, string, HttpStatusCode)> StartAsync()
    {
        var http = Client(_docs.Bridge!.ConnectUri());
        Assert.Equal(HttpStatusCode.NoContent, await Event(http, "target", null, null, ",\"document\":" + Document));
        await _loop.ExecuteAsync(["docs", "type", _file, "fast", "6000"]);
        var state = await Get(http, "state");
        Assert.Equal("run", state.GetProperty("command").GetString());
        Assert.Equal("Hé😀\nline", state.GetProperty("job").GetProperty("text").GetString());
        var id = state.GetProperty("job").GetProperty("id").GetString()!;
        return (http, id, await Event(http, "ready", id, 0));
    }

    [Fact]
    public async Task Job_walks_target_run_ready_progress_verifying_completed()
    {
        var (http, id, ready) = await StartAsync();
        Assert.Equal(HttpStatusCode.NoContent, ready);
        // After ready is accepted, state no longer carries the job text.
        Assert.Equal("", (await Get(http, "state")).GetProperty("job").GetProperty("text").GetString());
        Assert.Equal(HttpStatusCode.NoContent, await Event(http, "progress", id, 4));
        // Progress may not go backwards, so 2 after 4 is a conflict.
        Assert.Equal(HttpStatusCode.Conflict, await Event(http, "progress", id, 2));
        Assert.Equal(HttpStatusCode.NoContent, await Event(http, "progress", id, 8));
        Assert.Equal(HttpStatusCode.NoContent, await Event(http, "verifying", id, 8));
        // Verifying already runs the finish callback, before completed arrives.
        Assert.Equal(1, _finished);
        var verification = await Get(http, "verification");
        Assert.Equal("verify", verification.GetProperty("command").GetString());
        Assert.Equal(id, verification.GetProperty("sessionId").GetString());
        // Completed must report all 8 characters, so 7 is refused.
        Assert.Equal(HttpStatusCode.Conflict, await Event(http, "completed", id, 7, ",\"verified\":true"));
        Assert.Equal(HttpStatusCode.NoContent, await Event(http, "completed", id, 8, ",\"verified\":true"));
        Assert.Contains("Google Docs：已完成，正文核对一致 8/8", _output.ToString());
        Assert.Equal("idle", (await Get(http, "verification")).GetProperty("command").GetString());
    }

    [Fact]
    public async Task Bridge_refuses_wrong_token_foreign_origin_and_malformed_bodies()
    {
        var connect = _docs.Bridge!.ConnectUri();
        using var good = Client(connect);
        var target = "{\"protocol\":1,\"kind\":\"target\",\"document\":" + Document;
        // A wrong token gives 401 and the Docs page origin gives 403. A client header that is not
        // 32 lowercase hex chars gives 400.
        Assert.Equal(HttpStatusCode.Unauthorized, (await Client(connect, token: new string('0', 64)).GetAsync("state")).StatusCode);
        Assert.Equal(HttpStatusCode.Forbidden, (await Client(connect, origin: "https://docs.google.com").GetAsync("state")).StatusCode);
        Assert.Equal(HttpStatusCode.BadRequest, (await Client(connect, client: "ABC").GetAsync("state")).StatusCode);
        // An unknown member, or a known one named in the wrong case, makes the body invalid.
        Assert.Equal(HttpStatusCode.BadRequest, await Post(good, target + ",\"extra\":1}"));
        Assert.Equal(HttpStatusCode.BadRequest, await Post(good, target + ",\"Kind\":\"target\"}"));
        // A diagnostics body with an unknown member is refused as well.
        Assert.Equal(HttpStatusCode.BadRequest, await Post(good, "{\"protocol\":1,\"sequence\":0,\"samples\":[],\"focus\":\"x\"}", "diagnostics"));
        Assert.Equal(HttpStatusCode.NotFound, (await good.GetAsync("other")).StatusCode);
        Assert.Equal(HttpStatusCode.NoContent, await Post(good, target + "}"));
        Assert.Equal(HttpStatusCode.NoContent, await Post(good, "{\"protocol\":1,\"sequence\":0,\"samples\":[]}", "diagnostics"));

        var preflight = await good.SendAsync(new HttpRequestMessage(HttpMethod.Options, "events"));
        Assert.Equal(HttpStatusCode.NoContent, preflight.StatusCode);
        Assert.Equal(GoogleDocsSession.ExtensionOrigin, preflight.Headers.GetValues("Access-Control-Allow-Origin").Single());
        using var page = new HttpClient();
        // The launcher page is fetched without the bridge headers, from the connect URI's path.
        Assert.Equal(GoogleDocsSession.LauncherHtml, await page.GetStringAsync(new Uri(connect.GetLeftPart(UriPartial.Path))));
    }

    [Fact]
    public async Task Cancel_waits_for_the_extension_to_drain()
    {
        var (http, id, _) = await StartAsync();
        Assert.Equal(HttpStatusCode.NoContent, await Event(http, "progress", id, 3));
        await _loop.ExecuteAsync(["docs", "cancel"]);
        Assert.Equal("cancel", (await Get(http, "state")).GetProperty("command").GetString());
        // After cancel, progress is refused. The job ends only when the extension reports paused.
        Assert.Equal(HttpStatusCode.Conflict, await Event(http, "progress", id, 4));
        Assert.Equal(0, _finished);
        Assert.Equal(HttpStatusCode.NoContent, await Event(http, "paused", id, 4));
        Assert.Equal(1, _finished);
        Assert.Equal("idle", (await Get(http, "state")).GetProperty("command").GetString());
        Assert.Contains("Google Docs：已停止 4/8", _output.ToString());
    }

    [Fact]
    public async Task Refused_admission_fails_the_job()
    {
        _admit = _ => throw new InvalidOperationException("refused");
        var (http, id, ready) = await StartAsync();
        // A throwing admission turns ready into a conflict and fails the job at 0/8. The finish
        // callback still runs once.
        Assert.Equal(HttpStatusCode.Conflict, ready);
        Assert.Equal(HttpStatusCode.Conflict, await Event(http, "progress", id, 1));
        Assert.Equal("cancel", (await Get(http, "state")).GetProperty("command").GetString());
        Assert.Contains("Google Docs：失败 0/8", _output.ToString());
        Assert.Equal(1, _finished);
    }
}
