/*
 * Builds the start screen's header lines, the budget line and the clear-screen sequence. When the
 * terminal width is known and leaves room, the two logo rows sit beside the title and the
 * shortened project path. Otherwise three plain lines are returned. The project summary line is
 * the same in both layouts.
 */
namespace RalroRa.QuataVia;

/// <summary>
/// Строки шапки: логотип, заголовок, путь проекта и сводка.
/// </summary>
internal static class QuataViaHeader
{
	private const string Indent = " ";

	private const string Between = "  ";

	private const string BeforeText = "   ";

	/// <summary>
	/// Строка остатка бюджета; исчерпанный бюджет выделяется.
	/// </summary>
	public static string BudgetLine(Ui ui, BudgetReading budget, TerminalStyle style)
		=> budget.IsExhausted ? style.Refusal(ui.BudgetLeft(budget)) : ui.BudgetLeft(budget);

	// Ширина логотипа вместе с отступами.
	internal static int MarkWidth => Indent.Length + MarkAo[0].Length + Between.Length + MarkCode[0].Length + BeforeText.Length;

	public static string Title => "QuataVia v" + ProgramInfo.Version;

	/// <summary>
	/// Три строки шапки; в узком окне — без логотипа.
	/// </summary>
	public static IReadOnlyList<string> Lines(Ui ui, ProjectContext project, int? width, TerminalStyle style)
	{
		var counts = ui.ProjectSummary(project.Rules is not null, project.Agents.Count);

		// One column is kept free: the logo layout needs w - 1 of at least 28 plus the title's
		// length, where 28 is MarkWidth (1 + 7 + 2 + 15 + 3).
		if (width is not { } w || w - 1 < MarkWidth + Title.Length)
		{
			return [style.Bold(Title), style.Dim(Fit(project.Root, width is { } cell ? cell - 1 : null)), counts];
		}

		return
		[
			Indent + style.Accent(MarkAo[0]) + Between + MarkCode[0] + BeforeText + style.Bold(Title),
			Indent + style.Accent(MarkAo[1]) + Between + MarkCode[1] + BeforeText + style.Dim(Fit(project.Root, w - 1 - MarkWidth)),
			counts,
		];
	}

	/// <summary>
	/// Очистка экрана и буфера прокрутки; без цветов — пустая строка.
	/// </summary>
	public static string ClearScreen(TerminalStyle style) => style.Colors ? "\x1b[H\x1b[2J\x1b[3J" : string.Empty;

	/// <summary>
	/// Путь под ширину: длинный путь обрезается слева, конец остаётся виден.
	/// </summary>
	private static string Fit(string path, int? room)
		=> room is not { } r || path.Length <= r ? path : "…" + path[^System.Math.Max(1, r - 1)..];

	/// <summary>
	/// Both rows of each mark must be equally long, since MarkWidth measures row 0 only.
	/// </summary>
	internal static readonly string[] MarkAo = ["▄▀█ █▀█", "█▀█ █▄█"];

	internal static readonly string[] MarkCode = ["█▀▀ █▀█ █▀▄ █▀▀", "█▄▄ █▄█ █▄▀ ██▄"];
}
