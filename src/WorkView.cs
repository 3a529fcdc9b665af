/*
 * Wraps an inner terminal and turns a running task's events into scrolling output plus a live
 * block redrawn at the bottom of the screen. Most state is guarded by `_gate`, and the private
 * helpers expect that lock to be held. A task runs from `BeginTask` through `EndTask`, which
 * prints the summary, the notes and the report. In between, steps pass from `Queue` to
 * `StartStep`, or to `Together` and then `Run`, and close with `EndStep`. Any permanent output
 * first erases the live block with `HideLive` and redraws it with `ShowLive`. An unfinished line
 * or an open `ReadLine` pauses the view, and output and step ends from other together steps are
 * held until the pause ends.
 */
using System.Text;
using System.Text.Json;

namespace RalroRa.QuataVia;

/// <summary>
/// The terminal view while a task runs. Model text and every step land as scrolling output:
/// a step shows a <c>●</c> header line (bold action, dim <c>(target)</c>) coloured by its
/// state, followed by its <c>  ⎿ …</c> result lines. On a live terminal a small block is
/// redrawn at the bottom with the running, waiting and queued steps, the working line with
/// time and tokens, and any line typed while work runs; it is refreshed on a timer tick.
/// Lines typed during work are queued as requests (<see cref="TakeAsked"/>); <c>/status</c>
/// prints the status lines and <b>ctrl+o</b> expands the last step's full result.
/// </summary>
internal sealed class WorkView : ITerminal, IDisposable
{
    /// <summary>
    /// Below this many columns no live block is drawn. `ShowLive` also uses it as the width when
    /// the terminal reports none.
    /// </summary>
    internal const int MinLiveWidth = 40;
    /// <summary>
    /// Prefix of every result line under a header. It is also recorded into `Step.Lines`, so
    /// `Recolor` counts the same cells that were printed.
    /// </summary>
    private const string ResultMark = "  ⎿ ";
    /// <summary>
    /// The ANSI control sequence introducer (ESC then `[`). It is used for cursor up (`A`), cursor
    /// down (`B`), erase to end of screen (`J`) and erase to end of line (`K`).
    /// </summary>
    private const string Csi = "\e[";
    /// <summary>
    /// Period of the timer that polls keys and refreshes the elapsed-time display.
    /// </summary>
    private static readonly TimeSpan TickEvery = TimeSpan.FromMilliseconds(100);

    /// <summary>One tool call inside the current task.</summary>
    internal sealed class Step(string tool, string action, string target, string recordTarget)
    {
        /// <summary>
        /// Holds the characters after the last newline. They join `Lines` only once a newline or a
        /// typed answer completes them.
        /// </summary>
        private readonly StringBuilder _line = new();

        /// <summary>Run together with other calls (agents started at once).</summary>
        public bool Together { get; set; }

        /// <summary>True while a together step waits for a free slot.</summary>
        public bool Waiting { get; set; }

        /// <summary>The raw tool name and input target (the <c>(…)</c> part).</summary>
        public string Tool { get; } = tool;
        public string Action { get; } = action;
        public string Target { get; } = target;

        /// <summary>The target the step-history record carries — for a <c>call_agent</c> step
        ///         just the agent's name; equal to <see cref="Target"/> for other tools.</summary>
        public string RecordTarget { get; } = recordTarget;
        /// <summary>
        /// Timestamp from the view's clock, set by `StartStep` or `Run`, from which the running
        /// time in the status and live rows is measured.
        /// </summary>
        public long StartedAt { get; set; }

        /// <summary>Its header line has been printed — result lines follow it.</summary>
        public bool HeaderShown { get; set; }

        /// <summary>The colour the header line is currently drawn in.</summary>
        public StepState HeaderState { get; set; }

        /// <summary>The complete lines written under the header so far.</summary>
        public List<string> Lines { get; } = [];

        /// <summary>Collects written text into whole lines.</summary>
        public void Wrote(string text)
        {
            // Each '\n' closes a line, so "a\n\n" adds "a" and an empty line, and text after the
            // last newline waits in `_line`.
            foreach (var ch in text)
            {
                if (ch == '\n')
                {
                    Lines.Add(_line.ToString());
                    _line.Clear();
                }
                else
                    _line.Append(ch);
            }
        }

        /// <summary>Ends the current line with the answer the user typed.</summary>
        public void Typed(string answer)
        {
            // The answer completes the prompt line, because the terminal's echo of Enter ends that
            // row on screen.
            _line.Append(answer);
            Lines.Add(_line.ToString());
            _line.Clear();
        }
    }

    /// <summary>
    /// The real terminal that all output and input go through.
    /// </summary>
    private readonly ITerminal _inner;
    private readonly Ui _ui;
    private readonly TimeProvider _clock;
    private readonly TokenTally _tokens;
    /// <summary>
    /// Optional task log that receives begin, step, stage and end entries.
    /// </summary>
    private readonly TaskLog? _log;
    /// <summary>
    /// When set, a commit in the task's records makes `EndTask` look up the short hash of the
    /// project head.
    /// </summary>
    private readonly string? _projectRoot;

    /// <summary>
    /// Lock held by the timer's `Tick` and by the callers' threads. It keeps screen writes and the
    /// shared state in one order.
    /// </summary>
    private readonly object _gate = new();
    /// <summary>
    /// Steps announced by `Queue` and not yet started. `StartStep` and `Together` take their
    /// entries out by matching tool and target.
    /// </summary>
    private readonly List<Step> _queued = [];
    /// <summary>
    /// On a live terminal, streamed model text after its last newline. It is drawn inside the live
    /// block until a newline or `CloseText` commits it.
    /// </summary>
    private readonly StringBuilder _partial = new();

