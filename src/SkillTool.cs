/*
 * Offers the model a use_skill tool limited to skills that are usable and model-invocable.
 * Definition advertises those names as a JSON schema enum, or returns null so the tool is left
 * out. Run checks the requested name against the same filtered list and explains why a
 * developer-only or unknown name is refused. It reads the skill body only when called, so a read
 * defect goes to the terminal and comes back as an error result.
 */
using System.Text.Json;

namespace RalroRa.QuataVia;

/// <summary>the tool that qwen invokes to pull in a skill's full text; the surface between the layers.</summary>
internal static class SkillTool
{
    public const string UseSkill = "use_skill";

    /// <summary>skills the tool offers: the model can call it and the file still resolves.</summary>
    public static IReadOnlyList<ProjectSkill> ForModel(ProjectContext project)
        => [.. project.Skills.Where(s => s.IsUsable && s.ModelInvocable)];

    /// <summary>null when the project declares no skill the model may invoke: the tool stays off.</summary>
    public static WireTool? Definition(ProjectContext project)
    {
        // Definition and Run both filter through ForModel, so the names advertised here are
        // exactly the names Run accepts.
        List<string> names = [.. ForModel(project).Select(s => s.Name)];
        if (names.Count == 0)
            return null;

        // The anonymous object is serialized and then re-parsed because WireTool takes a
        // JsonElement; @enum emits the property as "enum".
        string schema = JsonSerializer.Serialize(new
        {
            type = "object",
            properties = new { skill = new { type = "string", @enum = names, description = "The skill's name." } },
            required = new[] { "skill" },
        });
        using JsonDocument parsed = JsonDocument.Parse(schema);
        // Clone lets the element outlive the parsed document, which is disposed when the method
        // returns.
        return new WireTool(UseSkill,
            "Load the instructions of a skill whose description matches the task. "
            + "Returns the skill's full text; follow it.",
            parsed.RootElement.Clone());
    }

    /// <summary>validates the name against what the loop injected: qwen only names what it was shown.</summary>
    public static ToolResult Run(ProjectContext project, JsonElement input, ITerminal terminal, Ui ui)
    {
        // Input that is not an object with a string "skill" property gives a null name, which
        // matches nothing and takes the not-found path.
        string? name = input.ValueKind == JsonValueKind.Object
            && input.TryGetProperty("skill", out JsonElement n) && n.ValueKind == JsonValueKind.String
            ? n.GetString() : null;

        IReadOnlyList<ProjectSkill> offered = ForModel(project);
        // The match ignores case, so "Review" selects a skill named "review".
        ProjectSkill? skill = offered.FirstOrDefault(
            s => string.Equals(s.Name, name, StringComparison.OrdinalIgnoreCase));
        if (skill is null)
        {
            // Searching all skills lets a developer-only skill be told apart from one that does
            // not exist.
            ProjectSkill? real = project.FindSkill(name ?? string.Empty);
            return real is { IsUsable: true } && !real.ModelInvocable
                ? new ToolResult($"The skill '{real.Name}' cannot be called by the model: only the developer calls it.", true, null)
                : new ToolResult($"There is no skill '{name}'. Skills: {string.Join(", ", offered.Select(s => s.Name))}.", true, null);
        }

        // read here, when qwen asks, not in the listing: a broken file reports its defect instead.
        SkillBody body = SkillFile.ReadBody(skill);
        // Defect is assumed to be set whenever Text is null.
        if (body.Text is null)
        {
            terminal.WriteLine(ui.SkillBroken(skill.Name, body.Defect!));
            return new ToolResult($"The skill '{skill.Name}' cannot be loaded: {body.Defect}.", true,
                new StepReport([], null, true, false, null));
        }

        return new ToolResult(body.Text, false, new StepReport([ui.SkillSent], null, false, false, null));
    }
}
