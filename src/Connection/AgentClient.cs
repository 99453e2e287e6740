using System.Net;
using System.Net.Http;
using System.Net.Sockets;
using Monitor.Agent.Installation;
using Monitor.Agent.Probes;
using Monitor.Agent.Services;
using Monitor.Agent.Updating;
using Monitor.Client;
using Monitor.Client.Internal;
using Monitor.Client.Internal.ServerInformation;
using Monitor.Shared.ServerInformation;
using Serilog;

namespace Monitor.Agent.Connection;

public class AgentClient
{
    public string MonitorUrl { get; private set; }
    public string AgentDirectory { get; private set; } = string.Empty;
    public string MachineName { get; init; }
    public bool Connected { get; protected set; }
    public Server Server { get; protected set; } = new();

    // The base beat is the fastest job anyone asked for; each job keeps its own clock.
    public TimeSpan Tick => CollectorSchedule.From(Server, _probes.ShortestInterval).Tick;

    private readonly AgentServices _services;
    private readonly IReadOnlyList<IScheduledCollector> _collectors;
    private ServerConfigurationFile _configuration = new();
    private string _configurationFile = string.Empty;

    private DateTime? _lastServerReadUtc;
    /// <summary>
    /// The host name is looked up on every ThisHost check, not once.
    /// </summary>
    private readonly ProbeRunner _probes = new(new PortProber(null), Dns.GetHostName);
    private bool _probesUnsupportedLogged;
    private readonly UpdateCoordinator _updates = new();

    internal AgentClient(AgentServices services, string? monitorUrl = null)
    {
        _services = services;
        MonitorUrl = monitorUrl ?? "";
        MachineName = Environment.MachineName;

        // Each job brings its own settle policy and its own schedule slot - that, and nothing
        // else, decides how often it runs.
        _collectors =
        [
            new ScheduledCollector<CurrentInfo>("Current", SendPolicy.Always, s => s.Ping, services.Current, (r, i) => r.SendAsync(i)),
            new ScheduledCollector<ResourceInfo>("Resource", SendPolicy.Always, s => s.Ping, services.Resource, (r, i) => r.SendAsync(i)),
            new ScheduledCollector<TaskInfo>("Task", SendPolicy.Always, s => s.Ping, services.Task, (r, i) => r.SendAsync(i)),
            new ScheduledCollector<MachineInfo>("Machine", SendPolicy.Always, s => s.Ping, services.Machine, (r, i) => r.SendAsync(i)),
            new ScheduledCollector<HardwareInfo>("Hardware", SendPolicy.OnChange, s => s.Inventory, services.Hardware, (r, i) => r.SendAsync(i)),
            new ScheduledCollector<SoftwareInfo>("Software", SendPolicy.OnChange, s => s.Inventory, services.Software, (r, i) => r.SendAsync(i)),
            new ScheduledCollector<ServiceInventoryInfo>("ServiceInventory", SendPolicy.OnChange, s => s.Ping, services.ServiceInventory, (r, i) => r.SendAsync(i)),
            new ScheduledCollector<ServiceStateInfo>("ServiceState", SendPolicy.OnChange, s => s.ServiceState, services.ServiceState, (r, i) => r.SendAsync(i))
        ];

        // This is logged once, at construction. Unavailable collectors stay in the list.
        var unavailable = _collectors.Where(c => !c.Available).Select(c => c.Name).ToList();
        if (unavailable.Count > 0)
        {
            Log.Warning("This platform has no collector for: {Types} - they will not be reported", string.Join(", ", unavailable));
        }
    }