    /// <summary>Notes gathered during the task — shown after the summary line.</summary>
    private readonly List<string> _notes = [];
    /// <summary>
    /// One record per ended step, in the order steps ended. It feeds the status counts and the
    /// closing report, and is cleared only by `BeginTask` or `DiscardTask`.
    /// </summary>
    private readonly List<StepRecord> _records = [];
    private readonly List<string> _rounds = [];
    private readonly List<string> _teamFiles = [];

    /// <summary>The team run's current stage, for the status lines (or <c>null</c>).</summary>
    private (int Round, int Of, string Role, string Step)? _team;

    /// <summary>The build stage, for the status lines (or <c>null</c>).</summary>
    private string? _build;

    /// <summary>Requests the user typed while a task ran.</summary>
    private readonly List<string> _asked = [];

    /// <summary>The line the user is typing while work runs.</summary>
    private readonly StringBuilder _typed = new();
    /// <summary>
    /// Together steps that have not ended, both waiting and running.
    /// </summary>
    private readonly List<Step> _together = [];
    /// <summary>
    /// Limit passed to the latest `Together` call, shown on the waiting rows.
    /// </summary>
    private int _togetherMax;
    /// <summary>
    /// Each async flow started after `Run` sees its own step here, so concurrent agents' output
    /// lands under the right header.
    /// </summary>
    private readonly AsyncLocal<Step?> _ambient = new();

    /// <summary>The last step that wrote its own text under its header.</summary>
    private Step? _lastWriter;
    /// <summary>
    /// The step whose prompt or unfinished line caused the pause. Its writes and its end pass
    /// through while other together steps are held.
    /// </summary>
    private Step? _asking;
    /// <summary>
    /// Writes and step ends held during a pause, replayed in order by `RunDeferred`.
    /// </summary>
    private readonly List<Action> _deferred = [];
    /// <summary>
    /// Counts tasks in this view; it is incremented before the log's `Begin`, so the first task is
    /// number 1.
    /// </summary>
    private int _taskNumber;
    private int _retries;
    /// <summary>
    /// Created on the first live `BeginTask` and disposed by `EndTask`, `DiscardTask` or `Dispose`.
    /// </summary>
    private ITimer? _timer;
    private bool _inTask;
    private long _startedAt;
    /// <summary>
    /// Token tally at task start; the task's own usage is the current tally minus this.
    /// </summary>
    private TokenCount _tokensAtStart;
    private int _steps;
    private int _errors;
    /// <summary>
    /// The step started by `StartStep`. It is kept apart from together steps, and `Owner` falls
    /// back to it.
    /// </summary>
    private Step? _current;

    /// <summary>The most recent step's plain name and its full result, for the expanded view.</summary>
    private (string Action, IReadOnlyList<string> Full)? _last;
    /// <summary>
    /// True when the cursor sits at column 0 of permanent output. Drawing the live block sets it
    /// false because the cursor is left at the block's last row.
    /// </summary>
    private bool _atLineStart;
    /// <summary>
    /// `_textOpen` marks a model text segment in progress. `_textStarted` means its first line
    /// already carries the dot mark, so later lines get a two-space indent.
    /// </summary>
    private bool _textOpen;
    private bool _textStarted;
    /// <summary>
    /// Used only when not live: a newline was streamed, and the indent is added before the next
    /// character so a trailing newline leaves no dangling spaces.
    /// </summary>
    private bool _pendingIndent;
    /// <summary>
    /// Number of rows the live block occupies on screen; 0 means nothing is drawn.
    /// </summary>
    private int _drawnRows;
    /// <summary>
    /// While set, the live block stays hidden, `Tick` does nothing, and together steps other than
    /// `_asking` are deferred.
    /// </summary>
    private bool _paused;
    /// <summary>
    /// The last whole elapsed second drawn. -1 makes the first tick of a task redraw.
    /// </summary>
    private long _lastSecond;

    public WorkView(ITerminal inner, Ui ui, TimeProvider clock, TokenTally tokens,
        TaskLog? log = null, string? projectRoot = null)
    {
        _inner = inner;
        _ui = ui;
        _clock = clock;
        _tokens = tokens;
        _log = log;
        _projectRoot = projectRoot;
        // Starting at a line start keeps the first output from getting a leading blank line.
        _atLineStart = true;
        _lastSecond = -1;
    }

    /// <summary>The token tally the task's summary reads; the chat sessions add to it.</summary>
    internal TokenTally Tokens => _tokens;

    /// <inheritdoc />
    public TerminalStyle Style => _inner.Style;

    /// <inheritdoc />
    public int? Width => _inner.Width;

    /// <summary>Whether the live block can be drawn: a redrawable, coloured terminal that is
    /// wide enough.</summary>
    internal bool Live => _inner.CanRedraw && _inner.Style.Colors && _inner.Width is >= MinLiveWidth;

    /// <inheritdoc />
    public void BeginTask()
    {
        lock (_gate)
        {
            _inTask = true;
            _startedAt = _clock.GetTimestamp();
            _tokensAtStart = _tokens.Now;
            _steps = _errors = 0;
            _notes.Clear();
            _records.Clear();
            _rounds.Clear();
            _teamFiles.Clear();
            _team = null;
            _build = null;
            _asked.Clear();
            _typed.Clear();
            _retries = 0;
            // Per-task state is reset above, but `_last` survives, so the previous task's result
            // can still be expanded until a new step ends.
            _taskNumber++;
            _log?.Begin(_taskNumber);
            _lastSecond = -1;
            _paused = false;
            if (Live)
            {
                // An existing timer is kept. Its callback runs `Tick` on a timer thread, which
                // takes `_gate` itself.
                _timer ??= _clock.CreateTimer(_ => Tick(), null, TickEvery, TickEvery);
                // Draws at once instead of waiting for the first tick.
                ShowLive();
            }
        }
    }

