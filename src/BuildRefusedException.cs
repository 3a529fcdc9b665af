namespace RalroRa.QuataVia;

/// <summary>
/// The tool did the read and refused — an error text from it is a verdict, not a broken server.
/// </summary>
internal sealed class BuildRefusedException(string message) : Exception(message);
