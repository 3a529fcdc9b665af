/*
 * Handles the auto command word. Off saves and clears auto. On, or an empty argument, saves and
 * sets it, lists its rules and warns about the folder. Any other word prints usage. The saved flag
 * in the credential store and the live flag in EditMode are set together, and Announce repeats the
 * folder warning at session start.
 */
namespace RalroRa.QuataVia;

/// <summary>
/// Switches <b>auto</b> on and off. The choice is saved, so it stays
/// between sessions, and is made with one word.
/// </summary>
sealed class AutoModeSwitch(
    EditMode mode,
    CredentialStore store,
    string projectRoot,
    ITerminal terminal,
    Ui ui,
    System.Func<string, FolderCheck>? checkFolder = null)
{
    public const string On = "on";
    public const string Off = "off";

    public void Run(string argument)
    {
        // Lowercased so `OFF` and `Off` match; the Cyrillic words are accepted alongside on and
        // off.
        var arg = argument.Trim().ToLowerInvariant();
        if (arg is "выкл" or Off)
        {
            store.SaveAutoMode(false);
            mode.SetAuto(false);
            terminal.WriteLine(ui.AutoTurnedOff);
            return;
        }

        // An empty argument is not a usage error: it falls through and turns auto on rather than
        // toggling it.
        if (arg.Length > 0 &&
            arg is not ("вкл" or On))
        {
            terminal.WriteLine(ui.AutoUsage);
            return;
        }

        // When auto is on both in this session and in the store, nothing is saved again and no
        // warning is printed. If only one of the two says on, the steps below bring them back in
        // line.
        if (mode.IsAuto && store.LoadAutoMode())
        {
            Show();
            return;
        }

        store.SaveAutoMode(true);
        mode.SetAuto(true);
        terminal.WriteLine(ui.AutoTurnedOn);
        Show();
        WarnAboutFolder();
    }

    // Printed at the start of a session when auto is on.
    public void Announce()
    {
        if (!mode.IsAuto) return;
        terminal.WriteLine(ui.AutoIsOnAtStart);
        WarnAboutFolder();
    }

    void Show()
    {
        terminal.WriteLine(ui.AutoState(mode.IsAuto, store.LoadAutoMode()));
        foreach (var line in ui.AutoRules) terminal.WriteLine(line);
    }

    void WarnAboutFolder()
    {
        // A checkFolder given to the constructor replaces the git check; otherwise git is run in
        // the project root.
        var check = (checkFolder ?? GitFolder.Check)(projectRoot);
        // Only a clean repository stays quiet: HasChanges, NothingSaved and Unknown each print the
        // warning.
        if (check != FolderCheck.NothingToSave) terminal.WriteLine(terminal.Style.Refusal(ui.AutoFolderWarning(check)));
    }

    readonly EditMode mode = mode;
    readonly CredentialStore store = store;
    readonly string projectRoot = projectRoot;
    readonly ITerminal terminal = terminal;
    readonly Ui ui = ui;
    readonly System.Func<string, FolderCheck>? checkFolder = checkFolder;
}
