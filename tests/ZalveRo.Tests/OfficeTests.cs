/*
 * Runs the multi-PC office mode end to end in one process. Each test gets a fresh data folder, an
 * OfficeServer on a loopback port with its data under TravelServer, and this PC pointed at it
 * through OfficeClient.Use, so the app's own calls to AppAuth, TravelDb and AppSettings go through
 * the server. Extra OfficeClient instances play other PCs and are kept in _others so Dispose can
 * close them. Dispose leaves the office and signs out before the server stops, then reloads
 * TravelDb so no office data stays loaded. The tests cover sign-in, record sync and conflicts,
 * shared settings and files, and how a client finds and pins the server.
 */
using System.Net;
using System.Text.Json.Nodes;
using ZalveRo.Services.Office;

namespace ZalveRo.Tests;

/// <summary>An office server on a loopback port, this PC connected to it as the first client.</summary>
public sealed class OfficeTests : IDisposable
{
    private readonly OfficeServer _server;
    private readonly OfficeConfig _config;
    /// <summary>
    /// The path the server writes its connection details to; TheServerIsFoundAndPinned reads the
    /// fingerprint back from it.
    /// </summary>
    private readonly string _info;
    private readonly List<OfficeClient> _others = new();

    public OfficeTests()
    {
        var dir = Folder.Fresh();
        _info = Path.Combine(dir, "server-info.json");
        // Port 0 lets the system pick a free port, which is why _server.Port is read only after
        // Start.
        _server = new OfficeServer(Path.Combine(dir, "TravelServer"), port: 0, infoPath: _info);
        _server.Start();
        // The config pins the server's Fingerprint, and the impostor test below builds a client
        // that differs only in that value.
        _config = new OfficeConfig { Enabled = true, Host = "127.0.0.1", Port = _server.Port, Fingerprint = _server.Fingerprint };
        OfficeClient.Use(_config);
    }

    public void Dispose()
    {
        // This PC leaves the office and the other clients are disposed before the server itself is
        // stopped.
        OfficeClient.Leave();
        AuditTrail.SignOut();
        foreach (var c in _others) c.Dispose();
        _server.Dispose();
        TravelDb.ReloadAll();
    }

    /// <summary>The office's first user, made from this PC, and a second PC signed in as that user.</summary>
    private OfficeClient SecondPc()
    {
        // There is no user yet: CreateFirst runs through the server because OfficeClient.Use is
        // already in effect, so the new user lives on the server and the second client can sign in
        // as it.
        AppAuth.CreateFirst("grom", "Grom Altair", "Secret123", "Secret123", out _);
        var other = new OfficeClient(_config);
        _others.Add(other);
        Assert.True(other.Login("grom", "Secret123", false, out _, out _));
        return other;
    }

    [Fact]
    public void TheFirstUserIsSetUpAndSignsInThroughTheServer()
    {
        Assert.False(AppAuth.IsConfigured);
        var admin = AppAuth.CreateFirst("grom", "Grom Altair", "Secret123", "Secret123", out var error);
        Assert.Equal((AppRoles.Administrator, ""), (admin!.Role, error));
        Assert.True(AppAuth.IsConfigured);
        Assert.True(File.Exists(Path.Combine(_server.DataFolder, "users.json")));
        Assert.False(File.Exists(Path.Combine(AppPaths.LocalFolder, "users.json")));     // kept on the server only

        var other = new OfficeClient(_config);
        _others.Add(other);
        // The failure message names neither the username nor the password as the one that is
        // wrong.
        Assert.False(other.Login("grom", "Wrong1234", false, out var message, out _));
        Assert.Equal("The username or password is not correct.", message);
        Assert.True(other.Login("grom", "Secret123", false, out _, out var user));
        Assert.Equal("Grom Altair", user!.DisplayName);

        Assert.Null(AppAuth.CreateUser("lina", "Lina", AppRoles.Agent, "Travel2026", false));
        var lina = new OfficeClient(_config);
        _others.Add(lina);
        Assert.True(lina.Login("lina", "Travel2026", false, out _, out _));
        // The last argument disables lina while her session is open; null means the update
        // succeeded, and her next load is refused with code auth.
        Assert.Null(AppAuth.UpdateUser("lina", "Lina", AppRoles.Agent, true));          // disabled while signed in
        Assert.Equal("auth", Assert.Throws<OfficeException>(() => lina.Load<Customer>("customers")).Code);
        Assert.Equal(new[] { "grom", "lina" }, AppAuth.GetUsers().Select(u => u.Username));
        var audit = AuditTrail.Read(out var intact);
        Assert.True(intact);
        // Both the failed sign-in and the user creation reach the server's audit trail, which
        // still reads intact, with grom recorded as the user who added lina.
        Assert.Contains(audit, e => e.Action == "Sign in" && e.Result == AuditResult.Failed);
        Assert.Contains(audit, e => e.Action == "User added" && e.User == "grom");
    }

