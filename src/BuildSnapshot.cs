namespace RalroRa.QuataVia;

/// <summary>
/// The one of a host's pipelines that this commit triggered, with the ids it is known by.
/// </summary>
internal sealed record BuildSnapshot(string Name, BuildStatus State, IReadOnlyList<string> Ids);
