/*
 * Checks CollectorSchedule and ScheduledCollector at fixed offsets from Start, with a schedule of
 * 10 s ping, 60 s inventory and 30 s service state. It then runs every Linux collector on the test
 * machine itself.
 */
using Monitor.Agent.Connection;
using Monitor.Agent.Services;
using Monitor.Shared.ServerInformation;

namespace Monitor.Agent.Tests;

public sealed class CollectorTests
{
    private static readonly DateTime Start = new(2026, 1, 1, 0, 0, 0, DateTimeKind.Utc);
    /// <summary>
    /// With no probe interval, the tick is the smallest of 10, 60 and 30 seconds, which is 10.
    /// </summary>
    private static readonly CollectorSchedule Schedule =
        CollectorSchedule.From(new Server { PingSeconds = 10, InventorySeconds = 60, ServiceStateSeconds = 30 }, null);

    [Fact]
    public void Schedule_TicksAtTheShortestIntervalAndIsDueOnceItHasPassed()
    {
        Assert.Equal(TimeSpan.FromSeconds(10), Schedule.Tick);
        // The default Server gives 60, 3600 and 60 seconds, so a 5-second probe interval sets the
        // tick.
        Assert.Equal(TimeSpan.FromSeconds(5), CollectorSchedule.From(new Server(), TimeSpan.FromSeconds(5)).Tick);
        Assert.True(Schedule.IsDue(null, Start, Schedule.Ping));
        Assert.False(Schedule.IsDue(Start, Start.AddSeconds(9), Schedule.Ping));
        Assert.True(Schedule.IsDue(Start, Start.AddSeconds(10), Schedule.Ping));
    }

    [Fact]
    public async Task OnChange_SendsOnceUntilTheContentChanges_AndAFailedSendGoesAgainNextTick()
    {
        var (value, fail, sent) = ("a", false, new List<string>());
        var collector = new ScheduledCollector<string>("x", SendPolicy.OnChange, s => s.Ping, () => value,
            (_, v) => fail ? throw new HttpRequestException() : Task.Run(() => sent.Add(v)));

        // At Start the collector has never run, so "a" is sent; ten seconds later "a" is unchanged
        // and is not sent again.
        await collector.SendDueAsync(null!, Schedule, Start);
        await collector.SendDueAsync(null!, Schedule, Start.AddSeconds(10));
        (value, fail) = ("b", true);
        // At 20 s "b" is due and has changed, but the send throws, so neither the run time nor the
        // content is recorded.
        await Assert.ThrowsAsync<HttpRequestException>(() => collector.SendDueAsync(null!, Schedule, Start.AddSeconds(20)));
        fail = false;
        // At 21 s the slot is due again, because the last recorded run is still at 10 s, so "b" is
        // now sent.
        await collector.SendDueAsync(null!, Schedule, Start.AddSeconds(21));

        Assert.Equal(["a", "b"], sent);
    }

    [Fact]
    public async Task Always_SendsTheSameContentOnEveryDueSlotOfItsOwn()
    {
        var sent = 0;
        var collector = new ScheduledCollector<string>("x", SendPolicy.Always, s => s.Inventory, () => "a",
            (_, _) => Task.FromResult(++sent));

        // Against the 60-second inventory slot, 0 is a first run, 30 and 59 are too early, and 60
        // is due again, which makes two sends.
        foreach (var seconds in new[] { 0, 30, 59, 60 }) { await collector.SendDueAsync(null!, Schedule, Start.AddSeconds(seconds)); }

        Assert.Equal(2, sent);
    }

    [Fact]
    public void EachCollector_ReadsThisMachine()
    {
        var services = AgentServices.ForThisPlatform();
        var resource = services.Resource!();

        Assert.True(services.Current!().UptimeSeconds > 0);
        Assert.InRange(resource.MemoryAvailableBytes, 1, resource.MemoryTotalBytes);
        Assert.Contains(resource.Disks, d => d.Name == "/" && d.FreeBytes > 0);
        Assert.Contains(services.Task!().Tasks, t => t.Id == Environment.ProcessId && t.MemoryBytes > 0);
        Assert.Equal(Environment.MachineName, services.Machine!().MachineName);
        Assert.NotEmpty(services.Hardware!().Processor);
        Assert.Contains(services.Software!().Packages, p => p.Name == "dpkg" && p.Version != "");
        Assert.NotEmpty(services.ServiceState!().Services);
        Assert.Equal(services.ServiceInventory!().Services, services.ServiceState!().Services.Select(s => s.Name));
    }
}
