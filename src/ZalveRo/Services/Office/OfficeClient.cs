/*
 * Keeps one certificate-pinned TLS connection to an office server and sends JSON requests over it
 * one at a time under a lock, reconnecting when a request's connection has dropped. Sign-in stores
 * a token that each later request carries, and an "auth" answer clears it and raises SessionLost.
 * Loading a collection records the server's revision and database generation. A background thread
 * started by StartSync then pulls changes since that revision, hands them to the registered
 * collections and raises events, on the UI context when one is set. Use and Leave swap the static
 * Current instance and make every registered collection forget its cache, while static helpers
 * find servers by UDP broadcast, test a configuration and read a server's fingerprint for pinning.
 */
using System.IO;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Security;
using System.Net.Sockets;
using System.Security.Authentication;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace ZalveRo.Services.Office;

/// <summary>The program's only channel to the office server: one TLS connection serving
/// every collection, document and file, with a background pull that applies changes
/// made on other PCs.</summary>
public sealed class OfficeClient : IDisposable
{
    /// <summary>
    /// Set by Use and cleared by Leave; null means no office server is in use.
    /// </summary>
    public static OfficeClient? Current { get; private set; }

    /// <summary>True when an office server is in use, except on the server's own threads.</summary>
    public static bool Remote => Current != null && !AppPaths.OnServerThread;

    public OfficeConfig Config { get; }
    public AppUserInfo? User { get; private set; }
    public bool Connected { get; private set; }
    public DateTime? LastSyncUtc { get; private set; }
    public SynchronizationContext? Ui { get; set; }

    public event Action? StatusChanged;
    public event Action<string>? SessionLost;
    public event Action<string>? DocumentChanged;
    public event Action? RemoteChanges;

    /// <summary>
    /// Static registry keyed by name with ordinal comparison, so registering another collection
    /// under the same name replaces the first; it is locked on itself because Register, ForgetAll
    /// and the poll's apply step may run on different threads.
    /// </summary>
    static readonly Dictionary<string, IRemoteCollection> Collections = new(StringComparer.Ordinal);
    /// <summary>
    /// Guards the socket so only one request and its answer are in flight at a time, and also
    /// guards _rev and _generation.
    /// </summary>
    readonly object _io = new();
    TcpClient? _tcp;
    SslStream? _ssl;
    /// <summary>
    /// _nextId grows by one per request, under _io; _rev stays -1 until a Load sets it, and Poll
    /// does nothing while it is negative.
    /// </summary>
    long _nextId, _rev = -1;
    string _generation = ""; // the database the revision belongs to; changes when another one is restored
    public string Token { get; private set; } = "";
    public string ServerName { get; private set; } = "";
    public string ServerVersion { get; private set; } = "";
    public string LastError { get; private set; } = "";
    /// <summary>
    /// Read on every loop of the sync thread, so a change takes effect from the next pause.
    /// </summary>
    public int SyncMilliseconds { get; set; } = 2000;
    Thread? _sync;
    volatile bool _stopping;
    /// <summary>
    /// Set by Lost; while disconnected, the sync loop waits until 5 seconds have passed since this
    /// time before polling again.
    /// </summary>
    DateTime _lastFailUtc = DateTime.MinValue;
    /// <summary>
    /// Last version seen for each document name, filled by GetDoc, PutDoc and Poll; Poll reports a
    /// document as changed only if it was already known here with a different version.
    /// </summary>
    readonly Dictionary<string, string> _docVersions = new();

    /// <summary>
    /// Opens no connection; the first Call connects.
    /// </summary>
    internal OfficeClient(OfficeConfig config) => Config = config;

    public static void Register(IRemoteCollection c)
    {
        lock (Collections) Collections[c.Name] = c;
    }

    public static OfficeClient Use(OfficeConfig config)
    {
        // The old client is disposed, and so logged out, before the new one becomes Current, and
        // ForgetAll then drops caches so collections reload from the new server.
        Leave();
        Current = new OfficeClient(config);
        ForgetAll();
        return Current;
    }

