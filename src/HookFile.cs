/*
 * Turns Markdown rule files into ProjectHook records, or into HookProblem reasons when a file is
 * faulty, and gathers them from the project's hooks folder and from each active installed set.
 * Parse reads the fenced header into canonical keys, then checks event, action, tool and path in
 * that order and stops at the first fault. LoadWithShadowed reads the project's own folder before
 * the sets, so the rule loaded first keeps a name and later rules of that name are set aside as
 * shadowed. PathMatches turns a path glob into an anchored regular expression.
 */
namespace RalroRa.QuataVia;

/// <summary>The rule of a hook digested from a file of the project.</summary>
/// <remarks>
/// A file of hooks is Markdown, and its parameters are delimited by fences; the text after the closing fence is the message of the rule, unless <c>message</c> is given.
/// </remarks>
internal static class HookFile
{
    /// <summary>The folder of project hooks at the boundary of the project, relative to it.</summary>
    public const string Directory = ".quatavia/hooks";

    /// <summary>The fence that delimits the parameters of a rule.</summary>
    private const string Fence = "---";

    /// <summary>The parameters of a rule, in canonical form; each is also accepted by a Russian synonym.</summary>
    public static readonly IReadOnlyList<string> Keys = ["event", "tool", "path", "action", "message"];

    /// <summary>The deeds that may be fixed a rule for: the deed itself, a delegation and a skill.</summary>
    public static IReadOnlyList<string> KnownTools =>
        [.. AgentFile.AllTools, "call_agent", "use_skill"];

    /// <summary>Digests the text of a file of hooks; a rule that is not fixed correctly is returnd as a problem with the reason.</summary>
    public static (ProjectHook? Hook, HookProblem? Problem) Parse(string name, string content)
    {
        // Normalising CRLF first keeps a trailing carriage return off each line, so fences and
        // values from Windows files compare as written.
        string[] lines = content.Replace("\r\n", "\n").Split('\n');
        if (lines.Length == 0 || lines[0].Trim() != Fence)
            return (null, new HookProblem(name, HookProblemKind.NoHeader));

        // The search starts after the opening fence, so a file with a single fence line is
        // reported just like one with no opening fence.
        int closing = Array.FindIndex(lines, 1, l => l.Trim() == Fence);
        if (closing < 0)
            return (null, new HookProblem(name, HookProblemKind.NoHeader));

        Dictionary<string, string> parameters = new(StringComparer.Ordinal);
        // Each header line must be key: value; a later line with the same canonical key, in either
        // language, overwrites the earlier one.
        foreach (string line in lines[1..closing])
        {
            if (string.IsNullOrWhiteSpace(line)) continue;
            int colon = line.IndexOf(':');
            string key = colon > 0 ? line[..colon].Trim() : line.Trim();
            // A line without a colon, or starting with one, is reported with the whole trimmed
            // line as the unknown key; only the first colon splits, so path: a:b keeps a:b as the
            // value.
            if (colon <= 0 || KeyOf(key) is not string canonical)
                return (null, new HookProblem(name, HookProblemKind.UnknownKey, key));
            parameters[canonical] = line[(colon + 1)..].Trim();
        }

        // Event is checked before action, so a file that lacks both is reported only as NoEvent.
        if (!parameters.TryGetValue("event", out string? eventName) || eventName.Length == 0)
            return (null, new HookProblem(name, HookProblemKind.NoEvent));
        if (EventOf(eventName) is not HookEvent hookEvent)
            return (null, new HookProblem(name, HookProblemKind.UnknownEvent, eventName));

        if (!parameters.TryGetValue("action", out string? actionName) || actionName.Length == 0)
            return (null, new HookProblem(name, HookProblemKind.NoAction));
        if (ActionOf(actionName) is not HookAction action)
            return (null, new HookProblem(name, HookProblemKind.UnknownAction, actionName));

        // Quotes and backticks are stripped from the tool, and the name is lowercased unless
        // McpNames.IsPattern accepts it, in which case its case is kept as written.
        string? tool = parameters.TryGetValue("tool", out string? t) && t.Length > 0
            ? t.Trim('`', '"', '\'') : null;
        if (tool is not null && !McpNames.IsPattern(tool)) tool = tool.ToLowerInvariant();
        // Only before_write may omit the tool; it then falls back to write_file, so event:
        // before_write with no tool line yields Tool write_file.
        if (tool is null && hookEvent != HookEvent.BeforeWrite)
            return (null, new HookProblem(name, HookProblemKind.NoTool));
        tool ??= "write_file";
        // Besides * and the known deeds, any name that McpNames.IsPattern accepts passes, so such
        // names are not checked against the fixed list.
        if (tool != "*" && !KnownTools.Contains(tool) && !McpNames.IsPattern(tool))
            return (null, new HookProblem(name, HookProblemKind.UnknownTool, tool));

        // A path that is empty once quotes are stripped becomes null, which Matching treats as any
        // path.
        string? path = parameters.TryGetValue("path", out string? p) && p.Trim('`', '"', '\'').Length > 0
            ? p.Trim('`', '"', '\'') : null;
        // An explicit message key wins; otherwise the body after the closing fence, trimmed, is
        // the message, and it may be empty.
        string message = parameters.TryGetValue("message", out string? m) && m.Length > 0
            ? m
            : string.Join('\n', lines[(closing + 1)..]).Trim();

        return (new ProjectHook(name, hookEvent, tool, path, action, message), null);
    }

