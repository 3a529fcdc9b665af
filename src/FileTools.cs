/*
 * Offers the model three file tools and carries out their calls. Execute checks that the arguments
 * are a JSON object, picks the tool by name, reads its string arguments and turns I/O and access
 * failures into error results. Every path is resolved and made relative through the project
 * boundary. A write passes the developer-only check, then the optional hooks, then the mode's
 * confirmation prompt, in that order. Each result carries a StepReport built from Ui texts, and
 * the write description offered to the model follows the mode fixed at construction.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.Json;

namespace RalroRa.QuataVia;

/// <summary>What a tool carried out hands back: its text and its account of itself.</summary>
internal sealed record ToolResult(string Text, bool IsError, StepReport? Report = null);

/// <summary>
/// The file tools the model can call: list, read, write. All of them answer for
/// themselves to the developer (see <see cref="StepReport"/>); write changes the disk
/// only after the developer confirms it per call, unless the current mode writes
/// without asking. Editing the project's own rules and files is never the model's
/// business: write_file refuses quatavia.md and the .quatavia folder, so every change
/// there is made by the developer.
/// </summary>
internal sealed class ProjectFileTools
{
    public const string ListFiles = "list_files";
    public const string ReadFile = "read_file";
    public const string WriteFile = "write_file";

    /// <summary>The biggest file the model may read; anything bigger is refused.</summary>
    private const int MaxReadBytes = 512 * 1024;
    /// <summary>
    /// Once this many entries are collected the listing stops, and the model is told it was
    /// truncated.
    /// </summary>
    private const int MaxListedEntries = 2000;

    /// <summary>
    /// No byte order mark, so the written bytes are exactly the content's UTF-8 and the reported
    /// byte count matches the file.
    /// </summary>
    private static readonly UTF8Encoding Utf8 = new(false);

    private static readonly WireTool ListDefinition = new(ListFiles,
        "List files and folders of the project, recursively. Folders end with '/'.",
        Schema("""{"type":"object","properties":{"path":{"type":"string","description":"Folder relative to the project root; '.' or omitted for the root."}}}"""));

    private static readonly WireTool ReadDefinition = new(ReadFile,
        "Read a text file of the project.",
        Schema("""{"type":"object","properties":{"path":{"type":"string","description":"File path relative to the project root."}},"required":["path"]}"""));

    /// <summary>
    /// Both write definitions share this schema; they differ only in the description that matches
    /// the mode.
    /// </summary>
    private static readonly JsonElement WriteSchema = Schema("""
        {"type":"object","properties":{"path":{"type":"string","description":"File path relative to the project root."},"content":{"type":"string","description":"The complete new content of the file."}},"required":["path","content"]}
        """);

    private static readonly WireTool AskedWriteDefinition = new(WriteFile,
        "Create or overwrite a text file of the project with the given full content. The developer must" +
        " confirm every write. quatavia.md and files in .quatavia/ are edited only by the developer and cannot be written.",
        WriteSchema);

    private static readonly WireTool UnaskedWriteDefinition = new(WriteFile,
        "Create or overwrite a text file of the project with the given full content. In the current mode the" +
        " write is carried out without asking the developer; it is shown to them as a line." +
        " quatavia.md and files in .quatavia/ are edited only by the developer and cannot be written.",
        WriteSchema);

    private ProjectBoundary _boundary;
    private ITerminal _terminal;
    private Ui _ui;
    private EditMode _mode;
    private ProjectHooks? _hooks;

    public ProjectFileTools(ProjectBoundary boundary, ITerminal terminal, Ui ui, EditMode mode,
        ProjectHooks? hooks = null)
    {
        _boundary = boundary;
        _terminal = terminal;
        _ui = ui;
        _mode = mode;
        _hooks = hooks;
    }

    /// <summary>
    /// Rebuilt on each access, choosing the write description that tells the truth about the
    /// current mode.
    /// </summary>
    public IReadOnlyList<WireTool> Definitions =>
    [
        ListDefinition,
        ReadDefinition,
        _mode.AsksBeforeWrite ? AskedWriteDefinition : UnaskedWriteDefinition
    ];

    /// <summary>The path argument of any tool input.</summary>
    public static string? PathOf(JsonElement input) =>
        input.ValueKind == JsonValueKind.Object && input.TryGetProperty("path", out var path) &&
        path.ValueKind == JsonValueKind.String ? path.GetString() : null;

    /// <summary>Carries out one tool call the model made. Tool failures go back to the model as error results.</summary>
    public ToolResult Execute(string name, JsonElement input)
    {
        // TryGetProperty throws on a non-object JsonElement, so this check has to run before
        // StringOf.
        if (input.ValueKind != JsonValueKind.Object)
        {
            return new ToolResult("The tool arguments must be a JSON object.", true);
        }

        // Only I/O and access exceptions are caught, and the message names just the exception
        // type; any other exception reaches the caller.
        try
        {
            return name switch
            {
                ListFiles => List(StringOf(input, "path") ?? "."),
                ReadFile => Read(StringOf(input, "path")),
                WriteFile => Write(StringOf(input, "path"), StringOf(input, "content")),
                _ => new ToolResult($"Unknown tool '{name}'.", true)
            };
        }
        catch (Exception error) when (error is IOException or UnauthorizedAccessException)
        {
            return new ToolResult($"The file operation failed: {error.GetType().Name}.", true);
        }
    }

    private ToolResult List(string path)
    {
        // On failure, TryResolve hands back the reason text, which goes to the model as is.
        if (!_boundary.TryResolve(path, out var directory, out var refusal))
        {
            return new ToolResult(refusal, true);
        }
        if (!Directory.Exists(directory))
        {
            return new ToolResult($"The folder '{path}' does not exist.", true);
        }

        var entries = new List<string>();
        var truncated = false;
        // A stack drives a depth-first walk. The walk order decides which entries survive
        // truncation; the final order comes from the sort below.
        var pending = new Stack<string>();
        pending.Push(directory);
        while (pending.Count > 0 && !truncated)
        {
            foreach (var info in new DirectoryInfo(pending.Pop()).EnumerateFileSystemInfos().OrderBy(entry => entry.Name, StringComparer.Ordinal))
            {
                // .git is skipped at every depth, along with any entry the boundary will not
                // resolve.
                if (info.Name == ".git" || !_boundary.TryResolve(info.FullName, out var full, out _))
                {
                    continue;
                }
                // The check runs before adding, so at most 2000 entries are kept, and truncation
                // is flagged only when another eligible entry exists.
                if (entries.Count >= MaxListedEntries)
                {
                    truncated = true;
                    break;
                }

                // Only folders that are not links get a '/' and are descended into, so a linked
                // folder is listed as a plain entry and its target is not walked.
                var isFolder = info is DirectoryInfo { LinkTarget: null };
                // Paths are relative to the project root, not to the listed folder.
                entries.Add(_boundary.Relative(info.FullName) + (isFolder ? "/" : string.Empty));
                if (isFolder)
                {
                    pending.Push(info.FullName);
                }
            }
        }

        entries.Sort(StringComparer.Ordinal);
        var folders = entries.Count(entry => entry.EndsWith('/'));
        var shown = entries.Take(3).ToList();
        // The report gets the file and folder counts, the first three entries and the number left
        // unshown. For example, 5 files and 2 folders give counts 5 and 2, three shown entries and
        // 4 more. It receives a copy, so the truncation note added next stays out of it.
        var report = new StepReport([_ui.ListedEntries(entries.Count - folders, folders, shown, entries.Count - shown.Count)], entries.ToList());
        if (truncated)
        {
            entries.Add($"(listing truncated at {MaxListedEntries} entries)");
        }
        // The model gets one entry per line, or a fixed text for an empty folder.
        return new ToolResult(entries.Count == 0 ? "(empty folder)" : string.Join('\n', entries), false, report);
    }

    private ToolResult Read(string? path)
    {
        if (!_boundary.TryResolve(path, out var file, out var refusal))
        {
            return new ToolResult(refusal, true);
        }
        if (!File.Exists(file))
        {
            return new ToolResult($"The file '{path}' does not exist.", true);
        }
        // The size is checked in bytes before reading; a file of exactly 524288 bytes is still
        // read.
        if (new FileInfo(file).Length > MaxReadBytes)
        {
            return new ToolResult($"The file '{path}' is larger than {MaxReadBytes} bytes and is not read.", true);
        }

        var content = File.ReadAllText(file);
        return new ToolResult(content, false,
            new StepReport([_ui.ReadLines(LinesOf(content).Count)]));
    }

    private ToolResult Write(string? path, string? content)
    {
        // Content is checked before the path, so a call missing both reports the content first.
        if (content is null)
        {
            return new ToolResult("The 'content' argument is required.", true);
        }
        if (!_boundary.TryResolve(path, out var file, out var refusal))
        {
            return new ToolResult(refusal, true);
        }
        if (Directory.Exists(file))
        {
            return new ToolResult($"'{path}' is a folder.", true);
        }

        var relative = _boundary.Relative(file);
        // This check comes before the hooks and the confirmation, so no mode, hook or answer can
        // let a write reach these files. The refusal is also shown on the terminal.
        if (_boundary.IsDeveloperOnly(file))
        {
            _terminal.WriteLine(_ui.DeveloperOnlyFile(relative));
            return new ToolResult($"'{relative}' is edited only by the developer: the project rules" +
                $" ({ProjectContext.RulesFile}) and everything in {ProjectContext.ProgramDirectory}/" +
                " cannot be written by the model in any mode. The file is unchanged; ask the developer" +
                " to edit it by hand.",
                true,
                new StepReport(Array.Empty<string>(), null, Failed: true));
        }

        // The bytes are encoded once, so the hooks, the prompt and the report all see the same
        // byte count.
        var bytes = Utf8.GetBytes(content);
        var existed = File.Exists(file);

        // Without hooks the verdict is NoHook. A hook can return a refusal result along with its
        // verdict.
        var (verdict, refused) = _hooks is null
            ? (WriteVerdict.NoHook, null)
            : _hooks.BeforeWrite(file, bytes.Length, existed);
        if (verdict == WriteVerdict.Refused)
        {
            // The hook's refusal text is kept, but its report is replaced.
            return refused! with
            {
                Report = new([_ui.NotCarriedOut], null, Failed: true, Declined: true)
            };
        }

        var asked = _mode.AsksBeforeWrite;
        // A Confirmed verdict from a hook skips the prompt even in the asking mode.
        if (asked && verdict != WriteVerdict.Confirmed)
        {
            _terminal.Write(_ui.ConfirmWrite(relative, bytes.Length, existed));
            // Any answer that Ui.IsYes does not accept declines the write, and the file stays
            // unchanged.
            if (!Ui.IsYes(_terminal.ReadLine()))
            {
                return new ToolResult($"The developer declined writing '{relative}'. The file is unchanged.",
                    true, new StepReport([_ui.NotWritten], null, Failed: true, Declined: true));
            }
        }

        // Missing parent folders are created first, so a new nested path can be written.
        Directory.CreateDirectory(Path.GetDirectoryName(file)!);
        File.WriteAllBytes(file, bytes);
        var lines = LinesOf(content);
        // The last flag is true only when the mode does not ask and no hook confirmed, so the
        // write happened with no confirmation from anyone.
        var reportLines = new List<string> { _ui.Wrote(bytes.Length, existed, !asked && verdict != WriteVerdict.Confirmed) };
        // Empty content adds no line-count entry.
        if (lines.Count > 0)
        {
            reportLines.Add(_ui.MoreLines(lines.Count));
        }
        return new ToolResult($"Wrote {bytes.Length} bytes to '{relative}'.", false, new StepReport(reportLines, lines));
    }

    /// <summary>
    /// Splits text into lines: CRLF becomes LF and one trailing newline is dropped. For example,
    /// "a\r\nb\n" gives ["a","b"], "\n" gives none, and "a\n\n" gives ["a",""]; a lone '\r' stays
    /// in its line.
    /// </summary>
    internal static IReadOnlyList<string> LinesOf(string text)
    {
        var normalized = text.Replace("\r\n", "\n", StringComparison.Ordinal);
        if (normalized.EndsWith('\n'))
        {
            normalized = normalized[..^1];
        }

        return normalized.Length == 0 ? Array.Empty<string>() : normalized.Split('\n');
    }

    /// <summary>
    /// Values that are not strings count as missing.
    /// </summary>
    private static string? StringOf(JsonElement input, string name) =>
        input.TryGetProperty(name, out var value) && value.ValueKind == JsonValueKind.String ? value.GetString() : null;

    private static JsonElement Schema(string json)
    {
        using var document = JsonDocument.Parse(json);
        // The element is cloned because the document is disposed when the method returns, and the
        // clone outlives it.
        return document.RootElement.Clone();
    }
}