    public static void Leave()
    {
        var c = Current;
        // Current is cleared before Dispose, so Remote is already false while the logout is sent.
        Current = null;
        if (c != null)
        {
            c.Dispose();
            ForgetAll();
        }
        // Settings are forgotten even when no client was current.
        OfficeSettings.Forget();
    }

    static void ForgetAll()
    {
        List<IRemoteCollection> all;
        // The collections are copied under the lock, and Forget then runs on each without the
        // registry lock held.
        lock (Collections) all = Collections.Values.ToList();
        foreach (var c in all) c.Forget();
    }

    public void Dispose()
    {
        // Set first so the sync loop ends and an "auth" answer to the logout raises no
        // SessionLost.
        _stopping = true;
        try
        {
            // Logs out only when signed in and connected, with a 3-second timeout; failures are
            // ignored because the connection is closed right after.
            if (Token.Length > 0 && Connected) Call("logout", timeout: 3000);
        }
        catch (OfficeException) { }
        catch (IOException) { }
        Disconnect();
    }

    void Connect()
    {
        Disconnect();
        var tcp = new TcpClient { NoDelay = true, ReceiveTimeout = 60000, SendTimeout = 30000 };
        try
        {
            // Gives the TCP connect 6 seconds, and on timeout throws an "offline" OfficeException.
            if (!tcp.ConnectAsync(Config.Host, Config.Port).Wait(TimeSpan.FromSeconds(6)))
                throw new OfficeException("offline", L.F("The office server {0} does not answer (port {1}). Check that the server PC is on and connected to the network.", Config.Host, Config.Port));
        }
        catch (AggregateException ae) when (ae.InnerException is SocketException se)
        {
            // A refused or unreachable connect surfaces from Wait as an AggregateException
            // wrapping the SocketException.
            tcp.Dispose();
            throw new OfficeException("offline", L.F("The office server {0} cannot be reached: {1}", Config.Host, se.Message));
        }
        // The validation callback ignores chain and name errors and accepts only a certificate
        // whose fingerprint equals the pin, compared in constant time; a pin that is not 64
        // characters long makes it refuse every certificate, and it records the fingerprint seen
        // for the error message.
        var expected = OfficeWire.Normalize(Config.Fingerprint);
        string seen = "";
        var ssl = new SslStream(tcp.GetStream(), false, (_, cert, _, _) =>
        {
            if (cert == null) return false;
            seen = OfficeWire.Fingerprint(cert);
            return expected.Length == 64 && CryptographicOperations.FixedTimeEquals(
                Encoding.ASCII.GetBytes(seen), Encoding.ASCII.GetBytes(expected));
        });
        try
        {
            // Only TLS 1.2 and 1.3 are offered, and revocation is not checked; acceptance rests on
            // the fingerprint check alone.
            ssl.AuthenticateAsClient(new SslClientAuthenticationOptions
            {
                TargetHost = "lordanex-it-travel-server",
                EnabledSslProtocols = SslProtocols.Tls12 | SslProtocols.Tls13,
                CertificateRevocationCheckMode = X509RevocationMode.NoCheck
            });
        }
        catch (AuthenticationException)
        {
            ssl.Dispose();
            tcp.Dispose();
            // If a certificate was seen and differs from the pin, the message shows both short
            // codes; any other handshake failure, such as no certificate, gets the generic
            // message.
            throw new OfficeException("trust", seen.Length > 0 && seen != expected
                ? L.F("The server at {0} is not the office server this PC was connected to (its code is {1}, expected {2}). If the server was reinstalled, connect this PC again in Settings › Office network.", Config.Host, OfficeWire.ShortCode(seen), OfficeWire.ShortCode(expected))
                : L.T("A secure connection to the office server could not be made."));
        }
        catch (IOException ex)
        {
            ssl.Dispose();
            tcp.Dispose();
            throw new OfficeException("offline", L.F("The connection to the office server was lost: {0}", ex.Message));
        }
        // The streams are stored only after the handshake succeeds, so a failed Connect leaves
        // _ssl null and the next Call tries again.
        _tcp = tcp;
        _ssl = ssl;
        var was = Connected;
        Connected = true;
        LastError = "";
        // StatusChanged fires only on the change from disconnected to connected.
        if (!was) StatusChanged?.Invoke();
    }

