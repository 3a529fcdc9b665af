/*
 * Runs git as a child process and uses it to read repository facts and to make commits for the
 * model. ProcessGit passes each argument to git as-is, merges stdout and stderr into one text and
 * stops git past a five-minute ceiling; GitFacts reads the changed paths, the tracked upstream and
 * HEAD through IGit. GitCommitTool checks a git_commit call in a fixed order (Open, message,
 * files, project boundary, required file set, git's changed set, baseline), asks the developer
 * outside auto mode, then stages and commits only the listed files and records the head hash. The
 * baseline from TakeBaselineAsync has to be taken before the task's edits, since leftover files
 * are judged against it.
 */
using System.ComponentModel;
using System.Diagnostics;
using System.Text;
using System.Text.Json;

namespace RalroRa.QuataVia;

/// <summary>
/// The result of one git invocation: the exit code and what it printed — standard output alone when it
/// succeeded, so a warning on stderr is never read as data, and both streams when it failed.
/// </summary>
internal sealed record GitRun(int ExitCode, string Output)
{
    /// <summary>
    /// Only exit code 0 counts as success; -1 below stands for a git that could not be started or
    /// was stopped.
    /// </summary>
    public bool Ok => ExitCode == 0;
}

/// <summary>Runs git as a child process, without a shell: the arguments are passed as-is.</summary>
internal sealed class ProcessGit : IGit
{
    // A hung or broken git must not be able to freeze the program: it is killed past this ceiling.
    private static readonly TimeSpan Ceiling = TimeSpan.FromMinutes(5);
    /// <summary>
    /// Working directory of every run, so rev-parse --show-prefix and relative paths are read from
    /// this folder.
    /// </summary>
    private readonly string _projectRoot;

    public ProcessGit(string projectRoot)
    {
        _projectRoot = projectRoot;
    }

    public async Task<GitRun> RunAsync(IReadOnlyList<string> args, CancellationToken ct)
    {
        // With UseShellExecute off and ArgumentList filled element by element, a path with spaces
        // or shell characters reaches git as a single argument.
        var info = new ProcessStartInfo
        {
            FileName = "git",
            WorkingDirectory = _projectRoot,
            RedirectStandardInput = true,
            RedirectStandardOutput = true,
            RedirectStandardError = true,
            StandardOutputEncoding = Encoding.UTF8,
            StandardErrorEncoding = Encoding.UTF8,
            UseShellExecute = false,
        };
        foreach (var arg in args)
        {
            info.ArgumentList.Add(arg);
        }
        // git never waits for a terminal: a prompt for a password would wait for the end of the
        // ceiling instead of failing at once.
        info.Environment["GIT_TERMINAL_PROMPT"] = "0";
        // The editor "sees" an empty file and closes it: the message is given with -m.
        info.Environment["GIT_EDITOR"] = "true";

        using var process = new Process { StartInfo = info };
        // Stdout and stderr lines go into this one builder in arrival order, and stdout lines into
        // data as well; the handlers run on other threads, so every access takes gate.
        var output = new StringBuilder();
        var data = new StringBuilder();
        var gate = new object();
        process.OutputDataReceived += (_, e) => Append(e.Data, data);
        process.ErrorDataReceived += (_, e) => Append(e.Data, null);
        try
        {
            process.Start();
        }
        catch (Exception ex) when (ex is Win32Exception or InvalidOperationException)
        {
            // Process.Start throws Win32Exception when git cannot be found; callers get a failed
            // run, which GitFacts turns into null.
            return new GitRun(-1, "git could not be started: " + ex.Message);
        }
        // Closing stdin at once gives any git read from input an immediate end instead of a wait.
        process.StandardInput.Close();
        // Both streams are drained asynchronously so a full pipe cannot block git before it exits.
        process.BeginOutputReadLine();
        process.BeginErrorReadLine();
        // Cancels on either the caller's token or the ceiling, whichever comes first.
        using var deadline = CancellationTokenSource.CreateLinkedTokenSource(ct);
        deadline.CancelAfter(Ceiling);
        try
        {
            await process.WaitForExitAsync(deadline.Token);
        }
        catch (OperationCanceledException)
        {
            try
            {
                // Kills the processes git started as well; InvalidOperationException means the
                // process had already exited.
                process.Kill(entireProcessTree: true);
            }
            catch (InvalidOperationException)
            {
            }
            // A cancelled caller gets OperationCanceledException; only the ceiling ends in a -1
            // result.
            ct.ThrowIfCancellationRequested();
            return new GitRun(-1, "git did not finish in time and was stopped.");
        }
        // Without an argument this waits for the two streams to end: it includes the lines that arrived
        // between the exit and the end of this method.
        process.WaitForExit();
        lock (gate)
        {
            // Read under the same lock as Append so every appended line is seen.
            return new GitRun(process.ExitCode, (process.ExitCode == 0 ? data : output).ToString());
        }

        // A null line marks the end of a stream and is skipped; each line gets '\n', so non-empty
        // output always ends with one.
        void Append(string? line, StringBuilder? also)
        {
            if (line is null)
            {
                return;
            }
            lock (gate)
            {
                output.Append(line).Append('\n');
                also?.Append(line).Append('\n');
            }
        }
    }
}

