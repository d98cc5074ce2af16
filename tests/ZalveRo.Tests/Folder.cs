[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace ZalveRo.Tests;

/// <summary>A new, empty data folder for one test, with the caches that belong to the last one dropped.</summary>
internal static class Folder
{
    public static string Fresh()
    {
        var dir = Path.Combine(Path.GetTempPath(), "zalvero-tests", Guid.NewGuid().ToString("N")[..10]);
        Directory.CreateDirectory(dir);
        AppPaths.UseFolder(dir);
        AuditTrail.SignOut();
        L.Use("en");
        Fmt.Settings = new AppSettings { Currency = "SAR" };
        TravelDb.ReloadAll();
        return dir;
    }
}
