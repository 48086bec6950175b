/*
 * Defines timed diagnostic samples and versioned batches of them as JSON records, and checks them
 * against fixed whitelists and ranges. JsonRequired makes deserialization fail when any sample or
 * batch field is absent, and IsValid then bounds stages, error codes, times, HTTP status and
 * counts. A batch accepts only browser stages, because it calls the sample check with the default
 * native=false.
 */
using System.Text.Json.Serialization;

namespace TypistCore.GoogleDocs;

/// <summary>One timed browser or native diagnostic observation.</summary>
public sealed record GoogleDocsDiagnosticSample(
    [property: JsonRequired] string Stage,
    [property: JsonRequired] double AtMs,
    [property: JsonRequired] double DurationMs,
    [property: JsonRequired] string ErrorCode,
    [property: JsonRequired] int HttpStatus,
    [property: JsonRequired] int Sent,
    [property: JsonRequired] int Total,
    [property: JsonRequired] bool Detached)
{
    private static readonly HashSet<string> BrowserStages = new(StringComparer.Ordinal)
    {
        "warmup", "target", "ready", "firstInput", "lastInput", "progressAck", "detach", "drainedAck", "readback", "finalAck", "retired", "request"
    };
    private static readonly HashSet<string> NativeStages = new(StringComparer.Ordinal)
    {
        "nativeBegin", "nativeQueue", "nativePermit", "nativeResponse", "nativeDrained", "nativeVerificationDone"
    };
    private static readonly HashSet<string> Errors = new(StringComparer.Ordinal)
    {
        "none", "timeout", "aborted", "network", "protocol", "http", "rateLimited", "retired", "scope", "unknown"
    };
    /// <summary>
    /// &amp;&amp; binds tighter than ||, so a native stage passes only when native is true. Both
    /// times must lie in 0 to 600,000 ms, and HttpStatus may be 0 or 100–599: 404 passes, but 42
    /// fails.
    /// </summary>
    public bool IsValid(bool native = false) =>
        (BrowserStages.Contains(Stage) || native && NativeStages.Contains(Stage)) &&
        double.IsFinite(AtMs) && AtMs is >= 0 and <= 600_000 &&
        double.IsFinite(DurationMs) && DurationMs is >= 0 and <= 600_000 &&
        Errors.Contains(ErrorCode) && (HttpStatus == 0 || HttpStatus is >= 100 and <= 599) &&
        Sent is >= 0 and <= GoogleDocsSession.MaximumTextScalars && Total is >= 0 and <= GoogleDocsSession.MaximumTextScalars;
}

/// <summary>Versioned diagnostic batch.</summary>
public sealed record GoogleDocsDiagnosticBatch(
    [property: JsonRequired] int Protocol,
    [property: JsonRequired] int Sequence,
    [property: JsonRequired] GoogleDocsDiagnosticSample[] Samples)
{
    /// <summary>
    /// Left out of written JSON when null; when present, it must pass its own IsValid for the batch
    /// to be valid.
    /// </summary>
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] public GoogleDocsDiagnosticComparison? Comparison { get; init; }

    /// <summary>
    /// JsonIgnore keeps this computed check out of the serialized batch.
    /// </summary>
    [JsonIgnore]
    public bool IsValid => Protocol == 1 && Sequence >= 0 && Samples is { Length: <= 32 } &&
        Samples.All(x => x is not null && x.IsValid()) && (Comparison is null || Comparison.IsValid);
}
