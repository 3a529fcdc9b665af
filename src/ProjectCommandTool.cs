/*
 * ProjectCommandTool decides whether a command must be asked about, runs it in a shell with closed
 * input, a time limit and capped output, and compares developer-only files before and after the run.
 */
using System.ComponentModel;
using System.Diagnostics;
using System.Text;
using System.Text.Json;

namespace RalroRa.QuataVia;

/// <summary>
/// Runs a shell command in the project folder for the AI, asking the developer first unless
/// the command is allowed without asking.
/// </summary>
internal sealed class ProjectCommandTool
{
    private ProjectBoundary _boundary;
    private ITerminal _terminal;
    private Ui _ui;
    /// <summary>
    /// Consulted only for commands that stay inside the project and are not git commits.
    /// </summary>
    private Func<string, bool> _allowedWithoutAsking;
    /// <summary>
    /// Called only after a command has changed developer-only files; its result feeds the summary
    /// and the allowed-commands line.
    /// </summary>
    private Func<ProjectContext> _reloadProject;
    /// <summary>
    /// Null means no editing mode, so auto-mode rules never apply. It is read once per call into a
    /// local.
    /// </summary>
    private EditMode? _mode;

    public ProjectCommandTool(ProjectBoundary boundary, ITerminal terminal, Ui ui, Func<string, bool> allowedWithoutAsking,
        Func<ProjectContext> reloadProject, EditMode? mode = null)
    {
        _boundary = boundary;
        _terminal = terminal;
        _ui = ui;
        _allowedWithoutAsking = allowedWithoutAsking;
        _reloadProject = reloadProject;
        _mode = mode;
    }

    public const string RunCommand = "run_command";

    /// <summary>
    /// Counts kept characters, including the newline added after each line.
    /// </summary>
    internal const int MaxOutputChars = 30_000;
    internal const int DefaultTimeoutSeconds = 120;
    /// <summary>
    /// TimeoutOf clamps any requested limit to this value.
    /// </summary>
    internal const int MaxTimeoutSeconds = 600;

    public string Root => _boundary.Root;

    /// <returns>The command line in the 'command' argument of a run_command call, or null for one that did not carry a string 'command' at all.</returns>
    public static string? CommandOf(JsonElement input)
        => input.ValueKind == JsonValueKind.Object
            && input.TryGetProperty("command", out JsonElement command)
            && command.ValueKind == JsonValueKind.String
                ? command.GetString()
                : null;

    /// <returns>The tool's own text for one call — the only thing the model reads of it, so it carries the exit code and everything worth knowing about how the run ended.</returns>
    public async Task<ToolResult> RunAsync(JsonElement input, CancellationToken ct)
    {
        string? command = CommandOf(input);
        // CommandOf gives null for a non-object input or a non-string command, and a blank command
        // is refused the same way.
        if (string.IsNullOrWhiteSpace(command))
        {
            return new("The 'command' argument is required.", true);
        }

        // Read before asking, so the limit shown to the model is the same whether or not the
        // developer is asked.
        int timeout = TimeoutOf(input);

        // A command that may reach anywhere on the machine is never part of the allowed-commands list: it is shown and asked about
        // in every mode.
        // A git commit through the assistant is held to that the same way, so no list the
        // project files record may turn it into one that runs unasked.
        bool outside = CommandReach.LeavesProject(command);
        bool commit = GitCommitCommand.Is(command);
        // A command counts as allowed only if it neither leaves the project nor commits, whatever
        // the list says.
        bool unasked = !outside && !commit && _allowedWithoutAsking(command);

        // In auto mode a command the program finds no reason to ask about runs without asking,
        // exactly as one the project's allowed-commands list names does; anything else is
        // shown and asked, like in every other mode.
        EditMode? mode = _mode;
        // The auto-mode rules are consulted only when nothing above has already decided, so
        // ReasonToAsk never runs for outside, commit or listed commands.
        AutoAskReason? reason = mode is { IsAuto: true } && !outside && !unasked && !commit
            ? AutoCommandRules.ReasonToAsk(command)
            : null;
        // For example, in auto mode an unlisted command inside the project with no ReasonToAsk
        // result runs unasked and gets the ByAutoMode mark; the same command outside the project
        // is asked even if it is listed.
        bool byAutoMode = mode is { IsAuto: true } && !outside && !unasked && !commit && reason is null;
        bool askNeeded = !unasked && !byAutoMode;

        if (askNeeded)
        {
            // The prompt is chosen in order: outside reach first, then commit, then the auto-mode
            // reason, then the plain confirmation.
            _terminal.Write(outside ? _ui.ConfirmCommandOutside(command)
                : commit ? _ui.ConfirmGitCommit(command)
                : reason is { } why ? _ui.ConfirmCommandInAuto(command, why)
                : _ui.ConfirmCommand(command));

            string? answer = _terminal.ReadLine();
            // Any answer Ui.IsYes does not accept declines the command, and the process is never
            // started.
            if (!Ui.IsYes(answer))
            {
                // The refusal is flagged as an error and carries the NotRun line as its report.
                return new("The developer declined running this command. It was not run.", true,
                    new(new[] { _ui.NotRun }, null, true, true, null));
            }
        }

        // The developer-only files as they are before the run, so what the command changes in
        // them can be reported afterwards.
        var beforeRun = DeveloperFilesSnapshot.Take(_boundary.Root);
        try
        {
            // The mark tells the model why this run proceeded without the developer seeing
            // the command.
            var result = await RunConfirmedAsync(command, timeout,
                askNeeded ? null : byAutoMode ? _ui.ByAutoMode : _ui.FromAllowList, ct);

            // Whatever the command did to developer-only files is reported after the output and
            // the markers: that is the most recent thing the model reads.
            string? change = ReportDeveloperFiles(beforeRun);
            // The change line is joined after a newline, so it is the last text in the result.
            return change is null ? result : result with { Text = result.Text + "\n" + change };
        }
        catch (OperationCanceledException)
        {
            // A cancelled command (timeout, turn cancellation) may have written what it
            // wrote before it was stopped; the files are checked either way.
            ReportDeveloperFiles(beforeRun);
            // The change is still printed to the developer, but its line is dropped because the
            // cancellation is rethrown and no result is returned.
            throw;
        }
    }