    void Disconnect()
    {
        // Errors while closing are swallowed, and the nulls that follow make the next Call
        // reconnect.
        try { _ssl?.Dispose(); } catch (IOException) { }
        try { _tcp?.Dispose(); } catch (SocketException) { }
        _ssl = null;
        _tcp = null;
    }

    void Lost(string error)
    {
        // Records the error and its time, and raises StatusChanged only if the client was
        // connected.
        Disconnect();
        var was = Connected;
        Connected = false;
        LastError = error;
        _lastFailUtc = DateTime.UtcNow;
        if (was) StatusChanged?.Invoke();
    }

    // ---------- Requests ----------

    // One request, then its answer, on the one connection under the I/O lock. The envelope:
    //   request  {"Id": n, "Op": op, "Token": token ("" before sign-in), "Data": data}
    //   answer   {"Id": n, "Ok": true, "Data": result}
    //        or  {"Id": n, "Ok": false, "Code": "auth" | "denied" | "conflict" | "invalid" | "server", "Error": message}
    // Only OfficeException leaves here. A connection kept from before that fails is tried once
    // more, but a write that may have reached the server is never sent twice.
    JsonNode? Call(string op, JsonObject? data = null, bool write = false, int timeout = 60000)
    {
        // The token is copied before the lock, so the request carries the token of this moment and
        // the auth check below compares against this copy.
        var token = Token;
        JsonObject answer;
        lock (_io)
        {
            // Ids are taken under the lock, so they follow send order.
            var request = new JsonObject { ["Id"] = ++_nextId, ["Op"] = op, ["Token"] = token, ["Data"] = data };
            for (var attempt = 0; ; attempt++)
            {
                // Marks an attempt that had to open the connection; a failure on a freshly opened
                // connection is not retried.
                var fresh = _ssl == null;
                if (fresh) Connect();
                var sent = false;
                try
                {
                    // The read timeout is set per call: 60 seconds by default, 180 for loads and
                    // batch saves, 3 for logout.
                    _ssl!.ReadTimeout = timeout;
                    OfficeWire.Write(_ssl, request);
                    sent = true;
                    answer = OfficeWire.Read(_ssl) ?? throw new EndOfStreamException(L.T("The office server closed the connection."));
                    break;
                }
                catch (Exception ex) when (ex is IOException or InvalidDataException or ObjectDisposedException or SocketException)
                {
                    Lost(ex.Message);
                    // For example, a "load" on a kept connection whose read fails is sent once
                    // more on a new connection. A write that fails after being sent is thrown at
                    // once, since the server may have applied it, while a write that fails during
                    // sending is retried; a second attempt always throws.
                    if (!fresh && attempt == 0 && !(write && sent)) continue;
                    throw new OfficeException("offline", L.F("The connection to the office server was lost: {0}", ex.Message));
                }
            }
        }
        // A successful answer returns its Data, which may be null.
        if (OfficeWire.Bool(answer, "Ok")) return answer["Data"];
        var code = OfficeWire.Str(answer, "Code");
        var error = OfficeWire.Str(answer, "Error");
        // An auth failure on a request sent with a token ends the session and raises SessionLost
        // on the calling thread, unless the client is stopping; a missing code becomes "server"
        // and a missing message the generic one.
        if (code == "auth" && token.Length > 0 && !_stopping)
        {
            Token = "";
            User = null;
            SessionLost?.Invoke(error);
        }
        throw new OfficeException(code.Length > 0 ? code : "server", error.Length > 0 ? error : L.T("The office server could not do this."));
    }

