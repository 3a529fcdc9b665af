/*
 * Drives the program through AppHarness: most tests feed scripted input lines to RunAsync, then
 * check the captured output, the saved settings and the requests that reached the fake server.
 * InOrder is the shared check for texts that must appear in sequence. InputBox, SlashHints and
 * StatusBar are also rendered directly, to check how rows fit a given width. Tests that call
 * RunAsync more than once on one harness rely on what it keeps between runs, such as the saved
 * auto mode.
 */
using System.Text.Json.Nodes;
using Xunit;

namespace RalroRa.QuataVia.Tests;

/// <summary>The start screen, the input row and the slash commands, through App.</summary>
public class CommandTests
{
    /// <summary>
    /// Built for the en-US culture, so members such as En.Ready and En.AutoUsage give the exact
    /// texts the output must contain.
    /// </summary>
    private static readonly Ui En = Ui.For(new System.Globalization.CultureInfo("en-US"));

    /// <summary>
    /// Each part is searched ordinally, starting just past the end of the previous match. For the
    /// parts "a" and "b" in "b a b", "a" is found at 2, the next search starts at 3, and "b" is
    /// found at 4. A repeated part must therefore occur again.
    /// </summary>
    private static void InOrder(string output, params string[] parts)
    {
        var at = 0;
        foreach (var part in parts)
        {
            var found = output.IndexOf(part, at, StringComparison.Ordinal);
            Assert.True(found >= 0, $"'{part}' missing after {at} in:\n{output}");
            // Moving past the match, not just to its start, keeps a part from being satisfied by
            // the text of the part before it.
            at = found + part.Length;
        }
    }

    [Fact]
    public async Task TheStartScreenShowsHeaderBudgetAutoModeAndReady()
    {
        using var app = AppHarness.SignedIn();
        app.Write("quatavia.md", "Be brief.");
        app.Store.SaveAutoMode(true);
        // The only line is /exit, so the output holds the start screen and little else.
        var (_, output) = await app.RunAsync(["/exit"]);
        InOrder(output, QuataViaHeader.Title, app.Root, "project rules: yes, agents: 0",
            "Budget: 90% of the month left", En.AutoIsOnAtStart, En.Ready);
    }

    [Fact]
    public void TheInputBoxShowsSlashHintsTheStatusRowAndKeepsTheCursorInside()
    {
        var box = new InputBox(SlashHints.Of(En, ProjectContext.Load(Path.GetTempPath(), null)));
        // Types "/he" as three plain keystrokes with no key code and no modifiers, which is enough
        // for the hint list to narrow to /help.
        foreach (var c in "/he") box.Handle(new ConsoleKeyInfo(c, ConsoleKey.NoName, false, false, false), false);
        var style = TerminalStyle.Decide(true, null, null);
        // The reading's number is the used share: 40 used is shown as "budget 60%", and the status
        // row is always the last row.
        var budget = new BudgetReading(BudgetState.Ok, 40, null);
        var frame = box.Render(60, En, new EditMode(false), style, budget);
        Assert.Contains("/help  list the commands", frame.Rows);
        Assert.EndsWith("budget 60%", frame.Rows[^1]);

        // Eighty more characters overflow a 40-column box, so the input row must scroll instead of
        // growing wider.
        foreach (var c in new string('x', 80)) box.Handle(new ConsoleKeyInfo(c, ConsoleKey.NoName, false, false, false), false);
        frame = box.Render(40, En, new EditMode(false), style, budget);
        // At width 40 the row ends "xx │", with the border in column 39 and a space in column 38.
        // The cursor may stand on that space but must never reach the border.
        Assert.Equal(40, frame.Rows[1].Length);
        Assert.EndsWith("xx │", frame.Rows[1]);
        Assert.True(frame.CursorColumn <= 38, $"cursor at {frame.CursorColumn}");
    }

    [Theory]
    [InlineData(null, "⏵ ask before writing · shift+tab: mode · alt+enter: new line · /help · v", "budget 60%")]
    [InlineData(40, "⏵ ask before writing   ", "   budget 60%")]
    [InlineData(12, "⏵ ask befor", "⏵ ask befor")]
    public void TheStatusRowDropsOptionalPartsToFit(int? width, string start, string end)
    {
        var line = StatusBar.Line(En, new EditMode(false), TerminalStyle.Decide(true, null, null), width,
            new BudgetReading(BudgetState.Ok, 40, null));
        Assert.StartsWith(start, line);
        Assert.EndsWith(end, line);
        // The line must be at least one column narrower than the width it was given, for example
        // at most 39 characters for width 40.
        if (width is { } w) Assert.True(line.Length <= w - 1, line);
    }

