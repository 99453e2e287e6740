/*
 * Holds the agent's server address, its enrolment secret, and the server id and key it was given,
 * read from and written to a JSON file. IsComplete tells whether a connection has what it needs,
 * and it does not look at the secret.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Monitor.Client.Internal.ServerInformation;

// Where the monitor server is and who this agent is to it, kept as JSON beside the programme.
public sealed class ServerConfigurationFile
{
    public const string DefaultFileName = "monitor.json";
    private static readonly JsonSerializerOptions Indented = new() { WriteIndented = true };

    public string Monitor { get; set; } = string.Empty;
    public string AgentSecret { get; set; } = string.Empty;
    public string ServerId { get; set; } = string.Empty;
    public string AgentKey { get; set; } = string.Empty;

    [JsonIgnore]
    public bool IsComplete => !string.IsNullOrEmpty(Monitor) && !string.IsNullOrEmpty(ServerId) && !string.IsNullOrEmpty(AgentKey);

    /// <summary>
    /// A file holding JSON null gives a fresh, incomplete instance rather than null.
    /// </summary>
    public static ServerConfigurationFile ReadFromFile(string path) =>
        JsonSerializer.Deserialize<ServerConfigurationFile>(File.ReadAllText(path)) ?? new();

    public void SaveToFile(string path) => File.WriteAllText(path, JsonSerializer.Serialize(this, Indented));
}
