/*
 * Runs the whole program through AppHarness against FakeServer to check sign-in: a first run
 * connecting through the browser, a later run reusing the saved key, a rejected key being
 * replaced, and a task whose tool call is carried out.
 */
using System.Text.Json.Nodes;
using Xunit;

namespace RalroRa.QuataVia.Tests;

public class AppTests
{
    [Fact]
    public async Task FirstStartSignsInThroughTheBrowserAndTheNextReusesTheKey()
    {
        using var app = new AppHarness();
        var (code, output) = await app.RunAsync(["/exit"]);
        Assert.Equal(0, code);
        Assert.Equal([FakeServer.Address + "/connect"], app.Browser.Opened);
        Assert.Equal("key-1", app.Store.LoadMachineKey()!.AccessToken);
        Assert.Contains("Ready.", output);

        (code, output) = await app.RunAsync(["/exit"]);
        Assert.Equal(0, code);
        // Opened still holds only the first run's address, so the second run signed in with the
        // saved key and opened no browser.
        Assert.Single(app.Browser.Opened);
        // FakeServer reports UsedPercent 10 by default, so 90% is left.
        Assert.Contains("Budget: 90% of the month left", output);
    }

    [Fact]
    public async Task ARevokedKeyIsDeletedAndTheMachineConnectsAgain()
    {
        using var app = new AppHarness();
        // "old" is not in Server.Tokens, so every authorized call gets 401 with the revoked code
        // until the browser flow adds key-1.
        app.Store.SaveMachineKey(new MachineKey("old", Guid.NewGuid(), "m", DateTimeOffset.UtcNow));
        var (code, _) = await app.RunAsync(["/exit"]);
        Assert.Equal(0, code);
        Assert.Equal("key-1", app.Store.LoadMachineKey()!.AccessToken);
    }

    [Fact]
    public async Task ATaskRunsTheModelsToolCallsAndReportsThem()
    {
        using var app = AppHarness.SignedIn();
        app.Write("a.txt", "hello");
        app.Server.Model = request => FakeServer.LastToolResult(request) is { } result
            ? [FakeServer.Text("listed: " + result)]
            : [FakeServer.Call("list_files", new { })];
        var (_, output) = await app.RunAsync(["what is here?", "/exit"]);
        Assert.Contains("listed: a.txt", output);
        Assert.Contains("Done in", output);
        Assert.Single(Directory.GetFiles(Path.Combine(app.Root, ".quatavia", "logs"), "*-task-1.md"));
    }
}
