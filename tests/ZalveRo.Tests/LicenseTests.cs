using System.Security.Cryptography;
using ZalveRo.Stubs;
using ZentaLin.Licensing;

namespace ZalveRo.Tests;

public class LicenseTests
{
    private static readonly DateTime Day1 = new(2026, 3, 1, 9, 0, 0, DateTimeKind.Utc);

    /// <summary>A fresh data folder with this test's own key pair, and the company server at a closed loopback port.</summary>
    private static ECDsa Fresh()
    {
        var dir = Folder.Fresh();
        var key = LicenseFormat.NewSigningKey();
        AppLicense.UseForTests(LicenseFormat.PublicKeyText(key), Path.Combine(dir, "ProgramData"));
        OnlineLicense.UseForTests("", Path.Combine(dir, "ProgramData"), "http://127.0.0.1:1/api/license/check", null);
        return key;
    }

    private static string Key(ECDsa signer, string pc, DateTime? expires = null) => LicenseFormat.Create(new LicensePayload
    {
        Product = AppLicense.Product, Company = "Altair Travel", Pc = pc, IssuedUtc = Day1, Expires = expires
    }, signer);

    [Fact]
    public void TheTrialCountsDownThenTurnsReadOnly()
    {
        Fresh();
        var first = AppLicense.Refresh(Day1);
        Assert.Equal((LicenseMode.Trial, 90, false), (first.Mode, first.DaysLeft, first.ReadOnly));
        Assert.Equal(60, AppLicense.Refresh(Day1.AddDays(30)).DaysLeft);
        var over = AppLicense.Refresh(Day1.AddDays(90));
        Assert.Equal((LicenseMode.Expired, 0, true), (over.Mode, over.DaysLeft, over.ReadOnly));
        Assert.Contains("the trial has ended", over.BlockedMessage);
    }

    [Fact]
    public void TheClockSetBackIsAClockProblem()
    {
        Fresh();
        AppLicense.Refresh(Day1.AddDays(10));
        Assert.Equal(LicenseMode.ClockProblem, AppLicense.Refresh(Day1.AddDays(7)).Mode);
        Assert.True(AppLicense.Current.ReadOnly);
    }

    [Fact]
    public void ASignedKeyActivatesAndOthersAreRefused()
    {
        var signer = Fresh();
        AppLicense.Refresh(Day1);
        Assert.Contains("another PC", AppLicense.Activate(Key(signer, "AAAA-BBBB-CCCC-DDDD"), Day1));
        Assert.Contains("expired", AppLicense.Activate(Key(signer, AppLicense.PcCode, Day1.AddDays(-3)), Day1));
        Assert.Contains("not valid", AppLicense.Activate(Key(LicenseFormat.NewSigningKey(), AppLicense.PcCode), Day1));
        Assert.Equal(LicenseMode.Trial, AppLicense.Current.Mode);

        Assert.Null(AppLicense.Activate(Key(signer, AppLicense.PcCode, Day1.AddYears(1)), Day1));
        Assert.Equal((LicenseMode.Licensed, "Altair Travel"), (AppLicense.Current.Mode, AppLicense.Current.Company));
        Assert.Equal(LicenseMode.Licensed, AppLicense.Refresh(Day1.AddDays(10)).Mode);

        // Never confirmed by the company server within the grace days: overdue.
        var late = AppLicense.Refresh(Day1.AddDays(OnlineLicense.GraceDays + 1));
        Assert.Equal((LicenseMode.Blocked, OnlineBlock.Overdue), (late.Mode, late.Online));
    }

    [Fact]
    public async Task TheCompanyServersRefusalBlocksALicensedCopy()
    {
        var signer = Fresh();
        AppLicense.Refresh(Day1);
        Assert.Null(AppLicense.Activate(Key(signer, ""), Day1));
        using var server = new LicenseServerStandIn();
        OnlineLicense.UseForTests("", Path.Combine(AppPaths.DataFolder, "ProgramData"), server.Url, null);

        Assert.True(await OnlineLicense.CheckAsync(Day1));
        Assert.Contains(AppLicense.Current.LicenseId, server.Requests.Last());
        var status = AppLicense.Refresh(Day1);
        Assert.Equal((LicenseMode.Blocked, OnlineBlock.Invalid, true), (status.Mode, status.Online, status.ReadOnly));
        Assert.Equal("This licence key is not known to the company server.", status.BlockedMessage);
    }

    [Fact]
    public void ReadOnlyAndMissingPermissionsAreRefusedAndAudited()
    {
        Fresh();
        AppAuth.CreateFirst("grom", "Grom", "Secret123", "Secret123", out _);
        AppAuth.CreateUser("vera", "Vera", AppRoles.Viewer, "Viewer123", false);
        AppAuth.SignIn("vera", "Viewer123", false, out _);
        AppLicense.Refresh(DateTime.UtcNow);
        var denied = Assert.Throws<AccessDeniedException>(() => AccessControl.Demand(Permission.Payments, "PAY-1"));
        Assert.Equal("Your role (Viewer) cannot record payments. Ask an Administrator.", denied.Message);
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
