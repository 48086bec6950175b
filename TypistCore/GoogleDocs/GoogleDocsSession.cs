/*
 * Coordinates a single plain-text typing job that a browser extension types into a chosen Google
 * Docs document, with all mutable state guarded by one lock. A "target" event from the extension
 * selects the document and client, Start queues a job with the command "run", and the extension
 * then polls GetState and reports events through AcceptAsync. A "ready" event runs the caller's
 * admit callback outside the lock before typing counts as admitted, and "progress" events advance
 * the sent count. A "verifying" event at full count detaches the job into a pending verification,
 * which ends with a matching extension event, Cancel, or a timer after VerificationLifetime. Pause
 * and Cancel change the command the browser sees, and every state change is reported through
 * Updated with a generation number.
 */
using System.Diagnostics;
using System.Text;
using System.Text.Json;

namespace TypistCore.GoogleDocs;

/// <summary>Core object for the bounded Google Docs browser path.</summary>
public sealed class GoogleDocsSession : IDisposable
{
    /// <summary>
    /// Used both as the due time of the one-shot verification timer and to stamp Pending.Expires,
    /// which polling calls compare against _clock.
    /// </summary>
    public static readonly TimeSpan VerificationLifetime = TimeSpan.FromSeconds(45);

    public const string ExtensionId = "UNPACKED_EXTENSION_ID";
    /// <summary>
    /// IsAllowedOrigin accepts exactly this origin and StoreExtensionOrigin, by ordinal string
    /// equality.
    /// </summary>
    public const string ExtensionOrigin = "chrome-extension://" + ExtensionId;
    public const string StoreExtensionId = "STORE_EXTENSION_ID";
    public const string StoreExtensionOrigin = "chrome-extension://" + StoreExtensionId;
    public const string LauncherPath = "/connect";
    public const string StoreInstallUrl = "https://chromewebstore.google.com/detail/" + StoreExtensionId;

    /// <summary>Self-contained page that redirects to the installed extension's connect page.</summary>
    public const string LauncherHtml = "<!doctype html><html><head><meta charset=\"utf-8\"><meta name=\"referrer\" content=\"no-referrer\"><meta name=\"viewport\" content=\"width=device-width,initial-scale=1\"><title>WordTypist</title></head>\n<body style=\"font:15px/1.6 -apple-system,'Segoe UI','PingFang SC','Microsoft YaHei',sans-serif;margin:48px auto;max-width:560px;padding:0 20px\">\n<p id=\"m\">正在打开 WordTypist 的 Chrome 扩展…<br>Opening the WordTypist Chrome extension…</p>\n<script>\n(async () => {\n  const hash = location.hash; history.replaceState(null, '', location.pathname);\n  for (const id of ['" + StoreExtensionId + "', '" + ExtensionId + "']) {\n    try { const r = await fetch('chrome-extension://' + id + '/connect.html', { cache: 'no-store' }); if (r.ok) { location.replace('chrome-extension://' + id + '/connect.html' + hash); return; } } catch (e) {}\n  }\n  document.getElementById('m').innerHTML = '没有找到 WordTypist 的 Chrome 扩展。请<a href=\"" + StoreInstallUrl + "\">在 Chrome 网上应用店安装</a>，装好后回到 WordTypist 再点「连接 Chrome」。<br><br>The WordTypist Chrome extension was not found. <a href=\"" + StoreInstallUrl + "\">Install it from the Chrome Web Store</a>, then click Connect Chrome in WordTypist again.';\n})();\n</script></body></html>";
    /// <summary>
    /// Start checks the UTF-8 byte length against this limit and the scalar count against
    /// MaximumTextScalars separately: 500,000 ASCII characters (500,000 bytes) pass both, while
    /// 400,000 three-byte characters (1,200,000 bytes) fail the byte limit.
    /// </summary>
    public const int MaximumTextBytes = 1_024 * 1_024;
    public const int MaximumTextScalars = 500_000;