    public T? Get<T>(string op, JsonObject? data = null)
    {
        var a = Call(op, data);
        // A null answer gives default(T); anything else is deserialized with the shared wire
        // options.
        return a == null ? default : JsonSerializer.Deserialize<T>(a, OfficeWire.Json);
    }

    public JsonObject Hello()
    {
        // The protocol number must be exactly 1, or a "version" error names both versions; the
        // server's name and version are stored only after that check.
        var r = Call("hello") as JsonObject ?? throw new OfficeException("server", "No answer.");
        if (OfficeWire.Long(r, "Protocol") != 1)
            throw new OfficeException("version", L.F("The office server runs Lordanex-IT Travel {0}, this PC {1}. Install the same version on the server PC and on every PC.", OfficeWire.Str(r, "Version"), AppInfo.Version));
        ServerName = OfficeWire.Str(r, "Name");
        ServerVersion = OfficeWire.Str(r, "Version");
        return r;
    }

    /// <summary>Whether the office server has any users yet.</summary>
    public bool HasUsers() => OfficeWire.Bool(Hello(), "HasUsers");

    public bool Login(string username, string password, bool unlock, out string message, out AppUserInfo? user)
    {
        user = null;
        try
        {
            // Login is not sent as a write, so it may be sent again once after a kept connection
            // fails. Only "auth" and "denied" failures become a false result with the server's
            // message, and other OfficeExceptions reach the caller.
            var r = Call("login", new JsonObject
            {
                ["Username"] = username, ["Password"] = password,
                ["Pc"] = Environment.MachineName, ["Unlock"] = unlock
            }) as JsonObject ?? throw new OfficeException("server", "No answer.");
            Token = OfficeWire.Str(r, "Token");
            // The token is stored even if no user can be read from the answer, in which case the
            // method returns false.
            user = User = r["User"].Into<AppUserInfo>();
            OfficeSettings.Forget();
            message = "";
            return user != null;
        }
        catch (OfficeException ex) when (ex.Code is "auth" or "denied")
        {
            message = ex.Message;
            return false;
        }
    }

    public AppUserInfo Setup(string username, string displayName, string password)
    {
        // Sent as a write, so it is never sent twice; the token is stored before the user is
        // checked, so a missing user still leaves the token set.
        var r = Call("setup", new JsonObject
        {
            ["Username"] = username, ["DisplayName"] = displayName, ["Password"] = password,
            ["Pc"] = Environment.MachineName
        }, write: true) as JsonObject ?? throw new OfficeException("server", "No answer.");
        Token = OfficeWire.Str(r, "Token");
        OfficeSettings.Forget();
        User = r["User"].Into<AppUserInfo>() ?? throw new OfficeException("server", "No answer.");
        return User;
    }

    // ---------- Records ----------

    /// <summary>Every record of a collection, as the server holds it.</summary>
    public List<T> Load<T>(string collection) where T : AppRecord
    {
        // A whole collection may be large, hence the 3-minute timeout; a missing answer counts as
        // empty.
        var r = Call("load", new JsonObject { ["C"] = collection }, timeout: 180000) as JsonObject ?? new JsonObject();
        var generation = OfficeWire.Str(r, "Generation");
        var rev = OfficeWire.Long(r, "Rev");
        lock (_io)
        {
            // Worked case: with _rev at -1, a load answering Rev 40 in generation "A" sets 40, and
            // polling moves it to 55. A later load of another collection answering Rev 60 in "A"
            // leaves 55, so the next poll still pulls changes 56 to 60.
            if (_rev < 0 || generation != _generation)
            {
                // A new database generation (a restore) makes the local revision meaningless,
                // so incremental updates start again from the server's.
                _rev = rev;
                _generation = generation;
            }
        }
        // Entries that are not objects, or that convert to null, are dropped.
        return (r["Items"] as JsonArray ?? new JsonArray()).OfType<JsonObject>()
            .Select(o => o.Into<T>()).Where(x => x != null).ToList()!;
    }