    /// <inheritdoc />
    public void EndTask(bool done, TurnOutcome? outcome = null)
    {
        lock (_gate)
        {
            // A second `EndTask`, or one after `DiscardTask`, prints nothing.
            if (!_inTask)
                return;

            // Flushes any half-streamed model text before the summary so it is not lost with the
            // live block.
            CloseText();
            HideLive();
            _current = null;
            _queued.Clear();
            _together.Clear();
            _deferred.Clear();
            var elapsed = _clock.GetElapsedTime(_startedAt);
            var tokens = _tokens.Now - _tokensAtStart;
            var summary = done
                ? _ui.TaskDone(elapsed, _steps, _errors, tokens)
                : _ui.TaskStopped(elapsed, _steps, _errors, tokens);
            EnsureLineStart();
            // The summary is green when the task finished and drawn in the refusal style when it
            // stopped.
            Emit((done ? Style.Paint(TerminalStyle.DoneCode, summary) : Style.Refusal(summary)) + "\n");

            foreach (var note in _notes)
                Emit(note + "\n");

            // The short hash is looked up only when some record is a commit and a project root was
            // given; otherwise it stays null.
            var (commit, commitShort) = _records.Any(TaskReport.IsCommit)
                ? (true, _projectRoot is null ? null : GitHead.ShortHash(_projectRoot))
                : (false, null);
            // A finished task always reports `Answered`; a stopped one uses the given outcome, or
            // `Interrupted` when none is passed.
            var report = TaskReport.Lines(_ui, _records,
                done ? TurnOutcome.Answered : (outcome ?? TurnOutcome.Interrupted),
                _notes, _asked, _retries, (commit, commitShort), _log?.RelativePath, _rounds, _teamFiles);
            // The log ends with the same summary, notes and report lines the screen shows, without
            // colour.
            _log?.End([summary, .._notes, ..report]);
            Emit("\n");
            foreach (var line in report)
                Emit(Style.Dim(line) + "\n");
            _asked.Clear();
            _typed.Clear();
            _notes.Clear();
            _rounds.Clear();
            _teamFiles.Clear();
            _team = null;
            _build = null;
            _inTask = false;
            // The next live task creates a fresh timer through the `??=` in `BeginTask`.
            _timer?.Dispose();
            _timer = null;
        }
    }

    /// <inheritdoc />
    public void Text(string piece)
    {
        lock (_gate)
        {
            // A new text segment starts with its first visible line.
            if (!_textOpen)
            {
                // Only the start of a segment is trimmed, so "\n\nHi" opens with "Hi", and a piece
                // that is only newlines is dropped with the segment left closed.
                piece = piece.TrimStart('\r', '\n');
                if (piece.Length == 0) return;
            }

            if (Live)
            {
                // Only complete lines are committed. With `_partial` at "ab\ncd", "ab" is printed
                // and "cd" stays in the live block.
                _partial.Append(piece.Replace("\r\n", "\n", StringComparison.Ordinal));
                var text = _partial.ToString();
                var complete = text.LastIndexOf('\n');
                if (complete >= 0)
                {
                    HideLive();
                    foreach (var line in text[..complete].Split('\n'))
                        CommitTextLine(line);
                    // Removes everything through the last newline, keeping just the unfinished
                    // tail.
                    _partial.Remove(0, complete + 1);
                }
                // Set even when no line was committed yet, so the next piece is not trimmed again.
                _textOpen = true;
                Refresh();
                return;
            }

            // Without a live block the text is streamed as it comes, and the first piece of a
            // segment gets the dot mark.
            if (!_textOpen)
            {
                EnsureLineStart();
                Emit(TextMark());
                _textOpen = _textStarted = true;
            }
            var streamed = piece.Replace("\r\n", "\n", StringComparison.Ordinal);
            var indented = new StringBuilder();
            // Indents each line after a newline once its first character arrives, so "a\nb"
            // becomes "a\n  b".
            foreach (var ch in streamed)
            {
                if (_pendingIndent) { indented.Append("  "); _pendingIndent = false; }
                indented.Append(ch);
                _pendingIndent = ch == '\n';
            }
            Emit(indented.ToString());
        }
    }

    /// <inheritdoc />
    public void EndText()
    {
        lock (_gate)
        {
            // Commits the unfinished tail and returns to a line start, so the next step header
            // begins on its own row.
            CloseText();
            Refresh();
        }
    }

    /// <inheritdoc />
    public void Queue(IEnumerable<(string Tool, JsonElement Input)> calls)
    {
        lock (_gate)
        {
            // Ends any open text segment so step rows do not break into model text.
            CloseText();
            // The list is replaced, not extended, so steps left from an earlier batch disappear
            // from the live block.
            _queued.Clear();
            _queued.AddRange(calls.Select(c =>
                new Step(c.Tool, _ui.StepAction(c.Tool), TargetOf(c.Tool, c.Input),
                    RecordTargetOf(c.Tool, c.Input))));
            Refresh();
        }
    }

    /// <inheritdoc />
    public void StartStep(string tool, JsonElement input)
    {
        string target;
        lock (_gate)
        {
            CloseText();
            target = TargetOf(tool, input);
            // Reuses the queued entry with the same tool and target, taking the first when several
            // match. A step that was never queued gets a new entry.
            var step = _queued.FirstOrDefault(s => s.Tool == tool && s.Target == target)
                ?? new(tool, _ui.StepAction(tool), target, RecordTargetOf(tool, input));
            _queued.Remove(step);
            step.StartedAt = _clock.GetTimestamp();
            // The header is not printed yet. The live block shows the step until it writes output
            // or ends.
            _current = step;
            Refresh();
        }
    }