    private readonly Func<DateTimeOffset> _clock;
    /// <summary>
    /// Monotonic time since construction, used as the timestamp of native diagnostic samples.
    /// </summary>
    private readonly Stopwatch _time = Stopwatch.StartNew();
    private readonly IGoogleDocsDiagnosticSink? _diagnostics;
    /// <summary>
    /// Guards every mutable field below; GetState calls Cancel while holding it, which works
    /// because Monitor locks are reentrant.
    /// </summary>
    private readonly object _sync = new();
    private GoogleDocsJob? _job;
    private GoogleDocsDocument? _document;
    private string _command = "idle";
    private Pending? _pending;
    private System.Threading.Timer? _verificationTimer;
    /// <summary>
    /// Client that sent the latest accepted "target" event; Start copies it into _jobClientId.
    /// </summary>
    private string? _targetClientId;
    private string? _jobClientId;
    /// <summary>
    /// Set when a client reports "ready"; ownership checks use _ownerClientId ?? _jobClientId, so
    /// before ready the starting client is the owner.
    /// </summary>
    private string? _ownerClientId;
    /// <summary>
    /// Progress in Unicode scalars; AcceptAsync rejects reports lower than this or above
    /// _totalCharacters, so it never decreases within a job.
    /// </summary>
    private int _sent;
    private int _totalCharacters;
    private int _runOrdinal;
    /// <summary>
    /// Incremented, with unchecked wraparound, by Start, by a "target" event and by
    /// DiscardVerification; a Pending captures it so a stale timer can be told apart.
    /// </summary>
    private long _generation;
    /// <summary>
    /// Cancelled or finished; with _draining it decides WriterActive.
    /// </summary>
    private bool _terminal;
    private bool _admitted;
    private bool _admitting;
    private bool _disposed;
    /// <summary>
    /// True after a cancel of an admitted writer whose browser has not yet confirmed that it
    /// stopped; set back to false by the drain report.
    /// </summary>
    private bool _draining;
    /// <summary>
    /// Browser has reported "paused", so no more input is expected and a Cancel can clear the
    /// writer at once.
    /// </summary>
    private bool _quiescent;
    private bool _releasePublished;
    /// <summary>
    /// Per-job cancellation source whose token is handed to admit; Pause before admission, Cancel
    /// and ClearWriter cancel it.
    /// </summary>
    private System.Threading.CancellationTokenSource? _lifetime;
    private Func<System.Threading.CancellationToken, Task>? _admit;
    private Func<bool>? _allowsRun;

    public static bool IsAllowedOrigin(string? origin) =>
        origin == ExtensionOrigin || origin == StoreExtensionOrigin;

    public event Action<GoogleDocsUpdate>? Updated;

    public GoogleDocsSession(Func<DateTimeOffset>? clock = null, IGoogleDocsDiagnosticSink? diagnostics = null)
    {
        _clock = clock ?? (() => DateTimeOffset.UtcNow);
        _diagnostics = diagnostics;
    }

    public GoogleDocsDocument? Document { get { lock (_sync) return _document; } }
    public bool IsActive { get { lock (_sync) return WriterActive; } }
    /// <summary>
    /// A cancelled job still counts as active while draining, so Start and "target" stay blocked
    /// until the browser confirms it stopped.
    /// </summary>
    private bool WriterActive => _job is not null && (!_terminal || _draining);
    public bool DiagnosticsEnabled => _diagnostics is not null;

    public static bool IsValidClientId(string? clientId) =>
        clientId is { Length: >= 32 and <= 64 } && clientId.All(c => (uint)(c - '0') <= 9 || (uint)(c - 'a') <= 5);

    /// <summary>
    /// Counts runes rather than UTF-16 units: "a😀" gives 2 while its Length is 3. Every sent and
    /// total count in this class uses this unit.
    /// </summary>
    public static int CharacterCount(string text) => text.EnumerateRunes().Count();

