/*
 * Judges one shell command line for auto mode by running it through a fixed order of checks and
 * stopping at the first that matches. The whole text is checked first, then the reach of its
 * paths, then the first word as a program, then its subcommand. ReasonToAsk does all the work, and
 * RunsByItself only tests its answer for null. The lists are static sets compared without case, so
 * the order of the checks decides which reason a command gets. Nothing is run here; the result is
 * only a verdict.
 */
using System.Collections.Generic;
using System.Linq;

namespace RalroRa.QuataVia;

/// <summary>
/// What <b>auto</b> agrees to run without asking. A command runs by itself
/// only when it has no shell signs, no path in it leaves the project and its
/// program is on none of the lists below; otherwise the reason to ask is
/// returned.
/// </summary>
static class AutoCommandRules
{
    /// <summary>
    /// True exactly when ReasonToAsk finds nothing to ask about; a caller that must tell the user
    /// why should call ReasonToAsk instead.
    /// </summary>
    public static bool RunsByItself(string command) => ReasonToAsk(command) is null;

    /// <summary>
    /// Null means the command may run without asking. Each return below is the first check that
    /// matched, so moving a check changes the reason: `sudo rm x` is Privilege, not Deletes,
    /// because Privileged is tested before Deleting.
    /// </summary>
    public static AutoAskReason? ReasonToAsk(string command)
    {
        // Trimming first means a trailing newline from pasted input does not match the newline
        // entries of ShellSigns; only a line break inside the command does.
        var line = command.Trim();

        // ;  &  |  <  >  `  $  (  )  are not arguments. {  } are not either,
        // and the backslash is the quote a shell reads last: `rm \-rf x` is
        // `rm` and `-rf`, not a word that happens to say one. ^ is cmd.exe's.
        if (line.Length == 0 || line.IndexOfAny(ShellSigns) >= 0)
            return AutoAskReason.ShellSigns;

        // A path that leaves the project is asked for before anything else.
        if (CommandReach.LeavesProject(line))
            return AutoAskReason.Outside;

        // Words are split on spaces and tabs only; line breaks were already refused above.
        var words = new List<string>(line.Split([' ', '\t'], System.StringSplitOptions.RemoveEmptyEntries));
        // Quotes are removed inside each word, the way a shell joins quoted pieces, so `r'm' -rf
        // x` becomes the word `rm` and is caught by Deleting instead of passing as an unknown
        // name.
        for (int j = 0; j < words.Count; j++)
            words[j] = words[j].Replace("\"", string.Empty, System.StringComparison.Ordinal).Replace("'", string.Empty, System.StringComparison.Ordinal);
        // A word made only of quotes, such as `''`, is empty now and dropped, so `'' rm x` still
        // has rm as its program.
        words.RemoveAll(x => x.Length == 0);

        // Reached when every word was only quotes, for example `'' ""`; there is no program to
        // judge, so it is treated like shell syntax.
        if (words.Count == 0)
            return AutoAskReason.ShellSigns;

        // Example: `'./tools/RM.exe' -rf build` gives the words `./tools/RM.exe`, `-rf` and
        // `build`, and ProgramName turns the first into `rm`.
        var program = ProgramName(words[0]);

        // NAME=value or a glob in the first place is never a command of the project.
        if (program.Contains('=', System.StringComparison.Ordinal) ||
            program.IndexOfAny(['*', '?', '[']) >= 0)
            return AutoAskReason.RunsAnother;

        if (Privileged.Contains(program))
            return AutoAskReason.Privilege;

        if (Deleting.Contains(program))
            return AutoAskReason.Deletes;

        if (Networking.Contains(program))
            return AutoAskReason.Network;

        if (SystemChanging.Contains(program))
            return AutoAskReason.System;

        if (RunningAnother.Contains(program))
            return AutoAskReason.RunsAnother;

        // The subcommand is the second word as typed, apart from removed quotes. An option before
        // it takes its place: in `git -C sub status` it is `-C`, which no git list names, so the
        // result is Unlisted.
        var second = words.Count > 1 ? words[1] : null;

        // git is already a two-part program: it is not `git` that is checked.
        if (program == "git")
        {
            // Bare `git` and the listed subcommands run by themselves unless a force flag appears
            // anywhere among the words: `git add -f x` gives Deletes, `git status` gives null.
            if (second is null || GitSafe.Contains(second))
                return words.Any(x => x is "--force" or "-f" or "--hard") ? AutoAskReason.Deletes : null;

            if (second.Equals("commit", System.StringComparison.OrdinalIgnoreCase))
                return AutoAskReason.Commit;

            // `git push` gives Network, and `git reset --hard` gives Deletes through GitDeleting
            // rather than the force check. A subcommand no list names, such as `git stash`, gives
            // Unlisted, so unknown git subcommands are asked for, unlike unknown programs.
            return GitNetwork.Contains(second) ? AutoAskReason.Network
                : GitDeleting.Contains(second) ? AutoAskReason.Deletes
                : AutoAskReason.Unlisted;
        }

        // npm test / npm run, dotnet test: a project's own command. Anything
        // else a package tool does may download, and is asked for.
        if (PackageSafe.TryGetValue(program, out var safe))
            return second is not null && safe.Contains(second) ? null : AutoAskReason.Network;

        // find -delete and -exec: the words with which find acts on what it finds.
        if (program == "find" && words.Skip(1).Any(FindActing.Contains))
            return AutoAskReason.Deletes;

        // What no list above names runs by itself.
        return null;
    }