    public JsonObject SaveRecord(string collection, JsonObject item)
        => Call("save", new JsonObject { ["C"] = collection, ["Item"] = item }, write: true) as JsonObject
           ?? throw new OfficeException("server", "No answer.");

    /// <summary>Adds or updates a whole batch in a single round trip, answering with the
    /// saved records. <paramref name="force"/> asks the server to accept the batch as is.</summary>
    public List<JsonObject> SaveRecords(string collection, IEnumerable<JsonObject> items, bool force = false)
    {
        // The whole batch goes in one write request; a non-array answer gives an empty list, and
        // entries that are not objects are dropped.
        var r = Call("saveMany", new JsonObject
        {
            ["C"] = collection,
            ["Items"] = new JsonArray(items.Select(i => (JsonNode)i).ToArray()),
            ["Force"] = force
        }, write: true, timeout: 180000) as JsonArray ?? new JsonArray();
        return r.OfType<JsonObject>().ToList();
    }

    public int DeleteRecords(string collection, IEnumerable<string> ids)
    {
        var r = Call("delete", new JsonObject
        {
            ["C"] = collection,
            ["Ids"] = new JsonArray(ids.Select(i => (JsonNode)JsonValue.Create(i)!).ToArray())
        }, write: true);
        // Returns the number the server answers, cast to int.
        return (int)OfficeWire.AsLong(r);
    }

    /// <summary>The next number of a sequence, at least <paramref name="minimum"/>.</summary>
    public int Number(string prefix, int minimum)
    {
        // As a write it is never resent once it may have reached the server, so one call asks for
        // one number.
        var r = Call("number", new JsonObject { ["Prefix"] = prefix, ["Minimum"] = minimum }, write: true)
                ?? throw new OfficeException("server", "No number.");
        return (int)OfficeWire.AsLong(r);
    }

    // ---------- Documents and files ----------

    public string? GetDoc(string name, out string version)
    {
        var r = Call("doc.get", new JsonObject { ["Name"] = name }) as JsonObject ?? new JsonObject();
        version = OfficeWire.Str(r, "Ver");
        // The version is stored so that Poll can tell later when another PC changes this document;
        // a missing version is stored as "".
        lock (_docVersions) _docVersions[name] = version;
        // A missing or non-string Text gives null.
        return r["Text"] is JsonValue v && v.TryGetValue<string>(out var text) ? text : null;
    }

    public void PutDoc(string name, string json)
    {
        var r = Call("doc.put", new JsonObject { ["Name"] = name, ["Text"] = json }, write: true);
        var version = r?.GetValue<string>() ?? "";
        // Storing the version of this client's own write keeps Poll from reporting that write as a
        // change.
        lock (_docVersions) _docVersions[name] = version;
    }

    /// <summary>A file on the server. <paramref name="relative"/> is the path
    /// relative to the data folder.</summary>
    public byte[]? GetFile(string relative)
    {
        // Backslashes become forward slashes; the content travels as base64, and a non-string
        // answer gives null.
        var r = Call("file.get", new JsonObject { ["Path"] = relative.Replace('\\', '/') });
        return r is JsonValue v && v.TryGetValue<string>(out var s) && s != null ? Convert.FromBase64String(s) : null;
    }

    public void PutFile(string relative, byte[] data)
        => Call("file.put", new JsonObject { ["Path"] = relative.Replace('\\', '/'), ["Data"] = Convert.ToBase64String(data) }, write: true);

    public void RemoveFile(string relative)
        => Call("file.remove", new JsonObject { ["Path"] = relative.Replace('\\', '/') }, write: true);

    // ---------- Synchronization ----------

