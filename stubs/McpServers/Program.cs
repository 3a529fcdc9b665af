/*
 * STAND-IN, not product code: local substitutes for the hosted MCP servers QuataVia reaches
 * (GitHub, GitLab, Atlassian), for trying the program where those cannot be had.
 *   dotnet run --project stubs/McpServers [-- --urls http://127.0.0.1:5010] [--data DIR] [--git DIR]
 * Streamable HTTP MCP addresses (stateless):
 *   /github/mcp              GitHub (add with: quatavia mcp add github http://127.0.0.1:5010/github/mcp)
 *   /gitlab/api/v4/mcp       GitLab (recognised by its /api/v4/mcp path)
 *   /atlassian/mcp           Atlassian: Jira comments + Bitbucket pipelines, behind the OAuth stand-in
 * Data folder (--data / STANDIN_DATA, default this project's folder): builds.json (read),
 * comments.json and oauth-state.json (written). GET /comments shows the stored Jira comments.
 */
using System.Text.Json;
using ModelContextProtocol.Protocol;
using StandIn.McpServers;

var builder = WebApplication.CreateBuilder(args);
if (string.IsNullOrEmpty(builder.Configuration["urls"]) && string.IsNullOrEmpty(builder.Configuration["ASPNETCORE_URLS"]))
    builder.WebHost.UseUrls("http://127.0.0.1:5010");
builder.Logging.SetMinimumLevel(LogLevel.Warning);

var dataDir = builder.Configuration["data"] ?? Environment.GetEnvironmentVariable("STANDIN_DATA") ?? ProjectFolder();
var gitDir = builder.Configuration["git"] ?? Environment.GetEnvironmentVariable("STANDIN_GIT_DIR");
Directory.CreateDirectory(dataDir);
var builds = new BuildBook(dataDir, gitDir);
var comments = new CommentBook(dataDir);
var catalog = new Catalog(builds, comments);
var oauth = new OAuthStandIn(dataDir);

builder.Services.AddMcpServer()
    .WithHttpTransport(transport =>
    {
        transport.Stateless = true;
        // Called for every request in stateless mode: the address and the toolset header decide the tools.
        transport.ConfigureSessionOptions = (context, options, _) =>
        {
            var system = SystemOf(context.Request.Path);
            var tools = catalog.For(system, context.Request);
            options.ServerInfo = new Implementation { Name = system.ToString().ToLowerInvariant() + "-standin", Version = "0.1.0" };
            options.ServerInstructions = $"Stand-in for the {system} MCP server; answers come from local data files.";
            options.Capabilities ??= new ServerCapabilities();
            options.Capabilities.Tools = new ToolsCapability { ListChanged = false };
            options.Handlers.ListToolsHandler = (_, _) => ValueTask.FromResult(new ListToolsResult { Tools = tools.Select(t => t.Definition).ToList() });
            options.Handlers.CallToolHandler = (request, _) =>
            {
                var name = request.Params?.Name ?? "";
                var tool = tools.FirstOrDefault(t => t.Name == name);
                var args = new Args(request.Params?.Arguments);
                string text;
                bool error = true;
                if (tool is null) text = $"Unknown tool: {name} (not offered under the asked toolsets)";
                else if (tool.Missing(args) is { } gap) text = $"Missing required argument: {gap}";
                else
                {
                    try { text = Catalog.Answer(tool.Run(args)); error = false; }
                    catch (ToolError e) { text = e.Message; }
                }
                Console.WriteLine($"stand-in: {system}.{name} {(error ? "error: " + text : "ok")}");
                return ValueTask.FromResult(new CallToolResult { Content = [new TextContentBlock { Text = text }], IsError = error });
            };
            return Task.CompletedTask;
        };
    });

var app = builder.Build();

// The Atlassian address wants a bearer token from the OAuth stand-in.
app.Use(async (context, next) =>
{
    if (context.Request.Path.StartsWithSegments(OAuthStandIn.ProtectedPath) && !oauth.Valid(context.Request, out var presented))
    {
        var challenge = $"Bearer resource_metadata=\"{OAuthStandIn.ResourceMetadataUrl(context.Request)}\", scope=\"{string.Join(' ', OAuthStandIn.Scopes)}\"";
        if (presented) challenge += ", error=\"invalid_token\", error_description=\"The access token is unknown, expired or revoked\"";
        context.Response.StatusCode = StatusCodes.Status401Unauthorized;
        context.Response.Headers.WWWAuthenticate = challenge;
        await context.Response.WriteAsJsonAsync(new { error = presented ? "invalid_token" : "unauthorized", error_description = "Sign in through the OAuth stand-in" });
        return;
    }
    await next();
});

app.MapMcp("/github/mcp");
app.MapMcp("/gitlab/api/v4/mcp");
app.MapMcp(OAuthStandIn.ProtectedPath);
oauth.Map(app);
app.MapGet("/comments", () => Results.Json(comments.All(), new JsonSerializerOptions { WriteIndented = true }));
app.MapGet("/", (HttpRequest r) => Results.Text(
    $"""
    QuataVia MCP stand-ins (not the real services)
    GitHub:    {OAuthStandIn.Base(r)}/github/mcp
    GitLab:    {OAuthStandIn.Base(r)}/gitlab/api/v4/mcp
    Atlassian: {OAuthStandIn.Base(r)}/atlassian/mcp  (OAuth: {OAuthStandIn.Issuer(r)})
    Builds:    {builds.File}
    Comments:  {comments.File}  (GET /comments)
    """));

Console.WriteLine($"stand-in: data folder {dataDir}");
app.Run();

static StandInSystem SystemOf(PathString path) =>
    path.StartsWithSegments("/github") ? StandInSystem.GitHub
    : path.StartsWithSegments("/gitlab") ? StandInSystem.GitLab
    : StandInSystem.Atlassian;

static string ProjectFolder()
{
    for (var dir = new DirectoryInfo(AppContext.BaseDirectory); dir is not null; dir = dir.Parent)
        if (File.Exists(Path.Combine(dir.FullName, "McpServers.csproj"))) return dir.FullName;
    return AppContext.BaseDirectory;
}
