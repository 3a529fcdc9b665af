/*
 * Downloads the published catalog as one gzipped tar with a single GET and hands the buffered
 * bytes to Read, which builds the CatalogContent. The download is bounded by a time ceiling and a
 * byte cap. A bad status, network error, timeout or oversized body becomes CatalogContent.Failed
 * with a short reason. The same class also holds helpers that pull the description and the
 * after-install notes out of SET.md text, and a path filter that uses two anchored name patterns
 * to decide which archive paths a set may install.
 */
using System.Globalization;
using System.Net.Http;
using System.Text.RegularExpressions;

namespace RalroRa.QuataVia;

/// <summary>One set of the published catalog, read from the published archive — never through git.</summary>
internal sealed record CatalogSet(
    string Name,
    /// <summary>From SET.md frontmatter; null when the set ships none.</summary>
    string? Description,
    /// <summary>Every published file, keyed by its set-relative path.</summary>
    IReadOnlyDictionary<string, byte[]> Files);

/// <summary>Every set the published catalog ships, or why it could not be read.</summary>
internal sealed record CatalogContent(
    string? Version,
    IReadOnlyDictionary<string, CatalogSet> Sets,
    string? Failure)
{
    /// <summary>Nothing to ship, only the reason why.</summary>
    public static CatalogContent Failed(string why) => new(null, new Dictionary<string, CatalogSet>(), why);
}

/// <summary>
/// Reads — and only reads — the quatavia-sets catalog the same way anyone else reads it: over HTTPS,
/// from its published archive. The catalog is read to answer the call.
/// </summary>
internal static partial class SetCatalog
{
    /// <summary>Where the sets live — the one address the catalog is ever read from.</summary>
    public const string Address = "https://code.example/sets-publisher/quatavia-sets";

    /// <summary>The published archive: the whole tree as gzipped tar, body-only, no git anywhere.</summary>
    private static readonly Uri Archive = new(Environment.GetEnvironmentVariable(ArchiveVariable) is { Length: > 0 } other
        ? other.Trim() : "https://code.example/sets-publisher/quatavia-sets/archive/HEAD.tar.gz");

    /// <summary>The setting that points the download at another archive address.</summary>
    public const string ArchiveVariable = "QUATAVIA_SETS_ARCHIVE";

    /// <summary>
    /// How long one download may take before it is reported as failed.
    /// </summary>
    public static readonly TimeSpan Ceiling = TimeSpan.FromSeconds(60);

    /// <summary>
    /// Most the archive may be, gzipped and as delivered. A cap on the body read.
    /// </summary>
    internal const int MaxArchiveBytes = 16 << 20;

    /// <summary>Most any one file may be.</summary>
    internal const int MaxFileBytes = 1 << 20;

    /// <summary>Most files the archive may name.</summary>
    internal const int MaxFiles = 1000;

    /// <summary>The top-level folder that holds the sets.</summary>
    public const string SetsFolder = "sets";

    /// <summary>The file that says what a set is.</summary>
    public const string DescriptionFile = "SET.md";

    /// <summary>The rules a set ships.</summary>
    public const string RulesTemplateFile = "quatavia.md";

    /// <summary>The folder a set's flows ship in.</summary>
    public const string FlowsFolder = "flows";

    /// <summary>Only letters, digits and anything between, so a set or file name cannot walk the paths built from it.</summary>
    [GeneratedRegex(@"^[A-Za-z0-9][A-Za-z0-9._-]*$")]
    private static partial Regex SafeName();

    /// <summary>
    /// A flow's file name is the flow name, which may carry accented letters the plain set-name rule
    /// refuses. Unicode letters and digits are the only extension, and the dots, dashes and underscores
    /// stay the plain rule's.
    /// </summary>
    [GeneratedRegex(@"^[\p{L}\p{N}][\p{L}\p{N}._-]*$")]
    private static partial Regex SafeFlowName();