    public GoogleDocsState GetState(string clientId)
    {
        if (!IsValidClientId(clientId)) throw new ArgumentException("Invalid browser-session client identifier.", nameof(clientId));
        var queuedAt = Stopwatch.GetTimestamp();
        lock (_sync)
        {
            // Measures how long the poll waited for the lock.
            RecordNative("nativeQueue", Stopwatch.GetElapsedTime(queuedAt).TotalMilliseconds);
            var owner = _ownerClientId ?? _jobClientId;
            // Any client other than the owner sees "idle" with no job, so only one browser session
            // drives the run; with no job every client gets the current state.
            if (owner is not null && owner != clientId) return State("idle", null);
            if (_admitted && !_terminal && _command == "run")
            {
                var permittedAt = Stopwatch.GetTimestamp();
                bool permitted;
                // A missing callback permits the run, and an exception counts as a denial; the
                // resulting Cancel raises Updated while this lock is still held.
                try { permitted = _allowsRun?.Invoke() ?? true; }
                catch { permitted = false; }
                RecordNative("nativePermit", Stopwatch.GetElapsedTime(permittedAt).TotalMilliseconds);
                if (!permitted) Cancel();
            }
            // After a job ends it is only shown while the command is "cancel", so the browser can
            // still learn to stop; ClearWriter nulls _job in the other ends.
            GoogleDocsJob? job = _terminal && _command != "cancel" ? null : _job;
            // Once admitted, polls return a copy with empty Text, so the text is delivered only in
            // the polls before admission.
            if (_admitted && job is not null) job = job with { Text = "" };
            return State(_command, job);
        }
    }

    private GoogleDocsState State(string command, GoogleDocsJob? job) => new(1, command, job)
    {
        DiagnosticsEnabled = DiagnosticsEnabled ? true : null
    };

    public GoogleDocsVerificationState GetVerification(string clientId)
    {
        if (!IsValidClientId(clientId)) throw new ArgumentException("Invalid browser-session client identifier.", nameof(clientId));
        // Runs before taking the lock because it takes the lock itself and raises Updated
        // afterwards.
        ExpireVerification();
        lock (_sync)
        {
            return new GoogleDocsVerificationState(1,
                _disposed || _pending?.Owner != clientId ? "idle" : "verify",
                _disposed || _pending?.Owner != clientId ? null : _pending.Metadata.Id)
            {
                DiagnosticsEnabled = DiagnosticsEnabled ? true : null
            };
        }
    }

    public bool AcceptDiagnostics(GoogleDocsDiagnosticBatch batch, string clientId)
    {
        if (_diagnostics is null || !batch.IsValid || !IsValidClientId(clientId)) return false;
        lock (_sync)
        {
            // Batches are accepted only from a client the session currently knows: target, owner,
            // job client or verification owner.
            if (_disposed || (clientId != _targetClientId && clientId != _ownerClientId &&
                clientId != _jobClientId && clientId != _pending?.Owner)) return false;
            // The client that owns a pending verification gets that verification's ordinal, so
            // late samples stay with the run they belong to even if a newer run has started.
            var ordinal = _pending?.Owner == clientId ? _pending.Ordinal : _runOrdinal;
            foreach (var sample in batch.Samples!)
            {
                // Each sample is recorded separately, so a throwing sink loses only that sample
                // and the rest of the batch is still recorded.
                try { _diagnostics.Record(sample, ordinal); }
                catch { /* Observation must not disturb typing or verification. */ }
            }
            if (batch.Comparison is { } comparison)
            {
                try { _diagnostics.RecordComparison(comparison, ordinal); }
                catch { /* Observation must not disturb typing or verification. */ }
            }
            return true;
        }
    }

    /// <summary>Records bounded, ordinal-scoped native timing; failures are ignored.</summary>
    public void RecordNative(string stage, double durationMs = 0, int httpStatus = 0, bool detached = false,
        int? sent = null, int? total = null, int? ordinal = null)
    {
        if (_diagnostics is null) return;
        try
        {
            // Elapsed time and duration are clamped to 0 to 600,000 ms; sent, total and ordinal
            // default to the current writer's values when not given.
            _diagnostics.Record(new GoogleDocsDiagnosticSample(stage, Math.Clamp(_time.Elapsed.TotalMilliseconds, 0, 600000),
                Math.Clamp(durationMs, 0, 600000), "none", httpStatus, sent ?? _sent, total ?? _totalCharacters, detached), ordinal ?? _runOrdinal);
        }
        catch { }
    }

