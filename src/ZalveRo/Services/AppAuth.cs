/*
 * Keeps the sign-in accounts. When an office client is remote, most calls are handed to it and its
 * answer is returned. Otherwise the whole user list is loaded from the JSON file, changed in
 * memory and written back whole under one lock. Passwords are stored as PBKDF2-SHA256 keys with a
 * random salt. Sign-in derives the key again with the stored salt and iteration count and compares
 * the two in fixed time. Locally, the management writers demand the ManageUsers permission before
 * validating, and they record each change in the audit trail. Public copies drop the salt and hash
 * before a user leaves the class.
 */
using System.Security.Cryptography;
using System.Text;
using System.Text.Json.Nodes;
using ZalveRo.Services.Office;

namespace ZalveRo.Services;

/// <summary>A user as the screens see it: never the password or its hash.</summary>
public class AppUserInfo
{
    public string Username { get; set; } = "";
    public string DisplayName { get; set; } = "";
    public string Role { get; set; } = "";
    public bool Disabled { get; set; }
    public bool MustChangePassword { get; set; }
    public DateTime CreatedUtc { get; set; }
}

/// <summary>
/// Who may sign in. The users are kept in users.json at the root of the data folder, each
/// with a salted, slow hash of the password and never the password itself. With an office
/// server in use every call goes to the server. The writers return null, or an English error.
/// </summary>
public static class AppAuth
{
    /// <summary>
    /// Serialises the load, change and store of users.json within this process, so that two writers
    /// cannot load the same list and have one overwrite the other's change.
    /// </summary>
    private static readonly object Gate = new();
    /// <summary>
    /// Used only for new hashes. Each stored user keeps its own Iterations, and Matches reads that
    /// value, so changing this constant leaves existing passwords checkable.
    /// </summary>
    private const int Iterations = 120_000;

    public static string FilePath => Path.Combine(AppPaths.DataFolder, "users.json");

    /// <summary>How a user is stored: the public part and the hash.</summary>
    internal sealed class StoredUser : AppUserInfo
    {
        /// <summary>
        /// Salt and Hash are base64 text. Salt holds 16 random bytes and Hash holds a 32-byte key.
        /// </summary>
        public string Salt { get; set; } = "";
        public string Hash { get; set; } = "";
        public int Iterations { get; set; }
    }

    /// <summary>
    /// Null unless the office client is remote. Each public method tests this first and skips the
    /// local file when it is set.
    /// </summary>
    private static OfficeClient? Office => OfficeClient.Remote ? OfficeClient.Current : null;

    /// <summary>Whether any user exists yet; with none, the first account is made at sign-in.</summary>
    public static bool IsConfigured => Office is { } office ? office.HasUsers() : Load().Count > 0;

    /// <summary>
    /// A null remote answer becomes an empty array. The local list is sorted case-insensitively, so
    /// "bob" sorts before "Carol".
    /// </summary>
    public static AppUserInfo[] GetUsers()
        => Office is { } office
            ? office.Get<AppUserInfo[]>("users.list") ?? []
            : Load().Select(Public).OrderBy(u => u.Username, StringComparer.OrdinalIgnoreCase).ToArray();

    public static string? ValidateUsername(string username)
    {
        // The length is measured after trimming, so "  ab  " counts as 2 and fails. "jo.smith"
        // passes, while "jo smith" fails on the space, and non-ASCII letters fail too.
        var u = (username ?? "").Trim();
        if (u.Length < 3 || u.Length > 32) return "The username must be 3 to 32 characters long.";
        if (!u.All(c => char.IsAsciiLetterOrDigit(c) || c is '.' or '_' or '-'))
            return "The username may contain only letters, digits, dots, dashes and underscores.";
        return null;
    }

    public static string? ValidateNewPassword(string password, string confirm, string username)
    {
        // The rules run in order and the first failure is returned: length, then letters and
        // digits, then the username, then the confirmation.
        if ((password ?? "").Length < 8) return "The password must be at least 8 characters long.";
        if (!password!.Any(char.IsLetter) || !password.Any(char.IsDigit)) return "The password must contain letters and digits.";
        // For example, "bcd12345" with username "bcd" fails here. The length test is needed
        // because any string contains the empty string, so a blank username would otherwise reject
        // every password.
        if (password.Contains((username ?? "").Trim(), StringComparison.OrdinalIgnoreCase) && (username ?? "").Trim().Length > 0)
            return "The password must not contain the username.";
        if (password != confirm) return "The two passwords are not the same.";
        return null;
    }

    // === Signing in ==================================================================

