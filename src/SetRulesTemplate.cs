/*
 * Copies an add-on's rules template byte for byte to quatavia.md in the project root. It does so
 * only when the add-on has a template and nothing, not even a link, already sits at that path, and
 * it returns whether it wrote.
 */
using System.IO;

namespace RalroRa.QuataVia;

internal static class SetRulesTemplate
{
    public static bool Place(string root, string name)
    {
        var template = ProjectSets.RulesTemplateOf(root, name);
        if (template is null) return false;          // у комплекті немає шаблону правил
        var target = Path.Combine(root, "quatavia.md");
        // The link check keeps an existing link at the target path from being written through.
        if (File.Exists(target) || new FileInfo(target).LinkTarget is not null)
            return false;
        File.WriteAllBytes(target, File.ReadAllBytes(Path.Combine(root, template)));
        return true;
    }
}
