/*
 * Keeps the machine from sleeping while a task runs, through what the system offers. On Linux
 * with systemd-inhibit on the PATH, Hold starts an inhibitor around `tail --pid=PID -f /dev/null`,
 * so the lock also ends when the program dies; on macOS it starts `caffeinate -i -w PID`.
 * Disposing the handle kills that process. Where nothing is offered, or starting fails, the handle
 * does nothing.
 */
using System.ComponentModel;
using System.Diagnostics;

namespace RalroRa.QuataVia;

/// <summary>Holds off system sleep for as long as a handle from Hold is not disposed.</summary>
internal sealed class KeepAwake
{
    /// The command and its arguments, or null where the system offers nothing.
    readonly (string File, string[] Args)? command;

    KeepAwake((string File, string[] Args)? command) => this.command = command;

    /// <summary>Picks the system's way to stay awake on behalf of the process <paramref name="pid"/>.</summary>
    public static KeepAwake ForThisSystem(int pid)
    {
        var id = pid.ToString(System.Globalization.CultureInfo.InvariantCulture);
        if (OperatingSystem.IsLinux() && OnPath("systemd-inhibit") is { } inhibit)
            return new KeepAwake((inhibit, ["--what=sleep:idle", "--who=QuataVia", "--why=a task is running", "--mode=block",
                "tail", "--pid=" + id, "-f", "/dev/null"]));
        if (OperatingSystem.IsMacOS() && OnPath("caffeinate") is { } caffeinate)
            return new KeepAwake((caffeinate, ["-i", "-w", id]));
        return new KeepAwake(null);
    }

    /// <summary>Starts holding; dispose the result to let the machine sleep again.</summary>
    public IDisposable Hold()
    {
        if (command is not { } c) return Nothing.Instance;
        var info = new ProcessStartInfo(c.File)
        {
            UseShellExecute = false,
            RedirectStandardInput = true,
            RedirectStandardOutput = true,
            RedirectStandardError = true,
        };
        foreach (var arg in c.Args) info.ArgumentList.Add(arg);
        try
        {
            var process = Process.Start(info);
            if (process is null) return Nothing.Instance;
            // Drained so a complaint (no logind, say) neither blocks the helper nor reaches the terminal.
            process.BeginOutputReadLine();
            process.BeginErrorReadLine();
            return new Held(process);
        }
        catch (Exception ex) when (ex is Win32Exception or InvalidOperationException or IOException) { return Nothing.Instance; }
    }

    static string? OnPath(string name) =>
        (Environment.GetEnvironmentVariable("PATH") ?? string.Empty)
            .Split(Path.PathSeparator, StringSplitOptions.RemoveEmptyEntries)
            .Select(dir => Path.Combine(dir, name))
            .FirstOrDefault(File.Exists);

    sealed class Held(Process process) : IDisposable
    {
        int disposed;

        public void Dispose()
        {
            if (Interlocked.Exchange(ref disposed, 1) == 1) return;
            // The whole tree, so the inhibitor's tail child goes too.
            try { if (!process.HasExited) process.Kill(entireProcessTree: true); }
            catch (Exception ex) when (ex is Win32Exception or InvalidOperationException or NotSupportedException) { }
            process.Dispose();
        }
    }

    sealed class Nothing : IDisposable
    {
        public static readonly Nothing Instance = new();
        public void Dispose() { }
    }
}
