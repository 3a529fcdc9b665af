/*
 * The program's words. Ui.For picks Russian texts for a Russian UI culture and English for any
 * other; every line the program shows to the developer comes from here.
 */
using System.Globalization;
using System.Text;

namespace RalroRa.QuataVia;

internal sealed partial class Ui
{
    /// <summary>
    /// The language is fixed once, when the instance is built, and never changes afterwards; T
    /// reads it on every call, so one Ui instance always speaks a single language.
    /// </summary>
    private readonly bool _ru;

    /// <summary>
    /// The constructor is private, so instances come only from For, and the language rule lives in
    /// one place.
    /// </summary>
    private Ui(bool ru) => _ru = ru;

    /// <summary>
    /// Only the culture's two-letter language code is compared, and the comparison is exact and
    /// ordinal. Any regional Russian culture such as ru-RU or ru-KZ gets Russian. Every other
    /// culture gets English, including the invariant culture, whose code is "iv". For example,
    /// uk-UA yields "uk" and falls to English.
    /// </summary>
    public static Ui For(CultureInfo culture) => new(culture.TwoLetterISOLanguageName == "ru");

    /// <summary>
    /// Both arguments are built before T chooses between them, so any interpolation in the unused
    /// language still runs. A wording change has to be made in both arguments to keep the two
    /// languages saying the same thing.
    /// </summary>
    private string T(string ru, string en) => _ru ? ru : en;

    // ---- Plain helpers -------------------------------------------------------------------

    /// <summary>The text on one line, cut to at most max characters with an ellipsis.</summary>
    public static string OneLine(string text, int max = 200)
    {
        // Splits on CR, LF and tab, trims each piece and drops pieces that end up empty, then
        // joins them with one space. Spaces inside a piece are left as they are. For example,
        // "a\r\n  b\t\tc" becomes "a b c". A null text is treated as empty and gives "".
        var line = string.Join(' ', (text ?? string.Empty).Split(['\r', '\n', '\t'], StringSplitOptions.RemoveEmptyEntries)
            .Select(p => p.Trim()).Where(p => p.Length > 0));
        // A text longer than max keeps its first max-1 characters plus the ellipsis, so the result
        // is exactly max characters long. For example, with max 5, "abcdefg" becomes "abcd…".
        // Math.Max stops the slice end from going negative when max is zero or less.
        return line.Length <= max ? line : line[..Math.Max(0, max - 1)] + "…";
    }

    /// <summary>The text without control characters, so nothing it holds can steer the terminal.</summary>
    public static string Printable(string text)
    {
        // The capacity equals the input length because every character is replaced by exactly one
        // character, so the output never grows.
        var builder = new StringBuilder(text.Length);
        // Newline and tab are kept because callers lay text out with them. Every other control
        // character becomes '?', including CR, ESC and the C1 range. For example, "\x1b[31mred"
        // becomes "?[31mred", so the escape cannot change terminal colours, and "a\r\nb" becomes
        // "a?\nb".
        foreach (var c in text)
            builder.Append(c is '\n' or '\t' ? c : char.IsControl(c) ? '?' : c);
        // The result is always as long as the input, so a column count taken before cleaning still
        // holds afterwards.
        return builder.ToString();
    }

    /// <summary>A yes in either language: y, yes, д, да.</summary>
    public static bool IsYes(string? answer)
        => answer?.Trim().ToLowerInvariant() is "y" or "yes" or "д" or "да";

    /// <summary>
    /// Joins with a comma and a space. An empty sequence gives an empty string, so a message built
    /// with it then ends right after its label.
    /// </summary>
    private static string List(IEnumerable<string> items) => string.Join(", ", items);

    /// <summary>
    /// Picks the coarsest fitting unit and truncates rather than rounds. For example, 1h05m30s
    /// shows as "1h05m" with the seconds dropped, 90 seconds shows as "1m30s", and 45.9 seconds
    /// shows as "45s". The lower unit is padded to two digits only when a higher unit precedes it.
    /// </summary>
    private static string Time(TimeSpan span)
        => span.TotalHours >= 1 ? $"{(int)span.TotalHours}h{span.Minutes:00}m"
            : span.TotalMinutes >= 1 ? $"{(int)span.TotalMinutes}m{span.Seconds:00}s" : $"{(int)span.TotalSeconds}s";

    /// <summary>
    /// A leading tilde is added whenever tokens.Named is false. For example, Sent 1200, Received
    /// 340 and Named false give "~↑1200 ↓340 tokens" in English. The same numbers are used in both
    /// languages; only the noun changes.
    /// </summary>
    private string Tokens(TokenCount tokens)
        => (tokens.Named ? "" : "~") + T($"↑{tokens.Sent} ↓{tokens.Received} токенов", $"↑{tokens.Sent} ↓{tokens.Received} tokens");

    /// <summary>
    /// Padded with a space on both sides so that it can be appended straight after a question mark.
    /// The letters it offers, y and д, are among those IsYes accepts.
    /// </summary>
    private string YesNo => T(" [д/н] ", " [y/n] ");

    // ---- Start, prompt, status bar -------------------------------------------------------

    public string Prompt => "> ";
    /// <summary>
    /// Names /help and /exit literally; if those commands are renamed, both languages of this text
    /// must change with them.
    /// </summary>
    public string Ready => T("Готов. /help — команды, /exit — выход.", "Ready. /help lists the commands, /exit quits.");
    /// <summary>
    /// The rules flag becomes "yes"/"none" in English and "есть"/"нет" in Russian; the agent count
    /// is printed as given, zero included.
    /// </summary>
    public string ProjectSummary(bool rules, int agents)
        => T($"правила проекта: {(rules ? "есть" : "нет")}, агентов: {agents}", $"project rules: {(rules ? "yes" : "none")}, agents: {agents}");
    /// <summary>
    /// Three cases, checked in order. First, when LeftPercent has a value, the month text is used,
    /// and the week part is appended only when WeekUsedPercent also has one; left 40 and week 75
    /// give "Budget: 40% of the month left, week 75% used". Second, with no percentage, NotGranted
    /// gives "No budget granted". Third, every other state gives "Budget unknown".
    /// </summary>
    public string BudgetLeft(BudgetReading budget) => budget.LeftPercent is { } left
        ? T($"Бюджет: осталось {left}% месяца", $"Budget: {left}% of the month left")
            + (budget.WeekUsedPercent is { } week ? T($", неделя использована на {week}%", $", week {week}% used") : "")
        : budget.State == BudgetState.NotGranted ? T("Бюджет не выделен", "No budget granted") : T("Бюджет неизвестен", "Budget unknown");
    /// <summary>
    /// Unlike BudgetLeft, this does not look at the state: any reading without LeftPercent shows
    /// "budget ?", whether it was never granted or is simply unknown.
    /// </summary>
    public string BudgetShort(BudgetReading budget)
        => budget.LeftPercent is { } left ? T($"бюджет {left}%", $"budget {left}%") : T("бюджет ?", "budget ?");
    public string AutoModeName => T("авто", "auto");
    /// <summary>
    /// The flag selects between the two edit-mode names; true means the program asks before each
    /// write.
    /// </summary>
    public string EditModeName(bool asksBeforeWrite) => asksBeforeWrite ? T("спрашивать перед записью", "ask before writing") : T("писать без вопросов", "write without asking");
    public string ModeKeyHint => T("shift+tab — режим", "shift+tab: mode");
    public string NewLineHint => T("alt+enter — новая строка", "alt+enter: new line");
    /// <summary>
    /// The command name quatavia is not translated, so both texts show the same command words.
    /// </summary>
    public string ProgramUsage => T("quatavia — чат в папке проекта; quatavia mcp … — MCP-серверы", "quatavia starts the chat in the project folder; quatavia mcp … manages MCP servers");
    /// <summary>
    /// The rejected value is printed as it came, without OneLine or Printable, and placed inside
    /// the language's own quotation marks: «» in Russian and "" in English.
    /// </summary>
    public string ServerAddressInvalid(string variable, string value) => T($"{variable} не годится: «{value}» (нужен https, http только для этой машины).", $"{variable} is not usable: \"{value}\" (https is needed, http only for this machine).");
    /// <summary>
    /// Only the message is flattened and cut to 200 characters by OneLine; the address is printed
    /// in full in front of it.
    /// </summary>
    public string ServerUnreachable(string address, string message) => T($"Сервер {address} недоступен: ", $"The server {address} cannot be reached: ") + OneLine(message, 200);
    /// <summary>
    /// The refusal message goes through OneLine, so a multi-line server reply shows as one line of
    /// at most 200 characters.
    /// </summary>
    public string ServerRefused(string message) => T("Сервер отказал: ", "The server refused: ") + OneLine(message, 200);
    /// <summary>
    /// States that the key is already deleted, so it is meant for the point after the stored key
    /// has been removed.
    /// </summary>
    public string MachineKeyDropped => T("Ключ этой машины отозван и удалён; подключите её снова.", "This machine's key was revoked and is deleted; connect the machine again.");
    /// <summary>
    /// Prints the full address after the promise to open it, so the person can copy it when the
    /// launch does not happen.
    /// </summary>
    public string ConnectMachine(string url) => T($"Подключение машины: открываю браузер. Если не открылся: {url}", $"Connecting this machine: opening the browser. If it does not open: {url}");
    public string MachineConnected(string name) => T($"Машина подключена: {name}", $"Machine connected: {name}");
    public string WaitingForBrowser => T("Жду ответа браузера…", "Waiting for the browser…");

    // ---- Slash commands ------------------------------------------------------------------