    /// <summary>The first account of a new database, an Administrator, signed in at once.</summary>
    public static AppUserInfo? CreateFirst(string username, string displayName, string password, string confirm, out string error)
    {
        // The ?? chain keeps only the first error, and "" means none. Only this writer passes its
        // errors through L.T.
        error = ValidateUsername(username) ?? ValidateNewPassword(password, confirm, username) ?? "";
        if (error.Length > 0) { error = L.T(error); return null; }
        AppUserInfo user;
        // In office mode the check that no account exists yet is left to the server.
        if (Office is { } office)
            user = office.Setup(username.Trim(), displayName.Trim(), password);
        else
            lock (Gate)
            {
                var users = Load();
                // This is checked again inside the lock, so when two screens race to make the
                // first account, the second one gets this error.
                if (users.Count > 0) { error = L.T("The first account has already been made. Sign in."); return null; }
                // The display name is trimmed inside Make. The first account is never forced to
                // change its password.
                var made = Make(username.Trim(), displayName, AppRoles.Administrator, password, false);
                users.Add(made);
                Store(users);
                user = Public(made);
            }
        // Both modes reach this point, so the first account is signed in and audited the same way
        // whether it was made locally or remotely.
        AuditTrail.SignIn(user);
        AuditTrail.Write("First account created", user.Username);
        return user;
    }

    /// <summary>Signs in, or unlocks after the auto-lock. A user who must change the password comes back with
    /// <see cref="AppUserInfo.MustChangePassword"/> set.</summary>
    public static AppUserInfo? SignIn(string username, string password, bool unlock, out string error)
    {
        username = (username ?? "").Trim();
        var what = unlock ? "Unlock" : "Sign in";
        if (Office is { } office)
        {
            // A successful Login that still returns no user is treated as a failure, with whatever
            // error Login set.
            if (!office.Login(username, password, unlock, out error, out var remote) || remote is null) return null;
            AuditTrail.SignIn(remote);
            return remote;
        }
        // Usernames are matched case-insensitively, so "Admin" and "admin" are the same account.
        var stored = Load().FirstOrDefault(u => u.Username.Equals(username, StringComparison.OrdinalIgnoreCase));
        // An unknown user and a wrong password give the same message and audit detail.
        if (stored is null || !Matches(stored, password))
        {
            AuditTrail.Write(what, username, "Wrong username or password", AuditResult.Failed);
            error = L.T("The username or password is not correct.");
            return null;
        }
        // The disabled test comes after the password check, so the disabled message is shown only
        // to someone who gave the right password.
        if (stored.Disabled)
        {
            AuditTrail.Write(what, stored.Username, "The account is disabled", AuditResult.Declined);
            error = L.T("This account is disabled. Ask an Administrator.");
            return null;
        }
        // MustChangePassword is carried through to the caller, which must ask for a new password.
        var user = Public(stored);
        AuditTrail.SignIn(user);
        AuditTrail.Write(what, user.Username);
        error = "";
        return user;
    }

    /// <summary>The signed-in user's own new password, as asked for after a reset.</summary>
    public static string? ChangePassword(string username, string password, string confirm)
        => ValidateNewPassword(password, confirm, username)
           ?? (Office is { } office
               ? office.Get<string>("users.password", new JsonObject { ["Username"] = username, ["Password"] = password })
               : Change(username, u => { SetPassword(u, password); u.MustChangePassword = false; }, "Password changed"));

    // === Managing users ================================================================

    public static string? CreateUser(string username, string displayName, string role, string password, bool mustChange)
    {
        // The request is sent unchanged. The permission demand, validation and duplicate check
        // below run only locally.
        if (Office is { } office)
            return office.Get<string>("users.create", new JsonObject
            {
                ["Username"] = username, ["DisplayName"] = displayName, ["Role"] = role,
                ["Password"] = password, ["MustChange"] = mustChange
            });
        AccessControl.Demand(Permission.ManageUsers, username);
        // The password is passed as its own confirmation, so the match rule always passes and only
        // the length, content and username rules apply.
        if ((ValidateUsername(username) ?? ValidateNewPassword(password, password, username)) is { } why) return why;
        if (!AppRoles.IsValid(role)) return "Choose a role.";
        lock (Gate)
        {
            var users = Load();
            // Checked inside the lock against the trimmed name, ignoring case.
            if (users.Any(u => u.Username.Equals(username.Trim(), StringComparison.OrdinalIgnoreCase)))
                return "A user with this username already exists.";
            users.Add(Make(username.Trim(), displayName, role, password, mustChange));
            Store(users);
        }
        AuditTrail.Write("User added", username.Trim(), role);
        return null;
    }

