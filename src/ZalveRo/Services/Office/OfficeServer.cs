using System.Collections.Concurrent;
using System.Net;
using System.Net.Security;
using System.Net.Sockets;
using System.Security.Authentication;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace ZalveRo.Services.Office;

/// <summary>
/// The office server: the program started with --server on the PC that keeps the office's data.
/// It answers the PCs over TLS on <see cref="OfficeWire.Port"/>, in the envelope OfficeClient.Call
/// writes, and the search on the network on <see cref="OfficeWire.DiscoveryPort"/>. Its data lives in
/// &lt;root&gt;\Data (records through one <see cref="RecordStore"/>, users, shared documents, files);
/// its certificate and log in &lt;root&gt;\Server. Every connection is served on its own thread,
/// inside <see cref="AppPaths.ServerScope"/>, in the name of the user signed in on it.
/// </summary>
public sealed class OfficeServer : IDisposable
{
    public static string DefaultRoot => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "Lordanex-IT", "TravelServer");

    /// <summary>The documents the PCs share; nothing else in the data folder is served as a document.</summary>
    private static readonly string[] Documents = ["settings.json", "flight-usage.json"];

    private readonly int _port, _discoveryPort;
    private readonly string? _infoPath;
    private readonly object _gate = new();
    /// <summary>
    /// Tokens live only in memory, so a restart of the server signs every PC out.
    /// </summary>
    private readonly ConcurrentDictionary<string, AppUserInfo> _sessions = new();
    /// <summary>
    /// This is used as a set; the value is ignored. Dispose closes every connection still in it.
    /// </summary>
    private readonly ConcurrentDictionary<TcpClient, bool> _clients = new();
    private RecordStore _store = null!;
    private X509Certificate2 _certificate = null!;
    private TcpListener? _listener;
    private UdpClient? _udp;
    /// <summary>
    /// This flag is read by the accept, discovery and connection threads while Dispose sets it on
    /// another thread.
    /// </summary>
    private volatile bool _stopping;

    public string Root { get; }
    public string DataFolder => Path.Combine(Root, "Data");
    public string ServerFolder => Path.Combine(Root, "Server");
    public string Name { get; } = Environment.MachineName;
    public string Fingerprint { get; private set; } = "";

    /// <summary>The port it listens on (given as 0, the one the system chose).</summary>
    public int Port { get; private set; }

    /// <param name="infoPath">Where the info file for <see cref="OfficeSetup.ReadInfo"/> goes; null for <see cref="OfficeSetup.InfoPath"/>.</param>
    public OfficeServer(string root, int port = OfficeWire.Port, int discoveryPort = OfficeWire.DiscoveryPort, string? infoPath = null)
    {
        Root = root;
        _port = port;
        _discoveryPort = discoveryPort;
        _infoPath = infoPath;
    }

    /// <summary>
    /// Any exception here reaches OfficeHost.Handle, which logs it and ends with code 1. The info
    /// file is written last, so it is written only once the listener is up.
    /// </summary>
    public void Start()
    {
        Directory.CreateDirectory(DataFolder);
        Directory.CreateDirectory(ServerFolder);
        _certificate = OfficeCertificate.LoadOrCreate(ServerFolder, Name);
        Fingerprint = OfficeWire.Fingerprint(_certificate);
        _store = new RecordStore(Path.Combine(DataFolder, "data"));
        _listener = new TcpListener(IPAddress.Any, _port);
        _listener.Start();
        // The port is read back after Start, so a port given as 0 becomes the real one before
        // discovery answers or the info file use it.
        Port = ((IPEndPoint)_listener.LocalEndpoint).Port;
        // Background threads do not keep the process alive on their own.
        new Thread(Accept) { IsBackground = true, Name = "Office server" }.Start();
        try
        {
            // If the discovery port is taken, only the search goes unanswered; the server still
            // serves on TCP.
            _udp = new UdpClient(new IPEndPoint(IPAddress.Any, _discoveryPort));
            new Thread(Discovery) { IsBackground = true, Name = "Office server discovery" }.Start();
        }
        catch (SocketException ex) { Log("The search on the network cannot be answered: " + ex.Message); }
        OfficeSetup.WriteInfo(new ServerInfo
        {
            Name = Name, Port = Port, Fingerprint = Fingerprint, Code = OfficeWire.ShortCode(Fingerprint), Version = AppInfo.Version
        }, _infoPath);
        Log($"Listening on port {Port}, code {OfficeWire.ShortCode(Fingerprint)}.");
    }

    /// <summary>
    /// Stopping the listener ends Accept. Disposing the clients makes their blocked reads fail, so
    /// each Serve returns.
    /// </summary>
    public void Dispose()
    {
        _stopping = true;
        // A failing Stop must not keep the UDP client and the connections from being closed.
        try { _listener?.Stop(); } catch (SocketException) { }
        _udp?.Dispose();
        foreach (var c in _clients.Keys) c.Dispose();
    }

    private void Log(string text)
    {
        // A log that cannot be written is ignored, so logging never fails a request.
        try { File.AppendAllText(Path.Combine(ServerFolder, "server.log"), $"{DateTime.Now:yyyy-MM-dd HH:mm:ss}  {text}\n"); }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { }
    }

    private void Accept()
    {
        while (!_stopping)
        {
            TcpClient client;
            // This throws once Dispose has stopped the listener, which ends the loop.
            try { client = _listener!.AcceptTcpClient(); }
            catch (Exception ex) when (ex is SocketException or ObjectDisposedException or InvalidOperationException) { return; }
            _clients[client] = true;
            new Thread(() => Serve(client)) { IsBackground = true, Name = "Office server connection" }.Start();
        }
    }

    private void Discovery()
    {
        while (!_stopping)
        {
            // Errors are skipped and the loop goes on; they end it only when stopping.
            try
            {
                IPEndPoint? from = null;
                var probe = _udp!.Receive(ref from);
                // Any packet that is not exactly the probe text gets no answer.
                if (Encoding.ASCII.GetString(probe) != OfficeWire.DiscoverText) continue;
                var answer = Encoding.UTF8.GetBytes(new JsonObject
                {
                    ["Product"] = OfficeWire.Product, ["Name"] = Name, ["Port"] = Port,
                    ["Fingerprint"] = Fingerprint, ["Version"] = AppInfo.Version
                }.ToJsonString());
                _udp.Send(answer, answer.Length, from);
            }
            catch (Exception ex) when (ex is SocketException or ObjectDisposedException) { if (_stopping) return; }
        }
    }

    /// <summary>One PC's connection: one request, then its answer, until it closes.</summary>
    private void Serve(TcpClient client)
    {
        // The scope is held for the whole connection and disposed only when it ends.
        using var scope = AppPaths.ServerScope(DataFolder);
        try
        {
            // false means disposing the SslStream also closes the network stream.
            using var ssl = new SslStream(client.GetStream(), false);
            ssl.AuthenticateAsServer(new SslServerAuthenticationOptions
            {
                ServerCertificate = _certificate, EnabledSslProtocols = SslProtocols.Tls12 | SslProtocols.Tls13
            });
            // 30 × 60 × 1000 = 1,800,000 ms, i.e. 30 minutes. A PC idle longer than that fails a
            // read, and its connection is closed.
            client.ReceiveTimeout = 30 * 60 * 1000;
            // A null request ends the loop and closes the connection.
            while (!_stopping && OfficeWire.Read(ssl) is { } request)
                OfficeWire.Write(ssl, Answer(request));
        }
        catch (Exception ex) when (ex is IOException or AuthenticationException or InvalidDataException or ObjectDisposedException or SocketException) { }
        finally
        {
            _clients.TryRemove(client, out _);
            client.Dispose();
        }
    }

    private JsonObject Answer(JsonObject request)
    {
        var id = request["Id"];
        var op = OfficeWire.Str(request, "Op");
        var token = OfficeWire.Str(request, "Token");
        var data = request["Data"] as JsonObject ?? new JsonObject();
        // The user as the users file has them now: one disabled or given another role since signing in is held to that.
        var user = token.Length > 0 && _sessions.TryGetValue(token, out var u)
            ? AppAuth.GetUsers().FirstOrDefault(x => x.Username.Equals(u.Username, StringComparison.OrdinalIgnoreCase) && !x.Disabled) : null;
        // The request is audited as this user, or as null when no session matches.
        using var acting = AuditTrail.ActAs(user);
        try
        {
            // Only these three operations work without a valid session. Because of this check, Do
            // can rely on user being non-null for every other operation.
            if (op is not ("hello" or "login" or "setup") && user is null)
                throw new OfficeException("auth", L.T("You are no longer signed in to the office server. Sign in again."));
            // The Id is cloned because a JsonNode can belong to only one parent.
            return new JsonObject { ["Id"] = id?.DeepClone(), ["Ok"] = true, ["Data"] = Do(op, data, token, user) };
        }
        catch (Exception ex) when (ex is OfficeException or AccessDeniedException or IOException or UnauthorizedAccessException
                                   or JsonException or InvalidOperationException or FormatException)
        {
            // Only "server" errors are logged and trigger a reload; the other codes are the
            // caller's mistake.
            var code = ex switch { OfficeException o => o.Code, AccessDeniedException => "denied", JsonException or FormatException => "invalid", _ => "server" };
            if (code == "server")
            {
                Log($"{op}: {ex.Message}");
                lock (_gate) _store.Reload();            // memory may be ahead of what reached the disk
            }
            return new JsonObject { ["Id"] = id?.DeepClone(), ["Ok"] = false, ["Code"] = code, ["Error"] = ex.Message };
        }
    }

    private JsonNode? Do(string op, JsonObject d, string token, AppUserInfo? user)
    {
        string S(string name) => OfficeWire.Str(d, name);
        switch (op)
        {
            case "hello":
                return new JsonObject
                {
                    ["Protocol"] = OfficeWire.Protocol, ["Name"] = Name, ["Version"] = AppInfo.Version, ["HasUsers"] = AppAuth.Load().Count > 0
                };
            case "login":
            {
                var signedIn = AppAuth.SignIn(S("Username"), S("Password"), OfficeWire.Bool(d, "Unlock"), out var error);
                // A disabled account answers "denied" rather than "auth", so the PC can tell it
                // apart from a wrong password.
                if (signedIn is null)
                    throw new OfficeException(AppAuth.Load().Any(x => x.Disabled && x.Username.Equals(S("Username").Trim(), StringComparison.OrdinalIgnoreCase))
                        ? "denied" : "auth", error);
                return Session(signedIn, S("Pc"));
            }
            case "setup":
            {
                // Setup works only while the users file is empty; after the first user, every
                // later setup is refused.
                if (AppAuth.Load().Count > 0) throw new OfficeException("denied", L.T("The office server already has users. Sign in."));
                var first = AppAuth.CreateFirst(S("Username"), S("DisplayName"), S("Password"), S("Password"), out var error)
                            ?? throw new OfficeException("invalid", error);
                return Session(first, S("Pc"));
            }
            case "logout":
                // Logging out with an unknown or empty token is not an error.
                _sessions.TryRemove(token, out _);
                return null;
            case "load":
                // Every store operation holds _gate, so requests from different connections never
                // touch the store at the same time.
                lock (_gate)
                    return new JsonObject
                    {
                        ["Generation"] = _store.Generation, ["Rev"] = _store.Rev,
                        ["Items"] = new JsonArray(_store.Items(S("C")).Select(i => (JsonNode)i.DeepClone()).ToArray())
                    };
            case "save":
                lock (_gate) return _store.Save(S("C"), d["Item"] as JsonObject ?? throw new OfficeException("invalid", "No record was sent."), user!.Username);
            case "saveMany":
                lock (_gate)
                    return new JsonArray(_store.SaveMany(S("C"), (d["Items"] as JsonArray ?? []).OfType<JsonObject>(), user!.Username,
                        OfficeWire.Bool(d, "Force")).Select(i => (JsonNode)i).ToArray());
            case "delete":
                // An Id given as null becomes an empty string.
                lock (_gate) return _store.Delete(S("C"), (d["Ids"] as JsonArray ?? []).Select(n => n?.GetValue<string>() ?? ""));
            case "number":
                lock (_gate) return TravelOps.Counter(S("Prefix"), (int)OfficeWire.Long(d, "Minimum"));
            case "changes":
                lock (_gate)
                {
                    var changes = _store.Changes(OfficeWire.Long(d, "Since"), S("Generation"));
                    var docs = new JsonObject();
                    // Each shared document's version is sent with the changes; a missing document
                    // has version "".
                    foreach (var name in Documents) docs[name] = Version(DocumentText(name));
                    changes["Docs"] = docs;
                    return changes;
                }
            case "doc.get":
                lock (_gate)
                {
                    var text = DocumentText(Document(S("Name")));
                    return new JsonObject { ["Text"] = text, ["Ver"] = Version(text) };
                }
            case "doc.put":
                lock (_gate)
                {
                    var path = Path.Combine(DataFolder, Document(S("Name")));
                    // The text is written to a .tmp file and then moved over the original, so a
                    // reader never sees a half-written file. The lock keeps two puts from sharing
                    // the .tmp.
                    File.WriteAllText(path + ".tmp", S("Text"));
                    File.Move(path + ".tmp", path, true);
                    // This is the same hash doc.get would give for the text just written.
                    return Version(S("Text"));
                }
            // The file operations run outside _gate.
            case "file.get":
            {
                var path = FilePath(S("Path"));
                // A missing file returns null, not an error.
                return File.Exists(path) ? Convert.ToBase64String(File.ReadAllBytes(path)) : null;
            }
            case "file.put":
            {
                var path = FilePath(S("Path"));
                Directory.CreateDirectory(Path.GetDirectoryName(path)!);
                // Base64 that does not parse throws a FormatException, which is answered as
                // "invalid".
                File.WriteAllBytes(path, Convert.FromBase64String(S("Data")));
                return null;
            }
            case "file.remove":
            {
                var path = FilePath(S("Path"));
                if (File.Exists(path)) File.Delete(path);
                return null;
            }
            case "audit.write":
            {
                var entry = d.Deserialize<AuditEntry>(OfficeWire.Json) ?? throw new OfficeException("invalid", "No entry was sent.");
                // User and Role are always taken from the session, never from what the PC sent.
                entry.User = user!.Username;
                entry.Role = user.Role;
                AuditTrail.Append(entry);
                return null;
            }
            case "audit.list":
                // Without the permission this throws AccessDeniedException, which is answered as
                // "denied".
                AccessControl.Demand(Permission.ManageSettings, "audit");
                return JsonSerializer.SerializeToNode(AuditTrail.ReadFile(AuditTrail.FilePath), OfficeWire.Json);
            case "users.list":
                return JsonSerializer.SerializeToNode(AppAuth.GetUsers(), OfficeWire.Json);
            case "users.create":
                return AppAuth.CreateUser(S("Username"), S("DisplayName"), S("Role"), S("Password"), OfficeWire.Bool(d, "MustChange"));
            case "users.update":
                return AppAuth.UpdateUser(S("Username"), S("DisplayName"), S("Role"), OfficeWire.Bool(d, "Disabled"));
            case "users.reset":
                return AppAuth.ResetPassword(S("Username"), S("Password"), OfficeWire.Bool(d, "MustChange"));
            case "users.password":
                // Changing your own password needs no permission; changing anyone else's needs
                // ManageUsers.
                if (!S("Username").Equals(user!.Username, StringComparison.OrdinalIgnoreCase))
                    AccessControl.Demand(Permission.ManageUsers, S("Username"));
                return AppAuth.ChangePassword(S("Username"), S("Password"), S("Password"));
            default:
                throw new OfficeException("invalid", "Unknown request: " + op);
        }
    }

    private JsonObject Session(AppUserInfo user, string pc)
    {
        // 32 random bytes give a 64-character hex token.
        var token = Convert.ToHexString(RandomNumberGenerator.GetBytes(32));
        _sessions[token] = user;
        Log($"{user.Username} signed in from {pc}.");
        return new JsonObject { ["Token"] = token, ["User"] = JsonSerializer.SerializeToNode(user, OfficeWire.Json) };
    }

    /// <summary>
    /// Only the listed names are accepted, so a name carrying a path can never reach other files.
    /// </summary>
    private static string Document(string name)
        => Documents.Contains(name) ? name : throw new OfficeException("denied", "This document is not shared: " + name);

    private string? DocumentText(string name)
    {
        var path = Path.Combine(DataFolder, name);
        return File.Exists(path) ? File.ReadAllText(path) : null;
    }

    /// <summary>
    /// This keeps the first 16 hex characters, i.e. 64 bits of SHA-256 over the UTF-8 text. No file
    /// gives "".
    /// </summary>
    private static string Version(string? text)
        => text is null ? "" : Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(text)))[..16];

    /// <summary>A file under the data folder's files, by its relative path; nothing outside it.</summary>
    private static string FilePath(string relative)
    {
        // Paths from the PCs may use '/'. FullPath returning "" means the path points outside the
        // files folder.
        var full = AppFiles.FullPath(relative.Replace('/', Path.DirectorySeparatorChar));
        return full.Length > 0 ? full : throw new OfficeException("invalid", "This path is outside the files folder.");
    }
}
