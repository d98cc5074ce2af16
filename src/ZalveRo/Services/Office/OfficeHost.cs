using System.Windows;

namespace ZalveRo.Services.Office;

/// <summary>
/// The program started with --server (by the scheduled task OfficeSetup makes) is the office server:
/// it runs without a window in this process until Windows stops it.
/// </summary>
public static class OfficeHost
{
    public const string ServerArg = "--server";

    private static OfficeServer? _server;

    /// <summary>True when the arguments were handled here and the normal start must not run.</summary>
    public static bool Handle(Application app, string[] args)
    {
        // The flag is matched anywhere in the arguments, in any letter case.
        if (!args.Contains(ServerArg, StringComparer.OrdinalIgnoreCase)) return false;
        // No window is ever opened, so the application ends only through an explicit Shutdown,
        // like the one after a failed start below.
        app.ShutdownMode = ShutdownMode.OnExplicitShutdown;
        try
        {
            _server = new OfficeServer(OfficeServer.DefaultRoot);
            _server.Start();
        }
        catch (Exception ex)
        {
            try
            {
                // This is the same log file OfficeServer.Log writes, but the path is built here
                // because the server may have failed before it could log.
                var log = Path.Combine(OfficeServer.DefaultRoot, "Server", "server.log");
                Directory.CreateDirectory(Path.GetDirectoryName(log)!);
                File.AppendAllText(log, $"{DateTime.Now:yyyy-MM-dd HH:mm:ss}  The office server could not start: {ex}\n");
            }
            catch (Exception logError) when (logError is IOException or UnauthorizedAccessException) { }
            // A failed start ends with an error code, so the scheduled task starts it again.
            app.Shutdown(1);
        }
        // This is true even after a failed start, so the normal windowed start never runs in
        // server mode.
        return true;
    }
}
