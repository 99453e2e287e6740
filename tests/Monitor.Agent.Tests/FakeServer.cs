/*
 * Runs a real HTTP listener on a free loopback port and answers every request with the status and
 * body that the supplied function picks for it. A background loop accepts one request at a time,
 * records it and hands that same string to the function. The loop is never awaited, so it keeps
 * serving until the listener is closed.
 */
using System.Net;
using System.Net.Sockets;
using System.Text;

namespace Monitor.Agent.Tests;

// The monitor server's place in the tests; each request is kept as "METHOD path authorization body".
internal sealed class FakeServer : IDisposable
{
    private readonly HttpListener _listener = new();
    public string Url { get; }
    public List<string> Requests { get; } = [];

    public FakeServer(Func<string, (int Status, byte[] Body)> answer)
    {
        // Binding to port 0 lets the system choose a free port, which is released before the HTTP
        // listener claims the same URL.
        var free = new TcpListener(IPAddress.Loopback, 0);
        free.Start();
        Url = $"http://127.0.0.1:{((IPEndPoint)free.LocalEndpoint).Port}/";
        free.Stop();
        _listener.Prefixes.Add(Url);
        _listener.Start();
        _ = Task.Run(async () =>
        {
            while (true)
            {
                var context = await _listener.GetContextAsync();
                var request = $"{context.Request.HttpMethod} {context.Request.Url!.PathAndQuery} {context.Request.Headers["Authorization"]} "
                              + new StreamReader(context.Request.InputStream).ReadToEnd();
                // The lock is needed because the loop runs on a thread-pool task while the test
                // reads this list.
                lock (Requests) { Requests.Add(request); }
                var (status, body) = answer(request);
                context.Response.StatusCode = status;
                await context.Response.OutputStream.WriteAsync(body);
                context.Response.Close();
            }
        });
    }

    /// <summary>
    /// Always answers with status 200 and the text encoded as UTF-8.
    /// </summary>
    public static (int, byte[]) Json(string json) => (200, Encoding.UTF8.GetBytes(json));

    public void Dispose() => _listener.Close();
}
