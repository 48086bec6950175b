// Part of the loopback stand-ins (stubs/LicenseServer, stubs/UpdateFeed; each project compiles this file):
// an HttpListener started on 127.0.0.1 at the given port, or at a free one for port 0.
using System.Net;
using System.Net.Sockets;

internal static class Loopback
{
    /// <summary>The listener, started; url is its base, "http://127.0.0.1:&lt;port&gt;/".</summary>
    public static HttpListener Listen(int port, out string url)
    {
        if (port == 0)
        {
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
        }
        url = $"http://127.0.0.1:{port}/";
        var listener = new HttpListener();
        listener.Prefixes.Add(url);
        listener.Start();
        return listener;
    }
}
