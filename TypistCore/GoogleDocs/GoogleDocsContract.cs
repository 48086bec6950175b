/*
 * Defines the job, document and state records exchanged with a browser-side Google Docs client,
 * and a bridge that listens for that client on a random loopback port. The constructor starts the
 * listener and a background accept loop, and each accepted connection must take one of eight
 * semaphore slots or it is closed at once. ConnectUri gives out the port and a per-instance random
 * token. Two static helpers check parsed JSON: one checks that diagnostic reports have exact key
 * sets, the other rejects objects whose property names repeat when case is ignored.
 */
using System.Security.Cryptography;
using System.Net;
using System.Net.Sockets;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Text.RegularExpressions;

namespace TypistCore.GoogleDocs;

public sealed record GoogleDocsJob(
    string Id,
    string Text,
    GoogleDocsDocument Document,
    string Mode,
    double CharactersPerMinute,
    bool TyposEnabled = false,
    double TypoRate = 0);

public sealed record GoogleDocsDocument(string Id, int TabId, int WindowId, string Url, string Title)
{
    /// <summary>
    /// The Id may contain only letters, digits, '_' and '-', so it can be placed directly in the
    /// expected path. For Id "abc", the path must be exactly "/document/d/abc/edit"; a query string
    /// still passes because AbsolutePath excludes it.
    /// </summary>
    public bool IsValid =>
        WindowId >= 0 && TabId >= 0 && Id is {Length: > 0 and <= 256} &&
        Title is {Length: <= 512} && Url is {Length: <= 2048} &&
        Regex.IsMatch(Id, "^[A-Za-z0-9_-]+$", RegexOptions.CultureInvariant) &&
        Uri.TryCreate(Url, UriKind.Absolute, out var uri) &&
        uri.Scheme == Uri.UriSchemeHttps && uri.Host == "docs.google.com" && uri.IsDefaultPort &&
        uri.UserInfo.Length == 0 && uri.AbsolutePath == $"/document/d/{Id}/edit";
}

public sealed record GoogleDocsState(
    int Protocol,
    string Command,
    GoogleDocsJob? Job)
{
    /// <summary>
    /// Left out of serialized output when null.
    /// </summary>
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public bool? DiagnosticsEnabled { get; init; }
}

