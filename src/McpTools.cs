/*
 * Defines the persisted shapes for the server registry and per-project owner decisions. Each
 * record replaces a null constructor collection with an empty one, so readers get an empty
 * collection rather than null.
 */
using System.Net.Http;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace RalroRa.QuataVia;

// The registry, deliberately small.
sealed record McpServerEntry(
    string Url,
    Dictionary<string, string>? Headers = null,
    List<string>? Groups = null,
    string? System = null);

sealed record McpServersFile(
    SortedDictionary<string, McpServerEntry>? Servers = null,
    List<string>? Enabled = null,
    // Named groups of servers.
    Dictionary<string, List<string>>? Groups = null)
    {
    /// <summary>
    /// The case-insensitive comparer applies only when the record creates the collection. A
    /// dictionary passed in keeps the comparer it was built with. Enabled is a plain list and can
    /// hold duplicates.
    /// </summary>
    public Dictionary<string, List<string>> Groups { get; init; } = Groups ?? new(StringComparer.OrdinalIgnoreCase);
    public SortedDictionary<string, McpServerEntry> Servers { get; init; } = Servers ?? new(StringComparer.OrdinalIgnoreCase);
    public List<string> Enabled { get; init; } = Enabled ?? new();
    }

// What the owner has already decided for a project — the approvals, not the project's claims.
sealed record McpProjectAnswers(
    Dictionary<string, string>? Approved = null,
    Dictionary<string, string>? Refused = null,
    List<string>? Declined = null)
    {
    /// <summary>
    /// Approved and Refused compare names case-insensitively only when created here. Declined is a
    /// list, so it can repeat an entry.
    /// </summary>
    public Dictionary<string, string> Approved { get; init; } = Approved ?? new(StringComparer.OrdinalIgnoreCase);
    public Dictionary<string, string> Refused { get; init; } = Refused ?? new(StringComparer.OrdinalIgnoreCase);
    public List<string> Declined { get; init; } = Declined ?? new();
    }

sealed record McpProjectMemory(Dictionary<string, McpProjectAnswers>? Projects = null)
    {
    /// <summary>
    /// Project keys compare ordinally, unlike the server-name maps, so two keys that differ only in
    /// case are separate projects.
    /// </summary>
    public Dictionary<string, McpProjectAnswers> Projects { get; init; } = Projects ?? new(StringComparer.Ordinal);
    }
