/*
 * Builds the working context from disk and turns it into the model's instructions. Load reads the
 * rules file, the project's own agents and then the agents of each active set, and a set agent
 * whose name is already taken is set aside as shadowed instead of being dropped. SystemPrompt and
 * AgentSystemPrompt share three helpers for the tool rules, the connected systems and the project
 * rules. The main prompt adds the agent and skill lists, while an agent's prompt ends with that
 * agent's own text.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;

namespace RalroRa.QuataVia;

/// <summary>The working context: the folder, the project rules, and the skills the model can use.</summary>
internal sealed record ProjectContext(
    string Root,
    string? Rules,
    IReadOnlyList<ProjectAgent> Agents,
    IReadOnlyList<ProjectSkill>? Skills = null)
{
    public const string RulesFile = "quatavia.md";
    public const string ProgramDirectory = ".quatavia";
    public const string AgentsDirectory = ".quatavia/agents";

    /// <summary>
    /// The positional argument may be null; it becomes an empty array here, so readers of Skills
    /// never see null.
    /// </summary>
    public IReadOnlyList<ProjectSkill> Skills { get; init; } = Skills ?? Array.Empty<ProjectSkill>();

    /// <summary>Agents of installed sets whose name a project agent already uses.</summary>
    public IReadOnlyList<ProjectAgent> ShadowedAgents { get; init; } = Array.Empty<ProjectAgent>();

    /// <summary>
    /// Expression-bodied, so the rules text is parsed again on every access; the same holds for
    /// AllowedSystemActions.
    /// </summary>
    public CommandAllowList AllowedCommands => CommandAllowList.Parse(Rules);

    public McpAllowList AllowedSystemActions => McpAllowList.Parse(Rules);

    /// <summary>
    /// Reads the project rules, agents and skills from disk. Agents of the active sets are added
    /// after the project's own; one whose name the project already uses is kept as shadowed.
    /// </summary>
    public static ProjectContext Load(string root, string? personalSkills = null)
    {
        var rulesPath = Path.Combine(root, RulesFile);
        // A missing rules file leaves Rules null, which makes AppendRules add no rules section to
        // either prompt.
        var rules = File.Exists(rulesPath) ? File.ReadAllText(rulesPath) : null;

        var agentsFolder = Path.Combine(root, ProgramDirectory, "agents");
        // Files are ordered ordinally by path, so within the folder the order is by file name, and
        // each agent is named after its file without the extension.
        var agents = Directory.Exists(agentsFolder)
            ? Directory.EnumerateFiles(agentsFolder, "*.md", SearchOption.TopDirectoryOnly)
                .Order(StringComparer.Ordinal)
                .Select(file => AgentFile.Parse(Path.GetFileNameWithoutExtension(file), File.ReadAllText(file)))
                .ToList()
            : new List<ProjectAgent>();

        var shadowed = new List<ProjectAgent>();
        // The order of the active sets matters: each kept agent joins the list that later sets are
        // checked against. For example, if the project has review.md and set A has Review.md, A's
        // agent is shadowed by the project's; if sets B and C both have lint.md, B's is kept and
        // C's is shadowed by B's.
        foreach (var set in ProjectSets.Active(root))
        {
            var setAgents = Path.Combine(set.Folder, "agents");
            if (!Directory.Exists(setAgents))
            {
                continue;
            }

            foreach (var file in Directory.EnumerateFiles(setAgents, "*.md", SearchOption.TopDirectoryOnly).Order(StringComparer.Ordinal))
            {
                // The copy is tagged with the name of the set it came from.
                var agent = AgentFile.Parse(Path.GetFileNameWithoutExtension(file), File.ReadAllText(file)) with { Set = set.Name };
                // Names are compared case-insensitively, so the first agent holding a name in any
                // casing wins.
                var existing = agents.FirstOrDefault(
                    other => string.Equals(other.Name, agent.Name, StringComparison.OrdinalIgnoreCase));
                if (existing is null)
                {
                    agents.Add(agent);
                }
                else
                {
                    shadowed.Add(agent with { ShadowedBy = existing });
                }
            }
        }

        return new ProjectContext(root, rules, agents, SkillCatalog.Load(root, personalSkills)) { ShadowedAgents = shadowed };
    }

    /// <summary>
    /// Returns the first match in list order, so project agents come before set agents.
    /// </summary>
    public ProjectAgent? FindAgent(string name) => Agents.FirstOrDefault(
        agent => string.Equals(agent.Name, name, StringComparison.OrdinalIgnoreCase));

    /// <summary>
    /// Skills that carry a ShadowedBy value are skipped, so a shadowed skill is never found by
    /// name.
    /// </summary>
    public ProjectSkill? FindSkill(string name) => Skills.FirstOrDefault(
        skill => !skill.ShadowedBy.HasValue && string.Equals(skill.Name, name, StringComparison.OrdinalIgnoreCase));

    /// <summary>The instructions that tell the model what it is and how it works.</summary>
    public string SystemPrompt(bool asksBeforeWrite, IReadOnlyList<string>? systems = null)
    {
        var text = new StringBuilder();
        text.AppendLine("You are QuataVia, a coding assistant running in the developer's terminal.");
        text.AppendLine("The project folder is: " + Root);

        // The count of this list decides whether use_skill is offered and whether the skills
        // section is written.
        var available = SkillTool.ForModel(this);
        // The four base tools are always present, so names[..^1] and names[^1] below always have
        // entries. With no agents and no skills this gives "list_files, read_file, write_file and
        // run_command"; with both it gives "..., run_command, call_agent and use_skill".
        var names = new List<string> { ProjectFileTools.ListFiles, ProjectFileTools.ReadFile, ProjectFileTools.WriteFile, "run_command" };
        if (Agents.Count > 0)
        {
            names.Add("call_agent");
        }
        if (available.Count > 0)
        {
            names.Add("use_skill");
        }
        text.AppendLine($"You work only through the provided tools: {string.Join(", ", names[..^1])} and {names[^1]}." +
            " Paths are relative to the project folder; nothing outside it is available.");
        // The main prompt passes the full tool list from AgentFile.AllTools, so its write and
        // command rules appear only if that list names those tools.
        AppendToolRules(text, asksBeforeWrite, AgentFile.AllTools);
        AppendSystems(text, systems);
        AppendRules(text);

        if (Agents.Count > 0)
        {
            text.AppendLine();
            text.AppendLine("# Project agents (.quatavia/agents/)");
            text.AppendLine("Call an agent with the call_agent tool: it works in its own conversation" +
                " with its own tools and returns only its result to you.");
            foreach (var agent in Agents)
            {
                text.AppendLine(agent.Description is null ? $"- {agent.Name}" : $"- {agent.Name}: {agent.Description}");
            }
        }

        if (available.Count > 0)
        {
            text.AppendLine();
            text.AppendLine("# Skills (.quatavia/skills/)");
            text.AppendLine("A skill is a set of instructions for one kind of task. When the task matches a" +
                " skill's description, call the use_skill tool with its name and follow the text it returns.");
            foreach (var skill in available)
            {
                text.AppendLine(skill.Description is null ? $"- {skill.Name}" : $"- {skill.Name}: {skill.Description}");
            }
        }

        return text.ToString();
    }

    /// <summary>The instructions of a project agent's own conversation.</summary>
    public string AgentSystemPrompt(ProjectAgent agent, bool asksBeforeWrite, int maxToolCalls,
        IReadOnlyList<string>? systems = null)
    {
        var text = new StringBuilder();
        text.AppendLine($"You are \"{agent.Name}\", a project agent of QuataVia, the coding assistant in the" +
            " developer's terminal. The main assistant gave you a task.");
        text.AppendLine("The project folder is: " + Root);
        text.AppendLine("You work in your own conversation: the main assistant receives only your final" +
            " answer, so finish with a concise, complete result of the task.");
        // An agent without tools is told so directly, and the call limit is mentioned only when it
        // has tools.
        text.AppendLine(agent.Tools.Count == 0
            ? "You have no tools for this task: answer from the task text alone."
            : $"Your tools: {string.Join(", ", agent.Tools)}. Paths are relative to the project folder;" +
                $" nothing outside it is available. You may call tools at most {maxToolCalls} times for this task.");
        // Only the tools this agent has get their rules, so an agent without write_file is not
        // told about the write mode.
        AppendToolRules(text, asksBeforeWrite, agent.Tools);
        AppendSystems(text, systems);
        AppendRules(text);
        text.AppendLine();
        text.AppendLine("# Your instructions (.quatavia/agents/)");
        // The agent's own text comes last, after the project rules.
        text.AppendLine(agent.Text);
        return text.ToString();
    }

    private static void AppendToolRules(StringBuilder text, bool asksBeforeWrite, IReadOnlyList<string> tools)
    {
        // The tool name is matched as an exact string.
        if (tools.Contains("write_file"))
        {
            // The wording follows the editing mode the caller passes in.
            text.AppendLine(asksBeforeWrite
                ? "Every write_file call is shown to the developer and is carried out only after they confirm it."
                : "In the current mode write_file calls are carried out without asking the developer; every write is" +
                    " shown to them as a line, and they can switch the mode back at any time.");
            text.AppendLine("quatavia.md and everything in .quatavia/ are edited only by the developer:" +
                " write_file refuses them in any mode.");
        }
        if (tools.Contains("run_command"))
        {
            text.AppendLine("run_command runs a shell command in the project folder on the developer's" +
                " machine. Commands from the allowed-commands section of the project rules run without asking;" +
                " any other command is shown to the developer in full and runs only if they answer yes, in every" +
                " editing mode.");
        }
    }

    private static void AppendSystems(StringBuilder text, IReadOnlyList<string>? systems)
    {
        // Both a null list and an empty one add nothing.
        if (systems is not { Count: > 0 })
        {
            return;
        }

        // The text names tools as mcp__<system>__<action>.
        text.AppendLine(
            "Tools named mcp__<system>__<action> act in external systems the" +
            $" developer connected ({string.Join(", ", systems)}); the program carries them out on the" +
            " developer's machine with the developer's access. Reading actions run without asking; other" +
            " actions run without asking only when listed in the allowed-system-actions section of the project" +
            " rules; deleting actions and everything else are shown to the developer and run only if they" +
            " answer yes.");
    }

    /// <summary>The project rules, when the project has any.</summary>
    private void AppendRules(StringBuilder text)
    {
        if (Rules is not null)
        {
            text.AppendLine();
            text.AppendLine($"# Project rules ({RulesFile})");
            // The rules are appended verbatim under a heading. In the main prompt they come before
            // the agent and skill lists.
            text.AppendLine(Rules);
        }
    }
}
