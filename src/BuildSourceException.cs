namespace RalroRa.QuataVia;

/// <summary>
/// The source broke: the tool is missing, the schema is none the walk understands.
/// </summary>
internal sealed class BuildSourceException(string message) : Exception(message);