    /// <summary>
    /// Downloads the published archive and reads every set and file out of it in one bounded pass.
    /// One GET through the given handler.
    /// </summary>
    public static async Task<CatalogContent> DownloadAsync(HttpMessageHandler network, CancellationToken ct)
    {
        // Declared outside the try so that Read runs after the client and response are disposed,
        // and so that anything Read throws is not turned into a network failure.
        byte[] archive;
        // A network error is reported by its HttpRequestError name, and so is a dropped body (or by
        // its message when it carries none). A TaskCanceledException while the caller's token is not
        // cancelled is the client Timeout firing, reported as "timeout". A cancellation by the caller
        // propagates.
        try
        {
            // disposeHandler false leaves the caller's handler usable after this client is
            // disposed; exceeding Ceiling surfaces as the TaskCanceledException caught below.
            using var http = new HttpClient(network, disposeHandler: false) { Timeout = Ceiling };
            // ResponseHeadersRead returns once headers arrive, so the body is pulled only by
            // ReadBoundedAsync under its cap.
            using var response = await http.GetAsync(Archive, HttpCompletionOption.ResponseHeadersRead, ct);
            // A 404 yields "HTTP 404"; invariant culture keeps the number in plain digits.
            if (!response.IsSuccessStatusCode)
                return CatalogContent.Failed("HTTP " + ((int)response.StatusCode).ToString(CultureInfo.InvariantCulture));
            // A null result means the body crossed MaxArchiveBytes while being read.
            if (await ReadBoundedAsync(response.Content, ct) is not { } bytes)
                return CatalogContent.Failed("archive too large");
            archive = bytes;
        }
        catch (HttpRequestException ex) { return CatalogContent.Failed(ex.HttpRequestError.ToString()); }
        catch (IOException ex) { return CatalogContent.Failed((ex as HttpIOException)?.HttpRequestError.ToString() ?? ex.Message); }
        catch (TaskCanceledException) when (!ct.IsCancellationRequested) { return CatalogContent.Failed("timeout"); }

        return Read(archive);
    }

    /// <summary>
    /// Reads the gzipped tar: below its one top folder, every `sets/NAME/...` file that a set may
    /// install. The version is the archive's own hash, so a changed catalog reads as a new version.
    /// </summary>
    internal static CatalogContent Read(byte[] archive)
    {
        var sets = new Dictionary<string, Dictionary<string, byte[]>>(StringComparer.Ordinal);
        var count = 0;
        try
        {
            using var gzip = new System.IO.Compression.GZipStream(new MemoryStream(archive), System.IO.Compression.CompressionMode.Decompress);
            using var tar = new System.Formats.Tar.TarReader(gzip);
            while (tar.GetNextEntry() is { } entry)
            {
                if (entry.EntryType is not (System.Formats.Tar.TarEntryType.RegularFile or System.Formats.Tar.TarEntryType.V7RegularFile)) continue;
                if (++count > MaxFiles) return CatalogContent.Failed("too many files");
                var parts = entry.Name.Split('/', StringSplitOptions.RemoveEmptyEntries);
                if (parts.Length < 4 || parts[1] != SetsFolder || !IsSafeName(parts[2]) || !IsSetFile(parts[3..])) continue;
                if (entry.Length > MaxFileBytes) return CatalogContent.Failed("file too large: " + string.Join('/', parts[1..]));
                using var body = new MemoryStream();
                entry.DataStream?.CopyTo(body);
                if (!sets.TryGetValue(parts[2], out var files)) sets[parts[2]] = files = new(StringComparer.Ordinal);
                files[string.Join('/', parts[3..])] = body.ToArray();
            }
        }
        catch (Exception ex) when (ex is InvalidDataException or FormatException or EndOfStreamException)
        {
            return CatalogContent.Failed("archive unreadable");
        }
        var version = Convert.ToHexStringLower(System.Security.Cryptography.SHA256.HashData(archive))[..12];
        return new CatalogContent(version, sets.ToDictionary(s => s.Key, s => new CatalogSet(s.Key,
            s.Value.TryGetValue(DescriptionFile, out var about) ? DescriptionOf(System.Text.Encoding.UTF8.GetString(about)) : null,
            s.Value), StringComparer.Ordinal), null);
    }

    /// <summary>
    /// SET.md's frontmatter description: the `---`-fenced block at its top, its `description:` field
    /// (or its Russian key), anything else inside failing quietly.
    /// </summary>
    internal static string? DescriptionOf(string content)
    {
        // Normalizing CRLF first lets the "---" and key tests work the same on Windows-saved
        // files; an empty string yields one empty line and so null.
        var lines = content.Replace("\r\n", "\n").Split('\n');
        if (lines.Length == 0 || lines[0].Trim() != "---")
            return null;
        // The closing fence is searched from the second line. With "---\ndescription: x\n---",
        // close is 2 and only lines[1..2] is scanned; with no closing fence nothing is scanned and
        // the result is null.
        var close = Array.FindIndex(lines, 1, l => l.Trim() == "---");
        foreach (var line in close < 0 ? [] : lines[1..close])
        {
            var colon = line.IndexOf(':');
            // Lines with no colon or nothing before it are skipped; the key is compared trimmed
            // and lowercased, so "Description :" matches.
            if (colon <= 0 || line[..colon].Trim().ToLowerInvariant() is not ("description" or "описание"))
                continue;
            // Only the first colon splits, so "description: a: b" gives "a: b". The first matching
            // key ends the search: an empty value returns null rather than trying a later line.
            var value = line[(colon + 1)..].Trim().Trim('"', '\'');
            return value.Length > 0 ? value : null;
        }
        return null;
    }

