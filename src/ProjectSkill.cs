/*
 * Models a discovered skill and reads its SKILL.md. An optional header between two "---" lines
 * holds key-value pairs, of which only description, disable-model-invocation and user-invocable
 * are kept, and the rest is the body. Parse checks the header when the catalog is built. ReadBody
 * reads the file again when the text is needed and reports its own defects. Both go through Split,
 * so the header rules match.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace RalroRa.QuataVia;

/// <summary>
/// Discovery order in the catalog: an earlier level shadows a later one with the same name.
/// </summary>
internal enum SkillLevel
{
    Project,

    Nested,

    Personal,

    Set,
}

internal sealed record ProjectSkill(
    string Name,
    SkillLevel Level,
    string File,
    string? Description,
    bool ModelInvocable,
    bool UserInvocable,
    string? Defect = null,
    SkillLevel? ShadowedBy = null,
    string? Set = null)
{
    /// <summary>
    /// Usable only when the skill parsed without a defect and no earlier skill took its name.
    /// </summary>
    public bool IsUsable => Defect is null && ShadowedBy is null;
}

internal sealed record SkillBody(string? Text, string? Defect);

internal static class SkillFile
{
    public const string FileName = "SKILL.md";
    public const string DisableModelInvocation = "disable-model-invocation";
    public const string UserInvocable = "user-invocable";
    private const string Fence = "---";

    public static ProjectSkill Parse(string name, SkillLevel level, string file, string content)
    {
        var (meta, _, defect) = Split(content);
        if (defect is not null)
            return new ProjectSkill(name, level, file, null, false, false, Defect: defect);

        // An empty description counts as none.
        var description = meta.TryGetValue("description", out var d) && d.Length > 0 ? d : null;

        var modelInvocable = true;
        var userInvocable = true;
        // The disable flag is inverted into ModelInvocable. A value that is not a recognized flag
        // makes the skill defective and invocable neither way.
        if (meta.TryGetValue(DisableModelInvocation, out var every))
        {
            if (Flag(every) is { } flag) modelInvocable = !flag;
            else return new ProjectSkill(name, level, file, description, false, false, Defect: $"{DisableModelInvocation}: {every}");
        }
        if (meta.TryGetValue(UserInvocable, out var user))
        {
            if (Flag(user) is { } flag) userInvocable = flag;
            else return new ProjectSkill(name, level, file, description, false, false, Defect: $"{UserInvocable}: {user}");
        }

        return new ProjectSkill(name, level, file, description, modelInvocable, userInvocable);
    }

    public static SkillBody ReadBody(ProjectSkill skill)
    {
        // Re-reads from disk, so a file removed or changed since loading is reported here.
        if (File.Exists(skill.File) == false) return new SkillBody(null, "no SKILL.md");
        string content;
        try { content = File.ReadAllText(skill.File); }
        catch (IOException) { return new SkillBody(null, "unreadable"); }
        catch (UnauthorizedAccessException) { return new SkillBody(null, "unreadable"); }

        var (_, body, defect) = Split(content);
        if (defect is not null) return new SkillBody(null, defect);
        // A whitespace-only body, including a file that holds only a header, counts as empty;
        // otherwise the body is returned trimmed.
        return string.IsNullOrWhiteSpace(body) ? new SkillBody(null, "empty") : new SkillBody(body.Trim(), null);
    }

    /// <summary>
    /// <c>---</c>–<c>---</c> + тіло.
    /// </summary>
    private static (Dictionary<string, string> Meta, string Body, string? Defect) Split(string content)
    {
        var meta = new Dictionary<string, string>(StringComparer.Ordinal);
        // Line endings are normalized first, so CRLF files split the same way.
        var lines = content.Replace("\r\n", "\n").Split('\n');
        // Without an opening fence on the first line, the whole content is the body and there is
        // no metadata.
        if (lines.Length == 0 || lines[0].Trim() != Fence) return (meta, content, null);

        // The search for the closing fence starts after the opening one; with none, the skill is
        // defective and has no body.
        var close = Array.FindIndex(lines, 1, l => l.Trim() == Fence);
        if (close < 0) return (meta, string.Empty, "header not closed");

        // Lines without a colon, or starting with one, are ignored, and a repeated key keeps its
        // last value.
        foreach (var line in lines[1..close])
        {
            var sep = line.IndexOf(':');
            if (sep <= 0) continue;
            var key = KeyOf(line[..sep]);
            if (key is not null)
                meta[key] = line[(sep + 1)..].Trim().Trim('"', '\'');
        }
        return (meta, string.Join('\n', lines[(close + 1)..]), null);
    }

    /// <summary>
    /// Keys match case-insensitively, and "описание" is accepted as description.
    /// </summary>
    private static string? KeyOf(string key) => key.Trim().ToLowerInvariant() switch
    {
        "description" or "описание" => "description",
        DisableModelInvocation => DisableModelInvocation,
        UserInvocable => UserInvocable,
        _ => null,
    };

    /// <summary>
    /// Yes and no words are accepted in either language and any case; anything else gives null,
    /// which Parse turns into a defect.
    /// </summary>
    private static bool? Flag(string value) => value.Trim().ToLowerInvariant() switch
    {
        "true" or "yes" or "да" => true,
        "false" or "no" or "нет" => false,
        _ => null,
    };
}
