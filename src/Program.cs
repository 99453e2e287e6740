using Monitor.Agent.Connection;
using Monitor.Agent.Services;
using Serilog;

Log.Logger = new LoggerConfiguration().WriteTo.Console().CreateLogger();

// The monitor address, if given; else the configuration file, else DNS.
var monitorUrl = args.Length > 0 ? args[0] : null;
var services = AgentServices.ForThisPlatform();

while (true)
{
    // A new client connects afresh, enrolling again when the server no longer knows this agent.
    var client = new AgentClient(services, monitorUrl);
    await client.Connect();
    if (!client.Connected) { return 1; }

    try
    {
        while (true)
        {
            await client.SendInfo();
            await Task.Delay(client.Tick);
        }
    }
    catch (Exception e)
    {
        Log.Warning(e, "The server no longer accepts this agent - connecting again");
    }
}