    /// <summary>Registers calls that run together (at most <paramref name="max"/> at once);
    /// each starts out waiting.</summary>
    internal IReadOnlyList<Step> Together(IReadOnlyList<(string Tool, JsonElement Input)> calls, int max)
    {
        lock (_gate)
        {
            CloseText();
            var group = new List<Step>();
            foreach (var (tool, input) in calls)
            {
                var target = TargetOf(tool, input);
                // Matching works as in `StartStep`, so queued rows move into the together group
                // instead of being shown twice.
                var step = _queued.FirstOrDefault(s => s.Tool == tool && s.Target == target)
                    ?? new(tool, _ui.StepAction(tool), target, RecordTargetOf(tool, input));
                _queued.Remove(step);
                step.Together = true;
                step.Waiting = true;
                group.Add(step);
            }
            _together.AddRange(group);
            _togetherMax = max;
            // The announcement line must be printed above the block, so the block is erased first
            // and redrawn after.
            HideLive();
            EnsureLineStart();
            Emit(Style.Dim(_ui.AgentsTogether(calls.Count, max)) + "\n");
            ShowLive();
            return group;
        }
    }

    /// <summary>Marks a together step as running; output on this async flow belongs to it.</summary>
    internal void Run(Step step)
    {
        // Set outside the lock because the value belongs to the calling async flow; continuations
        // of that flow inherit it, and `Owner` reads it.
        _ambient.Value = step;
        lock (_gate)
        {
            step.Waiting = false;
            step.StartedAt = _clock.GetTimestamp();
            Refresh();
        }
    }

    /// <inheritdoc />
    public void EndStep(ToolResult result) => EndStep(result, null);

    /// <summary>Ends <paramref name="which"/> (or the current step). While a question is open,
    /// a together step other than the asking one is held until the answer arrives.</summary>
    internal void EndStep(ToolResult result, Step? which)
    {
        lock (_gate)
        {
            var step = which ?? _current;
            if (step is null)
                return;
            // Clears the flow's ambient step so later output on this flow no longer lands under
            // the ended step.
            if (ReferenceEquals(_ambient.Value, step))
                _ambient.Value = null;

            // While another step holds the pause, a together step's end is queued so its result
            // lines don't break into the prompt; non-together steps end at once.
            if (_paused && step.Together && !ReferenceEquals(_asking, step))
            {
                _deferred.Add(() => EndStepLocked(result, step));
                return;
            }
            EndStepLocked(result, step);
        }
    }

    private void EndStepLocked(ToolResult result, Step step)
    {
        // A step that already ended is also gone from `_current` and `_together`, so a second end
        // of it is ignored here too.
        if (!ReferenceEquals(step, _current) && !_together.Contains(step))
            return;   // another task's late continuation
        // With no report, an error yields one failed line built from the error text, and success
        // yields no lines.
        var report = result.Report ?? (result.IsError
            ? new StepReport([_ui.StepFailed(result.Text)], null, true, false, null)
            : new StepReport([], null, false, false, null));

        var state = report.Failed ? StepState.Failed : StepState.Done;
        HideLive();
        EnsureLineStart();
        // The header is printed when it never was, or when a together step's last output was
        // interleaved with other text and it has result lines to show. Otherwise the printed
        // header is recoloured in place.
        if (!step.HeaderShown
            || (step.Together && !ReferenceEquals(_lastWriter, step) && report.Lines.Count > 0))
        {
            Emit(Header(step, state) + "\n");
        }
        else
            Recolor(step, state);
        foreach (var line in report.Lines)
        {
            var resultLine = ResultMark + line;
            Emit((report.Failed ? Style.Refusal(resultLine) : Style.Dim(resultLine)) + "\n");
        }
        _steps++;
        // Declined steps count as steps but not as errors.
        if (report.Failed && !report.Declined)
            _errors++;
        var record = new StepRecord(_clock.GetLocalNow(), step.Tool, step.Action, step.RecordTarget, state,
            report.Declined, report.ExitCode);
        _records.Add(record);
        _log?.Step(record);

        // Replaced on every end, even when `Full` is null, so expanding then reports nothing
        // instead of an older step.
        _last = (Plain(step), report.Full);
        if (ReferenceEquals(step, _current))
            _current = null;
        _together.Remove(step);
        ShowLive();
    }

    /// <inheritdoc />
    public void CancelStep()
    {
        // A cancelled step is recorded as failed and declined, so it adds no error.
        var cancelled = new ToolResult(string.Empty, true, new StepReport([], null, true, true, null));
        // Goes through the public `EndStep`, which takes the lock itself, so it runs before the
        // lock below is entered.
        if (_current is not null)
            EndStep(cancelled);
        lock (_gate)
        {
            // The pause is lifted before held actions replay, so deferred output and step ends
            // print now.
            _paused = false;
            _asking = null;
            RunDeferred();
            // Iterates a copy because `EndStepLocked` removes each step from `_together`. Steps
            // already ended by a replayed action are gone and are not cancelled twice.
            foreach (var step in _together.ToList())
                EndStepLocked(cancelled, step);
            _queued.Clear();
            CloseText();
        }
    }

    /// <inheritdoc />
    public void Note(string line)
    {
        // Outside a task notes are dropped, and a line already noted is not added again.
        lock (_gate)
            if (_inTask && !_notes.Contains(line))
                _notes.Add(line);
    }

