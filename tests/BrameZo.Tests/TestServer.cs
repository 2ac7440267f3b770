// AppPaths and the environment are process-wide, so no two tests may run at once.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace BrameZo.Tests;

using System.Collections.Concurrent;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;

// A small HTTP server on localhost that serves what a test puts in Files and records every path asked for.
internal sealed class TestServer : IDisposable
{
    private readonly HttpListener _listener = new();

    public ConcurrentDictionary<string, byte[]> Files { get; } = new();
    public ConcurrentQueue<string> Requests { get; } = new();
    public string BaseUrl { get; }

    public TestServer()
    {
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        int port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        BaseUrl = $"http://127.0.0.1:{port}/";
        _listener.Prefixes.Add(BaseUrl);
        _listener.Start();
        _ = Task.Run(ServeAsync);
    }

    // Serves text at path and returns its size and SHA-256, as a manifest lists them.
    public (long Size, string Sha256Hex) Serve(string path, string text)
    {
        byte[] body = Encoding.UTF8.GetBytes(text);
        Files[path] = body;
        return (body.Length, Convert.ToHexStringLower(SHA256.HashData(body)));
    }

    private async Task ServeAsync()
    {
        while (true)
        {
            HttpListenerContext context;
            try
            {
                context = await _listener.GetContextAsync();
            }
            catch (Exception) when (!_listener.IsListening)
            {
                return;
            }

            string path = context.Request.Url!.AbsolutePath.TrimStart('/');
            Requests.Enqueue(path);
            if (Files.TryGetValue(path, out byte[]? body))
            {
                context.Response.ContentLength64 = body.Length;
                await context.Response.OutputStream.WriteAsync(body);
            }
            else
            {
                context.Response.StatusCode = 404;
            }

            context.Response.Close();
        }
    }

    public void Dispose() => _listener.Close();
}
