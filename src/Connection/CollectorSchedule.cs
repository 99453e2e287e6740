using Monitor.Shared.ServerInformation;

namespace Monitor.Agent.Connection;

// The intervals the server asked for, and the beat that serves them all.
internal sealed class CollectorSchedule
{
    public TimeSpan Ping { get; init; }
    public TimeSpan Inventory { get; init; }
    public TimeSpan ServiceState { get; init; }
    public TimeSpan Tick { get; init; }

    public static CollectorSchedule From(Server server, TimeSpan? probeInterval)
    {
        var ping = TimeSpan.FromSeconds(server.PingSeconds);
        var inventory = TimeSpan.FromSeconds(server.InventorySeconds);
        var serviceState = TimeSpan.FromSeconds(server.ServiceStateSeconds);
        TimeSpan[] slots = [ping, inventory, serviceState, probeInterval ?? TimeSpan.MaxValue];
        return new CollectorSchedule { Ping = ping, Inventory = inventory, ServiceState = serviceState, Tick = slots.Min() };
    }

    // Never run, or the interval has passed.
    public bool IsDue(DateTime? lastUtc, DateTime nowUtc, TimeSpan interval) =>
        lastUtc is not { } last || nowUtc - last >= interval;
}
