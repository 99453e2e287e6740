/*
 * Drives the agent against FakeServer, whose lambda maps the text of each request to a status and
 * a body and whose Requests are then checked. The tests cover enrolling again after the first key
 * is refused, one round of reports and port checks, the connection's retry and status handling,
 * and laying a downloaded build over a directory.
 */
using System.IO.Compression;
using System.Net;
using Monitor.Agent.Connection;
using Monitor.Agent.Services;
using Monitor.Agent.Updating;
using Monitor.Client;
using Monitor.Client.Internal;
using Monitor.Client.Internal.ServerInformation;
using Monitor.Shared.ServerInformation;
using static Monitor.Agent.Tests.FakeServer;

namespace Monitor.Agent.Tests;

// One class, so that the runs given an explicit address take turns with monitor.json.
public sealed class AgentTests
{
    [Fact(Timeout = 30000)]
    public async Task Connect_EnrolsAndEnrolsAgainWithTheSameAddressAndSecretWhenTheServerForgetsIt()
    {
        var keys = 0;
        // Each registration hands out the next key, k1 then k2. Only k2 is accepted, so the 401 on
        // the first key must make the client enrol again.
        using var server = new FakeServer(r => r.StartsWith("POST /api/agent/register") ? Json($$"""{"serverId":"7","agentKey":"k{{++keys}}"}""")
            : r.Contains("Bearer k2") ? Json("""{"pingSeconds":15}""") : (401, []));

        var client = new AgentClient(new AgentServices(), server.Url);
        await client.Connect();

        Assert.True(client.Connected);
        Assert.Equal(TimeSpan.FromSeconds(15), client.Tick);
        // Exactly two registrations, each carrying the secret "secret", show that the second
        // enrolment reused the same secret.
        Assert.Equal(2, server.Requests.Count(r => r.StartsWith("POST /api/agent/register") && r.Contains("\"secret\":\"secret\"")));
        var saved = ServerConfigurationFile.ReadFromFile(ServerConfigurationFile.DefaultFileName);
        Assert.Equal((server.Url, "7", "k2"), (saved.Monitor, saved.ServerId, saved.AgentKey));
    }

    [Fact(Timeout = 30000)]
    public async Task SendInfo_PostsTheDueReportsAndThePortChecks()
    {
        using var server = new FakeServer(r => r.StartsWith("POST /api/agent/register") ? Json("""{"serverId":"1","agentKey":"k"}""")
            : r.StartsWith("GET /api/agent/probes") ? Json("""[{"key":"p","host":"127.0.0.1","port":1,"intervalSeconds":15,"timeoutSeconds":2}]""")
            : Json("{}"));
        // Only the Current and Hardware delegates are set, and the assertions look for exactly
        // those two reports.
        var services = new AgentServices { Current = () => new CurrentInfo { UptimeSeconds = 5 }, Hardware = () => new HardwareInfo { Processor = "cpu" } };

        var client = new AgentClient(services, server.Url);
        await client.Connect();
        await client.SendInfo();

        Assert.Contains(server.Requests, r => r.StartsWith("POST /api/agent/report/CurrentInfo Bearer k") && r.Contains("\"uptimeSeconds\":5"));
        Assert.Contains(server.Requests, r => r.StartsWith("POST /api/agent/report/HardwareInfo") && r.Contains("\"processor\":\"cpu\""));
        Assert.Contains(server.Requests, r => r.StartsWith("POST /api/agent/report/ProbeResultInfo") && r.Contains("\"outcome\":\"Refused\""));
    }

    [Fact]
    public async Task Connection_TakesABareHostRetriesA5xxAndThrowsOtherFailuresWithTheirStatus()
    {
        var calls = 0;
        // The server request fails twice with 503 and succeeds on the third try, which is the last
        // attempt allowed; every other request gets a 404.
        using var server = new FakeServer(r => !r.Contains("/server") ? (404, []) : ++calls < 3 ? (503, []) : Json("""{"pingSeconds":5}"""));
        using var connection = new ResilientApiConnection(new Uri(server.Url).Authority);
        var repos = new ApiAgentRepository(connection);

        Assert.Equal(5, (await repos.GetAsync()).PingSeconds);
        var failure = await Assert.ThrowsAsync<MonitorApiException>(() => repos.GetPoliciesAsync("m"));
        Assert.Equal(HttpStatusCode.NotFound, failure.StatusCode);
    }

    [Fact]
    public async Task Update_LaysAnotherVersionIntoTheDirectory_AndLeavesNoneOrTheSameAlone()
    {
        string? version = null;
        var zip = new MemoryStream();
        using (var archive = new ZipArchive(zip, ZipArchiveMode.Create, true))
        using (var entry = new StreamWriter(archive.CreateEntry("lib/agent.txt").Open())) { entry.Write("new"); }
        // The build query answers 404 while version is null and that version otherwise; every
        // other request gets the zip bytes.
        using var server = new FakeServer(r => !r.StartsWith("GET /api/agent/build?") ? (200, zip.ToArray())
            : version is null ? (404, []) : Json($$"""{"version":"{{version}}"}"""));
        var directory = Directory.CreateTempSubdirectory().FullName;

        Assert.Null(await UpdateCoordinator.InstallAsync(server.Url, "m", directory));
        version = AgentBuild.Version;
        Assert.Null(await UpdateCoordinator.InstallAsync(server.Url, "m", directory));
        // Neither a missing build nor this build's own version may write anything into the
        // directory.
        Assert.Empty(Directory.GetFileSystemEntries(directory));

        version = "9.9.9";
        Assert.Equal(version, await UpdateCoordinator.InstallAsync(server.Url, "m", directory));
        Assert.Equal("new", File.ReadAllText(Path.Combine(directory, "lib", "agent.txt")));
    }
}