    public string CommandsTitle => T("Команды:", "Commands:");
    /// <summary>
    /// Matches the SlashCommands constants one by one. Any value not listed gets an empty string
    /// rather than an error, so a new command needs a case here, in both languages, to get a
    /// summary.
    /// </summary>
    public string CommandSummary(string command) => command switch
    {
        SlashCommands.Help => T("список команд", "list the commands"),
        SlashCommands.ClearCommand => T("начать разговор заново", "start the conversation over"),
        SlashCommands.Context => T("длина разговора", "length of the conversation"),
        SlashCommands.StatusCommand => T("что происходит сейчас", "what is going on now"),
        SlashCommands.Compact => T("сжать разговор", "compact the conversation"),
        SlashCommands.Rules => T("правила проекта", "the project rules"),
        SlashCommands.Agents => T("агенты проекта", "the project's agents"),
        SlashCommands.Budget => T("остаток бюджета", "what is left of the budget"),
        SlashCommands.Machine => T("эта машина", "this machine"),
        SlashCommands.Skills => T("навыки", "the skills"),
        SlashCommands.Sets => T("наборы: install | update | remove ИМЯ", "sets: install | update | remove NAME"),
        SlashCommands.Brain => T("выбрать модель", "choose the model"),
        SlashCommands.Auto => T("авторежим: on | off", "auto mode: on | off"),
        SlashCommands.Roles => T("модели ролей команды", "the team roles' models"),
        SlashCommands.Team => T("задача для команды", "a task for the team"),
        SlashCommands.Commit => T("коммит с документацией; setup — настроить", "commit with documentation; setup installs it"),
        SlashCommands.Mcp => T("MCP-серверы: enable | login | logout ИМЯ", "MCP servers: enable | login | logout NAME"),
        SlashCommands.Exit => T("выход", "quit"),
        _ => "",
    };
    /// <summary>
    /// Shown for input that names no known command; it points to /help for the list.
    /// </summary>
    public string UnknownCommand => T("Нет такой команды. /help — список.", "No such command. /help lists them.");
    /// <summary>
    /// A fixed text with no arguments, so it does not say which command is unavailable.
    /// </summary>
    public string CommandComesLater => T("Эта команда пока недоступна.", "This command is not available yet.");
    /// <summary>
    /// The length is counted in messages, not in tokens or characters.
    /// </summary>
    public string ConversationLength(int length) => T($"В разговоре сообщений: {length}", $"Messages in the conversation: {length}");
    public string NothingToCompact => T("Сжимать нечего.", "Nothing to compact.");
    /// <summary>
    /// The file name is printed as given, so callers decide whether it is a full path or a short
    /// name.
    /// </summary>
    public string NoRules(string file) => T($"Правил нет: {file}", $"No rules: {file}");
    public string RulesTitle(string file) => T($"Правила ({file}):", $"Rules ({file}):");
    /// <summary>
    /// A null name or date prints as "?" rather than as an empty value, in both languages.
    /// </summary>
    public string MachineName(string? name) => T($"Машина: {name ?? "?"}", $"Machine: {name ?? "?"}");
    public string MachineConnectedAt(string? at) => T($"Подключена: {at ?? "?"}", $"Connected: {at ?? "?"}");
    public string ProgramVersion(string version) => T($"Программа: {version}", $"Program: {version}");
    public string MachineRevokedOnlyByOwner => T("Отключить машину может только владелец, на сервере.", "Only the owner can revoke this machine, on the server.");
    /// <summary>
    /// The plain answer used when nothing is in progress.
    /// </summary>
    public string StatusIdle => T("Сейчас ничего не выполняется.", "Nothing is running now.");

    // ---- Brain, roles, auto mode -----------------------------------------------------------

    public string BrainTitle => T("Модели:", "Models:");
    /// <summary>
    /// Not translated: a filled circle marks the current model and an empty circle marks the
    /// others, followed by the display name and its code in brackets.
    /// </summary>
    public string BrainLine(string name, string code, bool current) => $"  {(current ? "●" : "○")} {name} ({code})";
    /// <summary>
    /// The usage line names the code, which is the value a /brain argument is matched against.
    /// </summary>
    public string BrainUsage => T("/brain КОД — выбрать модель", "/brain CODE chooses the model");
    public string BrainSwitched(string name) => T($"Модель: {name}", $"Model: {name}");
    /// <summary>
    /// The unmatched argument is printed inside the language's own quotation marks.
    /// </summary>
    public string BrainUnknown(string argument) => T($"Нет модели «{argument}».", $"No model \"{argument}\".");

    /// <summary>
    /// The Russian UI shows the role string exactly as given. The English UI maps the five
    /// TeamRoles constants to fixed lowercase words, and any other role passes through unchanged.
    /// </summary>
    public string RoleName(string role) => _ru ? role : role switch
    {
        TeamRoles.Orchestrator => "orchestrator",
        TeamRoles.Development => "development",
        TeamRoles.Tests => "tests",
        TeamRoles.Review => "review",
        TeamRoles.Docs => "docs",
        _ => role,
    };
    /// <summary>
    /// The file named is where the role-to-model table is kept.
    /// </summary>
    public string RolesTitle(string file) => T($"Роли и модели ({file}):", $"Roles and models ({file}):");
    public string RoleLine(string role, string name) => $"  {role}: {name}";
    /// <summary>
    /// lead selects the fallback wording: with lead true an unassigned role is shown as using the
    /// session's model; otherwise it is shown as not assigned.
    /// </summary>
    public string RoleLineUnassigned(string role, bool lead)
        => $"  {role}: " + (lead ? T("модель сессии", "the session's model") : T("не назначена", "not assigned"));
    /// <summary>
    /// Used when a role names a model that is not on the server's current list; the name is still
    /// shown so the person can see which one it was.
    /// </summary>
    public string RoleLineUnavailable(string role, string name) => T($"  {role}: {name} (недоступна)", $"  {role}: {name} (not offered)");
    /// <summary>
    /// Names the file the assignment was written to, so the person knows where to edit or undo it.
    /// </summary>
    public string RoleAssigned(string role, string name, string file) => T($"{role}: {name} — записано в {file}", $"{role}: {name}, saved in {file}");
    public string RoleNameUnknown(string name) => T($"Сервер не предлагает модель «{name}».", $"The server offers no model \"{name}\".");
    /// <summary>
    /// Both this text and RoleNotAssigned end with the same fallback: the role runs on the
    /// session's model instead.
    /// </summary>
    public string RoleNameNotAvailable(string role, string name)
        => T($"Модель {name} для роли {role} недоступна; работает модель сессии.", $"Model {name} for the role {role} is not offered; the session's model works instead.");
    public string RoleNotAssigned(string role) => T($"Роли {role} не назначена модель; работает модель сессии.", $"The role {role} has no model; the session's model works instead.");
    public string RolesArgumentMissing => T("Не хватает имени модели.", "The model name is missing.");
    public string RolesUsage => T("/roles РОЛЬ МОДЕЛЬ — назначить модель", "/roles ROLE MODEL assigns a model");
    /// <summary>
    /// The server returned an empty list of models.
    /// </summary>
    public string RolesNoNames => T("Сервер не назвал ни одной модели.", "The server names no models.");
    /// <summary>
    /// Lists the names with List; an empty list would leave the text ending right after its label,
    /// which is why RolesNoNames exists for that case.
    /// </summary>
    public string RolesNames(IReadOnlyList<string> names) => T("Модели: ", "Models: ") + List(names);
    /// <summary>
    /// Reports which of the two duplicate names for a role was kept and which was dropped, so the
    /// person can fix the file.
    /// </summary>
    public string RolesFileConflict(string file, string role, string kept, string dropped)
        => T($"{file}: роль {role} названа дважды; оставлена {kept}, не {dropped}.", $"{file}: the role {role} is named twice; kept {kept}, not {dropped}.");

    public string AutoTurnedOn => T("Авторежим включён.", "Auto mode is on.");
    public string AutoTurnedOff => T("Авторежим выключен.", "Auto mode is off.");
    public string AutoUsage => T("/auto on | off", "/auto on | off");
    /// <summary>
    /// Names /auto off in the text itself, so a rename of that command must be reflected here.
    /// </summary>
    public string AutoIsOnAtStart => T("Авторежим включён с запуска (/auto off — выключить).", "Auto mode is on from the start (/auto off turns it off).");
    /// <summary>
    /// Shows the current switch and the value taken at start side by side; they can differ after
    /// /auto on or /auto off.
    /// </summary>
    public string AutoState(bool now, bool atStart)
        => T($"Авторежим: {(now ? "вкл" : "выкл")}, при запуске: {(atStart ? "вкл" : "выкл")}", $"Auto mode: {(now ? "on" : "off")}, at start: {(atStart ? "on" : "off")}");
    /// <summary>
    /// Both languages have exactly two entries, and each pair breaks at the same point in the rule.
    /// </summary>
    public IReadOnlyList<string> AutoRules => _ru
        ? ["В авторежиме файлы пишутся и команды идут без вопросов,", "кроме команд, о которых программа всё же спросит: вне проекта, с удалением, сетью, правами или коммитом."]
        : ["In auto mode files are written and commands run without asking,", "except the ones the program still asks about: outside the project, deleting, network, privileges or commits."];
    /// <summary>
    /// Only HasChanges and NothingSaved have their own texts. Every other FolderCheck value falls
    /// to the not-under-git warning.
    /// </summary>
    public string AutoFolderWarning(FolderCheck check) => check switch
    {
        FolderCheck.HasChanges => T("В папке есть несохранённые в git изменения.", "The folder has changes not saved in git."),
        FolderCheck.NothingSaved => T("В папке нет ни одного коммита.", "The folder has no commit yet."),
        _ => T("Папка не под git: откатить изменения будет нечем.", "The folder is not under git: nothing can undo the changes."),
    };
    public string ByAutoMode => T("авторежим", "auto mode");
    public string FromAllowList => T("из списка разрешённых", "from the allow list");
    /// <summary>
    /// Joins the allowed commands with List; an empty list leaves only the label.
    /// </summary>
    public string AllowedCommandsNow(IReadOnlyList<string> commands) => T("Разрешённые команды: ", "Allowed commands: ") + List(commands);

