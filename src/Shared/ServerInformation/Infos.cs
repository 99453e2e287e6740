/*
 * Defines the payloads the collectors produce and the agent posts as JSON, each one posted under
 * its class name. The classes use init-only properties that default to empty lists and strings.
 * The small records each hold one disk, process, package or service.
 */
namespace Monitor.Shared.ServerInformation;

// What the collectors report. The OnChange ones carry no time, so that equal content compares equal.
public sealed class CurrentInfo
{
    public long UptimeSeconds { get; init; }
    public double LoadAverage { get; init; }
}

public sealed class ResourceInfo
{
    public long MemoryTotalBytes { get; init; }
    public long MemoryAvailableBytes { get; init; }
    /// <summary>
    /// This defaults to an empty list, so a reading with no fixed drives still serialises as []
    /// rather than null.
    /// </summary>
    public List<DiskInfo> Disks { get; init; } = [];
}

public sealed record DiskInfo(string Name, long TotalBytes, long FreeBytes);

public sealed class TaskInfo
{
    public List<TaskEntry> Tasks { get; init; } = [];
}

/// <summary>
/// MemoryBytes is filled from the process's working set.
/// </summary>
public sealed record TaskEntry(int Id, string Name, long MemoryBytes);

public sealed class MachineInfo
{
    public string MachineName { get; init; } = string.Empty;
    public string OperatingSystem { get; init; } = string.Empty;
    public string Architecture { get; init; } = string.Empty;
    public int ProcessorCount { get; init; }
    public string AgentVersion { get; init; } = string.Empty;
}

public sealed class HardwareInfo
{
    public string Processor { get; init; } = string.Empty;
    public int ProcessorCount { get; init; }
    public long MemoryTotalBytes { get; init; }
}

public sealed class SoftwareInfo
{
    public List<PackageEntry> Packages { get; init; } = [];
}

public sealed record PackageEntry(string Name, string Version);

public sealed class ServiceInventoryInfo
{
    public List<string> Services { get; init; } = [];
}

public sealed class ServiceStateInfo
{
    public List<ServiceEntry> Services { get; init; } = [];
}

// State is running, stopped or unknown.
public sealed record ServiceEntry(string Name, string State);
