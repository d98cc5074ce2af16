using System.IO;
using System.IO.Compression;
using System.Text.Json;

namespace ZalveRo.Services;

/// <summary>
/// Safety copies. The whole data folder (users with password hashes, company
/// settings, the numbering counters, customers, prices, audit and the log) is zipped
/// into the backup folder. A matching zip can also go to the second folder.
/// </summary>
public static class AppBackup
{
    /// <summary>
    /// Serialises Create. Two backups in the same second then cannot both pick the same free name
    /// from UniquePath, and cannot prune the same folder at once.
    /// </summary>
    private static readonly object Gate = new();

    /// <summary>Backup zips are named ZentaLin-Travel-backup-yyyyMMdd-HHmmss.zip.</summary>
    public const string Prefix = "ZentaLin-Travel-backup-";

    /// <summary>
    /// Written into the data folder by <see cref="Restore"/>, with the name of the restored
    /// backup and the folder that holds the previous data.
    /// </summary>
    public const string RestoredMarker = "restored-from-backup.txt";

    /// <summary>Creates a backup zip, prunes old ones and keeps the two folders matching.</summary>
    public static string Create(AppSettings settings, string reason)
    {
        lock (Gate)
        {
            string folder = settings.EffectiveBackupFolder;
            Directory.CreateDirectory(folder);
            DateTime now = DateTime.Now;
            string file = UniquePath(Path.Combine(folder, $"{Prefix}{now:yyyyMMdd-HHmmss}.zip"));
            string partial = file + ".partial";
            try
            {
                using (ZipArchive zip = ZipFile.Open(partial, ZipArchiveMode.Create))
                {
                    int count = 0;
                    // The backup and second folders are excluded, so no zip contains itself or
                    // earlier backups.
                    foreach ((string full, string relative) in FilesToBackUp(folder, settings.ExtraBackupFolder))
                    {
                        using FileStream src = new(full, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete);
                        // Entries always use '/', which Restore relies on for its "Backups/" and
                        // directory-entry checks.
                        ZipArchiveEntry entry = zip.CreateEntry(relative.Replace('\\', '/'), CompressionLevel.Optimal);
                        entry.LastWriteTime = File.GetLastWriteTime(full);
                        using Stream dst = entry.Open();
                        src.CopyTo(dst);
                        count++;
                    }
                    BackupManifest manifest = new()
                    {
                        CreatedUtc = now.ToUniversalTime(),
                        Computer = Environment.MachineName,
                        Reason = reason,
                        Files = count,
                    };
                    using Stream info = zip.CreateEntry("backup-info.json").Open();
                    // The manifest is written last so it can carry the file count. ReadManifest
                    // refuses a zip without it.
                    JsonSerializer.Serialize(info, manifest, JsonFile.Options);
                }
                // The zip is written under a .partial name and renamed only after the archive is
                // closed, because closing writes the zip's directory. A write that fails part-way
                // therefore never leaves a file matching Prefix*.zip, and List, Prune and Restore
                // never see an incomplete backup.
                File.Move(partial, file);
            }
            finally
            {
                // After a successful rename the .partial file no longer exists, so this only
                // removes what a failed write left behind.
                try { if (File.Exists(partial)) File.Delete(partial); } catch (IOException) { }
            }

            Prune(folder, settings.BackupsToKeep);

            string extra = settings.ExtraBackupFolder.Trim();
            if (extra.Length > 0)
            {
                try
                {
                    // A missing second folder is not created. It is reported as a partial failure,
                    // while the main zip stays valid.
                    if (!Directory.Exists(extra)) throw new DirectoryNotFoundException(L.T("The second backup folder is not available: ") + extra);
                    File.Copy(file, UniquePath(Path.Combine(extra, Path.GetFileName(file))));
                    Prune(extra, settings.BackupsToKeep);
                }
                catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
                {
                    // Carries the main zip's path so Record can still report a saved backup.
                    throw new BackupPartlyFailedException(file, ex.Message);
                }
            }
            return file;
        }
    }

    /// <summary>
    /// Runs when the app starts: if automatic backup is on and the last run is at least a
    /// little under a day old, makes a new one. Returns whether one was made. On this
    /// desktop app there is no service to write and wait for, so this is the simplest
    /// place to ask: "have we done today's yet?"
    /// </summary>
    public static bool RunDailyIfDue(AppSettings settings, DateTime utcNow)
    {
        if (!settings.AutoBackup) return false;
        // 23 rather than 24 hours lets a start slightly earlier than yesterday's still qualify. A
        // backup at 09:10 and a start at 08:50 the next day is 23 h 40 min apart, so it runs.
        if (settings.LastBackupUtc is { } last && utcNow - last < TimeSpan.FromHours(23)) return false;
        if (!Directory.Exists(AppPaths.DataFolder)) return false;
        return Record(settings, () => Create(settings, "Automatic daily backup"), utcNow) != null;
    }

