namespace Monitor.Shared.ServerInformation;

// The server's definition of this agent's schedule. The defaults give a schedule before the
// first connection has read the real one.
public sealed class Server
{
    public DateTime LastModificationUtc { get; init; }
    public int PingSeconds { get; init; } = 60;
    public int InventorySeconds { get; init; } = 3600;
    public int ServiceStateSeconds { get; init; } = 60;
}