/// <summary>Facts the program reads from git: it never changes the repository.</summary>
internal static class GitFacts
{
    /// <summary>
    /// The files that git reports with changes, relative to the project folder, without a trailing
    /// slash; null when the folder is not a git repository (or git is not available).
    /// </summary>
    public static async Task<HashSet<string>?> ChangedAsync(IGit git, CancellationToken ct)
    {
        // Where the folder the program works in sits, inside its repository. In the usual single-repository
        // layout it is the empty string; when the project folder is a subfolder of the repository, only the
        // changes made inside it are this project's.
        var prefix = await git.RunAsync(["rev-parse", "--show-prefix"], ct);
        // rev-parse fails outside a repository or when git is missing, and null then means "no
        // repository" to callers.
        if (!prefix.Ok)
        {
            return null;
        }
        // -z separates entries with NUL and leaves paths unquoted; --untracked-files=all lists
        // each untracked file instead of only its folder.
        var result = await git.RunAsync(
        [
            "status", "--porcelain=v1", "-z", "--untracked-files=all",
        ], ct);
        if (!result.Ok)
        {
            return null;
        }
        // Porcelain paths are relative to the repository root. Example: prefix "app/" turns
        // "app/src/a.cs" into "src/a.cs" and drops "docs/x.md"; an empty prefix keeps every path.
        var under = prefix.Output.Trim();
        return ParsePorcelain(result.Output)
            .Where(path => path.StartsWith(under, StringComparison.Ordinal))
            .Select(path => path[under.Length..])
            .ToHashSet(StringComparer.Ordinal);
    }

    /// <summary>
    /// The paths in NUL-separated porcelain v1 output. A rename or copy entry is followed by its source
    /// path, which counts as changed too.
    /// </summary>
    internal static HashSet<string> ParsePorcelain(string output)
    {
        var paths = new HashSet<string>(StringComparer.Ordinal);
        // ProcessGit's output ends with the '\n' it appended; after trimming it, the piece after
        // the last NUL is empty and the length check skips it.
        var entries = output.TrimEnd('\n').Split('\0');
        for (var i = 0; i < entries.Length; i++)
        {
            var entry = entries[i];
            // An entry is two status characters, a space and the path, so anything under four
            // characters has no path.
            if (entry.Length < 4)
            {
                continue;
            }
            var status = entry[..2];
            paths.Add(entry[3..]);
            // Example: "R  new.txt\0old.txt\0" adds "new.txt", then "old.txt"; i++ keeps the
            // source path from being parsed as an entry of its own.
            if (status.Contains('R') || status.Contains('C'))
            {
                if (i + 1 < entries.Length && entries[i + 1].Length > 0)
                {
                    paths.Add(entries[i + 1]);
                }
                i++;
            }
        }
        return paths;
    }

    /// <summary>
    /// The remote the current branch tracks and the name of the branch it merges from (the part after
    /// refs/heads/). Null outside a repository, when HEAD is detached, when no upstream is set, or when
    /// the upstream is a local one — there is nothing to compare against then.
    /// </summary>
    public static async Task<(string Remote, string Branch)?> UpstreamAsync(IGit git, CancellationToken ct)
    {
        var branch = await git.RunAsync(["rev-parse", "--abbrev-ref", "HEAD"], ct);
        var name = branch.Output.Trim();
        // --abbrev-ref prints "HEAD" when HEAD is detached.
        if (!branch.Ok || name.Length == 0 || name == "HEAD")
        {
            return null;
        }
        var remote = await git.RunAsync(["config", "--get", "branch." + name + ".remote"], ct);
        // config --get exits non-zero when the key is not set, which the check below catches.
        var merge = await git.RunAsync(["config", "--get", "branch." + name + ".merge"], ct);
        var remoteName = remote.Output.Trim();
        var mergeRef = merge.Output.Trim();
        // A remote of "." means the upstream is a local branch. Example: merge "refs/heads/main"
        // gives Branch "main".
        if (!remote.Ok || !merge.Ok || remoteName.Length == 0 || remoteName == "." ||
            !mergeRef.StartsWith("refs/heads/", StringComparison.Ordinal))
        {
            return null;
        }
        return (remoteName, mergeRef["refs/heads/".Length..]);
    }

