using System.Text.Json.Serialization;

namespace Monitor.Shared.ServerInformation;

// A port the server asks this agent to check; ThisHost checks this machine by its own name.
public sealed class ProbeRequest
{
    public string Key { get; init; } = string.Empty;
    public bool ThisHost { get; init; }
    public string Host { get; init; } = string.Empty;
    public int Port { get; init; }
    public int IntervalSeconds { get; init; }
    public int TimeoutSeconds { get; init; }
}

public sealed class ProbeResult
{
    public string Key { get; init; } = string.Empty;
    public string Host { get; init; } = string.Empty;
    public int Port { get; init; }
    public ProbeOutcome Outcome { get; init; }
    public long? ConnectMilliseconds { get; init; }
    public DateTime CheckedUtc { get; init; }
}

public sealed class ProbeResultInfo
{
    public DateTime CollectedUtc { get; init; }
    public List<ProbeResult> Results { get; init; } = [];
}

// Sent by name, so that a report reads Open rather than 0.
[JsonConverter(typeof(JsonStringEnumConverter<ProbeOutcome>))]
public enum ProbeOutcome { Open, Refused, TimedOut, Failed }
