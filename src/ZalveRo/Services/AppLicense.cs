using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using Microsoft.Win32;
using ZentaLin.Licensing;

namespace ZalveRo.Services;

/// <summary>
/// Decides whether the user may enter data:
///  - on trial (before they activate)
///  - licensed
///  - needs a new key (trial over or key expired)
///  - or blocked (clock set back, or blocked by the company server).
///
/// A licence key is a product this app recognises, signed with the maker's private key and
/// checked offline with the public key compiled into the app. It either names this computer
/// (<see cref="LicensePayload.Pc"/>) or none. A matching key unlocks the app: a key with an
/// expiry date lets it run until that date, a key without one runs without end.
///
/// The trial start is the earliest of what is stored locally, the first account and what the
/// company server knows, and it is kept in three places so it survives a reinstall.
/// </summary>

public static class AppLicense
{
    public const int TrialDays = 90;

    /// <summary>Days of notice before a time-bound key runs out.</summary>
    public const int WarnDays = 14;

    // === Signing ================================================================

    public const string Product = "Lordanex-IT Travel";

    private const string RegistryPath = @"Software\Lordanex-IT\Travel";

    private static string? _publicKey;

    private static string? _programDataOverride;

    public static string PublicKey
    {
        get
        {
            if (_publicKey is not null)
                return _publicKey;
            try
            {
                using var stream = typeof(AppLicense).Assembly.GetManifestResourceStream("license-public.txt");
                string text = stream is null ? "" : new StreamReader(stream).ReadToEnd();
                _publicKey = string.Concat(text.Split('\n')
                    .Where(l => !l.TrimStart().StartsWith("#"))
                    .Select(l => l.Trim()));
            }
            catch (IOException)
            {
                _publicKey = "";
            }
            return _publicKey;
        }
    }

    /// <summary>Tests bring their own public key and ProgramData folder and skip the registry.</summary>
    public static void UseForTests(string? publicKey, string? programDataFolder)
    {
        _publicKey = publicKey;
        _programDataOverride = programDataFolder;
        _useRegistry = false;
        Current = new LicenseStatus();
        _currentKey = "";
        OnlineLicense.UseForTests("", programDataFolder, "https://license.example/api/license/check", null);
    }

    public static bool HasPublicKey => PublicKey.Length > 40;
    private static string _pc = null!;
    private static string PcCodeCached => _pc ??= LicenseFormat.PcCode(Product);

    /// <summary>This computer's code (shown on the licence screen, sent with every activation).</summary>
    public static string PcCode => PcCodeCached;

    // === Answer and activation ==================================================

    private static readonly object Gate = new();

    public static LicenseStatus Current { get; private set; } = new();

    private static string _currentKey = "";

    /// <summary>The licence key on this computer, or "" if there is none.</summary>
    public static string CurrentKey => _currentKey;

    /// <summary>Tells listeners the answer changed.</summary>
    public static event System.Action? Changed;

    public static LicenseStatus Refresh() => Refresh(System.DateTime.UtcNow);