    public static string? UpdateUser(string username, string displayName, string role, bool disabled)
    {
        if (Office is { } office)
            return office.Get<string>("users.update", new JsonObject
            {
                ["Username"] = username, ["DisplayName"] = displayName, ["Role"] = role, ["Disabled"] = disabled
            });
        AccessControl.Demand(Permission.ManageUsers, username);
        if (!AppRoles.IsValid(role)) return "Choose a role.";
        lock (Gate)
        {
            var users = Load();
            // The enabled Administrators other than the user being changed. The query runs at the
            // next line on the freshly loaded list.
            var admins = users.Where(u => u.Role == AppRoles.Administrator && !u.Disabled
                                          && !u.Username.Equals(username, StringComparison.OrdinalIgnoreCase));
            // For example, disabling or demoting the only enabled Administrator leaves this empty
            // and is refused. The change is allowed if another enabled Administrator exists, or if
            // the user stays an enabled Administrator.
            if ((disabled || role != AppRoles.Administrator) && !admins.Any())
                return "At least one Administrator must stay able to sign in.";
        }
        // Change loads the file again under the lock. The username itself is never changed. The
        // audit detail reads, for example, "Agent, disabled".
        return Change(username, u => { u.DisplayName = displayName.Trim(); u.Role = role; u.Disabled = disabled; },
            "User changed", role + (disabled ? ", disabled" : ""));
    }

    /// <summary>
    /// The user receives a fresh salt and hash. mustChange decides whether SignIn will report
    /// MustChangePassword afterwards.
    /// </summary>
    public static string? ResetPassword(string username, string password, bool mustChange)
    {
        if (Office is { } office)
            return office.Get<string>("users.reset", new JsonObject
            {
                ["Username"] = username, ["Password"] = password, ["MustChange"] = mustChange
            });
        AccessControl.Demand(Permission.ManageUsers, username);
        return ValidateNewPassword(password, password, username)
               ?? Change(username, u => { SetPassword(u, password); u.MustChangePassword = mustChange; }, "Password reset");
    }

    // === Storage =====================================================================

    private static string? Change(string username, Action<StoredUser> change, string action, string detail = "")
    {
        lock (Gate)
        {
            var users = Load();
            var user = users.FirstOrDefault(u => u.Username.Equals(username, StringComparison.OrdinalIgnoreCase));
            // Nothing is written for an unknown user.
            if (user is null) return "There is no such user.";
            change(user);
            Store(users);
            // The audit entry uses the stored spelling of the username, not the caller's spelling.
            AuditTrail.Write(action, user.Username, detail);
        }
        return null;
    }

    /// <summary>
    /// A null file result or null Items gives an empty list, which makes IsConfigured false.
    /// </summary>
    internal static List<StoredUser> Load() => JsonFile.Read<CollectionFile<StoredUser>>(FilePath)?.Items ?? new();

    /// <summary>
    /// The whole list replaces the file's contents.
    /// </summary>
    private static void Store(List<StoredUser> users) => JsonFile.Write(FilePath, new CollectionFile<StoredUser> { Items = users });

    /// <summary>
    /// Copies only the public fields. Salt, Hash and Iterations stay behind.
    /// </summary>
    private static AppUserInfo Public(StoredUser u) => new()
    {
        Username = u.Username, DisplayName = u.DisplayName, Role = u.Role, Disabled = u.Disabled,
        MustChangePassword = u.MustChangePassword, CreatedUtc = u.CreatedUtc
    };

    private static StoredUser Make(string username, string displayName, string role, string password, bool mustChange)
    {
        var user = new StoredUser
        {
            Username = username, DisplayName = displayName.Trim(), Role = role,
            MustChangePassword = mustChange, CreatedUtc = DateTime.UtcNow
        };
        SetPassword(user, password);
        return user;
    }

    private static void SetPassword(StoredUser user, string password)
    {
        // A fresh salt each time means the same password for two users, or set again at a reset,
        // gives different hashes.
        var salt = RandomNumberGenerator.GetBytes(16);
        user.Salt = Convert.ToBase64String(salt);
        user.Iterations = Iterations;
        user.Hash = Convert.ToBase64String(Derive(password, salt, Iterations));
    }

    private static bool Matches(StoredUser user, string password)
    {
        try
        {
            // Malformed base64 in Hash or Salt raises FormatException, which is caught below and
            // reported as a non-match.
            var expected = Convert.FromBase64String(user.Hash);
            // FixedTimeEquals takes the same time wherever the bytes differ. Math.Max keeps a
            // stored count of 0 from reaching PBKDF2, which rejects counts below 1.
            return CryptographicOperations.FixedTimeEquals(expected,
                Derive(password ?? "", Convert.FromBase64String(user.Salt), Math.Max(1, user.Iterations)));
        }
        catch (FormatException) { return false; }
    }

    /// <summary>
    /// PBKDF2 with HMAC-SHA256 over the UTF-8 bytes of the password, giving a 32-byte key.
    /// </summary>
    private static byte[] Derive(string password, byte[] salt, int iterations)
        => Rfc2898DeriveBytes.Pbkdf2(Encoding.UTF8.GetBytes(password), salt, iterations, HashAlgorithmName.SHA256, 32);
}
