namespace RalroRa.QuataVia;

/// <summary>
/// A command that the project has agreed to run without asking.
/// </summary>
/// <param name="Text">Start of the command, with its remembered words.</param>
/// <param name="AnyArguments">True when anything may follow the remembered words.</param>
internal sealed record AllowedCommand(string Text, bool AnyArguments);