    /// <summary>Loads the hooks of the project in effect, and the problems of the files that are not.</summary>
    public static (IReadOnlyList<ProjectHook> Hooks, IReadOnlyList<HookProblem> Problems) Load(string root)
    {
        (IReadOnlyList<ProjectHook> hooks, _, IReadOnlyList<HookProblem> problems) = LoadWithShadowed(root);
        // The shadowed rules are dropped here; callers that only enforce rules need the effective
        // list and the problems.
        return (hooks, problems);
    }

    /// <summary>Loads the hooks of the project in effect, the rules of sets shadowed by the project's own, and the problems of the files that are not fixed correctly.</summary>
    public static (IReadOnlyList<ProjectHook> Hooks, IReadOnlyList<ProjectHook> Shadowed, IReadOnlyList<HookProblem> Problems) LoadWithShadowed(string root)
    {
        // Own collects every effective rule: the project's first, then each set's in the order
        // ProjectSets.Active yields the sets.
        List<ProjectHook> own = [];
        List<ProjectHook> shadowed = [];
        List<HookProblem> problems = [];
        Read(Path.Combine(root, Directory), null, own, problems);

        foreach (InstalledSet set in ProjectSets.Active(root))
        {
            List<ProjectHook> fromSet = [];
            // A faulty project file adds no rule to own, so a set rule of the same name stays in
            // effect; problems in set files are kept even when their name is shadowed.
            Read(Path.Combine(set.Folder, "hooks"), set.Name, fromSet, problems);
            foreach (ProjectHook hook in fromSet)
            {
                // The lookup runs over own, which already holds rules added from earlier sets, so
                // for a duplicate name the project rule wins, then the earliest set; names compare
                // case-insensitively, so Lint in a set is shadowed by the project's lint.
                ProjectHook? winner = own.FirstOrDefault(h =>
                    string.Equals(h.Name, hook.Name, StringComparison.OrdinalIgnoreCase));
                if (winner is null) own.Add(hook);
                else shadowed.Add(hook with { ShadowedBy = winner });
            }
        }
        return (own, shadowed, problems);
    }

