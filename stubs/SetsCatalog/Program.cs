/*
 * STAND-IN, not product code: a local substitute for the published sets catalog QuataVia reads.
 *   dotnet run --project stubs/SetsCatalog [-- --urls http://127.0.0.1:5020] [--sets DIR]
 *   export QUATAVIA_SETS_ARCHIVE=http://127.0.0.1:5020/archive/HEAD.tar.gz
 * GET /archive/HEAD.tar.gz builds, at request time, one gzipped tar from the example sets folder
 * (--sets / STANDIN_SETS, default sets/ beside this file) in the layout SetCatalog.Read expects:
 * one top folder, then sets/NAME/files (SET.md, quatavia.md, agents/*.md, hooks/*.md, flows/*.md,
 * skills/NAME/...). Editing the folder changes the archive, and so the catalog version, at once.
 * GET / lists the sets and files that are served.
 */
using System.Formats.Tar;
using System.IO.Compression;

var builder = WebApplication.CreateBuilder(args);
if (string.IsNullOrEmpty(builder.Configuration["urls"]) && string.IsNullOrEmpty(builder.Configuration["ASPNETCORE_URLS"]))
    builder.WebHost.UseUrls("http://127.0.0.1:5020");
builder.Logging.SetMinimumLevel(LogLevel.Warning);

var setsDir = Path.GetFullPath(builder.Configuration["sets"] ?? Environment.GetEnvironmentVariable("STANDIN_SETS") ?? Path.Combine(ProjectFolder(), "sets"));
const string TopFolder = "quatavia-sets-HEAD";

var app = builder.Build();

app.MapGet("/archive/HEAD.tar.gz", () =>
{
    using var buffer = new MemoryStream();
    using (var gzip = new GZipStream(buffer, CompressionLevel.Optimal, leaveOpen: true))
    using (var tar = new TarWriter(gzip, TarEntryFormat.Pax, leaveOpen: true))
    {
        // Fixed times keep the archive, and so the catalog version, the same while the folder is.
        tar.WriteEntry(new PaxTarEntry(TarEntryType.Directory, TopFolder + "/") { ModificationTime = DateTimeOffset.UnixEpoch });
        tar.WriteEntry(new PaxTarEntry(TarEntryType.Directory, TopFolder + "/sets/") { ModificationTime = DateTimeOffset.UnixEpoch });
        foreach (var (path, full) in Files())
        {
            var entry = new PaxTarEntry(TarEntryType.RegularFile, $"{TopFolder}/sets/{path}")
            {
                DataStream = new MemoryStream(File.ReadAllBytes(full)),
                ModificationTime = File.GetLastWriteTimeUtc(full),
                Mode = UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.GroupRead | UnixFileMode.OtherRead,
            };
            tar.WriteEntry(entry);
        }
    }
    Console.WriteLine($"stand-in: served archive of {setsDir} ({buffer.Length} bytes)");
    return Results.File(buffer.ToArray(), "application/gzip", "HEAD.tar.gz");
});

app.MapGet("/", (HttpRequest r) => Results.Text(
    $"QuataVia sets catalog stand-in (not the real catalog)\n" +
    $"QUATAVIA_SETS_ARCHIVE={r.Scheme}://{r.Host}/archive/HEAD.tar.gz\nServing {setsDir}:\n" +
    string.Join('\n', Files().Select(f => "  sets/" + f.Path))));

Console.WriteLine($"stand-in: sets folder {setsDir}");
app.Run();

// Every file inside a set folder (files lying loose in the sets folder are left out), as NAME/relative/path with forward slashes, in a stable order.
IEnumerable<(string Path, string Full)> Files() =>
    Directory.Exists(setsDir)
        ? Directory.EnumerateFiles(setsDir, "*", SearchOption.AllDirectories)
            .Select(f => (Path: Path.GetRelativePath(setsDir, f).Replace('\\', '/'), Full: f))
            .Where(f => f.Path.Contains('/') && !f.Path.Split('/').Any(p => p.StartsWith('.')))
            .OrderBy(f => f.Path, StringComparer.Ordinal)
        : [];

static string ProjectFolder()
{
    for (var dir = new DirectoryInfo(AppContext.BaseDirectory); dir is not null; dir = dir.Parent)
        if (File.Exists(Path.Combine(dir.FullName, "SetsCatalog.csproj"))) return dir.FullName;
    return AppContext.BaseDirectory;
}
