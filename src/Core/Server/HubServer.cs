using System.Net;
using System.Net.WebSockets;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using LorreRa.Core.Share;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;

namespace LorreRa.Core.Server;

/// <summary>A paired device's open <c>/session</c> WebSocket.</summary>
public sealed class HubSession(string deviceId, WebSocket socket)
{
    readonly SemaphoreSlim _send = new(1, 1);

    public string DeviceId { get; } = deviceId;
    internal WebSocket Socket { get; } = socket;
    // Stop waits on this; it must not run inside the ending session's own request.
    internal TaskCompletionSource Ended { get; } = new(TaskCreationOptions.RunContinuationsAsynchronously);

    // A WebSocket takes one send at a time; a share broadcast can meet the hello.
    internal async Task SendAsync(JsonObject message)
    {
        await _send.WaitAsync();
        try { await Socket.SendAsync(Encoding.UTF8.GetBytes(message.ToJsonString()), WebSocketMessageType.Text, true, default); }
        catch (Exception ex) when (ex is WebSocketException or ObjectDisposedException or InvalidOperationException) { }
        finally { _send.Release(); }
    }
}

/// <summary>The hub's HTTP API on Kestrel, in the process's own sockets (see README for the routes):
/// no URL reservation or administrator rights on any OS.</summary>
public sealed class HubServer
{
    static readonly JsonSerializerOptions Web = new(JsonSerializerDefaults.Web);

    readonly HubHost _host;
    readonly WebApplication _app;
    readonly CancellationTokenSource _stop = new();
    readonly List<HubSession> _sessions = [];

    internal HubServer(HubHost host, bool lan, int port)
    {
        _host = host;
        var builder = WebApplication.CreateEmptyBuilder(new WebApplicationOptions());
        builder.WebHost.UseKestrelCore().ConfigureKestrel(options =>
        {
            // Every interface, for the phones; loopback only for this PC.
            if (lan) options.ListenAnyIP(port);
            else options.Listen(IPAddress.Loopback, port);
            // A phone's video is no web form: no size limit on what it sends.
            options.Limits.MaxRequestBodySize = null;
        });
        // The host would take SIGTERM and Ctrl+C for itself and stop only the server; they end the hub.
        builder.Services.AddSingleton<IHostLifetime, HubLifetime>();
        _app = builder.Build();
        _app.UseWebSockets();
        _app.Run(HandleAsync);
    }

    public IReadOnlyList<HubSession> Sessions { get { lock (_sessions) return _sessions.ToList(); } }

    public event EventHandler? SessionsChanged;

    internal bool Start()
    {
        // The host's own awaits come back to the calling thread's context, here the UI thread that
        // waits on them: the host starts and stops on the thread pool.
        try { Task.Run(() => _app.StartAsync()).GetAwaiter().GetResult(); }
        catch (IOException ex)
        {
            _host.Log.Write($"cannot listen: {ex.Message}");
            ((IDisposable)_app).Dispose();
            return false;
        }
        return true;
    }

    internal async Task StopAsync()
    {
        _stop.Cancel();
        var open = Sessions;
        // App's Exit blocks the UI thread on this stop: nothing here may continue on that thread.
        await Task.WhenAll(open.Select(CloseAsync)).ConfigureAwait(false);
        // Each session writes its last-seen time as it ends; that lands before the hub is gone.
        try { await Task.WhenAll(open.Select(s => s.Ended.Task)).WaitAsync(TimeSpan.FromSeconds(2)).ConfigureAwait(false); }
        catch (TimeoutException) { }
        await Task.Run(async () =>
        {
            using (var abort = new CancellationTokenSource(TimeSpan.FromSeconds(2)))
                await _app.StopAsync(abort.Token);
            await _app.DisposeAsync();
        }).ConfigureAwait(false);
    }

    async Task HandleAsync(HttpContext ctx)
    {
        try
        {
            await RouteAsync(ctx);
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            _host.Log.Write($"{ctx.Request.Method} {ctx.Request.Path}: {ex.GetType().Name}: {ex.Message}");
            if (!ctx.Response.HasStarted) ctx.Response.StatusCode = 500;
        }
    }