    public async Task Connect()
    {
        string monitorUrl;
        if (string.IsNullOrEmpty(MonitorUrl))
        {
            // Where the file says - else the programme directory, so an installed service finds
            // it rather than looking in whatever its working directory happens to be. For a
            // console run the working directory IS the programme directory, so it changes nothing.
            AgentDirectory = AgentInstall.ProgramDirectory();
            _configurationFile = Path.Combine(AgentDirectory, ServerConfigurationFile.DefaultFileName);
            _configuration = LoadConfiguration(_configurationFile);

            // The configured address wins; otherwise DNS is asked for "monitor". An empty result
            // ends Connect with Connected still false.
            monitorUrl = string.IsNullOrEmpty(_configuration.Monitor) ? await ResolveMonitorByDns() : _configuration.Monitor;
            if (monitorUrl == string.Empty)
            {
                Log.Fatal("Failed to determine monitor server address. Exiting.");
                return;
            }
            // Enrol connects with the configuration, so it takes the address DNS found.
            _configuration.Monitor = monitorUrl;
        }
        else
        {
            // An explicit address skips reading the configuration file, but Enrol still saves
            // one, in the working directory.
            _configurationFile = ServerConfigurationFile.DefaultFileName;
            _configuration = new ServerConfigurationFile { Monitor = MonitorUrl, AgentSecret = "secret" };
            monitorUrl = _configuration.Monitor;
        }

        MonitorUrl = monitorUrl;

        // This repeats until the server definition is read. Each pass re-runs the update check
        // first.
        while (!Connected)
        {
            // Prove this is still the build the server has for our platform - restart into an
            // update when it is not, before doing any real work.
            await _updates.EnsureCurrentAsync(monitorUrl, MachineName, AgentDirectory);

            // Enrol once - and again whenever the recorded identity fails authentication, which
            // is what happens after the server's data has been removed.
            while (!_configuration.IsComplete)
            {
                try
                {
                    await Enrol(_configuration);
                    // The identity is re-read from the file Enrol just saved, so what is used is
                    // what persisted.
                    _configuration = ServerConfigurationFile.ReadFromFile(_configurationFile);
                }
                catch (Exception e)
                {
                    Log.Error(e, "Enrolment failed, retrying");
                    await Task.Delay(TimeSpan.FromSeconds(15));
                }
            }

            await Task.Delay(TimeSpan.FromSeconds(1));

            var repos = Agent(monitorUrl, _configuration.AgentKey);

            try
            {
                Server = await repos.GetAsync();
            }
            catch (MonitorApiException mae) when (mae.StatusCode == HttpStatusCode.Unauthorized)
            {
                Log.Warning("Server {ServerId} is no longer known to the service - enrolling again",
                    _configuration.ServerId);
                // Only the identity is dropped: without it the configuration is not complete, so
                // the next pass enrols again with the same address and secret.
                _configuration = new ServerConfigurationFile
                    { Monitor = _configuration.Monitor, AgentSecret = _configuration.AgentSecret };
                continue;
            }
            catch (Exception e)
            {
                Log.Error(e, "Startup failed - retrying");
                await Task.Delay(TimeSpan.FromSeconds(15));
                // Other failures keep the identity and retry after 15 s.
                continue;
            }

            Connected = true;
            WriteConnectedMarker();
        }
    }

    public async Task SendInfo()
    {
        // A local copy means the whole cycle uses one key, even if Connect replaces the
        // configuration meanwhile.
        var configuration = _configuration;
        var repos = Agent(MonitorUrl, configuration.AgentKey);

        var nowUtc = DateTime.UtcNow;

        // The server definition changes rarely, so it is read on connect and then refreshed now
        // and then - or at once when the server says it has changed.
        if (_lastServerReadUtc is not { } last
            || TimeSpan.FromMinutes(10) < (nowUtc - last)
            || Server.LastModificationUtc > last)
        {
            try
            {
                Server = await repos.GetAsync();
                // Probe assignments refresh together with the definition. A failure, including an
                // unauthorised one, is only logged here and leaves the read time unchanged, so the
                // next call retries.
                await RefreshProbes(repos);
                // The time is taken after the calls rather than from nowUtc, so the slow reads
                // count towards the 10 minutes.
                _lastServerReadUtc = DateTime.UtcNow;
            }
            catch (Exception e)
            {
                Log.Error(e, "Failed to refresh server definition");
            }
        }

        // The schedule is built after any refresh, so new intervals apply this cycle.
        var schedule = CollectorSchedule.From(Server, _probes.ShortestInterval);

        // Each job runs when its own schedule says so - the smallest unit, not the whole tick.
        await RunCollectors(_collectors, repos, schedule, nowUtc);

        // Probes run after all collectors. An unauthorised error from either propagates out of
        // SendInfo.
        await RunProbes(repos, schedule, nowUtc);
    }

    // Active port checks - on their own recency slot, independent of the server card.
    private async Task RefreshProbes(ApiAgentRepository repos)
    {
        try
        {
            _probes.Assign(await repos.GetPoliciesAsync(MachineName));
        }
        catch (Exception ex) when (IsUnauthorized(ex)) { throw; }
        catch (Exception ex) { Log.Warning(ex, "Could not read the port check requests"); }
    }

    // Probe results are journalled as measurements, not stored whole - one failed probe shaped
    // like a state change would record a baseline and then one "change" per ordinary blip.
    private async Task RunProbes(ApiAgentRepository repos, CollectorSchedule schedule, DateTime nowUtc)
    {
        try
        {
            var collected = await _probes.RunAsync(schedule, nowUtc);
            if (collected is null) { return; }

            await repos.SendAsync(collected);
            // This is marked sent only after SendAsync succeeds. A failed send leaves the old
            // signature, so the same outcomes go again next cycle.
            _probes.Sent(nowUtc);
        }
        catch (Exception ex) when (IsUnauthorized(ex)) { throw; }
        catch (Exception ex) { Log.Warning(ex, "Port checks failed this cycle - skipping them"); }
    }

