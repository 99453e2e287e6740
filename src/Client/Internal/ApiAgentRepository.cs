/*
 * Wraps the agent's calls to the monitor server's api/agent routes in typed methods over one
 * ResilientApiConnection. Calls that return JSON go through Read, which sends through the
 * connection, so a failing status arrives as MonitorApiException, and then deserialises the body.
 * Reports are posted to a path named after the info type. A build is fetched in two steps:
 * GetBuildVersionAsync gets the version, then DownloadBuildAsync streams that version's file to
 * disk.
 */
using System.Net;
using System.Net.Http.Json;
using Monitor.Shared.ServerInformation;

namespace Monitor.Client.Internal;

// The agent's calls to the monitor server.
public sealed class ApiAgentRepository(ResilientApiConnection connection)
{
    public Task<AgentRegistration> RegisterAsync(string machineName, string secret) =>
        Read<AgentRegistration>(HttpMethod.Post, "api/agent/register", new { machineName, secret });

    public Task<Server> GetAsync() => Read<Server>(HttpMethod.Get, "api/agent/server");

    public Task<List<ProbeRequest>> GetPoliciesAsync(string machineName) =>
        Read<List<ProbeRequest>>(HttpMethod.Get, $"api/agent/probes?machine={Uri.EscapeDataString(machineName)}");

    // The report's address is the info type's name.
    public async Task SendAsync<T>(T info) =>
        (await connection.SendAsync(HttpMethod.Post, $"api/agent/report/{typeof(T).Name}", info)).Dispose();

    // Null when the server has no build for this platform.
    public async Task<string?> GetBuildVersionAsync(string platform, string machineName)
    {
        try
        {
            // A 404 from the build route reaches here as MonitorApiException from the connection
            // and becomes null; every other failing status still throws.
            return (await Read<AgentBuildVersion>(HttpMethod.Get,
                $"api/agent/build?platform={Uri.EscapeDataString(platform)}&machine={Uri.EscapeDataString(machineName)}")).Version;
        }
        catch (MonitorApiException e) when (e.StatusCode == HttpStatusCode.NotFound) { return null; }
    }

    public async Task DownloadBuildAsync(string platform, string version, string fileName)
    {
        using var response = await connection.SendAsync(HttpMethod.Get, $"api/agent/build/{platform}/{version}");
        await using var file = File.Create(fileName);
        await response.Content.CopyToAsync(file);
    }

    private async Task<T> Read<T>(HttpMethod method, string path, object? body = null)
    {
        // The response lives until its body has been read; a body that reads as JSON null throws,
        // carrying the response's status.
        using var response = await connection.SendAsync(method, path, body);
        return await response.Content.ReadFromJsonAsync<T>()
               ?? throw new MonitorApiException(response.StatusCode, $"{method} {path} answered nothing");
    }
}

public sealed record AgentRegistration(string ServerId, string AgentKey);

public sealed record AgentBuildVersion(string Version);
