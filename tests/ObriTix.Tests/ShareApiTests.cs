/*
 * Checks text and files moving between the PC and a paired phone through the share API and
 * SharePageVm. Text sent from the PC is trimmed, pushed to the open session and listed for the
 * phone. Text from the phone shows with the device's name, and blank text is refused. Received
 * files keep to the receive folder without overwriting, and risky ones ask before opening. Files
 * sent from the PC are downloaded by id, and a missing file gives a problem message. Deleting from
 * either side removes the message for both.
 */
using System.Net;
using System.Net.Http.Json;
using System.Text.Json.Nodes;
using LorreRa.Core.Share;
using ObriTix.ViewModels;
using Xunit;

namespace ObriTix.Tests;

public sealed class ShareApiTests
{
    [Fact]
    public async Task TextFromThePcReachesThePhoneAndItsSession()
    {
        await using var hub = new TestHub();
        var (phone, token) = await hub.PhoneAsync("share");
        using var socket = await hub.SessionAsync(token);
        await TestHub.ReceiveAsync(socket);
        var vm = new SharePageVm(hub.Svc, new FakeUi(), a => a());

        // Whitespace-only input cannot be sent.
        vm.Input = "   ";
        Assert.False(vm.SendCommand.CanExecute(null));
        vm.Input = " hello ";
        await vm.SendCommand.ExecuteAsync(null);

        // The input is cleared after sending, and the phone sees the trimmed "hello".
        Assert.Equal("", vm.Input);
        Assert.Equal("share", (await TestHub.ReceiveAsync(socket))!["type"]!.ToString());
        var mine = Assert.Single(vm.Messages);
        Assert.True(mine.IsMine);
        var seen = Assert.Single((await phone.GetFromJsonAsync<JsonArray>("share"))!)!;
        Assert.Equal(("pc", "hello"), (seen["fromKind"]!.ToString(), seen["text"]!.ToString()));
    }

    [Fact]
    public async Task TextFromThePhoneShowsWithItsNameAndRefusedTextIs400()
    {
        await using var hub = new TestHub();
        var (phone, _) = await hub.PhoneAsync("share");
        var vm = new SharePageVm(hub.Svc, new FakeUi(), a => a());

        Assert.Equal(HttpStatusCode.OK, (await phone.PostAsJsonAsync("share", new { text = "from phone" })).StatusCode);
        // Blank text is refused with 400.
        Assert.Equal(HttpStatusCode.BadRequest, (await phone.PostAsJsonAsync("share", new { text = " " })).StatusCode);

        var message = Assert.Single(vm.Messages);
        Assert.Equal(("Pixel", "from phone", false), (message.Who, message.Text, message.IsMine));
    }

    [Fact]
    public async Task FilesFromThePhoneAreSavedWithoutOverwritingAndRiskyOnesAsk()
    {
        await using var hub = new TestHub();
        var (phone, _) = await hub.PhoneAsync("share");
        var progress = new List<TransferInfo>();
        hub.Host.Files.Progress += progress.Add;
        var ui = new FakeUi();
        var vm = new SharePageVm(hub.Svc, ui, a => a());

        // A name with a folder in it stays in the receive folder.
        foreach (var (name, body) in new[] { ("run.sh", "one"), ("../run.sh", "two") })
            (await phone.PostAsync("share/file?name=" + name, new StringContent(body))).EnsureSuccessStatusCode();

        var folder = hub.Svc.Settings.ReceiveDirectory;
        Assert.Equal("one", File.ReadAllText(Path.Combine(folder, "run.sh")));
        Assert.Equal("two", File.ReadAllText(Path.Combine(folder, "run (2).sh")));
        Assert.Contains(progress, p => p.Direction == TransferDirection.Receive && p.Finished);
        // Detail is the file's size, three bytes.
        Assert.Equal(("run.sh", "3 B"), (vm.Messages[0].Text, vm.Messages[0].Detail));

        // A .sh file asks first, and the default answer no opens nothing.
        await vm.Messages[0].OpenFileCommand.ExecuteAsync(null);
        Assert.Empty(ui.Opened);
        ui.Answer = true;
        await vm.Messages[0].OpenFileCommand.ExecuteAsync(null);
        Assert.Equal(Path.Combine(folder, "run.sh"), Assert.Single(ui.Opened));
    }

    [Fact]
    public async Task FilesFromThePcAreDownloadedAndAMissingOneIsSaid()
    {
        await using var hub = new TestHub();
        var (phone, _) = await hub.PhoneAsync("share");
        var progress = new System.Collections.Concurrent.ConcurrentQueue<TransferInfo>();
        hub.Host.Files.Progress += progress.Enqueue;
        var vm = new SharePageVm(hub.Svc, new FakeUi(), a => a());
        var path = Path.Combine(hub.Dir, "notes.txt");
        File.WriteAllText(path, "abc");

        await vm.SendFileAsync(path);
        var id = Assert.Single(hub.Host.Share.History).Id;

        Assert.Equal("abc", await phone.GetStringAsync($"share/file/{id}"));
        // The phone has every byte a moment before the hub's copy reports that it finished.
        await TestHub.WaitUntil(() => progress.Any(p => p.Direction == TransferDirection.Send && p.Finished));
        await vm.SendFileAsync(Path.Combine(hub.Dir, "gone.txt"));
        // A missing file adds nothing and sets Problem.
        Assert.Equal("The file was not found", vm.Problem);
    }

    [Fact]
    public async Task DeletingRemovesTheMessageForBothSides()
    {
        await using var hub = new TestHub();
        var (phone, _) = await hub.PhoneAsync("share");
        var vm = new SharePageVm(hub.Svc, new FakeUi(), a => a());
        var first = await hub.Host.Share.PostFromPcAsync("see https://example.org/a.");
        await hub.Host.Share.PostFromPcAsync("second");

        // The link is detected even with a trailing period.
        Assert.True(vm.Messages[0].HasLink);
        await vm.Messages[0].DeleteCommand.ExecuteAsync(null);
        var second = Assert.Single(hub.Host.Share.History).Id;
        Assert.Equal(HttpStatusCode.OK, (await phone.DeleteAsync($"share/{second}")).StatusCode);
        // The first message is already gone after the PC deleted it.
        Assert.Equal(HttpStatusCode.NotFound, (await phone.DeleteAsync($"share/{first.Id}")).StatusCode);
        Assert.Empty(vm.Messages);
    }
}
