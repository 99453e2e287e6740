/*
 * Checks whether a TCP port takes a connection and maps the result to a ProbeOutcome, with a
 * connect time only when the port is open.
 */
using System.Diagnostics;
using System.Net.Sockets;
using Monitor.Shared.ServerInformation;
using Serilog;

namespace Monitor.Agent.Probes;

internal interface IPortProber
{
    Task<PortProbe> ConnectAsync(string host, int port, TimeSpan timeout);
}

internal sealed record PortProbe(ProbeOutcome Outcome, long? ConnectMilliseconds);

// A real TCP connect, bounded by the request's timeout.
internal sealed class PortProber(ILogger? log) : IPortProber
{
    public async Task<PortProbe> ConnectAsync(string host, int port, TimeSpan timeout)
    {
        using var client = new TcpClient();
        // The token cancels the connect once the timeout passes, which surfaces as
        // OperationCanceledException and so as TimedOut.
        using var cancel = new CancellationTokenSource(timeout);
        var watch = Stopwatch.StartNew();
        try
        {
            await client.ConnectAsync(host, port, cancel.Token);
            // The elapsed time includes name resolution as well as the handshake, since the host
            // is passed as a name.
            return new PortProbe(ProbeOutcome.Open, watch.ElapsedMilliseconds);
        }
        catch (OperationCanceledException) { return new PortProbe(ProbeOutcome.TimedOut, null); }
        catch (SocketException e) when (e.SocketErrorCode == SocketError.ConnectionRefused)
        { return new PortProbe(ProbeOutcome.Refused, null); }
        catch (Exception e)
        {
            // Such as a host name that does not resolve.
            log?.Debug(e, "Port check of {Host}:{Port} failed", host, port);
            return new PortProbe(ProbeOutcome.Failed, null);
        }
    }
}