    public static LicenseStatus Refresh(System.DateTime nowUtc)
    {
        LicenseStatus answer;
        lock (Gate)
        {
            var stored = ReadAll();
            var trialStart = stored.Select(s => s.TrialStartUtc)
                .Where(d => d > System.DateTime.MinValue)
                .DefaultIfEmpty(nowUtc)
                .Min();
            if (FirstAccountUtc() is { } firstAccount && firstAccount < trialStart)
                trialStart = firstAccount;
            if (OnlineLicense.ServerTrialStartUtc() is { } serverStart && serverStart < trialStart)
                trialStart = serverStart;
            if (trialStart > nowUtc)
                trialStart = nowUtc;

            var lastSeen = stored.Select(s => s.LastSeenUtc).DefaultIfEmpty(nowUtc).Max();
            string liveKey = BestKey(stored.Select(s => s.Key).Where(k => k.Length > 0).Distinct(),
                nowUtc, out var best, out string note);
            bool clockBack = nowUtc < lastSeen - ClockTolerance;
            var today = nowUtc.ToLocalTime().Date;
            var trialStartDay = trialStart.ToLocalTime().Date;

            if (clockBack)
            {
                answer = new LicenseStatus
                {
                    Mode = LicenseMode.ClockProblem,
                    TrialStart = trialStartDay,
                    PcCode = PcCodeCached,
                    Company = best?.Company ?? "",
                    Expires = best?.Expires
                };
            }
            else if (best is not null)
            {
                int daysLeft = best.Expires is { } expires
                    ? (int)(expires.Date - today).TotalDays + 1
                    : int.MaxValue;
                answer = new LicenseStatus
                {
                    Mode = daysLeft > 0 ? LicenseMode.Licensed : LicenseMode.Expired,
                    DaysLeft = System.Math.Max(0, daysLeft),
                    Expires = best.Expires,
                    Company = best.Company,
                    LicenseId = best.Id,
                    BoundToPc = best.Pc.Length > 0,
                    PcCode = PcCodeCached,
                    TrialStart = trialStartDay,
                    Note = note
                };
            }
            else
            {
                int daysLeft = TrialDays - (int)(today - trialStartDay).TotalDays;
                answer = new LicenseStatus
                {
                    Mode = daysLeft > 0 ? LicenseMode.Trial : LicenseMode.Expired,
                    DaysLeft = System.Math.Max(0, daysLeft),
                    TrialStart = trialStartDay,
                    PcCode = PcCodeCached,
                    Note = note
                };
            }

            if (answer.Mode is LicenseMode.Trial or LicenseMode.Licensed)
            {
                var verdict = OnlineLicense.Evaluate(answer.Mode == LicenseMode.Licensed, answer.LicenseId, nowUtc);
                if (verdict.Block != default)
                {
                    answer = new LicenseStatus
                    {
                        Mode = LicenseMode.Blocked,
                        Online = verdict.Block,
                        BlockReason = verdict.Reason,
                        DaysLeft = answer.DaysLeft,
                        Expires = answer.Expires,
                        Company = answer.Company,
                        LicenseId = answer.LicenseId,
                        BoundToPc = answer.BoundToPc,
                        PcCode = answer.PcCode,
                        TrialStart = answer.TrialStart,
                        Note = answer.Note
                    };
                }
            }

            _currentKey = liveKey;
            WriteAll(new Stored
            {
                TrialStartUtc = trialStart,
                LastSeenUtc = clockBack ? lastSeen : Max(lastSeen, nowUtc),
                Key = liveKey
            });
            Current = answer;
        }
        Changed?.Invoke();
        return answer;
    }

    /// <summary>
    /// Checks a key's signature, who it was made for and, if it has one, whether it has
    /// expired against <paramref name="nowUtc"/>.
    /// </summary>
    public static string? Activate(string keyText, System.DateTime nowUtc)
    {
        string message;
        if (!LicenseFormat.TryRead(keyText, PublicKey, Product, out var payload, out message))
            return message;
        if (payload!.Pc.Length > 0 && payload.Pc != PcCodeCached)
            return L.F("This key was made for another PC ({0}). This PC's code is {1}: ask for a key for this code.", payload.Pc, PcCodeCached);
        if (payload.Expires is { } expires && expires.Date < nowUtc.ToLocalTime().Date)
            return L.F("This key expired on {0}. Ask for a new key.", Fmt.Date(expires));
        string tidy = new(keyText.Where(c => !char.IsWhiteSpace(c)).ToArray());
        lock (Gate)
        {
            var trialStart = ReadAll().Select(s => s.TrialStartUtc)
                .Where(d => d > System.DateTime.MinValue)
                .DefaultIfEmpty(nowUtc)
                .Min();
            WriteAll(new Stored
            {
                TrialStartUtc = trialStart,
                LastSeenUtc = nowUtc,
                Key = tidy
            });
        }
        OnlineLicense.MarkPending(payload.Id, nowUtc); // check with the company server as soon as possible
        AuditTrail.Write(
            "Licence key entered", payload.Company,
            $"key {payload.Id}, {(payload.Expires is null ? "no expiry" : "until " + Fmt.Date(payload.Expires))}"
                + (payload.Pc.Length > 0 ? ", for this PC" : ", any PC"), "OK");
        Refresh(nowUtc);
        return null;
    }