    /// <summary>
    /// <c>/usr/local/bin/Git.exe</c> and <c>git</c> are the same program:
    /// the directory, the case and a Windows extension are dropped.
    /// </summary>
    static string ProgramName(string word)
    {
        // Backslashes become slashes so Windows and Unix directory separators are cut the same
        // way.
        var path = word.Replace('\\', '/');
        // Everything after the last slash is kept; with no slash LastIndexOf gives -1 and the
        // whole word is kept. Lowercasing here lets the ordinal EndsWith below match `.EXE` as
        // well.
        var name = path[(path.LastIndexOf('/') + 1)..].ToLowerInvariant();
        // At most one extension is stripped: `git.exe` becomes `git`, while `.exe` on its own
        // stays `.exe` because of the length test.
        foreach (var ext in new[] { ".exe", ".cmd", ".bat", ".com", ".ps1" })
            if (name.EndsWith(ext, System.StringComparison.Ordinal) && name.Length > ext.Length)
                return name[..^ext.Length];
        return name;
    }

    /// <summary>
    /// Searched over the whole trimmed text, quoted parts included, so even `echo "a;b"` is asked
    /// about.
    /// </summary>
    static readonly char[] ShellSigns = [';', '&', '|', '<', '>', '`', '$', '(', ')', '{', '}', '\\', '^', '\n', '\r'];

    /// <summary>
    /// Every list ignores case. Program names arrive lowercased, but subcommands and find options
    /// are compared as typed, so `git STATUS` still matches.
    /// </summary>
    static HashSet<string> Names(params string[] names) => new(names, System.StringComparer.OrdinalIgnoreCase);

    // Removing, truncating and overwriting: none of it can be taken back.
    static readonly HashSet<string> Deleting = Names(
        "rm", "rmdir", "del", "erase", "rd", "unlink", "shred", "srm", "trash",
        "truncate", "dd", "mkfs", "format", "wipe");

    // curl/wget/ssh: what gets downloaded or reached is not in the project.
    static readonly HashSet<string> Networking = Names(
        "curl", "wget", "ssh", "scp", "sftp", "rsync", "ftp", "tftp", "telnet", "nc", "ncat",
        "netcat", "socat", "ping", "nslookup", "dig", "host", "http", "https", "aria2c",
        // PowerShell's own fetchers and their aliases:
        "invoke-webrequest", "iwr", "irm", "invoke-restmethod",
        // a package runner runs a network package by name; the clouds'
        // command-line clients reach the clouds.
        "npx", "pnpx", "bunx", "gh", "az", "aws", "gcloud", "heroku", "vercel", "netlify", "fly", "flyctl");