    public void StartSync()
    {
        // Only one sync thread per client; after Dispose, _stopping stays true and the loop ends.
        if (_sync != null) return;
        _sync = new Thread(() =>
        {
            while (!_stopping)
            {
                // Sleeps first, so the first poll comes one interval after start.
                Thread.Sleep(SyncMilliseconds);
                if (_stopping) break;
                if (Token.Length == 0) continue;
                // Nothing is polled while signed out; after a failure at the default 2-second
                // interval, ticks within 5 seconds of it are skipped.
                if (!Connected && DateTime.UtcNow - _lastFailUtc < TimeSpan.FromSeconds(5)) continue;
                // Errors are ignored here, since a lost connection was already recorded by Lost
                // inside Call.
                try { Poll(); }
                catch (OfficeException) { }
                catch (Exception ex) when (ex is IOException or InvalidOperationException) { }
            }
        })
        { IsBackground = true, Name = "Lordanex-IT Travel office sync" };
        _sync.Start();
    }

    /// <summary>Pulls the changes since the last pull and always confirms the connection.</summary>
    public void Poll()
    {
        long since;
        string generation;
        lock (_io)
        {
            // Snapshots the revision and generation under _io; a negative revision means no Load
            // yet, or a reload pending, so nothing is pulled.
            since = _rev;
            generation = _generation;
        }
        if (since < 0) return;
        var r = Call("changes", new JsonObject { ["Since"] = since, ["Generation"] = generation }) as JsonObject ?? new JsonObject();
        // Updated on every answered poll, even one with no changes.
        LastSyncUtc = DateTime.UtcNow;
        var rev = OfficeWire.Long(r, "Rev");
        var reload = OfficeWire.Bool(r, "Reload");
        var newGeneration = OfficeWire.Str(r, "Generation");
        var changes = r["Changes"] as JsonArray ?? new JsonArray();

        var docsChanged = new List<string>();
        // For example, with {"a": "3"} known and an answer of {"a": "4", "b": "1"}, only "a" is
        // reported changed, and "b" is just recorded.
        if (r["Docs"] is JsonObject docs)
            lock (_docVersions)
                foreach (var (name, v) in docs)
                {
                    var version = v?.GetValue<string>() ?? "";
                    if (_docVersions.TryGetValue(name, out var known) && known != version) docsChanged.Add(name);
                    _docVersions[name] = version;
                }

        // Decode the records off the calling thread; only the cache handling stays here.
        Action apply;
        if (reload)
        {
            // On reload, the revision goes back to -1, so polling pauses until a Load sets a new
            // one, and every collection forgets its cache.
            lock (_io) { _rev = -1; _generation = newGeneration; }
            apply = ForgetAll;
        }
        else
        {
            // Groups the changes by collection name; a deleted entry carries a null item, and each
            // entry keeps its own revision.
            var byCollection = changes.OfType<JsonObject>().GroupBy(c => OfficeWire.Str(c, "C")).ToDictionary(
                g => g.Key, g => (IReadOnlyList<(string Id, JsonObject? Item, long Rev)>)g.Select(c =>
                    (OfficeWire.Str(c, "Id"), OfficeWire.Bool(c, "Deleted") ? null : c["Item"] as JsonObject, OfficeWire.Long(c, "Rev"))).ToList());
            // The revision only moves forward.
            lock (_io) { if (rev > _rev) _rev = rev; }
            apply = () =>
            {
                foreach (var (name, list) in byCollection)
                {
                    IRemoteCollection? c;
                    // Changes for a collection name that was never registered are skipped.
                    lock (Collections) Collections.TryGetValue(name, out c);
                    c?.ApplyRemote(list);
                }
            };
        }

        // Counts the raw changes, so changes for unregistered collections still raise
        // RemoteChanges.
        var anyRecords = reload || (r["Changes"] as JsonArray)?.Count > 0;
        Action all = () =>
        {
            apply();
            foreach (var name in docsChanged)
            {
                // Settings are forgotten before each DocumentChanged is raised.
                OfficeSettings.Forget();
                DocumentChanged?.Invoke(name);
            }
            if (anyRecords) RemoteChanges?.Invoke();
        };
        // With a UI context, Send runs all handlers there and the sync thread waits for them;
        // without one they run on the calling thread.
        if (Ui != null) Ui.Send(_ => all(), null);
        else all();
    }

