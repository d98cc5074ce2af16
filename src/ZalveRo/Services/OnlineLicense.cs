using System.Net.Http;
using System.Net.Http.Json;
using System.Text.Json;

namespace ZalveRo.Services;

/// <summary>
/// What the company licence server says about this copy. The check runs in the background
/// and stores the answer in online-check.json; <see cref="Evaluate"/> answers from that file
/// alone, so the licence is never kept waiting on the network.
/// </summary>
public static class OnlineLicense
{
    /// <summary>A licence key must have been confirmed by the company server within this many days of being entered.</summary>
    public const int GraceDays = 14;

    /// <summary>A confirmed licence is asked about again after this many days, and is overdue after <see cref="OverdueDays"/>.</summary>
    public const int CheckEveryDays = 7, OverdueDays = 45;

    /// <summary>Where the company server answers. A setting, so that a test or a run can point it at this machine.</summary>
    public static string CheckUrl { get; set; }
        = Environment.GetEnvironmentVariable("LORDANEX_LICENSE_CHECK_URL") ?? "https://license.lordanex-it.com/api/license/check";

    private static readonly object Gate = new();
    private static HttpClient _http = new() { Timeout = TimeSpan.FromSeconds(20) };
    private static string? _folder;
    private static string _pc = "";

    /// <summary>The stored answer.</summary>
    private sealed class State
    {
        public string LicenseId { get; set; } = "";
        public DateTime? PendingSinceUtc { get; set; }
        public DateTime? CheckedUtc { get; set; }
        public OnlineBlock Answer { get; set; }
        public string Reason { get; set; } = "";
        public DateTime? TrialStartUtc { get; set; }
    }

    /// <summary>Tests bring their own PC code ("" for this PC's), folder, server address and HTTP handler.</summary>
    public static void UseForTests(string pcCode, string? programDataFolder, string checkUrl, HttpMessageHandler? handler)
    {
        _pc = pcCode;
        _folder = programDataFolder;
        CheckUrl = checkUrl;
        _http = handler is null ? new HttpClient { Timeout = TimeSpan.FromSeconds(20) } : new HttpClient(handler);
    }

    private static string FilePath => Path.Combine(_folder ?? AppPaths.DataFolder, "online-check.json");

    private static State Load()
    {
        try { return JsonFile.Read<State>(FilePath) ?? new State(); }
        catch (InvalidOperationException) { return new State(); }
    }

    private static void Save(State s)
    {
        try { JsonFile.Write(FilePath, s); }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { }
    }

    /// <summary>When the company server says this PC's trial began, if it has said so.</summary>
    public static DateTime? ServerTrialStartUtc()
    {
        lock (Gate) return Load().TrialStartUtc;
    }

    /// <summary>Whether the company server's last answer, or its silence, blocks this copy.</summary>
    public static (OnlineBlock Block, string Reason) Evaluate(bool licensed, string licenseId, DateTime nowUtc)
    {
        State s;
        lock (Gate) s = Load();
        if (s.Answer == OnlineBlock.Blocked)
            return (s.Answer, s.Reason.Length > 0 ? s.Reason : L.T("The company has blocked this copy of Lordanex-IT Travel."));
        if (!licensed || licenseId.Length == 0 || s.LicenseId != licenseId) return (OnlineBlock.None, "");
        if (s.Answer != OnlineBlock.None)
            return (s.Answer, s.Reason.Length > 0 ? s.Reason : s.Answer switch
            {
                OnlineBlock.TooManyPcs => L.T("This licence key is already in use on all the PCs it is for."),
                _ => L.T("The company licence server does not know this licence key.")
            });
        var since = s.CheckedUtc ?? s.PendingSinceUtc;
        var allowed = s.CheckedUtc is null ? GraceDays : OverdueDays;
        if (since is { } d && nowUtc - d > TimeSpan.FromDays(allowed))
            return (OnlineBlock.Overdue, L.F("The licence has not been checked with the company server for {0} days. Connect this PC to the internet and open Settings › License.", (int)(nowUtc - d).TotalDays));
        return (OnlineBlock.None, "");
    }

    /// <summary>A key was entered: it is asked about at once, and must be confirmed within <see cref="GraceDays"/>.</summary>
    public static void MarkPending(string licenseId, DateTime nowUtc)
    {
        lock (Gate)
        {
            var s = Load();
            if (s.LicenseId != licenseId)
                s = new State { LicenseId = licenseId, PendingSinceUtc = nowUtc, TrialStartUtc = s.TrialStartUtc };
            Save(s);
        }
        _ = Task.Run(() => CheckAsync(nowUtc));
    }

    /// <summary>Whether the stored answer is old enough to ask again.</summary>
    public static bool Due(DateTime nowUtc)
    {
        lock (Gate)
        {
            var s = Load();
            return s.LicenseId.Length > 0 && (s.CheckedUtc is not { } c || nowUtc - c > TimeSpan.FromDays(CheckEveryDays));
        }
    }

    /// <summary>Asks the company server about this copy and stores its answer. False when no answer came.</summary>
    public static async Task<bool> CheckAsync(DateTime nowUtc)
    {
        State s;
        lock (Gate) s = Load();
        var request = new
        {
            Product = AppLicense.Product, s.LicenseId, Pc = _pc.Length > 0 ? _pc : AppLicense.PcCode,
            Version = AppInfo.Version, TrialStartUtc = AppLicense.Current.TrialStart
        };
        Answer? answer;
        try
        {
            using var response = await _http.PostAsJsonAsync(CheckUrl, request);
            answer = await response.Content.ReadFromJsonAsync<Answer>();
        }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException or JsonException or NotSupportedException)
        {
            return false;
        }
        if (answer is null) return false;
        lock (Gate)
        {
            var now = Load();
            if (now.LicenseId != s.LicenseId) return false;    // another key was entered meanwhile
            now.Answer = answer.Status.ToLowerInvariant() switch
            {
                "ok" => OnlineBlock.None,
                "blocked" => OnlineBlock.Blocked,
                "toomanypcs" => OnlineBlock.TooManyPcs,
                _ => OnlineBlock.Invalid
            };
            now.Reason = answer.Message;
            now.CheckedUtc = nowUtc;
            if (answer.TrialStartUtc is { } t) now.TrialStartUtc = t;
            Save(now);
        }
        AuditTrail.Write("Licence checked", s.LicenseId, answer.Status + (answer.Message.Length > 0 ? ": " + answer.Message : ""),
            answer.Status == "ok" ? AuditResult.Ok : AuditResult.Declined);
        return true;
    }

    private sealed class Answer
    {
        public string Status { get; set; } = "";
        public string Message { get; set; } = "";
        public DateTime? TrialStartUtc { get; set; }
    }
}
