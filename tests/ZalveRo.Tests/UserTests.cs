/*
 * Tests cover the first account, sign-in, user administration, password rules, and backup and
 * restore. Each test starts by calling Folder.Fresh, directly or through FirstAdmin. AppAuth,
 * AuditTrail and TravelDb are used as shared static state, so the order of calls matters. Each
 * SignIn replaces the current user, which is why grom is signed in again before calls that act on
 * other accounts.
 */
using System.IO.Compression;

namespace ZalveRo.Tests;

public class UserTests
{
    /// <summary>
    /// CreateFirst returns null when it refuses, as the check at the end of the first test shows,
    /// so the ! assumes the fresh folder has no account yet.
    /// </summary>
    private static AppUserInfo FirstAdmin()
    {
        Folder.Fresh();
        return AppAuth.CreateFirst("grom", "Grom Altair", "Secret123", "Secret123", out _)!;
    }

    [Fact]
    public void TheFirstAccountSignsInAndAWrongPasswordIsAudited()
    {
        Folder.Fresh();
        Assert.False(AppAuth.IsConfigured);
        var admin = AppAuth.CreateFirst("grom", "Grom Altair", "Secret123", "Secret123", out var error);
        Assert.Equal("", error);
        Assert.Equal(AppRoles.Administrator, admin!.Role);
        Assert.True(AppAuth.IsConfigured);
        // The password must not appear as plain text in the users file.
        Assert.DoesNotContain("Secret123", File.ReadAllText(AppAuth.FilePath));

        // Signing out first lets the next assertion show that a failed attempt leaves nobody
        // signed in.
        AuditTrail.SignOut();
        Assert.Null(AppAuth.SignIn("grom", "Wrong1234", false, out error));
        Assert.Equal("The username or password is not correct.", error);
        Assert.Equal("", AuditTrail.CurrentUser);
        // The username lookup ignores case: "GROM" signs in the stored account "grom".
        var user = AppAuth.SignIn("GROM", "Secret123", false, out _);
        Assert.Equal("grom", user!.Username);
        Assert.Equal("Grom Altair", AuditTrail.CurrentDisplayName);
        // With the last argument true, the audit records an Unlock entry instead of a Sign in, as
        // checked below.
        Assert.NotNull(AppAuth.SignIn("grom", "Secret123", true, out _));     // unlocking after the auto-lock

        var audit = AuditTrail.Read(out _);
        Assert.Contains(audit, e => e.Action == "Sign in" && e.Result == AuditResult.Failed && e.Target == "grom");
        Assert.Contains(audit, e => e.Action == "Unlock" && e.Result == AuditResult.Ok);
        // Once an account exists, CreateFirst refuses and returns null.
        Assert.Null(AppAuth.CreateFirst("other", "", "Secret123", "Secret123", out error));   // only once
    }

    [Fact]
    public void UsersAreAddedEditedResetAndDisabled()
    {
        FirstAdmin();
        // CreateUser returns null on success and the error text otherwise.
        Assert.Null(AppAuth.CreateUser("lina", "Lina", AppRoles.Agent, "Travel2026", mustChange: true));
        // The duplicate check also ignores case, so "LINA" clashes with "lina".
        Assert.Equal("A user with this username already exists.", AppAuth.CreateUser("LINA", "", AppRoles.Agent, "Travel2026", false));

        var lina = AppAuth.SignIn("lina", "Travel2026", false, out _);
        Assert.True(lina!.MustChangePassword);                               // asked for a new password
        Assert.Null(AppAuth.ChangePassword("lina", "Journey2027", "Journey2027"));
        Assert.False(AppAuth.SignIn("lina", "Journey2027", false, out _)!.MustChangePassword);

        AppAuth.SignIn("grom", "Secret123", false, out _);
        // UpdateUser and ResetPassword also return null on success.
        Assert.Null(AppAuth.UpdateUser("lina", "Lina Haddad", AppRoles.Accountant, false));
        Assert.Null(AppAuth.ResetPassword("lina", "Welcome99", false));
        var edited = AppAuth.GetUsers().Single(u => u.Username == "lina");
        Assert.Equal(("Lina Haddad", AppRoles.Accountant), (edited.DisplayName, edited.Role));
        Assert.NotNull(AppAuth.SignIn("lina", "Welcome99", false, out _));

        AppAuth.SignIn("grom", "Secret123", false, out _);
        Assert.Null(AppAuth.UpdateUser("lina", "Lina Haddad", AppRoles.Accountant, disabled: true));
        Assert.Null(AppAuth.SignIn("lina", "Welcome99", false, out var error));
        Assert.Equal("This account is disabled. Ask an Administrator.", error);
        Assert.Contains(AuditTrail.Read(out _), e => e.Target == "lina" && e.Result == AuditResult.Declined);

        // The last Administrator stays one.
        Assert.Equal("At least one Administrator must stay able to sign in.", AppAuth.UpdateUser("grom", "", AppRoles.Agent, false));
    }

