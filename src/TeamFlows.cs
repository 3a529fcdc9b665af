/*
 * Loads a team flow, the roles that work one task and the review and fix rules around them, from a
 * markdown file, falling back to active sets and, for the default name only, to a built-in
 * development, tests and review flow. Load checks the name and picks the source, with the
 * project's own file taking precedence over any set. It then hands the text to Parse, which reads
 * an optional block between "---" lines into lowercased keys and keeps the rest as body text.
 * Every refusal returns null with a Ui message in problem. FindCheck guesses a check command from
 * the project's files when the flow names none.
 */
using System.Text;

namespace RalroRa.QuataVia;

/// <summary>
/// Сценарии команд: в `.quatavia/flows/имя.md` — какие роли идут по одной задаче, в каком порядке. Заполняет
/// их владелец проекта: кодовой таблицы сценариев нет.
/// </summary>
/// <remarks>
/// <para>
/// Шагом может быть любая роль, кроме оркестратора: он сам раздаёт шаги и шагом стоять не может. Ревью в
/// списке шагов — не шаг, а проверка после них.
/// </para>
/// <para>
/// «Исправления» — отдельная строка (`fix:`): кто правит после ревью с возражениями. Без неё — разработка, а
/// нет её в шагах — первый шаг. Лимит кругов страхует от спора без конца.
/// </para>
/// </remarks>
internal static class TeamFlows
{
    /// <summary>
    /// Used for messages and for the default file reference; PathIn builds the same location with
    /// Path.Combine on its own, so the two must change together.
    /// </summary>
    public const string Folder = ".quatavia/flows";
    public const string DefaultName = "команда";
    public const int DefaultRounds = 3;
    /// <summary>
    /// Upper bound for the rounds field: a larger value is cut down to this rather than refused.
    /// </summary>
    public const int MaxRounds = 10;

    /// <summary>
    /// Does no validation of name; Load checks it before calling this.
    /// </summary>
    public static string PathIn(string projectRoot, string name) =>
        Path.Combine(projectRoot, ".quatavia", "flows", name + ".md");

    /// <summary>
    /// Выбранный сценарий с диска, или `null` (и `problem` — под это). Пропавший файл тоже отказ с
    /// причиной. Безымянная команда — встроенная: разработка, тесты, ревью.
    /// </summary>
    public static TeamFlow? Load(string projectRoot, string name, Ui ui, out string? problem)
    {
        // A blank name selects the default flow, so an empty argument and "команда" behave the
        // same.
        var chosen = string.IsNullOrWhiteSpace(name) ? DefaultName : name.Trim();
        problem = null;
        // Keeps the name a single file name inside the flows folder: slashes, invalid file name
        // characters and a leading dot, as in "../x" or ".hidden", are refused.
        if (chosen.IndexOfAny(Path.GetInvalidFileNameChars()) >= 0 || chosen.Contains('/') ||
            chosen.Contains('\\') || chosen.StartsWith('.'))
        {
            problem = ui.TeamFlowNameInvalid(chosen);
            return null;
        }
        var file = PathIn(projectRoot, chosen);
        // A set is consulted only when the project has no file of that name, so a project file
        // overrides the same name from any set.
        if (!File.Exists(file) && FromSets(projectRoot, chosen) is (var setFile, var setRef))
            return Parse(chosen, File.ReadAllText(setFile), projectRoot, ui, out problem, setRef);
        if (File.Exists(file))
            return Parse(chosen, File.ReadAllText(file), projectRoot, ui, out problem);
        // Only the default name may be missing from disk; any other missing name is a refusal.
        if (chosen != DefaultName)
        {
            problem = ui.TeamFlowMissing(chosen, Folder);
            return null;
        }
        // The built-in flow uses the same detection as Parse: the flag is true exactly when a
        // check command was found.
        var check = FindCheck(projectRoot);
        return new TeamFlow(DefaultName, [TeamRoles.Development, TeamRoles.Tests],
            TeamRoles.Review, TeamRoles.Development, check, check != null, DefaultRounds, null, null, BuildWaitSettings.DefaultMinutes);
    }

    /// <summary>
    /// Сценарий из подключённого набора: тот же формат, ссылка в записи — путь внутри папки набора.
    /// </summary>
    private static (string File, string Ref)? FromSets(string projectRoot, string name)
    {
        // The first active set that holds the file wins; later sets are not looked at.
        foreach (var set in ProjectSets.Active(projectRoot))
        {
            var file = Path.Combine(set.Folder, "flows", name + ".md");
            if (File.Exists(file))
                return (file, ".quatavia/sets/" + set.Name + "/flows/" + name + ".md");
        }
        return null;
    }