    // ---- Tools and confirmations -----------------------------------------------------------

    public string ConfirmWrite(string path, int bytes, bool existed)
        => T($"{(existed ? "Перезаписать" : "Создать")} {path} ({bytes} байт)?", $"{(existed ? "Overwrite" : "Create")} {path} ({bytes} bytes)?") + YesNo;
    /// <summary>
    /// YesNo is appended, so the answer is expected on the same line, and IsYes decides whether the
    /// answer is a yes.
    /// </summary>
    public string ConfirmCommand(string command) => T($"Выполнить: {command}?", $"Run: {command}?") + YesNo;
    /// <summary>
    /// Kept separate from ConfirmCommand so the person sees that the command reaches beyond the
    /// project folder.
    /// </summary>
    public string ConfirmCommandOutside(string command) => T($"Команда выходит за проект: {command}. Выполнить?", $"The command reaches outside the project: {command}. Run it?") + YesNo;
    /// <summary>
    /// Kept separate from ConfirmCommand so a commit made through a command is always named as one.
    /// </summary>
    public string ConfirmGitCommit(string command) => T($"Команда делает коммит: {command}. Выполнить?", $"The command commits: {command}. Run it?") + YesNo;
    /// <summary>
    /// The reason is printed through the enum's own name, so it reads the same in both languages.
    /// </summary>
    public string ConfirmCommandInAuto(string command, AutoAskReason reason)
        => T($"Авторежим спрашивает ({reason}): {command}. Выполнить?", $"Auto mode asks ({reason}): {command}. Run it?") + YesNo;
    /// <summary>
    /// The count and the full file list are both shown; the list is not shortened however many
    /// files there are.
    /// </summary>
    public string ConfirmCommit(string message, IReadOnlyList<string> files)
        => T($"Коммит «{message}» ({files.Count} файлов: {List(files)})?", $"Commit \"{message}\" ({files.Count} files: {List(files)})?") + YesNo;
    /// <summary>
    /// This and the next three texts are the short results attached to a step the person declined.
    /// </summary>
    public string NotWritten => T("не записано", "not written");
    public string NotRun => T("не выполнено", "not run");
    public string NotCommitted => T("коммит не сделан", "not committed");
    /// <summary>
    /// In Russian this matches NotRun word for word; only the English wording tells the two apart.
    /// </summary>
    public string NotCarriedOut => T("не выполнено", "not carried out");
    /// <summary>
    /// existed picks "overwritten" or "created". unasked appends a mark showing that the write was
    /// done without a confirmation.
    /// </summary>
    public string Wrote(int bytes, bool existed, bool unasked)
        => T($"{(existed ? "перезаписано" : "создано")}: {bytes} байт", $"{(existed ? "overwritten" : "created")}: {bytes} bytes") + (unasked ? T(" (без вопроса)", " (not asked)") : "");
    /// <summary>
    /// Reports the number of lines, not bytes.
    /// </summary>
    public string ReadLines(int lines) => T($"прочитано строк: {lines}", $"read {lines} lines");
    /// <summary>
    /// Tells how many lines were left out of what was shown.
    /// </summary>
    public string MoreLines(int lines) => T($"… ещё строк: {lines}", $"… {lines} more lines");
    /// <summary>
    /// The name list follows a colon only when something is shown, and the remainder count only
    /// when it is above zero. For example, 3 files, 2 folders, shown ["a", "b"] and more 2 give "3
    /// files, 2 folders: a, b and 2 more".
    /// </summary>
    public string ListedEntries(int files, int folders, IReadOnlyList<string> shown, int more)
        => T($"файлов: {files}, папок: {folders}", $"{files} files, {folders} folders")
            + (shown.Count > 0 ? ": " + List(shown) : "") + (more > 0 ? T($" и ещё {more}", $" and {more} more") : "");
    /// <summary>
    /// Used when a write is refused because the file belongs to the developer; the path is printed
    /// as given.
    /// </summary>
    public string DeveloperOnlyFile(string path) => T($"{path} — файл только для разработчика, не записывается.", $"{path} is the developer's own file and is not written.");
    /// <summary>
    /// A heading; the three texts that follow are its indented lines for changed, added and removed
    /// files.
    /// </summary>
    public string DeveloperFilesChangedByCommand => T("Команда изменила файлы разработчика:", "The command changed the developer's own files:");
    public string DeveloperFileChanged(string file) => T($"  изменён {file}", $"  changed {file}");
    public string DeveloperFileAdded(string file) => T($"  добавлен {file}", $"  added {file}");
    public string DeveloperFileRemoved(string file) => T($"  удалён {file}", $"  removed {file}");
    /// <summary>
    /// Also used inside ReportCommand and TeamPushFailed, so the exit code wording stays the same
    /// everywhere.
    /// </summary>
    public string ExitCode(int code) => T($"код выхода {code}", $"exit code {code}");
    public string NoOutput => T("(нет вывода)", "(no output)");
    /// <summary>
    /// total is a long because the full output can be longer than the shown part, which is an int.
    /// </summary>
    public string CommandOutputCut(int shown, long total) => T($"… вывод обрезан: {shown} из {total} символов", $"… output cut: {shown} of {total} characters");
    /// <summary>
    /// Gives the limit in whole seconds.
    /// </summary>
    public string CommandTimedOut(int seconds) => T($"остановлено через {seconds} с", $"stopped after {seconds} s");
    /// <summary>
    /// Not translated: the dollar prefix marks a shell command line in both languages.
    /// </summary>
    public string CommandLine(string command) => "$ " + command;
    /// <summary>
    /// The hash is printed as given; autoMode appends a mark that the commit was made in auto mode.
    /// </summary>
    public string Committed(string hash, int files, bool autoMode)
        => T($"коммит {hash}: файлов {files}", $"commit {hash}: {files} files") + (autoMode ? T(" (авторежим)", " (auto mode)") : "");
    /// <summary>
    /// The error text is flattened and cut to 200 characters, so a multi-line exception message
    /// fits on the step's line.
    /// </summary>
    public string StepFailed(string text) => T("ошибка: ", "failed: ") + OneLine(text, 200);
    /// <summary>
    /// Reports that the skill's text was passed to the model.
    /// </summary>
    public string SkillSent => T("текст навыка передан модели", "the skill's text went to the model");

    // ---- Work view, status, report, log ----------------------------------------------------

    public string StepAction(string tool) => tool switch
    {
        "list_files" => T("Список", "List"),
        "read_file" => T("Чтение", "Read"),
        "write_file" => T("Запись", "Write"),
        "run_command" => T("Команда", "Run"),
        "git_commit" => T("Коммит", "Commit"),
        "call_agent" => T("Агент", "Agent"),
        "use_skill" => T("Навык", "Skill"),
        _ => McpNames.IsWire(tool) ? McpNames.Display(tool) : tool,
    };
    /// <summary>
    /// Shown for a step that has not started yet.
    /// </summary>
    public string StepQueued => T("в очереди", "queued");
    /// <summary>
    /// The elapsed time goes through Time, so a step shows "1m30s" rather than seconds once a
    /// minute has passed.
    /// </summary>
    public string StepRunning(TimeSpan elapsed) => T($"идёт {Time(elapsed)}", $"running {Time(elapsed)}");
    /// <summary>
    /// Shown for a step held back by the limit on how many run at once; the limit itself is
    /// printed.
    /// </summary>
    public string StepWaitsTogether(int max) => T($"ждёт (не больше {max} сразу)", $"waiting (at most {max} at once)");
    /// <summary>
    /// Shows both the current count and the limit.
    /// </summary>
    public string AgentsTogether(int count, int max) => T($"агентов сразу: {count} (не больше {max})", $"agents at once: {count} (at most {max})");
    /// <summary>
    /// Elapsed time comes first, then the token figures with their tilde rule from Tokens.
    /// </summary>
    public string Working(TimeSpan elapsed, TokenCount tokens) => T($"Работаю… {Time(elapsed)} · ", $"Working… {Time(elapsed)} · ") + Tokens(tokens);
    public string WorkingHint => T("ctrl+c — остановить, ctrl+o — подробнее", "ctrl+c stops, ctrl+o expands");
    /// <summary>
    /// Paired with TypedWhileWorking and AskedQueued, the texts shown when input arrives while a
    /// task runs.
    /// </summary>
    public string TypedHint => T("введённое дождётся конца задачи; /status — что идёт", "what you type waits for the task; /status shows progress");
    /// <summary>
    /// Echoes the typed line with the same "&gt; " that Prompt shows, so it looks like an ordinary
    /// input line.
    /// </summary>
    public string TypedWhileWorking(string line) => "> " + line;
    /// <summary>
    /// Names /status as the one command accepted while a task runs.
    /// </summary>
    public string OnlyStatusWhileWorking => T("Пока идёт задача, работает только /status.", "While a task runs only /status works.");
    public string AskedQueued(string line) => T("Передам после задачи.", "It goes in after the task.");
    /// <summary>
    /// The heading for the expanded view of one action.
    /// </summary>
    public string ExpandedTitle(string action) => T($"Подробно: {action}", $"In full: {action}");
    public string NothingToExpand => T("Раскрывать нечего.", "Nothing to expand.");
    /// <summary>
    /// TaskDone and TaskStopped share one layout and differ only in their first words, so a change
    /// to one usually belongs in the other too.
    /// </summary>
    public string TaskDone(TimeSpan elapsed, int steps, int errors, TokenCount tokens)
        => T($"Готово за {Time(elapsed)}: шагов {steps}, ошибок {errors}, ", $"Done in {Time(elapsed)}: {steps} steps, {errors} errors, ") + Tokens(tokens);
    public string TaskStopped(TimeSpan elapsed, int steps, int errors, TokenCount tokens)
        => T($"Остановлено через {Time(elapsed)}: шагов {steps}, ошибок {errors}, ", $"Stopped after {Time(elapsed)}: {steps} steps, {errors} errors, ") + Tokens(tokens);
    public string StatusTitle => T("Сейчас:", "Now:");
    /// <summary>
    /// The role part is left out when role is null; otherwise it goes through RoleName, so English
    /// shows the translated role. For example, round 2 of 5 with the development role and step
    /// "check" gives "  team: round 2 of 5, development, check".
    /// </summary>
    public string StatusTeam(int round, int of, string? role, string step)
        => T($"  команда: раунд {round} из {of}", $"  team: round {round} of {of}") + (role is null ? "" : $", {RoleName(role)}") + $", {step}";
    public string StatusBuild(string build) => T($"  сборка: {build}", $"  build: {build}");
    /// <summary>
    /// Not translated: the triangle marks the step in progress, with its elapsed time in brackets.
    /// </summary>
    public string StatusNow(string step, TimeSpan elapsed) => $"  ▸ {step} ({Time(elapsed)})";
    public string StatusThinking => T("  модель думает", "  the model is thinking");
    /// <summary>
    /// Three separate counts for done, pending and failed steps.
    /// </summary>
    public string StatusSteps(int done, int pending, int failed)
        => T($"  шагов сделано {done}, ждут {pending}, с ошибкой {failed}", $"  steps done {done}, pending {pending}, failed {failed}");
    public string StatusTime(TimeSpan elapsed, TokenCount tokens) => $"  {Time(elapsed)} · " + Tokens(tokens);
    /// <summary>
    /// Counts the inputs queued until the task ends.
    /// </summary>
    public string StatusAsked(int count) => T($"  ждут конца задачи: {count}", $"  waiting for the task's end: {count}");

