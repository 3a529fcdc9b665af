/*
 * Opens an address in the person's browser without waiting for it. The BROWSER environment
 * variable wins: its command gets the address as its one argument, or, when it holds %s, the
 * address (single-quoted) takes that place and /bin/sh runs the line. Otherwise the platform's
 * opener is used: xdg-open on Linux, open on macOS, the shell's default handler on Windows. A
 * launch that fails is ignored, because the caller prints the address too.
 */
using System.ComponentModel;
using System.Diagnostics;

namespace RalroRa.QuataVia;

/// <summary>Opens addresses through $BROWSER or the system's own opener.</summary>
internal sealed class SystemBrowserLauncher : IBrowserLauncher
{
    public void Open(string url)
    {
        try
        {
            var info = StartInfo(url, Environment.GetEnvironmentVariable("BROWSER"));
            if (info is null) return;
            // Not waited for and not disposed: the browser lives on its own.
            var process = Process.Start(info);
            if (process is not null && info.RedirectStandardOutput)
            {
                // The system openers' chatter is drained so it neither blocks them nor lands in the terminal.
                process.BeginOutputReadLine();
                process.BeginErrorReadLine();
            }
        }
        catch (Exception ex) when (ex is Win32Exception or InvalidOperationException or PlatformNotSupportedException or IOException) { }
    }

    /// What to start for this address, or null where no opener is known.
    static ProcessStartInfo? StartInfo(string url, string? browser)
    {
        if (!string.IsNullOrWhiteSpace(browser))
        {
            if (!browser.Contains("%s", StringComparison.Ordinal))
                return new ProcessStartInfo(browser.Trim()) { ArgumentList = { url }, UseShellExecute = false };
            var quoted = "'" + url.Replace("'", "'\\''", StringComparison.Ordinal) + "'";
            return new ProcessStartInfo("/bin/sh") { ArgumentList = { "-c", browser.Replace("%s", quoted, StringComparison.Ordinal) }, UseShellExecute = false };
        }
        if (OperatingSystem.IsWindows()) return new ProcessStartInfo(url) { UseShellExecute = true };
        var opener = OperatingSystem.IsMacOS() ? "open" : OperatingSystem.IsLinux() || OperatingSystem.IsFreeBSD() ? "xdg-open" : null;
        return opener is null ? null : new ProcessStartInfo(opener)
        {
            ArgumentList = { url },
            UseShellExecute = false,
            RedirectStandardOutput = true,
            RedirectStandardError = true,
        };
    }
}
