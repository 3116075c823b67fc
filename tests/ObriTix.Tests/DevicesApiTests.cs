/*
 * Drives a TestHub over HTTP and WebSocket. It checks pairing by code and by QR ticket, the
 * session hello, forgetting, stopping, restarts and feature switches. FakeUi stands in for the
 * window and returns the answers the test sets. View models are built with an inline post action,
 * so their updates are visible straight after the awaited call.
 */
using System.Net;
using System.Net.Http.Json;
using System.Net.WebSockets;
using System.Text.Json.Nodes;
using LorreRa.Core.Server;
using ObriTix.Services;
using ObriTix.ViewModels;
using Xunit;

namespace ObriTix.Tests;

public sealed class DevicesApiTests
{
    [Fact]
    public async Task PairingByNumberAsksThePersonAndOnlyAnAllowRegisters()
    {
        await using var hub = new TestHub();
        PairingRequest? asked = null;
        // Records the last request and allows only code 4711.
        hub.Svc.Approver.Ask = (request, _) => { asked = request; return Task.FromResult(request.Code == "4711"); };

        var denied = await hub.PairAsync(["share"], code: "1234");
        // The recorded request shows only "share", so "root" never reaches the person being asked.
        var allowed = await hub.PairAsync(["share", "root"], code: "4711");

        Assert.Equal(HttpStatusCode.Forbidden, denied.StatusCode);
        Assert.Equal(HttpStatusCode.OK, allowed.StatusCode);
        Assert.Equal("Pixel", asked!.Name);
        Assert.Equal(["share"], asked.Scopes);
        var device = Assert.Single(hub.Host.Devices.All);
        // The id returned to the phone is the id of the single registered device.
        Assert.Equal(device.Id, (await allowed.Content.ReadFromJsonAsync<JsonObject>())!["id"]!.ToString());
    }

    [Fact]
    public async Task WithNobodyToAskOrABadRequestNothingIsRegistered()
    {
        await using var hub = new TestHub();
        // Without an Ask handler, pairing is refused.
        Assert.Equal(HttpStatusCode.Forbidden, (await hub.PairAsync(["share"], code: "1")).StatusCode);
        // An unknown kind is rejected as a bad request before anyone is asked.
        var unknownKind = await hub.Http.PostAsJsonAsync("pair", new { name = "X", kind = "other", code = "1" });
        Assert.Equal(HttpStatusCode.BadRequest, unknownKind.StatusCode);
        Assert.Empty(hub.Host.Devices.All);
    }

    [Fact]
    public async Task TheQrTokenRegistersOnceWithoutAskingAndOnlyTheNewestCounts()
    {
        await using var hub = new TestHub();
        // Created before pairing, so its notice and device list come from updates raised
        // afterwards.
        var vm = new DevicesPageVm(hub.Svc, new FakeUi(), a => a());
        var old = hub.Host.NewTicket();
        var ticket = hub.Host.NewTicket();

        // Issuing a newer ticket makes the older one fail. The newest works once and is then
        // refused.
        Assert.Equal(HttpStatusCode.Forbidden, (await hub.PairAsync(["share"], old.Token)).StatusCode);
        Assert.Equal(HttpStatusCode.OK, (await hub.PairAsync(["share"], ticket.Token)).StatusCode);
        Assert.Equal(HttpStatusCode.Forbidden, (await hub.PairAsync(["share"], ticket.Token)).StatusCode);

        Assert.Equal("\"Pixel\" was registered", vm.PairNotice);
        Assert.Equal("Pixel", Assert.Single(vm.Devices).Name);
    }

    [Fact]
    public async Task ASessionGetsItsHelloAndCountsWhileOpen()
    {
        await using var hub = new TestHub();
        var (_, token) = await hub.PhoneAsync("share");

        using var socket = await hub.SessionAsync(token);
        var hello = await TestHub.ReceiveAsync(socket);

        Assert.Equal("hello", hello!["type"]!.ToString());
        Assert.Equal(Environment.MachineName, hello["info"]!["pcName"]!.ToString());
        // A device paired with "share" only gets no folders field.
        Assert.Null(hello["info"]!["folders"]);
        // The session is counted asynchronously after the hello, so the test polls.
        await TestHub.WaitUntil(() => hub.Host.Server.Sessions.Count == 1);
        Assert.Equal("Connected", new DevicesPageVm(hub.Svc, new FakeUi(), a => a()).Devices[0].State);

        await socket.CloseAsync(WebSocketCloseStatus.NormalClosure, null, default);
        await TestHub.WaitUntil(() => hub.Host.Server.Sessions.Count == 0);
    }