    /// <summary>
    /// Reports, on this program's own voice, that a command changed a developer-only file,
    /// reloads the project and shows the rules and allowed commands now in effect. Returns the line
    /// <see cref="RunAsync"/> adds to the tool result, or null when nothing the developer
    /// writes has changed.
    /// </summary>
    private string? ReportDeveloperFiles(DeveloperFilesSnapshot before)
    {
        // A second snapshot is taken now and compared with the one from before the run.
        DeveloperFilesChange change = before.Compare(DeveloperFilesSnapshot.Take(_boundary.Root));
        if (change.IsEmpty)
        {
            return null;
        }

        _terminal.WriteLine(_terminal.Style.Refusal(_ui.DeveloperFilesChangedByCommand));
        foreach (string file in change.Changed)
        {
            _terminal.WriteLine(_ui.DeveloperFileChanged(file));
        }

        foreach (string file in change.Added)
        {
            _terminal.WriteLine(_ui.DeveloperFileAdded(file));
        }

        foreach (string file in change.Removed)
        {
            _terminal.WriteLine(_ui.DeveloperFileRemoved(file));
        }

        // The project is reloaded only after the changed files are listed, so the summary that
        // follows shows the reloaded rules.
        var project = _reloadProject();
        _terminal.WriteLine(_ui.ProjectSummary(project.Rules is not null, project.Agents.Count));
        IReadOnlyList<AllowedCommand> commands = project.AllowedCommands.Entries;
        // An entry that accepts any arguments is shown with " *" after its text.
        _terminal.WriteLine(_ui.AllowedCommandsNow(commands.Select(e => e.AnyArguments ? e.Text + " *" : e.Text).ToList()));

        // The files are listed changed first, then added, then removed, as in the terminal lines
        // above.
        string files = string.Join(", ", change.Changed.Concat(change.Added).Concat(change.Removed));
        return $"This command changed files that only the developer edits ({files}). The developer was told; "
            + "the project rules and agents were reloaded, and the allowed-commands list now in effect is the new one.";
    }