    /// <summary>Creates the sole queued job and invalidates any earlier generation or pending verification.</summary>
    public GoogleDocsJob Start(string text, string mode, double charactersPerMinute, Func<System.Threading.CancellationToken, Task> admit,
        Func<bool>? allowsRun = null)
    {
        ArgumentNullException.ThrowIfNull(text);
        // CRLF is replaced first so it becomes one newline, not two: "a\r\nb\rc" becomes
        // "a\nb\nc". The limits and scalar count below apply to this normalized text.
        text = text.Replace("\r\n", "\n").Replace('\r', '\n');
        var scalars = CharacterCount(text);
        // Rejects whitespace-only text, text over either limit, text PlainPaste classifies as a
        // table, line and paragraph separators, and any control character except '\n', including
        // tab. The throwing UTF-8 encoder makes unpaired surrogates raise an exception here.
        if (string.IsNullOrWhiteSpace(text) || new UTF8Encoding(false, true).GetByteCount(text) > MaximumTextBytes ||
            scalars > MaximumTextScalars || PlainPaste.Classify(text) != PlainTableKind.None ||
            text.Any(c => c is '\u2028' or '\u2029' || (char.IsControl(c) && c != '\n')))
            throw new ArgumentException("Google Docs supports bounded plain body text only; tables and control characters are unsupported.");
        // NaN and infinities fail IsFinite; the rate range is inclusive, so 30 and 12,000 are
        // accepted.
        if ((mode is not ("steady" or "fast" or "natural")) || !double.IsFinite(charactersPerMinute) ||
            charactersPerMinute is < 30 or > 12_000)
            throw new ArgumentException("Invalid pacing settings.");

        lock (_sync)
        {
            ObjectDisposedException.ThrowIf(_disposed, this);
            if (WriterActive) throw new InvalidOperationException("A Google Docs writer is active.");
            if (_document is null) throw new InvalidOperationException("Choose a Google Docs document first.");
            // Starting a job discards any verification still pending, and the generation bump
            // means a late timer callback for it finds nothing to expire.
            RetirePending();
            _generation = unchecked(_generation + 1);
            // Wraps from int.MaxValue back to 1 instead of overflowing.
            _runOrdinal = _runOrdinal == int.MaxValue ? 1 : _runOrdinal + 1;
            _lifetime?.Dispose();
            _lifetime = new();
            _admit = admit;
            _allowsRun = allowsRun;
            _job = new(Guid.NewGuid().ToString("N"), text, _document, mode, charactersPerMinute, false, 0);
            // The job is bound to the client that last selected the document; a "ready" event from
            // that client makes it the owner.
            _jobClientId = _targetClientId;
            _ownerClientId = null;
            _sent = 0;
            _totalCharacters = scalars;
            // Resets every per-job flag, including the release latch, so the new job can publish
            // WriterReleased once.
            _terminal = _admitted = _admitting = _draining = _quiescent = _releasePublished = false;
            _command = "run";
            RecordNative("nativeBegin", sent: 0, total: scalars);
            return _job;
        }
    }

    public void DiscardVerification()
    {
        // Drops the pending verification without raising Updated.
        lock (_sync)
        {
            RetirePending();
            _generation = unchecked(_generation + 1);
        }
    }

    private void RetirePending()
    {
        // Disposing the timer and clearing _pending together means an expiry callback already in
        // flight finds no pending record.
        _verificationTimer?.Dispose();
        _verificationTimer = null;
        _pending = null;
    }