    [Fact]
    public async Task HelpContextStatusClearAndExit()
    {
        using var app = AppHarness.SignedIn();
        // "never read" comes after /exit. The single chat asserted below shows that only "hello"
        // reached the server.
        var (code, output) = await app.RunAsync(["/help", "hello", "/context", "/status", "/clear", "/context", "/exit", "never read"]);
        Assert.Equal(0, code);
        // Every known command must appear once in the "  name — " form used by /help.
        Assert.Equal(SlashCommands.Known.Count, SlashCommands.Known.Count(c => output.Contains("  " + c + " — ")));
        // The one chat line counts as two messages, and /clear brings the count back to 0.
        InOrder(output, "Messages in the conversation: 2", "Nothing is running now.", En.Ready, "Messages in the conversation: 0");
        Assert.Single(app.Server.Chats);
    }

    [Fact]
    public async Task RulesAgentsAndSkillsAreListed()
    {
        using var app = AppHarness.SignedIn();
        app.Write("quatavia.md", "Be brief.\n");
        app.Write(".quatavia/agents/lister.md", "---\ndescription: Lists files\n---\nYou list.");
        app.Write(".quatavia/skills/greet/SKILL.md", "---\ndescription: Greets\n---\nSay hello.");
        var (_, output) = await app.RunAsync(["/rules", "/agents", "/skills", "/exit"]);
        InOrder(output, "Rules (", "Be brief.", "Agents (", "): 1", "@lister — Lists files", "Skills: 1", "/greet — Greets");
    }

    [Theory]
    [InlineData("/greet Bob", "Say hello.\n\nBob", "The skill /greet went to the model.")]
    [InlineData("/hidden", null, "Only the model invokes the skill hidden.")]
    [InlineData("/nonesuch", null, "No command or skill nonesuch.")]
    public async Task ASkillsCommandSendsItsTextToTheModel(string line, string? sent, string said)
    {
        using var app = AppHarness.SignedIn();
        app.Write(".quatavia/skills/greet/SKILL.md", "---\ndescription: Greets\n---\nSay hello.");
        app.Write(".quatavia/skills/hidden/SKILL.md", "---\nuser-invocable: false\n---\nSecret.");
        var (_, output) = await app.RunAsync([line, "/exit"]);
        Assert.Contains(said, output);
        // SingleOrDefault yields null when no chat reached the server, which is the expected value
        // for the refused cases.
        Assert.Equal(sent, app.Server.Chats.Select(FakeServer.LastUserText).SingleOrDefault());
    }

    [Fact]
    public async Task BudgetAndMachine()
    {
        using var app = AppHarness.SignedIn();
        app.Server.UsedPercent = 35;
        var (_, output) = await app.RunAsync(["/budget", "/machine", "/exit"]);
        InOrder(output, En.Ready, "Budget: 65% of the month left", "Machine: test-machine", "Connected: ",
            "Program: quatavia " + ProgramInfo.Version);
    }

    [Fact]
    public async Task BrainPicksTheExecutorTheNextRequestCarries()
    {
        using var app = AppHarness.SignedIn();
        // The ● marks the current model. The request after "/brain Fast" must carry the id in
        // parentheses ("fast"), not the shown name.
        var (_, output) = await app.RunAsync(["hello", "/brain", "/brain nonesuch", "/brain Fast", "/brain", "again", "/exit"]);
        InOrder(output, "● Standard (std)", "○ Fast (fast)", "No model \"nonesuch\".", "Model: Fast", "○ Standard (std)", "● Fast (fast)");
        Assert.Null(app.Server.Chats[0]["executor"]);
        Assert.Equal("fast", (string?)app.Server.Chats[1]["executor"]);
    }

    [Fact]
    public async Task AutoModeIsSavedAndAnnouncedAtTheNextStart()
    {
        using var app = AppHarness.SignedIn();
        // Each RunAsync reuses the same store, so the saved auto mode carries over into the next
        // run's start screen.
        var (_, output) = await app.RunAsync(["/auto on", "/exit"]);
        Assert.Contains("Auto mode: on, at start: on", output);
        Assert.True(app.Store.LoadAutoMode());
        (_, output) = await app.RunAsync(["/auto off", "/exit"]);
        Assert.Contains(En.AutoIsOnAtStart, output);
        Assert.False(app.Store.LoadAutoMode());
        (_, output) = await app.RunAsync(["/auto maybe", "/exit"]);
        Assert.DoesNotContain(En.AutoIsOnAtStart, output);
        Assert.Contains(En.AutoUsage, output);
    }

    [Fact]
    public async Task RolesAssignsAModelThatTheRoleUses()
    {
        using var app = AppHarness.SignedIn();
        // "dev" with an unknown model is refused. The assigned role shows up in the listing, and
        // the next chat request names its model.
        var (_, output) = await app.RunAsync(["/roles orchestrator coder", "/roles dev nonesuch", "/roles", "hello", "/exit"]);
        InOrder(output, "orchestrator: coder, saved in .quatavia/roles.md", "The server offers no model \"nonesuch\".",
            "orchestrator: coder", "development: not assigned", "Models: coder");
        Assert.Contains("coder", File.ReadAllText(Path.Combine(app.Root, ".quatavia", "roles.md")));
        Assert.Equal("coder", (string?)app.Server.Chats.Single()["model"]);
    }
}
