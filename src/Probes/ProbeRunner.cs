using Monitor.Agent.Connection;
using Monitor.Shared.ServerInformation;

namespace Monitor.Agent.Probes;

// The agent side of probes: keep the server's requested targets, run the ones that are due,
// and report only what is new.
internal sealed class ProbeRunner
{
    private readonly IPortProber _prober;
    private readonly Func<string> _thisHostName;

    private List<ProbeRequest> _requests = [];
    private readonly Dictionary<string, ProbeResult> _results = new(StringComparer.Ordinal);
    private readonly Dictionary<string, DateTime> _lastRunUtc = new(StringComparer.Ordinal);

    // What was last sent - the same outcomes ride every report until something changes, so the
    // traffic is outcomes changing, not targets being checked.
    private string? _lastSentSignature;
    private string? _pendingSignature;
    private DateTime? _lastSentUtc;

    public ProbeRunner(IPortProber prober, Func<string> thisHostName)
    { _prober = prober; _thisHostName = thisHostName; }

    public int Count => _requests.Count;

    public TimeSpan? ShortestInterval => _requests.Count == 0
        ? null
        : TimeSpan.FromSeconds(_requests.Min(request => request.IntervalSeconds));

    // What the server says to check, sanitised to sane bounds.
    public void Assign(IEnumerable<ProbeRequest> requests)
    {
        // Port must be 1 to 65535, a host is needed unless ThisHost, and the key must be
        // non-empty. Duplicate keys keep the first. At most 50 are kept, the interval is at least
        // 15 s and the timeout is clamped to 1-30 s; an interval of 5 becomes 15, and a timeout of
        // 0 or 45 becomes 1 or 30.
        _requests = requests
            .Where(request => request.Port is >= 1 and <= ushort.MaxValue
                            && (request.ThisHost || !string.IsNullOrWhiteSpace(request.Host))
                            && !string.IsNullOrEmpty(request.Key))
            .DistinctBy(request => request.Key)
            .Take(50)
            .Select(request => new ProbeRequest
            {
                Key = request.Key, ThisHost = request.ThisHost, Host = request.Host, Port = request.Port,
                IntervalSeconds = Math.Max(request.IntervalSeconds, 15),
                TimeoutSeconds = Math.Clamp(request.TimeoutSeconds, 1, 30)
            })
            .ToList();

        // Anything we were told to drop stops being checked.
        var wanted = _requests.Select(request => request.Key).ToHashSet(StringComparer.Ordinal);
        // ToList copies the keys first, because removing from a dictionary while enumerating its
        // Keys throws.
        foreach (var key in _results.Keys.Where(key => !wanted.Contains(key)).ToList())
        { _results.Remove(key); }
        foreach (var key in _lastRunUtc.Keys.Where(key => !wanted.Contains(key)).ToList())
        { _lastRunUtc.Remove(key); }
    }

    // Run what is due, every target per its own interval. Null unless something is new or the
    // resend is due - timing here is observed, so one busy tick must not suppress an event.
    public async Task<ProbeResultInfo?> RunAsync(CollectorSchedule schedule, DateTime nowUtc)
    {
        if (_requests.Count == 0) { return null; }

        // A target that has never run passes null as its last run, so the schedule alone decides
        // whether it is due.
        var due = _requests.Where(request =>
            schedule.IsDue(_lastRunUtc.TryGetValue(request.Key, out var last) ? last : null, nowUtc,
                TimeSpan.FromSeconds(request.IntervalSeconds))).ToList();

        // Due targets are checked concurrently. CheckAsync turns prober exceptions into Failed, so
        // one target cannot fault WhenAll.
        var ran = await Task.WhenAll(due.Select(request => CheckAsync(request, nowUtc)));
        foreach (var result in ran)
        {
            _results[result.Key] = result;
            _lastRunUtc[result.Key] = nowUtc;
        }

        // Results come out in request order, so the signature stays stable across ticks. They
        // include targets that were not due this time.
        var results = _requests.Where(request => _results.ContainsKey(request.Key))
                                .Select(request => _results[request.Key]).ToList();
        if (results.Count == 0) { return null; }

        var signature = string.Join("|", results.Select(result => $"{result.Key}={result.Outcome}"));
        var changed = signature != _lastSentSignature;
        // Unchanged outcomes are still resent once the Ping interval has passed since the last
        // send.
        if (!changed && !schedule.IsDue(_lastSentUtc, nowUtc, schedule.Ping)) { return null; }

        // This becomes the last-sent signature only through Sent, so a send that fails is offered
        // again.
        _pendingSignature = signature;
        return new ProbeResultInfo { CollectedUtc = nowUtc, Results = results };
    }

    public void Sent(DateTime nowUtc)
    {
        _lastSentSignature = _pendingSignature;
        _lastSentUtc = nowUtc;
    }

    private async Task<ProbeResult> CheckAsync(ProbeRequest request, DateTime nowUtc)
    {
        var host = request.ThisHost ? _thisHostName() : request.Host;
        PortProbe probe;
        try
        { probe = await _prober.ConnectAsync(host, request.Port, TimeSpan.FromSeconds(request.TimeoutSeconds)); }
        catch (Exception)
        { probe = new PortProbe(ProbeOutcome.Failed, null); }

        return new ProbeResult
        {
            Key = request.Key, Host = host, Port = request.Port, Outcome = probe.Outcome,
            ConnectMilliseconds = probe.ConnectMilliseconds, CheckedUtc = nowUtc
        };
    }
}
