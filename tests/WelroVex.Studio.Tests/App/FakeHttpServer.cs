/*
 * Records and answers HTTP requests on a loopback HttpListener for the tests. The constructor
 * claims a free port, starts listening and launches LoopAsync, which takes one request at a time
 * and awaits AnswerAsync for it. AnswerAsync reads the whole body, enqueues a FakeRequest, picks a
 * handler by method plus space plus path, and writes the chosen FakeResponse. Routes live in a
 * concurrent dictionary, so tests may add or replace them while the loop runs. Calling On again
 * for the same method and path replaces the handler.
 */
using System.Collections.Concurrent;
using System.Collections.Specialized;
using System.Net;
using System.Text;
using System.Text.Json;
using WelroVex.Studio.Tests.Infrastructure;

namespace WelroVex.Studio.Tests.App;

/// <summary>One request as the fake saw it.</summary>
public sealed record FakeRequest(string Method, string Path, string Query, NameValueCollection Headers, string Body)
{
    /// <summary>
    /// Null when the request had no Authorization header.
    /// </summary>
    public string? Authorization => Headers["Authorization"];

    /// <summary>
    /// Parses the body on every access, so an empty or non-JSON body makes this property throw.
    /// </summary>
    public JsonElement Json => JsonDocument.Parse(Body).RootElement;
}

/// <summary>An answer: status, JSON (or raw) body and extra headers.</summary>
public sealed record FakeResponse(int Status, string? Body = null, IReadOnlyDictionary<string, string>? Headers = null,
    byte[]? Bytes = null)
{
    /// <summary>
    /// Web defaults give camelCase property names, so anonymous objects in tests come out in the
    /// JSON casing the client reads.
    /// </summary>
    public static FakeResponse Json(object body, int status = 200) =>
        new(status, JsonSerializer.Serialize(body, new JsonSerializerOptions(JsonSerializerDefaults.Web)));
}

/// <summary>
/// A small HTTP server on 127.0.0.1 (free port) answering from routes the test sets up
/// ("METHOD /path"); unknown routes answer from <c>unrouted</c> if given, else 404. It stops when
/// disposed, or at the latest after a minute.
/// </summary>
public sealed class FakeHttpServer : IDisposable
{
    private readonly HttpListener _listener = new();
    /// <summary>
    /// Cancels itself after one minute, which bounds how long an undisposed server keeps its port.
    /// </summary>
    private readonly CancellationTokenSource _stop = new(TimeSpan.FromMinutes(1));
    private readonly ConcurrentDictionary<string, Func<FakeRequest, FakeResponse>> _routes = new();
    private readonly Func<FakeRequest, FakeResponse>? _unrouted;

    public FakeHttpServer(Func<FakeRequest, FakeResponse>? unrouted = null)
    {
        _unrouted = unrouted;
        BaseUrl = $"http://127.0.0.1:{Wait.FreePort()}";
        // HttpListener prefixes must end with a slash.
        _listener.Prefixes.Add(BaseUrl + "/");
        _listener.Start();
        // Cancellation, whether from Dispose or the timeout, stops the listener.
        // ObjectDisposedException is swallowed for when the listener is already closed.
        _stop.Token.Register(() => { try { _listener.Stop(); } catch (ObjectDisposedException) { } });
        // Not awaited. The loop ends on its own when the token cancels or the listener fails.
        _ = Task.Run(LoopAsync);
    }

    public string BaseUrl { get; }

    public ConcurrentQueue<FakeRequest> Requests { get; } = new();

    public void On(string method, string path, Func<FakeRequest, FakeResponse> handler) => _routes[method + " " + path] = handler;

    public void On(string method, string path, FakeResponse response) => On(method, path, _ => response);

    public IReadOnlyList<string> Calls => Requests.Select(r => r.Method + " " + r.Path).ToList();

    private async Task LoopAsync()
    {
        while (!_stop.IsCancellationRequested)
        {
            HttpListenerContext ctx;
            // WaitAsync lets the stop token end a pending wait. Any exception here, including one
            // from a stopped listener, ends the loop.
            try { ctx = await _listener.GetContextAsync().WaitAsync(_stop.Token); }
            catch (Exception) { return; }
            // A handler or write failure aborts only that connection, and the loop goes on to the
            // next request.
            try { await AnswerAsync(ctx); }
            catch (Exception) { try { ctx.Response.Abort(); } catch (Exception) { } }
        }
    }

    private async Task AnswerAsync(HttpListenerContext ctx)
    {
        string body;
        using (var reader = new StreamReader(ctx.Request.InputStream, Encoding.UTF8))
            body = await reader.ReadToEndAsync();
        var url = ctx.Request.Url!;
        // The query is kept without its leading question mark, so tests compare strings like
        // "commit=true" directly. A missing query becomes an empty string.
        var req = new FakeRequest(ctx.Request.HttpMethod, url.AbsolutePath, url.Query.TrimStart('?'),
            ctx.Request.Headers, body);
        // Enqueued before the handler runs, so a request whose handler throws is still recorded.
        Requests.Enqueue(req);
        // The exact route wins, then the unrouted fallback, then a JSON 404 with error NOT_FOUND.
        // A fallback that returns null also yields the 404.
        var resp = _routes.TryGetValue(req.Method + " " + req.Path, out var handler)
            ? handler(req)
            : _unrouted?.Invoke(req) ?? FakeResponse.Json(new { error = "NOT_FOUND" }, 404);
        ctx.Response.StatusCode = resp.Status;
        foreach (var (k, v) in resp.Headers ?? new Dictionary<string, string>())
            ctx.Response.Headers[k] = v;
        // Raw bytes win over Body, and with neither an empty body is sent. The JSON content type
        // is set only for Body, so raw bytes carry whatever type the extra headers give.
        var bytes = resp.Bytes ?? (resp.Body is null ? Array.Empty<byte>() : Encoding.UTF8.GetBytes(resp.Body));
        if (resp.Bytes is null && resp.Body is not null) ctx.Response.ContentType = "application/json";
        ctx.Response.ContentLength64 = bytes.Length;
        await ctx.Response.OutputStream.WriteAsync(bytes);
        ctx.Response.Close();
    }

    public void Dispose()
    {
        // Cancel fires the registered callback that stops the listener before the token source is
        // disposed.
        _stop.Cancel();
        _stop.Dispose();
        try { _listener.Close(); } catch (ObjectDisposedException) { }
    }
}
