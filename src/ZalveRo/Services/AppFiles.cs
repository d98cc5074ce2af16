using System.IO;
using System.Linq;
using ZalveRo.Services.Office;

namespace ZalveRo.Services;

/// <summary>
/// Attached files and the agency logo. Files sit under one folder, records only
/// keep relative paths — so moving the data folder moves the files too.
/// </summary>
public static class AppFiles
{
    public static readonly string[] ImageExtensions = { ".png", ".jpg", ".jpeg" };
    public const long MaxBytes = 15L * 1024 * 1024; // 15 MB, plenty for a scan

    public static string FullPath(string relative)
    {
        // An empty path means "no file" and yields "" rather than the root folder itself.
        if (relative.Length == 0) return "";
        var root = Path.GetFullPath(AppPaths.FilesFolder);
        var full = Path.GetFullPath(Path.Combine(root, relative));
        // The trailing separator stops a sibling folder such as "Files2" from passing as "Files",
        // and makes the root itself fail the check.
        if (!full.StartsWith(root + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase))
            return ""; // "..\" tricks must never reach another folder

        // The office keeps the master copy; this machine´s folder is a cache.
        if (OfficeClient.Remote && !File.Exists(full))
        {
            // A failed fetch still returns the path, which may not exist, so callers must check
            // File.Exists.
            try
            {
                var bytes = OfficeClient.Current.GetFile(relative);
                if (bytes != null) { Directory.CreateDirectory(Path.GetDirectoryName(full)!); File.WriteAllBytes(full, bytes); }
            }
            catch (Exception ex) when (ex is OfficeException or IOException or UnauthorizedAccessException) { }
        }
        return full;
    }

    /// <summary>This machine´s copy only — for fallbacks that must not go anywhere.</summary>
    static string LocalPath(string relative)
    {
        // Unlike FullPath, this never fetches from the office, so name probing and deletes stay on
        // this machine.
        var root = Path.GetFullPath(AppPaths.FilesFolder);
        var full = Path.GetFullPath(Path.Combine(root, relative));
        return full.StartsWith(root + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase) ? full : "";
    }

    /// <summary>Copies a file in and returns its relative path.</summary>
    public static string Import(string source, string subfolder, string stem, string[] allowed, long maxBytes = MaxBytes)
    {
        var info = new FileInfo(source);
        if (!info.Exists) throw new FileNotFoundException(L.T("The file was not found."), source);
        var ext = info.Extension.ToLowerInvariant();
        if (!allowed.Contains(ext))
            throw new InvalidDataException(L.T("This kind of file cannot be added (") + ext + L.T("). Use: ") + string.Join(", ", allowed));
        // Integer division, so the 15 MB default reads "15".
        if (info.Length > maxBytes)
            throw new InvalidDataException(L.F("The file is larger than {0} MB.", maxBytes / 1048576));

        // Anything but letters, digits, '-' and '_' becomes '-', so a stem cannot add separators
        // or "..": "Tour/2024 A" gives "Tour-2024-A".
        var safeStem = new string(stem.Select(c => char.IsLetterOrDigit(c) || c == '-' || c == '_' ? c : '-').ToArray());
        var stamped = $"{safeStem}-{DateTime.Now:yyyyMMddHHmmss}";
        var relative = Path.Combine(subfolder, stamped + ext);
        var full = LocalPath(relative);
        // Two imports within the same second would share a name; later ones get "-2", "-3" and so
        // on.
        var suffix = 2;
        while (File.Exists(full))
        {
            relative = Path.Combine(subfolder, $"{stamped}-{suffix}{ext}");
            full = LocalPath(relative);
            suffix++;
        }
        Directory.CreateDirectory(Path.GetDirectoryName(full)!);
        File.Copy(info.FullName, full, overwrite: true);
        // The upload runs after the local copy, so if it throws, the local file stays and the
        // exception reaches the caller.
        if (OfficeClient.Remote) OfficeClient.Current.PutFile(relative, File.ReadAllBytes(full));
        return relative;
    }

    public static void Remove(string relative)
    {
        // A failed office removal is ignored, and the local copy is still deleted.
        if (OfficeClient.Remote && relative.Length > 0)
            try { OfficeClient.Current.RemoveFile(relative); } catch (OfficeException) { }
        var full = LocalPath(relative);
        try { if (full.Length > 0 && File.Exists(full)) File.Delete(full); }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { }
    }

    /// <summary>The logo as a data URI, ready for an <c>img</c> in printed HTML.</summary>
    public static string LogoDataUri()
    {
        var full = FullPath(Fmt.Settings.LogoFile);
        try
        {
            if (full.Length == 0 || !File.Exists(full)) return "";
            var bytes = File.ReadAllBytes(full);
            // Base64 grows data by about a third, so the 4 MB cap keeps the string near 5.3 MB.
            if (bytes.Length == 0 || bytes.Length > 4 * 1024 * 1024) return "";
            // The type comes from the PNG and JPEG signatures, not the extension; anything else
            // gives no logo.
            var mime = bytes.Length > 3 && bytes[0] == 0x89 && bytes[1] == 0x50 ? "image/png"
                     : bytes.Length > 2 && bytes[0] == 0xFF && bytes[1] == 0xD8 ? "image/jpeg" : "";
            return mime.Length == 0 ? "" : $"data:{mime};base64,{Convert.ToBase64String(bytes)}";
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { return ""; }
    }
}
