/*
 * Shared test helpers: a loopback HTTP server that runs each request's handler on its own task, a
 * free-port probe, and a fresh temp directory. The assembly attribute runs the test collections
 * one at a time.
 */
using System.Net;
using System.Net.Sockets;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace App.Tests;

/// <summary>An HTTP listener on 127.0.0.1 at a free port, answering with the given handler.</summary>
sealed class Loopback : IDisposable
{
    readonly HttpListener listener = new();
    public string Url { get; }

    public Loopback(Func<HttpListenerContext, Task> handle)
    {
        // The port is chosen before Start, so the prefix is fixed up front. HttpListener requires
        // the trailing slash on a prefix.
        Url = "http://127.0.0.1:" + FreePort() + "/";
        listener.Prefixes.Add(Url);
        listener.Start();
        _ = Task.Run(async () =>
        {
            while (listener.IsListening)
            {
                HttpListenerContext context;
                // GetContextAsync throws once Dispose closes the listener, and that ends the
                // accept loop.
                try { context = await listener.GetContextAsync(); } catch { return; }
                _ = Task.Run(async () =>
                {
                    // The response is closed after the handler even when the handler throws, so a
                    // client is not left waiting; errors from closing are swallowed.
                    try { await handle(context); } finally { try { context.Response.Close(); } catch { } }
                });
            }
        });
    }

    public static int FreePort()
    {
        // Binding to port 0 makes the OS pick an unused port, which is read back and then
        // released.
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        int port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        return port;
    }

    public static string TempDir()
    {
        string dir = Path.Combine(Path.GetTempPath(), "svtest-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(dir);
        return dir;
    }

    public void Dispose() => listener.Close();
}