    /// <returns>Сценарий из текста файла, или `null` и `problem` — почему он не годится.</returns>
    public static TeamFlow? Parse(string name, string content, string projectRoot, Ui ui, out string? problem,
        string? file = null)
    {
        problem = null;
        // Normalising CRLF lets a single split on '\n' handle both line endings.
        var lines = content.Replace("\r\n", "\n").Split('\n');
        var fields = new Dictionary<string, string>(StringComparer.Ordinal);
        var body = new StringBuilder();
        var start = 0;
        // A front matter block counts only when the very first line is "---"; without a closing
        // "---" the whole text, opening marker included, becomes the body.
        if (lines.Length > 0 && lines[0].Trim() == "---")
        {
            // The search starts at index 1, so a hit is always above 0 and the check below only
            // filters out -1.
            var end = Array.FindIndex(lines, 1, l => l.Trim() == "---");
            if (end > 0)
            {
                for (var i = 1; i < end; i++)
                {
                    // Only the first colon splits, so "check: a:b" keeps "a:b"; a later line with
                    // the same key replaces an earlier one.
                    var colon = lines[i].IndexOf(':');
                    if (colon > 0)
                        fields[lines[i][..colon].Trim().ToLowerInvariant()] = lines[i][(colon + 1)..].Trim();
                }
                // The body begins after the closing marker.
                start = end + 1;
            }
        }
        foreach (var line in lines.Skip(start))
            body.Append(line).Append('\n');

        // Первое непустое значение под любым из ключей.
        string? Field(params string[] keys) =>
            keys.Select(key => fields.GetValueOrDefault(key)).FirstOrDefault(value => !string.IsNullOrWhiteSpace(value));

        var steps = new List<string>();
        string? review = null;
        string? fix = null;
        var order = Field("steps", "шаги");
        // Comma, arrow and semicolon all separate steps: "разработка → тесты; ревью" gives three
        // tokens, and empty pieces are dropped.
        foreach (var raw in (order ?? string.Empty).Split(new[] { ',', '→', ';' },
                     StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
        {
            // «исправления» в списке шагов — не роль, а указание, что после ревью правит разработка.
            if (FixWords.Contains(raw.ToLowerInvariant()))
            {
                fix = TeamRoles.Development;
                continue;
            }
            // An unknown word comes back as itself and becomes a custom step; null only when the
            // token is nothing but quote marks.
            var roleName = TeamRoles.Canonical(raw);
            if (roleName == null)
                continue;
            // Review sets the review check wherever it sits in the list and is never added as a
            // step.
            if (roleName == TeamRoles.Review)
                review = roleName;
            else if (roleName == TeamRoles.Orchestrator)
            {
                problem = ui.TeamFlowOrchestratorStep(name);
                return null;
            }
            else
                steps.Add(roleName);
        }
        // Only a missing steps field gives the default pipeline; a field holding only "ревью"
        // leaves no steps and is refused below.
        if (order == null)
        {
            steps.Add(TeamRoles.Development);
            steps.Add(TeamRoles.Tests);
            review = TeamRoles.Review;
        }
        if (steps.Count == 0)
        {
            problem = ui.TeamFlowNoSteps(name);
            return null;
        }
        // Precedence: the fix field, then a fix word in the steps, then development if listed,
        // else the first step, so "тесты, документация" gives тесты.
        var fixRole = TeamRoles.Canonical(Field("fix", "исправление")) ?? fix ??
            (steps.Contains(TeamRoles.Development) ? TeamRoles.Development : steps[0]);
        if (fixRole is TeamRoles.Review or TeamRoles.Orchestrator)
        {
            problem = ui.TeamFlowFixRole(name, fixRole);
            return null;
        }
        var rounds = DefaultRounds;
        var rawRounds = Field("rounds", "max_rounds", "кругов", "круги");
        if (rawRounds != null)
        {
            // Non-numbers and values below 1, such as "0" or "два", are refused.
            if (!int.TryParse(rawRounds, out rounds) || rounds < 1)
            {
                problem = ui.TeamFlowRounds(name, rawRounds);
                return null;
            }
            // For example "25" becomes 10.
            rounds = Math.Min(rounds, MaxRounds);
        }
        // A command written here leaves the flag false; only a command detected from project files
        // sets it to true.
        var check = Field("check", "проверка");
        var checkFound = false;
        if (check == null)
        {
            check = FindCheck(projectRoot);
            checkFound = check != null;
        }
        var buildWait = BuildWaitSettings.DefaultMinutes;
        var rawWait = Field("build_wait", "ожидание_сборки");
        if (rawWait != null)
        {
            // Unit words are removed anywhere in the value, so "15 мин" and "15min" both give 15;
            // 0 is accepted and negatives are refused.
            if (!int.TryParse(rawWait.Replace("мин", "").Replace("min", "").Trim(), out buildWait) || buildWait < 0)
            {
                problem = ui.TeamFlowBuildWait(name, rawWait);
                return null;
            }
            // Waits above 120 are capped, so "300" becomes 120.
            buildWait = Math.Min(buildWait, BuildWaitSettings.MaxMinutes);
        }
        // A body of only whitespace is stored as null.
        var final = body.ToString().Trim();
        return new TeamFlow(name, steps, review, fixRole, check, checkFound, rounds,
            final.Length == 0 ? null : final, file ?? Folder + "/" + name + ".md", buildWait);
    }

    // Команда проверки по виду проекта: решение или проект .NET — `dotnet test`, `package.json` со скриптом
    // `test` — `npm test`; иначе проверки нет.
    public static string? FindCheck(string projectRoot)
    {
        // Read or access errors end detection with no check instead of failing the load.
        try
        {
            // Only the project root is searched; solutions or projects in subfolders do not count.
            if (Directory.EnumerateFiles(projectRoot, "*.sln").Any() ||
                Directory.EnumerateFiles(projectRoot, "*.csproj").Any())
                return "dotnet test";
            var package = Path.Combine(projectRoot, "package.json");
            // A plain text search for "test" in quotes, not a JSON parse, so such a key anywhere
            // in the file selects npm test.
            if (File.Exists(package) && File.ReadAllText(package).Contains("\"test\"", StringComparison.Ordinal))
                return "npm test";
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException) { }
        return null;
    }

    /// <summary>
    /// Matched against the lowercased token, so "Fix" and "FIX" count too.
    /// </summary>
    private static readonly string[] FixWords = ["fix", "исправление", "исправить", "фикс"];

}