    [Fact]
    public void RecordsTravelBetweenThePcs()
    {
        var other = SecondPc();
        // ReloadAll makes this PC's TravelDb read through the server before the save, so the new
        // customer reaches the other PC with grom as CreatedBy.
        TravelDb.ReloadAll();
        var customer = TravelDb.Customers.Save(new Customer { Name = "Lina Haddad" });
        var there = other.Load<Customer>("customers").Single();
        Assert.Equal(("Lina Haddad", "grom"), (there.Name, there.CreatedBy));

        var changed = other.Load<Customer>("customers").Single();
        changed.Name = "Lina Haddad Ltd";
        // The other PC sends the whole record as a JsonObject; this PC sees the change only once
        // Poll pulls it.
        other.SaveRecord("customers", (JsonObject)System.Text.Json.JsonSerializer.SerializeToNode(changed)!);
        OfficeClient.Current!.Poll();
        Assert.Equal("Lina Haddad Ltd", TravelDb.Customers.Get(customer.Id)!.Name);

        // Both change the same record: the second to save is told.
        var mine = TravelDb.Customers.Get(customer.Id)!;
        changed = other.Load<Customer>("customers").Single();
        changed.Phone = "0501234567";
        other.SaveRecord("customers", (JsonObject)System.Text.Json.JsonSerializer.SerializeToNode(changed)!);
        mine.Email = "lina@example.com";
        // mine was read before the other PC's second save, so the server refuses it with code
        // conflict rather than overwriting the new phone number.
        Assert.Equal("conflict", Assert.Throws<OfficeException>(() => TravelDb.Customers.Save(mine)).Code);

        other.DeleteRecords("customers", [customer.Id]);
        OfficeClient.Current.Poll();
        Assert.Null(TravelDb.Customers.Get(customer.Id));

        // All three INV numbers, asked for by two PCs in turn, come back different.
        var numbers = new[] { OfficeClient.Current.Number("INV", 1), other.Number("INV", 1), OfficeClient.Current.Number("INV", 1) };
        Assert.Equal(3, numbers.Distinct().Count());

        // A write the disk refuses leaves the server's records, and what it sends, as the file has them.
        var folder = Path.Combine(AppPaths.LocalFolder, "store");
        var store = new RecordStore(folder);
        store.Save("customers", new JsonObject { ["Id"] = "C1" }, "grom");
        // A directory named like the temporary file makes the second save throw; the store still
        // lists only C1, as the file on disk has it.
        Directory.CreateDirectory(Path.Combine(folder, "customers.json.tmp"));
        Assert.Throws<UnauthorizedAccessException>(() => store.Save("customers", new JsonObject { ["Id"] = "C2" }, "grom"));
        Assert.Equal(new[] { "C1" }, store.Items("customers").Select(RecordStore.Id));
    }

