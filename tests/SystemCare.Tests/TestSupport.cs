using System.Net;
using System.Net.Sockets;

// The tests share the app folders under the test output, the PATH and the settings file.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace GardeLia.SystemCare.Tests;

/// <summary>Collects progress reports as they are made, on the reporting thread.</summary>
public sealed class ProgressLog<T> : IProgress<T>
{
    public List<T> Items { get; } = [];
    public void Report(T value) { lock (Items) Items.Add(value); }
}

/// <summary>Serves fixed bodies by path on a free 127.0.0.1 port; any other path answers 404.</summary>
public sealed class LocalServer : IDisposable
{
    private readonly HttpListener _listener = new();

    public LocalServer(Dictionary<string, byte[]> bodies)
    {
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        BaseUrl = $"http://127.0.0.1:{((IPEndPoint)probe.LocalEndpoint).Port}/";
        probe.Stop();
        _listener.Prefixes.Add(BaseUrl);
        _listener.Start();
        _ = Task.Run(async () =>
        {
            while (_listener.IsListening)
            {
                var context = await _listener.GetContextAsync();
                if (bodies.TryGetValue(context.Request.Url!.AbsolutePath, out var body))
                {
                    await context.Response.OutputStream.WriteAsync(body);
                }
                else
                {
                    context.Response.StatusCode = 404;
                }
                context.Response.Close();
            }
        });
    }

    public string BaseUrl { get; }

    public void Dispose() => _listener.Close();
}