    async Task RouteAsync(HttpContext ctx)
    {
        var request = ctx.Request;
        // Kestrel has already unescaped the path.
        var parts = (request.Path.Value ?? "").Split('/', StringSplitOptions.RemoveEmptyEntries);
        var method = request.Method;

        if (method == "POST" && parts is ["pair"]) { await PairAsync(ctx); return; }

        var auth = request.Headers.Authorization.ToString();
        var device = auth.StartsWith("Bearer ", StringComparison.Ordinal)
            ? _host.Devices.FindByToken(auth["Bearer ".Length..].Trim()) : null;
        if (device is null) { ctx.Response.StatusCode = 401; return; }

        switch (parts)
        {
            case ["session"]:
                await SessionAsync(ctx, device);
                return;
            case ["share", ..] when !_host.Allows(device, "share"):
            case ["files", ..] when !_host.Allows(device, "files.read"):
                ctx.Response.StatusCode = 403;
                return;
            case ["share", ..]:
                await ShareAsync(ctx, device, method, parts);
                return;
            case ["files", ..]:
                await FilesAsync(ctx, method, parts);
                return;
            default:
                ctx.Response.StatusCode = 404;
                return;
        }
    }

    async Task PairAsync(HttpContext ctx)
    {
        var body = await ReadJsonAsync(ctx);
        var name = Text(body?["name"])?.Trim();
        var kind = Text(body?["kind"]);
        var token = Text(body?["token"]);
        var code = Text(body?["code"]);
        if (string.IsNullOrEmpty(name) || kind is null || !_host.Kinds.Contains(kind)
            || (token is null && string.IsNullOrWhiteSpace(code)))
        {
            ctx.Response.StatusCode = 400;
            return;
        }
        // Only what is a feature can be granted; anything else a phone asks for is dropped.
        var scopes = (body?["scopes"] as JsonArray ?? []).Select(Text).OfType<string>()
            .Where(HubFeatures.All.Contains).Distinct().ToList();

        bool allowed;
        if (token is not null)
            allowed = _host.TryUseTicket(token);
        else
        {
            // Nobody answering within the QR's lifetime is a no, not a hung request.
            using var wait = CancellationTokenSource.CreateLinkedTokenSource(_stop.Token);
            wait.CancelAfter(HubHost.TicketLifetime);
            try { allowed = await _host.Approver.ApproveAsync(new PairingRequest(name, code!, scopes), wait.Token); }
            catch (OperationCanceledException) { allowed = false; }
        }
        if (!allowed) { ctx.Response.StatusCode = 403; return; }

        var (device, deviceToken) = _host.Devices.Add(name, kind, scopes);
        if (token is not null) _host.OnPairedByTicket(device);
        await WriteJsonAsync(ctx, new JsonObject { ["id"] = device.Id, ["token"] = deviceToken });
    }

    async Task SessionAsync(HttpContext ctx, PairedDevice device)
    {
        if (!ctx.WebSockets.IsWebSocketRequest) { ctx.Response.StatusCode = 400; return; }
        var socket = await ctx.WebSockets.AcceptWebSocketAsync();
        var session = new HubSession(device.Id, socket);
        lock (_sessions) _sessions.Add(session);
        _host.Devices.Seen(device.Id);
        SessionsChanged?.Invoke(this, EventArgs.Empty);
        try
        {
            await session.SendAsync(new JsonObject { ["type"] = "hello", ["info"] = _host.InfoFor(device) });
            var buffer = new byte[4096];
            while (socket.State == WebSocketState.Open)
            {
                var got = await socket.ReceiveAsync(buffer, _stop.Token);
                if (got.MessageType == WebSocketMessageType.Close) break;
            }
        }
        catch (Exception ex) when (ex is WebSocketException or OperationCanceledException) { }
        finally
        {
            lock (_sessions) _sessions.Remove(session);
            _host.Devices.Seen(device.Id);
            session.Ended.TrySetResult();
            await CloseAsync(session);
            SessionsChanged?.Invoke(this, EventArgs.Empty);
        }
    }

    async Task ShareAsync(HttpContext ctx, PairedDevice device, string method, string[] parts)
    {
        var share = _host.Share;
        switch (method, parts)
        {
            case ("GET", ["share"]):
                await WriteJsonAsync(ctx, JsonSerializer.SerializeToNode(share.History, Web));
                return;
            case ("POST", ["share"]):
                var message = share.PostFromPhone(device.Name, Text((await ReadJsonAsync(ctx))?["text"]) ?? "");
                if (message is null) ctx.Response.StatusCode = 400;
                else await WriteJsonAsync(ctx, JsonSerializer.SerializeToNode(message, Web));
                return;
            case ("POST", ["share", "file"]):
                var name = ctx.Request.Query["name"].ToString();
                if (string.IsNullOrWhiteSpace(name)) { ctx.Response.StatusCode = 400; return; }
                var received = await share.ReceiveFileAsync(device.Name, name, ctx.Request.Body,
                    ctx.Request.ContentLength ?? -1, _stop.Token);
                await WriteJsonAsync(ctx, JsonSerializer.SerializeToNode(received, Web));
                return;
            case ("GET", ["share", "file", var id]):
                var path = share.GetStoredPath(id);
                if (path is null || !File.Exists(path)) { ctx.Response.StatusCode = 404; return; }
                await using (var file = File.OpenRead(path))
                {
                    ctx.Response.ContentType = "application/octet-stream";
                    ctx.Response.ContentLength = file.Length;
                    await _host.Files.CopyAsync(file, ctx.Response.Body, Path.GetFileName(path),
                        TransferDirection.Send, file.Length, _stop.Token);
                }
                return;
            case ("DELETE", ["share", var id]):
                ctx.Response.StatusCode = share.Delete(id) ? 200 : 404;
                return;
            default:
                ctx.Response.StatusCode = 404;
                return;
        }
    }

