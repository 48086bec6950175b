// Stand-in for the Word Typist update feed, on 127.0.0.1 (stubs/start.sh starts it and points
// WORDTYPIST_UPDATE_URL at it). From the program folder of a build it makes a release of the given
// version: a zip whose one top folder "WordTypist-<version>" holds the build's files, with the program's
// assembly carrying <version> as its file and product version, also under the name WordTypist.exe that
// AppUpdater looks for; and a manifest of that zip (size, SHA-256) signed with the feed's private Ed25519
// key, whose public half is WordTypistUpdates.PublicKeyBase64. It serves
//   GET /manifest.json        {"manifest":"<base64 of the manifest JSON>","signature":"<base64>"}
//   GET /releases/<zip name>  the zip
// and 404 for anything else.
// Usage: UpdateFeed <program folder> <version> <port> [pid: exit when that process has ended]
// (port 0 picks a free one). It prints "listening on <base url>" when ready.
using System.Diagnostics;
using System.IO.Compression;
using System.Net;
using System.Reflection;
using System.Security.Cryptography;
using System.Text.Json;
using Mono.Cecil;
using Org.BouncyCastle.Crypto.Parameters;
using Org.BouncyCastle.Crypto.Signers;

const string PrivateKeyBase64 = "ZAul4eTVMPyGyogrVPG8NrhaLkT8bhRoDbGXZpvLsl4=";

if (args.Length < 3)
{
    Console.Error.WriteLine("usage: UpdateFeed <program folder> <version> <port> [pid]");
    return 2;
}
var (programDir, version, port) = (Path.GetFullPath(args[0]), args[1], int.Parse(args[2]));

var program = Stamp(Path.Combine(programDir, "WordTypist.dll"), version);
var zipName = $"WordTypist-{version}.zip";
var zip = new MemoryStream();
using (var archive = new ZipArchive(zip, ZipArchiveMode.Create, leaveOpen: true))
{
    var top = $"WordTypist-{version}/";
    foreach (var path in Directory.EnumerateFiles(programDir, "*", SearchOption.AllDirectories))
    {
        var name = Path.GetRelativePath(programDir, path).Replace('\\', '/');
        if (name is not ("WordTypist.dll" or "WordTypist.exe"))
            archive.CreateEntryFromFile(path, top + name);
    }
    foreach (var name in new[] { "WordTypist.dll", "WordTypist.exe" })
    {
        using var entry = archive.CreateEntry(top + name).Open();
        entry.Write(program);
    }
}
var release = zip.ToArray();

var manifest = JsonSerializer.SerializeToUtf8Bytes(new
{
    product = "wordtypist", platform = "windows", version, file = zipName,
    size = release.LongLength, sha256 = Convert.ToHexStringLower(SHA256.HashData(release)),
});
var signer = new Ed25519Signer();
signer.Init(true, new Ed25519PrivateKeyParameters(Convert.FromBase64String(PrivateKeyBase64)));
signer.BlockUpdate(manifest, 0, manifest.Length);
var envelope = JsonSerializer.SerializeToUtf8Bytes(new
{
    manifest = Convert.ToBase64String(manifest),
    signature = Convert.ToBase64String(signer.GenerateSignature()),
});

if (args.Length > 3)
{
    var parent = int.Parse(args[3]);
    _ = Task.Run(async () =>
    {
        while (true)
        {
            await Task.Delay(1000);
            try { if (Process.GetProcessById(parent).HasExited) break; }
            catch (ArgumentException) { break; }
        }
        Environment.Exit(0);
    });
}

var listener = Loopback.Listen(port, out var url);
Console.WriteLine($"update feed: {zipName}, {release.Length} bytes");
Console.WriteLine($"listening on {url}");
while (true)
{
    var context = await listener.GetContextAsync();
    _ = Task.Run(() => Serve(context));
}

void Serve(HttpListenerContext context)
{
    var path = context.Request.Url?.AbsolutePath;
    var body = path == "/manifest.json" ? envelope : path == "/releases/" + zipName ? release : null;
    Console.WriteLine($"{context.Request.HttpMethod} {path} -> {(body == null ? 404 : 200)}");
    using var response = context.Response;
    try
    {
        response.StatusCode = body == null ? 404 : 200;
        if (body == null) return;
        response.ContentLength64 = body.Length;
        response.OutputStream.Write(body);
    }
    catch (HttpListenerException) { }
}

// The program's assembly with <version> as its file and product version (what FileVersionInfo reads).
static byte[] Stamp(string assembly, string version)
{
    using var definition = AssemblyDefinition.ReadAssembly(assembly);
    foreach (var attribute in definition.CustomAttributes)
        if (attribute.AttributeType.Name is nameof(AssemblyInformationalVersionAttribute) or nameof(AssemblyFileVersionAttribute))
            attribute.ConstructorArguments[0] = new CustomAttributeArgument(attribute.ConstructorArguments[0].Type, version);
    var output = new MemoryStream();
    definition.Write(output);
    return output.ToArray();
}
