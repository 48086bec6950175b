// Stand-in for the licence server (stubs/LicenseServer): a loopback HTTP server that answers every path
// the licence client posts to with {"ok":false,"error":"licensing_unavailable","message":"..."}. The code
// is not one that LicenseRejection calls definitive, so a refused refresh keeps the saved licence. It
// reads the (chunked) JSON body to say what it refused, and never issues a token, code, URL or count.
// Usage: LicenseServer <port>   (0 picks a free port). It prints "listening on <base url>" when ready.
using System.Net;
using System.Text;
using System.Text.Json;

var listener = Loopback.Listen(args.Length > 0 && int.TryParse(args[0], out var p) ? p : 0, out var url);
Console.WriteLine($"listening on {url}api/");

string[] paths = ["redeem", "request-code", "verify-code", "refresh", "free-use", "purchase", "order", "checkout"];
while (true)
{
    var context = await listener.GetContextAsync();
    _ = Task.Run(() => Answer(context));
}

void Answer(HttpListenerContext context)
{
    var response = context.Response;
    try
    {
        var path = context.Request.Url!.AbsolutePath.TrimEnd('/');
        var name = path.StartsWith("/api/", StringComparison.Ordinal) ? path["/api/".Length..] : "";
        int status; string code; string message;
        if (context.Request.HttpMethod != "POST" || !paths.Contains(name))
            (status, code, message) = (404, "not_found", $"本地授权服务替身没有 {path} 这个接口。");
        else if (Read(context.Request) is not { } body)
            (status, code, message) = (400, "bad_request", "本地授权服务替身收到的请求不是 JSON 对象。");
        else
            (status, code, message) = (403, "licensing_unavailable", Refusal(name, body));
        Console.WriteLine($"{context.Request.HttpMethod} {path} -> {status} {code}");
        var bytes = JsonSerializer.SerializeToUtf8Bytes(new { ok = false, error = code, message });
        response.StatusCode = status;
        response.ContentType = "application/json; charset=utf-8";
        response.ContentLength64 = bytes.Length;
        response.OutputStream.Write(bytes);
    }
    catch (Exception e) { Console.Error.WriteLine(e.Message); response.StatusCode = 500; }
    finally { try { response.Close(); } catch (Exception) { } }
}

static JsonElement? Read(HttpListenerRequest request)
{
    try
    {
        using var reader = new StreamReader(request.InputStream, request.ContentEncoding ?? Encoding.UTF8);
        var body = JsonSerializer.Deserialize<JsonElement>(reader.ReadToEnd());
        return body.ValueKind == JsonValueKind.Object ? body : null;
    }
    catch (JsonException) { return null; }
}

// Names what was asked for, from the request itself.
static string Refusal(string name, JsonElement body)
{
    string Field(string key) => body.TryGetProperty(key, out var v) && v.ValueKind == JsonValueKind.String ? v.GetString()! : "";
    var op = Field("op") is { Length: > 0 } o ? o : Field("action");
    var what = name switch
    {
        "redeem" => $"兑换码 {Field("code")}",
        "request-code" or "verify-code" => $"邮箱 {Field("email")} 的登录",
        "refresh" => "刷新授权",
        "free-use" => op == "status" ? "查询免费次数" : "使用免费次数",
        "purchase" => "购买信息",
        "order" => op == "create" ? $"创建订单（{(Field("method") is { Length: > 0 } m ? m : "默认方式")}）" : $"订单 {Field("orderId")}",
        _ => $"订单 {Field("orderId")} 的付款页面",
    };
    return $"本地授权服务替身不提供授权，已拒绝：{what}。";
}
