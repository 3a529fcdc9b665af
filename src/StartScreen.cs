/*
 * Prints the start screen: Show clears it, then writes the header, the budget line and the tail in
 * that order. Head, Budget and Tail are public and can also be called alone.
 */
namespace RalroRa.QuataVia;

/// <summary>
/// Начальный экран сессии: шапка, бюджет и строка готовности.
/// </summary>
internal sealed class StartScreen
{
	private readonly ITerminal Terminal;
	private readonly Ui Ui;

	public StartScreen(ITerminal terminal, Ui ui)
	{
		Terminal = terminal;
		Ui = ui;
	}

	/// <summary>
	/// Строка об обновлении; выводится под шапкой, если задана.
	/// </summary>
	public string? UpdateLine { get; set; }

	/// <summary>
	/// Переключатель автоматического режима; объявляет себя под шапкой.
	/// </summary>
	public AutoModeSwitch? Auto { get; set; }

	/// <summary>
	/// Выводит строки шапки.
	/// </summary>
	public void Head(ProjectContext project)
	{
		// A null width selects the plain header without the logo.
		foreach (var line in QuataViaHeader.Lines(Ui, project, Terminal.Width, Terminal.Style))
		{
			Terminal.WriteLine(line);
		}
	}

	/// <summary>
	/// Выводит строку остатка бюджета.
	/// </summary>
	public void Budget(BudgetReading budget)
		=> Terminal.WriteLine(QuataViaHeader.BudgetLine(Ui, budget, Terminal.Style));

	/// <summary>
	/// Хвост экрана: строка об обновлении, автоматический режим и строка готовности.
	/// </summary>
	public void Tail()
	{
		if (UpdateLine is { } update)
		{
			Terminal.WriteLine(update);
		}

		// The auto-mode announcement falls between the update line and the ready line.
		Auto?.Announce();
		Terminal.WriteLine(Ui.Ready);
	}

	/// <summary>
	/// Очищает экран и выводит его целиком.
	/// </summary>
	public void Show(ProjectContext project, BudgetReading budget)
	{
		// Write rather than WriteLine, so without colors nothing, not even a blank line, is
		// output.
		Terminal.Write(QuataViaHeader.ClearScreen(Terminal.Style));
		Head(project);
		Budget(budget);
		Tail();
	}
}
