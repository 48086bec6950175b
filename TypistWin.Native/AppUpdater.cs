/*
 * Checks a signed release manifest for a newer version, downloads and verifies the package, and
 * hands the folder swap to a hidden PowerShell script that runs after this process exits.
 * CheckAsync returns a ReleaseInfo. DownloadAndInstallAsync refuses unsafe install locations and
 * fetches the zip through DownloadAsync, which checks its size and SHA-256. It then extracts the
 * zip into a per-version folder under the updates root, checks the new exe's version and calls
 * StartSwap, which writes and launches the script. The script logs into that same folder, and
 * TakeLastFailureNotice later reads the newest folder's log to report a failed swap once.
 */
using System.Diagnostics;
using System.IO.Compression;
using System.Net.Http.Headers;
using System.Net.Http;
using System.Text.RegularExpressions;
using LicenseKit;
using TypistCore;

namespace TypistWin.Native;

public sealed class AppUpdater
{
    /// <summary>
    /// Each per-version work folder holds this script, and TakeLastFailureNotice only considers
    /// folders that contain it, so deleting it after a failed launch hides that folder.
    /// </summary>
    private const string ScriptFile = "apply.ps1";
    private const string LogFile = "update.log";
    /// <summary>
    /// Stores the signature of the failure already reported for that folder, so the same conclusion
    /// is not shown twice.
    /// </summary>
    private const string NoticeShownFile = "notice-shown";

    // apply.ps1 写进日志的结论行，TakeLastFailureNotice 按这两句匹配
    private const string SwapDone = "更新完成";
    /// <summary>
    /// Both strings must equal the literal text the script passes to Say. FailedLine also begins
    /// with the failure text.
    /// </summary>
    private const string SwapFailed = "更新失败";

    // 测试把更新目录指到临时文件夹
    internal static string? UpdatesRootOverride { get; set; }