    /// <summary>True when this is a path quatavia may install a set's content into: skills at least a folder
    /// level deep (they ship beside their examples), agent, hook and flow files only as single `.md`
    /// leaves.</summary>
    internal static bool IsSetFile(string[] path) => path switch
    {
        [var file] when file is DescriptionFile or RulesTemplateFile => true,
        [var folder, var file] when folder is "agents" or "hooks" && IsSafeName(file) && file.EndsWith(".md", StringComparison.OrdinalIgnoreCase) => true,
        [FlowsFolder, var file] when IsSafeFlowName(file) && file.EndsWith(".md", StringComparison.OrdinalIgnoreCase) => true,
        ["skills", .. var rest] when rest.Length >= 2 => rest.All(IsSafeName),
        _ => false,
    };

    /// <summary>
    /// Anchored at both ends with an ASCII letter or digit first, so "review.md" passes while
    /// ".hidden", "../x" and "a/b" fail.
    /// </summary>
    internal static bool IsSafeName(string part) => SafeName().IsMatch(part);

    /// <summary>
    /// Same shape as IsSafeName but any Unicode letter or digit counts, so "Überprüfung.md" passes
    /// while a leading dot or dash still fails.
    /// </summary>
    internal static bool IsSafeFlowName(string part) => SafeFlowName().IsMatch(part);

    /// <summary>
    /// SET.md's "After installing" section, the part that says what to do once files are in place:
    /// every non-blank line under a heading that names the phrase, up to the next heading
    /// (markup kept, code fences dropped). A set may word its own heading, in Russian as here.
    /// </summary>
    internal static IReadOnlyList<string> AfterInstallOf(string content)
    {
        var lines = new List<string>();
        var inside = false;
        foreach (var raw in content.Replace("\r\n", "\n").Split('\n'))
        {
            // Only trailing space is trimmed, so list indentation is kept in the returned lines.
            var line = raw.TrimEnd();
            // Any line starting with '#' is treated as a heading. A matching heading opens a
            // section and any other heading closes it. "## After installing:" reduces to "after
            // installing" and matches. Several matching sections accumulate.
            if (line.StartsWith('#'))
                inside = AfterInstallHeadings.Contains(line.TrimStart('#').Trim().TrimEnd(':').ToLowerInvariant());
            else if (inside && line.Trim().Length > 0 && !line.TrimStart().StartsWith("```", StringComparison.Ordinal))
                lines.Add(line);
        }
        // Empty when no heading matches. Only the fence marker lines are dropped; the text between
        // fences is kept.
        return lines;
    }

    /// <summary>The heading's words in the published catalog's own headings, in and out of English.</summary>
    internal static readonly string[] AfterInstallHeadings = ["after installing", "after install", "после установки"];

    /// <summary>
    /// Reads the HTTP body into memory only if it fits under <see cref="MaxArchiveBytes"/>. Unknown
    /// length is not trusted on its own — the loop enforces the same cap while reading.
    /// </summary>
    private static async Task<byte[]?> ReadBoundedAsync(HttpContent content, CancellationToken ct)
    {
        await using var stream = await content.ReadAsStreamAsync(ct);
        using var copy = new MemoryStream();
        // Reads in 81,920-byte chunks.
        var buffer = new byte[81920];
        int read;
        while ((read = await stream.ReadAsync(buffer, ct)) > 0)
        {
            // Checked before writing, so the copy never exceeds the cap. A body of exactly
            // 16,777,216 bytes is accepted; one byte more returns null and disposes both streams.
            if (copy.Length + read > MaxArchiveBytes)
                return null;
            copy.Write(buffer, 0, read);
        }
        // ToArray gives an array of exactly the bytes read.
        return copy.ToArray();
    }
}
