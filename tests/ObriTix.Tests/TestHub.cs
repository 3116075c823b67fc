/*
 * Test fixture that starts a real hub on a loopback port over a throwaway data folder and pairs
 * simulated phones against it. The constructor starts the services. PhoneAsync pairs using the
 * host's ticket token and returns an authorised client, and SessionAsync opens the /session
 * WebSocket with that token. ReceiveAsync and WaitUntil let tests wait for asynchronous results,
 * and DisposeAsync stops the services before deleting the folder.
 */
using System.Net;
using System.Net.Http.Json;
using System.Net.Sockets;
using System.Net.WebSockets;
using System.Text;
using System.Text.Json.Nodes;
using LorreRa.Core.Server;
using ObriTix.Services;
using Xunit;

// Loc is one shared instance: a test that switches the language must not re-label another test.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace ObriTix.Tests;

/// <summary>A hub on a free loopback port and a temporary data folder, with a phone's HTTP client.</summary>
sealed class TestHub : IAsyncDisposable
{
    public readonly string Dir = Directory.CreateTempSubdirectory().FullName;
    public readonly HubServices Svc;
    public readonly Uri Base;
    public readonly HttpClient Http = new();

    public TestHub()
    {
        // The second argument runs each action it is given at once, on the caller's thread.
        Svc = new HubServices(Dir, a => a());
        // Received files go to a subfolder of Dir, so the delete in DisposeAsync removes them as
        // well.
        Svc.Settings.SetReceiveDirectory(Path.Combine(Dir, "received"));
        var port = FreePort();
        Assert.True(Svc.Start(false, port));
        Base = new Uri($"http://127.0.0.1:{port}/");
        Http.BaseAddress = Base;
    }

    public HubHost Host => Svc.Host!;

    /// <summary>
    /// Binding to port 0 lets the OS choose an unused port. The listener is then stopped so that
    /// the hub can bind that number.
    /// </summary>
    public static int FreePort()
    {
        var free = new TcpListener(IPAddress.Loopback, 0);
        free.Start();
        var port = ((IPEndPoint)free.LocalEndpoint).Port;
        free.Stop();
        return port;
    }

    /// <summary>
    /// Token and code are sent even when null, so one helper covers pairing by QR token, pairing by
    /// code, and pairing with neither.
    /// </summary>
    public Task<HttpResponseMessage> PairAsync(string[] scopes, string? token = null, string? code = null)
        => Http.PostAsJsonAsync("pair", new { name = "Pixel", kind = "telmerel-remote", scopes, token, code });

    /// <summary>Pairs by the QR's token and hands back the phone's client and its token.</summary>
    public async Task<(HttpClient Phone, string Token)> PhoneAsync(params string[] scopes)
    {
        var reply = await PairAsync(scopes, Host.NewTicket().Token);
        reply.EnsureSuccessStatusCode();
        // If the reply body or its token field is missing, the result is a NullReferenceException,
        // which fails the test.
        var token = (await reply.Content.ReadFromJsonAsync<JsonObject>())!["token"]!.ToString();
        var phone = new HttpClient { BaseAddress = Base };
        phone.DefaultRequestHeaders.Authorization = new("Bearer", token);
        return (phone, token);
    }

    public async Task<ClientWebSocket> SessionAsync(string token)
    {
        var socket = new ClientWebSocket();
        socket.Options.SetRequestHeader("Authorization", "Bearer " + token);
        await socket.ConnectAsync(new Uri($"ws://{Base.Authority}/session"), default);
        return socket;
    }

    public static async Task<JsonObject?> ReceiveAsync(WebSocket socket)
    {
        // One receive call reads at most 8192 bytes. The 5-second timeout turns a message that
        // never arrives into a cancellation rather than a hung test. A Close frame gives null, and
        // so does JSON that is not an object.
        var buffer = new byte[8192];
        using var timeout = new CancellationTokenSource(5000);
        var got = await socket.ReceiveAsync(buffer, timeout.Token);
        return got.MessageType == WebSocketMessageType.Close ? null
            : JsonNode.Parse(Encoding.UTF8.GetString(buffer, 0, got.Count)) as JsonObject;
    }

    public static async Task WaitUntil(Func<bool> condition)
    {
        // Polls up to 100 times, 50 ms apart, for about 5 seconds in all. It then checks once
        // more, so a condition that never holds fails the assertion.
        for (var i = 0; i < 100 && !condition(); i++) await Task.Delay(50);
        Assert.True(condition());
    }

    public async ValueTask DisposeAsync()
    {
        // The services are disposed first, so the hub is stopped before its data folder is
        // deleted.
        await Svc.DisposeAsync();
        Directory.Delete(Dir, true);
    }
}