    [Fact]
    public async Task ForgettingClosesTheSessionAndRefusesTheToken()
    {
        await using var hub = new TestHub();
        var (phone, token) = await hub.PhoneAsync("share");
        using var socket = await hub.SessionAsync(token);
        await TestHub.ReceiveAsync(socket);
        // Answer = true confirms the forget prompt.
        var vm = new DevicesPageVm(hub.Svc, new FakeUi { Answer = true }, a => a());

        await vm.Devices[0].ForgetCommand.ExecuteAsync(null);

        // A null receive means the hub closed the socket.
        Assert.Null(await TestHub.ReceiveAsync(socket));
        Assert.Equal(HttpStatusCode.Unauthorized, (await phone.GetAsync("share")).StatusCode);
        Assert.True(vm.IsEmpty);
    }

    // App's Exit blocks the UI thread on the stop: nothing on the way may wait for that thread.
    [Theory]
    [InlineData(true)]
    [InlineData(false)]
    public async Task StoppingFromABlockedUiThreadEndsAndWritesTheLastSeenTime(bool connected)
    {
        // Not disposed with await using, because DisposeAsync runs on the thread below.
        var hub = new TestHub();
        var (_, token) = await hub.PhoneAsync("share");
        using var socket = connected ? await hub.SessionAsync(token) : null;
        if (socket is not null) await TestHub.ReceiveAsync(socket);
        var seen = hub.Host.Devices.All[0].LastSeen;

        var ui = new Thread(() =>
        {
            // Any continuation posted to this context never runs, so a stop that resumes on the UI
            // thread would hang.
            SynchronizationContext.SetSynchronizationContext(new BlockedUiContext());
            hub.Svc.DisposeAsync().AsTask().GetAwaiter().GetResult();
        }) { IsBackground = true };
        ui.Start();

        // If the join times out, the stop waited for the blocked thread.
        Assert.True(ui.Join(TimeSpan.FromSeconds(10)));
        // Reloading from disk shows that the stop saved a newer LastSeen for the connected device.
        if (connected) Assert.True(new PairedDevices(hub.Dir).All[0].LastSeen > seen);
        Directory.Delete(hub.Dir, true);
    }

    /// <summary>A UI thread's context: what is posted waits for that thread, which is blocked.</summary>
    sealed class BlockedUiContext : SynchronizationContext
    {
        public override void Post(SendOrPostCallback d, object? state) { } // Its thread never gets to run it.
    }

    [Fact]
    public async Task ATakenPortDoesNotStart()
    {
        await using var hub = new TestHub();
        await using var again = new HubServices(hub.Dir, a => a());
        // A second hub on the same port reports false from Start.
        Assert.False(again.Start(false, hub.Base.Port));
    }

    [Fact]
    public async Task PairedDevicesAreKeptAcrossARestart()
    {
        await using var hub = new TestHub();
        await hub.PhoneAsync("share");
        await using var again = new HubServices(hub.Dir, a => a());
        Assert.True(again.Start(false, TestHub.FreePort()));
        // A new HubServices on the same folder reads back the device paired before.
        Assert.Equal("Pixel", Assert.Single(again.Host!.Devices.All).Name);
    }

    [Theory]
    [InlineData("share", "share")]
    [InlineData("files.read", "files")]
    public async Task AFeatureSwitchedOffIsRefusedWhateverWasGranted(string feature, string path)
    {
        await using var hub = new TestHub();
        var (phone, _) = await hub.PhoneAsync(feature);
        Assert.Equal(HttpStatusCode.OK, (await phone.GetAsync(path)).StatusCode);
        // Switching the feature off refuses the device even though it was granted that scope.
        hub.Svc.Settings.SetEnabled(feature, false);
        Assert.Equal(HttpStatusCode.Forbidden, (await phone.GetAsync(path)).StatusCode);
    }
}

/// <summary>The window's side, answered by the test.</summary>
sealed class FakeUi : IHubUi
{
    public bool Answer { get; set; }
    public string? Picked { get; set; }
    /// <summary>
    /// Records copied text, opened and revealed paths, and URLs, in call order.
    /// </summary>
    public List<string> Opened { get; } = [];

    public Task<string?> PickFileAsync() => Task.FromResult(Picked);
    public Task<string?> PickFolderAsync() => Task.FromResult(Picked);
    public Task<bool> ConfirmAsync(string title, string message, string yes, string no) => Task.FromResult(Answer);
    public Task CopyTextAsync(string text) { Opened.Add(text); return Task.CompletedTask; }
    public void OpenPath(string path) => Opened.Add(path);
    public void RevealPath(string path) => Opened.Add(path);
    public void OpenUrl(string url) => Opened.Add(url);
}
