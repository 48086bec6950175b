using System.Net;
using System.Security.Cryptography;
using System.Text.Json;
using LicenseKit;
using Org.BouncyCastle.Crypto.Parameters;
using Org.BouncyCastle.Crypto.Signers;
using Org.BouncyCastle.Security;
using TypistWin.Native;

namespace TypistWin.Tests;

public sealed class UpdateTests : IDisposable
{
    // The test's own key pair: the feed's private key lives only in the stand-in.
    private static readonly Ed25519PrivateKeyParameters Key = new(new SecureRandom());
    private readonly string _dir = Directory.CreateTempSubdirectory("wt-update-").FullName;

    public void Dispose()
    {
        // The override is static, so it is cleared for the tests that follow.
        AppUpdater.UpdatesRootOverride = null;
        Directory.Delete(_dir, recursive: true);
    }

    [Fact]
    public async Task UpdateTellsThatAManifestNotSignedWithTheFeedKeyIsIgnored()
    {
        var output = new StringWriter();
        var loop = new CommandLoop(TextReader.Null, output);
        // The updater checks against its own feed key, not this test key, so the update command
        // must report a bad signature.
        new UpdateJobs(Updater(Signed(Manifest())), loop).Register();

        await loop.ExecuteAsync(["update"]);

        Assert.Contains("更新信息的签名不对，已忽略", output.ToString());
    }

    [Fact]
    public void ManifestIsTakenOnlyWhenSignedForThisProductAndPlatformWithASafeVersion()
    {
        var info = Parse(Signed(Manifest()));
        Assert.Equal(("1.2.0", "WordTypist-1.2.0.zip", 10L), (info.Version, info.File, info.Size));

        // Signed with another key, and then with no signature at all: both count as a bad
        // signature.
        Assert.True(Refused(Signed(Manifest(), new Ed25519PrivateKeyParameters(new SecureRandom()))).BadSignature);
        Assert.True(Refused(JsonSerializer.SerializeToUtf8Bytes(new { manifest = Convert.ToBase64String(
            JsonSerializer.SerializeToUtf8Bytes(Manifest())) })).BadSignature);
        // These are properly signed, so they are refused for their contents, not as a bad
        // signature.
        foreach (var other in new[] { Manifest(product: "othertypist"), Manifest(platform: "macos"),
                     Manifest(version: "../1.2.0"), Manifest(version: "1.2.0\n"), Manifest(version: "1.2.0-beta") })
            Assert.False(Refused(Signed(other)).BadSignature);
    }

    [Theory]
    [InlineData("1.0.1", "1.0.0", true)]
    [InlineData("1.10", "1.9.9", true)]
    [InlineData("1.0.0", "1.0.0", false)]
    [InlineData("1.0", "1.0.0.0", false)]
    [InlineData("0.9.9", "1.0.0", false)]
    [InlineData("2.0.0", "", false)]
    public void OnlyAHigherDottedNumberIsNewer(string candidate, string current, bool newer)
        => Assert.Equal(newer, AppVersion.IsNewer(candidate, current));

    [Theory]
    [InlineData(10, true, true)]
    [InlineData(9, true, false)]
    [InlineData(11, true, false)]
    [InlineData(10, false, false)]
    public async Task DownloadOfTheWrongSizeOrHashIsRefusedAndLeavesNoFile(long size, bool rightHash, bool kept)
    {
        // Ten zero bytes. The manifest promises size 10, so 9 and 11 are refused, as is a 64-digit
        // hash that does not match.
        var body = new byte[10];
        var sha = rightHash ? Convert.ToHexStringLower(SHA256.HashData(body)) : new string('0', 64);
        var target = Path.Combine(_dir, "r.zip");
        var download = Updater(body).DownloadAsync(new Uri("http://feed.invalid/r.zip"), target,
            new ReleaseInfo("1.2.0", "r.zip", size, sha), null, default);

        if (kept) await download;
        else await Assert.ThrowsAsync<UpdateException>(() => download);
        Assert.Equal(kept, File.Exists(target));
    }

    [Fact]
    public void AFailedApplyIsToldOnceAtStart()
    {
        AppUpdater.UpdatesRootOverride = _dir;
        var work = Directory.CreateDirectory(Path.Combine(_dir, "1.2.0")).FullName;
        File.WriteAllText(Path.Combine(work, "apply.ps1"), "");
        // The "[busy]" failure is the one the notice must name as the program folder being in use.
        File.WriteAllText(Path.Combine(work, "update.log"),
            "2025-01-01T10:00:00 开始更新到 1.2.0\n2025-01-01T10:00:03 更新失败[busy]：拒绝访问\n");
        var output = new StringWriter();
        var jobs = new UpdateJobs(Updater([]), new CommandLoop(TextReader.Null, output));

        jobs.ShowStartNotice();
        // Shown twice, but it must print only once.
        jobs.ShowStartNotice();

        var lines = output.ToString().Split('\n', StringSplitOptions.RemoveEmptyEntries);
        Assert.Single(lines);
        Assert.Contains("上次更新到 1.2.0 没有成功：程序文件夹正被占用", lines[0]);
    }

    private AppUpdater Updater(byte[] served)
        => new("1.0.0", _dir, Path.Combine(_dir, "WordTypist.exe"), new HttpClient(new Serve(served)));

    private static object Manifest(string product = "wordtypist", string platform = "windows", string version = "1.2.0")
        => new { product, platform, version, file = "WordTypist-1.2.0.zip", size = 10, sha256 = new string('a', 64) };

    private static byte[] Signed(object manifest, Ed25519PrivateKeyParameters? key = null)
    {
        var bytes = JsonSerializer.SerializeToUtf8Bytes(manifest);
        var signer = new Ed25519Signer();
        signer.Init(true, key ?? Key);
        signer.BlockUpdate(bytes, 0, bytes.Length);
        return JsonSerializer.SerializeToUtf8Bytes(new
        {
            manifest = Convert.ToBase64String(bytes), signature = Convert.ToBase64String(signer.GenerateSignature()),
        });
    }

    private static ReleaseInfo Parse(byte[] bytes)
        => ReleaseManifest.Parse(bytes, "wordtypist", "windows", Key.GeneratePublicKey().GetEncoded());

    private static ReleaseUpdateException Refused(byte[] bytes)
        => Assert.Throws<ReleaseUpdateException>(() => Parse(bytes));

    private sealed class Serve(byte[] body) : HttpMessageHandler
    {
        protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken token)
            => Task.FromResult(new HttpResponseMessage(HttpStatusCode.OK) { Content = new ByteArrayContent(body) });
    }
}
