/*
 * The private per-user folder of the program: the machine key it signed in with, the auto-mode
 * switch, and the MCP server list, per-project answers and tokens. Each file is written whole and
 * readable only by its owner where the system allows it.
 */
using System.Text.Json;

namespace RalroRa.QuataVia;

/// <summary>The machine's saved key as the server gave it.</summary>
internal sealed record MachineKey(string AccessToken, Guid MachineId, string MachineName, DateTimeOffset ConnectedAtUtc);

internal sealed class CredentialStore(string directory)
{
    public const string MachineFile = "machine.json";
    public const string AutoModeFile = "auto-mode";

    /// <summary><c>~/.quatavia</c>.</summary>
    public static string DefaultDirectory =>
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile, Environment.SpecialFolderOption.DoNotVerify), ".quatavia");

    public string Directory { get; } = directory;

    public MachineKey? LoadMachineKey()
    {
        var path = Path.Combine(Directory, MachineFile);
        try
        {
            return File.Exists(path) ? JsonSerializer.Deserialize<MachineKey>(File.ReadAllText(path), McpFiles.Json) : null;
        }
        catch (JsonException)
        {
            return null;
        }
    }

    public void SaveMachineKey(MachineKey key) => Write(MachineFile, JsonSerializer.Serialize(key, McpFiles.Json));

    public void DeleteMachineKey() => File.Delete(Path.Combine(Directory, MachineFile));

    public bool LoadAutoMode()
    {
        var path = Path.Combine(Directory, AutoModeFile);
        return File.Exists(path) && File.ReadAllText(path).Trim() == "on";
    }

    public void SaveAutoMode(bool on) => Write(AutoModeFile, on ? "on\n" : "off\n");

    public void SaveMcpServers(McpServersFile file) => Write(McpFiles.FileName, JsonSerializer.Serialize(file, McpFiles.Json));

    public void SaveMcpProjects(McpProjectMemory memory) => Write(McpFiles.ProjectsFileName, JsonSerializer.Serialize(memory, McpFiles.Json));

    public void SaveMcpTokens(McpTokenFile file) => Write(McpTokens.FileName, JsonSerializer.Serialize(file, McpFiles.Json));

    /// <summary>Writes beside the file and moves over it, so a reader never sees half a file.</summary>
    private void Write(string name, string text)
    {
        System.IO.Directory.CreateDirectory(Directory);
        var path = Path.Combine(Directory, name);
        var stage = path + ".tmp";
        File.WriteAllText(stage, text);
        if (!OperatingSystem.IsWindows())
            File.SetUnixFileMode(stage, UnixFileMode.UserRead | UnixFileMode.UserWrite);
        File.Move(stage, path, overwrite: true);
    }
}
