/*
 * STAND-IN, not product code: the Jira comments the fake Atlassian server has stored, kept in
 * comments.json in the data folder (created on the first comment) so they survive a restart and
 * can be read by hand, by GET /comments, or by the listJiraIssueComments tool.
 */
using System.Text.Json;

namespace StandIn.McpServers;

public sealed record JiraComment(string Id, string IssueKey, string Body, string Author, DateTimeOffset Created);

public sealed class CommentBook(string dataDir)
{
    private readonly Lock _gate = new();
    private static readonly JsonSerializerOptions Pretty = new(JsonSerializerDefaults.Web) { WriteIndented = true };

    public string File => Path.Combine(dataDir, "comments.json");

    public JiraComment Add(string issue, string body)
    {
        lock (_gate)
        {
            var all = Load();
            var comment = new JiraComment((10000 + all.Count + 1).ToString(), issue.Trim().ToUpperInvariant(), body, "Stand-in User", DateTimeOffset.UtcNow);
            all.Add(comment);
            System.IO.File.WriteAllText(File, JsonSerializer.Serialize(all, Pretty));
            Console.WriteLine($"stand-in: Jira comment {comment.Id} on {comment.IssueKey} stored in {File}");
            return comment;
        }
    }

    public List<JiraComment> All() { lock (_gate) return Load(); }

    public List<JiraComment> Of(string issue) => All().Where(c => string.Equals(c.IssueKey, issue.Trim(), StringComparison.OrdinalIgnoreCase)).ToList();

    private List<JiraComment> Load()
    {
        try { return System.IO.File.Exists(File) ? JsonSerializer.Deserialize<List<JiraComment>>(System.IO.File.ReadAllText(File), Pretty) ?? [] : []; }
        catch (JsonException) { return []; }
    }
}
