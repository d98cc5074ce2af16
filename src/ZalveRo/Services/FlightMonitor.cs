namespace ZalveRo.Services;
public sealed record FlightRun(int Checked, int Problems, string Error);

/// <summary>
/// Runs the flight-status checks: on the main window's timer while automatic checks are on,
/// or at once from "Check all". One run at a time, with one HTTP client for the program.
/// </summary>
public static class FlightMonitor
{
    private static readonly HttpClient Http = new() { Timeout = TimeSpan.FromSeconds(30) };
    private static int _running;

    /// <summary>Raised after every run, on the thread that ran it.</summary>
    public static event Action? Finished;

    /// <summary>Automatic checks are on, and there is a key to check with.</summary>
    public static bool Enabled => Fmt.Settings.FlightChecks && Fmt.Settings.FlightStatusKey.Trim().Length > 0;

    public static FlightRun? Last { get; private set; }
    public static DateTime? LastRunUtc { get; private set; }

    /// <summary>Checks the flights that are due. Null when checks are off (and not forced) or a run is already going.</summary>
    public static async Task<FlightRun?> RunAsync(bool force)
    {
        if (!force && !Enabled) return null;
        // The exchange sets the flag and returns the old value in one step, so a caller arriving
        // while a run is going gets null and no second run starts.
        if (Interlocked.Exchange(ref _running, 1) == 1) return null;
        try
        {
            var run = await FlightWatch.CheckDueAsync(Http, Fmt.Settings.FlightStatusKey, AppClock.Now(), Fmt.Settings.FlightCheckHours).ConfigureAwait(false);
            Last = run;
            LastRunUtc = DateTime.UtcNow;
            return run;
        }
        finally
        {
            // The flag is cleared before Finished is raised, so a handler can start the next run
            // at once.
            Interlocked.Exchange(ref _running, 0);
            Finished?.Invoke();
        }
    }
}