    /// <summary>The validly signed key for this PC that runs longest, if any. No expiry counts as the end of time.</summary>
    private static string BestKey(System.Collections.Generic.IEnumerable<string> keys, System.DateTime nowUtc, out LicensePayload? best, out string note)
    {
        best = null;
        note = "";
        string bestText = "";
        foreach (string key in keys)
        {
            if (!LicenseFormat.TryRead(key, PublicKey, Product, out var payload, out _) || payload is null)
                continue;
            if (payload.Pc.Length > 0 && payload.Pc != PcCodeCached)
            {
                note = L.T("A licence key for another PC was found and is not used here.");
                continue;
            }
            if (best is not null && (payload.Expires ?? System.DateTime.MaxValue) <= (best.Expires ?? System.DateTime.MaxValue))
                continue;
            best = payload;
            bestText = key;
        }
        return bestText;
    }

    // === Trial ==================================================================

    /// <summary>When the first user account of this database was made.</summary>
    private static System.DateTime? FirstAccountUtc()
    {
        try
        {
            var users = AppAuth.GetUsers();
            return users.Length == 0 ? null : users.Min(u => u.CreatedUtc);
        }
        catch (System.InvalidOperationException)
        {
            return null;
        }
    }

    private static System.DateTime Max(System.DateTime a, System.DateTime b) => a > b ? a : b;
    // === Storage ================================================================

    private sealed class Stored
    {
        public System.DateTime TrialStartUtc { get; set; }
        public System.DateTime LastSeenUtc { get; set; }
        public string Key { get; set; } = "";
        public string Check { get; set; } = "";
    }

    private static bool _useRegistry = true;

    private static string FilePath => Path.Combine(AppPaths.DataFolder, "license.json");

    private static string ProgramDataPath => Path.Combine(
        _programDataOverride
        ?? Path.Combine(System.Environment.GetFolderPath(System.Environment.SpecialFolder.CommonApplicationData),
            "Lordanex-IT", "Travel"),
        "state.dat");

    private static List<Stored> ReadAll()
    {
        var all = new List<Stored>();
        foreach (var path in new[] { FilePath, ProgramDataPath })
            try
            {
                if (File.Exists(path) && Parse(File.ReadAllText(path)) is { } s)
                    all.Add(s);
            }
            catch (System.Exception e) when (e is IOException or System.UnauthorizedAccessException)
            { }

        if (_useRegistry)
            try
            {
                using var key = Registry.CurrentUser.OpenSubKey(RegistryPath);
                if (key?.GetValue("State") is string text && Parse(text) is { } s)
                    all.Add(s);
            }
            catch (System.Exception e) when (e is System.UnauthorizedAccessException
                                                or System.Security.SecurityException or IOException or PlatformNotSupportedException)
            { }

        return all;
    }

    private static void WriteAll(Stored s)
    {
        s.Check = Mac(s);
        string text = JsonSerializer.Serialize(s);
        foreach (var path in new[] { FilePath, ProgramDataPath })
            try
            {
                Directory.CreateDirectory(Path.GetDirectoryName(path)!);
                File.WriteAllText(path, text);
            }
            catch (System.Exception e) when (e is IOException or System.UnauthorizedAccessException)
            { }

        if (_useRegistry)
            try
            {
                using var key = Registry.CurrentUser.CreateSubKey(RegistryPath);
                key.SetValue("State", text);
            }
            catch (System.Exception e) when (e is System.UnauthorizedAccessException
                                                or System.Security.SecurityException or IOException or PlatformNotSupportedException)
            { }
    }

    /// <summary>
    /// How far the clock may run behind the last time seen before the answer becomes a clock problem.
    /// </summary>
    private static readonly System.TimeSpan ClockTolerance = System.TimeSpan.FromHours(36);

    private static Stored? Parse(string text)
    {
        try
        {
            var s = JsonSerializer.Deserialize<Stored>(text);
            return s is not null && CryptographicOperations.FixedTimeEquals(Encoding.ASCII.GetBytes(s.Check), Encoding.ASCII.GetBytes(Mac(s)))
                ? s : null;
        }
        catch (JsonException) { return null; }
    }

    private static string Mac(Stored s)
    {
        // Keyed to this computer, over the trial start, the last time seen and the key.

        var key = SHA256.HashData(Encoding.UTF8.GetBytes("Lordanex-IT Travel trial v1 | " + PcCodeCached + " | MAC_SALT_PLACEHOLDER"));
        string load = s.TrialStartUtc.ToUniversalTime().ToString("O") + "|" + s.LastSeenUtc.ToUniversalTime().ToString("O") + "|" + s.Key;
        return Convert.ToHexString(HMACSHA256.HashData(key, Encoding.UTF8.GetBytes(load)));
    }
}
