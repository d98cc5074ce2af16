/*
 * Installs and removes the office server on a Windows PC. Install creates the machine data folder
 * and can seed it with ImportData. It restricts the folder's permissions, registers a boot-time
 * scheduled task from TaskXml, and replaces the firewall rules. It then starts the task and polls
 * the info file until the server has written a ServerInfo with a full fingerprint. All outside
 * tools go through Run, which turns a failing exit code into an exception unless told to ignore
 * it.
 */
using System.Diagnostics;
using System.IO;
using System.Text;
using System.Text.Json;
using WinProcess = System.Diagnostics.Process;

namespace ZalveRo.Services.Office;

/// <summary>
/// Status the running server publishes to InfoPath as indented JSON. Install reads it back to
/// decide that the server is up.
/// </summary>
public sealed class ServerInfo
{
    public string Name { get; set; } = "";
    public int Port { get; set; } = OfficeWire.Port;
    /// <summary>
    /// Expected to hold the 64 hex characters produced by OfficeWire.Fingerprint; Install treats
    /// any other length as "not started yet".
    /// </summary>
    public string Fingerprint { get; set; } = "";
    public string Code { get; set; } = "";
    public string Version { get; set; } = "";
}

/// <summary>
/// Turns a PC into the office server: the machine folder, a scheduled task that starts it at boot, and one
/// firewall rule per port. The task runs as S-1-5-18 (SYSTEM by its well-known SID).
/// </summary>
public static class OfficeSetup
{
    public const string TaskName = "Lordanex-IT Travel Server";
    public const string FirewallName = "Lordanex-IT Travel Server";