    /// <inheritdoc />
    public void TeamStage(int round, int of, string role, string step)
    {
        lock (_gate)
        {
            // The stage is stored for the status lines even outside a task, but it is logged only
            // inside one.
            _team = (round, of, role, step);
            CloseText();
            HideLive();
            EnsureLineStart();
            var line = _ui.TeamStageLine(round, of, role, step);
            Emit(Style.Paint(TerminalStyle.DoneCode, line) + "\n");
            if (_inTask)
                _log?.Line(line);
            ShowLive();
        }
    }

    /// <inheritdoc />
    public void BuildStage(string? line)
    {
        lock (_gate)
        {
            _build = line;
            // Null clears the build stage from the status lines without printing anything.
            if (line is null)
                return;
            CloseText();
            HideLive();
            EnsureLineStart();
            Emit(Style.Paint(TerminalStyle.DoneCode, line) + "\n");
            if (_inTask)
                _log?.Line(line);
            ShowLive();
        }
    }

    /// <inheritdoc />
    public void TeamRounds(IReadOnlyList<string> lines, IReadOnlyList<string> files)
    {
        lock (_gate)
        {
            // Round lines are replaced on each call. Files are merged, adding only names not
            // already listed.
            _rounds.Clear();
            _rounds.AddRange(lines);
            _teamFiles.AddRange(files.Where(f => !_teamFiles.Contains(f)));
        }
    }

    /// <inheritdoc />
    public void AddFiles(IReadOnlyList<string> files)
    {
        lock (_gate)
            _teamFiles.AddRange(files.Where(f => !_teamFiles.Contains(f)));
    }

    /// <inheritdoc />
    public void DiscardTask()
    {
        // Drops the task without a summary, report or log end; only the live block is erased from
        // the screen.
        lock (_gate)
        {
            _notes.Clear();
            _records.Clear();
            _asked.Clear();
            _typed.Clear();
            _together.Clear();
            _deferred.Clear();
            _current = null;
            _queued.Clear();
            HideLive();
            _inTask = false;
            _timer?.Dispose();
            _timer = null;
        }
    }

    /// <inheritdoc />
    public IReadOnlyList<string> TakeAsked()
    {
        lock (_gate)
        {
            // Copies and then clears, so each typed request is handed out once.
            var taken = _asked.ToList();
            _asked.Clear();
            return taken;
        }
    }

    /// <inheritdoc />
    public void NoteRetry()
    {
        lock (_gate)
            if (_inTask)
                _retries++;
    }

    /// <inheritdoc />
    public IReadOnlyList<string> StatusLines()
    {
        lock (_gate)
            return StatusLinesLocked();
    }

    private IReadOnlyList<string> StatusLinesLocked()
    {
        // Outside a task only the idle line is returned.
        if (!_inTask)
            return [_ui.StatusIdle];

        var lines = new List<string> { _ui.StatusTitle };
        if (_team is { } team)
            lines.Add(_ui.StatusTeam(team.Round, team.Of, team.Role, team.Step));
        if (_build is { } build)
            lines.Add(_ui.StatusBuild(build));

        var running = _together.Where(s => !s.Waiting).ToList();
        // The current step takes precedence. Running together steps are listed only when there is
        // no current step, and the thinking line only when neither exists.
        if (_current is { } current)
            lines.Add(_ui.StatusNow(Plain(current), _clock.GetElapsedTime(current.StartedAt)));
        else if (running.Count > 0)
            lines.AddRange(running.Select(s => _ui.StatusNow(Plain(s), _clock.GetElapsedTime(s.StartedAt))));
        else
            lines.Add(_ui.StatusThinking);

        var waiting = _together.Count(s => s.Waiting);
        // Arguments are done count, pending count (queued plus waiting) and
        // failed-but-not-declined count. For example, 3 records with 1 failed, 2 queued and 1
        // waiting give (3, 3, 1).
        lines.Add(_ui.StatusSteps(_records.Count, _queued.Count + waiting,
            _records.Count(r => r.State == StepState.Failed && !r.Declined)));
        lines.Add(_ui.StatusTime(_clock.GetElapsedTime(_startedAt), _tokens.Now - _tokensAtStart));
        if (_asked.Count > 0)
            lines.Add(_ui.StatusAsked(_asked.Count));
        return lines;
    }

    /// <summary>The last step's full result, headed by its title.</summary>
    public IReadOnlyList<string> ExpandLines()
    {
        lock (_gate)
            return ExpandLinesLocked();
    }

    private IReadOnlyList<string> ExpandLinesLocked()
    {
        // A missing last step, or one without full result lines, yields the single
        // nothing-to-expand line.
        if (_last is not { } last || last.Full is not { Count: > 0 } full)
            return [_ui.NothingToExpand];

        var lines = new List<string> { _ui.ExpandedTitle(last.Action) };
        lines.AddRange(full.Select(l => "    " + l));
        return lines;
    }

    /// <inheritdoc />
    public void Write(string text)
    {
        lock (_gate)
        {
            // The owner is captured now because a deferred write replays on another flow, where
            // the ambient step differs.
            var owner = Owner;
            // Writes are held only when together steps exist and the writer is not the asking
            // step, so a single-step task is never held.
            if (_paused && _together.Count > 0 && !ReferenceEquals(owner, _asking))
            {
                _deferred.Add(() => Commit(text, owner));
                return;
            }
            Commit(text, owner);
        }
    }

    /// <inheritdoc />
    public void WriteLine(string text = "") => Write(text + "\n");