    private void ClearWriter()
    {
        // Cancelling the token lets an admit callback still in flight see cancellation, and
        // AcceptAsync then refuses to admit.
        if (_lifetime is not null) { _lifetime.Cancel(); _lifetime.Dispose(); }
        _lifetime = null;
        _job = null;
        _ownerClientId = _jobClientId = null;
        _admit = null;
        _allowsRun = null;
        _admitted = _admitting = _draining = false;
        // Leaves the state terminal and quiescent with no job, so later Pause and Cancel calls on
        // the writer do nothing. _document and _targetClientId are kept for the next Start.
        _terminal = _quiescent = true;
        _command = "idle";
        _sent = _totalCharacters = 0;
    }

    /// <summary>
    /// Latch that lets exactly one update per job carry WriterReleased = true; Start resets it.
    /// </summary>
    private bool ReleaseOnce()
    {
        if (_releasePublished) return false;
        _releasePublished = true;
        return true;
    }

    /// <summary>
    /// Reads _job and the counts, so callers build the update before calling ClearWriter.
    /// </summary>
    private GoogleDocsUpdate WriterUpdate(string kind, string detail, bool released) =>
        new(kind, _job, _sent, detail, false)
        {
            InputComplete = _admitted && _sent == _totalCharacters, WriterReleased = released,
            TotalCharacters = _totalCharacters, Generation = _generation
        };

    private static GoogleDocsUpdate PendingUpdate(Pending pending, string kind, string detail, bool verified) =>
        new(kind, pending.Metadata, pending.Total, detail, verified) { InputComplete = true, TotalCharacters = pending.Total, Generation = pending.Generation };

    private void ExpireVerification(long? timerGeneration = null)
    {
        GoogleDocsUpdate? update = null;
        lock (_sync)
        {
            // The timer path passes its own generation and expires only the verification it was
            // created for, whatever the clock says. The polling path expires once _clock reaches
            // Expires: created at T, it stays through T+30s and goes at T+45s.
            if (_pending is not { } pending || (timerGeneration is { } generation
                ? pending.Generation != generation : _clock() < pending.Expires)) return;
            update = PendingUpdate(pending, "unverified", Loc.T("输入完成；后台核对已结束，暂未取得可靠结果。"), false);
            RetirePending();
            RecordNative("nativeVerificationDone", detached: true, sent: pending.Total, total: pending.Total, ordinal: pending.Ordinal);
        }
        // Raised outside the lock; update is non-null here because every path that leaves it null
        // returns earlier.
        Updated?.Invoke(update);
    }

    public void Pause()
    {
        GoogleDocsUpdate? update = null;
        lock (_sync)
            if (!_terminal && _job is not null)
            {
                _command = "pause";
                // Before admission the lifetime token is cancelled, so an admit callback in flight
                // ends without admitting. After admission the browser is expected to stop and
                // report "paused".
                if (!_admitted) _lifetime?.Cancel();
                update = WriterUpdate("paused", Loc.T("已请求暂停 Google Docs，等待 Chrome 停止发送。"), false);
            }
        if (update is not null) Updated?.Invoke(update);
    }

    public void Cancel()
    {
        GoogleDocsUpdate? update = null;
        lock (_sync)
        {
            if (!_terminal && _job is not null)
            {
                _terminal = true;
                // Only an admitted writer that has not yet reported "paused" must drain; a job
                // that never reached ready is not drained but stays visible with "cancel" until it
                // is cleared.
                _draining = _admitted && !_quiescent;
                _command = "cancel";
                _lifetime?.Cancel();
                update = WriterUpdate("cancelled", _draining ? Loc.T("正在停止 Google Docs，等待 Chrome 确认停止发送…") : Loc.T("已停止 Google Docs 输入。"),
                    !_draining && ReleaseOnce());
                // A writer already paused by the browser can be cleared at once, since nothing
                // more will arrive from it.
                if (_quiescent) ClearWriter();
            }
            else if (_pending is { } pending)
            {
                // With no live writer, Cancel ends a background verification and reports it as
                // unverified.
                update = PendingUpdate(pending, "unverified", Loc.T("输入完成；后台核对已中止。"), false);
                RetirePending();
            }
        }
        if (update is not null) Updated?.Invoke(update);
    }