    public static string InfoPath => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "Lordanex-IT", "travel-server-info.json");

    /// <summary>
    /// Returns null when the file is missing or cannot be read or parsed, so callers never see I/O
    /// or JSON errors. A file holding JSON null also gives null.
    /// </summary>
    public static ServerInfo? ReadInfo(string? path = null)
    {
        try
        {
            var file = path ?? InfoPath;
            return File.Exists(file) ? JsonSerializer.Deserialize<ServerInfo>(File.ReadAllText(file)) : null;
        }
        catch (Exception ex) when (ex is IOException or JsonException or UnauthorizedAccessException) { return null; }
    }

    public static void WriteInfo(ServerInfo info, string? path = null)
    {
        var file = path ?? InfoPath;
        Directory.CreateDirectory(Path.GetDirectoryName(file)!);
        File.WriteAllText(file, JsonSerializer.Serialize(info, new JsonSerializerOptions { WriteIndented = true }));
    }

    /// <summary>True if the machine folder already holds anything worth keeping.</summary>
    public static bool HasData(string dataFolder)
    {
        var users = Path.Combine(dataFolder, "users.json");
        var data = Path.Combine(dataFolder, "data");
        // Only top-level *.json files under "data" count; a "data" folder with files only in
        // subfolders counts as empty.
        return File.Exists(users) || (Directory.Exists(data) && Directory.GetFiles(data, "*.json").Length > 0);
    }

    /// <summary>
    /// Copies an existing data folder across, but never over one the server already has, and never takes
    /// <paramref name="from"/> away.
    /// </summary>
    public static int ImportData(string from, string toDataFolder)
    {
        if (!Directory.Exists(from)) throw new DirectoryNotFoundException(L.T("This PC's data folder was not found: ") + from);
        if (HasData(toDataFolder)) throw new InvalidOperationException(L.T("The office server already has data. It was not replaced."));
        Directory.CreateDirectory(toDataFolder);
        var copied = 0;
        // The root ends in exactly one separator, so slicing it off a full path leaves a clean
        // relative path. For example, a root of "C:\A\" and the file "C:\A\data\x.json" give
        // "data\x.json", with top "data".
        var root = Path.GetFullPath(from).TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar;
        foreach (var file in Directory.EnumerateFiles(from, "*", SearchOption.AllDirectories))
        {
            var relative = Path.GetFullPath(file)[root.Length..];
            var top = relative.Split(Path.DirectorySeparatorChar)[0];
            // Entries named in NotMoved are skipped when they are the first segment of the path,
            // so a top-level file or a whole top-level folder such as Backups stays behind.
            if (NotMoved.Contains(top, StringComparer.OrdinalIgnoreCase)) continue;
            if (file.EndsWith(".tmp", StringComparison.OrdinalIgnoreCase)) continue;
            // Anything a restore set aside under ".before-restore-" is not carried across.
            if (relative.Contains(".before-restore-")) continue;
            var target = Path.Combine(toDataFolder, relative);
            Directory.CreateDirectory(Path.GetDirectoryName(target)!);
            File.Copy(file, target, overwrite: true);
            copied++;
        }
        // The count is of files copied, after every skip.
        return copied;
    }

    public static ServerInfo Install(string exePath, string? importFrom)
    {
        var root = OfficeServer.DefaultRoot;
        var data = Path.Combine(root, "Data");
        Directory.CreateDirectory(data);
        // The import runs only when the new folder is empty. This keeps ImportData from throwing
        // on a reinstall over existing data.
        if (!string.IsNullOrWhiteSpace(importFrom) && !HasData(data)) ImportData(importFrom, data);

        // Removes inherited permissions and gives full control, inherited by subfolders and files,
        // only to SYSTEM (S-1-5-18) and the Administrators group (S-1-5-32-544). Run never throws
        // on an icacls exit code.
        Run("icacls.exe", $"\"{root}\" /inheritance:r /grant:r *S-1-5-18:(OI)(CI)F *S-1-5-32-544:(OI)(CI)F /T /C /Q");

        var xml = Path.Combine(Path.GetTempPath(), "zentalin-travel-server-task.xml");
        // Written as UTF-16 to match the encoding the XML header declares.
        File.WriteAllText(xml, TaskXml(exePath), Encoding.Unicode);
        try
        {
            // Stops a running copy first; this fails harmlessly when no task exists yet.
            Run("schtasks.exe", $"/End /TN \"{TaskName}\"", ignoreExit: true);
            if (Run("schtasks.exe", $"/Create /TN \"{TaskName}\" /XML \"{xml}\" /F") != 0)
                throw new InvalidOperationException(L.T("The scheduled task for the office server could not be created."));
        }
        finally
        {
            try { File.Delete(xml); } catch (IOException) { }
        }

        // Deleted first, so installing over an earlier install cannot end up with two rules that disagree.
        Run("netsh.exe", $"advfirewall firewall delete rule name=\"{FirewallName}\"", ignoreExit: true);
        Run("netsh.exe", $"advfirewall firewall add rule name=\"{FirewallName}\" dir=in action=allow protocol=TCP localport={OfficeWire.Port} profile=private,domain program=\"{exePath}\"");
        Run("netsh.exe", $"advfirewall firewall add rule name=\"{FirewallName}\" dir=in action=allow protocol=UDP localport={OfficeWire.DiscoveryPort} profile=private,domain program=\"{exePath}\"");

        // The old info file is removed, so the wait below only succeeds on info written by the
        // newly started server.
        try { File.Delete(InfoPath); } catch (IOException) { }
        Run("schtasks.exe", $"/Run /TN \"{TaskName}\"");
        // Polls 60 times at 500 ms, giving the server about 30 seconds to write an info file with
        // a 64-character fingerprint.
        for (var i = 0; i < 60; i++)
        {
            Thread.Sleep(500);
            if (ReadInfo() is { Fingerprint.Length: 64 } info) return info;
        }
        throw new InvalidOperationException(L.T("The office server did not start. See C:\\ProgramData\\Lordanex-IT\\TravelServer\\Server\\server.log."));
    }

    /// <summary>
    /// Every step ignores failure, so uninstalling a partial or absent install still runs all the
    /// steps.
    /// </summary>
    public static void Uninstall()
    {
        Run("schtasks.exe", $"/End /TN \"{TaskName}\"", ignoreExit: true);
        Run("schtasks.exe", $"/Delete /TN \"{TaskName}\" /F", ignoreExit: true);
        Run("netsh.exe", $"advfirewall firewall delete rule name=\"{FirewallName}\"", ignoreExit: true);
        try { File.Delete(InfoPath); } catch (IOException) { }
    }

    /// <summary>True if the office server's scheduled task is registered on this PC.</summary>
    public static bool TaskExists() => OperatingSystem.IsWindows() && Run("schtasks.exe", $"/Query /TN \"{TaskName}\"", ignoreExit: true) == 0;

    /// <summary>
    /// Output is read to the end before the wait, and the wait is capped at 60 seconds. Unless
    /// ignoreExit is set, a non-zero exit throws with the first argument word and the trimmed error
    /// text, or the exit code when there is none. icacls exit codes never throw.
    /// </summary>
    private static int Run(string file, string args, bool ignoreExit = false)
    {
        using var process = WinProcess.Start(new ProcessStartInfo(file, args) { UseShellExecute = false, CreateNoWindow = true, RedirectStandardOutput = true, RedirectStandardError = true })
                            ?? throw new InvalidOperationException(file + " could not be started.");
        process.StandardOutput.ReadToEnd();
        var error = process.StandardError.ReadToEnd();
        process.WaitForExit(60000);
        if (!ignoreExit && process.ExitCode != 0 && file != "icacls.exe")
            throw new InvalidOperationException($"{file} {args.Split(' ')[0]}: {(error.Trim().Length > 0 ? error.Trim() : "exit code " + process.ExitCode)}");
        return process.ExitCode;
    }

    /// <summary>
    /// Compared without regard to case against the first segment of each relative path in
    /// ImportData.
    /// </summary>
    private static readonly string[] NotMoved = ["office.json", "license.json", "online-check.json", "Backups"];

    /// <summary>
    /// Task runs the executable with --server at every boot as SYSTEM, with no time limit. A second
    /// start is ignored while one is running. On failure it restarts after one minute, up to 999
    /// times. The path is XML-escaped so characters such as &amp; stay valid inside the Command
    /// element.
    /// </summary>
    private static string TaskXml(string exePath) => $"""
        <?xml version="1.0" encoding="UTF-16"?>
        <Task version="1.2" xmlns="http://schemas.microsoft.com/windows/2004/02/mit/task">
          <RegistrationInfo><Description>Lordanex-IT Travel office server: keeps the agency's data for the PCs in the office.</Description></RegistrationInfo>
          <Triggers><BootTrigger><Enabled>true</Enabled></BootTrigger></Triggers>
          <Principals><Principal id="Author"><UserId>S-1-5-18</UserId><RunLevel>HighestAvailable</RunLevel></Principal></Principals>
          <Settings>
            <MultipleInstancesPolicy>IgnoreNew</MultipleInstancesPolicy>
            <DisallowStartIfOnBatteries>false</DisallowStartIfOnBatteries>
            <StopIfGoingOnBatteries>false</StopIfGoingOnBatteries>
            <AllowHardTerminate>true</AllowHardTerminate>
            <StartWhenAvailable>true</StartWhenAvailable>
            <RunOnlyIfNetworkAvailable>false</RunOnlyIfNetworkAvailable>
            <IdleSettings><StopOnIdleEnd>false</StopOnIdleEnd><RestartOnIdle>false</RestartOnIdle></IdleSettings>
            <AllowStartOnDemand>true</AllowStartOnDemand>
            <Enabled>true</Enabled>
            <Hidden>false</Hidden>
            <RunOnlyIfIdle>false</RunOnlyIfIdle>
            <WakeToRun>false</WakeToRun>
            <ExecutionTimeLimit>PT0S</ExecutionTimeLimit>
            <Priority>5</Priority>
            <RestartOnFailure><Interval>PT1M</Interval><Count>999</Count></RestartOnFailure>
          </Settings>
          <Actions Context="Author"><Exec><Command>"{System.Security.SecurityElement.Escape(exePath)}"</Command><Arguments>--server</Arguments></Exec></Actions>
        </Task>
        """;
}
