using ZalveRo.Stubs;

namespace ZalveRo.Tests;

public class LicenseTests
{
    /// <summary>
    /// A fixed UTC instant keeps the day counts exact whatever the test machine's clock says.
    /// </summary>
    private static readonly DateTime Day1 = new(2026, 3, 1, 9, 0, 0, DateTimeKind.Utc);

    [Fact]
    public void TheTrialCountsDownThenTurnsReadOnly()
    {
        Folder.Fresh();
        var first = AppLicense.Refresh(Day1);
        // A new trial lasts 90 days, so 30 days later 60 are left.
        Assert.Equal((LicenseMode.Trial, 90, false), (first.Mode, first.DaysLeft, first.ReadOnly));
        Assert.Equal(60, AppLicense.Refresh(Day1.AddDays(30)).DaysLeft);
        // On day 90 the trial ends: no days left, and the data turns read-only.
        var over = AppLicense.Refresh(Day1.AddDays(90));
        Assert.Equal((LicenseMode.Expired, 0, true), (over.Mode, over.DaysLeft, over.ReadOnly));
        Assert.Contains("the trial has ended", over.BlockedMessage);
    }

    [Fact]
    public void TheClockSetBackIsAClockProblem()
    {
        Folder.Fresh();
        AppLicense.Refresh(Day1.AddDays(10));
        // A time earlier than one already seen, day 7 after day 10, is treated as a clock problem
        // and also makes the data read-only.
        Assert.Equal(LicenseMode.ClockProblem, AppLicense.Refresh(Day1.AddDays(7)).Mode);
        Assert.True(AppLicense.Current.ReadOnly);
    }

    [Fact]
    public void MadeUpKeysAreRefusedAndTheTrialStays()
    {
        Folder.Fresh();
        AppLicense.Refresh(Day1);
        // The refusals are checked in this order: blank key, wrong shape, another product's
        // prefix, then the signature check, which this build cannot run.
        Assert.Equal("Paste the licence key.", AppLicense.Activate("  ", Day1));
        Assert.Equal("This is not a Lordanex-IT Travel licence key.", AppLicense.Activate("ABCD-1234-EFGH", Day1));
        Assert.Equal("This licence key is for another ZentaLin app, not Lordanex-IT Travel.", AppLicense.Activate("NXF1-eyJWIjoxfQ.c2lnbmVk", Day1));
        Assert.Equal("This copy of Lordanex-IT Travel was built without a licence public key, so keys cannot be checked.",
            AppLicense.Activate("NXT1-eyJWIjoxfQ.c2lnbmVk", Day1));
        // A refused key is never written to the licence file.
        Assert.DoesNotContain("NXT1", File.ReadAllText(Path.Combine(AppPaths.DataFolder, "license.json")));
        var status = AppLicense.Refresh(Day1.AddDays(1));
        // The trial keeps counting (89 one day on), and the current key stays empty.
        Assert.Equal((LicenseMode.Trial, 89, ""), (status.Mode, status.DaysLeft, AppLicense.CurrentKey));
    }

    [Fact]
    public async Task TheCompanyServersRefusalIsStoredAndTheTrialStays()
    {
        var dir = Folder.Fresh();
        AppLicense.Refresh(Day1);
        using var server = new LicenseServerStandIn();
        OnlineLicense.UseForTests("", Path.Combine(dir, "ProgramData"), server.Url, null);

        // The call returns true even though the server refuses the key. The refusal is kept in
        // online-check.json and audited as Declined.
        Assert.True(await OnlineLicense.CheckAsync(Day1));
        Assert.Contains($"\"product\":\"{AppLicense.Product}\"", server.Requests.Single());
        Assert.Contains($"\"pc\":\"{AppLicense.PcCode}\"", server.Requests.Single());
        Assert.Contains("This licence key is not known to the company server.", File.ReadAllText(Path.Combine(dir, "ProgramData", "online-check.json")));
        Assert.Contains(AuditTrail.Read(out _), e => e.Action == "Licence checked" && e.Result == AuditResult.Declined);
        var status = AppLicense.Refresh(Day1);
        // The refusal neither blocks online use nor ends the trial.
        Assert.Equal((LicenseMode.Trial, OnlineBlock.None, false), (status.Mode, status.Online, status.ReadOnly));
    }

    [Fact]
    public void ReadOnlyAndMissingPermissionsAreRefusedAndAudited()
    {
        Folder.Fresh();
        AppAuth.CreateFirst("grom", "Grom", "Secret123", "Secret123", out _);
        AppAuth.CreateUser("vera", "Vera", AppRoles.Viewer, "Viewer123", false);
        AppAuth.SignIn("vera", "Viewer123", false, out _);
        AppLicense.Refresh(DateTime.UtcNow);
        // A Viewer lacks the Payments permission. The refusal names the role and is audited under
        // vera.
        var denied = Assert.Throws<AccessDeniedException>(() => AccessControl.Demand(Permission.Payments, "PAY-1"));
        Assert.Equal("Your role (Viewer) cannot record payments. Ask an Administrator.", denied.Message);
        // Creating users is refused to a Viewer as well.
        Assert.Throws<AccessDeniedException>(() => AppAuth.CreateUser("x12", "", AppRoles.Agent, "Secret123", false));

        AppAuth.SignIn("grom", "Secret123", false, out _);
        AccessControl.Demand(Permission.Payments);
        AppLicense.Refresh(DateTime.UtcNow.AddDays(120));                    // the trial is over
        var blocked = Assert.Throws<AccessDeniedException>(() => AccessControl.Demand(Permission.Payments, "PAY-1"));
        Assert.Equal(AppLicense.Current.BlockedMessage, blocked.Message);
        AccessControl.Demand(Permission.ManageUsers);                        // managing users goes on

        var audit = AuditTrail.Read(out _);
        Assert.Contains(audit, e => e.Action == "Access denied" && e.User == "vera" && e.Result == AuditResult.Denied);
        Assert.Contains(audit, e => e.Action == "Blocked (read-only)" && e.Target == "PAY-1");
    }
}
