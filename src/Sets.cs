namespace RalroRa.QuataVia;

/// <summary>What an install recorded: its version, when it happened and which files were placed.</summary>
internal sealed record SetManifest(
    string Version,
    DateTimeOffset InstalledAtUtc,
    DateTimeOffset UpdatedAtUtc,
    /// <summary>The files the install placed, keyed by path.</summary>
    Dictionary<string, string> Files);
