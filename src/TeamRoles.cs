/*
 * Maps Russian and English role words onto five built-in role names, gives default step budgets
 * per role, and reads and writes the roles file that assigns a name to each role. Canonical is the
 * shared entry point: it trims spaces and quote marks, lowercases, and maps synonyms, while
 * unknown words pass through as custom roles. RolesFile.Parse keys every line by canonical role,
 * so synonyms land on one entry, and records disagreements as RoleConflict values. With returns an
 * altered copy, and Render and Save rewrite the whole file under the canonical keys.
 */
using System.Text;

namespace RalroRa.QuataVia;

/// <summary>
/// Роли команды: встроенные имена, их синонимы и счёт шагов по умолчанию. Разводка ролей по именам — в
/// `.quatavia/roles.md` (<see cref="RolesFile"/>).
/// </summary>
internal static class TeamRoles
{
    /// <summary>
    /// The constants are lowercase because Word lowercases every input before lookup and
    /// comparison.
    /// </summary>
    public const string Orchestrator = "оркестратор";
    public const string Development = "разработка";
    public const string Tests = "тесты";
    public const string Review = "ревью";
    public const string Docs = "документация";

    /// <summary>
    /// This order is also the order Render writes built-in roles in.
    /// </summary>
    public static readonly IReadOnlyList<string> Base = [Orchestrator, Development, Tests, Review, Docs];

    /// <summary>
    /// Одна роль, одно имя, и синонимы ссылаются на него: по-русски и по-английски слово сводится к тому же
    /// встроенному имени.
    /// </summary>
    private static readonly Dictionary<string, string> Synonyms = new(StringComparer.Ordinal)
    {
        // Встроенное имя ведёт само на себя, чтобы любое написание приходило к одному ключу.
        ["оркестратор"] = Orchestrator, ["orchestrator"] = Orchestrator, ["главный"] = Orchestrator, ["main"] = Orchestrator,
        ["разработка"] = Development, ["разработчик"] = Development, ["development"] = Development, ["developer"] = Development,
        ["dev"] = Development, ["код"] = Development, ["coding"] = Development, ["coder"] = Development,
        ["тесты"] = Tests, ["тест"] = Tests, ["тестирование"] = Tests, ["тестировщик"] = Tests,
        ["qa"] = Tests, ["test"] = Tests, ["tests"] = Tests, ["testing"] = Tests, ["tester"] = Tests,
        ["ревью"] = Review, ["ревьюер"] = Review, ["проверка"] = Review, ["review"] = Review,
        ["reviewer"] = Review, ["code-review"] = Review,
        ["документация"] = Docs, ["документы"] = Docs, ["docs"] = Docs, ["doc"] = Docs,
        ["documentation"] = Docs, ["документирование"] = Docs, ["writer"] = Docs
    };

    /// <summary>
    /// Программное имя роли по слову: синоним сводится к встроенному имени, незнакомое слово остаётся собой
    /// (в нижнем регистре, без кавычек). Пустое — `null`.
    /// </summary>
    public static string? Canonical(string? role)
    {
        // For example " «Developer» " gives "developer" and then "разработка", while "designer"
        // stays "designer".
        var word = Word(role);
        return word == null ? null : Synonyms.GetValueOrDefault(word, word);
    }

    /// <summary>Слово — само встроенное имя роли, а не синоним.</summary>
    public static bool IsBaseKey(string? role)
    {
        // True for "ревью" but false for its synonym "reviewer"; RolesFile uses this to rank
        // lines.
        var word = Word(role);
        return word != null && IsBase(word);
    }

    private static string? Word(string? role)
    {
        // Whitespace is trimmed on both sides of the quote trim, so "` dev `" also reduces to
        // "dev"; runs of quote marks on either end all go.
        var trimmed = role?.Trim().Trim('`', '"', '\'', '«', '»').Trim().ToLowerInvariant();
        return string.IsNullOrEmpty(trimmed) ? null : trimmed;
    }

    /// <summary>
    /// Exact comparison, so the argument must already be a canonical name.
    /// </summary>
    public static bool IsBase(string role) => Base.Contains(role);

    /// <summary>Потолок шагов, заявленных для роли.</summary>
    public const int MaxSteps = 60;

    /// <summary>Шаги своей (не встроенной) роли по умолчанию.</summary>
    public const int FallbackSteps = 8;

    /// <summary>
    /// Goes through Canonical, so "dev" gets 40; the orchestrator and custom roles get
    /// FallbackSteps, and StepsOf then clamps to 1..60, turning a declared 100 into 60 and 0 into
    /// 1.
    /// </summary>
    public static int DefaultSteps(string role) => Canonical(role) switch
    {
        Development => 40,
        Tests => 30,
        Docs => 20,
        Review => 15,
        _ => FallbackSteps
    };

    /// <summary>Заявленный счёт шагов в пределах от одного до <see cref="MaxSteps"/>, иначе — по умолчанию для роли.</summary>
    public static int StepsOf(int? declared, string role) =>
        Math.Clamp(declared ?? DefaultSteps(role), 1, MaxSteps);

    /// <summary>Английское имя встроенной роли; своя роль — как есть.</summary>
    public static string EnglishName(string role) => role switch
    {
        Orchestrator => "orchestrator",
        Development => "development",
        Tests => "tests",
        Review => "review",
        Docs => "documentation",
        _ => role
    };
}

