// Stand-in for the monitor server, which is not to be had here: it enrols agents in memory (a
// restart forgets them, as when the server's data is removed), serves their schedule, port checks
// and builds, and writes every report it gets to the console.
using System.Collections.Concurrent;

var app = WebApplication.Create(args);
var settings = app.Configuration;
var agents = new ConcurrentDictionary<string, string>(); // agent key -> machine name
var started = DateTime.UtcNow;

string? MachineOf(HttpRequest request) =>
    agents.GetValueOrDefault(request.Headers.Authorization.ToString().Replace("Bearer ", ""));

app.MapPost("/api/agent/register", (Registration registration) =>
{
    if (registration.Secret != (settings["Secret"] ?? "secret")) { return Results.Unauthorized(); }
    var key = Guid.NewGuid().ToString("N");
    agents[key] = registration.MachineName;
    var serverId = agents.Count.ToString();
    Console.WriteLine($"{DateTime.Now:T} enrolled {registration.MachineName} as server {serverId}");
    return Results.Ok(new { serverId, agentKey = key });
});

app.MapGet("/api/agent/server", (HttpRequest request) => MachineOf(request) is null ? Results.Unauthorized() : Results.Ok(new
{
    lastModificationUtc = started,
    pingSeconds = settings.GetValue("PingSeconds", 60),
    inventorySeconds = settings.GetValue("InventorySeconds", 3600),
    serviceStateSeconds = settings.GetValue("ServiceStateSeconds", 60)
}));

// Read at every call, so the file can be edited while the agent runs.
app.MapGet("/api/agent/probes", (HttpRequest request) => MachineOf(request) is null ? Results.Unauthorized()
    : settings["Probes"] is { } probes ? Results.Text(File.ReadAllText(probes), "application/json") : Results.Ok(Array.Empty<object>()));

app.MapPost("/api/agent/report/{type}", async (string type, HttpRequest request) =>
{
    if (MachineOf(request) is not { } machine) { return Results.Unauthorized(); }
    var body = await new StreamReader(request.Body).ReadToEndAsync();
    Console.WriteLine($"{DateTime.Now:T} {machine} {type}: {body}");
    return Results.Ok();
});

// Builds are <Builds>/<platform>/<version>.zip; the highest version is the one to run.
app.MapGet("/api/agent/build", (string platform) =>
{
    var folder = Path.Combine(settings["Builds"] ?? "builds", platform);
    var version = Directory.Exists(folder)
        ? Directory.GetFiles(folder, "*.zip").Select(Path.GetFileNameWithoutExtension).MaxBy(v => Version.Parse(v!))
        : null;
    return version is null ? Results.NotFound() : Results.Ok(new { version });
});

app.MapGet("/api/agent/build/{platform}/{version}", (string platform, string version) =>
    Results.File(Path.GetFullPath(Path.Combine(settings["Builds"] ?? "builds", platform, version + ".zip")), "application/zip"));

app.Run();

internal sealed record Registration(string MachineName, string? Secret);
