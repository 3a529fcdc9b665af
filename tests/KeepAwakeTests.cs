/*
 * Checks that on Linux KeepAwake runs systemd-inhibit in block mode for a given process id while a
 * hold lasts, and stops it once the hold is disposed. A shell script placed first on PATH takes
 * the tool's name.
 */
using Xunit;

namespace RalroRa.QuataVia.Tests;

public class KeepAwakeTests
{
    [Fact]
    public async Task ATaskHoldsTheSystemsInhibitorForThisProcessUntilItEnds()
    {
        // On other systems the test returns at once and passes.
        if (!OperatingSystem.IsLinux()) return;
        var bin = Directory.CreateTempSubdirectory("qv-bin-").FullName;
        var args = Path.Combine(bin, "args");
        var fake = Path.Combine(bin, "systemd-inhibit");
        // The script writes its own process id and arguments, then uses exec so that the same id
        // becomes the sleeping process.
        File.WriteAllText(fake, $"#!/bin/sh\necho $$ \"$@\" > {args}\nexec sleep 30\n");
        File.SetUnixFileMode(fake, UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute);
        var path = Environment.GetEnvironmentVariable("PATH");
        Environment.SetEnvironmentVariable("PATH", bin + Path.PathSeparator + path);
        var awake = KeepAwake.ForThisSystem(4242);
        // PATH is restored before Hold, so the hold has to use the tool that was found during
        // ForThisSystem.
        Environment.SetEnvironmentVariable("PATH", path);

        var hold = awake.Hold();
        // Waits at most 50 × 100 ms, five seconds, for the script to write its line.
        for (var i = 0; i < 50 && (!File.Exists(args) || new FileInfo(args).Length == 0); i++) await Task.Delay(100);
        var line = File.ReadAllText(args);
        Assert.Contains("--mode=block", line);
        Assert.Contains("--pid=4242", line);
        hold.Dispose();
        await Task.Delay(200);
        // The first word is the script's process id, which exec kept. A missing /proc entry means
        // the process has ended.
        Assert.False(Directory.Exists("/proc/" + line.Split(' ')[0]));
        Directory.Delete(bin, true);
    }
}
