using System.Text.Json;
using Monitor.Client.Internal;

namespace Monitor.Agent.Connection;

internal interface IScheduledCollector
{
    string Name { get; }
    bool Available { get; }
    Task SendDueAsync(ApiAgentRepository repos, CollectorSchedule schedule, DateTime nowUtc);
}

// Always sends every due slot; OnChange only what differs from what was last sent.
internal enum SendPolicy { Always, OnChange }

internal sealed class ScheduledCollector<T>(string name, SendPolicy policy, Func<CollectorSchedule, TimeSpan> slot,
    Func<T>? collect, Func<ApiAgentRepository, T, Task> send) : IScheduledCollector
{
    private DateTime? _lastRunUtc;
    private string? _lastSentJson;

    public string Name => name;
    public bool Available => collect is not null;

    public async Task SendDueAsync(ApiAgentRepository repos, CollectorSchedule schedule, DateTime nowUtc)
    {
        if (collect is null || !schedule.IsDue(_lastRunUtc, nowUtc, slot(schedule))) { return; }

        var info = collect();
        var json = JsonSerializer.Serialize(info);
        if (policy == SendPolicy.Always || json != _lastSentJson)
        {
            await send(repos, info);
            _lastSentJson = json;
        }
        // Only a run that got through counts, so a send that fails is offered again next tick.
        _lastRunUtc = nowUtc;
    }
}