    [Fact]
    public void SettingsAndFilesAreShared()
    {
        new AppSettings { Language = "ar" }.Save();                         // before signing in: this PC's file only
        Assert.Equal("ar", AppSettings.Load().Language);
        var other = SecondPc();
        TravelDb.ReloadAll();
        TravelDb.Customers.All();                                            // the first load starts the changes feed
        new AppSettings { CompanyName = "Altair Travel", Language = "ar" }.Save();
        // Once signed in, Save sends settings.json to the server, where the other PC reads it as a
        // document.
        Assert.Contains("Altair Travel", other.GetDoc("settings.json", out _));
        OfficeClient.Current!.Poll();

        var changed = new AppSettings { CompanyName = "Altair Tours" };
        other.PutDoc("settings.json", System.Text.Json.JsonSerializer.Serialize(changed, JsonFile.Options));
        string? told = null;
        // DocumentChanged is raised during Poll with the name of the document the other PC
        // changed.
        OfficeClient.Current.DocumentChanged += name => told = name;
        OfficeClient.Current.Poll();
        Assert.Equal("settings.json", told);
        var seen = AppSettings.Load();
        Assert.Equal(("Altair Tours", "ar"), (seen.CompanyName, seen.Language));   // the language stays this PC's

        var logo = Path.Combine(AppPaths.LocalFolder, "logo.png");
        File.WriteAllBytes(logo, [137, 80, 78, 71, 1, 2, 3]);
        // Import copies the logo into the app's files and returns a relative path, and the other
        // PC downloads the same bytes by that path.
        var relative = AppFiles.Import(logo, "logo", "logo", AppFiles.ImageExtensions);
        Assert.Equal(File.ReadAllBytes(logo), other.GetFile(relative));
        // Clients are refused users.json with code denied, and a path that climbs out of the files
        // area with code invalid.
        Assert.Equal("denied", Assert.Throws<OfficeException>(() => other.GetDoc("users.json", out _)).Code);
        Assert.Equal("invalid", Assert.Throws<OfficeException>(() => other.GetFile("../users.json")).Code);
    }

    [Fact]
    public void TheServerIsFoundAndPinned()
    {
        Assert.Equal(_server.Fingerprint, OfficeSetup.ReadInfo(_info)!.Fingerprint);
        // The same fingerprint is found three ways: in the info file, by probing the port, and by
        // discovery on the loopback address.
        Assert.Equal(_server.Fingerprint, OfficeClient.ProbeFingerprint("127.0.0.1", _server.Port));
        var found = OfficeClient.Discover(1500, IPAddress.Loopback).Single();
        Assert.Equal((_server.Fingerprint, _server.Port, "127.0.0.1"), (found.Fingerprint, found.Port, found.Address));

        // A client pinning a different fingerprint, 64 A characters, is refused in the handshake
        // with code trust.
        using var impostor = new OfficeClient(new OfficeConfig { Host = "127.0.0.1", Port = _server.Port, Fingerprint = new string('A', 64) });
        Assert.Equal("trust", Assert.Throws<OfficeException>(() => impostor.Hello()).Code);
        // A client that has not signed in gets code auth when it loads records.
        Assert.Equal("auth", Assert.Throws<OfficeException>(() => new OfficeClient(_config).Load<Customer>("customers")).Code);

        // A server that drops the connection during the handshake.
        var dropping = new System.Net.Sockets.TcpListener(IPAddress.Loopback, 0);
        dropping.Start();
        // The listener accepts one connection and disposes it at once, so the client's handshake
        // gets no answer and fails with code offline.
        _ = dropping.AcceptTcpClientAsync().ContinueWith(t => t.Result.Dispose());
        using var dropped = new OfficeClient(new OfficeConfig { Host = "127.0.0.1", Port = ((IPEndPoint)dropping.LocalEndpoint).Port, Fingerprint = _server.Fingerprint });
        Assert.Equal("offline", Assert.Throws<OfficeException>(() => dropped.Hello()).Code);
        dropping.Stop();
    }
}