    /// <summary>A short hex hash of HEAD; null when there is no head (no commits yet) or no git repository.</summary>
    public static async Task<string?> HeadAsync(IGit git, CancellationToken ct)
    {
        var result = await git.RunAsync(["rev-parse", "--short=9", "HEAD"], ct);
        var hash = result.Output.Trim();
        // Only a non-empty, all-hex output from a successful run is returned, so git's error text
        // never stands in for a hash.
        return result.Ok && hash.Length > 0 && hash.All(char.IsAsciiHexDigit) ? hash : null;
    }
}

/// <summary>
/// The tool with which the model commits: the program runs git itself, without a shell, so a listed
/// file path is never interpreted. It stages exactly the listed files and commits them with the
/// message. It never pushes. It works only while the program's own commit path has opened it
/// (<see cref="Open"/>).
/// </summary>
internal sealed class GitCommitTool
{
    private readonly ProjectBoundary _boundary;
    private readonly IGit _git;
    private readonly ITerminal _terminal;
    private readonly Ui _ui;
    private readonly EditMode _mode;
    /// <summary>
    /// Paths git reported as changed at the baseline; null until TakeBaselineAsync or
    /// ForgetBaseline runs, and a null set refuses nothing.
    /// </summary>
    private HashSet<string>? _before;

    public GitCommitTool(ProjectBoundary boundary, IGit git, ITerminal terminal, Ui ui, EditMode mode)
    {
        _boundary = boundary;
        _git = git;
        _terminal = terminal;
        _ui = ui;
        _mode = mode;
    }

    /// <summary>
    /// The 9-character hash of the last commit this tool took, read back from git; null until this tool
    /// commits, empty when the head could not be read back.
    /// </summary>
    public string? LastHash { get; private set; }

    /// <summary>
    /// When set, every commit message must mention this Jira issue identifier.
    /// </summary>
    public string? RequiredMention { get; set; }

    /// <summary>
    /// Set while the commit path the program itself runs is active; outside it every call is refused.
    /// </summary>
    public bool Open { get; set; }

    /// <summary>
    /// The exact set of files one commit must take, each relative to the project folder; null while
    /// there is none. A differing set is refused, naming what is missing and what is extra.
    /// </summary>
    public IReadOnlyList<string>? RequiredFiles { get; set; }

    /// <summary>The most files one commit may list.</summary>
    internal const int MaxFiles = 200;

    public async Task TakeBaselineAsync(CancellationToken ct)
    {
        // Files in this set are refused later as leftovers, so it has to be read before the task
        // edits anything.
        // Outside a repository the baseline is empty.
        _before = await GitFacts.ChangedAsync(_git, ct) ?? new HashSet<string>();
        // Cleared so that a non-null LastHash afterwards means this tool committed since the
        // baseline.
        LastHash = null;
    }

    /// <summary>Forgets the files that had changes at the baseline: none of them is refused as a leftover any more.</summary>
    public void ForgetBaseline()
    {
        // An empty set rather than null: both let the leftover check pass every file.
        _before = new HashSet<string>();
    }

    public const string Name = "git_commit";

    public const string PromptLine =
        "git_commit commits listed project files with your message; the program runs git without a shell. "
        + "It works only inside the commit path the program runs: when the developer wants a commit, tell them to type /commit (the documentation goes into the same commit). Do not suggest `git commit` as a command. "
        + "It never pushes: sending commits to a remote is only ever done by the developer.";

    /// <summary>
    /// The description gives the model the refusal rules RunAsync enforces; the schema requires
    /// both message and files.
    /// </summary>
    public static readonly WireTool Definition = new(
        Name,
        "Commit files of the project to git. The program runs git itself, without a shell: it stages exactly the listed files and commits them with your message. Only files inside the project that have changes made during this task can be committed: quatavia.md, .quatavia/ and files that had uncommitted changes before the task are refused. It works only inside the commit path the program runs (/commit, /team), which names the files: all of them go into one commit. Outside auto mode the developer is asked first. This tool never pushes.",
        Schema("""{"type":"object","properties":{"message":{"type":"string","description":"The commit message, following the project's commit rules."},"files":{"type":"array","items":{"type":"string"},"description":"Paths relative to the project folder: exactly the files this commit takes."}},"required":["message","files"]}"""));

