/*
 * Writes one .md record file per task under the project's hidden logs folder, appending lines as
 * they arrive. Begin fixes the path and resets state without touching disk. The first Step, Line
 * or End call creates the folder, adds a catch-all .gitignore if none exists, and writes a title
 * and a steps heading before its own lines. Any I/O or access error turns recording off for the
 * rest of that task, and RelativePath then reports null.
 */
using System.Text;

namespace RalroRa.QuataVia;

/// <summary>
/// Keeps a record of one task on disk: what was done, step by step, and how it ended.
/// One file per task, in <c>.quatavia/logs/</c>, named by when it began — so old ones
/// read in order without ever being touched.
///
/// The folder's <c>.gitignore</c> is written by the program, the first time a file
/// goes there, unless one is already present: the log is not work to put under
/// version control.
///
/// Written directly, line by line, so the record exists while the task is still
/// running. If the file cannot be written, recording stops and the task goes on.
/// </summary>
internal sealed class TaskLog
{
    /// <summary>The one place tasks are recorded.</summary>
    internal static readonly string Folder = Path.Combine(".quatavia", "logs");

    private readonly string _projectRoot;
    private readonly TimeProvider _clock;
    private readonly Ui _ui;

    /// <summary>
    /// Per-task state, reset by Begin: _path is null before the first Begin and after a write
    /// failure, which is how Append knows to do nothing.
    /// </summary>
    private string? _path;
    private bool _created;
    private int _number;
    private DateTimeOffset _startedAt;
    private bool _failed;

    public TaskLog(string projectRoot, TimeProvider clock, Ui ui)
    {
        _projectRoot = projectRoot;
        _clock = clock;
        _ui = ui;
    }

    /// <summary>Where the record is — relative to the project, or null when it could
    /// not be kept.</summary>
    public string? RelativePath =>
        _path is null ? null : Path.GetRelativePath(_projectRoot, _path).Replace('\\', '/');

    /// <summary>Starts a record: the next task's number, a new file. Nothing is written
    /// until the first line — a turn that never reached a task does not leave one behind.</summary>
    public void Begin(int number)
    {
        _number = number;
        _startedAt = _clock.GetLocalNow();
        // The name is the local start time to the second plus the number, so two tasks begun in
        // the same second with the same number share one file and append to it.
        _path = Path.Combine(_projectRoot, Folder,
            $"{_startedAt:yyyy-MM-dd-HHmmss}-task-{_number}.md");
        _created = false;
        // Clearing _failed lets a new task try the disk again after an earlier one gave up.
        _failed = false;
    }

    /// <summary>One step, at the very end — when its exit code is known, which is when a
    /// good step and a failed one read differently in the record.</summary>
    public void Step(StepRecord step) => Append([step.Line(_ui)]);

    /// <summary>A line of its own, written at once.</summary>
    public void Line(string line) => Append([line]);

    /// <summary>How the task went: after the steps, an empty line, the end heading and
    /// the report.</summary>
    public void End(IReadOnlyList<string> report) =>
        Append(["", _ui.LogEnd, .. report]);

    private void Append(IReadOnlyList<string> lines)
    {
        if (_failed || _path is null) return;
        try
        {
            var text = new StringBuilder();
            // The header is sent in the same append as the first lines, never as a write of its
            // own.
            if (!_created)
            {
                // The program writes the folder's .gitignore itself, on the first line
                // of a record; a file already there is kept.
                var folder = Path.Combine(_projectRoot, Folder);
                Directory.CreateDirectory(folder);
                var ignore = Path.Combine(folder, ".gitignore");
                // The "*" pattern hides every file in the folder from git, this .gitignore
                // included.
                if (!File.Exists(ignore)) File.WriteAllText(ignore, "*\n");
                _created = true;
                text.Append(_ui.LogTitle(_number, _startedAt)).Append('\n').Append('\n')
                    .Append(_ui.LogSteps).Append('\n');
            }

            foreach (var line in lines) text.Append(line).Append('\n');
            File.AppendAllText(_path, text.ToString());
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        {
            // Keeping a record is not the reason for the turn: failing it because a
            // file would not open would waste what the person asked for.
            _failed = true;
            _path = null;
        }
    }
}