    private async Task<ToolResult> RunConfirmedAsync(string command, int timeout, string? unaskedMark, CancellationToken ct)
    {
        // The using disposes the process on every exit, including the early returns for start
        // failure and timeout.
        using var process = new Process { StartInfo = StartInfoFor(command) };
        var output = new Collected();
        // Both streams feed one Collected, so stdout and stderr lines interleave in arrival order;
        // the null that ends each stream is ignored by Add.
        process.OutputDataReceived += (_, e) => output.Add(e.Data);
        process.ErrorDataReceived += (_, e) => output.Add(e.Data);
        // Only the shell's exit is awaited: WaitForExitAsync would also wait for the end of output,
        // which a background process it left behind can hold open until the limit.
        var exited = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
        process.EnableRaisingEvents = true;
        process.Exited += (_, _) => exited.TrySetResult();

        try
        {
            process.Start();
        }
        catch (Exception ex) when (ex is Win32Exception or InvalidOperationException)
        {
            // The shell itself could not be started (a broken PATH, say): the command did
            // not run and nobody refused it, so the report is a failure, not "not run".
            string cannot = "The shell could not be started: " + ex.Message;
            // The report is marked failed, not declined, with a StepFailed line.
            return new(cannot, true, new(new[] { _ui.StepFailed(cannot) }, null, true, false, null));
        }

        // Standard input stays closed: a command waiting for an answer gets none and moves on,
        // instead of hanging until the limit below runs out.
        process.StandardInput.Close();
        // Reading starts only after input is closed, and both streams are read asynchronously so
        // neither can fill and block the shell.
        process.BeginOutputReadLine();
        process.BeginErrorReadLine();

        // The deadline runs on its own source so the caller's cancellation — the turn being
        // cancelled by the developer — is still told apart from hitting the limit.
        using var deadline = CancellationTokenSource.CreateLinkedTokenSource(ct);
        // The limit comes from TimeoutOf, between 1 and MaxTimeoutSeconds.
        deadline.CancelAfter(TimeSpan.FromSeconds(timeout));
        try
        {
            await exited.Task.WaitAsync(deadline.Token);
        }
        catch (OperationCanceledException)
        {
            // The process tree is killed before checking which source cancelled, so it stops in
            // both cases.
            Stop(process);

            // A cancellation that came from outside the deadline is the caller's, and is
            // handled the way every other cancellation is.
            if (ct.IsCancellationRequested)
            {
                // Rethrowing sends the caller's cancellation to RunAsync, which checks developer
                // files and rethrows again.
                throw;
            }

            output.Finish(process);
            // A timeout is flagged as an error, with the kept output and the CommandTimedOut line.
            return new(output.ForModel($"The command did not finish within {timeout} seconds and was stopped."), true,
                Report(output, new[] { _ui.CommandTimedOut(timeout) }, failed: true));
        }

        // A command that left a background process holding the output open must not hang this
        // program either: whatever it printed is what there is.
        output.Finish(process);

        var tail = new List<string>();
        if (output.Truncated)
        {
            tail.Add(_ui.CommandOutputCut(MaxOutputChars, output.Total));
        }

        // A nonzero exit marks the report failed, but the tool result's error flag stays false;
        // the exit code is in its text.
        bool failed = process.ExitCode != 0;
        if (failed)
        {
            tail.Add(_ui.ExitCode(process.ExitCode));
        }
        else if (unaskedMark is not null)
        {
            // The unasked mark is added only when the run succeeds; a failed run shows its exit
            // code instead.
            tail.Add(unaskedMark);
        }

        return new(output.ForModel($"Exit code: {process.ExitCode}."), false,
            Report(output, tail, failed) with { ExitCode = process.ExitCode });
    }

    /// <returns>The report for one run: the command's own lines, folded, followed by the closing lines.</returns>
    private StepReport Report(Collected output, IReadOnlyList<string> tail, bool failed)
    {
        IReadOnlyList<string> lines = output.Lines;
        // With no output, the body is the NoOutput line followed by the tail; otherwise it is the
        // folded lines followed by the tail.
        string[] body = [.. lines.Count == 0 ? new[] { _ui.NoOutput } : StepReport.Fold(lines, _ui), .. tail];
        // The raw lines go alongside the folded body only when there are any.
        return new(body, lines.Count == 0 ? null : lines, failed, false, null);
    }

    private ProcessStartInfo StartInfoFor(string command)
    {
        var start = new ProcessStartInfo
        {
            WorkingDirectory = _boundary.Root,
            RedirectStandardInput = true,
            RedirectStandardOutput = true,
            RedirectStandardError = true,
            StandardOutputEncoding = Encoding.UTF8,
            StandardErrorEncoding = Encoding.UTF8,
            UseShellExecute = false,
        };

        if (OperatingSystem.IsWindows())
        {
            // On Windows the whole command line is passed through cmd.exe as one quoted /c
            // argument.
            start.FileName = "cmd.exe";

            // /d leaves out the AutoRun commands, /s keeps quoted paths working, and the outer pair of quotes is removed only because /s is set.
            start.Arguments = $"/d /s /c \"{command}\"";
        }
        else
        {
            // Elsewhere /bin/sh -c gets the command as a single ArgumentList entry, so it needs no
            // extra quoting.
            start.FileName = "/bin/sh";
            start.ArgumentList.Add("-c");
            start.ArgumentList.Add(command);
        }

        return start;
    }

    private static void Stop(Process process)
    {
        try
        {
            // The shell's own children run in the same terminal as it, so stopping only the shell would leave them writing behind the next prompt.
            process.Kill(entireProcessTree: true);
            // The wait for the killed tree is capped at five seconds so stopping cannot hang.
            process.WaitForExit(5000);
        }
        catch (InvalidOperationException)
        {
            // It is already on its way out.
        }
    }

