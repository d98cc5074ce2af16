/*
 * Works out the folders where the app keeps its data. A thread-static server folder, set through a
 * disposable scope, sends DataFolder and the folders built from it to that folder for the current
 * thread only. Otherwise the per-user local folder is used, or a test override if one is set.
 */
using System.IO;

namespace ZalveRo.Services;

/// <summary>
/// Where the data lives: DataFolder follows the server folder on a server thread; the local
/// folder always lives on this PC.
/// </summary>
public static class AppPaths
{
    public static string DataFolder
        => _serverFolder ?? LocalFolder;

    public static string LocalFolder => _override
        ?? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Lordanex-IT", "Travel");

    [ThreadStatic]
    private static string? _serverFolder;

    public static bool OnServerThread => _serverFolder is not null;

    public static string? ServerFolder => _serverFolder;

    public static IDisposable ServerScope(string folder)
    {
        // Keeps the previous value so that disposing a nested scope restores the outer folder
        // instead of clearing it.
        string? before = _serverFolder;
        _serverFolder = folder;
        return new Undo(() => _serverFolder = before);
    }

    private sealed class Undo : IDisposable
    {
        private Action? _undo;
        public Undo(Action undo) => _undo = undo;
        /// <summary>
        /// Clearing the action makes a second Dispose do nothing.
        /// </summary>
        public void Dispose() { _undo?.Invoke(); _undo = null; }
    }

    public static string RecordsFolder => Path.Combine(DataFolder, "data");

    public static string FilesFolder => Path.Combine(DataFolder, "files");

    public static string DefaultBackupFolder => Path.Combine(DataFolder, "Backups");

    private static string? _override;

    /// <summary>For tests.</summary>
    public static void UseFolder(string folder) => _override = folder;
}
