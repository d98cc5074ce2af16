// Stand-in for the company licence server, which cannot be had here. It listens on a loopback
// port and refuses every check: no licence key is known to it. It is not the real server.
using System.Net;
using System.Net.Sockets;
using System.Text;

namespace ZalveRo.Stubs;

public sealed class LicenseServerStandIn : IDisposable
{
    private readonly HttpListener _listener = new();

    /// <summary>The check address to give OnlineLicense.</summary>
    public string Url { get; }

    /// <summary>The request bodies received, in order.</summary>
    public List<string> Requests { get; } = new();

    public LicenseServerStandIn()
    {
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        var port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        _listener.Prefixes.Add($"http://127.0.0.1:{port}/");
        _listener.Start();
        Url = $"http://127.0.0.1:{port}/api/license/check";
        _ = Task.Run(Serve);
    }

    private async Task Serve()
    {
        while (_listener.IsListening)
        {
            HttpListenerContext context;
            try { context = await _listener.GetContextAsync(); }
            catch (Exception ex) when (ex is HttpListenerException or ObjectDisposedException) { return; }
            using (var reader = new StreamReader(context.Request.InputStream, Encoding.UTF8))
            {
                var request = await reader.ReadToEndAsync();
                lock (Requests) Requests.Add(request);
            }
            var body = Encoding.UTF8.GetBytes("{\"Status\":\"invalid\",\"Message\":\"This licence key is not known to the company server.\"}");
            context.Response.StatusCode = 403;
            context.Response.ContentType = "application/json";
            await context.Response.OutputStream.WriteAsync(body);
            context.Response.Close();
        }
    }

    public void Dispose() => _listener.Close();
}
