/*
 * Abstracts console output and input behind ITerminal, with ConsoleTerminal as the implementation
 * on System.Console. ReadQuestion draws an input box from InputBox with ANSI escape sequences and
 * redraws it after every key. A shared cursorRow lets each redraw or erase move back to the box's
 * top first. When input or output is redirected, TERM is dumb or the window is too narrow, it
 * falls back to a plain prompt and line read. Ctrl+C is read as a key while the box is active, and
 * the previous setting is restored on exit.
 */
using System.Text;

namespace RalroRa.QuataVia;

/// <summary>
/// Поток вывода и строка ввода. Рамку ввода с перерисовкой даёт только интерактивная консоль.
/// </summary>
internal interface ITerminal
{
    void Write(string text);
    void WriteLine(string text = "");
    string? ReadLine();
    TerminalStyle Style { get; }

    /// <summary>Ширина окна; <c>null</c> — вывод перенаправлен.</summary>
    int? Width { get; }

    /// <summary>Вопрос с рамкой ввода; <c>null</c> — ввод закрыт.</summary>
    string? ReadQuestion(Ui ui, EditMode mode, BudgetReading budget,
        Func<IReadOnlyList<string>>? expand = null, IReadOnlyList<SlashHint>? hints = null);

    /// <summary>Можно ли перерисовывать уже выведенное.</summary>
    bool CanRedraw => false;

    /// <summary>Нажатая клавиша без ожидания; <c>null</c> — нажатия нет.</summary>
    ConsoleKeyInfo? TryReadKey() => null;
}

internal sealed class ConsoleTerminal : ITerminal
{
    /// <summary>
    /// Decided once when the terminal is created, from redirection, NO_COLOR and TERM.
    /// </summary>
    public TerminalStyle Style { get; } = TerminalStyle.Decide(
        Console.IsOutputRedirected, Environment.GetEnvironmentVariable(TerminalStyle.NoColorVariable),
        Environment.GetEnvironmentVariable("TERM"));

    /// <summary>
    /// Windows narrower than this many columns get the plain prompt instead of the box.
    /// </summary>
    private const int MinBoxWidth = 20;
    /// <summary>
    /// Control sequence prefix: "nA" moves the cursor up n rows, "nG" moves it to 1-based column n,
    /// and "J" clears from the cursor to the end of the screen.
    /// </summary>
    private const string Csi = "\u001B[";

    /// <summary>Рамка ввода — только когда ввод и вывод идут в настоящий терминал.</summary>
    private readonly bool _interactive = !Console.IsInputRedirected && !Console.IsOutputRedirected &&
        !TerminalStyle.IsDumb(Environment.GetEnvironmentVariable("TERM"));

    public int? Width
    {
        get
        {
            if (Console.IsOutputRedirected)
                return null;
            // A width of zero or an IOException from the console both count as no width.
            try { return Console.WindowWidth > 0 ? Console.WindowWidth : null; }
            catch (IOException) { return null; }
        }
    }

    public void Write(string text)
    {
        Console.Out.Write(text);
        // Flushing makes prompts and escape sequences without a trailing newline show at once.
        Console.Out.Flush();
    }

    public void WriteLine(string text = "") => Console.Out.WriteLine(text);

    public string? ReadLine() => Console.In.ReadLine();

    public bool CanRedraw => _interactive;

    public ConsoleKeyInfo? TryReadKey()
    {
        // Without an interactive console no key is read; InvalidOperationException from the
        // console also yields no key.
        if (!_interactive) return null;
        try { return Console.KeyAvailable ? Console.ReadKey(true) : null; }
        catch (InvalidOperationException) { return null; }
    }

    public string? ReadQuestion(Ui ui, EditMode mode, BudgetReading budget,
        Func<IReadOnlyList<string>>? expand = null, IReadOnlyList<SlashHint>? hints = null)
    {
        // Без терминала или в слишком узком окне — обычная строка без рамки.
        if (!_interactive || Width is null or < MinBoxWidth)
        {
            Write(ui.Prompt);
            return ReadLine();
        }

        var box = new InputBox(hints);
        // Shared by Draw and Erase so each knows how far to climb back to the box's top.
        var cursorRow = 0; // строка курсора от верха рамки

        void Draw()
        {
            // Width is read again on every draw, so a resized window is picked up at the next key.
            var frame = box.Render(Width ?? MinBoxWidth, ui, mode, Style, budget);
            var text = new StringBuilder();
            AppendBackToTop(text, cursorRow);
            text.Append(string.Join("\r\n", frame.Rows));
            // Writing the rows leaves the cursor on the last row; with 5 rows and the cursor on
            // row 2 it moves up 5 - 1 - 2 = 2.
            var up = frame.Rows.Count - 1 - frame.CursorRow;
            if (up > 0)
                text.Append(Csi).Append(up).Append('A');
            // G counts columns from 1 while CursorColumn counts from 0, hence the + 1.
            text.Append(Csi).Append(frame.CursorColumn + 1).Append('G');
            cursorRow = frame.CursorRow;
            Write(text.ToString());
        }

        void Erase()
        {
            var text = new StringBuilder();
            AppendBackToTop(text, cursorRow);
            cursorRow = 0;
            Write(text.ToString());
        }

        var old = Console.TreatControlCAsInput;
        // Ctrl+C reaches box.Handle as an ordinary key instead of interrupting the process.
        Console.TreatControlCAsInput = true;
        try
        {
            Draw();
            while (true)
            {
                var key = Console.ReadKey(true);
                // The second argument tells Handle whether more keys are already waiting.
                switch (box.Handle(key, Console.KeyAvailable))
                {
                    case InputKeyResult.Submit:
                        // The box is cleared first so the echoed lines take its place on screen.
                        Erase();
                        foreach (var echo in InputBox.Echo(box.Text, ui, Style)) WriteLine(echo);
                        return box.Text;
                    case InputKeyResult.End:
                        Erase();
                        return null;
                    case InputKeyResult.ToggleMode:
                        // Only the mode changes here; the Draw after the switch shows it.
                        mode.Toggle();
                        break;
                    case InputKeyResult.Expand:
                        if (expand != null)
                        {
                            // Erasing first leaves the expanded lines above, and the next Draw
                            // puts a fresh box below them.
                            Erase();
                            foreach (var line in expand()) WriteLine(line);
                        }
                        break;
                }
                Draw();
            }
        }
        finally
        {
            // Restored in finally, so returning, ending or an exception all give back the caller's
            // Ctrl+C handling.
            Console.TreatControlCAsInput = old;
        }
    }

    /// <summary>Курсор — к верху рамки, всё ниже стирается.</summary>
    private static void AppendBackToTop(StringBuilder text, int cursorRow)
    {
        // From the cursor row, climb to the top row; "\r" then goes to column 1 and CSI J clears
        // everything below.
        if (cursorRow > 0)
            text.Append(Csi).Append(cursorRow).Append('A');
        text.Append('\r').Append(Csi).Append('J');
    }
}