    /// <summary>
    /// Both the client's own exception and a raw HTTP exception with status 401 count.
    /// </summary>
    private static bool IsUnauthorized(Exception x) => x is MonitorApiException { StatusCode: HttpStatusCode.Unauthorized }
                                                     or HttpRequestException { StatusCode: HttpStatusCode.Unauthorized };

    // Run each collector that is due, in order - the shortest job waits for nothing but itself.
    internal static async Task RunCollectors(IEnumerable<IScheduledCollector> collectors,
        ApiAgentRepository repos, CollectorSchedule schedule, DateTime nowUtc)
    {
        // Collectors run one after another, so a slow one delays the rest of this cycle.
        foreach (var collector in collectors)
        {
            await RunGuarded(collector, repos, schedule, nowUtc);
        }
    }

    // One check failing - a slow disk query, a WMI wobble - must not block reporting from the others.
    private static async Task RunGuarded(IScheduledCollector collector, ApiAgentRepository repos,
        CollectorSchedule schedule, DateTime nowUtc)
    {
        try { await collector.SendDueAsync(repos, schedule, nowUtc); }
        catch (Exception ex) when (IsUnauthorized(ex)) { throw; } // identity lost - let Connect re-enrol
        catch (Exception ex) { Log.Error(ex, "Failed to collect {Collector}", collector.Name); }
    }

    //*************************************************************************************************************

    private async Task Enrol(ServerConfigurationFile configuration)
    {
        Log.Information("Enrolling {MachineName} with {Monitor}", MachineName, configuration.Monitor);

        using var connection = new ResilientApiConnection(configuration.Monitor);
        var repos = new ApiAgentRepository(connection);

        var response = await repos.RegisterAsync(MachineName, configuration.AgentSecret);

        configuration.ServerId = response.ServerId;
        configuration.AgentKey = response.AgentKey;
        // The file is saved before returning, which Connect's re-read relies on.
        configuration.SaveToFile(_configurationFile);

        Log.Information("Enrolled as server {ServerId}", response.ServerId);
    }

    private ResilientAuthApiConnection? _connection;
    private ApiAgentRepository? _agent;
    private string _agentUrl = string.Empty;
    private string _agentKey = string.Empty;

    // Built on first use, and rebuilt only if the address or key changes.
    private ApiAgentRepository Agent(string monitorUrl, string agentKey)
    {
        // The repository is reused while address and key match.
        if (_agent is not null && _agentUrl == monitorUrl && _agentKey == agentKey) { return _agent; }

        // The previous connection is disposed before it is replaced.
        _connection?.Dispose();
        _connection = new ResilientAuthApiConnection(monitorUrl, agentKey);
        _agentUrl = monitorUrl;
        _agentKey = agentKey;
        return _agent = new ApiAgentRepository(_connection);
    }

    private static ServerConfigurationFile LoadConfiguration(string fullFileName)
    {
        if (!File.Exists(fullFileName))
        {
            Log.Information("No configuration file - this agent has not enrolled yet");
            return new ServerConfigurationFile();
        }

        try
        {
            // An unreadable file is treated as not enrolled, which leads to a fresh enrolment.
            var configuration = ServerConfigurationFile.ReadFromFile(fullFileName);
            Log.Information("Loaded {FileName}", fullFileName);
            return configuration;
        }
        catch (Exception e)
        {
            Log.Warning(e, "Could not read {FileName} - enrolling again", fullFileName);
            return new ServerConfigurationFile();
        }
    }

    // Leaves a mark that this build has connected.
    private static void WriteConnectedMarker()
    {
        try
        {
            var path = UpdatePaths.ConnectedMarker(AgentBuild.Version);
            Directory.CreateDirectory(Path.GetDirectoryName(path)!);
            // The "o" format writes a round-trip ISO 8601 UTC time.
            File.WriteAllText(path, DateTime.UtcNow.ToString("o"));
        }
        catch (Exception e)
        {
            Log.Warning(e, "Could not write the connected marker");
        }
    }

    private static async Task<string> ResolveMonitorByDns()
    {
        try
        {
            // This returns the resolved host name, not an address or URL. Both catches return
            // empty, which Connect treats as fatal.
            var hostEntry = await Dns.GetHostEntryAsync("monitor");
            Log.Information("Found monitor via DNS: {HostName}", hostEntry.HostName);
            return hostEntry.HostName;
        }
        catch (SocketException se)
        {
            Log.Warning(se.SocketErrorCode == SocketError.HostNotFound
                ? "No dns entry found for monitor"
                : "Unknown DNS error: " + se.Message);
            return string.Empty;
        }
        catch (Exception e)
        {
            Log.Warning(e, "DNS lookup for monitor failed");
            return string.Empty;
        }
    }
}
