/*
 * A test HTTP server whose answer tests can change between requests. ServeAsync loops on the
 * listener and answers each request on a pool task, so a delayed answer never holds up later
 * requests.
 */
using System.Net;
using System.Text;

namespace HostbarWin.Tests;

/// <summary>An HTTP server on 127.0.0.1 that answers each GET with the status, body and delay set when it arrives.</summary>
internal sealed class LocalHttpServer : IDisposable
{
    private readonly HttpListener _listener = new();
    private int _requests;

    public LocalHttpServer(int port)
    {
        Url = $"http://127.0.0.1:{port}/";
        _listener.Prefixes.Add(Url);
        _listener.Start();
        // Not awaited; the loop runs until Dispose closes the listener.
        _ = ServeAsync();
    }

    public string Url { get; }

    public HttpStatusCode Status { get; set; } = HttpStatusCode.OK;

    public string Body { get; set; } = string.Empty;

    public TimeSpan Delay { get; set; }

    public int Requests => Volatile.Read(ref _requests);

    private async Task ServeAsync()
    {
        while (_listener.IsListening)
        {
            var context = await _listener.GetContextAsync();
            // The settings are read together when the request arrives. Changing Body or Delay
            // afterwards leaves that answer as it was, which the stale-refresh test in
            // TrayAppTests depends on.
            var (status, body, delay) = (Status, Body, Delay);
            // Counted on arrival, before the delayed answer is written.
            Interlocked.Increment(ref _requests);
            _ = Task.Run(async () =>
            {
                await Task.Delay(delay);
                var bytes = Encoding.UTF8.GetBytes(body);
                context.Response.StatusCode = (int)status;
                context.Response.OutputStream.Write(bytes, 0, bytes.Length);
                context.Response.Close();
            });
        }
    }

    public void Dispose()
    {
        _listener.Close();
    }
}