    /// <inheritdoc />
    public string? ReadLine()
    {
        Step? owner;
        lock (_gate)
        {
            // The asking step is taken from the flow that reads, so its answer is recorded under
            // its own header.
            owner = Owner;
            HideLive();
            _paused = true;
            // An asker set by an earlier unfinished line keeps the role.
            _asking ??= owner;
        }

        // Reads outside the lock, so the timer and other flows are not blocked; their output is
        // deferred meanwhile.
        var answer = _inner.ReadLine();

        lock (_gate)
        {
            // A null answer, such as end of input, is recorded as an empty line.
            owner?.Typed(answer ?? string.Empty);
            if (owner is not null)
                _lastWriter = owner;
            // The echoed Enter moved the cursor to a fresh row.
            _atLineStart = true;
            _paused = false;
            _asking = null;
            RunDeferred();
            ShowLive();
        }
        return answer;
    }

    /// <summary>The step that output on this flow belongs to: the ambient together step, or the
    /// current one.</summary>
    private Step? Owner
    {
        get
        {
            // An ambient step that has ended or belongs to another group is ignored, and
            // `_current` is used instead.
            var ambient = _ambient.Value;
            return ambient is null || !_together.Contains(ambient) ? _current : ambient;
        }
    }

    private void RunDeferred()
    {
        // The list is emptied before any held action runs, and actions run in the order they were
        // held.
        var held = _deferred.ToList();
        _deferred.Clear();
        foreach (var action in held)
            action();
    }

    /// <inheritdoc />
    public string? ReadQuestion(Ui questionUi, EditMode mode, BudgetReading budget,
        Func<IReadOnlyList<string>>? expand = null, IReadOnlyList<SlashHint>? hints = null)
        => _inner.ReadQuestion(questionUi, mode, budget, expand ?? ExpandLines, hints);

    /// <inheritdoc />
    public void Dispose()
    {
        lock (_gate)
        {
            // Only stops the timer; the screen and task state are left as they are.
            _timer?.Dispose();
            _timer = null;
        }
    }

    /// <summary>Reads pending keys (ctrl+o expands the last result) and redraws the live block
    /// when the input changed or the elapsed second moved on.</summary>
    internal void Tick()
    {
        lock (_gate)
        {
            // While paused the keys are left for the reader, and nothing is drawn over a prompt.
            if (!_inTask || _paused || !Live)
                return;

            var changed = false;
            // Drains every pending key on each tick.
            while (_inner.TryReadKey() is { } key)
            {
                // Character 15 is what ctrl+o sends on many consoles; the modifier check covers
                // consoles that report the key instead.
                if (key.KeyChar == '\u000f'
                    || (key.Modifiers.HasFlag(ConsoleModifiers.Control) && key.Key == ConsoleKey.O))
                {
                    HideLive();
                    foreach (var line in ExpandLinesLocked())
                        Emit(line + "\n");
                    ShowLive();
                }
                else
                    changed |= Typed(key);
            }
            // Redraws only when a key changed the typed line.
            if (changed)
                Refresh();

            // Truncates to whole seconds, so 1.95 s gives 1 and 2.05 s gives 2, and the clock row
            // is redrawn once per second instead of every 100 ms.
            var second = (long)_clock.GetElapsedTime(_startedAt).TotalSeconds;
            if (second != _lastSecond)
            {
                _lastSecond = second;
                Refresh();
            }
        }
    }

    /// <summary>Edits the line typed while work runs; Enter queues it as a request, or answers
    /// <c>/status</c>.</summary>
    private bool Typed(ConsoleKeyInfo key)
    {
        if (key.Key == ConsoleKey.Enter || key.KeyChar is '\n' or '\r')
        {
            var line = _typed.ToString().Trim();
            _typed.Clear();
            // An empty line still returns true, so the block is redrawn without the typed row.
            if (line.Length == 0)
                return true;

            HideLive();
            IReadOnlyList<string> shown;
            // Only `/status` is answered while working, compared on the first word in lower case,
            // so "/STATUS now" counts. Other commands get the only-status reply and are not
            // queued.
            if (SlashCommands.IsCommand(line))
            {
                shown = line.Split((char[]?)null, 2, StringSplitOptions.RemoveEmptyEntries)[0].ToLowerInvariant() == "/status"
                    ? [_ui.TypedWhileWorking(line), ..StatusLinesLocked()]
                    : [_ui.TypedWhileWorking(line), _ui.OnlyStatusWhileWorking];
            }
            else
            {
                // Plain lines are queued for `TakeAsked` and acknowledged on screen.
                _asked.Add(line);
                shown = [_ui.TypedWhileWorking(line), _ui.AskedQueued(line)];
            }
            EnsureLineStart();
            foreach (var row in shown)
                Emit(Style.Dim(row) + "\n");
            ShowLive();
            return true;
        }

        // Deletes the last typed character; on an empty line it changes nothing but still redraws.
        if (key.Key == ConsoleKey.Backspace || key.KeyChar is '\b' or '\x7f')
        {
            if (_typed.Length > 0)
                _typed.Length--;
            return true;
        }

        if (key.Key == ConsoleKey.Escape)
        {
            _typed.Clear();
            return true;
        }

        // Printable characters are appended. Other control keys return false and leave the block
        // as drawn.
        if (key.KeyChar != 0 && !char.IsControl(key.KeyChar))
        {
            _typed.Append(key.KeyChar);
            return true;
        }
        return false;
    }

