// Stand-in for the flight-status service (AeroDataBox), which cannot be had here. It listens on a
// loopback port and answers /flights/number/{flight}/{date} from a data file of flights it is given,
// in the service's own shape: a JSON array of flights, each with "number" ("SV 1023") and
// departure.scheduledTime.local. A wrong key gets 401, a flight it does not know 204. It is not the real service.
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.Json.Nodes;

namespace ZalveRo.Stubs;

public sealed class FlightStatusStandIn : IDisposable
{
    private readonly HttpListener _listener = new();
    private readonly string _flightsFile, _key;

    /// <summary>The address to give FlightWatch.ServiceUrl.</summary>
    public string Url { get; }

    /// <summary>How many requests reached it.</summary>
    public int Requests;

    public FlightStatusStandIn(string flightsFile, string key)
    {
        _flightsFile = flightsFile;
        _key = key;
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        var port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        Url = $"http://127.0.0.1:{port}";
        _listener.Prefixes.Add(Url + "/");
        _listener.Start();
        _ = Task.Run(Serve);
    }

    private async Task Serve()
    {
        while (_listener.IsListening)
        {
            HttpListenerContext context;
            try { context = await _listener.GetContextAsync(); }
            catch (Exception ex) when (ex is HttpListenerException or ObjectDisposedException) { return; }
            Interlocked.Increment(ref Requests);
            var response = context.Response;
            var parts = context.Request.Url!.AbsolutePath.Trim('/').Split('/');
            if (context.Request.Headers["X-RapidAPI-Key"] != _key)
                response.StatusCode = 401;
            else if (parts.Length != 4 || parts[0] != "flights" || parts[1] != "number")
                response.StatusCode = 400;
            else
            {
                var flight = Uri.UnescapeDataString(parts[2]).ToUpperInvariant();
                var found = new JsonArray();
                foreach (var f in JsonNode.Parse(File.ReadAllText(_flightsFile))!.AsArray())
                    if ((string?)f!["number"] is { } number && number.Replace(" ", "").ToUpperInvariant() == flight
                        && ((string?)f["departure"]?["scheduledTime"]?["local"] ?? "").StartsWith(parts[3], StringComparison.Ordinal))
                        found.Add(f.DeepClone());
                if (found.Count == 0) response.StatusCode = 204;
                else
                {
                    var body = Encoding.UTF8.GetBytes(found.ToJsonString());
                    response.ContentType = "application/json";
                    await response.OutputStream.WriteAsync(body);
                }
            }
            response.Close();
        }
    }

    public void Dispose() => _listener.Close();
}