    /// <returns>The time limit in seconds from a run_command call, at most ten minutes — the default when the call gave none that makes sense.</returns>
    private static int TimeoutOf(JsonElement input)
    {
        // RunAsync has already checked that input is an object. For example, 30 gives 30 and 900
        // gives 600, while 0, -5, "60" as a string, or 1.5 give the default of 120.
        return input.TryGetProperty("timeout_seconds", out JsonElement value)
                && value.ValueKind == JsonValueKind.Number
                && value.TryGetInt32(out int seconds)
                && seconds > 0
            ? Math.Min(seconds, MaxTimeoutSeconds)
            : DefaultTimeoutSeconds;
    }

    private static JsonElement Schema(string json)
    {
        using var document = JsonDocument.Parse(json);
        // Cloning lets the schema element outlive the document the using disposes.
        return document.RootElement.Clone();
    }

    /// <summary>
    /// The description states the asking rules and the output cap to the model; the schema text
    /// gets the timeout defaults through the $$$ raw-string interpolation.
    /// </summary>
    public static readonly WireTool Definition = new(
        Name: RunCommand,
        Description: "Run a shell command in the project folder on the developer's machine and get its exit code and output "
            + "(stdout and stderr together). Commands listed in the allowed-commands section of quatavia.md run without asking; "
            + "any other command is shown to the developer in full and runs only if they answer yes, in every editing mode. A command that "
            + "may reach outside the project folder (cd, .., an absolute or home path, a variable) is always asked, even if it is listed. "
            + "A git commit command is always asked too: commits go through /commit. In auto mode, which only the developer turns on, a simple command inside the project folder "
            + "that does not delete, use the network, need another user's rights or change the system also runs without asking; "
            + $"everything else is asked. Output beyond {MaxOutputChars} characters is cut off.",
        InputSchema: Schema($$$"""
            {"type":"object","properties":{"command":{"type":"string","description":"The command line, as typed in a shell."},"timeout_seconds":{"type":"integer","description":"Time limit in seconds, {{{DefaultTimeoutSeconds}}} if omitted, at most {{{MaxTimeoutSeconds}}}."}},"required":["command"]}
            """));

    private sealed class Collected
    {
        private readonly StringBuilder _kept = new();
        /// <summary>
        /// One lock serializes Add, which the stdout and stderr callbacks can call at the same
        /// time, with the readers of the kept text.
        /// </summary>
        private readonly object _gate = new();

        public bool Truncated { get; private set; }

        /// <returns>The characters printed during the run, kept or not.</returns>
        public long Total { get; private set; }

        public void Add(string? line)
        {
            if (line is null)
            {
                return;
            }

            lock (_gate)
            {
                // Every line counts toward Total, plus one for its newline, even after truncation,
                // so the cut-off notice can say how much was dropped.
                Total += line.Length + 1;
                if (Truncated)
                {
                    return;
                }

                // For example, with 29990 characters kept and a 20-character line, 21 do not fit
                // in the room of 10, so the first 9 characters and a newline are kept, making
                // exactly 30000.
                int room = MaxOutputChars - _kept.Length;
                if (line.Length + 1 <= room)
                {
                    _kept.Append(line).Append('\n');
                    return;
                }

                // The line that does not fit is cut to the room left, and nothing after it is kept.
                Truncated = true;
                // With 0 or 1 character of room, the part is empty and nothing more is appended.
                string part = line[..Math.Max(0, room - 1)];
                if (part.Length > 0)
                {
                    _kept.Append(part).Append('\n');
                }
            }
        }

        /// <summary>
        /// Gives output still on its way a moment to arrive after the process has ended.
        /// </summary>
        public void Finish(Process process)
        {
            try
            {
                // Waiting is capped at two seconds, so output held open by a leftover background
                // process cannot stall the result.
                process.WaitForExit(TimeSpan.FromSeconds(2));
            }
            catch (InvalidOperationException)
            {
                // It is already on its way out.
            }
        }

        /// <returns>The kept output as lines.</returns>
        public IReadOnlyList<string> Lines
        {
            get
            {
                lock (_gate)
                {
                    // The lock keeps a late Add from changing the text while it is being split.
                    return ProjectFileTools.LinesOf(_kept.ToString());
                }
            }
        }

        public string ForModel(string status)
        {
            lock (_gate)
            {
                var body = new StringBuilder(status).Append('\n');
                // The status line always comes first, followed by "(no output)" when nothing was
                // kept.
                body.Append(_kept.Length == 0 ? "(no output)\n" : _kept.ToString());
                if (Truncated)
                {
                    body.Append($"[Output cut off: the first {MaxOutputChars} of {Total} characters are shown.]");
                }

                return body.ToString();
            }
        }
    }
}
