/*
 * Checks publishing folders through the settings page and reading them from a phone. A device with
 * files.read can list and read inside a published folder. An escaping path, a write or a removed
 * folder is refused. A device without files.read is refused and gets no folder names in its info.
 */
using System.Net;
using System.Net.Http.Json;
using System.Text.Json.Nodes;
using LorreRa.Core.Filer;
using ObriTix.ViewModels;
using Xunit;

namespace ObriTix.Tests;

public sealed class FilesApiTests
{
    [Fact]
    public async Task APublishedFolderIsListedKeptAndRemovedFromSettings()
    {
        await using var hub = new TestHub();
        var photos = Directory.CreateDirectory(Path.Combine(hub.Dir, "Photos")).FullName;
        var ui = new FakeUi { Picked = photos };
        var vm = new SettingsPageVm(hub.Svc, ui, _ => { }, false);

        await vm.AddPublishedCommand.ExecuteAsync(null);
        // The same folder with a trailing separator is not added again.
        ui.Picked = photos + Path.DirectorySeparatorChar;
        await vm.AddPublishedCommand.ExecuteAsync(null);
        // A missing folder leaves a problem message and adds nothing.
        ui.Picked = Path.Combine(hub.Dir, "missing");
        await vm.AddPublishedCommand.ExecuteAsync(null);

        Assert.Equal("The folder was not found.", vm.PublishProblem);
        Assert.Equal(("Photos", photos), (vm.Published[0].Name, vm.Published[0].Path));
        // The folder is stored on disk once.
        Assert.Single(new PublishedFolders(hub.Dir).All);
        vm.Published[0].RemoveCommand.Execute(null);
        Assert.True(vm.NoPublished);
    }

    [Fact]
    public async Task ADeviceWithFilesReadReadsInsideThePublishedFolderOnly()
    {
        await using var hub = new TestHub();
        // Pub is the published root, and sub sits inside it.
        var root = Directory.CreateDirectory(Path.Combine(hub.Dir, "Pub", "sub")).Parent!.FullName;
        File.WriteAllText(Path.Combine(root, "sub", "a.txt"), "data");
        hub.Host.Folders.Add(root, out var folder);
        var (phone, _) = await hub.PhoneAsync("files.read");

        var list = await phone.GetFromJsonAsync<JsonArray>("files");
        Assert.Equal(folder!.Id, list![0]!["id"]!.ToString());
        var sub = await phone.GetFromJsonAsync<JsonArray>($"files/{folder.Id}/sub");
        Assert.Equal("a.txt", sub![0]!["name"]!.ToString());
        Assert.Equal("data", await phone.GetStringAsync($"files/{folder.Id}/sub/a.txt"));

        // An encoded ".." that leaves the folder is forbidden.
        Assert.Equal(HttpStatusCode.Forbidden, (await phone.GetAsync($"files/{folder.Id}/%2E%2E/settings.json")).StatusCode);
        // Published folders are read-only, so POST is not allowed.
        Assert.Equal(HttpStatusCode.MethodNotAllowed, (await phone.PostAsync($"files/{folder.Id}/b.txt", new StringContent("x"))).StatusCode);
        hub.Host.Folders.Remove(folder.Id);
        // After removal, the old id gives no access.
        Assert.Equal(HttpStatusCode.Forbidden, (await phone.GetAsync($"files/{folder.Id}/sub/a.txt")).StatusCode);
    }

    [Fact]
    public async Task WithoutFilesReadADeviceIsRefusedAndToldNoFolderNames()
    {
        await using var hub = new TestHub();
        hub.Host.Folders.Add(Directory.CreateDirectory(Path.Combine(hub.Dir, "Docs")).FullName, out _);
        var (sharer, _) = await hub.PhoneAsync("share");
        await hub.PhoneAsync("files.read");

        Assert.Equal(HttpStatusCode.Forbidden, (await sharer.GetAsync("files")).StatusCode);
        // Devices are listed in pairing order, so the share-only device comes first and gets no
        // folders.
        var infos = hub.Host.Devices.All.Select(d => hub.Host.InfoFor(d)["folders"]?.ToJsonString()).ToList();
        Assert.Equal([null, "[\"Docs\"]"], infos);
    }
}
