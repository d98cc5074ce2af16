/*
 * Prints an HTML file to a PDF beside it by starting a browser in headless print mode with a
 * throwaway profile folder. It waits up to 90 seconds, then accepts the result only if a non-empty
 * PDF exists. Browser looks in fixed install folders on Windows, and elsewhere searches each PATH
 * directory for four program names. Each failure returns null with a message, and the profile
 * folder is removed in every case.
 */
using System.Diagnostics;

namespace ZalveRo.Services;

/// <summary>
/// Turns a saved document page into a PDF beside it, printed by a headless Chromium-based
/// browser: Microsoft Edge on Windows, Chromium or Chrome elsewhere. Runs off the UI thread.
/// </summary>
public static class TravelPdf
{
    /// <summary>The PDF's path, or null with the reason in <paramref name="error"/>.</summary>
    public static string? Make(string htmlPath, out string error)
    {
        var browser = Browser();
        if (browser is null)
        {
            error = L.T("No Microsoft Edge or Chromium was found on this PC to make the PDF.");
            return null;
        }
        // For example, "docs/ticket.html" becomes "docs/ticket.pdf". Any old copy is deleted first
        // so that it cannot pass the check after the browser exits.
        var pdf = Path.ChangeExtension(htmlPath, ".pdf");
        // A new profile folder for each run keeps concurrent runs apart, and the finally block
        // deletes it.
        var profile = Path.Combine(Path.GetTempPath(), "lordanex-it-travel-pdf-" + Guid.NewGuid().ToString("N")[..8]);
        try
        {
            if (File.Exists(pdf)) File.Delete(pdf);
            var start = new ProcessStartInfo(browser) { UseShellExecute = false, CreateNoWindow = true, RedirectStandardError = true, RedirectStandardOutput = true };
            foreach (var a in new[] { "--headless", "--disable-gpu", "--no-first-run", "--disable-background-networking", "--disable-component-update",
                         "--disable-sync", "--no-pdf-header-footer", "--user-data-dir=" + profile, "--print-to-pdf=" + pdf, new Uri(Path.GetFullPath(htmlPath)).AbsoluteUri })
                start.ArgumentList.Add(a);
            // Chromium refuses to run as root inside its sandbox.
            if (!OperatingSystem.IsWindows()) start.ArgumentList.Insert(0, "--no-sandbox");
            using var p = Process.Start(start)!;
            // Both pipes are drained asynchronously so that a full output buffer cannot stall the
            // browser during the wait. The error text is kept for the failure message.
            p.StandardOutput.ReadToEndAsync();
            var log = p.StandardError.ReadToEndAsync();
            if (!p.WaitForExit(90_000))
            {
                // Kill(true) also ends the browser's child processes.
                p.Kill(true);
                error = L.T("The browser did not finish the PDF in time.");
                return null;
            }
            // The exit code is not read. Success means the PDF exists and is not empty.
            if (File.Exists(pdf) && new FileInfo(pdf).Length > 0)
            {
                error = "";
                return pdf;
            }
            // Only the last line of the browser's error output is appended.
            error = L.T("The browser did not write the PDF.") + " " + log.Result.Trim().Split('\n').LastOrDefault();
            return null;
        }
        catch (Exception ex) when (ex is System.ComponentModel.Win32Exception or IOException or UnauthorizedAccessException or InvalidOperationException)
        {
            error = ex.Message;
            return null;
        }
        finally
        {
            try { if (Directory.Exists(profile)) Directory.Delete(profile, true); } catch (IOException) { } catch (UnauthorizedAccessException) { }
        }
    }

    private static string? Browser()
    {
        if (OperatingSystem.IsWindows())
            return new[] { Environment.SpecialFolder.ProgramFilesX86, Environment.SpecialFolder.ProgramFiles, Environment.SpecialFolder.LocalApplicationData }
                .Select(f => Path.Combine(Environment.GetFolderPath(f), "Microsoft", "Edge", "Application", "msedge.exe"))
                .FirstOrDefault(File.Exists);
        // The PATH is split on ':', which is the separator outside Windows. Names are tried in
        // order across every directory, so "chromium" anywhere on the PATH wins over
        // "google-chrome".
        return new[] { "chromium", "chromium-browser", "google-chrome", "microsoft-edge" }
            .SelectMany(n => (Environment.GetEnvironmentVariable("PATH") ?? "").Split(':').Select(d => Path.Combine(d, n)))
            .FirstOrDefault(File.Exists);
    }
}
