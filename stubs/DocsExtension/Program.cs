// Stand-in for the TypistWin Chrome extension (this machine has no Chrome and no Google Docs).
// It is an HTTP client of the program's Google Docs loopback bridge: given the connect URI that
// `docs connect` prints, it takes a client id, targets a document, polls the state, on `run` caches
// the job's text and sends `ready`, types the text into its own buffer (which stands for the Google
// document) in steps with `progress`, sends `verifying`, answers the verification with `completed`
// (or `mismatch` when its buffer is not the baseline plus the text), obeys pause and cancel, and
// prints its buffer. Lines typed into its standard input are inserted into the buffer at once, as a
// person editing the document would.
//   dotnet stubs/DocsExtension/bin/Debug/net10.0/DocsExtension.dll "<connect uri>" [document id] [title]
using System.Net;
using System.Net.Http.Json;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

if (args.Length < 1 || !Uri.TryCreate(args[0], UriKind.Absolute, out var connect))
{
    Console.Error.WriteLine("usage: DocsExtension <connect uri> [document id] [title]");
    return 2;
}
var fragment = connect.Fragment.TrimStart('#').Split('&').Select(p => p.Split('=', 2))
    .Where(p => p.Length == 2).ToDictionary(p => p[0], p => Uri.UnescapeDataString(p[1]));
var documentId = args.Length > 1 ? args[1] : "standinDocument1";
var document = new
{
    id = documentId, tabId = 1, windowId = 1,
    url = $"https://docs.google.com/document/d/{documentId}/edit",
    title = args.Length > 2 ? args[2] : "Stand-in document"
};
var clientId = Convert.ToHexString(RandomNumberGenerator.GetBytes(16)).ToLowerInvariant();
using var http = new HttpClient { BaseAddress = new Uri($"http://127.0.0.1:{fragment["port"]}/") };
// The bridge's protocol (GoogleDocsLoopbackBridge): Origin of the unpacked extension id, the token, the client id.
http.DefaultRequestHeaders.Add("Origin", "chrome-extension://UNPACKED_EXTENSION_ID");
http.DefaultRequestHeaders.Authorization = new("Bearer", fragment["token"]);
http.DefaultRequestHeaders.Add("X-TypistWin-Client", clientId);

var buffer = new StringBuilder();
var sync = new object();
_ = Task.Run(() =>
{
    while (Console.ReadLine() is { } line)
        lock (sync) buffer.Append(line);
});

// A browser's fetch sends a string body with Content-Length; the bridge refuses chunked bodies.
async Task<HttpStatusCode> Send(object value) =>
    (await http.PostAsync("events", new StringContent(JsonSerializer.Serialize(value), Encoding.UTF8, "application/json"))).StatusCode;
async Task<JsonElement> Get(string path) => await http.GetFromJsonAsync<JsonElement>(path);
static string? Str(JsonElement e, string name) => e.TryGetProperty(name, out var v) && v.ValueKind == JsonValueKind.String ? v.GetString() : null;
void Print(string what) { lock (sync) Console.WriteLine($"[extension] {what}\n[extension] buffer: \"{buffer}\""); }

Console.WriteLine($"[extension] client {clientId}; target {document.url}: {await Send(new { protocol = 1, kind = "target", document })}");
string? done = null;
try
{
    while (true)
    {
        await Task.Delay(200);
        var state = await Get("state");
        var command = Str(state, "command");
        if (!state.TryGetProperty("job", out var job) || job.ValueKind != JsonValueKind.Object || Str(job, "id") == done) continue;
        var id = Str(job, "id")!;
        if (command == "cancel")
        {
            // A job refused at admission (or cancelled before it began) is acknowledged so the bridge drains it.
            done = id;
            Print($"job {id} cancelled: {await Send(new { protocol = 1, kind = "paused", sessionId = id, sentCharacters = 0 })}");
            continue;
        }
        if (command != "run" || Str(job, "text") is not { Length: > 0 } text) continue;
        done = id;
        var runes = text.EnumerateRunes().Select(r => r.ToString()).ToArray();
        var cpm = job.GetProperty("charactersPerMinute").GetDouble();
        string baseline;
        lock (sync) baseline = buffer.ToString();
        var ready = await Send(new { protocol = 1, kind = "ready", sessionId = id, sentCharacters = 0 });
        Console.WriteLine($"[extension] job {id}: {runes.Length} characters at {cpm} cpm; ready: {ready}");
        if (ready != HttpStatusCode.NoContent) { done = null; continue; }
        var sent = 0;
        var clock = System.Diagnostics.Stopwatch.StartNew();
        string? stop = null;
        while (sent < runes.Length)
        {
            await Task.Delay(200);
            var now = Str(await Get("state"), "command");
            if (now is "pause" or "cancel" or "idle")
            {
                stop = now;
                Print($"job {id} {now} at {sent}: {await Send(new { protocol = 1, kind = "paused", sessionId = id, sentCharacters = sent })}");
                while (now == "pause") { await Task.Delay(200); now = Str(await Get("state"), "command"); }
                break;
            }
            var step = Math.Clamp((int)(clock.Elapsed.TotalMinutes * cpm) - sent, 1, runes.Length - sent);
            lock (sync) buffer.Append(string.Concat(runes[sent..(sent + step)]));
            sent += step;
            await Send(new { protocol = 1, kind = "progress", sessionId = id, sentCharacters = sent });
        }
        if (stop is not null) continue;
        Console.WriteLine($"[extension] job {id} typed; verifying: {await Send(new { protocol = 1, kind = "verifying", sessionId = id, sentCharacters = sent })}");
        for (var tries = 0; tries < 200 && Str(await Get("verification"), "sessionId") != id; tries++) await Task.Delay(200);
        bool same;
        lock (sync) same = buffer.ToString() == baseline + text;
        var answer = same
            ? await Send(new { protocol = 1, kind = "completed", sessionId = id, sentCharacters = sent, verified = true })
            : await Send(new { protocol = 1, kind = "mismatch", sessionId = id, detail = "The document is not the baseline plus the text." });
        Print($"job {id} {(same ? "completed" : "mismatch")}: {answer}");
    }
}
catch (HttpRequestException e)
{
    // The program quit (or its bridge closed): the extension loses its connection.
    Print($"bridge unreachable ({e.Message}); stopping");
}
return 0;
