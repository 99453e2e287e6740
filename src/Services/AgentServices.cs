/*
 * Holds one optional collector delegate per report kind. On Linux every slot is filled from
 * LinuxCollectors; on any other platform all of them stay null, so callers have to treat null as
 * not available.
 */
using Monitor.Shared.ServerInformation;

namespace Monitor.Agent.Services;

// One collector for each kind of report; null where this platform has none.
internal sealed class AgentServices
{
    public Func<CurrentInfo>? Current { get; init; }
    public Func<ResourceInfo>? Resource { get; init; }
    public Func<TaskInfo>? Task { get; init; }
    public Func<MachineInfo>? Machine { get; init; }
    public Func<HardwareInfo>? Hardware { get; init; }
    public Func<SoftwareInfo>? Software { get; init; }
    public Func<ServiceInventoryInfo>? ServiceInventory { get; init; }
    public Func<ServiceStateInfo>? ServiceState { get; init; }

    /// <summary>
    /// Each property is set to a method group, so nothing is read from the machine until a delegate
    /// is called.
    /// </summary>
    public static AgentServices ForThisPlatform() => OperatingSystem.IsLinux()
        ? new AgentServices
        {
            Current = LinuxCollectors.Current, Resource = LinuxCollectors.Resource, Task = LinuxCollectors.Task,
            Machine = LinuxCollectors.Machine, Hardware = LinuxCollectors.Hardware, Software = LinuxCollectors.Software,
            ServiceInventory = LinuxCollectors.ServiceInventory, ServiceState = LinuxCollectors.ServiceState
        }
        : new AgentServices();
}
