using System.Net;
using System.Net.Http.Json;

namespace Monitor.Client;

// An HTTP connection to the monitor server that rides out a server that is restarting or busy.
public class ResilientApiConnection : IDisposable
{
    private const int Attempts = 3;
    private static readonly TimeSpan Pause = TimeSpan.FromSeconds(2);

    protected HttpClient Http { get; }

    public ResilientApiConnection(string monitorUrl)
    {
        // DNS gives a bare host name, which means plain http on the default port.
        var url = monitorUrl.Contains("://") ? monitorUrl : $"http://{monitorUrl}";
        Http = new HttpClient { BaseAddress = new Uri(url.TrimEnd('/') + "/") };
    }

    // No answer and 5xx are tried again; any other failure throws with its status.
    internal async Task<HttpResponseMessage> SendAsync(HttpMethod method, string path, object? body = null)
    {
        for (var attempt = 1; ; attempt++)
        {
            try
            {
                var response = await Http.SendAsync(new HttpRequestMessage(method, path)
                    { Content = body is null ? null : JsonContent.Create(body) });
                if (response.IsSuccessStatusCode) { return response; }
                if ((int)response.StatusCode < 500 || attempt == Attempts)
                {
                    throw new MonitorApiException(response.StatusCode, $"{method} {path} answered {(int)response.StatusCode}");
                }
            }
            catch (Exception e) when (e is HttpRequestException or TaskCanceledException && attempt < Attempts) { }
            await Task.Delay(Pause);
        }
    }

    public void Dispose() => Http.Dispose();
}

public sealed class ResilientAuthApiConnection : ResilientApiConnection
{
    public ResilientAuthApiConnection(string monitorUrl, string agentKey) : base(monitorUrl)
    { Http.DefaultRequestHeaders.Authorization = new("Bearer", agentKey); }
}

public sealed class MonitorApiException(HttpStatusCode statusCode, string message) : Exception(message)
{
    public HttpStatusCode StatusCode { get; } = statusCode;
}