    /// <summary>
    /// Checks run from the cheap input checks to those needing git; every refusal and a decline
    /// return before anything is staged.
    /// </summary>
    public async Task<ToolResult> RunAsync(JsonElement input, CancellationToken ct)
    {
        // Only the program's own commit path opens this tool. Outside it, anything the model sends
        // through this tool is refused outright.
        if (!Open)
        {
            return Refuse("Commits go only through /commit, which the developer types: the program writes the documentation into the same commit. Nothing was committed; tell the developer to type /commit.");
        }
        // The trimmed message is the one committed; a missing, non-string or whitespace-only
        // message is refused.
        var message = StringOf(input, "message")?.Trim();
        if (string.IsNullOrEmpty(message))
        {
            return Refuse("The 'message' argument is required.");
        }
        var mention = RequiredMention;
        // Ordinal matching is case-sensitive, so a mention written in different case is refused.
        if (mention is not null && !message.Contains(mention, StringComparison.Ordinal))
        {
            return Refuse("The commit message must mention the Jira issue " + mention + " named in the task.");
        }

        var files = FilesOf(input);
        // FilesOf drops non-string and blank entries, so a list of only those counts as empty.
        if (files.Count == 0)
        {
            return Refuse("The 'files' argument must list at least one file.");
        }
        // Counted before duplicates are removed, so 201 copies of one path are refused.
        if (files.Count > MaxFiles)
        {
            return Refuse($"At most {MaxFiles} files per commit.");
        }

        // Every listed file must resolve inside the project folder, must not be one that only the
        // developer edits (quatavia.md, .quatavia/) and must not lie inside .git.
        var resolved = new List<string>();
        foreach (var raw in files)
        {
            if (!_boundary.TryResolve(raw, out var full, out var refusal))
            {
                return Refuse(refusal);
            }
            // Backslashes become forward slashes so the path compares equal, by exact string, to
            // git's paths and to RequiredFiles.
            var relative = _boundary.Relative(full).Replace('\\', '/');
            if (_boundary.IsDeveloperOnly(full))
            {
                return Refuse($"'{relative}' is edited only by the developer (quatavia.md, .quatavia/): it is not committed by this tool.");
            }
            // Catches the top-level .git, anything under it and anything under a nested .git
            // folder, such as "lib/.git/config".
            if (relative == ".git" || relative.StartsWith(".git/", StringComparison.Ordinal) ||
                relative.Contains("/.git/", StringComparison.Ordinal))
            {
                return Refuse($"'{relative}' is inside .git.");
            }
            // Repeated paths that resolve to the same file are committed once.
            if (!resolved.Contains(relative))
            {
                // The list keeps first-seen order, which the confirmation, staging and commit use.
                resolved.Add(relative);
            }
        }

        // The exact file set, when the program named one: all of it in one commit.
        if (RequiredFiles is { } required)
        {
            // Compared after duplicates are removed, by exact string. Example: required a, b
            // and listed a, c give "Missing: b" and "Not of this commit: c".
            var missing = required.Where(f => !resolved.Contains(f)).ToList();
            var extra = resolved.Where(f => !required.Contains(f)).ToList();
            if (missing.Count > 0 || extra.Count > 0)
            {
                return Refuse("This commit must take exactly these files in ONE commit — the code and its documentation together, not in parts: " + string.Join(", ", required) + (missing.Count > 0 ? ". Missing: " + string.Join(", ", missing) : string.Empty) + (extra.Count > 0 ? ". Not of this commit: " + string.Join(", ", extra) : string.Empty) + ". Nothing was committed.");
            }
        }

        // The files the commit is made of, according to git: a listed file with no changes has nothing to commit.
        var changed = await GitFacts.ChangedAsync(_git, ct);
        // Read at call time, so it reflects the folder as it is now rather than at the baseline.
        if (changed is null)
        {
            return Refuse("The project folder is not a git repository (or git could not be run): nothing was committed.");
        }
        // Only the first unchanged file in listed order is named.
        var unchanged = resolved.FirstOrDefault(f => !changed.Contains(f));
        if (unchanged is not null)
        {
            return Refuse($"'{unchanged}' has no changes to commit.");
        }
        // Files that already had changes at the baseline may not be committed: they are the
        // developer's own work, and putting them into this commit would claim them for the task.
        var leftover = resolved.FirstOrDefault(f => _before?.Contains(f) == true);
        // With _before null the comparison is never true, so no file is refused as a leftover.
        if (leftover is not null)
        {
            return Refuse($"'{leftover}' already had uncommitted changes before this task started: they are not this task's work, so it is not committed. The developer commits it.");
        }

        // Auto mode commits without asking; asked also marks the report as not made in auto mode.
        var asked = !_mode.IsAuto;
        if (asked)
        {
            _terminal.Write(_ui.ConfirmCommit(message, resolved));
            // Any answer Ui.IsYes does not accept declines, and nothing is staged.
            if (!Ui.IsYes(_terminal.ReadLine()))
            {
                return new ToolResult("The developer declined the commit. Nothing was committed.", true,
                    new StepReport([_ui.NotCommitted], null, true, true, null));
            }
        }

        // Only the listed files are staged: never ".", which would pick up the developer's own work
        // in the folder as well. Listed files that git does not report as changed were refused above.
        var staged = await _git.RunAsync(["add", "--", .. resolved], ct);
        // The "--" ends option parsing, so a file named like an option is taken as a path; a
        // failure here returns before the commit.
        if (!staged.Ok)
        {
            return Failed("git add", staged);
        }

        // Naming the paths after "--" makes git commit only those paths, so changes staged for
        // other files stay out of this commit.
        var commit = await _git.RunAsync(
        [
            "commit", "-m", message, "--", ..resolved,
        ], ct);
        if (!commit.Ok)
        {
            return Failed("git commit", commit);
        }
        // The short hash of the commit just taken; empty when it could not be read back.
        var headHash = await GitFacts.HeadAsync(_git, ct);
        // Empty rather than null marks a commit whose hash could not be read, unlike no commit at
        // all.
        LastHash = headHash ?? string.Empty;

        // Example text for the model: "Committed 2 file(s) as <hash>. Nothing was pushed.";
        // without a hash the " as" part is left out.
        return new ToolResult(
            $"Committed {resolved.Count} file(s){(headHash is null ? string.Empty : " as " + headHash)}. Nothing was pushed.",
            false, new StepReport([_ui.Committed(headHash, resolved.Count, autoMode: !asked)], null, false, false, null));
    }

