/*
 * Reads this Linux machine's state into the shared report types: load and uptime, memory and fixed
 * drives, processes, machine and CPU facts, installed dpkg packages and service states. Each
 * method reads afresh on each call and keeps no state. The two service reports share one parse of
 * `service --status-all`, and the memory figures share one parse of /proc/meminfo.
 */
using System.Diagnostics;
using System.Globalization;
using System.Runtime.InteropServices;
using Monitor.Agent.Updating;
using Monitor.Shared.ServerInformation;

namespace Monitor.Agent.Services;

// This machine's readings, from /proc, the drives, the processes, dpkg and `service`.
internal static class LinuxCollectors
{
    public static CurrentInfo Current() => new()
    {
        UptimeSeconds = Environment.TickCount64 / 1000,
        LoadAverage = double.Parse(File.ReadAllText("/proc/loadavg").Split(' ')[0], CultureInfo.InvariantCulture)
    };

    public static ResourceInfo Resource() => new()
    {
        MemoryTotalBytes = MemInfo("MemTotal"),
        MemoryAvailableBytes = MemInfo("MemAvailable"),
        Disks = DriveInfo.GetDrives().Where(d => d.IsReady && d.DriveType == DriveType.Fixed)
            .Select(d => new DiskInfo(d.Name, d.TotalSize, d.AvailableFreeSpace)).ToList()
    };

    public static TaskInfo Task() => new()
    {
        Tasks = Process.GetProcesses().Select(p => new TaskEntry(p.Id, p.ProcessName, p.WorkingSet64)).ToList()
    };

    public static MachineInfo Machine() => new()
    {
        MachineName = Environment.MachineName, OperatingSystem = RuntimeInformation.OSDescription,
        Architecture = RuntimeInformation.OSArchitecture.ToString(), ProcessorCount = Environment.ProcessorCount,
        AgentVersion = AgentBuild.Version
    };

    public static HardwareInfo Hardware() => new()
    {
        Processor = File.ReadLines("/proc/cpuinfo").Where(l => l.StartsWith("model name"))
            .Select(l => l[(l.IndexOf(':') + 1)..].Trim()).FirstOrDefault() ?? string.Empty,
        ProcessorCount = Environment.ProcessorCount,
        MemoryTotalBytes = MemInfo("MemTotal")
    };

    // Each paragraph of the status file is one package; only those whose status ends "installed" count.
    public static SoftwareInfo Software() => new()
    {
        Packages = File.ReadAllText("/var/lib/dpkg/status").Split("\n\n", StringSplitOptions.RemoveEmptyEntries)
            .Select(p => p.Split('\n').Where(l => !l.StartsWith(' ') && l.Contains(": ")).ToDictionary(l => l[..l.IndexOf(':')], l => l[(l.IndexOf(':') + 2)..]))
            .Where(f => f.TryGetValue("Status", out var s) && s.EndsWith(" installed") && f.ContainsKey("Package"))
            .Select(f => new PackageEntry(f["Package"], f.GetValueOrDefault("Version", string.Empty))).ToList()
    };

    public static ServiceInventoryInfo ServiceInventory() => new() { Services = Services().Select(s => s.Name).ToList() };

    public static ServiceStateInfo ServiceState() => new() { Services = Services() };

    // Lines such as " [ + ]  cron"; `service` writes the [ ? ] ones to standard error.
    private static List<ServiceEntry> Services()
    {
        using var process = Process.Start(new ProcessStartInfo("service", "--status-all")
            { RedirectStandardOutput = true, RedirectStandardError = true })!;
        // Standard error is read in the background while standard output is read to the end, so
        // neither pipe fills and stalls the child.
        var error = process.StandardError.ReadToEndAsync();
        var lines = process.StandardOutput.ReadToEnd().Split('\n').Concat(error.Result.Split('\n'));
        process.WaitForExit();
        return lines.Where(l => l.Contains(" ]  "))
            .Select(l => new ServiceEntry(l[(l.IndexOf(']') + 1)..].Trim(), l.Trim()[2] switch
            {
                '+' => "running", '-' => "stopped", _ => "unknown"
            }))
            .OrderBy(s => s.Name, StringComparer.Ordinal).ToList();
    }

    /// <summary>
    /// The value is the first number after "Field:", in kB, times 1024, so "MemTotal:  16384 kB"
    /// gives 16777216.
    /// </summary>
    private static long MemInfo(string field) => 1024 * long.Parse(File.ReadLines("/proc/meminfo")
        .First(l => l.StartsWith(field + ":"))[(field.Length + 1)..].Trim().Split(' ')[0]);
}
