/*
 * Exercises sets and hooks. ProjectSets downloads sets as a gzipped tar through an
 * HttpMessageHandler and unpacks each set under .quatavia/sets/NAME. Hooks are rule files in
 * .quatavia/hooks or inside a set that deny or ask around tool calls. Catalog serves whatever
 * archive it holds at the moment, so a test can swap it between install and update, count
 * downloads, or make the body fail while it is read. ArchiveOf builds archives in the catalog's
 * layout, and Writer is a scripted model that requests write_file, so hooks meet a real tool call
 * in a harness run.
 */
using System.Formats.Tar;
using System.IO.Compression;
using System.Net;
using System.Text;
using System.Text.Json.Nodes;
using Xunit;

namespace RalroRa.QuataVia.Tests;

/// <summary>Project hooks and sets: rule files, the catalog archive, install, update, remove, and what a set brings.</summary>
public class SetsHooksTests
{
    /// <summary>A catalog server that answers every GET with the archive it holds now.</summary>
    private sealed class Catalog : HttpMessageHandler
    {
        /// <summary>
        /// When null, every request gets 404.
        /// </summary>
        public byte[]? Archive;
        /// <summary>
        /// Counts every request, including those answered 404 or with a failing body, so a test can
        /// check that an install made no download.
        /// </summary>
        public int Downloads;
        /// <summary>
        /// When set, it takes precedence over Archive and the response body throws as soon as it is
        /// read.
        /// </summary>
        public bool Drops;

        protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken ct)
        {
            Downloads++;
            return Task.FromResult(Drops ? new HttpResponseMessage(HttpStatusCode.OK) { Content = new StreamContent(new Dropping()) }
                : Archive is null ? new HttpResponseMessage(HttpStatusCode.NotFound)
                : new HttpResponseMessage(HttpStatusCode.OK) { Content = new ByteArrayContent(Archive) });
        }
    }

    /// <summary>A body whose connection drops while it is read.</summary>
    private sealed class Dropping : MemoryStream
    {
        /// <summary>
        /// The IOException message, "connection reset", comes back as the install's Detail.
        /// </summary>
        public override ValueTask<int> ReadAsync(Memory<byte> buffer, CancellationToken ct) => throw new IOException("connection reset");
    }

    /// <summary>A gzipped tar laid out as the published catalog: one top folder, then sets/NAME/...</summary>
    private static byte[] ArchiveOf(params (string Path, string Text)[] files)
    {
        // leaveOpen keeps the buffer usable after the gzip stream is disposed. The gzip and tar
        // writers must be closed first, so that the tar end and the gzip trailer are written
        // before ToArray.
        using var buffer = new MemoryStream();
        using (var gzip = new GZipStream(buffer, CompressionLevel.Fastest, leaveOpen: true))
        using (var tar = new TarWriter(gzip, TarEntryFormat.Pax))
            foreach (var (path, text) in files)
                tar.WriteEntry(new PaxTarEntry(TarEntryType.RegularFile, "top/sets/" + path)
                    { DataStream = new MemoryStream(Encoding.UTF8.GetBytes(text)) });
        return buffer.ToArray();
    }

    private static readonly (string, string)[] Demo =
    [
        ("demo/SET.md", "---\ndescription: Demo set\n---\n"),
        ("demo/agents/reviewer.md", "---\ndescription: Reviews\ntools: read_file\n---\nReview it."),
        ("demo/hooks/guard.md", "---\nevent: before_tool\ntool: write_file\npath: secrets/**\naction: deny\n---\nHands off."),
        ("demo/skills/notes/SKILL.md", "---\ndescription: Notes\n---\nNOTES-BODY"),
    ];

    /// <summary>A model that calls write_file on the path named in a "write PATH" task, then says what the tool answered.</summary>
    private static IEnumerable<object> Writer(JsonObject request)
        => FakeServer.LastToolResult(request) is { } result ? [FakeServer.Text("tool said: " + result)]
            : FakeServer.LastUserText(request) is var text && text.StartsWith("write ", StringComparison.Ordinal)
                ? [FakeServer.Call("write_file", new { path = text[6..], content = "x" })]
                : [FakeServer.Text("ok")];

    /// <summary>
    /// Counts non-overlapping occurrences: splitting "a, b, c" on "," gives three pieces, so the
    /// count is 2.
    /// </summary>
    private static int Count(string text, string part) => text.Split(part).Length - 1;

    [Fact]
    public async Task AnInstalledSetsAgentSkillAndHookTakePart()
    {
        using var app = AppHarness.SignedIn();
        var catalog = new Catalog { Archive = ArchiveOf(Demo) };
        // Added lists the installed files relative to the set's folder, in the order checked
        // below.
        var change = await new ProjectSets(app.Root, catalog, TimeProvider.System).InstallAsync("demo", CancellationToken.None);
        Assert.Equal(SetOutcome.Installed, change.Outcome);
        Assert.Equal(["SET.md", "agents/reviewer.md", "hooks/guard.md", "skills/notes/SKILL.md"], change.Added);

        app.Server.Model = Writer;
        // "/notes" runs the set's skill, and "write secrets/k.txt" makes Writer attempt a write
        // that the set's hook must stop.
        var (_, output) = await app.RunAsync(["/sets", "/agents", "/skills", "/notes", "write secrets/k.txt", "/exit"]);
        // The set line counts one skill, one agent and one hook, matching Demo.
        Assert.Contains("demo " + change.Version + " — Demo set (1 skills, 1 agents, 1 hooks)", output);
        Assert.Contains("@reviewer — Reviews [set demo]", output);
        Assert.Contains("/notes — Notes [set demo]", output);
        Assert.Contains(app.Server.Chats, c => FakeServer.LastUserText(c) == "NOTES-BODY");
        Assert.Contains("The hook guard denies: write_file secrets/k.txt", output);
        Assert.False(File.Exists(Path.Combine(app.Root, "secrets", "k.txt")));
    }

    [Theory]
    [InlineData("event: before_tool\ntool: write_file\naction: deny", "", false, "forbids this call")]
    [InlineData("event: before_tool\ntool: write_file\npath: other/**\naction: deny", "y", true, "Wrote 1 bytes")]
    [InlineData("event: before_write\npath: docs/\naction: ask", "y", true, "Wrote 1 bytes")]
    [InlineData("event: before_write\npath: docs/\naction: ask", "n", false, "The developer declined this call")]
    [InlineData("event: after_tool\ntool: \"*\"\naction: deny", "y", true, "withholds its result")]
    public async Task ProjectHooksDenyOrAskAroundAToolCall(string header, string answer, bool written, string told)
    {
        using var app = AppHarness.SignedIn();
        app.Write(".quatavia/hooks/rule.md", $"---\n{header}\n---\nA rule.\n");
        app.Server.Model = Writer;
        // An answer line is scripted only where a question is expected. An empty answer means the
        // call is denied before anything is asked.
        string[] lines = answer.Length > 0 ? ["write docs/a.md", answer, "/exit"] : ["write docs/a.md", "/exit"];
        await app.RunAsync(lines);
        Assert.Equal(written, File.Exists(Path.Combine(app.Root, "docs", "a.md")));
        Assert.Contains(told, FakeServer.LastToolResult(app.Server.Chats[^1]));
    }

    [Fact]
    public async Task AgentsCalledTogetherPassTheHooksToo()
    {
        using var app = AppHarness.SignedIn();
        app.Write(".quatavia/agents/lister.md", "---\ntools: list_files\n---\nYou list the files.");
        app.Write(".quatavia/hooks/rule.md", "---\nevent: before_tool\ntool: call_agent\naction: deny\n---\n");
        // Builds one streamed tool call to call_agent. Both calls arrive in the same delta, so the
        // hook must stop each of them.
        object Call(int i) => new { index = i, id = "call-" + i, function = new { name = AgentRunner.CallAgent, arguments = "{\"agent\":\"lister\",\"task\":\"look\"}" } };
        app.Server.Model = request => FakeServer.LastToolResult(request) is { } result
            ? [FakeServer.Text("told: " + result)]
            : [new { choices = new[] { new { delta = new { tool_calls = new[] { Call(0), Call(1) } }, finish_reason = "tool_calls" } } }];
        await app.RunAsync(["look twice", "/exit"]);
        // Only the first request and the follow-up carrying the tool results reach the server, so
        // neither denied agent sent a request of its own.
        Assert.Equal(2, app.Server.Chats.Count);
        Assert.Contains("forbids this call", FakeServer.LastToolResult(app.Server.Chats[^1]));
    }

    [Theory]
    [InlineData("event: before_tool\ntool: list_files\naction: deny", "no header between --- lines")]
    [InlineData("---\nwhen: always\n---", "unknown key «when»")]
    [InlineData("---\ntool: list_files\naction: deny\n---", "no event")]
    [InlineData("---\nevent: before_tool\naction: deny\n---", "no tool")]
    [InlineData("---\nevent: before_tool\ntool: erase_disk\naction: deny\n---", "unknown tool «erase_disk»")]
    [InlineData("---\nevent: before_tool\ntool: list_files\naction: maybe\n---", "unknown action «maybe»")]
    public async Task AFaultyHookFileIsReportedOnceAndDoesNothing(string content, string reported)
    {
        using var app = AppHarness.SignedIn();
        app.Write(".quatavia/hooks/bad.md", content);
        // Each chat line leads to one list_files call, then a text reply.
        app.Server.Model = request => FakeServer.LastToolResult(request) is { } result
            ? [FakeServer.Text("listed: " + result)] : [FakeServer.Call("list_files", new { })];
        var (_, output) = await app.RunAsync(["look", "look again", "/exit"]);
        // Two turns load the hooks, but the fault is reported once.
        Assert.Equal(1, Count(output, "A hook rule is not in effect (.quatavia/hooks/bad.md): " + reported));
        // Both list_files calls still run, so a faulty hook blocks nothing.
        Assert.Equal(2, Count(output, "listed: "));
    }

    [Theory]
    [InlineData("secrets/**", "secrets/a/b.txt", true)]
    [InlineData("secrets/*", "secrets/a/b.txt", false)]
    [InlineData("docs/api/", "docs/api/x/y.md", true)]
    [InlineData("*.md", "a/b.md", false)]
    [InlineData("**/*.md", "b.md", true)]
    [InlineData("./src/?.cs", "src/a.cs", true)]
    [InlineData("src/?.cs", "src/ab.cs", false)]
    public void HookPathsMatchAsGlobs(string pattern, string path, bool matches)
        => Assert.Equal(matches, HookFile.PathMatches(pattern, path));

    [Fact]
    public void TheCatalogKeepsOnlyFilesASetMayInstall()
    {
        // Dropped entries: an agent in a sub-folder, a non-.md file, a hidden hook, a SKILL.md
        // directly under skills, a loose notes.md, a set named "..bad", and a file outside any
        // set. Flows may have non-ASCII names, and a skill may carry files in sub-folders.
        var catalog = SetCatalog.Read(ArchiveOf(
            ("demo/SET.md", "---\ndescription: 'Demo'\n---"), ("demo/quatavia.md", "rules"),
            ("demo/agents/a.md", "a"), ("demo/agents/sub/b.md", "b"), ("demo/agents/a.txt", "t"),
            ("demo/hooks/.hidden.md", "h"), ("demo/flows/Überprüfung.md", "f"),
            ("demo/skills/s/SKILL.md", "s"), ("demo/skills/s/ex/e.md", "e"), ("demo/skills/SKILL.md", "shallow"),
            ("demo/notes.md", "n"), ("..bad/agents/a.md", "x"), ("README.md", "loose")));
        Assert.Null(catalog.Failure);
        var demo = Assert.Single(catalog.Sets.Values);
        // The quotes around the description value are removed.
        Assert.Equal("Demo", demo.Description);
        Assert.Equal(["SET.md", "agents/a.md", "flows/Überprüfung.md", "quatavia.md", "skills/s/SKILL.md", "skills/s/ex/e.md"],
            demo.Files.Keys.Order(StringComparer.Ordinal));
        // Three bytes that are not gzip report "archive unreadable" instead of throwing.
        Assert.Equal("archive unreadable", SetCatalog.Read([1, 2, 3]).Failure);
    }

    [Fact]
    public async Task UpdateAndRemoveKeepWhatWasEditedByHand()
    {
        using var app = new AppHarness();
        var catalog = new Catalog { Archive = ArchiveOf(Demo) };
        var sets = new ProjectSets(app.Root, catalog, TimeProvider.System);
        await sets.InstallAsync("demo", CancellationToken.None);
        // A hand edit to an installed file, which update and remove must both keep.
        app.Write(".quatavia/sets/demo/agents/reviewer.md", "mine");
        // The new archive changes reviewer and guard, adds other, and no longer has the notes
        // skill.
        catalog.Archive = ArchiveOf(("demo/SET.md", "---\ndescription: Demo set\n---\n"), ("demo/agents/reviewer.md", "A2"),
            ("demo/agents/other.md", "B"), ("demo/hooks/guard.md", "---\nevent: before_write\naction: ask\n---"));

        var updated = Assert.Single(await sets.UpdateAsync("demo", CancellationToken.None));
        Assert.Equal(SetOutcome.Updated, updated.Outcome);
        Assert.Equal(["agents/other.md"], updated.Added);
        Assert.Equal(["hooks/guard.md"], updated.Replaced);
        Assert.Equal(["skills/notes/SKILL.md"], updated.Deleted);
        Assert.Equal(["agents/reviewer.md"], updated.KeptEdited);
        Assert.Equal("mine", File.ReadAllText(Path.Combine(app.Root, ".quatavia/sets/demo/agents/reviewer.md")));
        Assert.False(Directory.Exists(Path.Combine(app.Root, ".quatavia/sets/demo/skills")));
        // With no name, UpdateAsync looks at every installed set; this one has just been updated,
        // so it is already current.
        Assert.Equal(SetOutcome.AlreadyCurrent, Assert.Single(await sets.UpdateAsync(null, CancellationToken.None)).Outcome);

        var removed = sets.Remove("demo");
        Assert.Equal(SetOutcome.Removed, removed.Outcome);
        // Remove deletes the files it installed and still matches, keeps the edited one, and stops
        // listing the set even though that file remains.
        Assert.Equal(["SET.md", "agents/other.md", "hooks/guard.md"], removed.Deleted);
        Assert.Equal(["agents/reviewer.md"], removed.KeptEdited);
        Assert.Empty(ProjectSets.Installed(app.Root));
        Assert.True(File.Exists(Path.Combine(app.Root, ".quatavia/sets/demo/agents/reviewer.md")));
    }

    [Fact]
    public async Task InstallRefusesWhatItCannotPlaceAndKeepsFilesAlreadyThere()
    {
        using var app = new AppHarness();
        // With no archive the catalog answers 404, which the install reports as "HTTP 404".
        var catalog = new Catalog();
        var sets = new ProjectSets(app.Root, catalog, TimeProvider.System);
        var failed = await sets.InstallAsync("demo", CancellationToken.None);
        Assert.Equal((SetOutcome.CatalogUnavailable, "HTTP 404"), (failed.Outcome, failed.Detail));
        catalog.Drops = true;
        var dropped = await sets.InstallAsync("demo", CancellationToken.None);
        Assert.Equal((SetOutcome.CatalogUnavailable, "connection reset"), (dropped.Outcome, dropped.Detail));
        catalog.Drops = false;

        catalog.Archive = ArchiveOf(Demo);
        var missing = await sets.InstallAsync("other", CancellationToken.None);
        // A name the catalog lacks reports the names it does have, here "demo".
        Assert.Equal((SetOutcome.NotInCatalog, "demo"), (missing.Outcome, missing.Detail));
        // A file already in place before the install counts as the project's own: it is kept and
        // listed as KeptOwn.
        app.Write(".quatavia/sets/demo/hooks/guard.md", "own");
        var installed = await sets.InstallAsync("demo", CancellationToken.None);
        Assert.Equal(["hooks/guard.md"], installed.KeptOwn);
        Assert.Equal("own", File.ReadAllText(Path.Combine(app.Root, ".quatavia/sets/demo/hooks/guard.md")));

        var downloads = catalog.Downloads;
        // Names match regardless of case, and an installed set is recognised before anything is
        // downloaded.
        Assert.Equal(SetOutcome.AlreadyInstalled, (await sets.InstallAsync("DEMO", CancellationToken.None)).Outcome);
        Assert.Equal(downloads, catalog.Downloads);
    }

    [Fact]
    public async Task TheProjectsOwnFilesShadowASetsOfTheSameName()
    {
        using var app = new AppHarness();
        await new ProjectSets(app.Root, new Catalog { Archive = ArchiveOf(Demo) }, TimeProvider.System).InstallAsync("demo", CancellationToken.None);
        // "Guard.md" shadows the set's "guard.md" despite the different case, so hook names are
        // compared without regard to case.
        app.Write(".quatavia/hooks/Guard.md", "---\nevent: before_tool\ntool: list_files\naction: ask\n---");
        app.Write(".quatavia/agents/reviewer.md", "Mine.");
        app.Write(".quatavia/skills/notes/SKILL.md", "Mine.");

        // The third value is not needed here.
        var (hooks, shadowed, _) = HookFile.LoadWithShadowed(app.Root);
        Assert.Equal(("Guard", null), (Assert.Single(hooks).Name, hooks[0].Set));
        Assert.Equal(("demo", "Guard"), (Assert.Single(shadowed).Set, shadowed[0].ShadowedBy!.Name));
        var project = ProjectContext.Load(app.Root);
        // The project's own agent wins, with no set recorded, and the set's agent of the same name
        // is listed as shadowed.
        Assert.Equal(("Mine.", null), (project.FindAgent("reviewer")!.Text, project.FindAgent("reviewer")!.Set));
        Assert.Equal("demo", Assert.Single(project.ShadowedAgents).Set);
        Assert.Equal(SkillLevel.Project, project.FindSkill("notes")!.Level);
    }
}