    // ---------- Helpers ----------

    /// <summary>Servers answering discovery on the local network, ordered by name.</summary>
    public static List<FoundServer> Discover(int waitMs = 1500, IPAddress? target = null)
    {
        // Keyed by fingerprint and address, so repeated replies from one server count once, while
        // one fingerprint at two addresses gives two entries.
        var found = new Dictionary<string, FoundServer>();
        try
        {
            // IPv4 only.
            using var udp = new UdpClient(AddressFamily.InterNetwork) { EnableBroadcast = true };
            var probe = Encoding.ASCII.GetBytes(OfficeWire.DiscoverText);
            // One probe goes either to the given address or to the broadcast address.
            udp.Send(probe, probe.Length, new IPEndPoint(target ?? IPAddress.Broadcast, OfficeWire.DiscoveryPort));
            var until = DateTime.UtcNow.AddMilliseconds(waitMs);
            while (DateTime.UtcNow < until)
            {
                var task = udp.ReceiveAsync();
                // Each wait uses only the time left, and discovery ends at the deadline.
                if (!task.Wait(until - DateTime.UtcNow)) break;
                try
                {
                    var json = JsonNode.Parse(task.Result.Buffer) as JsonObject;
                    // Replies that do not parse, or that name another product, are ignored.
                    if (json == null || OfficeWire.Str(json, "Product") != OfficeWire.Product) continue;
                    var f = new FoundServer
                    {
                        Name = OfficeWire.Str(json, "Name"), Address = task.Result.RemoteEndPoint.Address.ToString(),
                        Port = (int)OfficeWire.Long(json, "Port"), Fingerprint = OfficeWire.Str(json, "Fingerprint"),
                        Version = OfficeWire.Str(json, "Version")
                    };
                    found[f.Fingerprint + "|" + f.Address] = f;
                }
                catch (JsonException) { }
            }
        }
        catch (Exception ex) when (ex is SocketException or AggregateException or ObjectDisposedException) { }
        // A socket error ends discovery with whatever was found so far.
        return found.Values.OrderBy(s => s.Name).ToList();
    }

    /// <summary>Connects and handshakes, to check an address and its pin.</summary>
    public static (string ServerName, string ServerVersion, bool HasUsers) Test(OfficeConfig config)
    {
        // The test client has no token, so Dispose sends no logout, and _stopping keeps its
        // answers from raising SessionLost.
        using var c = new OfficeClient(config) { _stopping = true };
        var h = c.Hello();
        return (c.ServerName, c.ServerVersion, OfficeWire.Bool(h, "HasUsers"));
    }

    /// <summary>The certificate fingerprint a server at this address presents, for pinning.</summary>
    public static string ProbeFingerprint(string host, int port)
    {
        // Accepts any certificate only to read its fingerprint, which the caller then pins; a
        // server that presents no certificate makes the handshake throw.
        using var tcp = new TcpClient();
        if (!tcp.ConnectAsync(host, port).Wait(TimeSpan.FromSeconds(6)))
            throw new OfficeException("offline", L.F("Nothing answers at {0} port {1}.", host, port));
        var seen = "";
        using var ssl = new SslStream(tcp.GetStream(), false, (_, cert, _, _) =>
        {
            if (cert != null) seen = OfficeWire.Fingerprint(cert);
            return cert != null;
        });
        ssl.AuthenticateAsClient(new SslClientAuthenticationOptions
        {
            TargetHost = "lordanex-it-travel-server",
            EnabledSslProtocols = SslProtocols.Tls12 | SslProtocols.Tls13,
            CertificateRevocationCheckMode = X509RevocationMode.NoCheck
        });
        return seen;
    }
}