    /// <summary>
    /// Results are appended, tagged with the set name or null for the project, so one problem list
    /// spans all folders.
    /// </summary>
    private static void Read(string directory, string? set, List<ProjectHook> hooks, List<HookProblem> problems)
    {
        // A missing folder contributes nothing and is not reported.
        if (!System.IO.Directory.Exists(directory)) return;
        // Only top-level .md files are read, sorted ordinally so the order of rules, and with it
        // which rule Decide names first, stays the same between runs.
        foreach (string file in System.IO.Directory.EnumerateFiles(directory, "*.md", SearchOption.TopDirectoryOnly).Order(StringComparer.Ordinal))
        {
            string name = Path.GetFileNameWithoutExtension(file);
            string content;
            // Only IO and access errors become Unreadable problems; any other exception from
            // reading reaches the caller.
            try { content = File.ReadAllText(file); }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
                problems.Add(new HookProblem(name, HookProblemKind.Unreadable) { Set = set });
                continue;
            }

            (ProjectHook? hook, HookProblem? problem) = Parse(name, content);
            // Parse returns a problem whenever it returns no rule, so the problem is present on
            // this branch.
            if (hook is not null) hooks.Add(hook with { Set = set });
            else problems.Add(problem! with { Set = set });
        }
    }

    /// <summary>Whether an instrument path falls under the glob of paths of the hook.</summary>
    /// <remarks>
    /// The glob is relative to the project, as paths are told the agent; <c>*</c> in it -- anything up to the boundary of an element of the path, <c>**</c> -- any number of elements, and a glob that ends in <c>/</c> grasps the whole content of that folder.
    /// Matching is case-sensitive on Linux and case-insensitive elsewhere.
    /// </remarks>
    public static bool PathMatches(string pattern, string relative)
    {
        string glob = pattern.Trim().Replace('\\', '/');
        while (glob.StartsWith("./", StringComparison.Ordinal)) glob = glob[2..];
        if (glob.EndsWith('/')) glob += "**";

        string regex = "^" + System.Text.RegularExpressions.Regex.Escape(glob)
            .Replace(@"\*\*/", "(?:.*/)?", StringComparison.Ordinal)
            .Replace(@"\*\*", ".*", StringComparison.Ordinal)
            .Replace(@"\*", "[^/]*", StringComparison.Ordinal)
            .Replace(@"\?", "[^/]", StringComparison.Ordinal) + "$";
        System.Text.RegularExpressions.RegexOptions options = OperatingSystem.IsLinux()
            ? System.Text.RegularExpressions.RegexOptions.CultureInvariant
            : System.Text.RegularExpressions.RegexOptions.CultureInvariant | System.Text.RegularExpressions.RegexOptions.IgnoreCase;
        // The relative path is matched as given, without slash normalisation; past the one-second
        // timeout Regex throws RegexMatchTimeoutException.
        return System.Text.RegularExpressions.Regex.IsMatch(
            relative, regex, options, TimeSpan.FromSeconds(1));
    }

    /// <summary>
    /// Keys are lowercased invariantly, so Event and EVENT are both accepted.
    /// </summary>
    private static string? KeyOf(string key) => key.ToLowerInvariant() switch
    {
        "event" or "событие" => "event",
        "tool" or "инструмент" => "tool",
        "path" or "путь" => "path",
        "action" or "действие" => "action",
        "message" or "текст" => "message",
        _ => null
    };

    /// <summary>
    /// Quotes are stripped and case is lowered only for the comparison; a problem reports the raw
    /// value.
    /// </summary>
    private static HookEvent? EventOf(string value) => value.Trim('`', '"', '\'').ToLowerInvariant() switch
    {
        "before_tool" or "до_вызова" => HookEvent.BeforeTool,
        "after_tool" or "после_вызова" => HookEvent.AfterTool,
        "before_write" or "до_записи" => HookEvent.BeforeWrite,
        _ => null
    };

    /// <summary>
    /// Any value other than ask or deny makes the whole file a problem rather than a rule with a
    /// default action.
    /// </summary>
    private static HookAction? ActionOf(string value) => value.Trim('`', '"', '\'').ToLowerInvariant() switch
    {
        "ask" or "спросить" => HookAction.Ask,
        "deny" or "запретить" => HookAction.Deny,
        _ => null
    };
}