    /// <summary>Writes output: under its owning step's header (printed first if needed) as
    /// <c>  ⎿ …</c> lines, or plain when no step owns it. An unfinished line pauses the live
    /// block.</summary>
    private void Commit(string text, Step? owner)
    {
        // Output ends any open model text and erases the block before the step's lines are
        // printed.
        CloseText();
        HideLive();
        if (owner is not null)
        {
            // A step's header appears only when it first writes, in the running colour that
            // `Recolor` later changes.
            if (!owner.HeaderShown)
            {
                EnsureLineStart();
                Emit(Header(owner, StepState.Running) + "\n");
                owner.HeaderShown = true;
                owner.HeaderState = StepState.Running;
            }
            var marked = new StringBuilder();
            foreach (var ch in text)
            {
                // The mark starts every line that has content, so "a\n\nb" prints as "  ⎿ a", an
                // empty line, then "  ⎿ b".
                if (_atLineStart && ch != '\n')
                {
                    marked.Append(ResultMark);
                    // The same marks go into `Step.Lines`, so `Recolor` counts the rows exactly as
                    // printed.
                    owner.Wrote(ResultMark);
                    _atLineStart = false;
                }
                marked.Append(ch);
                owner.Wrote(ch.ToString());
                _atLineStart = ch == '\n';
            }
            // Written directly instead of through `Emit`, which would reset `_lastWriter`.
            _inner.Write(marked.ToString());
            _lastWriter = owner;
        }
        else if (text.Length > 0)
            Emit(text);

        // A line left open, such as a prompt awaiting `ReadLine`, pauses the view, so no block is
        // drawn after it and other together steps wait.
        if (!_atLineStart)
        {
            _paused = true;
            _asking ??= owner;
        }
        else
            ShowLive();
    }

    private void Emit(string text)
    {
        if (text.Length == 0)
            return;
        _inner.Write(text);
        // Line-start tracking follows the last character emitted.
        _atLineStart = text[^1] == '\n';
        // Any other output breaks the link to the last writer, so the next together step to end
        // reprints its header.
        _lastWriter = null;
    }

    private void EnsureLineStart()
    {
        if (!_atLineStart)
            Emit("\n");
    }

    private void CommitTextLine(string line)
    {
        EnsureLineStart();
        // The first line of a segment gets the dot mark and later lines a two-space indent.
        Emit((_textStarted ? "  " : TextMark()) + line + "\n");
        _textOpen = _textStarted = true;
    }

    private void CloseText()
    {
        if (!_textOpen)
            return;
        // The unfinished tail is printed as a line of its own.
        if (_partial.Length > 0)
        {
            HideLive();
            CommitTextLine(_partial.ToString());
            _partial.Clear();
        }
        EnsureLineStart();
        _textOpen = _textStarted = false;
        _pendingIndent = false;
    }

    private string TextMark() => Style.Paint(TerminalStyle.DoneCode, "●") + " ";

    private void Refresh()
    {
        HideLive();
        ShowLive();
    }

    /// <summary>Erases the drawn live block.</summary>
    private void HideLive()
    {
        if (_drawnRows == 0)
            return;
        // Returns to column 0, moves up to the block's first row and erases to the end of the
        // screen. Four rows give "\r", ESC[3A, ESC[J.
        var erase = new StringBuilder("\r");
        if (_drawnRows > 1)
            erase.Append(Csi).Append(_drawnRows - 1).Append('A');
        erase.Append(Csi).Append('J');
        _inner.Write(erase.ToString());
        _drawnRows = 0;
        _atLineStart = true;
    }

    /// <summary>Draws the live block: pending text, running, waiting and queued steps, the
    /// working line and the line being typed.</summary>
    private void ShowLive()
    {
        // The block is drawn only in a live task, not while paused, not when already drawn, and
        // only from a fresh row.
        if (!_inTask || _paused || !Live || _drawnRows > 0 || !_atLineStart)
            return;

        // One column less than the width keeps rows from wrapping in the last column.
        var room = (_inner.Width ?? MinLiveWidth) - 1;
        var rows = new List<string>();
        if (_partial.Length > 0)
            rows.Add((_textStarted ? "  " : TextMark()) + Fit(_partial.ToString(), room - 2));

        // Once a step's header has printed, it scrolls with the output and leaves the block.
        if (_current is { HeaderShown: false } current)
        {
            rows.Add(Header(current, StepState.Running, room));
            rows.Add(Style.Dim(Fit(ResultMark + _ui.StepRunning(_clock.GetElapsedTime(current.StartedAt)), room)));
        }
        foreach (var step in _together.Where(s => !s.HeaderShown))
        {
            rows.Add(Header(step, step.Waiting ? StepState.Queued : StepState.Running, room));
            rows.Add(Style.Dim(Fit(ResultMark + (step.Waiting
                ? _ui.StepWaitsTogether(_togetherMax)
                : _ui.StepRunning(_clock.GetElapsedTime(step.StartedAt))), room)));
        }
        foreach (var step in _queued)
        {
            rows.Add(Header(step, StepState.Queued, room));
            rows.Add(Style.Dim(Fit(ResultMark + _ui.StepQueued, room)));
        }
        // A blank row separates the step rows from the working line.
        if (rows.Count > 0)
            rows.Add(string.Empty);

        rows.Add(Style.Accent(Fit(_ui.Working(_clock.GetElapsedTime(_startedAt), _tokens.Now - _tokensAtStart), room)));
        rows.Add(Style.Dim(Fit(ResultMark + _ui.WorkingHint, room)));
        if (_typed.Length > 0)
        {
            var typed = _typed.ToString();
            // A long typed line shows its tail. With room 40, text longer than 38 shows "…" and
            // its last 37 characters.
            var shown = typed.Length > room - 2
                ? "…" + typed[^Math.Max(1, room - 3)..]
                : typed;
            rows.Add(_ui.TypedWhileWorking(shown));
            rows.Add(Style.Dim(Fit(ResultMark + _ui.TypedHint, room)));
        }
        // Rows are joined with no trailing newline, leaving the cursor on the last row, as
        // `HideLive` expects.
        _inner.Write(string.Join("\r\n", rows));
        _drawnRows = rows.Count;
        _atLineStart = false;
    }