    [Theory]
    [InlineData("ab", "Secret123", "Secret123", "The username must be 3 to 32 characters long.")]
    [InlineData("gr om", "Secret123", "Secret123", "The username may contain only letters, digits, dots, dashes and underscores.")]
    [InlineData("grom", "Short1", "Short1", "The password must be at least 8 characters long.")]
    [InlineData("grom", "lettersonly", "lettersonly", "The password must contain letters and digits.")]
    [InlineData("grom", "Grom12345", "Grom12345", "The password must not contain the username.")]
    [InlineData("grom", "Secret123", "Secret124", "The two passwords are not the same.")]
    public void BadUsernamesAndPasswordsAreRefused(string username, string password, string confirm, string message)
    {
        // The ?? means the password is checked only when the username passes. "ab" fails on length
        // before its password is looked at. "Grom12345" is refused for "grom", so the containment
        // check ignores case.
        Assert.Equal(message, AppAuth.ValidateUsername(username) ?? AppAuth.ValidateNewPassword(password, confirm, username));
    }

    [Fact]
    public void ABackupIsMadeListedAndRestored()
    {
        FirstAdmin();
        var settings = new AppSettings();
        TravelDb.Customers.Save(new Customer { Name = "Before" });
        // Record runs the given backup, stores its outcome in settings.LastBackupResult and
        // returns the zip path.
        var zip = AppBackup.Record(settings, () => AppBackup.Create(settings, "Test"), DateTime.UtcNow)!;
        Assert.Equal("OK", settings.LastBackupResult);
        Assert.Equal(zip, AppBackup.List(settings).Single().Path);
        var manifest = AppBackup.ReadManifest(zip);
        Assert.Equal(("Lordanex-IT Travel", "Test"), (manifest.Product, manifest.Reason));

        TravelDb.Customers.Save(new Customer { Name = "After" });
        AuditTrail.Write("Customer saved", "After");
        var before = AuditTrail.Read(out _).Count;
        // Restore returns the folder the replaced data was moved to, which still holds the "After"
        // customer.
        var previous = AppBackup.Restore(zip, settings);
        // Reloading makes TravelDb reflect the restored files before the customer list is checked.
        TravelDb.ReloadAll();
        AuditTrail.Write("Backup restored");
        var log = AuditTrail.Read(out var intact);
        Assert.True(intact);
        // The log comes back from the zip plus one new entry. Seq equal to the count and intact
        // being true show the sequence continues without a gap.
        Assert.Equal(log.Count, log[^1].Seq);
        Assert.True(log.Count < before);
        Assert.Equal(new[] { "Before" }, TravelDb.Customers.All().Select(c => c.Name));
        Assert.True(File.Exists(Path.Combine(previous, "data", "customers.json")));
        Assert.Contains("After", File.ReadAllText(Path.Combine(previous, "data", "customers.json")));
        Assert.NotNull(AppAuth.SignIn("grom", "Secret123", false, out _));

        // A restore that cannot move the data aside leaves the data as it was.
        var data = Path.GetFullPath(AppPaths.DataFolder).TrimEnd(Path.DirectorySeparatorChar);
        // Directories are made for every timestamp from now to nine seconds ahead, one per data
        // entry name. Whichever second the next restore runs in, the place it would move the data
        // to is already taken.
        for (var s = 0; s < 10; s++)
            foreach (var entry in Directory.GetFileSystemEntries(data))
            {
                var taken = Path.Combine(data + ".before-restore-" + DateTime.Now.AddSeconds(s).ToString("yyyyMMdd-HHmmss"), Path.GetFileName(entry));
                if (!Path.Exists(taken)) Directory.CreateDirectory(taken);   // the restore above may have made this one
            }
        // The blocked move makes Restore throw, and the checks after it confirm the data and the
        // accounts stayed as they were.
        Assert.ThrowsAny<IOException>(() => AppBackup.Restore(zip, settings));
        TravelDb.ReloadAll();
        Assert.Equal(new[] { "Before" }, TravelDb.Customers.All().Select(c => c.Name));
        Assert.NotNull(AppAuth.SignIn("grom", "Secret123", false, out _));

        // A zip without the users is refused.
        var bare = Path.Combine(Path.GetDirectoryName(zip)!, AppBackup.Prefix + "bare.zip");
        File.Copy(zip, bare);
        // Removing users.json from a copy gives a backup with no accounts in it.
        using (var z = ZipFile.Open(bare, ZipArchiveMode.Update)) z.GetEntry("users.json")!.Delete();
        var ex = Assert.Throws<InvalidDataException>(() => AppBackup.Restore(bare, settings));
        Assert.Contains("no user accounts", ex.Message);
    }
}