    /// <summary>
    /// Each update gets a subfolder here named after the version being installed.
    /// </summary>
    private static string UpdatesRoot => UpdatesRootOverride ??
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "WordTypist", "updates");

    // 结论行的格式在 StartSwap 写进脚本的 Say 那里：「更新失败[步骤]：原因」，步骤固定几种
    private static readonly Regex FailedLine = new(@"更新失败(?:\[(?<code>[a-z]+)\])?：(?<detail>.*)$");

    private readonly string _currentVersion;
    private readonly string _appDir;
    private readonly string _exePath;
    private readonly HttpClient _http;

    /// <param name="currentVersion">不填就读当前程序的版本。</param>
    /// <param name="appDir">不填就取 exe 所在文件夹。</param>
    /// <param name="exePath">不填就取 Environment.ProcessPath。</param>
    public AppUpdater(string? currentVersion = null, string? appDir = null, string? exePath = null, HttpClient? http = null)
    {
        // With no explicit path and no process path the updater cannot locate itself, so
        // construction fails here.
        _exePath = exePath ?? Environment.ProcessPath
            ?? throw new UpdateException(Loc.T("找不到当前程序位置"));
        _appDir = appDir ?? Path.GetDirectoryName(_exePath)!;
        // Build metadata after '+' is dropped so the version compares with manifest versions. For
        // example, 1.4.2+abc123 becomes 1.4.2. A missing ProductVersion becomes "0".
        _currentVersion = currentVersion
            ?? (FileVersionInfo.GetVersionInfo(_exePath).ProductVersion ?? "0").Split('+')[0];
        // The manifest request and the package download share this client and its ten-minute
        // timeout.
        _http = http ?? new HttpClient { Timeout = TimeSpan.FromMinutes(10) };
    }

    /// <summary>取远端更新信息；没有新版本返回 null。网络出错、清单不对都抛 UpdateException。</summary>
    public async Task<ReleaseInfo?> CheckAsync(CancellationToken token = default)
    {
        byte[] bytes;
        try
        {
            using var req = new HttpRequestMessage(HttpMethod.Get, WordTypistUpdates.ManifestUrl);
            // No-cache asks caches along the way for a fresh manifest, so a newly published
            // release is seen.
            req.Headers.CacheControl = new CacheControlHeaderValue { NoCache = true };
            using var res = await _http.SendAsync(req, token);
            if (!res.IsSuccessStatusCode)
                throw new UpdateException(Loc.T("更新服务返回异常"));
            bytes = await res.Content.ReadAsByteArrayAsync(token);
        }
        catch (UpdateException) { throw; }
        catch (Exception e) when (!token.IsCancellationRequested)
        {
            // Any failure other than a requested cancellation becomes UpdateException. When the
            // token is cancelled, the original exception propagates unchanged.
            throw new UpdateException(Loc.F("连不上更新服务：{0}", e.Message));
        }

        ReleaseInfo info;
        try
        {
            // Parsing checks the manifest against the app id, the platform and the public key. A
            // ReleaseUpdateException is mapped to either a signature message or a format message.
            info = ReleaseManifest.Parse(bytes, "wordtypist", "windows",
                WordTypistUpdates.PublicKey);
        }
        catch (ReleaseUpdateException e)
        {
            throw new UpdateException(e.BadSignature
                ? Loc.T("更新信息的签名不对，已忽略")
                : Loc.T("更新信息格式不对"));
        }

        // An equal or older manifest version yields null, so the caller treats the app as up to
        // date.
        return AppVersion.IsNewer(info.Version, _currentVersion) ? info : null;
    }

    /// <summary>
    /// 下载新版本并解压在更新目录的 &lt;版本号&gt; 子文件夹里，自己开新进程替换程序文件夹（本进程随后由调用方关闭）。
    /// token 调用后不再下载；脚本已起来，本函数不再抛错，之后由脚本接手。
    /// </summary>
    public async Task DownloadAndInstallAsync(ReleaseInfo info, IProgress<double>? progress = null,
        CancellationToken token = default)
    {
        var root = UpdatesRoot;
        // Overlap is refused in both directions. The work folder is deleted and rebuilt below and
        // the script moves the app folder, so either operation would disturb the other.
        if (IsSameOrInside(root, _appDir) || IsSameOrInside(_appDir, root))
            throw new UpdateException(Loc.T("程序放在了本软件的数据文件夹里，没法自动更新，请到官网下载安装程序。"));
        if (IsSharedUserFolder(_appDir))
            throw new UpdateException(Loc.T("程序直接放在了桌面、下载等存放个人文件的文件夹里，自动更新会连带动到你的其他文件，所以没有进行。请到官网下载安装程序。"));
        // These location checks run before any download, so an unusable folder fails fast instead
        // of after a full transfer.
        if (!CanRenameAppFolder(_appDir))
            throw new UpdateException(Loc.T("程序所在的文件夹需要管理员权限才能改动，没法自动更新，请到官网下载安装程序。"));

        // A leftover folder for the same version is removed first. A retry then starts empty, and
        // CreateNew in DownloadAsync does not hit an old zip.
        var workDir = Path.Combine(root, info.Version);
        if (Directory.Exists(workDir))
            Directory.Delete(workDir, recursive: true);
        Directory.CreateDirectory(workDir);

        var zip = Path.Combine(workDir, info.File);
        await DownloadAsync(new Uri(WordTypistUpdates.DownloadBase, info.File), zip, info, progress, token);

        var extractDir = Path.Combine(workDir, "extract");
        try { ZipFile.ExtractToDirectory(zip, extractDir); }
        catch (Exception e) { throw new UpdateException(Loc.F("解压失败：{0}", e.Message)); }
        // Only the extracted tree is needed by the script, so the zip is removed.
        File.Delete(zip);

        // The package is expected to hold one top-level folder, and the first subfolder found is
        // taken as the new app folder.
        var newDir = Directory.GetDirectories(extractDir).FirstOrDefault()
            ?? throw new UpdateException(Loc.T("压缩包结构不对"));
        var newExe = Path.Combine(newDir, "WordTypist.exe");
        if (!File.Exists(newExe))
            throw new UpdateException(Loc.T("压缩包里没有 WordTypist.exe"));
        // Uses the same '+' trimming as the constructor so the two versions compare like for like.
        // A missing version becomes empty.
        var newVersion = (FileVersionInfo.GetVersionInfo(newExe).ProductVersion ?? "").Split('+')[0];
        if (newVersion != info.Version)
            throw new UpdateException(Loc.F("下载到的程序版本是 {0}，与更新信息里的 {1} 不一致，已放弃安装", newVersion, info.Version));

        // After this returns the caller has to exit, because the script waits for this process id
        // before moving anything.
        StartSwap(newDir, workDir, info.Version);
    }

    public static void OpenDownloadPage()
    {
        Process.Start(new ProcessStartInfo("https://typing-helper.example/#download") { UseShellExecute = true });
    }

    /// <summary>
    /// 上次的更新没成功就返回一句话可读的原因，新版本已经装好就返回 null。
    /// 按脚本在更新目录里写的日志判断。
    /// 同一个失败只给出一次，免得用户反复更新的时候老看到同一句。
    /// </summary>
    public string? TakeLastFailureNotice()
    {
        try
        {
            var root = new DirectoryInfo(UpdatesRoot);
            if (!root.Exists) return null;

            // 最近在用的那个更新记录可能是：在跑、被停在哪步、装成功了、失败了
            var recent = root.EnumerateDirectories()
                .Select(d => new FileInfo(Path.Combine(d.FullName, ScriptFile)))
                .Where(f => f.Exists)
                .MaxBy(f => f.LastWriteTimeUtc);
            if (recent?.Directory == null) return null;

            // The folder name is the version being installed, because DownloadAndInstallAsync
            // names each work folder after info.Version.
            var version = recent.Directory.Name;
            // 这一次装的版本还是本来就有的：没有东西需要告诉用户
            if (!AppVersion.IsNewer(version, _currentVersion)) return null;

            // 脚本写了结论就按结论；没写出来就分两种说法：
            //   日志建了、在写却没收尾：脚本确实开始过，被安全软件终止了的概率最高；
            //   日志都没建：脚本没跑起来（没运行权限、杀软当场删了、工作文件夹被锁住），老说「在跑」用户
            //   会一直等。
            var log = new FileInfo(Path.Combine(recent.Directory.FullName, LogFile));
            // Progress lines are skipped. Only a line containing the done or failed marker decides
            // the outcome, and the last such line wins.
            var lastLine = log.Exists ? File.ReadLines(log.FullName).LastOrDefault(l => l.Contains(SwapDone) || l.Contains(SwapFailed)) : null;
            string signature;
            string code;
            var detail = "";
            if (lastLine == null)
            {
                // 脚本正常两三秒就装完了，日志要 3 分钟没动才往下走，免得把还在跑的更新当成失败
                var age = DateTime.UtcNow - (log.Exists ? log.LastWriteTimeUtc : recent.LastWriteTimeUtc);
                // Example: a log last written two minutes ago returns null, and at four minutes it
                // becomes incomplete. With no log, twenty seconds after the script was written the
                // run counts as blocked.
                if (age < (log.Exists ? TimeSpan.FromMinutes(3) : TimeSpan.FromSeconds(20))) return null;
                // Using the fixed code as the signature means a stalled or blocked run is reported
                // once for that folder.
                signature = code = log.Exists ? "incomplete" : "blocked";
            }
            else
            {
                var parsed = FailedLine.Match(lastLine);
                // A done line does not match the failure pattern, so a completed swap returns null
                // here.
                if (parsed is not { Success: true }) return null;
                code = parsed.Groups["code"].Success ? parsed.Groups["code"].Value : "other";
                detail = parsed.Groups["detail"].Value;
                // The whole line carries the script's timestamp, so a later failure in the same
                // folder gets a different signature.
                signature = lastLine;
            }

            // 同一个失败只说一次：结论行带着脚本写的时间戳
            var shownFile = Path.Combine(recent.Directory.FullName, NoticeShownFile);
            if (File.Exists(shownFile) && File.ReadAllText(shownFile) == signature)
                return null;
            // If writing the marker fails, the notice is still returned and may appear again next
            // time.
            try { File.WriteAllText(shownFile, signature); } catch (Exception) { }

            return DescribeSwapFailure(version, code, detail);
        }
        catch (Exception)
        {
            // Any file-system error yields no notice rather than an exception to the caller.
            return null;
        }
    }

    private static string DescribeSwapFailure(string version, string code, string detail)
    {
        // "restore" means the old version could not be moved back, so it gets its own message
        // pointing at the backup folder. Every other code shares one sentence with a code-specific
        // reason, and unknown codes such as "other" fall to the generic reason.
        var head = code == "restore"
            ? Loc.F("上次更新到 {0} 没有成功，旧版本也没能放回原处（在旁边名字带 .old- 的文件夹里）。请去官网下载安装程序重新安装。", version)
            : Loc.F("上次更新到 {0} 没有成功：{1}可以再试一次，或去官网下载安装程序。", version, code switch
            {
                "exit" => Loc.T("旧版本没有按时退出。"),
                "space" => Loc.T("程序所在的磁盘剩余空间不够，放不下新版本。"),
                "blocked" => Loc.T("替换程序文件的脚本没有运行，可能是被安全软件拦下了。"),
                "incomplete" => Loc.T("替换程序文件的脚本没有运行完，可能是被安全软件中途结束了。"),
                "busy" => Loc.T("程序文件夹正被占用（例如还开着另一个 Word 输入助手，或资源管理器正打开着这个文件夹），没能换下旧版本。"),
                "copy" => Loc.T("复制新版本时出错，可能是被安全软件拦下了。"),
                "verify" => Loc.T("换上去的新版本核对不对。"),
                _ => Loc.T("替换程序文件时出错。"),
            });
        // For these codes the reason sentence is enough on its own, and blocked and incomplete
        // have no detail anyway. Other details pass through CrashText.Sanitize capped at 200
        // characters.
        var d = (code is "exit" or "space" or "verify" or "blocked" or "incomplete") ? "" : CrashText.Sanitize(detail, 200);
        // An empty detail adds nothing, so only the head sentence is returned.
        return d.Length == 0 ? head : head + Loc.F("（详情：{0}）", d);
    }

    private static bool IsSameOrInside(string path, string dir)
    {
        // Appending a separator stops sibling prefixes from matching. C:\App becomes C:\App\, and
        // C:\Apps\ does not start with it.
        static string Norm(string p)
        {
            var full = Path.GetFullPath(p);
            return !Path.EndsInDirectorySeparator(full)
                ? full + Path.DirectorySeparatorChar : full;
        }
        // Returns true when path equals dir or lies beneath it. The comparison ignores case,
        // matching Windows paths.
        return Norm(path).StartsWith(Norm(dir), StringComparison.OrdinalIgnoreCase);
    }

    // 程序直接放在个人文件夹下面时换文件夹会动到用户自己的文件：
    // 文件被占着就替换不掉、旧文件被删掉却没装上新版本就是没有程序、装了新版本却打不开又没有旧的可以装回去。
    // 这些情况备份都换不回来，更新前就拒绝。
    private static bool IsSharedUserFolder(string appDir)
    {
        // A drive root counts as shared. For example, C:\ trims to C:, its root also trims to C:,
        // and they are equal.
        var dir = Path.GetFullPath(appDir).TrimEnd('\\', '/');
        var root = Path.GetPathRoot(dir)?.TrimEnd('\\', '/');
        if (root != null && string.Equals(dir, root, StringComparison.OrdinalIgnoreCase))
            return true;

        var profile = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
        var shared = new[]
        {
            profile,
            Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory),
            Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments),
            profile.Length > 0 ? Path.Combine(profile, "Downloads") : "",
            Environment.GetFolderPath(Environment.SpecialFolder.CommonDesktopDirectory),
        };
        // The check is true only when the app folder is one of these folders or an ancestor of
        // them. For example, Desktop itself or the profile matches, but Desktop\Typist does not.
        // Empty entries, such as Downloads when the profile path is empty, are skipped.
        return shared.Any(d => !string.IsNullOrEmpty(d) && IsSameOrInside(d, dir));
    }

    // 给机器上所有人用的软件装在 Program Files 里，换程序文件夹需要管理员权限，这台机器上也不一定带着。
    // 用建个文件夹再删掉的方式检查程序的上一级文件夹能不能改：备份和换上新版本都要改这里。
    private static bool CanRenameAppFolder(string appDir)
    {
        try
        {
            var parent = Path.GetDirectoryName(Path.GetFullPath(appDir).TrimEnd('\\', '/'));
            // A drive root has no parent, so it reports false.
            if (string.IsNullOrEmpty(parent)) return false;
            // The process id in the name keeps concurrent instances from colliding on the probe
            // folder.
            var probe = Path.Combine(parent, ".wordtypist-update-probe-" + Environment.ProcessId);
            Directory.CreateDirectory(probe);
            Directory.Delete(probe);
            return true;
        }
        catch (Exception)
        {
            // Any failure to create or delete the probe counts as no permission.
            return false;
        }
    }

    internal async Task DownloadAsync(Uri url, string target, ReleaseInfo info, IProgress<double>? progress,
        CancellationToken token)
    {
        // A zero or negative size is rejected before any request, because that size bounds every
        // write below.
        if (info.Size <= 0)
            throw new UpdateException(Loc.T("下载到的安装包与官网记录的大小不一致，已放弃安装"));

        var ownedTarget = false; // CreateNew 建出这个文件后才删它，不是自己建的文件不动
        var complete = false;
        try
        {
            using var res = await _http.GetAsync(url, HttpCompletionOption.ResponseHeadersRead, token);
            if (!res.IsSuccessStatusCode)
                throw new UpdateException(Loc.T("下载失败：服务器返回异常"));

            await using var input = await res.Content.ReadAsStreamAsync(token);
            // CreateNew throws if the file already exists. ownedTarget then stays false, so the
            // finally block never deletes a file this call did not create.
            await using var output = new FileStream(target, FileMode.CreateNew, FileAccess.Write, FileShare.Read);
            ownedTarget = true;

            var buffer = new byte[65536];
            long written = 0;
            int n;
            while ((n = await input.ReadAsync(buffer, token)) > 0)
            {
                // The check runs before writing, so the file never grows past the declared size.
                // Example: with Size 100000 and 65536 already written, a second 65536-byte chunk
                // is rejected because only 34464 bytes remain.
                if (n > info.Size - written)
                    throw new UpdateException(Loc.T("下载到的安装包与官网记录的大小不一致，已放弃安装"));
                await output.WriteAsync(buffer.AsMemory(0, n), token);
                written += n;
                // The ratio is capped at 1.0, so progress never reports more than complete.
                progress?.Report(Math.Min(1.0, (double)written / info.Size));
            }
            await output.FlushAsync(token);

            // This catches a stream that ended early, since the loop only guards against excess
            // bytes.
            if (written != info.Size)
                throw new UpdateException(Loc.T("下载到的安装包与官网记录的大小不一致，已放弃安装"));

            // 大小相同的安装包可能内容不一样；关掉写入的句柄后再读一遍算校验和
            await output.DisposeAsync();
            await using var check = File.OpenRead(target);
            // The computed hash is lowercased and then compared ordinally, so the manifest's
            // Sha256 must be lowercase hex to match.
            var sha = Convert.ToHexString(await System.Security.Cryptography.SHA256.HashDataAsync(check, token)).ToLowerInvariant();
            if (sha != info.Sha256)
                throw new UpdateException(Loc.T("下载到的安装包与官网记录的不一致，已放弃安装。请到官网手动下载。"));
            // complete is only set after the hash matches, so every earlier exit leaves the
            // partial file to the finally block.
            complete = true;
        }
        catch (OperationCanceledException) { throw; }
        catch (UpdateException) { throw; }
        catch (Exception e) { throw new UpdateException(Loc.F("下载失败：{0}", e.Message)); }
        finally
        {
            // 不完整的压缩包留着没用
            if (ownedTarget && !complete)
                try { File.Delete(target); } catch (Exception) { }
        }
    }

    private void StartSwap(string newDir, string workDir, string version)
    {
        // The log and the script live in the work folder, where TakeLastFailureNotice looks for
        // them.
        var logPath = Path.Combine(workDir, LogFile);
        var scriptPath = Path.Combine(workDir, ScriptFile);

        // The script waits for the old process to exit and checks free space when the new files
        // sit on another drive. It renames the app folder to a .old- backup, then moves or copies
        // the new version in and verifies its version. It carries the old unins* files across, and
        // on failure restores the backup. $step names the stage for the final conclusion line. The
        // script then restarts the app from whichever folder ended up usable and deletes the
        // backup and the extracted copy.
        var script = """
param([int]$AppPid, [string]$NewDir, [string]$AppDir, [string]$Log, [string]$NewVersion)
# 由 AppUpdater.StartSwap 写出，程序退出后替换程序文件夹。要兼容 Windows 自带的 PowerShell 5.1；文件是带 BOM 的 UTF-8。
# 日志里的结论行由 AppUpdater.TakeLastFailureNotice 解析，格式改了要一起改：
#   「更新完成」或「更新失败[步骤]：原因」，步骤是 exit / space / busy / copy / verify / restore
# 只动程序文件夹和它旁边的备份；授权信息在 %LOCALAPPDATA%\WordTypist\license\，这里碰不到。
$ErrorActionPreference = "Stop"
$ExeName = "WordTypist.exe"
function Say($m) { try { Add-Content -LiteralPath $Log -Value ((Get-Date).ToString("s") + " " + $m) -Encoding UTF8 } catch { } }
# 杀毒软件扫描新文件、资源管理器读缩略图时会短暂占着文件，等一下再试通常就好了
function Retry([scriptblock]$Work, [int]$Tries = 10) {
    $k = 0
    while ($true) {
        $k++
        try { & $Work; return }
        catch { if ($k -ge $Tries) { throw $_ }; Start-Sleep -Milliseconds 500 }
    }
}
function Measure-Dir($Path) {
    $files = [IO.Directory]::GetFiles($Path, "*", [IO.SearchOption]::AllDirectories)
    $bytes = [long]0
    foreach ($f in $files) { $bytes += ([IO.FileInfo]$f).Length }
    return [pscustomobject]@{ Files = $files.Count; Bytes = $bytes }
}
# 复制前先看程序所在的盘放不放得下（旧版本改名成备份后仍占着空间）。
# 查不到可用空间（例如网络路径）就不预先检查，复制时出错照样会换回旧版本。
function Assert-Space {
    $root = [IO.Path]::GetPathRoot($AppDir)
    try { $free = (New-Object IO.DriveInfo -ArgumentList $root).AvailableFreeSpace } catch { return }
    $need = (Measure-Dir $NewDir).Bytes + 20MB
    if ($free -lt $need) { throw ($root + " 剩余 " + [math]::Floor($free / 1MB) + " MB，新版本需要约 " + [math]::Ceiling($need / 1MB) + " MB") }
}
# 跨盘只能复制。复制完按文件数和总字节数核对；出错先清掉复制了一半的，最多试 3 次。
function Copy-NewVersion {
    $want = Measure-Dir $NewDir
    for ($n = 1; $n -le 3; $n++) {
        try {
            Copy-Item -LiteralPath $NewDir -Destination $AppDir -Recurse -Force
            $got = Measure-Dir $AppDir
            if ($got.Files -eq $want.Files -and $got.Bytes -eq $want.Bytes) { return }
            throw ("复制不完整：应有 " + $want.Files + " 个文件，只复制出 " + $got.Files + " 个")
        } catch {
            $err = $_
            Say ("第 " + $n + " 次复制新版本出错：" + $err.Exception.Message)
            if (Test-Path -LiteralPath $AppDir) { Retry { Remove-Item -LiteralPath $AppDir -Recurse -Force } }
            if ($n -ge 3) { throw $err }
            Start-Sleep -Seconds 2
        }
    }
}
# 工作目录设成程序自己的文件夹（跟双击打开一样）：不设会继承这个脚本所在的更新目录，一直占着它，同一版本再更新时就删不掉了
function Start-App($Dir) {
    $exe = [IO.Path]::Combine($Dir, $ExeName)
    if (-not [IO.File]::Exists($exe)) { Say ("没有找到 " + $ExeName + "，没能自动打开程序"); return }
    try {
        $psi = New-Object Diagnostics.ProcessStartInfo -ArgumentList $exe
        $psi.WorkingDirectory = $Dir
        [void][Diagnostics.Process]::Start($psi)
    } catch { Say ("没能自动打开程序：" + $_.Exception.Message) }
}

Say ("开始更新到 " + $NewVersion)
$step = "exit"
$stamp = (Get-Date).ToString("yyyyMMddHHmmss")
$backup = $AppDir + ".old-" + $stamp
$moved = $false     # 旧版本已经改名成备份：之后程序文件夹位置上的东西都是这个脚本放的，失败时可以清掉
$runFrom = $AppDir  # 最后从哪个文件夹把程序打开；$null 表示不打开
try {
    for ($i = 0; $i -lt 150; $i++) {
        if (-not (Get-Process -Id $AppPid -ErrorAction SilentlyContinue)) { break }
        Start-Sleep -Milliseconds 200
    }
    # 旧版本还开着：什么都没动，也不再多开一个
    if (Get-Process -Id $AppPid -ErrorAction SilentlyContinue) { $runFrom = $null; throw "旧版本没有退出，已取消" }

    $step = "space"
    $sameRoot = [string]::Equals([IO.Path]::GetPathRoot($NewDir), [IO.Path]::GetPathRoot($AppDir), [StringComparison]::OrdinalIgnoreCase)
    if ($sameRoot) {
        Say "新版本和程序在同一个盘，直接挪过去"
    } else {
        Say ("程序在 " + [IO.Path]::GetPathRoot($AppDir) + "，新版本在 " + [IO.Path]::GetPathRoot($NewDir) + "，不在同一个盘，改用复制")
        Assert-Space
    }

    $step = "busy"
    Retry { Move-Item -LiteralPath $AppDir -Destination $backup -Force }
    $moved = $true

    $placed = $false
    if ($sameRoot) {
        $step = "copy"
        # 同盘也可能挪不过去（例如程序文件夹其实是指向别的盘的链接）：改用复制
        try { Retry { Move-Item -LiteralPath $NewDir -Destination $AppDir -Force } 3; $placed = $true }
        catch { Say ("直接挪不过去，改用复制：" + $_.Exception.Message) }
    }
    if (-not $placed) {
        if ($sameRoot) { $step = "space"; Assert-Space }
        $step = "copy"
        Copy-NewVersion
    }

    $step = "verify"
    $exe = [IO.Path]::Combine($AppDir, $ExeName)
    if (-not [IO.File]::Exists($exe)) { throw ("换上去的新版本里没有 " + $ExeName) }
    $pv = [Diagnostics.FileVersionInfo]::GetVersionInfo($exe).ProductVersion
    if ($null -eq $pv) { $pv = "" }
    $got = ($pv -split '\+')[0]
    if ($got -ne $NewVersion) { throw ("换上去的程序版本是 " + $got + "，应为 " + $NewVersion) }

    # 用安装程序装的：卸载程序（Inno Setup 的 unins000.exe / .dat / .msg）在程序文件夹里，更新用的压缩包里没有它，
    # 要从旧版本带过来，不然「设置 > 应用」里就卸载不了了。带不过来不算更新失败，记下来就行。
    try {
        foreach ($u in [IO.Directory]::GetFiles($backup, "unins*")) {
            $to = [IO.Path]::Combine($AppDir, [IO.Path]::GetFileName($u))
            if (-not [IO.File]::Exists($to)) { Retry { Copy-Item -LiteralPath $u -Destination $to -Force } 3 }
        }
    } catch { Say ("没能带上卸载程序：" + $_.Exception.Message) }

    $step = "done"
    Say "更新完成"
} catch {
    $why = $_.Exception.Message
    if ($moved) {
        # 换回旧版本：先清掉放了一半的新版本（清不掉就挪到一边），再把备份改回原名
        try {
            if (Test-Path -LiteralPath $AppDir) {
                try { Retry { Remove-Item -LiteralPath $AppDir -Recurse -Force } }
                catch {
                    Say ("清不掉放了一半的新版本，挪到一边：" + $_.Exception.Message)
                    Retry { Move-Item -LiteralPath $AppDir -Destination ($AppDir + ".failed-" + $stamp) -Force }
                }
            }
            # Move-Item 遇到已存在的文件夹会把备份挪进它里面，所以原位置必须是空的
            if (Test-Path -LiteralPath $AppDir) { throw "原位置上还有文件夹，不能把备份改回去" }
            Retry { Move-Item -LiteralPath $backup -Destination $AppDir -Force }
            Say ("已换回旧版本（出错的步骤：" + $step + "）")
        } catch {
            Say ("没能换回旧版本，旧版本留在 " + [IO.Path]::GetFileName($backup) + "：" + $_.Exception.Message)
            $step = "restore"
            $runFrom = $backup
        }
    }
    Say ("更新失败[" + $step + "]：" + $why)
}
if ($runFrom) { Start-App $runFrom }
# 收尾，不影响结果：成功了删掉旧版本的备份；解压在更新目录里的新版本（复制过去之后还在）也没用了
if ($step -eq "done") {
    try { Retry { Remove-Item -LiteralPath $backup -Recurse -Force } } catch { Say ("旧版本的备份没删掉：" + $_.Exception.Message) }
}
if (Test-Path -LiteralPath $NewDir) { try { Remove-Item -LiteralPath $NewDir -Recurse -Force } catch { } }
""";

        // The UTF-8 BOM lets Windows PowerShell 5.1 read the Chinese text correctly, because it
        // treats BOM-less files as ANSI.
        File.WriteAllText(scriptPath, script, new System.Text.UTF8Encoding(true));

        // The shell is not used, so arguments pass through ArgumentList, and the script runs
        // without a visible window.
        var psi = new ProcessStartInfo("powershell.exe")
        {
            UseShellExecute = false,
            CreateNoWindow = true,
            WindowStyle = ProcessWindowStyle.Hidden,
            WorkingDirectory = workDir,
        };
        // Each item is quoted separately, so paths with spaces reach the named parameters intact.
        // The process id lets the script wait up to thirty seconds (150 polls of 200 ms) for this
        // app to exit.
        foreach (var a in new[]
        {
            "-NoProfile", "-ExecutionPolicy", "Bypass", "-WindowStyle", "Hidden",
            "-File", scriptPath,
            "-AppPid", Environment.ProcessId.ToString(),
            "-NewDir", newDir, "-AppDir", _appDir, "-Log", logPath, "-NewVersion", version,
        })
            psi.ArgumentList.Add(a);
        try
        {
            // The child process is not awaited. From here the script owns the swap and reports
            // only through its log.
            Process.Start(psi);
        }
        catch (Exception e)
        {
            // 脚本没起来就没有替换者：把脚本删掉，免得留下一份永远不跑的脚本
            try { File.Delete(scriptPath); } catch (Exception) { }
            // Deleting the script also removes this work folder from TakeLastFailureNotice's
            // search, because that method only considers folders with a script.
            throw new UpdateException(Loc.F("没能启动替换程序文件的脚本：{0}", CrashText.Sanitize(e.Message, CrashText.MaxMessageLength)));
        }
    }
}