    /// <summary>Redraws a step's header above its output in the colour of its new state, when
    /// the rows it covers can be counted.</summary>
    private void Recolor(Step step, StepState state)
    {
        // Redraws only on a live terminal with a known width, and only when the colour changes.
        if (!Live || step.HeaderState == state || _inner.Width is not { } width)
            return;

        var rows = 0;
        foreach (var line in step.Lines)
        {
            // If any line's width can't be told, the header is left in its old colour.
            if (RowsOf(line, width) is not { } lineRows)
                return;
            rows += lineRows;
        }
        // Moves up past the counted result rows plus one to reach the header. A header with two
        // short lines needs 3.
        var up = rows + 1;
        // Rewrites the header, erases the rest of its row, and moves back down to where the cursor
        // was.
        _inner.Write($"{Csi}{up}A\r{Header(step, state, width - 1)}{Csi}K\r{Csi}{up}B");
        step.HeaderState = state;
    }

    /// <summary>How many terminal rows a line takes at <paramref name="width"/>, or <c>null</c>
    /// when it holds characters whose width can't be told.</summary>
    internal static int? RowsOf(string line, int width)
    {
        var length = 0;
        for (var i = 0; i < line.Length; i++)
        {
            var ch = line[i];
            if (ch == '\e')
            {
                // escape sequences take no cells
                i++;
                // Skips ESC, an optional '[', and the parameters up to the final letter; the
                // loop's increment then steps past that letter.
                if (i < line.Length && line[i] == '[')
                    i++;
                while (i < line.Length && !char.IsAsciiLetter(line[i]))
                    i++;
                continue;
            }
            // Control characters, surrogates and characters from U+1100 up, except the listed
            // symbols, may not take one cell each, so no count is returned.
            if (char.IsControl(ch) || char.IsSurrogate(ch)
                || (ch >= '\u1100' && ch is not ('—' or '‘' or '’' or '“' or '”' or '…' or '⎿' or '●' or '✓' or '✗')))
                return null;
            length++;
        }
        // Rounds up, and an empty line still takes a row. For example, 85 cells at width 40 take 3
        // rows.
        return Math.Max(1, (length + width - 1) / width);
    }

    private string Header(Step step, StepState state, int? room = null)
    {
        // The target keeps at least 16 characters even in a narrow room.
        var minTarget = 16;
        var size = room ?? (_inner.Width ?? 100) - 1;
        // Four columns are kept for the dot, its space and the parentheses. For example, room 79
        // and action "Read" leave 71 for the target.
        var name = Fit(step.Target, Math.Max(minTarget, size - step.Action.Length - 4));
        // Without colours the state is shown by a symbol instead of a coloured dot.
        if (!Style.Colors)
            return Symbol(state) + " " + step.Action + "(" + name + ")";
        // These are ANSI colour codes: green for done, 256-colour index 216 for running, grey for
        // queued and red for anything else.
        string color = state switch
        {
            StepState.Done => TerminalStyle.DoneCode,
            StepState.Running => TerminalStyle.AccentCode,
            StepState.Queued => TerminalStyle.QueuedCode,
            _ => TerminalStyle.RefusalCode,
        };
        return Style.Paint(color, "●") + " " + Style.Bold(step.Action) +
               Style.Dim("(" + name + ")");
    }

    private static string Symbol(StepState state) => state switch
    {
        StepState.Done => "✓",
        StepState.Running => "…",
        StepState.Queued => "·",
        _ => "✗",
    };

    /// <summary>
    /// The uncut name, used in the status lines and in the expanded view's title.
    /// </summary>
    private static string Plain(Step step) => step.Action + "(" + step.Target + ")";

    /// <summary>Puts the text on one line and cuts it to the room, ending in an ellipsis.</summary>
    private static string Fit(string text, int room)
    {
        // Line breaks become spaces so the text stays on one row.
        var single = text.ReplaceLineEndings(" ");
        // A room below 1 counts as 1. Longer text is cut to room−1 characters plus "…", so
        // "abcdefgh" in room 5 becomes "abcd…".
        return single.Length <= Math.Max(1, room)
            ? single
            : single[..Math.Max(0, room - 1)] + "…";
    }

    /// <summary>The <c>(…)</c> part of a step's header for the tool's input.</summary>
    internal static string TargetOf(string tool, JsonElement input) => tool switch
    {
        "list_files" => ProjectFileTools.PathOf(input) ?? ".",

        "run_command" => ProjectCommandTool.CommandOf(input) is { } command
            ? Ui.Printable(command).ReplaceLineEndings(" ")
            : string.Empty,

        "call_agent" => AgentRunner.Describe(input) ?? string.Empty,
        "git_commit" => GitCommitTool.TargetOf(input),
        "wait_for_build" when input.ValueKind == JsonValueKind.Object
                              && input.TryGetProperty("commit", out var commit)
                              && commit.ValueKind == JsonValueKind.String
            => Ui.Printable(commit.GetString() ?? string.Empty),
        "wait_for_build" => "HEAD",

        "use_skill" when input.ValueKind == JsonValueKind.Object
                         && input.TryGetProperty("skill", out var skill)
                         && skill.ValueKind == JsonValueKind.String
            => skill.GetString() ?? string.Empty,
        "use_skill" => string.Empty,

        _ => ProjectFileTools.PathOf(input) ?? string.Empty,
    };

    /// <summary>The target a step record carries: the agent's name for <c>call_agent</c>,
    /// otherwise <see cref="TargetOf"/>.</summary>
    internal static string RecordTargetOf(string tool, JsonElement input)
        => tool == "call_agent"
            ? input.ValueKind == JsonValueKind.Object
              && input.TryGetProperty("agent", out var agent)
              && agent.ValueKind == JsonValueKind.String
                ? agent.GetString() ?? string.Empty
                : string.Empty
            : TargetOf(tool, input);
}
