/*
 * Checks how ProbeRunner filters and limits probe requests, when it reports results against the
 * server's ping interval, and whether PortProber tells an open port from a refused one. The first
 * two tests use FakeProber, which records each request and needs no network. The last test uses a
 * real loopback socket.
 */
using System.Net;
using System.Net.Sockets;
using Monitor.Agent.Connection;
using Monitor.Agent.Probes;
using Monitor.Shared.ServerInformation;

namespace Monitor.Agent.Tests;

public sealed class ProbeTests
{
    /// <summary>
    /// A fixed UTC start makes each run time an exact number of seconds after it.
    /// </summary>
    private static readonly DateTime Start = new(2026, 1, 1, 0, 0, 0, DateTimeKind.Utc);

    // Answers each port with the outcome the test sets, and keeps what it was asked.
    private sealed class FakeProber : IPortProber
    {
        public Dictionary<int, ProbeOutcome> Outcomes { get; } = [];
        public List<string> Asked { get; } = [];

        public Task<PortProbe> ConnectAsync(string host, int port, TimeSpan timeout)
        {
            // Stores the host, port and timeout in seconds so tests can see the values after
            // clamping.
            lock (Asked) { Asked.Add($"{host}:{port}/{timeout.TotalSeconds}"); }
            // A port with no outcome set reports Refused with no connect time.
            return Task.FromResult(new PortProbe(Outcomes.GetValueOrDefault(port, ProbeOutcome.Refused), null));
        }
    }

    [Fact]
    public async Task Assign_KeepsOnlySaneRequestsWithinBounds()
    {
        var prober = new FakeProber();
        var runner = new ProbeRunner(prober, () => "me");
        // Of these 66 requests, the second "a" is dropped as a duplicate key. Port 0, the missing
        // host and the empty key are dropped too. The self probe goes to "me" with its 45 s
        // timeout capped at 30, and the zero timeout becomes 1. Only 48 of the 60 "n" requests fit
        // under the limit of 50.
        runner.Assign([
            new ProbeRequest { Key = "a", Host = "h", Port = 80, IntervalSeconds = 5, TimeoutSeconds = 0 },
            new ProbeRequest { Key = "a", Host = "h", Port = 81, IntervalSeconds = 60, TimeoutSeconds = 5 },
            new ProbeRequest { Key = "self", ThisHost = true, Port = 22, IntervalSeconds = 60, TimeoutSeconds = 45 },
            new ProbeRequest { Key = "zero", Host = "h", Port = 0 },
            new ProbeRequest { Key = "nohost", Port = 80 },
            new ProbeRequest { Key = "", Host = "h", Port = 80 },
            .. Enumerable.Range(0, 60).Select(i => new ProbeRequest { Key = $"n{i}", Host = "n", Port = 1 })
        ]);

        // One run fills prober.Asked with the host and timeout actually used.
        await runner.RunAsync(CollectorSchedule.From(new Server(), runner.ShortestInterval), Start);

        Assert.Equal(50, runner.Count);
        Assert.Equal(TimeSpan.FromSeconds(15), runner.ShortestInterval);
        // The "n" probes are left out, and Order makes the check ignore the order in which probes
        // ran.
        Assert.Equal(["h:80/1", "me:22/30"], prober.Asked.Where(a => !a.StartsWith("n:")).Order());
    }

    [Fact]
    public async Task RunAsync_SendsOnlyChangesUntilPingPasses_AndOffersAFailedSendAgain()
    {
        var prober = new FakeProber();
        var runner = new ProbeRunner(prober, () => "me");
        runner.Assign([new ProbeRequest { Key = "a", Host = "h", Port = 1, IntervalSeconds = 15, TimeoutSeconds = 1 }]);
        var schedule = CollectorSchedule.From(new Server { PingSeconds = 60 }, runner.ShortestInterval);

        Assert.NotNull(await runner.RunAsync(schedule, Start));
        // Still reported, because nothing has been marked sent yet.
        Assert.NotNull(await runner.RunAsync(schedule, Start.AddSeconds(15)));
        runner.Sent(Start.AddSeconds(15));
        // Refused is unchanged since the send at 15 s, so nothing is due.
        Assert.Null(await runner.RunAsync(schedule, Start.AddSeconds(30)));
        prober.Outcomes[1] = ProbeOutcome.Open;
        Assert.Equal(ProbeOutcome.Open, (await runner.RunAsync(schedule, Start.AddSeconds(45)))!.Results.Single().Outcome);
        runner.Sent(Start.AddSeconds(45));
        // Only 45 s have passed since the last send, which is under the 60 s ping, so the
        // unchanged result is held back.
        Assert.Null(await runner.RunAsync(schedule, Start.AddSeconds(90)));
        // At 105 s, 60 s have passed since the last send, so the result goes out even though it
        // has not changed.
        Assert.NotNull(await runner.RunAsync(schedule, Start.AddSeconds(105)));
    }

    [Fact]
    public async Task PortProber_TellsAnOpenPortFromARefusedOne()
    {
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        var port = ((IPEndPoint)listener.LocalEndpoint).Port;
        var prober = new PortProber(null);

        var open = await prober.ConnectAsync("127.0.0.1", port, TimeSpan.FromSeconds(5));
        listener.Stop();
        // After Stop, the same port refuses the connection, and no connect time is given.
        var refused = await prober.ConnectAsync("127.0.0.1", port, TimeSpan.FromSeconds(5));

        Assert.Equal(ProbeOutcome.Open, open.Outcome);
        Assert.NotNull(open.ConnectMilliseconds);
        Assert.Equal(new PortProbe(ProbeOutcome.Refused, null), refused);
    }
}
