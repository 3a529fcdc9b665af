/*
 * Chooses coloured or plain output once and wraps text in SGR escape codes. Each wrapper resets
 * only what it set: 39 restores the default foreground, 22 normal intensity. Plain returns text
 * unchanged, and both styles are shared instances.
 */
namespace RalroRa.QuataVia;

/// <summary>
/// Цвета вывода: включены, только если вывод идёт в терминал, <c>NO_COLOR</c> не задана и терминал не
/// <c>dumb</c>.
/// </summary>
internal sealed class TerminalStyle
{
    public const string NoColorVariable = "NO_COLOR";

    private TerminalStyle(bool colors) { Colors = colors; }

    public bool Colors { get; }

    /// <summary>Цветной стиль или простой — по перенаправлению вывода, <c>NO_COLOR</c> и <c>TERM</c>.</summary>
    public static TerminalStyle Decide(bool outputRedirected, string? noColor, string? term) =>
        outputRedirected || !string.IsNullOrEmpty(noColor) || IsDumb(term) ? Plain : Colored;

    /// <summary>
    /// Case-sensitive exact match: only "dumb" counts, not "Dumb".
    /// </summary>
    public static bool IsDumb(string? term) => string.Equals(term, "dumb", StringComparison.Ordinal);

    /// <summary>Акцентный цвет из 256-цветной палитры.</summary>
    internal const string AccentCode = "38;5;216";

    public string Accent(string text) => Paint(AccentCode, text);

    /// <summary>Красный — отказ.</summary>
    internal const string RefusalCode = "31";
    /// <summary>Зелёный — сделано.</summary>
    internal const string DoneCode = "32";
    /// <summary>Серый — в очереди.</summary>
    internal const string QueuedCode = "90";

    /// <summary>
    /// For example Paint("32", "ok") gives ESC[32m, ok, ESC[39m; with colours off it returns "ok".
    /// </summary>
    public string Paint(string code, string text)
        => Colors ? $"{Esc}{code}m{text}{Esc}39m" : text;

    public string Refusal(string text)
        => Colors ? $"{Esc}{RefusalCode}m{text}{Esc}39m" : text;

    /// <summary>
    /// SGR 22 ends both dim and bold, so closing a Dim inside Bold also ends the bold.
    /// </summary>
    public string Dim(string text)
        => Colors ? $"{Esc}2m{text}{Esc}22m" : text;

    public string Bold(string text)
        => Colors ? $"{Esc}1m{text}{Esc}22m" : text;

    private const string Esc = "\u001B[";

    /// <summary>
    /// The constructor is private, so these two instances are the only styles that exist.
    /// </summary>
    public static readonly TerminalStyle Plain = new(false);
    public static readonly TerminalStyle Colored = new(true);
}
