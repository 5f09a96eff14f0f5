using System.Net;
using System.Net.Sockets;
using System.Runtime.CompilerServices;

// The tests share environment variables and WinForms state, so they run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace RF4FishOverlay.Tests;

/// <summary>An HTTP server on 127.0.0.1, started by a test, that answers every request with the handler's body.</summary>
sealed class Loopback : IDisposable
{
    /// <summary>SpotFeed reads its endpoint once per process, so its port is fixed before any test runs.</summary>
    internal static readonly int SpotsPort = FreePort();

    [ModuleInitializer]
    internal static void PointSpotsHere() =>
        Environment.SetEnvironmentVariable("RR4_SPOTS_URL", $"http://127.0.0.1:{SpotsPort}/rr4/points/data?days=5&client=launcher");

    readonly HttpListener listener = new();
    internal readonly int Port;
    internal int Requests;

    internal Loopback(Func<HttpListenerRequest, byte[]> answer, int port = 0)
    {
        Port = port == 0 ? FreePort() : port;
        listener.Prefixes.Add($"http://127.0.0.1:{Port}/");
        listener.Start();
        Task.Run(async () =>
        {
            while (listener.IsListening)
            {
                var context = await listener.GetContextAsync();
                Interlocked.Increment(ref Requests);
                var body = answer(context.Request);
                context.Response.ContentLength64 = body.Length;
                context.Response.OutputStream.Write(body, 0, body.Length);
                context.Response.Close();
            }
        });
    }

    static int FreePort()
    {
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        var port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        return port;
    }

    public void Dispose() => listener.Close();
}

static class Temp
{
    /// <summary>A new empty folder of the test's own.</summary>
    internal static string Folder() => Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"))).FullName;
}
