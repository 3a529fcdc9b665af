/*
 * Unit checks of small decision rules, with no harness: which kind a refusal code maps to, which
 * refusal drops the machine key, which reason auto mode gives for asking about a shell command,
 * how the allow list of system actions is read, the review verdict format, and which server
 * addresses are accepted.
 */
using Xunit;

namespace RalroRa.QuataVia.Tests;

public class RulesTests
{
    [Fact]
    public void RefusalCodesAreMatchedExactly()
    {
        Assert.Equal(RefusalKind.BudgetExhausted, GatewayRefusals.KindOf(new ServerRefusal(402, "quatavia_budget_exhausted", "")));
        Assert.Equal(RefusalKind.ProviderKeyMissing, GatewayRefusals.KindOf(new ServerRefusal(409, "quatavia_provider_key_missing", "")));
        Assert.Equal(RefusalKind.TrafficLimit, GatewayRefusals.KindOf(new ServerRefusal(429, "quatavia_traffic_limit", "")));
        // The match is case-sensitive, so the upper-case code is Other even with status 402.
        Assert.Equal(RefusalKind.Other, GatewayRefusals.KindOf(new ServerRefusal(402, "QUATAVIA_BUDGET_EXHAUSTED", "")));
    }

    [Fact]
    public void OnlyARevokedMachineLosesItsKey()
    {
        Assert.True(MachineKeyRules.DropsKey(new ServerRefusal(401, "quatavia_machine_revoked", "")));
        Assert.False(MachineKeyRules.DropsKey(new ServerRefusal(402, "quatavia_budget_exhausted", "")));
    }

    [Theory]
    [InlineData("dotnet build", null)]
    [InlineData("ls && rm -rf x", "ShellSigns")]
    [InlineData("cat ../secret", "Outside")]
    [InlineData("sudo rm x", "Privilege")]
    [InlineData("r'm' -rf x", "Deletes")]
    public void AutoModeAsksForTheFirstReasonFound(string command, string? reason)
        => Assert.Equal(reason, AutoCommandRules.ReasonToAsk(command)?.ToString());

    [Fact]
    public void AllowListReadsOnlyItsOwnHeading()
    {
        // Only the list under "# Allowed system actions" counts. Backticks around a pattern are
        // accepted, a line that is not a pattern is skipped, and the gitlab line under "# Other"
        // is ignored.
        var rules = "# Allowed system actions\n- `github.create_*`\n- not a pattern\n# Other\n- gitlab.delete_*\n";
        var allow = McpAllowList.Parse(rules);
        Assert.True(allow.Allows(McpNames.Wire("github", "create_issue")));
        Assert.False(allow.Allows(McpNames.Wire("gitlab", "delete_project")));
    }

    [Fact]
    public void ReviewVerdictReadsTheFirstLine()
    {
        // Leading blank lines and bold marks are allowed on the verdict line. "CHANGES:" lists
        // items under "-" or "*" bullets.
        Assert.True(ReviewVerdict.Parse("\n**APPROVE**\nfine").Approved);
        var changes = ReviewVerdict.Parse("CHANGES:\n- rename X\n* add a test");
        Assert.True(changes.WellFormed);
        Assert.False(changes.Approved);
        Assert.Equal(["rename X", "add a test"], changes.Changes);
        // A lower-case word without the expected form is not well-formed, and neither is a blank
        // reply.
        Assert.False(ReviewVerdict.Parse("approve").WellFormed);
        Assert.False(ReviewVerdict.Parse("  ").WellFormed);
    }

    [Theory]
    [InlineData(null, "https://api.service.example")]
    [InlineData("http://127.0.0.1:5005/", "http://127.0.0.1:5005")]
    [InlineData("http://server.example", null)]
    [InlineData("https://user@server.example", null)]
    public void ServerAddressAllowsPlainHttpOnlyHere(string? setting, string? expected)
    {
        var ok = ServerAddress.TryResolve(setting, out var address);
        Assert.Equal(expected is not null, ok);
        if (ok) Assert.Equal(expected, ServerAddress.Canonical(address!));
    }
}