    // Running as another user.
    static readonly HashSet<string> Privileged = Names("sudo", "su", "doas", "runas", "pkexec", "gsudo");

    // Packages, services, ownership, scheduling, processes and the machine
    // itself: none of them belongs to the checkout.
    static readonly HashSet<string> SystemChanging = Names(
        "brew", "apt", "apt-get", "aptitude", "dpkg", "yum", "dnf", "rpm", "zypper", "pacman",
        "apk", "port", "snap", "flatpak", "choco", "winget", "scoop",
        "systemctl", "service", "launchctl", "chown", "chgrp", "chattr", "chflags",
        "defaults", "reg", "regedit", "setx", "crontab", "at", "mount",
        "umount", "diskutil", "kill", "killall", "pkill", "taskkill",
        "shutdown", "reboot", "halt", "poweroff",
        // containers, clusters and the tools that set up hosts
        "docker", "docker-compose", "podman", "colima", "kubectl", "helm", "k3s",
        "terraform", "ansible", "vagrant",
        // a link is a second name for a path the command was never shown,
        // and the operating system's own hand-off
        "ln", "mklink", "open", "xdg-open", "start", "osascript",
        // accounts, trust, firewall and signing
        "useradd", "userdel", "usermod", "passwd", "visudo", "iptables",
        "ufw", "networksetup", "scutil", "csrutil", "spctl", "xattr", "codesign",
        "security", "keytool");

    // A shell runs whatever follows it, and so does each of the others:
    // `xargs rm -rf x` runs rm.
    static readonly HashSet<string> RunningAnother = Names(
        "sh", "bash", "zsh", "fish", "dash", "ksh", "csh", "tcsh",
        "pwsh", "powershell", "cmd", "eval", "exec", "source", ".",
        "xargs", "env", "nohup", "command", "builtin", "time",
        "timeout", "nice", "renice", "watch", "script", "setsid", "parallel",
        "batch", "wsl", "busybox");

    /// <summary>
    /// Subcommands that run by themselves when no force flag is present; `--version` and `version`
    /// are here because they stand in the subcommand's place.
    /// </summary>
    static readonly HashSet<string> GitSafe = Names("status", "diff", "log", "show", "add", "init", "blame", "grep", "ls-files", "rev-parse", "describe", "shortlog", "whatchanged", "--version", "version");

    // push/pull/fetch/clone: network.
    static readonly HashSet<string> GitNetwork = Names("push", "pull", "fetch", "clone", "remote", "submodule", "ls-remote", "send-email", "request-pull", "archive");

    // Subcommands that can throw away work in the tree or in the history.
    static readonly HashSet<string> GitDeleting = Names("clean", "reset", "rm", "restore", "checkout", "gc", "prune");

    // A package tool's own build, test and run; an install is a download.
    static readonly Dictionary<string, HashSet<string>> PackageSafe = new(System.StringComparer.OrdinalIgnoreCase)
    {
        ["npm"] = Names("test", "t", "run", "run-script", "start", "ls", "list", "-v", "--version", "version"),
        ["yarn"] = Names("test", "run", "start", "list", "-v", "--version"),
        ["pnpm"] = Names("test", "t", "run", "start", "ls", "list", "-v", "--version"),
        ["bun"] = Names("test", "run", "--version"),
        ["dotnet"] = Names("build", "test", "run", "new", "format", "--version", "--info", "--list-sdks", "--list-runtimes"),
        ["pip"] = Names("list", "show", "freeze", "--version", "check"),
        ["pip3"] = Names("list", "show", "freeze", "--version", "check"),
        ["cargo"] = Names("build", "test", "run", "check", "fmt", "clippy", "--version"),
        ["go"] = Names("build", "test", "run", "vet", "fmt", "version"),
        ["mvn"] = Names("compile", "test", "package", "verify", "--version", "-v"),
        ["gradle"] = Names("build", "test", "check", "--version"),
    };

    // find's own words for acting on what it finds; find otherwise writes nothing.
    static readonly HashSet<string> FindActing = Names(
        "-delete", "-exec", "-execdir", "-ok", "-okdir", "-fprint", "-fprintf", "-fls");
}
