using System.Text.Json;
using System.Text.Json.Nodes;
using ZalveRo.Services.Office;

namespace ZalveRo.Services;

/// <summary>One audit entry. Prev/Hash link it into the chain; TimeLocal/UserText are
/// display helpers for the grid.</summary>
public sealed class AuditEntry
{
    public long Seq { get; set; }
    public DateTime TimeUtc { get; set; }
    public string User { get; set; } = "";
    public string Role { get; set; } = "";
    public string Action { get; set; } = "";
    public string Target { get; set; } = "";
    public string Detail { get; set; } = "";
    public string Result { get; set; } = "";
    public string Prev { get; set; } = "";
    public string Hash { get; set; } = "";

    public string TimeLocal => TimeUtc.ToLocalTime().ToString("yyyy-MM-dd HH:mm:ss");

    public string UserText =>
        User.Length == 0 ? "System" :
        Role.Length > 0 ? $"{User} ({Role})" : User;
}

/// <summary>
/// Who did what, when. Every entry carries the hash of the one before it, so an entry
/// taken out or changed afterwards shows as a break in the chain. With an office server
/// in use the entries are written there, in one chain for the whole office.
/// </summary>
public static class AuditTrail
{
    private static readonly object Gate = new();
    private static readonly Dictionary<string, (long Seq, string Hash)> Last = new();

    private static AppUserInfo? _signedIn;

    // On the office server's threads, the user of the request being answered.
    [ThreadStatic] private static bool _acting;
    [ThreadStatic] private static AppUserInfo? _actingFor;

    private static AppUserInfo? User => _acting ? _actingFor : _signedIn;

    public static string CurrentUser => User?.Username ?? "";
    public static string CurrentRole => User?.Role ?? "";
    public static string CurrentDisplayName => User is { } u ? (u.DisplayName.Trim().Length > 0 ? u.DisplayName.Trim() : u.Username) : "";

    public static string FilePath => Path.Combine(AppPaths.DataFolder, "audit.log");

    /// <summary>Everything written from now on is in this user's name.</summary>
    public static void SignIn(AppUserInfo user)
    {
        if (_acting) _actingFor = user;
        else _signedIn = user;
    }

    public static void SignOut() => _signedIn = null;

    /// <summary>On an office server thread: everything done until the scope ends is in this user's name.</summary>
    public static IDisposable ActAs(AppUserInfo? user)
    {
        var (was, wasFor) = (_acting, _actingFor);
        (_acting, _actingFor) = (true, user);
        return new Undo(() => (_acting, _actingFor) = (was, wasFor));
    }

    private sealed class Undo(Action undo) : IDisposable
    {
        public void Dispose() => undo();
    }

    /// <summary>Writes one entry. A failure to write never reaches the caller.</summary>
    public static void Write(string action, string target = "", string detail = "", string result = AuditResult.Ok)
    {
        var entry = new AuditEntry
        {
            TimeUtc = DateTime.UtcNow, User = CurrentUser, Role = CurrentRole,
            Action = action, Target = target, Detail = detail, Result = result
        };
        try
        {
            if (OfficeClient.Remote)
                OfficeClient.Current!.Get<JsonNode>("audit.write", (JsonObject)JsonSerializer.SerializeToNode(entry, OfficeWire.Json)!);
            else
                Append(entry);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or InvalidOperationException) { }
    }

    /// <summary>Numbers the entry, links it to the one before and appends it to the data folder's log.</summary>
    public static void Append(AuditEntry entry)
    {
        lock (Gate)
        {
            var file = FilePath;
            if (!Last.TryGetValue(file, out var last))
            {
                var before = ReadFile(file).LastOrDefault();
                last = (before?.Seq ?? 0, before?.Hash ?? "");
            }
            entry.Seq = last.Seq + 1;
            entry.Prev = last.Hash;
            entry.Hash = HashOf(entry);
            Directory.CreateDirectory(Path.GetDirectoryName(file)!);
            File.AppendAllText(file, JsonSerializer.Serialize(entry, OfficeWire.Json) + "\n");
            Last[file] = (entry.Seq, entry.Hash);
        }
    }

    /// <summary>Forgets the last entries seen, once the log was put back from a backup.</summary>
    public static void Reload()
    {
        lock (Gate) Last.Clear();
    }

    /// <summary>The entries, oldest first; <paramref name="intact"/> is false where the chain is broken.</summary>
    public static List<AuditEntry> Read(out bool intact)
    {
        var list = OfficeClient.Remote
            ? (OfficeClient.Current!.Get<List<AuditEntry>>("audit.list") ?? new())
            : ReadFile(FilePath);
        intact = true;
        var prev = "";
        foreach (var e in list)
        {
            if (e.Prev != prev || e.Hash != HashOf(e)) intact = false;
            prev = e.Hash;
        }
        return list;
    }

    internal static List<AuditEntry> ReadFile(string file)
    {
        lock (Gate)
        {
            var list = new List<AuditEntry>();
            if (!File.Exists(file)) return list;
            foreach (var line in File.ReadLines(file))
            {
                if (line.Trim().Length == 0) continue;
                try { list.Add(JsonSerializer.Deserialize<AuditEntry>(line, OfficeWire.Json)!); }
                catch (JsonException) { list.Add(new AuditEntry { Action = "(unreadable entry)" }); }
            }
            return list;
        }
    }

    private static string HashOf(AuditEntry e) => Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(
        System.Text.Encoding.UTF8.GetBytes(string.Join("\u001f", e.Seq, e.TimeUtc.ToString("O"), e.User, e.Role,
            e.Action, e.Target, e.Detail, e.Result, e.Prev))));
}
