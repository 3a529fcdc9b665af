/*
 * Collects skill folders in a fixed order: the project's skills directory, nested subfolders, an
 * optional personal directory, then each active add-on. Entries that repeat an earlier name are
 * marked as shadowed. NestedDirectories walks the tree breadth first to a bounded depth. Read
 * turns each subfolder into a ProjectSkill, and records a defect instead of failing when a folder
 * is misnamed, lacks SKILL.md or cannot be read. Directory listings are sorted ordinally, so the
 * order, and with it which duplicate wins, stays stable.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace RalroRa.QuataVia;

internal static class SkillCatalog
{
    public const string SkillsDirectory = ".quatavia/skills";

    /// <summary>
    /// Number of directory levels below the root that are scanned for nested skill folders.
    /// </summary>
    internal const int MaxNestedDepth = 6;

    private static readonly string[] Skipped =
        { "node_modules", "bin", "obj" };

    public static IReadOnlyList<ProjectSkill> Load(string root, string? personalSkills)
    {
        var raw = new List<ProjectSkill>();

        var directory = Path.Combine(root, ".quatavia", "skills");
        Read(directory, SkillLevel.Project, raw);

        foreach (var directoryName in SkillCatalog.NestedDirectories(root))
            Read(directoryName, SkillLevel.Nested, raw);

        if (personalSkills is not null)
        {
            // A personal directory that resolves to the project's own skills directory is skipped
            // so its skills are not read twice; the paths are compared case-sensitively.
            if (string.Equals(Path.GetFullPath(personalSkills), Path.GetFullPath(directory), StringComparison.Ordinal) == false)
                Read(personalSkills, SkillLevel.Personal, raw);
        }

        foreach (var set in ProjectSets.Active(root))
        {
            // Remembers where this add-on's entries start, so only they get tagged with its name.
            var before = raw.Count;
            Read(Path.Combine(set.Folder, "skills"), SkillLevel.Set, raw);
            for (int i = before; i < raw.Count; i++)
                raw[i] = raw[i] with { Set = set.Name };
        }

        var result = new List<ProjectSkill>(raw.Count);
        foreach (var skill in raw)
        {
            // The first unshadowed entry with the same name, ignoring case, wins. So a project
            // "Deploy" shadows a later personal "deploy", which stays in the list with ShadowedBy
            // set to Project.
            var winner = result.FirstOrDefault(s => s.ShadowedBy is null && string.Equals(s.Name, skill.Name, StringComparison.OrdinalIgnoreCase));
            result.Add(winner is null ? skill : skill with { ShadowedBy = winner.Level });
        }

        return result;
    }

    internal static IReadOnlyList<string> NestedDirectories(string root)
    {
        var found = new List<string>();
        var unscanned = new List<string> { root };
        // Depth 0 lists the root's children, so with six levels, skills folders up to six
        // directories down are found.
        for (var depth = 0; depth < MaxNestedDepth && unscanned.Count > 0; depth++)
        {
            var below = new List<string>();
            foreach (var directory in unscanned)
            {
                foreach (var child in Children(directory))
                {
                    var name = Path.GetFileName(child);
                    // Hidden folders, the skipped build and package folders, and links are neither
                    // checked nor descended into.
                    if (name.StartsWith('.')) continue;                       // скрытые — .config, .quatavia
                    if (Skipped.Contains(name, StringComparer.OrdinalIgnoreCase)) continue;
                    if (new DirectoryInfo(child).LinkTarget is not null) continue;

                    var skills = Path.Combine(child, ".quatavia", "skills");
                    if (Directory.Exists(skills)) found.Add(skills);
                    // Every kept child is scanned at the next depth, whether or not it has skills.
                    below.Add(child);
                }
            }
            unscanned = below;
        }
        return found;
    }

    private static IReadOnlyList<string> Children(string directory)
    {
        // A missing or unreadable directory yields no children rather than an exception;
        // DirectoryNotFoundException is an IOException.
        try { return Directory.EnumerateDirectories(directory).Order(StringComparer.Ordinal).ToList(); }
        catch (IOException) { return Array.Empty<string>(); }
        catch (UnauthorizedAccessException) { return Array.Empty<string>(); }
    }

    private static void Read(string directory, SkillLevel level, List<ProjectSkill> into)
    {
        foreach (var path in Children(directory))
        {
            var id = Path.GetFileName(path);
            var file = Path.Combine(path, SkillFile.FileName);

            // Names with whitespace or a leading slash or at sign are kept as entries with a
            // defect rather than dropped.
            if (id.Any(char.IsWhiteSpace) || id.StartsWith('/') || id.StartsWith('@')) { into.Add(new(id, level, file, null, false, false, Defect: "name")); continue; }
            if (File.Exists(file) == false) { into.Add(new(id, level, file, null, false, false, Defect: "no SKILL.md")); continue; }

            string content;
            try { content = File.ReadAllText(file); }
            catch (IOException) { into.Add(new(id, level, file, null, false, false, Defect: "unreadable")); continue; }
            catch (UnauthorizedAccessException) { into.Add(new(id, level, file, null, false, false, Defect: "unreadable")); continue; }

            // Header checks are left to SkillFile, which also records its problems as defects.
            into.Add(SkillFile.Parse(id, level, file, content));
        }
    }
}