public sealed partial class GoogleDocsLoopbackBridge : IDisposable
{
    public const int MaximumHeaderBytes = 16 * 1024;
    public const int MaximumBodyBytes = 2 * 1024 * 1024;
    /// <summary>
    /// Web defaults use camelCase names and case-insensitive matching. Unknown members make
    /// deserialization fail, and nesting deeper than 16 is rejected.
    /// </summary>
    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web)
    {
        UnmappedMemberHandling = JsonUnmappedMemberHandling.Disallow,
        MaxDepth = 16
    };
    /// <summary>
    /// Copies Json but turns off the Web default that accepts numbers written as strings.
    /// </summary>
    private static readonly JsonSerializerOptions DiagnosticJson = new(Json)
    {
        NumberHandling = JsonNumberHandling.Strict
    };

    private readonly TcpListener _listener = new(IPAddress.Loopback, 0);
    private readonly CancellationTokenSource _stop = new();
    private readonly GoogleDocsSession _session;
    /// <summary>
    /// 32 random bytes become 64 lowercase hex characters.
    /// </summary>
    private readonly string _token = Convert.ToHexString(RandomNumberGenerator.GetBytes(32)).ToLowerInvariant();
    private readonly SemaphoreSlim _connections = new(8);
    public int Port { get; }

    /// <summary>
    /// The port and token go in the fragment, which browsers do not send in the HTTP request. When
    /// run is false, the null interpolates as an empty string.
    /// </summary>
    public Uri ConnectUri(bool run = false) =>
        new($"http://127.0.0.1:{Port}/connect#port={Port}&token={_token}{(run ? "&action=run" : null)}");

    public GoogleDocsLoopbackBridge(GoogleDocsSession session)
    {
        _session = session;
        // Binding to port 0 lets the OS choose, so the real port is read back after Start.
        _listener.Start(8);
        Port = ((IPEndPoint)_listener.LocalEndpoint).Port;
        _ = AcceptLoopAsync();
    }

    private async Task AcceptLoopAsync()
    {
        try
        {
            while (!_stop.IsCancellationRequested)
            {
                var client = await _listener.AcceptTcpClientAsync(_stop.Token).ConfigureAwait(false);
                // A zero timeout never waits, so when all eight slots are busy the new client is
                // dropped.
                if (!await _connections.WaitAsync(0, _stop.Token).ConfigureAwait(false))
                {
                    client.Dispose();
                    continue;
                }
                _ = HandleClientAsync(client);
            }
        }
        catch (Exception exception) when (exception is OperationCanceledException or SocketException or ObjectDisposedException) { }
    }

    /// <summary>
    /// Only key names and array sizes are checked, not values. Top-level keys must be exactly
    /// protocol, sequence and samples, plus comparison if it is present. There may be at most 32
    /// samples with eight keys each, and at most 6 snapshots with seven keys each.
    /// </summary>
    private static bool DiagnosticProperties(JsonElement root)
    {
        if (root.ValueKind != JsonValueKind.Object) return false;
        HashSet<string> top = new(StringComparer.Ordinal) {"protocol", "sequence", "samples"};
        HashSet<string> sampleKeys = new(StringComparer.Ordinal)
            {"stage", "atMs", "durationMs", "errorCode", "httpStatus", "sent", "total", "detached"};
        var hasComparison = root.TryGetProperty("comparison", out var comparison);
        if (hasComparison) top.Add("comparison");
        if (!root.EnumerateObject().Select(x => x.Name).ToHashSet(StringComparer.Ordinal).SetEquals(top) ||
            !root.TryGetProperty("samples", out var samples) || samples.ValueKind != JsonValueKind.Array ||
            samples.GetArrayLength() > 32) return false;
        if (!samples.EnumerateArray().All(sample => sample.ValueKind == JsonValueKind.Object &&
                sample.EnumerateObject().Select(x => x.Name).ToHashSet(StringComparer.Ordinal).SetEquals(sampleKeys)))
            return false;
        if (!hasComparison) return true;
        HashSet<string> comparisonKeys = new(StringComparer.Ordinal)
            {"baseline", "baselineCharacters", "expectedCharacters", "outcome", "reason", "snapshots"};
        HashSet<string> snapshotKeys = new(StringComparer.Ordinal)
            {"atMs", "actualCharacters", "result", "reason", "containsExpected", "removedCharacters", "insertedCharacters"};
        return comparison.ValueKind == JsonValueKind.Object &&
            comparison.EnumerateObject().Select(x => x.Name).ToHashSet(StringComparer.Ordinal).SetEquals(comparisonKeys) &&
            comparison.TryGetProperty("snapshots", out var snapshots) && snapshots.ValueKind == JsonValueKind.Array &&
            snapshots.GetArrayLength() <= 6 && snapshots.EnumerateArray().All(snapshot => snapshot.ValueKind == JsonValueKind.Object &&
                snapshot.EnumerateObject().Select(x => x.Name).ToHashSet(StringComparer.Ordinal).SetEquals(snapshotKeys));
    }

    /// <summary>
    /// Checks objects nested inside arrays and objects, at any depth. "Text" and "text" count as
    /// duplicates, which matches the case-insensitive binding in Json.
    /// </summary>
    private static bool UniqueProperties(JsonElement element)
    {
        if (element.ValueKind == JsonValueKind.Object)
        {
            HashSet<string> names = new(StringComparer.OrdinalIgnoreCase);
            foreach (var property in element.EnumerateObject())
            {
                if (!names.Add(property.Name) || !UniqueProperties(property.Value)) return false;
            }
        }
        else if (element.ValueKind == JsonValueKind.Array)
        {
            foreach (var child in element.EnumerateArray())
                if (!UniqueProperties(child)) return false;
        }

        return true;
    }

    /// <summary>
    /// Cancels the session first, then stops the accept loop, which ends with the caught
    /// cancellation.
    /// </summary>
    public void Dispose()
    {
        _session.Cancel();
        _stop.Cancel();
        _listener.Stop();
    }
}