    // Read only: nothing under /files ever writes.
    async Task FilesAsync(HttpContext ctx, string method, string[] parts)
    {
        if (method != "GET") { ctx.Response.StatusCode = 405; return; }
        if (parts is ["files"])
        {
            await WriteJsonAsync(ctx, new JsonArray(_host.Folders.All
                .Select(f => (JsonNode?)new JsonObject { ["id"] = f.Id, ["name"] = f.Name }).ToArray()));
            return;
        }
        var full = _host.Folders.Resolve(parts[1], string.Join('/', parts.Skip(2)));
        if (full is null) { ctx.Response.StatusCode = 403; return; }
        if (Directory.Exists(full))
        {
            var entries = new DirectoryInfo(full).EnumerateFileSystemInfos().Select(e => (JsonNode?)new JsonObject
            {
                ["name"] = e.Name,
                ["dir"] = e is DirectoryInfo,
                ["size"] = e is FileInfo f ? f.Length : null,
            });
            await WriteJsonAsync(ctx, new JsonArray(entries.ToArray()));
        }
        else if (File.Exists(full))
        {
            await using var file = File.OpenRead(full);
            ctx.Response.ContentType = "application/octet-stream";
            ctx.Response.ContentLength = file.Length;
            await file.CopyToAsync(ctx.Response.Body, _stop.Token);
        }
        else ctx.Response.StatusCode = 404;
    }

    internal async Task BroadcastAsync(JsonObject message, string scope)
    {
        foreach (var session in Sessions)
            if (_host.Devices.All.FirstOrDefault(d => d.Id == session.DeviceId) is { } d && _host.Allows(d, scope))
                await session.SendAsync(message);
    }

    internal async Task CloseSessionsAsync(string deviceId)
    {
        foreach (var s in Sessions.Where(s => s.DeviceId == deviceId)) await CloseAsync(s);
    }

    static async Task CloseAsync(HubSession session)
    {
        try
        {
            if (session.Socket.State is WebSocketState.Open or WebSocketState.CloseReceived)
            {
                await session.Socket.CloseOutputAsync(WebSocketCloseStatus.NormalClosure, null, default).ConfigureAwait(false);
                // The phone's answer ends its session; aborting at once could reset the close frame away.
                await session.Ended.Task.WaitAsync(TimeSpan.FromSeconds(1)).ConfigureAwait(false);
            }
        }
        catch (Exception ex) when (ex is WebSocketException or ObjectDisposedException or InvalidOperationException or TimeoutException) { }
        // A phone that never answers the close must not stay listed as connected.
        session.Socket.Abort();
    }

    static string? Text(JsonNode? node) => node is JsonValue v && v.TryGetValue<string>(out var s) ? s : null;

    static async Task<JsonNode?> ReadJsonAsync(HttpContext ctx)
    {
        try { return await JsonNode.ParseAsync(ctx.Request.Body); }
        catch (JsonException) { return null; }
    }

    static async Task WriteJsonAsync(HttpContext ctx, JsonNode? body)
    {
        var bytes = Encoding.UTF8.GetBytes(body?.ToJsonString() ?? "null");
        ctx.Response.ContentType = "application/json; charset=utf-8";
        ctx.Response.ContentLength = bytes.Length;
        await ctx.Response.Body.WriteAsync(bytes);
    }
}

/// <summary>Leaves the process's signals to the process: the hub's server lives as long as the hub.</summary>
sealed class HubLifetime : IHostLifetime
{
    public Task WaitForStartAsync(CancellationToken cancellationToken) => Task.CompletedTask;

    public Task StopAsync(CancellationToken cancellationToken) => Task.CompletedTask;
}
