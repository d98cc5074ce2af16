using System.Diagnostics;
using System.IO;
using System.Windows;
using System.Windows.Input;
using ZalveRo.Services;
namespace ZalveRo.Ui;
/// <summary>Small window helpers the page-based windows share: the logo, and opening a saved file or folder.</summary>
public static class Shell
{
    /// <summary>The built-in app icon as a data URI, once it has been read.</summary>
    private static string? _icon;

    /// <summary>The logo as a data URI: the agency's own if one is set, otherwise the built-in
    /// app icon (empty if that cannot be read).</summary>
    public static string Logo()
    {
        // The agency logo is looked up on every call, so a newly set logo shows at once. Only the
        // built-in icon is cached.
        string own = AppFiles.LogoDataUri();
        if (own.Length > 0)
            return own;
        // An empty result is cached too, so a failed read is not retried.
        if (_icon != null)
            return _icon;
        try
        {
            // A missing resource gives null here, which leaves the stream empty and the icon "".
            System.Windows.Resources.StreamResourceInfo? stream = Application.GetResourceStream(
                new Uri("pack://application:,,,/Assets/app-icon.png"));
            using MemoryStream data = new();
            stream?.Stream.CopyTo(data);
            _icon = data.Length > 0 ? "data:image/png;base64," + Convert.ToBase64String(data.ToArray()) : "";
        }
        catch (Exception e) when (e is IOException or InvalidOperationException or UriFormatException)
        {
            _icon = "";
        }
        return _icon;
    }
    /// <summary>Opens a file (or URL) with its associated program.</summary>
    public static void Open(Window owner, string path)
    {
        // UseShellExecute is needed so a document or URL opens in its associated program instead
        // of being started as an executable.
        try { Process.Start(new ProcessStartInfo(path) { UseShellExecute = true }); }
        catch (Exception e) when (e is System.ComponentModel.Win32Exception or InvalidOperationException or IOException)
        { Ops.Show(owner, L.T("Could not open the file:") + " " + e.Message, "Open", MessageBoxButton.OK, MessageBoxImage.Information); }
    }
    /// <summary>Opens the containing folder with the file selected.</summary>
    public static void ShowInFolder(string path)
    {
        // The quotes keep a path containing spaces in one argument. Failures are ignored silently.
        try { Process.Start(new ProcessStartInfo("explorer.exe", "/select,\"" + path + "\"") { UseShellExecute = true }); }
        catch (Exception e) when (e is System.ComponentModel.Win32Exception or InvalidOperationException or IOException) { }
    }
    /// <summary>Opens a plain folder.</summary>
    public static void OpenFolder(string folder)
    {
        try
        {
            // The folder is created first so Explorer opens it even if it does not exist yet. This
            // does nothing if it already exists.
            Directory.CreateDirectory(folder);
            Process.Start(new ProcessStartInfo("explorer.exe", "\"" + folder + "\"") { UseShellExecute = true });
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException or System.ComponentModel.Win32Exception) { }
    }
    /// <summary>Puts a busy cursor over the whole app, or clears it.</summary>
    public static void Busy(bool on) => Mouse.OverrideCursor = on ? Cursors.Wait : null;
}
