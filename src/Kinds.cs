/*
 * The small closed sets of values the program's parts hand each other: how a turn, a step, a
 * build, a commit, a command or a set change ended, and what state an MCP server or sign-in is in.
 */
namespace RalroRa.QuataVia;

/// <summary>How one question to the model ended.</summary>
internal enum TurnOutcome
{
    /// <summary>The model gave its final answer.</summary>
    Answered,
    /// <summary>The server refused the request, or a tool call was refused before it ran.</summary>
    Refused,
    /// <summary>The step ceiling was reached before an answer.</summary>
    Stopped,
    /// <summary>The AI budget ran out.</summary>
    BudgetStopped,
    /// <summary>The stream broke off.</summary>
    Interrupted,
    /// <summary>The person cancelled the turn.</summary>
    Cancelled,
}

/// <summary>Where one tool step stands in the work view.</summary>
internal enum StepState { Queued, Running, Done, Failed }

/// <summary>How a CI run stands.</summary>
internal enum BuildStatus { Running, Green, Red, Paused }

/// <summary>How waiting for a CI build ended.</summary>
internal enum BuildEnd { Green, Red, Paused, Failed, TimedOut, NoCommit, NotConnected }

/// <summary>The hosting systems the MCP code tells apart.</summary>
internal enum McpSystem { Unknown, GitHub, GitLab, Atlassian }

/// <summary>What is known of one configured MCP server in this session.</summary>
internal enum McpState { NotEnabled, NotApproved, Pending, Connected, Failed, NeedsLogin, LoginExpired, Missing }

/// <summary>Which server list an MCP server came from.</summary>
internal enum McpSource { Personal, Project }

/// <summary>What a kept MCP sign-in is good for.</summary>
internal enum McpSignIn { None, SignedIn, Expired }

/// <summary>What an MCP action does, judged from its name.</summary>
internal enum McpActionKind { Read, Write, Delete }

/// <summary>Whether an MCP call runs at once or is asked about first.</summary>
internal enum McpDecision { Runs, Asks }

/// <summary>When a project hook is consulted.</summary>
internal enum HookEvent { BeforeTool, AfterTool, BeforeWrite }

/// <summary>What a project hook does when it matches.</summary>
internal enum HookAction { Deny, Ask }

/// <summary>Why a hook file could not be read as written.</summary>
internal enum HookProblemKind { Unreadable, NoHeader, NoEvent, NoTool, NoAction, UnknownKey, UnknownEvent, UnknownTool, UnknownAction }

/// <summary>What git says about the project folder's unsaved work.</summary>
internal enum FolderCheck { NothingToSave, HasChanges, NothingSaved, Unknown }

/// <summary>What the hooks said about one write.</summary>
internal enum WriteVerdict { NoHook, Confirmed, Refused }

/// <summary>How a model's stream ended.</summary>
internal enum StreamEnd { Answered, ToolCalls, Length, Refused, Interrupted }

/// <summary>What one set install, update or removal did.</summary>
internal enum SetOutcome { Installed, Updated, Removed, AlreadyCurrent, AlreadyInstalled, NotInstalled, NotInCatalog, CatalogUnavailable, Unsafe }

/// <summary>The kinds of server refusal the program words itself.</summary>
internal enum RefusalKind { BudgetExhausted, ProviderKeyMissing, TrafficLimit, Other }

/// <summary>Whether a Jira comment can be posted for a commit.</summary>
internal enum JiraCommentReach { NoJira, NotOpenToDocs, Ready }

/// <summary>How a commit flow ended.</summary>
internal enum CommitEnd { Committed, Nothing, Stopped }

/// <summary>What a typed slash line turned out to be.</summary>
internal enum CommandOutcome { NotACommand, Handled, Exit, Skill, Team, Commit }

/// <summary>What the server said about the AI budget.</summary>
internal enum BudgetState { Ok, NotGranted, Unknown }

/// <summary>Why auto mode still asks before a command.</summary>
internal enum AutoAskReason { ShellSigns, Outside, RunsAnother, Privilege, Deletes, Network, System, Commit, Unlisted }

/// <summary>What a compaction did.</summary>
internal enum CompactOutcome { Nothing, Compacted, Failed }