    /// <summary>
    /// Does a backup and writes the result to the settings that the screen shows.
    /// The result is applied to a freshly loaded copy of the settings, which is then
    /// saved, so that other changes made meanwhile are not overwritten; only the backup
    /// time and result are taken over into the given settings.
    /// </summary>
    public static string? Record(AppSettings settings, Func<string> backup, DateTime utcNow)
    {
        // Loaded before the backup runs. Only the backup fields are changed on this copy before it
        // is saved.
        AppSettings fresh = AppSettings.Load();
        try
        {
            string file = backup();
            fresh.LastBackupUtc = utcNow;
            fresh.LastBackupResult = "OK";
            AuditTrail.Write("Backup created", Path.GetFileName(file), "", AuditResult.Ok);
            return file;
        }
        catch (BackupPartlyFailedException ex)
        {
            // A partly failed backup still counts as done, so the daily check does not repeat it
            // until the next day.
            fresh.LastBackupUtc = utcNow;
            fresh.LastBackupResult = "Saved, but the second copy failed: " + ex.Reason;
            AuditTrail.Write("Backup created", Path.GetFileName(ex.MainBackup), "second copy failed: " + ex.Reason, AuditResult.Failed);
            return ex.MainBackup;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or InvalidDataException)
        {
            // LastBackupUtc stays unchanged on failure, so the next start tries again.
            fresh.LastBackupResult = "Failed: " + ex.Message;
            AuditTrail.Write("Backup failed", "", ex.Message, AuditResult.Failed);
            return null;
        }
        finally
        {
            // Copied in finally, so the caller's settings show the result even on the failure
            // path. Only these two values are taken over.
            settings.LastBackupUtc = fresh.LastBackupUtc;
            settings.LastBackupResult = fresh.LastBackupResult;
            // A failed save is ignored; the in-memory result above is still shown.
            try { fresh.Save(); } catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { }
        }
    }

