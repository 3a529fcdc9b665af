/*
 * The framed input box of the interactive prompt: the text typed so far, the slash hints that match
 * it, and the status bar under the frame. ConsoleTerminal draws the rows and feeds it the keys.
 */
using System.Text;

namespace RalroRa.QuataVia;

/// <summary>What one key did to the box.</summary>
internal enum InputKeyResult { None, Submit, End, ToggleMode, Expand }

/// <summary>The rows to draw, and where the cursor stands in them.</summary>
internal sealed record InputFrame(IReadOnlyList<string> Rows, int CursorRow, int CursorColumn);

internal sealed class InputBox
{
    private readonly IReadOnlyList<SlashHint> _hints;
    private readonly StringBuilder _text = new();
    private int _cursor;

    public InputBox(IReadOnlyList<SlashHint>? hints) => _hints = hints ?? [];

    public string Text => _text.ToString();

    public InputFrame Render(int width, Ui ui, EditMode mode, TerminalStyle style, BudgetReading budget)
    {
        // Room for the text after the frame, its padding and the two-column prompt.
        var inner = Math.Max(1, width - 6);
        var rows = new List<string> { "╭" + new string('─', width - 2) + "╮" };
        var lines = Text.Split('\n');
        int cursorRow = 0, cursorColumn = 0, offset = 0;
        for (var i = 0; i < lines.Length; i++)
        {
            var line = lines[i];
            // Long lines show their tail, so the cursor stays in sight.
            var start = Math.Max(0, line.Length - inner);
            if (_cursor >= offset && _cursor <= offset + line.Length)
            {
                cursorRow = rows.Count;
                cursorColumn = 2 + (i == 0 ? ui.Prompt.Length : 2) + Math.Min(inner, _cursor - offset - start);
            }
            var shown = (i == 0 ? ui.Prompt : "  ") + line[start..];
            rows.Add("│ " + shown.PadRight(inner + 2)[..Math.Max(0, width - 4)] + " │");
            offset += line.Length + 1;
        }
        rows.Add("╰" + new string('─', width - 2) + "╯");
        if (Text.StartsWith('/') && !Text.Contains('\n'))
            foreach (var hint in SlashHints.Filter(_hints, Text.Split(' ')[0]).Take(SlashHints.VisibleRows))
                rows.Add(style.Dim(Ui.OneLine($"  {hint.Name}  {hint.Description}", width - 1)));
        rows.Add(StatusBar.Line(ui, mode, style, width, budget));
        return new InputFrame(rows, cursorRow, cursorColumn);
    }

    public InputKeyResult Handle(ConsoleKeyInfo key, bool more)
    {
        var ctrl = (key.Modifiers & ConsoleModifiers.Control) != 0;
        switch (key.Key)
        {
            // Enter while more keys wait is a pasted line break, not a submit.
            case ConsoleKey.Enter when more || (key.Modifiers & ConsoleModifiers.Alt) != 0:
                Insert('\n');
                return InputKeyResult.None;
            case ConsoleKey.Enter:
                return InputKeyResult.Submit;
            case ConsoleKey.Tab when (key.Modifiers & ConsoleModifiers.Shift) != 0:
                return InputKeyResult.ToggleMode;
            case ConsoleKey.Tab:
                if (Text.StartsWith('/') && SlashHints.Filter(_hints, Text).FirstOrDefault() is { } hint)
                {
                    _text.Clear().Append(hint.Name).Append(hint.TakesArgument ? " " : "");
                    _cursor = _text.Length;
                }
                return InputKeyResult.None;
            case ConsoleKey.C when ctrl:
            case ConsoleKey.D when ctrl && _text.Length == 0:
                return InputKeyResult.End;
            case ConsoleKey.O when ctrl:
                return InputKeyResult.Expand;
            case ConsoleKey.Backspace when _cursor > 0:
                _text.Remove(--_cursor, 1);
                return InputKeyResult.None;
            case ConsoleKey.Delete when _cursor < _text.Length:
                _text.Remove(_cursor, 1);
                return InputKeyResult.None;
            case ConsoleKey.LeftArrow when _cursor > 0:
                _cursor--;
                return InputKeyResult.None;
            case ConsoleKey.RightArrow when _cursor < _text.Length:
                _cursor++;
                return InputKeyResult.None;
            case ConsoleKey.Home:
                _cursor = 0;
                return InputKeyResult.None;
            case ConsoleKey.End:
                _cursor = _text.Length;
                return InputKeyResult.None;
        }
        if (!char.IsControl(key.KeyChar)) Insert(key.KeyChar);
        return InputKeyResult.None;
    }

    private void Insert(char c) => _text.Insert(_cursor++, c);

    /// <summary>The submitted text as it stays on screen above the next output.</summary>
    public static IEnumerable<string> Echo(string text, Ui ui, TerminalStyle style)
        => text.Split('\n').Select((line, i) => style.Dim((i == 0 ? ui.Prompt : "  ") + line));
}