    public string ReportTitle => T("Отчёт", "Report");
    /// <summary>
    /// The five counts appear in a fixed order, the same in both languages.
    /// </summary>
    public string ReportDone(int files, int reads, int commands, int agents, int skills)
        => T($"Сделано: файлов записано {files}, прочитано {reads}, команд {commands}, агентов {agents}, навыков {skills}",
            $"Done: {files} files written, {reads} read, {commands} commands, {agents} agents, {skills} skills");
    public string ReportFiles => T("Файлы:", "Files:");
    public string ReportNoFiles => T("  нет", "  none");
    /// <summary>
    /// Not translated: the pencil marks a file the program wrote itself, and the tilde in
    /// ReportFileChanged marks a file a command changed.
    /// </summary>
    public string ReportFileWritten(string path) => "  ✎ " + path;
    public string ReportFileChanged(string path) => T($"  ~ {path} (изменён командой)", $"  ~ {path} (changed by a command)");
    public string ReportCommands => T("Команды:", "Commands:");
    public string ReportNoCommands => T("  нет", "  none");
    /// <summary>
    /// declined wins over the exit code. With no decline and no code, only the command is printed.
    /// For example, "git push" with exit code 1 gives "  $ git push — exit code 1".
    /// </summary>
    public string ReportCommand(string command, int? exitCode, bool declined)
        => "  $ " + command + (declined ? T(" — отклонена", " — declined") : exitCode is { } code ? " — " + ExitCode(code) : "");
    public string ReportErrors => T("Ошибки:", "Errors:");
    public string ReportNoErrors => T("  нет", "  none");
    /// <summary>
    /// recovered appends a note that a later step made up for this error.
    /// </summary>
    public string ReportError(string step, bool recovered) => "  ✗ " + step + (recovered ? T(" (исправлено позже)", " (recovered later)") : "");
    public string ReportCommit(string words) => T("Коммит: ", "Commit: ") + words;
    public string ReportNoCommit => T("Коммита нет.", "No commit.");
    public string ReportNotDone => T("Не сделано:", "Not done:");
    public string ReportNothingUndone => T("  всё сделано", "  nothing");
    public string ReportDeclined(string step) => T($"  · отклонено: {step}", $"  · declined: {step}");
    /// <summary>
    /// Uses OutcomeName, so the reason reads the same as in TeamRoleStopped and CommitDocsStopped.
    /// </summary>
    public string ReportStopped(TurnOutcome outcome) => T("  · остановлено: ", "  · stopped: ") + OutcomeName(outcome);
    /// <summary>
    /// Only four outcomes have their own words; every other TurnOutcome value, whatever it is, is
    /// reported as cancelled.
    /// </summary>
    private string OutcomeName(TurnOutcome outcome) => outcome switch
    {
        TurnOutcome.Refused => T("отказано", "refused"),
        TurnOutcome.Stopped => T("не доведено до конца", "not finished"),
        TurnOutcome.BudgetStopped => T("бюджет ИИ исчерпан", "the AI budget is used up"),
        TurnOutcome.Interrupted => T("ответ модели оборвался", "the model's answer broke off"),
        _ => T("отменено", "cancelled"),
    };
    /// <summary>
    /// The unsent words are flattened and cut to 120 characters, shorter than the 200 used for
    /// errors.
    /// </summary>
    public string ReportUnsent(string words) => T($"  · не отправлено: {OneLine(words, 120)}", $"  · not sent: {OneLine(words, 120)}");
    public string ReportRetries(int retries) => T($"Повторов запроса: {retries}", $"Request retries: {retries}");
    public string ReportLog(string log) => T($"Журнал: {log}", $"Log: {log}");
    /// <summary>
    /// The timestamp uses a fixed pattern with the invariant culture, so it reads the same in both
    /// languages. It is written in startedAt's own offset, and the offset itself is not printed.
    /// </summary>
    public string LogTitle(int number, DateTimeOffset startedAt)
        => T($"# Задача {number}", $"# Task {number}") + ", " + startedAt.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture);
    /// <summary>
    /// A Markdown second-level heading; the log is laid out with # headings.
    /// </summary>
    public string LogSteps => T("## Шаги", "## Steps");
    public string LogEnd => T("## Итог", "## Result");

    // ---- Chat --------------------------------------------------------------------------------

    public string StreamBrokeOff => T("Ответ модели оборвался.", "The model's answer broke off.");
    /// <summary>
    /// Points to /budget for the remaining amount.
    /// </summary>
    public string RefusedBudget => T("Бюджет ИИ исчерпан: работа остановлена. /budget — остаток.", "The AI budget is used up: work is stopped. /budget shows what is left.");
    public string RefusedProviderKey => T("У сервера нет ключа поставщика модели. Сообщите владельцу.", "The server has no key for the model's provider. Tell the owner.");
    /// <summary>
    /// Without a reset time only the sentence and its full stop are printed. With one, the instant
    /// is converted to the machine's local zone and shown as hours and minutes only.
    /// </summary>
    public string RefusedTraffic(DateTimeOffset? resetsAt) => T("Слишком много запросов", "Too many requests")
        + (resetsAt is { } at ? T($"; снова можно после {at.ToLocalTime():HH:mm}", $"; try again after {at.ToLocalTime():HH:mm}") : "") + ".";
    /// <summary>
    /// The number is how many messages the summary replaced, not how many are left.
    /// </summary>
    public string Compacted(int messages) => T($"Разговор сжат: {messages} сообщений заменены кратким изложением.", $"The conversation was compacted: {messages} messages became a summary.");
    public string CompactFailed => T("Сжать разговор не удалось.", "The conversation could not be compacted.");

    // ---- Agents and skills -----------------------------------------------------------------

    public string AgentsTitle(string folder, int count) => T($"Агенты ({folder}): {count}", $"Agents ({folder}): {count}");
    /// <summary>
    /// The folder and count are printed as given, in the title line above the AgentLine entries.
    /// </summary>
    public string NoAgents(string folder) => T($"Агентов нет. Их файлы лежат в {folder}.", $"No agents. Their files go in {folder}.");
    public string AgentLine(ProjectAgent agent)
        => $"  @{agent.Name}" + (agent.Description is { } d ? " — " + d : "") + (agent.Set is { } set ? T($" [набор {set}]", $" [set {set}]") : "");
    /// <summary>
    /// Each known name is given an @ before joining, so the suggestions look like what the person
    /// types. With no known agents only the first sentence is printed.
    /// </summary>
    public string UnknownAgent(string name, IReadOnlyList<string> known)
        => T($"Нет агента @{name}.", $"No agent @{name}.") + (known.Count > 0 ? T(" Есть: ", " There are: ") + List(known.Select(k => "@" + k)) : "");
    public string AgentTaskMissing(string name) => T($"Что поручить @{name}? Пишите: @{name} задача", $"What should @{name} do? Type: @{name} task");
    public string AgentCalled(string name) => T($"@{name} работает…", $"@{name} is working…");
    public string AgentDone(string name) => T($"@{name} закончил.", $"@{name} is done.");
    /// <summary>
    /// calledByModel appends a note that the model, not the person, started the agent.
    /// </summary>
    public string AgentCancelled(string name, bool calledByModel)
        => T($"@{name} остановлен", $"@{name} was stopped") + (calledByModel ? T(" (вызван моделью)", " (called by the model)") : "");
    /// <summary>
    /// A null tool list is treated as empty, so the text then ends right after its colon.
    /// </summary>
    public string AgentUnknownTools(string name, IReadOnlyList<string>? tools)
        => T($"@{name}: неизвестные инструменты пропущены: ", $"@{name}: unknown tools left out: ") + List(tools ?? []);

    /// <summary>
    /// The personal folder part is added only when there is one; otherwise the sentence ends after
    /// the project folder.
    /// </summary>
    public string NoSkills(string folder, string? personal)
        => T($"Навыков нет. Их папки лежат в {folder}", $"No skills. Their folders go in {folder}") + (personal is null ? "." : T($" или {personal}.", $" or {personal}."));
    public string SkillsTitle(int count) => T($"Навыки: {count}", $"Skills: {count}");
    /// <summary>
    /// The marks are appended in a fixed order: level, broken, shadowed, name taken, model only.
    /// For example, a project skill "fmt" with no description, no defect, not shadowed, not hidden
    /// and not user-invocable gives "  /fmt [project] (model only)".
    /// </summary>
    public string SkillLine(ProjectSkill skill, bool hiddenByCommand)
        => $"  /{skill.Name}" + (skill.Description is { } d ? " — " + d : "") + $" [{SkillLevelName(skill.Level, skill.Set)}]"
            + (skill.Defect is { } defect ? T($" (сломан: {defect})", $" (broken: {defect})") : "")
            + (skill.ShadowedBy is { } by ? T($" (перекрыт: {SkillLevelName(by, null)})", $" (shadowed: {SkillLevelName(by, null)})") : "")
            + (hiddenByCommand ? T(" (имя занято командой)", " (name taken by a command)") : "")
            + (!skill.UserInvocable ? T(" (только для модели)", " (model only)") : "");
    /// <summary>
    /// Every level other than Project, Nested and Personal is shown as a set. The set name is added
    /// when it is not null; SkillLine passes null for the shadowing level, so a shadowing set shows
    /// only "set".
    /// </summary>
    public string SkillLevelName(SkillLevel level, string? set) => level switch
    {
        SkillLevel.Project => T("проект", "project"),
        SkillLevel.Nested => T("папка проекта", "project folder"),
        SkillLevel.Personal => T("личный", "personal"),
        _ => T("набор", "set") + (set is null ? "" : " " + set),
    };
    /// <summary>
    /// A missing description falls back to the bare word "skill".
    /// </summary>
    public string SkillHint(string? description) => description ?? T("навык", "skill");
    public string SkillBroken(string name, string defect) => T($"Навык {name} сломан: {defect}", $"The skill {name} is broken: {defect}");
    public string SkillCalled(string name) => T($"Навык /{name} передан модели.", $"The skill /{name} went to the model.");
    /// <summary>
    /// Used for a skill the person tries to invoke when it is marked for the model only.
    /// </summary>
    public string SkillNotForUser(string name) => T($"Навык {name} вызывает только модель.", $"Only the model invokes the skill {name}.");
    /// <summary>
    /// Used when a slash command already has the skill's name.
    /// </summary>
    public string SkillNameTaken(string name) => T($"Навык {name} не вызвать: имя занято командой.", $"The skill {name} cannot be called: a command has the name.");
    /// <summary>
    /// Used when a name matches neither a command nor a skill.
    /// </summary>
    public string UnknownSkill(string name) => T($"Нет команды или навыка {name}.", $"No command or skill {name}.");

    // ---- Sets ------------------------------------------------------------------------------

    public string SetsUsage => T("/sets [install | update | remove ИМЯ]", "/sets [install | update | remove NAME]");
    /// <summary>
    /// The failure text is printed as given, without OneLine.
    /// </summary>
    public string SetCatalogUnavailable(string failure) => T($"Каталог наборов недоступен: {failure}", $"The sets catalog is unavailable: {failure}");
    public string SetCatalogTitle(string address, int count) => T($"Каталог {address}: наборов {count}", $"Catalog {address}: {count} sets");
    public string SetCatalogAddress(string address) => T($"Каталог: {address}", $"Catalog: {address}");
    public string SetInCatalogLine(string name, string? description) => $"  {name}" + (description is null ? "" : " — " + description);
    public string NoSetsInstalled => T("Наборы не установлены.", "No sets installed.");
    public string SetsTitle(int count) => T($"Установлено наборов: {count}", $"Sets installed: {count}");
    /// <summary>
    /// The version follows the name directly, and the counts always appear, zeros included. For
    /// example, "docs", no description, "1.2", 3, 1, 0 gives "  docs 1.2 (3 skills, 1 agents, 0
    /// hooks)".
    /// </summary>
    public string SetLine(string name, string? description, string version, int skills, int agents, int hooks)
        => $"  {name} {version}" + (description is null ? "" : " — " + description)
            + T($" (навыков {skills}, агентов {agents}, хуков {hooks})", $" ({skills} skills, {agents} agents, {hooks} hooks)");
    /// <summary>
    /// Names the file inside the set that could not be read.
    /// </summary>
    public string SetBroken(string name, string file) => T($"Набор {name} сломан: не читается {file}", $"The set {name} is broken: {file} cannot be read");
    public string SetFileEdited(string file) => T($"    изменён вручную: {file}", $"    edited by hand: {file}");
    /// <summary>
    /// A null shadowing source is named as the project; HookShadowed below follows the same rule.
    /// </summary>
    public string SetAgentShadowed(string name, string? by) => T($"    агент {name} перекрыт {by ?? "проектом"}", $"    agent {name} is shadowed by {by ?? "the project"}");
    public string SetHookShadowed(string name, string? by) => T($"    хук {name} перекрыт {by ?? "проектом"}", $"    hook {name} is shadowed by {by ?? "the project"}");
    /// <summary>
    /// Unlike the agent and hook texts, the shadowing source here is required and has no fallback.
    /// </summary>
    public string SetSkillShadowed(string name, string by) => T($"    навык {name} перекрыт: {by}", $"    skill {name} is shadowed by: {by}");
    public string SetAfterInstallTitle(string name) => T($"Набор {name} добавил:", $"The set {name} brought:");
    // file is the set's template; what is created or kept is the project's own quatavia.md.
    public string SetRulesTemplateQuestion(string file) => T($"Создать quatavia.md из шаблона набора {file}?", $"Create quatavia.md from the set's template {file}?") + YesNo;
    /// <summary>
    /// The template and the two texts below are the three possible answers to
    /// SetRulesTemplateQuestion: created, declined, or kept because quatavia.md already existed.
    /// </summary>
    public string SetRulesTemplatePlaced(string file) => T($"Создан quatavia.md из {file}.", $"Created quatavia.md from {file}.");
    public string SetRulesTemplateNotPlaced(string file) => T($"quatavia.md не создан из {file}.", $"quatavia.md was not created from {file}.");
    public string SetRulesTemplateKept(string file) => T($"quatavia.md уже есть и сохранён; шаблон набора: {file}.", $"quatavia.md exists and is kept; the set's template: {file}.");
    /// <summary>
    /// An iterator, so the lines are produced only while the caller enumerates. The first line
    /// always states the outcome, and the file lines follow it.
    /// </summary>
    public IEnumerable<string> SetChangeLines(SetChange change)
    {
        // Outcomes not listed fall to the refusal text. A Detail is appended after one space; when
        // Detail is null nothing is appended, not even a space.
        yield return change.Outcome switch
        {
            SetOutcome.Installed => T($"Набор {change.Name} {change.Version} установлен.", $"Set {change.Name} {change.Version} installed."),
            SetOutcome.Updated => T($"Набор {change.Name} обновлён до {change.Version}.", $"Set {change.Name} updated to {change.Version}."),
            SetOutcome.Removed => T($"Набор {change.Name} удалён.", $"Set {change.Name} removed."),
            SetOutcome.AlreadyCurrent => T($"Набор {change.Name} уже свежий.", $"Set {change.Name} is up to date."),
            SetOutcome.AlreadyInstalled => T($"Набор {change.Name} уже установлен; /sets update {change.Name}.", $"Set {change.Name} is already installed; /sets update {change.Name}."),
            SetOutcome.NotInstalled => T($"Набор {change.Name} не установлен.", $"Set {change.Name} is not installed."),
            SetOutcome.NotInCatalog => T($"В каталоге нет набора {change.Name}.", $"The catalog has no set {change.Name}."),
            SetOutcome.CatalogUnavailable => T("Каталог наборов недоступен.", "The sets catalog is unavailable."),
            _ => T($"Набор {change.Name} не принят.", $"Set {change.Name} was refused."),
        } + (change.Detail is { } detail ? " " + detail : "");
        // Each file list is paired with its verb in both languages, in a fixed order: added,
        // replaced, deleted, kept as edited, kept as own. A null list is skipped through the empty
        // fallback. For example, Added ["a.md"] and Deleted ["b.md"] give "  added: a.md" then "
        // deleted: b.md".
        foreach (var (files, ru, en) in new[]
                 {
                     (change.Added, "добавлен", "added"), (change.Replaced, "заменён", "replaced"), (change.Deleted, "удалён", "deleted"),
                     (change.KeptEdited, "сохранён (изменён вручную)", "kept (edited by hand)"), (change.KeptOwn, "сохранён (свой файл)", "kept (own file)"),
                 })
            foreach (var file in files ?? [])
                yield return $"  {T(ru, en)}: {file}";
    }

    // ---- Hooks -----------------------------------------------------------------------------

    public string HookSubject(string tool, string? detail) => detail is null ? tool : $"{tool} {detail}";
    /// <summary>
    /// overwrite adds the overwrite mark inside the brackets after the byte count. For example,
    /// "x.cs", 120, true gives "write_file x.cs (120 bytes, overwrite)".
    /// </summary>
    public string HookWriteSubject(string path, int bytes, bool overwrite)
        => T($"write_file {path} ({bytes} байт{(overwrite ? ", перезапись" : "")})", $"write_file {path} ({bytes} bytes{(overwrite ? ", overwrite" : "")})");
    /// <summary>
    /// Starts with a space so that it can be appended straight after another text.
    /// </summary>
    public string HookCallFailed => T(" (вызов не удался)", " (the call failed)");
    public string HookDenied(string hook, string subject) => T($"Хук {hook} запрещает: {subject}", $"The hook {hook} denies: {subject}");
    /// <summary>
    /// Used when the hook stops a step's result from being passed on; HookConfirmResult below is
    /// the matching question.
    /// </summary>
    public string HookWithheld(string hook, string subject) => T($"Хук {hook} не пропустил результат: {subject}", $"The hook {hook} withheld the result of: {subject}");
    /// <summary>
    /// A heading; HookDone or HookAbout then says what the question is about.
    /// </summary>
    public string HookAsks(string hook) => T($"Хук {hook} спрашивает:", $"The hook {hook} asks:");
    public string HookDone(string subject) => T($"  сделано: {subject}", $"  done: {subject}");
    public string HookAbout(string subject) => T($"  будет сделано: {subject}", $"  about to: {subject}");
    public string HookConfirm => T("Разрешить?", "Allow it?") + YesNo;
    public string HookConfirmResult => T("Передать результат модели?", "Pass the result to the model?") + YesNo;
    /// <summary>
    /// Each problem kind gets its own reason, and any kind not listed is reported as an unknown
    /// action. A Value is appended in «» quotation marks in both languages. For example,
    /// UnknownTool with value "rm" gives "...: unknown tool «rm»".
    /// </summary>
    public string HookNotInEffect(string location, HookProblem problem)
        => T($"Правило хука не действует ({location}): ", $"A hook rule is not in effect ({location}): ") + problem.Kind switch
        {
            HookProblemKind.Unreadable => T("файл не читается", "the file cannot be read"),
            HookProblemKind.NoHeader => T("нет заголовка между строками ---", "no header between --- lines"),
            HookProblemKind.NoEvent => T("не указано событие", "no event"),
            HookProblemKind.NoTool => T("не указан инструмент", "no tool"),
            HookProblemKind.NoAction => T("не указано действие", "no action"),
            HookProblemKind.UnknownKey => T("неизвестный ключ", "unknown key"),
            HookProblemKind.UnknownEvent => T("неизвестное событие", "unknown event"),
            HookProblemKind.UnknownTool => T("неизвестный инструмент", "unknown tool"),
            _ => T("неизвестное действие", "unknown action"),
        } + (problem.Value is { } v ? $" «{v}»" : "");

    // ---- MCP -------------------------------------------------------------------------------

    public string McpUsage => T("quatavia mcp add ИМЯ URL [--groups a,b] [--header Имя: значение] | list | remove ИМЯ | login ИМЯ | logout ИМЯ",
        "quatavia mcp add NAME URL [--groups a,b] [--header Name: value] | list | remove NAME | login NAME | logout NAME");
    /// <summary>
    /// The slash form offers enable, login and logout; add, list and remove appear only in the
    /// command-line usage above.
    /// </summary>
    public string McpSlashUsage => T("/mcp [enable | login | logout ИМЯ]", "/mcp [enable | login | logout NAME]");
    public string McpUrlNotUsable => T("Адрес не годится: нужен https (http только для этой машины).", "The address is not usable: https is needed (http only for this machine).");
    /// <summary>
    /// The maximum length is passed in, so the text follows whatever limit the caller checks
    /// against.
    /// </summary>
    public string McpNameNotUsable(string name, int max) => T($"Имя «{name}» не годится: латиница, цифры и -, до {max} знаков.", $"The name \"{name}\" is not usable: letters, digits and -, up to {max} characters.");
    public string McpAdded(string name, string url) => T($"Сервер {name} добавлен: {url}", $"Server {name} added: {url}");
    public string McpReplaced(string name, string url) => T($"Сервер {name} заменён: {url}", $"Server {name} replaced: {url}");
    public string McpRemoved(string name) => T($"Сервер {name} удалён.", $"Server {name} removed.");
    public string McpNone => T("MCP-серверов нет.", "No MCP servers.");
    public string McpGroupsNotSupported => T("Группы есть только у GitHub, GitLab и Atlassian.", "Only GitHub, GitLab and Atlassian have groups.");
    /// <summary>
    /// Lists the unknown groups first, then the accepted ones.
    /// </summary>
    public string McpGroupsUnknown(IReadOnlyList<string> stray, IReadOnlyList<string> known) => T($"Неизвестные группы: {List(stray)}. Есть: {List(known)}", $"Unknown groups: {List(stray)}. Known: {List(known)}");
    /// <summary>
    /// A null group list means every group and is shown as "all"; an empty list is not null and
    /// would print nothing after the label.
    /// </summary>
    public string McpGroupsChosen(IReadOnlyList<string>? groups) => T("Группы: ", "Groups: ") + (groups is null ? T("все", "all") : List(groups));
    /// <summary>
    /// ${GITHUB_PAT} is literal text, because this string is not interpolated. Adding a $ in front
    /// of the literal would turn the braces into a code hole.
    /// </summary>
    public string McpGitHubKey => T("GitHub: добавьте --header \"Authorization: Bearer ${GITHUB_PAT}\" или войдите: quatavia mcp login", "GitHub: add --header \"Authorization: Bearer ${GITHUB_PAT}\" or sign in: quatavia mcp login");
    public string McpGitLabNeeds => T("GitLab: нужен вход (quatavia mcp login) или заголовок с токеном.", "GitLab: a sign-in (quatavia mcp login) or a token header is needed.");
    public string McpLoginAfterAdd(string name) => T($"Войти: quatavia mcp login {name}", $"Sign in: quatavia mcp login {name}");
    /// <summary>
    /// Headers and the enabled mark are added only when present, and the two parts are separated by
    /// two spaces.
    /// </summary>
    public string McpListPersonal(string name, string url, IReadOnlyList<string> headers, bool enabled)
        => $"  {name}  {url}" + (headers.Count > 0 ? T("  заголовки: ", "  headers: ") + List(headers) : "") + (enabled ? T("  (включён здесь)", "  (enabled here)") : "");
    /// <summary>
    /// Marks a server that comes from the project's list rather than the personal one.
    /// </summary>
    public string McpListProject(string name, string url) => $"  {name}  {url}" + T("  (проект)", "  (project)");
    /// <summary>
    /// Only signed-in and expired states get a mark; every other state gives an empty string, so
    /// nothing is appended.
    /// </summary>
    public string McpSignInMark(McpSignIn state) => state switch
    {
        McpSignIn.SignedIn => T("  [вход выполнен]", "  [signed in]"),
        McpSignIn.Expired => T("  [вход истёк]", "  [sign-in expired]"),
        _ => "",
    };
    /// <summary>
    /// A failed server shows its Error as given, unshortened. Any state not listed is shown as not
    /// enabled.
    /// </summary>
    public string McpStateLine(McpServer server) => $"  {server.Name}  {server.Url}  " + server.State switch
    {
        McpState.Connected => T($"подключён, инструментов {server.Tools.Count}", $"connected, {server.Tools.Count} tools"),
        McpState.Failed => T("ошибка: ", "failed: ") + server.Error,
        McpState.NeedsLogin => T("нужен вход", "needs sign-in"),
        McpState.LoginExpired => T("вход истёк", "sign-in expired"),
        McpState.NotApproved => T("не одобрен", "not approved"),
        McpState.Missing => T("не найден", "missing"),
        McpState.Pending => T("подключается", "connecting"),
        _ => T("не включён", "not enabled"),
    };
    /// <summary>
    /// The list of known servers is added only when it is not empty.
    /// </summary>
    public string McpUnknownServer(string name, IReadOnlyList<string> known) => T($"Нет сервера {name}.", $"No server {name}.") + (known.Count > 0 ? T(" Есть: ", " There are: ") + List(known) : "");
    public string McpApproveProjectServer(string name, string url) => T($"Проект предлагает MCP-сервер {name} ({url}). Подключать?", $"The project offers the MCP server {name} ({url}). Connect to it?") + YesNo;
    public string McpApproveBeforeLogin(string name) => T($"Сначала одобрите сервер {name} в этом проекте.", $"Approve the server {name} in this project first.");
    public string McpEnableHere(string name, string url) => T($"Включить {name} ({url}) в этом проекте?", $"Enable {name} ({url}) in this project?") + YesNo;
    public string McpEnabledHere(string name) => T($"{name} включён в этом проекте.", $"{name} is enabled in this project.");
    public string McpEnableAfterLogin(string name) => T($"Вход выполнен; включить: /mcp enable {name}", $"Signed in; to enable: /mcp enable {name}");
    public string McpProjectFileBroken => T("Файл MCP-серверов проекта не читается.", "The project's MCP server file cannot be read.");
    public string McpConnected(string name, int tools) => T($"MCP {name}: подключён, инструментов {tools}", $"MCP {name}: connected, {tools} tools");
    public string McpFailed(string name, string error) => T($"MCP {name}: ошибка: {error}", $"MCP {name}: failed: {error}");
    public string McpMissing(string name) => T($"MCP {name}: сервер не найден в списках.", $"MCP {name}: the server is in no list.");
    /// <summary>
    /// expired picks between the expired and the needs-sign-in wording; both end with the /mcp
    /// login command to type.
    /// </summary>
    public string McpLoginHint(string name, bool expired)
        => T($"MCP {name}: {(expired ? "вход истёк" : "нужен вход")} — /mcp login {name}", $"MCP {name}: {(expired ? "sign-in expired" : "needs sign-in")}; /mcp login {name}");
    public string McpTimedOut(int seconds) => T($"нет ответа за {seconds} с", $"no answer within {seconds} s");
    public string McpVariableMissing(string missing) => T($"не задана переменная окружения {missing}", $"the environment variable {missing} is not set");
    /// <summary>
    /// A dangerous action is prefixed with a warning sign. The kind enum is printed by its own
    /// name, so it reads the same in both languages.
    /// </summary>
    public string McpConfirm(string server, string action, McpActionKind kind, string arguments, bool dangerous)
        => (dangerous ? "⚠ " : "") + T($"{server}.{action} ({kind}) {arguments} — выполнить?", $"{server}.{action} ({kind}) {arguments}: run it?") + YesNo;
    public string McpAnswered(int chars) => T($"ответ: {chars} символов", $"answered: {chars} characters");
    /// <summary>
    /// Both counts are in characters, as in McpAnswered.
    /// </summary>
    public string McpAnswerCut(int shown, int total) => T($"… ответ обрезан: {shown} из {total}", $"… answer cut: {shown} of {total}");
    public string McpCallFailed(string said) => T("ошибка: ", "failed: ") + said;
    /// <summary>
    /// The address is printed in full, so it can be copied if the browser does not open.
    /// </summary>
    public string McpOpeningBrowser(string name, string url) => T($"Вход в {name}: открываю браузер. Если не открылся: {url}", $"Signing in to {name}: opening the browser. If it does not open: {url}");
    public string RedirectNotLocal => T("Адрес возврата не на этой машине; вход отменён.", "The redirect address is not on this machine; sign-in cancelled.");
    public string McpNoLoginNeeded(string name, int tools) => T($"{name} не требует входа (инструментов {tools}).", $"{name} needs no sign-in ({tools} tools).");
    public string McpSignedIn(string name, int tools) => T($"Вход в {name} выполнен (инструментов {tools}).", $"Signed in to {name} ({tools} tools).");
    public string McpLoginTimedOut(string name) => T($"Вход в {name} не завершён вовремя.", $"Sign-in to {name} did not finish in time.");
    /// <summary>
    /// The failure enum is printed by its name, followed by the message as given.
    /// </summary>
    public string McpLoginFailed(string name, McpFailure failure, string message) => T($"Вход в {name} не удался ({failure}): {message}", $"Sign-in to {name} failed ({failure}): {message}");
    public string McpNotSignedIn(string name) => T($"Вход в {name} не выполнялся.", $"Not signed in to {name}.");
    /// <summary>
    /// revoked chooses between a plain full stop and a note that the token was revoked; in Russian
    /// the plain stop is the same in both branches.
    /// </summary>
    public string McpSignedOut(string name, bool revoked) => T($"Выход из {name}", $"Signed out of {name}") + (revoked ? T(", токен отозван.", ", token revoked.") : T(".", "."));

    // ---- CI build --------------------------------------------------------------------------

    public string BuildNoCommit => T("нет коммита для сборки", "no commit to build");
    /// <summary>
    /// noRunYet chooses between waiting for the build to start and the build running; the minute
    /// count is shown either way.
    /// </summary>
    public string BuildRunning(string name, bool noRunYet, int minute)
        => noRunYet ? T($"Жду запуска сборки {name}… {minute} мин", $"Waiting for the build {name} to start… {minute} min")
            : T($"Сборка {name} идёт… {minute} мин", $"Build {name} is running… {minute} min");
    /// <summary>
    /// The title names the source that refused, and the pause is given in seconds.
    /// </summary>
    public string BuildRefusedPause(string title, string refusal, int seconds) => T($"{title} отказал: {refusal}; пауза {seconds} с", $"{title} refused: {refusal}; pausing {seconds} s");
    public string BuildLogUnread(string message) => T($"Журнал шага не прочитан: {message}", $"The step log could not be read: {message}");
    public string BuildFailedStep(string step) => T($"  ✗ шаг {step}", $"  ✗ step {step}");
    /// <summary>
    /// NoCommit prints its Reason, or BuildNoCommit when there is none. Paused and every end not
    /// listed append the Reason only when present. Red shows the number of failed steps and
    /// TimedOut the waited time through Time.
    /// </summary>
    public string BuildResult(BuildWait wait) => wait.End switch
    {
        BuildEnd.Green => T($"Сборка {wait.Run}: зелёная ✓", $"Build {wait.Run}: green ✓"),
        BuildEnd.Red => T($"Сборка {wait.Run}: красная ✗ (шагов с ошибкой: {wait.Failed.Count})", $"Build {wait.Run}: red ✗ ({wait.Failed.Count} failed steps)"),
        BuildEnd.TimedOut => T($"Сборка {wait.Run}: не закончилась за {Time(wait.Waited)}", $"Build {wait.Run}: not finished after {Time(wait.Waited)}"),
        BuildEnd.NoCommit => T("Сборки нет: ", "No build: ") + (wait.Reason ?? BuildNoCommit),
        BuildEnd.NotConnected => T("Сборку не проверить: нет MCP-сервера хостинга.", "The build cannot be checked: no MCP server for the hosting."),
        BuildEnd.Paused => T($"Сборка {wait.Run}: ожидание прервано", $"Build {wait.Run}: waiting paused") + (wait.Reason is { } p ? ": " + p : ""),
        _ => T($"Сборка {wait.Run}: не удалось узнать", $"Build {wait.Run}: could not be read") + (wait.Reason is { } r ? ": " + r : ""),
    };

    // ---- Team ------------------------------------------------------------------------------

    public string TeamTaskMissing => T("Какую задачу дать команде? /team [поток] задача или /team @файл", "What task for the team? /team [flow] task or /team @file");
    /// <summary>
    /// The file name is printed as given.
    /// </summary>
    public string TeamTaskFileMissing(string file) => T($"Нет файла задачи {file}.", $"No task file {file}.");
    /// <summary>
    /// States that the team does not start without a check command.
    /// </summary>
    public string TeamNoCheck(string flow) => T($"Поток {flow}: команда проверки не найдена; без неё команда не запускается.", $"Flow {flow}: no check command found; the team does not run without one.");
    /// <summary>
    /// The flow's file is shown in brackets only when the flow has one.
    /// </summary>
    public string TeamFlowTitle(TeamFlow flow) => T($"Поток {flow.Name}", $"Flow {flow.Name}") + (flow.File is { } f ? $" ({f})" : "");
    /// <summary>
    /// Builds the first round as the flow's steps, then the check with its command, then the review
    /// role when there is one. For example, Steps [Development, Tests], Check "dotnet test" and a
    /// review role give "  first round: development → tests → check (dotnet test) → review" in
    /// English.
    /// </summary>
    public string TeamFlowFirstRound(TeamFlow flow)
        => T("  первый раунд: ", "  first round: ") + string.Join(" → ", flow.Steps.Select(RoleName)
            .Append(T($"проверка ({flow.Check})", $"check ({flow.Check})")).Concat(flow.Review is { } r ? [RoleName(r)] : []));
    /// <summary>
    /// Later rounds start from the fix role instead of the step list, and the check is shown
    /// without its command.
    /// </summary>
    public string TeamFlowNextRounds(TeamFlow flow)
        => T("  следующие раунды: ", "  next rounds: ") + string.Join(" → ", new[] { RoleName(flow.Fix), T("проверка", "check") }.Concat(flow.Review is { } r ? [RoleName(r)] : []));
    public string TeamFlowLimits(TeamFlow flow)
        => T($"  раундов не больше {flow.MaxRounds}, ожидание сборки до {flow.BuildWaitMinutes} мин", $"  at most {flow.MaxRounds} rounds, build wait up to {flow.BuildWaitMinutes} min");
    public string TeamRolesTitle => T("Роли:", "Roles:");
    /// <summary>
    /// missing adds a note that the role has no agent file and runs on the session's model; a model
    /// name, when given, follows in square brackets.
    /// </summary>
    public string TeamRoleLine(string role, string agent, bool missing, string? model)
        => $"  {RoleName(role)}: @{agent}" + (missing ? T(" (агента нет, работает модель сессии)", " (no agent; the session's model works)") : "") + (model is null ? "" : $" [{model}]");
    /// <summary>
    /// A null model is shown as the session's model.
    /// </summary>
    public string TeamOrchestratorLine(string? model) => $"  {RoleName(TeamRoles.Orchestrator)}: " + (model ?? T("модель сессии", "the session's model"));
    public string TeamFlowNameInvalid(string name) => T($"Имя потока «{name}» не годится.", $"The flow name \"{name}\" is not usable.");
    public string TeamFlowMissing(string name, string folder) => T($"Нет потока {name} в {folder}.", $"No flow {name} in {folder}.");
    public string TeamFlowOrchestratorStep(string name) => T($"Поток {name}: оркестратор не может быть шагом.", $"Flow {name}: the orchestrator cannot be a step.");
    public string TeamFlowNoSteps(string name) => T($"Поток {name}: нет шагов.", $"Flow {name}: no steps.");
    public string TeamFlowFixRole(string name, string fix) => T($"Поток {name}: роль исправлений «{fix}» не годится.", $"Flow {name}: the fix role \"{fix}\" is not usable.");
    public string TeamFlowRounds(string name, string raw) => T($"Поток {name}: число раундов «{raw}» не годится.", $"Flow {name}: the round count \"{raw}\" is not usable.");
    public string TeamFlowBuildWait(string name, string raw) => T($"Поток {name}: ожидание сборки «{raw}» не годится.", $"Flow {name}: the build wait \"{raw}\" is not usable.");
    /// <summary>
    /// The role part appears only when role is not null and goes through RoleName.
    /// </summary>
    public string TeamStageLine(int round, int of, string? role, string step)
        => T($"── раунд {round}/{of}", $"── round {round}/{of}") + (role is null ? "" : " · " + RoleName(role)) + " · " + step;
    public string TeamStepWork(string role) => T($"работа ({RoleName(role)})", $"work ({RoleName(role)})");
    public string TeamStepFix => T("исправление", "fix");
    public string TeamStepCheck(string check) => T($"проверка: {check}", $"check: {check}");
    public string TeamStepReview => T("ревью", "review");
    public string TeamStepCommit => T("коммит", "commit");
    public string TeamStepBuild => T("сборка CI", "CI build");
    /// <summary>
    /// Uses OutcomeName, so the reason matches the wording in the report.
    /// </summary>
    public string TeamRoleStopped(string role, TurnOutcome outcome) => T($"Роль {RoleName(role)} остановилась: ", $"The role {RoleName(role)} stopped: ") + OutcomeName(outcome);
    public string TeamCheckDeclined(string check) => T($"Проверка «{check}» отклонена; команда остановлена.", $"The check \"{check}\" was declined; the team stopped.");
    /// <summary>
    /// A badly formed review answer is flagged after the count.
    /// </summary>
    public string TeamReviewChanges(int count, bool wellFormed)
        => T($"Ревью просит изменений: {count}", $"The review asks for {count} changes") + (wellFormed ? "" : T(" (ответ не по форме)", " (the answer was not well formed)"));
    /// <summary>
    /// reviewed decides whether the approval is mentioned after the green check.
    /// </summary>
    public string TeamConverged(int round, bool reviewed) => T($"Раунд {round}: проверка зелёная", $"Round {round}: the check is green") + (reviewed ? T(", ревью одобрило.", ", the review approved.") : ".");
    public string TeamNotConverged(int rounds) => T($"За {rounds} раундов работа не сошлась.", $"The work did not converge in {rounds} rounds.");
    public string TeamBuildStillRed(BuildWait build) => T($"Сборка {build.Run} всё ещё красная.", $"The build {build.Run} is still red.");
    public string TeamNothingToCommit => T("Коммитить нечего.", "Nothing to commit.");
    public string TeamNoCommit => T("Коммит не сделан.", "No commit was made.");
    public string TeamCommitLine(string hash) => T($"Коммит {hash}", $"Commit {hash}");
    public string TeamNoUpstream => T("У ветки нет upstream; пуш пропущен.", "The branch has no upstream; no push.");
    public string TeamPushQuestion(string upstream) => T($"Запушить в {upstream}?", $"Push to {upstream}?") + YesNo;
    public string TeamNotPushed => T("Не запушено.", "Not pushed.");
    public string TeamPushed(string upstream) => T($"Запушено в {upstream}.", $"Pushed to {upstream}.");
    /// <summary>
    /// The exit code is worded through ExitCode, in brackets.
    /// </summary>
    public string TeamPushFailed(int exitCode) => T($"Пуш не удался ({ExitCode(exitCode)}).", $"The push failed ({ExitCode(exitCode)}).");
    /// <summary>
    /// The exit code is added only when there is one.
    /// </summary>
    public string TeamLeftCheck(int? exitCode) => T("  проверка красная", "  the check is red") + (exitCode is { } c ? $" ({ExitCode(c)})" : "");
    public string TeamLeftReview(int changes, bool wellFormed) => T($"  ревью: изменений {changes}", $"  review: {changes} changes") + (wellFormed ? "" : T(" (не по форме)", " (not well formed)"));
    public string TeamLeftBuild(BuildWait build) => T($"  сборка {build.Run} красная", $"  build {build.Run} is red");
    public string ReportRounds => T("Раунды:", "Rounds:");
    public string ReportNoRounds => T("  ни одного", "  none");
    /// <summary>
    /// Each part is added only when the round has it. The check shows "declined" before it looks at
    /// green. The review shows APPROVE or the number of changes, and the build reuses BuildResult.
    /// For example, round 2 with development, a green check named "test" and no review or build
    /// gives "  2: development; test: ✓".
    /// </summary>
    public string ReportRound(TeamRound round, string check)
        => T($"  {round.Number}: ", $"  {round.Number}: ") + string.Join(", ", round.Roles.Select(RoleName))
            + (round.Check is { } c ? T($"; {check}: ", $"; {check}: ") + (c.Declined ? T("отклонена", "declined") : c.Green ? "✓" : "✗") : "")
            + (round.Review is { } r ? T("; ревью: ", "; review: ") + (r.Approved ? "APPROVE" : $"CHANGES {r.Changes.Count}") : "")
            + (round.Build is { } b ? "; " + BuildResult(b) : "");
    /// <summary>
    /// The commit hash and the push mark are each added only when present, and a full stop always
    /// ends the text.
    /// </summary>
    public string ReportRoundsConverged(int rounds, string? commit, bool pushed)
        => T($"Сошлось за {rounds} раундов", $"Converged in {rounds} rounds") + (commit is null ? "" : T($", коммит {commit}", $", commit {commit}")) + (pushed ? T(", запушено", ", pushed") : "") + ".";
    public string ReportRoundsStopped => T("Команда остановлена.", "The team stopped.");

    // ---- Commit ----------------------------------------------------------------------------

    public string CommitNotGit => T("Папка не под git.", "The folder is not under git.");
    /// <summary>
    /// The same wording as TeamNothingToCommit, kept as a separate text for the commit flow.
    /// </summary>
    public string CommitNothing => T("Коммитить нечего.", "Nothing to commit.");
    /// <summary>
    /// Lists the developer's own files left out of the commit.
    /// </summary>
    public string CommitDeveloperOnly(IReadOnlyList<string> files) => T("Не войдут в коммит (файлы разработчика): ", "Left out of the commit (the developer's own files): ") + List(files);
    public string CommitTrivial => T("Мелкая правка: документация не нужна.", "A trivial change: no documentation needed.");
    public string CommitStage(string step) => "── " + step;
    public string CommitStepDocs => T("документация", "documentation");
    /// <summary>
    /// The issue key is printed as given.
    /// </summary>
    public string CommitStepJira(string key) => T($"комментарий в {key}", $"comment on {key}");
    public string CommitDocsShown => T("Обнови документацию для этих изменений.", "Update the documentation for these changes.");
    public string CommitDocsStopped(TurnOutcome outcome) => T("Документация не готова: ", "The documentation is not done: ") + OutcomeName(outcome);
    /// <summary>
    /// Names the documentation folder and the files written outside it.
    /// </summary>
    public string CommitDocsOutside(string folder, IReadOnlyList<string> files) => T($"Роль документации писала вне {folder}: {List(files)}", $"The documentation role wrote outside {folder}: {List(files)}");
    public string CommitDocsDone(IReadOnlyList<string> files) => T("Документация: ", "Documentation: ") + List(files);
    public string CommitDocsNone => T("Документация не менялась.", "The documentation did not change.");
    /// <summary>
    /// The source says where the key was found: from the words or from the branch, through the two
    /// texts below.
    /// </summary>
    public string CommitJira(string key, string source) => T($"Задача Jira: {key} ({source})", $"Jira issue: {key} ({source})");
    public string CommitJiraFromWords => T("из текста", "from the words");
    public string CommitJiraFromBranch(string branch) => T($"из ветки {branch}", $"from the branch {branch}");
    public string CommitJiraNone => T("Задача Jira не найдена.", "No Jira issue found.");
    /// <summary>
    /// Ends with a space and no YesNo, because free text is typed after it; an empty answer means
    /// no comment.
    /// </summary>
    public string CommitJiraQuestion => T("Ключ задачи Jira (пусто — без комментария): ", "Jira issue key (empty for no comment): ");
    public string CommitJiraNotAKey(string typed) => T($"«{typed}» — не ключ задачи Jira.", $"\"{typed}\" is not a Jira issue key.");
    public string CommitJiraNotConnected(string key) => T($"Комментарий в {key} не оставлен: Atlassian не подключён.", $"No comment on {key}: Atlassian is not connected.");
    public string CommitJiraNotOpen(string key) => T($"Комментарий в {key} не оставлен: сервер Atlassian не отвечает.", $"No comment on {key}: the Atlassian server is not answering.");
    public string CommitJiraPosted(string key) => T($"Комментарий в {key} оставлен.", $"Commented on {key}.");
    public string CommitJiraNotPosted(string key) => T($"Комментарий в {key} не оставлен.", $"No comment on {key}.");
    /// <summary>
    /// trivial wins over the documentation list. A null subject prints as empty. With neither
    /// trivial nor docs, only a full stop follows the file count. For example, hash "abc1234",
    /// subject "Fix", 2 files and docs ["docs/a.md"] give "Commit abc1234: Fix (2 files).
    /// Documentation: docs/a.md".
    /// </summary>
    public string CommitJiraComment(string hash, string? subject, int files, IReadOnlyList<string> docs, bool trivial)
        => T($"Коммит {hash}: {subject ?? ""} (файлов {files})", $"Commit {hash}: {subject ?? ""} ({files} files)")
            + (trivial ? T(". Мелкая правка.", ". A trivial change.") : docs.Count > 0 ? T(". Документация: ", ". Documentation: ") + List(docs) : ".");
    /// <summary>
    /// written chooses between a newly written role file and one that already existed.
    /// </summary>
    public string CommitSetupAgent(bool written, string path) => written ? T($"Роль документации записана: {path}", $"The documentation role was written: {path}") : T($"Роль документации уже есть: {path}", $"The documentation role is already there: {path}");
    /// <summary>
    /// appended chooses between the section being added now and it already being in quatavia.md.
    /// </summary>
    public string CommitSetupRules(bool appended) => appended ? T("Раздел «Коммиты» добавлен в quatavia.md.", "The Commits section was added to quatavia.md.") : T("Раздел «Коммиты» уже есть в quatavia.md.", "quatavia.md already has the Commits section.");
    /// <summary>
    /// A Markdown section starting with a second-level heading and ending with a newline, in the
    /// person's language.
    /// </summary>
    public string CommitRulesSection => T(
        "## Коммиты\n\n- Перед коммитом роль документации обновляет docs/: строку в CHANGELOG.md и страницы затронутых модулей.\n- Ключ задачи Jira берётся из ветки; после коммита в задачу идёт комментарий.\n",
        "## Commits\n\n- Before a commit the documentation role updates docs/: a CHANGELOG.md line and the pages of the touched modules.\n- The Jira issue key comes from the branch; after the commit the issue gets a comment.\n");
}