/// <summary>
/// Разводка ролей по именам из `.quatavia/roles.md`: строки <c>роль: имя</c>. Спорные строки собираются в
/// <see cref="Conflicts"/> в порядке файла.
/// </summary>
internal sealed record RolesFile(IReadOnlyDictionary<string, string> Names)
{
    public const string FileName = "roles.md";

    /// <summary>
    /// Set only at creation; Parse and With fill it, and otherwise it stays empty.
    /// </summary>
    public IReadOnlyList<RoleConflict> Conflicts { get; init; } = [];

    public static string PathIn(string projectRoot) => Path.Combine(projectRoot, ".quatavia", FileName);

    /// <summary>Имя, записанное за ролью, или `null`.</summary>
    public string? NameOf(string role)
    {
        // Synonyms work here too: NameOf("dev") returns the name stored under разработка.
        var canonical = Canonical(role);
        return canonical != null && Names.TryGetValue(canonical, out var name) ? name : null;
    }

    /// <summary>
    /// Forwards to TeamRoles so NameOf resolves roles the same way Parse keyed them.
    /// </summary>
    private static string? Canonical(string role) => TeamRoles.Canonical(role);

    public static RolesFile Load(string projectRoot)
    {
        var file = PathIn(projectRoot);
        // Without a file the shared Empty instance is returned.
        return File.Exists(file) ? Parse(File.ReadAllText(file)) : Empty;
    }

    public static RolesFile Parse(string content)
    {
        var names = new Dictionary<string, string>(StringComparer.Ordinal);
        var keyed = new HashSet<string>(StringComparer.Ordinal);
        var conflicts = new List<RoleConflict>();
        foreach (var raw in content.Replace("\r\n", "\n").Split('\n'))
        {
            // Leading list markers are stripped, so "- dev: X" and "* dev: X" read like "dev: X".
            var line = raw.Trim().TrimStart('-', '*').Trim();
            // Lines starting with '#' are skipped, which includes the header that Render writes.
            if (line.Length == 0 || line.StartsWith('#'))
                continue;
            var colon = line.IndexOf(':');
            // Lines without a colon, or with an empty role before it, are skipped.
            if (colon <= 0)
                continue;
            // Слово роли — встроенное имя или синоним.
            var canonical = TeamRoles.Canonical(line[..colon]);
            if (canonical == null)
                continue;
            var name = line[(colon + 1)..].Trim();
            if (name.Length == 0)
                continue;
            // True only when the line uses the built-in name itself rather than a synonym.
            var ownKey = TeamRoles.IsBaseKey(line[..colon]);
            // Repeating the same name for a role is not a conflict.
            if (names.TryGetValue(canonical, out var held) && !string.Equals(held, name, StringComparison.Ordinal))
            {
                // Синоним не перекрывает имя, записанное под самим ключом роли: остаётся прежнее.
                if (!ownKey && keyed.Contains(canonical))
                {
                    // For example "ревью: A" then "reviewer: B" keeps A and records (ревью, A, B).
                    conflicts.Add(new RoleConflict(canonical, held, name));
                    continue;
                }
                // Иначе побеждает более поздняя строка.
                conflicts.Add(new RoleConflict(canonical, name, held));
            }
            // Otherwise the later line wins: "reviewer: B" then "ревью: A" stores A and records
            // (ревью, A, B).
            names[canonical] = name;
            // Once a built-in name has set a role, later synonym lines for it can no longer
            // override it.
            if (ownKey)
                keyed.Add(canonical);
        }
        return new RolesFile(names) { Conflicts = conflicts };
    }

    /// <summary>Копия с новым именем для роли; спор по этой роли снят.</summary>
    public RolesFile With(string role, string name)
    {
        // A blank role gives a null key, which the dictionary indexer rejects with an exception.
        var key = TeamRoles.Canonical(role)!;
        // Names is copied, so the current instance keeps its mapping; the new name is trimmed.
        return new RolesFile(new Dictionary<string, string>(Names, StringComparer.Ordinal) { [key] = name.Trim() })
        {
            // All conflicts for the changed role are dropped, since the new name settles them.
            Conflicts = Conflicts.Where(c => c.Role != key).ToList()
        };
    }

    public string Render()
    {
        var text = new StringBuilder();
        // The header starts with '#', so Parse skips it when the file is read back.
        text.Append("# QuataVia team roles: role: client name. Written by the program with /roles.\n");
        // Встроенные — в своём порядке, свои — по алфавиту.
        var ordered = TeamRoles.Base.Where(Names.ContainsKey)
            .Concat(Names.Keys.Where(k => !TeamRoles.IsBase(k)).Order(StringComparer.Ordinal));
        // The file is rewritten under canonical keys only, so synonyms, comments and original line
        // order from a hand-edited file are not preserved.
        foreach (var role in ordered)
            text.Append(role).Append(": ").Append(Names[role]).Append('\n');
        return text.ToString();
    }

    public void Save(string projectRoot)
    {
        var file = PathIn(projectRoot);
        // Creates the .quatavia folder when needed, then overwrites the whole file.
        Directory.CreateDirectory(Path.GetDirectoryName(file)!);
        File.WriteAllText(file, Render());
    }

    /// <summary>Пустая разводка: файла нет.</summary>
    public static readonly RolesFile Empty = new(new Dictionary<string, string>(StringComparer.Ordinal));
}

/// <summary>Спорная строка roles.md: роль и оба имени (сохранённое и отвергнутое), в порядке файла.</summary>
internal sealed record RoleConflict(string Role, string Kept, string Dropped);
