using System.Reflection;

namespace RalroRa.QuataVia;

/// <summary>
/// What the program calls itself and its build.
/// </summary>
internal static class ProgramInfo
{
    public const string Command = "quatavia";

    public const string Product = "QuataVia";

    /// <summary>
    /// The informational version the build stamps on the assembly; falls back to the
    /// assembly version.
    /// </summary>
    public static string Version { get; } =
        typeof(ProgramInfo).Assembly.GetCustomAttribute<AssemblyInformationalVersionAttribute>()
            ?.InformationalVersion
        ?? typeof(ProgramInfo).Assembly.GetName().Version?.ToString(3)
        ?? "0.0.0";
}