    public async Task<bool> AcceptAsync(GoogleDocsEvent value, string clientId)
    {
        // Envelope checks: protocol 1, bounded detail and session id, and Verified allowed only on
        // "completed".
        if (!IsValidClientId(clientId) || value.Protocol != 1 || value.Detail?.Length > 1024 ||
            value.SessionId?.Length > 128 || (value.Verified is true && value.Kind != "completed")) return false;
        value = value with { Detail = GoogleDocsDisplayDetail.Sanitize(value.Detail) };
        ExpireVerification();
        Func<System.Threading.CancellationToken, Task>? admit = null;
        System.Threading.CancellationToken admissionToken = default;
        GoogleDocsUpdate? update;
        lock (_sync)
        {
            if (_disposed) return false;
            // Selecting a document is refused while a writer is active and discards any pending
            // verification.
            if (value.Kind == "target")
            {
                if (WriterActive || value.Document?.IsValid != true || value.SessionId is not null ||
                    value.SentCharacters is not null) return false;
                RetirePending();
                _generation = unchecked(_generation + 1);
                _document = value.Document;
                _targetClientId = clientId;
                update = new("target", null, 0, _document.Title, false) { Generation = _generation };
            }
            else if (_pending is { } pending && value.SessionId == pending.Metadata.Id)
            {
                // Verification results come only from the owner, with counts within range and one
                // of five kinds; "completed" must be verified and report exactly pending.Total.
                if (pending.Owner != clientId || value.Document is not null || value.SentCharacters is { } early &&
                    (early < 0 || early > pending.Total) || value.Kind is not ("completed" or "mismatch" or "unverified" or "paused" or "failed") ||
                    value.Kind == "completed" && (value.Verified != true || value.SentCharacters != pending.Total)) return false;
                // A browser pause or failure during verification is reported as unverified rather
                // than as a writer state.
                var kind = value.Kind is "paused" or "failed" ? "unverified" : value.Kind;
                update = PendingUpdate(pending, kind, value.Detail ?? "", kind == "completed");
                RetirePending();
                RecordNative("nativeVerificationDone", detached: true, sent: pending.Total, total: pending.Total, ordinal: pending.Ordinal);
            }
            else
            {
                if (_job is null || value.SessionId != _job.Id || value.Document is not null ||
                    (_ownerClientId ?? _jobClientId) != clientId) return false;
                // With _sent = 40 and total 100, reports of 39 or 101 are rejected and 40 is
                // accepted.
                if (value.SentCharacters is { } sent && (sent < _sent || sent > _totalCharacters)) return false;
                if (_terminal)
                {
                    // After a cancel, only the browser's "paused" confirmation is accepted; it
                    // records the final count, publishes the release and clears the writer.
                    if (_command != "cancel" || value.Kind != "paused") return false;
                    if (value.SentCharacters is { } terminalSent) _sent = terminalSent;
                    _draining = false;
                    _quiescent = true;
                    _command = "idle";
                    update = WriterUpdate("drained", Loc.T("已停止 Google Docs 输入。已写入的内容不会被自动删除。"), ReleaseOnce());
                    ClearWriter();
                    goto Publish;
                }
                if (value.Kind == "ready")
                {
                    // Ready is valid only while running, with no admission in flight and nothing
                    // sent; a repeat after admission returns true with no effect.
                    if (_command != "run" || _admitting || value.SentCharacters != 0) return false;
                    if (_admitted) return true; // Idempotent browser retry.
                    _ownerClientId = clientId;
                    _admitting = true;
                    admit = _admit;
                    // The admit callback is captured here and awaited after the lock is released,
                    // with this job's token.
                    admissionToken = _lifetime!.Token;
                    update = null;
                    goto Publish;
                }
                // Allowed: "progress" and "verifying" only after admission, while running, and
                // with a count; "failed" only before admission; "verifying" only at the full
                // count; and no positive count before admission.
                if (value.Kind is not ("progress" or "paused" or "verifying" or "failed") ||
                    (!_admitted && (value.Kind is "progress" or "verifying" || value.SentCharacters is > 0)) ||
                    value.Kind is "progress" or "verifying" && _command != "run" ||
                    value.Kind is "progress" or "verifying" && value.SentCharacters is null ||
                    value.Kind == "failed" && _admitted ||
                    value.Kind == "verifying" && value.SentCharacters != _totalCharacters) return false;
                if (value.SentCharacters is { } sentNow) _sent = sentNow;
                if (value.Kind == "verifying")
                {
                    // The job is detached into a pending verification without its text, so
                    // ClearWriter can free the writer and a new Start can run while verification
                    // continues.
                    var metadata = _job with { Text = "" };
                    var verification = new Pending(metadata, clientId, _totalCharacters, _generation, _runOrdinal, _clock() + VerificationLifetime);
                    update = WriterUpdate("verifying", Loc.T("输入完成，后台核对中。"), ReleaseOnce()) with { BackgroundVerification = true, Job = metadata };
                    _pending = verification;
                    RecordNative("nativeDrained", detached: true);
                    ClearWriter();
                    // One-shot timer: due after VerificationLifetime, with no period.
                    _verificationTimer = new(_ => ExpireVerification(verification.Generation), null, VerificationLifetime,
                        System.Threading.Timeout.InfiniteTimeSpan);
                    goto Publish;
                }
                if (value.Kind == "paused")
                {
                    _command = "pause";
                    // Marks the writer quiescent so that a later Cancel clears it immediately
                    // instead of waiting for a drain.
                    _quiescent = true;
                }
                // A progress report that reaches the total is shown to listeners as "verifying"
                // (100 of 100), but the writer stays until the browser sends "verifying".
                var kind = value.Kind == "progress" && _sent == _totalCharacters ? "verifying" : value.Kind;
                update = WriterUpdate(kind, value.Detail ?? "", value.Kind == "failed" && ReleaseOnce());
                if (value.Kind == "failed") { _terminal = true; _command = "idle"; ClearWriter(); }
            }
        }
        Publish:
        if (admit is not null)
        {
            // If admit throws and the job is still current and live, it is cancelled and a
            // released "failed" update is published; the event returns false.
            try { await admit(admissionToken).ConfigureAwait(false); }
            catch
            {
                lock (_sync)
                {
                    if (_job?.Id != value.SessionId || _terminal) return false;
                    _admitting = false;
                    _terminal = true;
                    _command = "cancel";
                    update = WriterUpdate("failed", Loc.T("授权或试用请求未通过，Google Docs 输入没有开始。"), ReleaseOnce());
                }
                Updated?.Invoke(update);
                return false;
            }
            lock (_sync)
            {
                // After admit succeeds, the job, its owner and its run state are checked again,
                // because Pause, Cancel, Dispose or a new Start may have happened while it ran.
                if (_job?.Id != value.SessionId || _ownerClientId != clientId) return false;
                _admitting = false;
                if (_disposed || _terminal || _command != "run" || admissionToken.IsCancellationRequested)
                    return false;
                _admitted = true;
                update = WriterUpdate("started", Loc.T("输入中 · 请保持 Google Docs 在前台"), false);
            }
        }
        if (update is not null) Updated?.Invoke(update);
        return true;
    }

    public void Dispose()
    {
        // Cancel runs first so that a live job publishes its cancellation; the state is then
        // cleared without waiting for any drain.
        Cancel();
        lock (_sync)
        {
            _disposed = true;
            RetirePending();
            ClearWriter();
            _document = null;
            _targetClientId = null;
        }
        (_diagnostics as IDisposable)?.Dispose();
    }

    /// <summary>
    /// Metadata is the job copy with empty Text; Owner is the client allowed to report the result,
    /// and Total is the full scalar count.
    /// </summary>
    private sealed record Pending(GoogleDocsJob Metadata, string Owner, int Total, long Generation, int Ordinal, DateTimeOffset Expires);
}