    /// <summary>A refusal: the text goes to the model and, as a failed step, to the pane.</summary>
    private ToolResult Refuse(string text)
    {
        return new ToolResult(text, true, new StepReport([_ui.StepFailed(text)], null, true, false, null));
    }

    /// <summary>
    /// A failed git run: the pane gets the output folded (<see cref="StepReport.Fold"/>) with the exit
    /// code last and the full lines as detail; the model gets the command's own output whole.
    /// </summary>
    private ToolResult Failed(string what, GitRun run)
    {
        var lines = ProjectFileTools.LinesOf(run.Output);
        var text = $"{what} failed with exit code {run.ExitCode}: {run.Output.Trim()}";
        var folded = StepReport.Fold(lines, _ui);
        // When git printed nothing, the detail lines are null.
        return new ToolResult(text, true,
            new StepReport([.. folded, _ui.ExitCode(run.ExitCode)],
                lines.Count == 0 ? null : lines, true, false, null));
    }

    /// <summary>
    /// The target of one commit as shown in the pane: the first listed file, with the rest counted: "a +N".
    /// </summary>
    internal static string TargetOf(JsonElement input)
    {
        // Uses the raw list before resolution and deduplication. Example: "a.cs", "b.cs", "c.cs"
        // gives "a.cs +2".
        var names = FilesOf(input);
        return names.Count switch
        {
            0 => string.Empty,
            1 => names[0],
            _ => names[0] + " +" + (names.Count - 1),
        };
    }

    /// <summary>The 'files' array, non-empty strings only; empty list when there is no such array.</summary>
    private static List<string> FilesOf(JsonElement input)
    {
        // A non-object input, or a 'files' that is missing or not an array, gives the empty list,
        // which RunAsync refuses.
        if (input.ValueKind != JsonValueKind.Object ||
            !input.TryGetProperty("files", out var array) ||
            array.ValueKind != JsonValueKind.Array)
        {
            return new List<string>();
        }
        // GetString is non-null here because only string elements pass the first filter.
        return array.EnumerateArray()
            .Where(e => e.ValueKind == JsonValueKind.String)
            .Select(e => e.GetString()!)
            .Where(s => !string.IsNullOrWhiteSpace(s))
            .ToList();
    }

    private static string? StringOf(JsonElement input, string name)
    {
        // A number or other non-string value counts as absent, so RunAsync treats it as a missing
        // message.
        return input.ValueKind == JsonValueKind.Object &&
               input.TryGetProperty(name, out var property) &&
               property.ValueKind == JsonValueKind.String
            ? property.GetString() : null;
    }

    private static JsonElement Schema(string json)
    {
        using var document = JsonDocument.Parse(json);
        // Clone copies the element out of the document, so it stays usable after the using
        // disposes it.
        return document.RootElement.Clone();
    }
}