    /// <summary>The backup zips in both folders, newest first.</summary>
    public static BackupInfo[] List(AppSettings settings)
    {
        List<BackupInfo> files = [];
        // Distinct, case-insensitively, so zips are not listed twice when both settings name the
        // same folder.
        foreach (string folder in new[] { settings.EffectiveBackupFolder, settings.ExtraBackupFolder.Trim() }.Where(f => f.Length > 0).Distinct(StringComparer.OrdinalIgnoreCase))
        {
            try
            {
                if (!Directory.Exists(folder)) continue;
                foreach (string file in Directory.GetFiles(folder, Prefix + "*.zip"))
                {
                    FileInfo info = new(file);
                    files.Add(new BackupInfo { Path = file, CreatedLocal = info.LastWriteTime, Size = info.Length });
                }
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { }
        }
        return files.OrderByDescending(b => b.CreatedLocal).ToArray();
    }

    /// <summary>Reads backup-info.json from a zip.</summary>
    public static BackupManifest ReadManifest(string zipPath)
    {
        try
        {
            using ZipArchive zip = ZipFile.OpenRead(zipPath);
            ZipArchiveEntry? entry = zip.GetEntry("backup-info.json") ?? throw new InvalidDataException("This file is not a Lordanex-IT Travel backup.");
            using Stream s = entry.Open();
            BackupManifest? manifest = JsonSerializer.Deserialize<BackupManifest>(s, JsonFile.Options);
            if (manifest == null || !Products.Contains(manifest.Product)) throw new InvalidDataException("This file is not a Lordanex-IT Travel backup.");
            if (zip.GetEntry("users.json") == null)
                throw new InvalidDataException("This backup has no user accounts, so nobody could sign in after restoring it.");
            return manifest;
        }
        catch (JsonException)
        {
            // Damaged JSON becomes InvalidDataException, so callers handle just one error type for
            // a bad file.
            throw new InvalidDataException(L.T("The backup information in this file is damaged."));
        }
    }

    private static readonly string[] Products = ["Lordanex-IT Travel"];

    /// <summary>
    /// Restores a backup. The contents are unpacked into a sibling folder first and only
    /// then swapped in, with the previous data folder kept next to it. Returns the folder
    /// that now holds the previous data, which the caller should tell the user about.
    /// </summary>
    public static string Restore(string zipPath, AppSettings settings)
    {
        BackupManifest manifest = ReadManifest(zipPath);
        // Trimming the separator makes the suffixes below produce siblings of the data folder, not
        // children of it. "…\Data\" becomes "…\Data.restore-stamp" next to "…\Data". All
        // Directory.Move calls then stay on one volume.
        string data = Path.GetFullPath(AppPaths.DataFolder).TrimEnd(Path.DirectorySeparatorChar);
        string stamp = DateTime.Now.ToString("yyyyMMdd-HHmmss");
        string staging = data + ".restore-" + stamp;
        string previous = data + ".before-restore-" + stamp;
        Directory.CreateDirectory(staging);
        try
        {
            // The backup is this app's own work, but a zip can still claim to contain
            // anything; refuse file names that climb out of the unpacking folder, and
            // anything large enough to be a decompression bomb rather than a data folder.
            const long maxUnpacked = 4L * 1024 * 1024 * 1024;
            long unpacked = 0;
            using (ZipArchive zip = ZipFile.OpenRead(zipPath))
            {
                // The trailing separator matters. Without it, a sibling such as
                // "Data.restore-stamp2\x" would also pass the StartsWith test below.
                string baseDir = Path.GetFullPath(staging) + Path.DirectorySeparatorChar;
                foreach (ZipArchiveEntry entry in zip.Entries)
                {
                    // Directory entries are skipped; folders are created from file paths instead.
                    // The manifest is not unpacked into the data.
                    if (entry.FullName.EndsWith('/') || entry.FullName == "backup-info.json") continue;
                    string target = Path.GetFullPath(Path.Combine(staging, entry.FullName.Replace('/', Path.DirectorySeparatorChar)));
                    // A backup never contains the Backups folder, so a zip that carries
                    // Backups/ is refused as well.
                    if (!target.StartsWith(baseDir, StringComparison.OrdinalIgnoreCase)
                        || entry.FullName.StartsWith("Backups/", StringComparison.OrdinalIgnoreCase))
                        throw new InvalidDataException(L.T("The backup contains a file outside the data folder (") + entry.FullName + ").");
                    // Sums the declared uncompressed sizes. Once the total passes 4 GiB
                    // (4,294,967,296 bytes), nothing more is extracted, and staging is deleted by
                    // the catch.
                    unpacked += entry.Length;
                    if (unpacked > maxUnpacked) throw new InvalidDataException(L.T("The backup is too large to be a Lordanex-IT Travel backup."));
                    Directory.CreateDirectory(Path.GetDirectoryName(target)!);
                    entry.ExtractToFile(target, overwrite: true);
                }
            }
            if (!File.Exists(Path.Combine(staging, "users.json")))
                throw new InvalidDataException(L.T("This backup has no user accounts."));
        }
        catch
        {
            // Up to here the data folder is untouched, so removing staging is enough.
            TryDelete(staging);
            throw;
        }

        // Take a fresh backup of the current data before it is replaced.
        if (Directory.Exists(data))
        {
            // Only a BackupPartlyFailedException is ignored, since the main zip still exists. Any
            // other failure stops the restore before data is touched.
            try { if (FilesToBackUp(settings.ExtraBackupFolder).Any()) Create(settings, L.T("Before restoring ") + Path.GetFileName(zipPath)); }
            catch (BackupPartlyFailedException) { }
        }

        // The data folder may not exist yet; GetFileSystemEntries below needs it.
        Directory.CreateDirectory(data);
        Directory.CreateDirectory(previous);

        // The Backups subfolder is not part of the data and stays where it is. If the
        // copy back in fails, what was moved out is put back.
        List<(string original, string saved)> moved = new();
        // Set once everything except Backups has been moved out. From then on, all other entries
        // in data came from the backup.
        bool emptied = false;
        try
        {
            foreach (string entry in Directory.GetFileSystemEntries(data))
            {
                // Backups stays in place. Because zips carrying Backups/ are refused above,
                // staging can never hold a Backups entry that would collide with it.
                if (Path.GetFileName(entry).Equals("Backups", StringComparison.OrdinalIgnoreCase)) continue;
                string saved = Path.Combine(previous, Path.GetFileName(entry));
                MoveEntry(entry, saved);
                // An entry is recorded only after its move succeeded, so the rollback below moves
                // back exactly what left.
                moved.Add((entry, saved));
            }
            emptied = true;
            foreach (string entry in Directory.GetFileSystemEntries(staging))
                MoveEntry(entry, Path.Combine(data, Path.GetFileName(entry)));
        }
        catch
        {
            foreach (string entry in Directory.GetFileSystemEntries(data))
            {
                if (Path.GetFileName(entry).Equals("Backups", StringComparison.OrdinalIgnoreCase)) continue;
                // Before emptied is set, whatever is still in data is original data that was never
                // moved out, so nothing is deleted here.
                if (emptied) TryDelete(entry);      // once all was moved out, what is there came from the backup
            }
            foreach ((string original, string saved) in moved)
                try { MoveEntry(saved, original); } catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { }
            TryDelete(staging);
            throw;
        }
        TryDelete(staging);
        // The audit file has just been replaced, so the in-memory audit state is re-read.
        AuditTrail.Reload();
        string note = Path.Combine(data, RestoredMarker);
        File.WriteAllText(note,
            L.F("Restored from {0} (made {1:yyyy-MM-dd HH:mm} on {2}). Previous data: {3}",
                Path.GetFileName(zipPath), manifest.CreatedUtc.ToLocalTime(), manifest.Computer, previous));
        return previous;
    }

    private static void MoveEntry(string from, string to)
    {
        if (Directory.Exists(from)) Directory.Move(from, to);
        else File.Move(from, to);
    }

    private static void TryDelete(string path)
    {
        try
        {
            if (Directory.Exists(path)) Directory.Delete(path, recursive: true);
            else if (File.Exists(path)) File.Delete(path);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { }
    }

    /// <summary>The files worth keeping, as (full path, path relative to the folder).</summary>
    internal static IEnumerable<(string Full, string Relative)> FilesToBackUp(params string[] excludeFolders)
    {
        string root = Path.GetFullPath(AppPaths.DataFolder);
        if (!Directory.Exists(root)) yield break;
        // Every excluded folder gets exactly one trailing separator. Excluding "…\Backups" then
        // does not also skip "…\Backups2". The default backup folder is always excluded, whatever
        // is passed.
        string[] excluded = excludeFolders.Append(AppPaths.DefaultBackupFolder).Where(f => !string.IsNullOrWhiteSpace(f))
            .Select(f => Path.GetFullPath(f).TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar).ToArray();
        foreach (string file in Directory.EnumerateFiles(root, "*", SearchOption.AllDirectories))
        {
            string full = Path.GetFullPath(file);
            if (excluded.Any(e => full.StartsWith(e, StringComparison.OrdinalIgnoreCase))) continue;
            string name = Path.GetFileName(full);
            // Temporary, half-written and ".damaged-" files are left out of every backup.
            if (name.EndsWith(".tmp", StringComparison.OrdinalIgnoreCase) || name.EndsWith(".partial", StringComparison.OrdinalIgnoreCase)
                || name.Contains(".damaged-", StringComparison.OrdinalIgnoreCase)) continue;
            yield return (full, Path.GetRelativePath(root, full));
        }
    }

    /// <summary>
    /// Names contain yyyyMMdd-HHmmss, so ordinal name order is time order. Math.Max keeps at least
    /// the newest zip even when keep is zero or negative.
    /// </summary>
    private static void Prune(string folder, int keep)
    {
        try
        {
            foreach (FileInfo old in new DirectoryInfo(folder).GetFiles(Prefix + "*.zip")
                         .OrderByDescending(f => f.Name, StringComparer.Ordinal)
                         .Skip(Math.Max(1, keep)))
            {
                try { old.Delete(); } catch (IOException) { }
            }
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { }
    }

    /// <summary>Appends -2, -3, ... rather than overwriting a backup of the same second.</summary>
    private static string UniquePath(string path)
    {
        // Assumes a .zip name: "x.zip" taken gives "x-2.zip", then "x-3.zip".
        if (!File.Exists(path)) return path;
        string stem = Path.Combine(Path.GetDirectoryName(path)!, Path.GetFileNameWithoutExtension(path));
        int n = 2;
        while (File.Exists($"{stem}-{n}.zip")) n++;
        return $"{stem}-{n}.zip";
    }
}

/// <summary>The main zip was written, but the copy on the other folder was not.</summary>
public sealed class BackupPartlyFailedException : IOException
{
    public BackupPartlyFailedException(string mainBackup, string reason) : base(reason)
    { MainBackup = mainBackup; Reason = reason; }
    public string MainBackup { get; }
    public string Reason { get; }
}

/// <summary>Version and product name, so nothing has to be written twice.</summary>
public static class AppInfo
{
    public const string ProductName = "Lordanex-IT Travel";

    /// <summary>
    /// Build is -1 when the version has only two parts, so "2.3" shows as "2.3.0". Revision is
    /// never shown.
    /// </summary>
    public static string Version { get; } = typeof(AppInfo).Assembly.GetName().Version is { } v
        ? $"{v.Major}.{v.Minor}.{Math.Max(0, v.Build)}" : "1.0.0";
}

/// <summary>How much of the app remains, for the bar and for Settings › License.</summary>
public sealed class LicenseStatus
{
    public LicenseMode Mode { get; init; }
    public int DaysLeft { get; init; }
    /// <summary>When the trial began.</summary>
    public DateTime? TrialStart { get; init; }
    public DateTime? Expires { get; init; }
    public string Company { get; init; } = "";
    public string LicenseId { get; init; } = "";
    public string PcCode { get; init; } = "";
    public string Note { get; init; } = "";
    public bool BoundToPc { get; init; }
    public string BlockReason { get; init; } = "";

    /// <summary>
    /// Why a licence server blocked the app; <see cref="OnlineBlock.Overdue"/> changes the
    /// text on the bar. <see cref="OnlineBlock.None"/> otherwise.
    /// </summary>
    public OnlineBlock Online { get; init; }

    public bool ReadOnly => Mode is LicenseMode.Expired or LicenseMode.ClockProblem or LicenseMode.Blocked;

    /// <summary>Line on the bar.</summary>
    public bool ShowWarning => ReadOnly || (Mode == LicenseMode.Trial && DaysLeft <= 14)
        || (Mode == LicenseMode.Licensed && Expires != null && DaysLeft <= 14);

    public string ShortText => Mode switch
    {
        LicenseMode.Trial => DaysLeft == 1 ? L.T("Trial: 1 day left") : L.F("Trial: {0} days left", DaysLeft),
        LicenseMode.Licensed => Expires == null ? L.T("Licensed") : L.F("Licensed until {0}", Fmt.Date(Expires)),
        LicenseMode.Expired => L.T("Licence ended: read-only"),
        LicenseMode.ClockProblem => L.T("Check the PC's date: read-only"),
        // An overdue licence check reads differently from a licence the server refused.
        LicenseMode.Blocked => Online == OnlineBlock.Overdue ? L.T("Licence check needed: read-only") : L.T("Licence blocked: read-only"),
        _ => ""
    };

    public string Text => Mode switch
    {
        LicenseMode.Trial => L.F("Trial version: {0} days left (ends {1}). Enter a licence key in Settings › License to keep using all features.",
            DaysLeft, Fmt.Date(TrialStart?.AddDays(89))),
        LicenseMode.Licensed => Expires == null
            ? L.F("Licensed to {0}, no expiry.", Company)
            : L.F("Licensed to {0} until {1} ({2} days left).", Company, Fmt.Date(Expires), DaysLeft),
        LicenseMode.Expired => (Expires != null ? L.F("The licence ended on {0}.", Fmt.Date(Expires)) : L.T("The 90-day trial has ended."))
            + " " + L.T("Lordanex-IT Travel is now read-only: you can view, print, export and back up everything, including e-tickets and invoices. Enter a licence key in Settings › License to continue."),
        LicenseMode.ClockProblem => L.T("The PC's date or time is earlier than the last time Lordanex-IT Travel was used. Correct the date and time in Windows; until then the app is read-only."),
        LicenseMode.Blocked => BlockReason + " " + L.T("Until then Lordanex-IT Travel is read-only: you can view, print, export and back up everything."),
        _ => ""
    };

    /// <summary>Shown when the user tries to make a change in read-only mode.</summary>
    public string BlockedMessage => Mode == LicenseMode.ClockProblem
        ? L.T("The PC's date is wrong (earlier than the last use). Correct the date and time in Windows, then try again.")
        : Mode == LicenseMode.Blocked
            ? BlockReason
            : Expires == null
                ? L.T("This change is not possible: the trial has ended. Enter a licence key in Settings › License.")
                : L.T("This change is not possible: the licence has ended. Enter a licence key in Settings › License.");
}

/// <summary>One backup zip in a backup folder.</summary>
public sealed class BackupInfo
{
    public string Path { get; set; } = "";
    public DateTime CreatedLocal { get; set; }
    public long Size { get; set; }
}

/// <summary>backup-info.json inside every backup zip.</summary>
public sealed class BackupManifest
{
    /// <summary>
    /// Defaults stamp each new manifest with this product, which ReadManifest checks against
    /// Products.
    /// </summary>
    public string Product { get; set; } = AppInfo.ProductName;
    public string Version { get; set; } = AppInfo.Version;
    public DateTime CreatedUtc { get; set; }
    public string Computer { get; set; } = "";
    public string Reason { get; set; } = "";
    public int Files { get; set; }
}
